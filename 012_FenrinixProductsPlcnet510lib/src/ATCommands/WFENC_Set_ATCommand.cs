namespace Fenrinix.Products.Plcnet510lib.ATCommands
{
    /// <summary>
    /// PLCNET-510
    /// </summary>
    public class WFENC_Set_ATCommand : CyroTo.Models.ATCommands.ATCommandInfo
    {
        /// <inheritdoc/>
        public override string Name => "set_wfenc";
        /// <inheritdoc/>
        public override string CmdText => "AT+WFENC";
        /// <inheritdoc/>
        public override string Target => CmdIndex.Name;
    }
}

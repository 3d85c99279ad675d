namespace Fenrinix.Products.Plcnet510lib.ATCommands
{
    /// <summary>
    /// PLCNET-510 
    /// </summary>
    public class WFENC_Get_ATCommand : CyroTo.Models.ATCommands.ATCommandInfo
    {
        /// <inheritdoc/>
        public override string Name => "get_wfenc";
        /// <inheritdoc/>
        public override string CmdText => "AT+WFENC";
        /// <inheritdoc/>
        public override string Target => CmdIndex.Name;
    }
}

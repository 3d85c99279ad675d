namespace Fenrinix.Products.Plcnet510lib.ATCommands
{
    /// <summary>
    /// PLCNET-510 WAN口DNS地址
    /// </summary>
    public class WANNS_Set_ATCommand : CyroTo.Models.ATCommands.ATCommandInfo
    {
        /// <inheritdoc/>
        public override string Name => "set_wanns";
        /// <inheritdoc/>
        public override string CmdText => "AT+WANNS";
        /// <inheritdoc/>
        public override string Target => CmdIndex.Name;
    }
}

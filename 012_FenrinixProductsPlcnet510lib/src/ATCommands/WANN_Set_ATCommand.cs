namespace Fenrinix.Products.Plcnet510lib.ATCommands
{
    /// <summary>
    /// PLCNET-510 WAN口IP地址
    /// </summary>
    public class WANN_Set_ATCommand : CyroTo.Models.ATCommands.ATCommandInfo
    {
        /// <inheritdoc/>
        public override string Name => "set_wann";
        /// <inheritdoc/>
        public override string CmdText => "AT+WANN";
        /// <inheritdoc/>
        public override string Target => CmdIndex.Name;
    }
}

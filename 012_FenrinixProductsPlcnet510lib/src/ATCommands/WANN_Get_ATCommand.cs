namespace Fenrinix.Products.Plcnet510lib.ATCommands
{
    /// <summary>
    /// PLCNET-510 WAN口IP地址
    /// </summary>
    public class WANN_Get_ATCommand : CyroTo.Models.ATCommands.ATCommandInfo
    {
        /// <inheritdoc/>
        public override string Name => "get_wann";
        /// <inheritdoc/>
        public override string CmdText => "AT+WANN";
        /// <inheritdoc/>
        public override string Target => CmdIndex.Name;
    }
}

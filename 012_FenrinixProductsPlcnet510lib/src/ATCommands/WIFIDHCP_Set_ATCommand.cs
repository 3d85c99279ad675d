namespace Fenrinix.Products.Plcnet510lib.ATCommands
{
    /// <summary>
    /// PLCNET-510 WAP热点DHCPServer参数
    /// </summary>
    public class WIFIDHCP_Set_ATCommand : CyroTo.Models.ATCommands.ATCommandInfo
    {
        /// <inheritdoc/>
        public override string Name => "set_wifidhcp";
        /// <inheritdoc/>
        public override string CmdText => "AT+WIFIDHCP";
        /// <inheritdoc/>
        public override string Target => CmdIndex.Name;
    }
}

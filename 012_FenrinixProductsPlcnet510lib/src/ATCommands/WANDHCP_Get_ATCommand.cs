namespace Fenrinix.Products.Plcnet510lib.ATCommands
{
    /// <summary>
    /// PLCNET-510 WAN口DHCP Client状态
    /// </summary>
    public class WANDHCP_Get_ATCommand : CyroTo.Models.ATCommands.ATCommandInfo
    {
        /// <inheritdoc/>
        public override string Name => "get_wandhcp";
        /// <inheritdoc/>
        public override string CmdText => "AT+WANDHCP";
        /// <inheritdoc/>
        public override string Target => CmdIndex.Name;
    }
}

namespace Fenrinix.Products.Plcnet510lib.ATCommands
{
    /// <summary>
    /// PLCNET-510 WAN口DHCP Client状态
    /// </summary>
    public class WANDHCP_Set_ATCommand : CyroTo.Models.ATCommands.ATCommandInfo
    {
        /// <inheritdoc/>
        public override string Name => "set_wandhcp";
        /// <inheritdoc/>
        public override string CmdText => "AT+WANDHCP";
        /// <inheritdoc/>
        public override string Target => CmdIndex.Name;
    }
}

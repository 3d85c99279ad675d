namespace Fenrinix.Products.Plcnet510lib.ATCommands
{
    /// <summary>
    /// PLCNET-510 重新启动
    /// </summary>
    public class REBOOT_ATCommand : CyroTo.Models.ATCommands.ATCommandInfo
    {
        /// <inheritdoc/>
        public override string Name => "reboot";
        /// <inheritdoc/>
        public override string CmdText => "AT+Z";
        /// <inheritdoc/>
        public override string Target => CmdIndex.Name;
    }
}

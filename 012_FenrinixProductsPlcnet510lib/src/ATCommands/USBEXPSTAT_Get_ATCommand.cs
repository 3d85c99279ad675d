namespace Fenrinix.Products.Plcnet510lib.ATCommands
{
    /// <summary>
    /// PLCNET-510 USB模式进入检测状态
    /// </summary>
    public class USBEXPSTAT_Get_ATCommand : CyroTo.Models.ATCommands.ATCommandInfo
    {
        /// <inheritdoc/>
        public override string Name => "get_usbexpstat";
        /// <inheritdoc/>
        public override string CmdText => "AT+USBEXPSTAT";
        /// <inheritdoc/>
        public override string Target => CmdIndex.Name;
    }
}

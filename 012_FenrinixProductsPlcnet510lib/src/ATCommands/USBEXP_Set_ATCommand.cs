namespace Fenrinix.Products.Plcnet510lib.ATCommands
{
    /// <summary>
    /// PLCNET-510 USB模式参数
    /// </summary>
    public class USBEXP_Set_ATCommand : CyroTo.Models.ATCommands.ATCommandInfo
    {
        /// <inheritdoc/>
        public override string Name => "set_usbexp";
        /// <inheritdoc/>
        public override string CmdText => "AT+USBEXP";
        /// <inheritdoc/>
        public override string Target => CmdIndex.Name;
    }
}

namespace Fenrinix.Products.Plcnet510lib.ATCommands
{
    /// <summary>
    /// PLCNET-510 串口2参数扩展
    /// </summary>
    public class UARTFT2_Set_ATCommand : CyroTo.Models.ATCommands.ATCommandInfo
    {
        /// <inheritdoc/>
        public override string Name => "set_uartft2";
        /// <inheritdoc/>
        public override string CmdText => "AT+UARTFT2";
        /// <inheritdoc/>
        public override string Target => CmdIndex.Name;
    }
}

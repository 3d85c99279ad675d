namespace Fenrinix.Products.Plcnet510lib.ATCommands
{
    /// <summary>
    /// PLCNET-510 串口2参数
    /// </summary>
    public class UART2_SET_ATCommand : CyroTo.Models.ATCommands.ATCommandInfo
    {
        /// <inheritdoc/>
        public override string Name => "set_uart2";
        /// <inheritdoc/>
        public override string CmdText => "AT+UART2";
        /// <inheritdoc/>
        public override string Target => CmdIndex.Name;
    }
}

namespace Fenrinix.Products.Plcnet510lib.ATCommands
{
    /// <summary>
    /// PLCNET-510 串口1参数
    /// </summary>
    public class UART1_GET_ATCommand : CyroTo.Models.ATCommands.ATCommandInfo
    {
        /// <inheritdoc/>
        public override string Name => "get_uart1";
        /// <inheritdoc/>
        public override string CmdText => "AT+UART1";
        /// <inheritdoc/>
        public override string Target => CmdIndex.Name;
    }
}

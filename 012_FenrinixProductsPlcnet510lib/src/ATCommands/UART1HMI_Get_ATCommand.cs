namespace Fenrinix.Products.Plcnet510lib.ATCommands
{
    /// <summary>
    /// PLCNET-510 串口触摸屏协议
    /// </summary>
    public class UART1HMI_Get_ATCommand : CyroTo.Models.ATCommands.ATCommandInfo
    {
        /// <inheritdoc/>
        public override string Name => "get_uart1hmi";
        /// <inheritdoc/>
        public override string CmdText => "AT+UART1HMI";
        /// <inheritdoc/>
        public override string Target => CmdIndex.Name;
    }
}

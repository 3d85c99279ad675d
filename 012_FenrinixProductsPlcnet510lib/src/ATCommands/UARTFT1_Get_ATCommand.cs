namespace Fenrinix.Products.Plcnet510lib.ATCommands
{
    /// <summary>
    /// PLCNET-510 串口1参数扩展
    /// </summary>
    public class UARTFT1_Get_ATCommand : CyroTo.Models.ATCommands.ATCommandInfo
    {
        /// <inheritdoc/>
        public override string Name => "get_uartft1";
        /// <inheritdoc/>
        public override string CmdText => "AT+UARTFT1";
        /// <inheritdoc/>
        public override string Target => CmdIndex.Name;
    }
}

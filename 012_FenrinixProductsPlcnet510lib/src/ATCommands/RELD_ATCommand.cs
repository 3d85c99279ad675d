namespace Fenrinix.Products.Plcnet510lib.ATCommands
{
    /// <summary>
    /// PLCNET-510 恢复出厂设置
    /// </summary>
    public class RELD_ATCommand : CyroTo.Models.ATCommands.ATCommandInfo
    {
        /// <inheritdoc/>
        public override string Name => "reset";
        /// <inheritdoc/>
        public override string CmdText => "AT+RELD";
        /// <inheritdoc/>
        public override string Target => CmdIndex.Name;
    }
}

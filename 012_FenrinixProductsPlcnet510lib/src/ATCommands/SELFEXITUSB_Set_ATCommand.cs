namespace Fenrinix.Products.Plcnet510lib.ATCommands
{
    /// <summary>
    /// PLCNET-510 设置自退出模式
    /// </summary>
    public class SELFEXITUSB_Set_ATCommand : CyroTo.Models.ATCommands.ATCommandInfo
    {
        /// <inheritdoc/>
        public override string Name => "set_selfexitusb";
        /// <inheritdoc/>
        public override string CmdText => "AT+SELFEXITUSB";
        /// <inheritdoc/>
        public override string Target => CmdIndex.Name;
    }
}

namespace Fenrinix.Products.Plcnet510lib.ATCommands
{
    /// <summary>
    /// PLCNET-510 自定义序列号
    /// </summary>
    public class SN_Set_ATCommand : CyroTo.Models.ATCommands.ATCommandInfo
    {
        /// <inheritdoc/>
        public override string Name => "set_sn";
        /// <inheritdoc/>
        public override string CmdText => "AT+SN";
        /// <inheritdoc/>
        public override string Target => CmdIndex.Name;
    }
}

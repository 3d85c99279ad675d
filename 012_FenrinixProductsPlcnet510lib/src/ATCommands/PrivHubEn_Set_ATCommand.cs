namespace Fenrinix.Products.Plcnet510lib.ATCommands
{
    /// <summary>
    /// PLCNET-510 私有云开关参数
    /// </summary>
    public class PrivHubEn_Set_ATCommand : CyroTo.Models.ATCommands.ATCommandInfo
    {
        /// <inheritdoc/>
        public override string Name => "set_privhuben";
        /// <inheritdoc/>
        public override string CmdText => "AT+PrivHubEn";
        /// <inheritdoc/>
        public override string Target => CmdIndex.Name;
    }
}

namespace Fenrinix.Products.Plcnet510lib.ATCommands
{
    /// <summary>
    /// PLCNET-510 私有云参数
    /// </summary>
    public class PrivHub_Set_ATCommand : CyroTo.Models.ATCommands.ATCommandInfo
    {
        /// <inheritdoc/>
        public override string Name => "set_privhub";
        /// <inheritdoc/>
        public override string CmdText => "AT+PrivHub";
        /// <inheritdoc/>
        public override string Target => CmdIndex.Name;
    }
}

namespace Fenrinix.Products.Plcnet510lib.ATCommands
{
    /// <summary>
    /// PLCNET-510 WAP热点参数
    /// </summary>
    public class WAP_Set_ATCommand : CyroTo.Models.ATCommands.ATCommandInfo
    {
        /// <inheritdoc/>
        public override string Name => "set_wap";
        /// <inheritdoc/>
        public override string CmdText => "AT+WAP";
        /// <inheritdoc/>
        public override string Target => CmdIndex.Name;
    }
}

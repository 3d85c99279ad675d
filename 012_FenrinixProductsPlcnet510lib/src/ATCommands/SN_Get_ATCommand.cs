namespace Fenrinix.Products.Plcnet510lib.ATCommands
{
    /// <summary>
    /// PLCNET-510 序列号
    /// </summary>
    public class SN_Get_ATCommand : CyroTo.Models.ATCommands.ATCommandInfo
    {
        /// <inheritdoc/>
        public override string Name => "get_sn";
        /// <inheritdoc/>
        public override string CmdText => "AT+SN";
        /// <inheritdoc/>
        public override string Target => CmdIndex.Name;
    }
}

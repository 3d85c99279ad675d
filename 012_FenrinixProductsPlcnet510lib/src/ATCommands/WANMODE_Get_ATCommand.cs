namespace Fenrinix.Products.Plcnet510lib.ATCommands
{
    /// <summary>
    /// PLCNET-510 WAN口工作模式
    /// </summary>
    public class WANMODE_Get_ATCommand : CyroTo.Models.ATCommands.ATCommandInfo
    {
        /// <inheritdoc/>
        public override string Name => "get_wanmode";
        /// <inheritdoc/>
        public override string CmdText => "AT+WANMODE";
        /// <inheritdoc/>
        public override string Target => CmdIndex.Name;
    }
}

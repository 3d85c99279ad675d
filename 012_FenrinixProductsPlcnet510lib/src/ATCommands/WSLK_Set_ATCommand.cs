namespace Fenrinix.Products.Plcnet510lib.ATCommands
{
    /// <summary>
    /// PLCNET-510 WIFI STA连接状态
    /// </summary>
    public class WSLK_Set_ATCommand : CyroTo.Models.ATCommands.ATCommandInfo
    {
        /// <inheritdoc/>
        public override string Name => "set_wslk";
        /// <inheritdoc/>
        public override string CmdText => "AT+WSLK";
        /// <inheritdoc/>
        public override string Target => CmdIndex.Name;
    }
}

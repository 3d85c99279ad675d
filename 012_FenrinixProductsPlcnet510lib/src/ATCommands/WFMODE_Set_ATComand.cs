namespace Fenrinix.Products.Plcnet510lib.ATCommands
{
    /// <summary>
    /// PLCNET-510 WIFI工作模式
    /// </summary>
    public class WFMODE_Set_ATComand : CyroTo.Models.ATCommands.ATCommandInfo
    {
        /// <inheritdoc/>
        public override string Name => "set_wfmode";
        /// <inheritdoc/>
        public override string CmdText => "AT+WFMODE";
        /// <inheritdoc/>
        public override string Target => CmdIndex.Name;
    }
}

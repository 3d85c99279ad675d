namespace Fenrinix.Products.Plcnet510lib.ATCommands
{
    /// <summary>
    /// PLCNET-510 WIFI开关
    /// </summary>
    public class WIFISW_Set_ATCommand : CyroTo.Models.ATCommands.ATCommandInfo
    {
        /// <inheritdoc/>
        public override string Name => "set_wifisw";
        /// <inheritdoc/>
        public override string CmdText => "AT+WIFISW";
        /// <inheritdoc/>
        public override string Target => CmdIndex.Name;
    }
}

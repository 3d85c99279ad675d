namespace Fenrinix.Products.Plcnet510lib.ATCommands
{
    /// <summary>
    /// PLCNET-510 WIFI开关
    /// </summary>
    public class WIFISW_Get_ATCommand : CyroTo.Models.ATCommands.ATCommandInfo
    {
        /// <inheritdoc/>
        public override string Name => "get_wifisw";
        /// <inheritdoc/>
        public override string CmdText => "AT+WIFISW";
        /// <inheritdoc/>
        public override string Target => CmdIndex.Name;
    }
}

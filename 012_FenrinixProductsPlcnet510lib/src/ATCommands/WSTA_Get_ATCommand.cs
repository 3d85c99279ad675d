namespace Fenrinix.Products.Plcnet510lib.ATCommands
{
    /// <summary>
    /// PLCNET-510 WIFI STA
    /// </summary>
    public class WSTA_Get_ATCommand : CyroTo.Models.ATCommands.ATCommandInfo
    {
        /// <inheritdoc/>
        public override string Name => "get_wsta";
        /// <inheritdoc/>
        public override string CmdText => "AT+WSTA";
        /// <inheritdoc/>
        public override string Target => CmdIndex.Name;
    }
}

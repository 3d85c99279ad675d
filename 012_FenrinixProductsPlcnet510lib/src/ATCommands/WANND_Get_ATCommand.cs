namespace Fenrinix.Products.Plcnet510lib.ATCommands
{
    /// <summary>
    /// PLCNET-510 WAN口子网掩码
    /// </summary>
    public class WANND_Get_ATCommand : CyroTo.Models.ATCommands.ATCommandInfo
    {
        /// <inheritdoc/>
        public override string Name => "get_wannd";
        /// <inheritdoc/>
        public override string CmdText => "AT+WANND";
        /// <inheritdoc/>
        public override string Target => CmdIndex.Name;
    }
}

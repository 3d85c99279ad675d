namespace Fenrinix.Products.Plcnet510lib.ATCommands
{
    /// <summary>
    /// PLCNET-510 WAP热点DNS参数
    /// </summary>
    public class WIFINS_Get_ATCommand : CyroTo.Models.ATCommands.ATCommandInfo
    {
        /// <inheritdoc/>
        public override string Name => "get_wifins";
        /// <inheritdoc/>
        public override string CmdText => "AT+WIFINS";
        /// <inheritdoc/>
        public override string Target => CmdIndex.Name;
    }
}

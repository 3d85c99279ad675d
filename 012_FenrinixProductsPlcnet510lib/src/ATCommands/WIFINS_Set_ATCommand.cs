namespace Fenrinix.Products.Plcnet510lib.ATCommands
{
    /// <summary>
    /// PLCNET-510 WAP热点DNS参数
    /// </summary>
    public class WIFINS_Set_ATCommand : CyroTo.Models.ATCommands.ATCommandInfo
    {
        /// <inheritdoc/>
        public override string Name => "set_wifins";
        /// <inheritdoc/>
        public override string CmdText => "AT+WIFINS";
        /// <inheritdoc/>
        public override string Target => CmdIndex.Name;
    }
}

namespace Fenrinix.Products.Plcnet510lib.ATCommands
{
    /// <summary>
    /// PLCNET-510 WIFI连接强度
    /// </summary>
    public class WSIG_Set_ATCommand : CyroTo.Models.ATCommands.ATCommandInfo
    {
        /// <inheritdoc/>
        public override string Name => "set_wsig";
        /// <inheritdoc/>
        public override string CmdText => "AT+WSIG";
        /// <inheritdoc/>
        public override string Target => CmdIndex.Name;
    }
}

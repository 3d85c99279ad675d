namespace Fenrinix.Products.Plcnet510lib.ATCommands
{
    /// <summary>
    /// PLCNET-510 WIFI连接强度
    /// </summary>
    public class WSIG_Get_ATCommand : CyroTo.Models.ATCommands.ATCommandInfo
    {
        /// <inheritdoc/>
        public override string Name => "get_wsig";
        /// <inheritdoc/>
        public override string CmdText => "AT+WSIG";
        /// <inheritdoc/>
        public override string Target => CmdIndex.Name;
    }
}

namespace Fenrinix.Products.Plcnet510lib.ATCommands
{
    /// <summary>
    /// PLCNET-510 模块查找关键字
    /// </summary>
    public class SEARCHKEY_Get_ATCommand : CyroTo.Models.ATCommands.ATCommandInfo
    {
        /// <inheritdoc/>
        public override string Name => "get_searchkey";
        /// <inheritdoc/>
        public override string CmdText => "AT+SEARCHKEY";
        /// <inheritdoc/>
        public override string Target => CmdIndex.Name;
    }
}

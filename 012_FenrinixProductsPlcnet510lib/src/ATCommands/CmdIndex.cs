namespace Fenrinix.Products.Plcnet510lib.ATCommands
{
    /// <summary>
    /// PLCNET-510 命令类型索引
    /// </summary>
    public static class CmdIndex
    {
        /// <summary>
        /// PLCNET-510 命令名称
        /// </summary>
        public const string Name = "plcnet510";
    }
}

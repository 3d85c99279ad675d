/*
 * Declares the get_netlevel and set_netlevel entries for the plcnet210 AT+NETLEVEL command.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet210lib.ATCommands
{

    /// <summary>
    /// 网络优先级 获取
    /// </summary>
    public class NETLEVEL_Get_ATCommand : ATCommandInfo
    {
        public override string Name => @"get_netlevel";
        public override string CmdText => @"AT+NETLEVEL";
        public override string Target => @"plcnet210";
    }

    /// <summary>
    /// 网络优先级 设置
    /// </summary>
    public class NETLEVEL_Set_ATCommand : ATCommandInfo
    {
        /// <summary>
        /// Shares AT+NETLEVEL with the get entry; only Name separates read from write.
        /// </summary>
        public override string Name => @"set_netlevel";
        public override string CmdText => @"AT+NETLEVEL";
        public override string Target => @"plcnet210";
    }
}

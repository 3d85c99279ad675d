/*
 * Declares get_gettime and set_gettime, and both send AT+GETTIME to the plcnet210 target.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet210lib.ATCommands
{

    /// <summary>
    /// 时间 获取
    /// </summary>
    public class GETTIME_Get_ATCommand : ATCommandInfo
    {
        public override string Name => @"get_gettime";
        public override string CmdText => @"AT+GETTIME";
        public override string Target => @"plcnet210";
    }

    /// <summary>
    /// 时间 设置
    /// </summary>
    public class GETTIME_Set_ATCommand : ATCommandInfo
    {
        /// <summary>
        /// Even the write entry uses AT+GETTIME as its text; only Name separates it from the read
        /// entry.
        /// </summary>
        public override string Name => @"set_gettime";
        public override string CmdText => @"AT+GETTIME";
        public override string Target => @"plcnet210";
    }
}

/*
 * Declares the get_ntpsvr and set_ntpsvr entries for the plcnet210 AT+NTPSVR command.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet210lib.ATCommands
{

    /// <summary>
    /// NTP服务器 获取
    /// </summary>
    public class NTPSVR_Get_ATCommand : ATCommandInfo
    {
        public override string Name => @"get_ntpsvr";
        public override string CmdText => @"AT+NTPSVR";
        public override string Target => @"plcnet210";
    }

    /// <summary>
    /// NTP服务器 设置
    /// </summary>
    public class NTPSVR_Set_ATCommand : ATCommandInfo
    {
        /// <summary>
        /// Sends the same AT+NTPSVR text as the get class; the set_ntpsvr Name alone tells them
        /// apart.
        /// </summary>
        public override string Name => @"set_ntpsvr";
        public override string CmdText => @"AT+NTPSVR";
        public override string Target => @"plcnet210";
    }
}

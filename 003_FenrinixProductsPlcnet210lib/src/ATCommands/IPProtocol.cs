/*
 * Declares the get_ip and set_ip entries for the plcnet210 AT+IP command.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet210lib.ATCommands
{
    /// <summary>
    /// 网络地址 获取
    /// </summary>
    public class IP_Get_ATCommand : ATCommandInfo
    {
        public override string Name => @"get_ip";
        public override string CmdText => @"AT+IP";
        public override string Target => @"plcnet210";
    }

    /// <summary>
    /// 网络地址 设置 
    /// </summary>
    public class IP_Set_ATCommand : ATCommandInfo
    {
        /// <summary>
        /// Same text and target as the get class; only the set_ip Name differs.
        /// </summary>
        public override string Name => @"set_ip";
        public override string CmdText => @"AT+IP";
        public override string Target => @"plcnet210";
    }
}

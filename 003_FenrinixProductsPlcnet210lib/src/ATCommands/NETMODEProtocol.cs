/*
 * Declares the get_netmode and set_netmode entries for AT+NETMODE on plcnet210. The class names
 * use upper-case GET and SET, but the Name keys follow the usual lower-case pattern.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet210lib.ATCommands
{
    /// <summary>
    /// 网络模式查看 获取
    /// </summary>
    public class NETMODE_GET_ATCommand : ATCommandInfo
    {
        public override string Name => @"get_netmode";
        public override string CmdText => @"AT+NETMODE";
        public override string Target => @"plcnet210";
    }


    /// <summary>
    ///  网络模式查看 修改
    /// </summary>
    public class NETMODE_SET_ATCommand : ATCommandInfo
    {
        /// <summary>
        /// Only Name differs from the get class.
        /// </summary>
        public override string Name => @"set_netmode";
        public override string CmdText => @"AT+NETMODE";
        public override string Target => @"plcnet210";
    }
}

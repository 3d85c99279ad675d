/*
 * Declares the get_ntpzone and set_ntpzone entries for the plcnet210 AT+NTPZONE command.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet210lib.ATCommands
{

    /// <summary>
    /// 时区 获取
    /// </summary>
    public class NTPZONE_Get_ATCommand : ATCommandInfo
    {
        public override string Name => @"get_ntpzone";
        public override string CmdText => @"AT+NTPZONE";
        public override string Target => @"plcnet210";
    }

    /// <summary>
    /// 时区 设置
    /// </summary>
    public class NTPZONE_Set_ATCommand : ATCommandInfo
    {
        /// <summary>
        /// The text and target match the get entry exactly; only Name differs.
        /// </summary>
        public override string Name => @"set_ntpzone";
        public override string CmdText => @"AT+NTPZONE";
        public override string Target => @"plcnet210";
    }
}

/*
 * Declares the get_ltesw and set_ltesw entries for the plcnet210 AT+LTESW command.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet210lib.ATCommands
{

    /// <summary>
    /// LTE使能开关 获取
    /// </summary>
    public class LTESW_Get_ATCommand : ATCommandInfo
    {
        public override string Name => @"get_ltesw";
        public override string CmdText => @"AT+LTESW";
        public override string Target => @"plcnet210";
    }

    /// <summary>
    /// LTE使能开关 设置
    /// </summary>
    public class LTESW_Set_ATCommand : ATCommandInfo
    {
        /// <summary>
        /// Sends the same AT+LTESW text as the get class; only Name separates the two entries.
        /// </summary>
        public override string Name => @"set_ltesw";
        public override string CmdText => @"AT+LTESW";
        public override string Target => @"plcnet210";
    }
}

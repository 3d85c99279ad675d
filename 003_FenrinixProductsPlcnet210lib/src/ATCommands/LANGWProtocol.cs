/*
 * Declares get_langw and set_langw for AT+LANGW on plcnet210. Both are Obsolete without the error
 * flag, so callers still build but are flagged.
 */
using System;
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet210lib.ATCommands
{
    /// <summary>
    /// LAN网关 获取
    /// </summary>
    [Obsolete]
    public class LANGW_Get_ATCommand : ATCommandInfo
    {
        public override string Name => @"get_langw";
        public override string CmdText => @"AT+LANGW";
        public override string Target => @"plcnet210";
    }

    /// <summary>
    /// LAN网关 设置 
    /// </summary>
    [Obsolete]
    public class LANGW_Set_ATCommand : ATCommandInfo
    {
        /// <summary>
        /// Shares the command text with the get class; only Name differs.
        /// </summary>
        public override string Name => @"set_langw";
        public override string CmdText => @"AT+LANGW";
        public override string Target => @"plcnet210";
    }
}

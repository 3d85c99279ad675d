/*
 * Declares the get_dns and set_dns entries for AT+DNS on plcnet210. Both are marked Obsolete
 * without the error flag, so existing references still build but are flagged.
 */
using System;
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet210lib.ATCommands
{
    /// <summary>
    /// DNS服务器 获取
    /// </summary>
    [Obsolete]
    public class DNS_Get_ATCommand : ATCommandInfo
    {
        public override string Name => @"get_dns";
        public override string CmdText => @"AT+DNS";             
        public override string Target => @"plcnet210";
    }

    /// <summary>
    /// DNS服务器 设置 
    /// </summary>
    [Obsolete]
    public class DNS_Set_ATCommand : ATCommandInfo
    {
        /// <summary>
        /// Carries the same command text as the get entry; only Name differs.
        /// </summary>
        public override string Name => @"set_dns";
        public override string CmdText => @"AT+DNS";             
        public override string Target => @"plcnet210";
    }
}

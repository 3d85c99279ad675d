/*
 * Declares get_lanend and set_lanend for AT+LANEND on plcnet210. Both are Obsolete with the error
 * flag, so any reference to them fails to build.
 */
using System;
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet210lib.ATCommands
{
    /// <summary>
    /// DHCP分配末尾IP设置，如32,表示末尾IP到.32 结束 获取
    /// </summary>
    [Obsolete("去掉",true)]
    public class LANEND_Get_ATCommand : ATCommandInfo
    {
        public override string Name => @"get_lanend";
        public override string CmdText => @"AT+LANEND";
        public override string Target => @"plcnet210";
    }

    /// <summary>
    /// DHCP分配末尾IP设置，如32,表示末尾IP到.32 结束 设置
    /// </summary>
    [Obsolete("去掉",true)]
    public class LANEND_Set_ATCommand : ATCommandInfo
    {
        /// <summary>
        /// Identical to the get class apart from Name.
        /// </summary>
        public override string Name => @"set_lanend";
        public override string CmdText => @"AT+LANEND";
        public override string Target => @"plcnet210";
    }
}

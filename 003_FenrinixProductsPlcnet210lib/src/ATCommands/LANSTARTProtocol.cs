/*
 * Declares get_lanstart and set_lanstart for AT+LANSTART on plcnet210. Both are Obsolete with the
 * error flag set, so any code that references either type fails to build.
 */
using System;
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet210lib.ATCommands
{
    /// <summary>
    /// DHCP 分配起始IP设置，如32,表示起始IP到.32开始 获取
    /// </summary>
    [Obsolete("去掉",true)]
    public class LANSTART_Get_ATCommand : ATCommandInfo
    {
        public override string Name => @"get_lanstart";
        public override string CmdText => @"AT+LANSTART";
        public override string Target => @"plcnet210";
    }

    /// <summary>
    /// DHCP分配起始IP设置，如32,表示起始IP到.32开始 设置 
    /// </summary>
    [Obsolete("去掉",true)]
    public class LANSTART_Set_ATCommand : ATCommandInfo
    {
        /// <summary>
        /// Identical to the get class except for the set_lanstart Name.
        /// </summary>
        public override string Name => @"set_lanstart";
        public override string CmdText => @"AT+LANSTART";
        public override string Target => @"plcnet210";
    }
}

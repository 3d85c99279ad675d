/*
 * Declares the get_lanmask and set_lanmask entries for the plcnet210 AT+LANMASK command.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet210lib.ATCommands
{

    /// <summary>
    /// LAN掩码设置 获取
    /// </summary>
    public class LANMASK_Get_ATCommand : ATCommandInfo
    {
        public override string Name => @"get_lanmask";
        public override string CmdText => @"AT+LANMASK";
        public override string Target => @"plcnet210";
    }

    /// <summary>
    /// LAN掩码设置 设置
    /// </summary>
    public class LANMASK_Set_ATCommand : ATCommandInfo
    {
        /// <summary>
        /// Carries the same text and target as the get entry; only Name differs.
        /// </summary>
        public override string Name => @"set_lanmask";
        public override string CmdText => @"AT+LANMASK";
        public override string Target => @"plcnet210";
    }
}

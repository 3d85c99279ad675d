/*
 * Declares the get_mac and set_mac entries for the plcnet210 AT+MAC command.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet210lib.ATCommands
{

    /// <summary>
    /// MAC 获取
    /// </summary>
    public class MAC_Get_ATCommand : ATCommandInfo
    {
        public override string Name => @"get_mac";
        public override string CmdText => @"AT+MAC";
        public override string Target => @"plcnet210";
    }

    /// <summary>
    /// MAC 设置
    /// </summary>
    public class MAC_Set_ATCommand : ATCommandInfo
    {
        /// <summary>
        /// Same text and target as the get class; only the set_mac Name differs.
        /// </summary>
        public override string Name => @"set_mac";
        public override string CmdText => @"AT+MAC";
        public override string Target => @"plcnet210";
    }
}

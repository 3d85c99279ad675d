/*
 * Declares the get_lanip and set_lanip entries for the plcnet210 AT+LANIP command.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet210lib.ATCommands
{
    /// <summary>
    /// LAN口IP 获取
    /// </summary>
    public class LANIP_Get_ATCommand : ATCommandInfo
    {
        public override string Name => @"get_lanip";
        public override string CmdText => @"AT+LANIP";             
        public override string Target => @"plcnet210";
    }

    /// <summary>
    /// LAN口IP 设置 
    /// </summary>
    public class LANIP_Set_ATCommand : ATCommandInfo
    {
        /// <summary>
        /// Sends the same AT+LANIP text as the get class, so the set_lanip Name is the only
        /// distinguishing field.
        /// </summary>
        public override string Name => @"set_lanip";
        public override string CmdText => @"AT+LANIP";             
        public override string Target => @"plcnet210";
    }
}

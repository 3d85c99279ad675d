/*
 * Declares the get_dhcpen and set_dhcpen entries for the plcnet210 AT+DHCPEN command.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet210lib.ATCommands
{

    /// <summary>
    /// DHCP 开关 获取
    /// </summary>
    public class DHCPEN_Get_ATCommand : ATCommandInfo
    {
        public override string Name => @"get_dhcpen";
        public override string CmdText => @"AT+DHCPEN";
        public override string Target => @"plcnet210";
    }

    /// <summary>
    /// DHCP 开关 设置
    /// </summary>
    public class DHCPEN_Set_ATCommand : ATCommandInfo
    {
        /// <summary>
        /// Identical to the get class in command text and target; only the set_dhcpen Name differs.
        /// </summary>
        public override string Name => @"set_dhcpen";
        public override string CmdText => @"AT+DHCPEN";
        public override string Target => @"plcnet210";
    }
}

/*
 * Declares the get_dhcpddns and set_dhcpddns entries, both sending AT+DHCPDDNS to the plcnet210
 * target.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet210lib.ATCommands
{

    /// <summary>
    /// DHCP域名法获取域名 获取
    /// </summary>
    public class DHCPDDNS_Get_ATCommand : ATCommandInfo
    {
        public override string Name => @"get_dhcpddns";
        public override string CmdText => @"AT+DHCPDDNS";
        public override string Target => @"plcnet210";
    }

    /// <summary>
    /// DHCP域名法获取域名 设置
    /// </summary>
    public class DHCPDDNS_Set_ATCommand : ATCommandInfo
    {
        /// <summary>
        /// Sends the same text as the get entry; Name is the one field that makes this the write
        /// form.
        /// </summary>
        public override string Name => @"set_dhcpddns";
        public override string CmdText => @"AT+DHCPDDNS";
        public override string Target => @"plcnet210";
    }
}

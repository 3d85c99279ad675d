/*
 * Describes the get_dhcpddns command for the plcnet510 target; its AT+DHCPDDNS text matches
 * set_dhcpddns, so only Name differs.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet510lib.ATCommands;

public class DHCPDDNS_Get_ATCommand : ATCommandInfo
{
    public override string Name => "get_dhcpddns";
    public override string CmdText => "AT+DHCPDDNS";
    public override string Target => "plcnet510";
}

/*
 * Describes the set_dhcpddns command for the plcnet510 target; it shares AT+DHCPDDNS with
 * get_dhcpddns and differs only by Name.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet510lib.ATCommands;

public class DHCPDDNS_Set_ATCommand : ATCommandInfo
{
    public override string Name => "set_dhcpddns";
    public override string CmdText => "AT+DHCPDDNS";
    public override string Target => "plcnet510";
}

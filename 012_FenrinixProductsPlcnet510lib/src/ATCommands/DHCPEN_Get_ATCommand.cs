/*
 * Describes the get_dhcpen command for the plcnet510 target; its AT+DHCPEN text matches
 * set_dhcpen, so only Name differs.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet510lib.ATCommands;

public class DHCPEN_Get_ATCommand : ATCommandInfo
{
    public override string Name => "get_dhcpen";
    public override string CmdText => "AT+DHCPEN";
    public override string Target => "plcnet510";
}

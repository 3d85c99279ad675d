/*
 * Describes the get_ip command for the plcnet510 target; its AT+IP text matches set_ip, so only
 * Name differs.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet510lib.ATCommands;

public class IP_Get_ATCommand : ATCommandInfo
{
    public override string Name => "get_ip";
    public override string CmdText => "AT+IP";
    public override string Target => "plcnet510";
}

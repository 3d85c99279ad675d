/*
 * Describes the get_apn command for the plcnet510 target; it sends the same AT+APN text as
 * set_apn.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet510lib.ATCommands;

public class APN_Get_ATCommand : ATCommandInfo
{
    public override string Name => "get_apn";
    public override string CmdText => "AT+APN";
    public override string Target => "plcnet510";
}

/*
 * Describes the get_netmode command for the plcnet510 target; its AT+NETMODE text matches
 * set_netmode, so only Name differs.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet510lib.ATCommands;

public class NETMODE_GET_ATCommand : ATCommandInfo
{
    public override string Name => "get_netmode";
    public override string CmdText => "AT+NETMODE";
    public override string Target => "plcnet510";
}

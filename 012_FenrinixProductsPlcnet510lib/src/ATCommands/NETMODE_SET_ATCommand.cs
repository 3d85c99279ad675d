/*
 * Describes the set_netmode command for the plcnet510 target; it shares AT+NETMODE with
 * get_netmode and differs only by Name.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet510lib.ATCommands;

public class NETMODE_SET_ATCommand : ATCommandInfo
{
    public override string Name => "set_netmode";
    public override string CmdText => "AT+NETMODE";
    public override string Target => "plcnet510";
}

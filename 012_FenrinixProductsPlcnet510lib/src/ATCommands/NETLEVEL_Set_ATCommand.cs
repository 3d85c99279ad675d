/*
 * Describes the set_netlevel command for the plcnet510 target; it shares AT+NETLEVEL with
 * get_netlevel and differs only by Name.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet510lib.ATCommands;

public class NETLEVEL_Set_ATCommand : ATCommandInfo
{
    public override string Name => "set_netlevel";
    public override string CmdText => "AT+NETLEVEL";
    public override string Target => "plcnet510";
}

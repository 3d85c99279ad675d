/*
 * Describes the get_netlevel command for the plcnet510 target; its AT+NETLEVEL text matches
 * set_netlevel, so only Name differs.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet510lib.ATCommands;

public class NETLEVEL_Get_ATCommand : ATCommandInfo
{
    public override string Name => "get_netlevel";
    public override string CmdText => "AT+NETLEVEL";
    public override string Target => "plcnet510";
}

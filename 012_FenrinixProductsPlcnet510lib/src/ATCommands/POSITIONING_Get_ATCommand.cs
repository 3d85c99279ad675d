/*
 * Describes the get_positioning command for the plcnet510 target; no set_positioning counterpart
 * appears among these command classes.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet510lib.ATCommands;

public class POSITIONING_Get_ATCommand : ATCommandInfo
{
    public override string Name => "get_positioning";
    public override string CmdText => "AT+POSITIONING";
    public override string Target => "plcnet510";
}

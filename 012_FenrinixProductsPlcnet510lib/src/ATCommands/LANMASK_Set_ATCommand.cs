/*
 * Describes the set_lanmask command for the plcnet510 target; it shares AT+LANMASK with
 * get_lanmask and differs only by Name.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet510lib.ATCommands;

public class LANMASK_Set_ATCommand : ATCommandInfo
{
    public override string Name => "set_lanmask";
    public override string CmdText => "AT+LANMASK";
    public override string Target => "plcnet510";
}

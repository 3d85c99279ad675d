/*
 * Describes the set_mac command for the plcnet510 target; it shares AT+MAC with get_mac and
 * differs only by Name.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet510lib.ATCommands;

public class MAC_Set_ATCommand : ATCommandInfo
{
    public override string Name => "set_mac";

    public override string CmdText => "AT+MAC";

    public override string Target => "plcnet510";
}

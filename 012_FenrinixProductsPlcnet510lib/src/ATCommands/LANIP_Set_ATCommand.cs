/*
 * Describes the set_lanip command for the plcnet510 target; it shares AT+LANIP with get_lanip and
 * differs only by Name.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet510lib.ATCommands;

public class LANIP_Set_ATCommand : ATCommandInfo
{
    public override string Name => "set_lanip";
    public override string CmdText => "AT+LANIP";
    public override string Target => "plcnet510";
}

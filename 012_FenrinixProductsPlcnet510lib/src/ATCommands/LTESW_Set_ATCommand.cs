/*
 * Describes the set_ltesw command for the plcnet510 target; it shares AT+LTESW with get_ltesw and
 * differs only by Name.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet510lib.ATCommands;

public class LTESW_Set_ATCommand : ATCommandInfo
{
    public override string Name => "set_ltesw";
    public override string CmdText => "AT+LTESW";
    public override string Target => "plcnet510";
}

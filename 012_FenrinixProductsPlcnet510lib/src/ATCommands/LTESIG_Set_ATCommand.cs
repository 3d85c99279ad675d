/*
 * Describes the set_ltesig command for the plcnet510 target; it shares AT+LTESIG with get_ltesig
 * and differs only by Name.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet510lib.ATCommands;

public class LTESIG_Set_ATCommand : ATCommandInfo
{
    public override string Name => "set_ltesig";
    public override string CmdText => "AT+LTESIG";
    public override string Target => "plcnet510";
}

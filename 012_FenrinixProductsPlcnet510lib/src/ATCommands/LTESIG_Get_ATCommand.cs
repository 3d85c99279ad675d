/*
 * Describes the get_ltesig command for the plcnet510 target; its AT+LTESIG text matches
 * set_ltesig, so only Name differs.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet510lib.ATCommands;

public class LTESIG_Get_ATCommand : ATCommandInfo
{
    public override string Name => "get_ltesig";
    public override string CmdText => "AT+LTESIG";
    public override string Target => "plcnet510";
}

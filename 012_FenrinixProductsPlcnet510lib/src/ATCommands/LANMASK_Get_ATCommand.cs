/*
 * Describes the get_lanmask command for the plcnet510 target; its AT+LANMASK text matches
 * set_lanmask, so only Name differs.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet510lib.ATCommands;

public class LANMASK_Get_ATCommand : ATCommandInfo
{
    public override string Name => "get_lanmask";
    public override string CmdText => "AT+LANMASK";
    public override string Target => "plcnet510";
}

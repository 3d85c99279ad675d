/*
 * Describes the get_gettime command for the plcnet510 target; its AT+GETTIME text matches
 * set_gettime, so only Name differs.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet510lib.ATCommands;

public class GETTIME_Get_ATCommand : ATCommandInfo
{
    public override string Name => "get_gettime";
    public override string CmdText => "AT+GETTIME";
    public override string Target => "plcnet510";
}

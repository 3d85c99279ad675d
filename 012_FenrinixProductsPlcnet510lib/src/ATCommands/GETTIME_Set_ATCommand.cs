/*
 * Describes the set_gettime command for the plcnet510 target; it shares AT+GETTIME with
 * get_gettime and differs only by Name.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet510lib.ATCommands;

public class GETTIME_Set_ATCommand : ATCommandInfo
{
    public override string Name => "set_gettime";
    public override string CmdText => "AT+GETTIME";
    public override string Target => "plcnet510";
}

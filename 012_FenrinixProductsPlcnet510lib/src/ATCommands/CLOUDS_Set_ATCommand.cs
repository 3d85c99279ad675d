/*
 * Describes the set_clouds command for the plcnet510 target; it shares AT+CLOUDS with get_clouds
 * and differs only by Name.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet510lib.ATCommands;

public class CLOUDS_Set_ATCommand : ATCommandInfo
{
    public override string Name => "set_clouds";
    public override string CmdText => "AT+CLOUDS";
    public override string Target => "plcnet510";
}

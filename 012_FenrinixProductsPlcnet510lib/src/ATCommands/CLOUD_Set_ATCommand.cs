/*
 * Describes the set_cloud command for the plcnet510 target; it shares AT+CLOUD with get_cloud and
 * differs only by Name.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet510lib.ATCommands;

public class CLOUD_Set_ATCommand : ATCommandInfo
{
    public override string Name => "set_cloud";
    public override string CmdText => "AT+CLOUD";
    public override string Target => "plcnet510";
}

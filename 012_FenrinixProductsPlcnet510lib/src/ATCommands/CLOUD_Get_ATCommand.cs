/*
 * Describes the get_cloud command for the plcnet510 target; AT+CLOUD is a distinct string from
 * AT+CLOUDS and AT+CLOUDOL.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet510lib.ATCommands;

public class CLOUD_Get_ATCommand : ATCommandInfo
{
    public override string Name => "get_cloud";
    public override string CmdText => "AT+CLOUD";
    public override string Target => "plcnet510";
}

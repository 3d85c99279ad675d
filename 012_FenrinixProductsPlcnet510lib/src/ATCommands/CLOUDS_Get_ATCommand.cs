/*
 * Describes the get_clouds command for the plcnet510 target; its AT+CLOUDS text matches
 * set_clouds, so only Name differs.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet510lib.ATCommands;

public class CLOUDS_Get_ATCommand : ATCommandInfo
{
    public override string Name => "get_clouds";
    public override string CmdText => "AT+CLOUDS";
    public override string Target => "plcnet510";
}

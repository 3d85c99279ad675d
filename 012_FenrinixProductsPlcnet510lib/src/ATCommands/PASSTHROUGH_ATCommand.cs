/*
 * Describes the get_passthrough command for the plcnet510 target; its class name carries no Get or
 * Set suffix, and no set counterpart appears.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet510lib.ATCommands;

public class PASSTHROUGH_ATCommand : ATCommandInfo
{
    public override string Name => "get_passthrough";
    public override string CmdText => "AT+PASSTHROUGH";
    public override string Target => "plcnet510";
}

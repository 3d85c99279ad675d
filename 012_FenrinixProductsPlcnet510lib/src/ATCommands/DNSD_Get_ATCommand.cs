/*
 * Describes the get_dnsd command for the plcnet510 target; no set_dnsd counterpart appears among
 * these command classes.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet510lib.ATCommands;

public class DNSD_Get_ATCommand : ATCommandInfo
{
    public override string Name => "get_dnsd";
    public override string CmdText => "AT+DNSD";
    public override string Target => "plcnet510";
}

/*
 * Describes the set_apn command for the plcnet510 target; it shares AT+APN with get_apn, so only
 * Name differs.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet510lib.ATCommands;

public class APN_Set_ATCommand : ATCommandInfo
{
    public override string Name => "set_apn";
    public override string CmdText => "AT+APN";
    public override string Target => "plcnet510";
}

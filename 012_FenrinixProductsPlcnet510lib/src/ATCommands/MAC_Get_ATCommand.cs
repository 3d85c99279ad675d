/*
 * Describes the get_mac command for the plcnet510 target; its AT+MAC text matches set_mac, so only
 * Name differs.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet510lib.ATCommands;

public class MAC_Get_ATCommand : ATCommandInfo
{
    public override string Name => "get_mac";

    public override string CmdText => "AT+MAC";

    public override string Target => "plcnet510";
}

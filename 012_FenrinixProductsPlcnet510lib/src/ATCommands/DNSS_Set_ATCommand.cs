/*
 * Describes the set_dnss command for the plcnet510 target; it shares AT+DNSS with get_dnss and
 * differs only by Name.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet510lib.ATCommands;

public class DNSS_Set_ATCommand : ATCommandInfo
{
    public override string Name => "set_dnss";
    public override string CmdText => "AT+DNSS";
    public override string Target => "plcnet510";
}

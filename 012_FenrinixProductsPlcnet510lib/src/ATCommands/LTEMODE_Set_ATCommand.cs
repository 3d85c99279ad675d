/*
 * Describes the set_ltemode command for the plcnet510 target; it shares AT+LTEMODE with
 * get_ltemode and differs only by Name.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet510lib.ATCommands;

public class LTEMODE_Set_ATCommand : ATCommandInfo
{
    public override string Name => "set_ltemode";
    public override string CmdText => "AT+LTEMODE";
    public override string Target => "plcnet510";
}

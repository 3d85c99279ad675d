/*
 * Describes the get_ltemode command for the plcnet510 target; its AT+LTEMODE text matches
 * set_ltemode, so only Name differs.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet510lib.ATCommands;

public class LTEMODE_Get_ATCommand : ATCommandInfo
{
    public override string Name => "get_ltemode";
    public override string CmdText => "AT+LTEMODE";
    public override string Target => "plcnet510";
}

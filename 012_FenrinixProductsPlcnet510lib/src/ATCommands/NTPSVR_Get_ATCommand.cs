/*
 * Describes the get_ntpsvr command for the plcnet510 target; its AT+NTPSVR text matches
 * set_ntpsvr, so only Name differs.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet510lib.ATCommands;

public class NTPSVR_Get_ATCommand : ATCommandInfo
{
    public override string Name => "get_ntpsvr";
    public override string CmdText => "AT+NTPSVR";
    public override string Target => "plcnet510";
}

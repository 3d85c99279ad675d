/*
 * Describes the set_ntpsvr command for the plcnet510 target; it shares AT+NTPSVR with get_ntpsvr
 * and differs only by Name.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet510lib.ATCommands;

public class NTPSVR_Set_ATCommand : ATCommandInfo
{
    public override string Name => "set_ntpsvr";
    public override string CmdText => "AT+NTPSVR";
    public override string Target => "plcnet510";
}

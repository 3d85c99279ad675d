/*
 * Describes the set_pingsvr command for the plcnet510 target; it shares AT+PINGSVR with
 * get_pingsvr and differs only by Name.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet510lib.ATCommands;

public class PINGSVR_Set_ATCommand : ATCommandInfo
{
    public override string Name => "set_pingsvr";
    public override string CmdText => "AT+PINGSVR";
    public override string Target => "plcnet510";
}

/*
 * Describes the get_pingsvr command for the plcnet510 target, using a block namespace; it shares
 * AT+PINGSVR with set_pingsvr.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet510lib.ATCommands
{
    public class PINGSVR_Get_ATCommand : ATCommandInfo
    {
        public override string Name => "get_pingsvr";
        public override string CmdText => "AT+PINGSVR";
        public override string Target => "plcnet510";
    }
}

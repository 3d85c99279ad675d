/*
 * Describes the get_lanip command for the plcnet510 target, using a block namespace; it shares
 * AT+LANIP with set_lanip.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet510lib.ATCommands
{
    public class LANIP_Get_ATCommand : ATCommandInfo
    {
        public override string Name => "get_lanip";
        public override string CmdText => "AT+LANIP";
        public override string Target => "plcnet510";
    }
}

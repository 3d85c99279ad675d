/*
 * Describes the set_dhcpen command for the plcnet510 target, using a block namespace; it shares
 * AT+DHCPEN with get_dhcpen.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet510lib.ATCommands
{
    public class DHCPEN_Set_ATCommand : ATCommandInfo
    {
        public override string Name => "set_dhcpen";
        public override string CmdText => "AT+DHCPEN";
        public override string Target => "plcnet510";
    }
}

/*
 * Maps the command name get_dhcpen to the text AT+DHCPEN for target plcnet310; set_dhcpen shares
 * that text.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet310lib.ATCommands {
    public class DHCPEN_Get_ATCommand : ATCommandInfo {
        public override string Name => "get_dhcpen";
        public override string CmdText => "AT+DHCPEN";
        public override string Target => "plcnet310";
    }
}

/*
 * Maps the command name set_dhcpen to the text AT+DHCPEN for target plcnet310; only Name differs
 * from get_dhcpen.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet310lib.ATCommands {
    public class DHCPEN_Set_ATCommand : ATCommandInfo {
        public override string Name => "set_dhcpen";
        public override string CmdText => "AT+DHCPEN";
        public override string Target => "plcnet310";
    }
}

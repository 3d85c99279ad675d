/*
 * Maps the command name get_ip to the text AT+IP for target plcnet310; set_ip shares that text.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet310lib.ATCommands {
    public class IP_Get_ATCommand : ATCommandInfo {
        public override string Name => "get_ip";
        public override string CmdText => "AT+IP";
        public override string Target => "plcnet310";
    }
}

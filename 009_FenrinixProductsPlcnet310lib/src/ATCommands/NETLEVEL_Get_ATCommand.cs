/*
 * Maps the command name get_netlevel to the text AT+NETLEVEL for target plcnet310; set_netlevel
 * shares that text.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet310lib.ATCommands {
    public class NETLEVEL_Get_ATCommand : ATCommandInfo {
        public override string Name => "get_netlevel";
        public override string CmdText => "AT+NETLEVEL";
        public override string Target => "plcnet310";
    }
}

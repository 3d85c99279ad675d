/*
 * Maps the command name get_netmode to the text AT+NETMODE for target plcnet310; set_netmode
 * shares that text.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet310lib.ATCommands {
    public class NETMODE_GET_ATCommand : ATCommandInfo {
        public override string Name => "get_netmode";
        public override string CmdText => "AT+NETMODE";
        public override string Target => "plcnet310";
    }
}

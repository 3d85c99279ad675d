/*
 * Maps the command name set_netmode to the text AT+NETMODE for target plcnet310; only Name differs
 * from get_netmode.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet310lib.ATCommands {
    public class NETMODE_SET_ATCommand : ATCommandInfo {
        public override string Name => "set_netmode";
        public override string CmdText => "AT+NETMODE";
        public override string Target => "plcnet310";
    }
}

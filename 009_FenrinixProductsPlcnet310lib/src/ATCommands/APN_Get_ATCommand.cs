/*
 * Maps the command name get_apn to the text AT+APN for target plcnet310; set_apn uses the same
 * text.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet310lib.ATCommands {
    public class APN_Get_ATCommand : ATCommandInfo {
        public override string Name => "get_apn";
        public override string CmdText => "AT+APN";
        public override string Target => "plcnet310";
    }
}

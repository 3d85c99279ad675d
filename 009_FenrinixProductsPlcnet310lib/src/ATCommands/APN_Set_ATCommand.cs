/*
 * Maps the command name set_apn to the text AT+APN for target plcnet310; only Name differs from
 * get_apn.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet310lib.ATCommands {
    public class APN_Set_ATCommand : ATCommandInfo {
        public override string Name => "set_apn";
        public override string CmdText => "AT+APN";
        public override string Target => "plcnet310";
    }
}

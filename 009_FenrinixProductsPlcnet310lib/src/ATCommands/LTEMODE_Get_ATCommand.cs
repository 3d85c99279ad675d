/*
 * Maps the command name get_ltemode to the text AT+LTEMODE for target plcnet310; set_ltemode
 * shares that text.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet310lib.ATCommands {
    public class LTEMODE_Get_ATCommand : ATCommandInfo {
        public override string Name => "get_ltemode";
        public override string CmdText => "AT+LTEMODE";
        public override string Target => "plcnet310";
    }
}

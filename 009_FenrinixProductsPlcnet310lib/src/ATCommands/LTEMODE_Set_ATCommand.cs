/*
 * Maps the command name set_ltemode to the text AT+LTEMODE for target plcnet310; only Name differs
 * from get_ltemode.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet310lib.ATCommands {
    public class LTEMODE_Set_ATCommand : ATCommandInfo {
        public override string Name => "set_ltemode";
        public override string CmdText => "AT+LTEMODE";
        public override string Target => "plcnet310";
    }
}

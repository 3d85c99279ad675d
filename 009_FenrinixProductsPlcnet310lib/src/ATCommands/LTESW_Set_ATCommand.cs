/*
 * Maps the command name set_ltesw to the text AT+LTESW for target plcnet310; only Name differs
 * from get_ltesw.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet310lib.ATCommands {
    public class LTESW_Set_ATCommand : ATCommandInfo {
        public override string Name => "set_ltesw";
        public override string CmdText => "AT+LTESW";
        public override string Target => "plcnet310";
    }
}

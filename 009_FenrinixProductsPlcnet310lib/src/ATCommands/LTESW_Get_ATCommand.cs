/*
 * Maps the command name get_ltesw to the text AT+LTESW for target plcnet310; set_ltesw shares that
 * text.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet310lib.ATCommands {
    public class LTESW_Get_ATCommand : ATCommandInfo {
        public override string Name => "get_ltesw";
        public override string CmdText => "AT+LTESW";
        public override string Target => "plcnet310";
    }
}

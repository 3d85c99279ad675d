/*
 * Maps the command name get_ltesig to the text AT+LTESIG for target plcnet310; set_ltesig shares
 * that text.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet310lib.ATCommands {
    public class LTESIG_Get_ATCommand : ATCommandInfo {
        public override string Name => "get_ltesig";
        public override string CmdText => "AT+LTESIG";
        public override string Target => "plcnet310";
    }
}

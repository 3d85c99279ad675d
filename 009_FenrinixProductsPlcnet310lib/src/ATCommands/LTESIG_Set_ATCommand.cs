/*
 * Maps the command name set_ltesig to the text AT+LTESIG for target plcnet310; only Name differs
 * from get_ltesig.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet310lib.ATCommands {
    public class LTESIG_Set_ATCommand : ATCommandInfo {
        public override string Name => "set_ltesig";
        public override string CmdText => "AT+LTESIG";
        public override string Target => "plcnet310";
    }
}

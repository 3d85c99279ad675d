/*
 * Maps the command name set_dnss to the text AT+DNSS for target plcnet310; only Name differs from
 * get_dnss.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet310lib.ATCommands {
    public class DNSS_Set_ATCommand : ATCommandInfo {
        public override string Name => "set_dnss";
        public override string CmdText => "AT+DNSS";
        public override string Target => "plcnet310";
    }
}

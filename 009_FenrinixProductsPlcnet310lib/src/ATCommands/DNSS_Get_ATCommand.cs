/*
 * Maps the command name get_dnss to the text AT+DNSS for target plcnet310; set_dnss shares that
 * text.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet310lib.ATCommands {
    public class DNSS_Get_ATCommand : ATCommandInfo {
        public override string Name => "get_dnss";
        public override string CmdText => "AT+DNSS";
        public override string Target => "plcnet310";
    }
}

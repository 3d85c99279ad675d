/*
 * Maps the command name get_dnsd to the command text AT+DNSD, addressed to the target plcnet310.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet310lib.ATCommands {
    public class DNSD_Get_ATCommand : ATCommandInfo {
        public override string Name => "get_dnsd";
        public override string CmdText => "AT+DNSD";
        public override string Target => "plcnet310";
    }
}

/*
 * Maps the command name set_mac to the text AT+MAC for target plcnet310; only Name differs from
 * get_mac.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet310lib.ATCommands {
    public class MAC_Set_ATCommand : ATCommandInfo {
        public override string Name => "set_mac";
        public override string CmdText => "AT+MAC";
        public override string Target => "plcnet310";
    }
}

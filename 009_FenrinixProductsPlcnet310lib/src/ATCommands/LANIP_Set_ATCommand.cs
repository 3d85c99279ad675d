/*
 * Maps the command name set_lanip to the text AT+LANIP for target plcnet310; only Name differs
 * from get_lanip.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet310lib.ATCommands {
    public class LANIP_Set_ATCommand : ATCommandInfo {
        public override string Name => "set_lanip";
        public override string CmdText => "AT+LANIP";
        public override string Target => "plcnet310";
    }
}

/*
 * Maps the command name get_lanip to the text AT+LANIP for target plcnet310; set_lanip shares that
 * text.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet310lib.ATCommands {
    public class LANIP_Get_ATCommand : ATCommandInfo {
        public override string Name => "get_lanip";
        public override string CmdText => "AT+LANIP";
        public override string Target => "plcnet310";
    }
}

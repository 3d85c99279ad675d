/*
 * Maps the command name get_ntpsvr to the text AT+NTPSVR for target plcnet310; set_ntpsvr shares
 * that text.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet310lib.ATCommands {
    public class NTPSVR_Get_ATCommand : ATCommandInfo {
        public override string Name => "get_ntpsvr";
        public override string CmdText => "AT+NTPSVR";
        public override string Target => "plcnet310";
    }
}

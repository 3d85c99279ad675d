/*
 * Maps the command name set_ntpsvr to the text AT+NTPSVR for target plcnet310; only Name differs
 * from get_ntpsvr.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet310lib.ATCommands {
    public class NTPSVR_Set_ATCommand : ATCommandInfo {
        public override string Name => "set_ntpsvr";
        public override string CmdText => "AT+NTPSVR";
        public override string Target => "plcnet310";
    }
}

/*
 * Maps the command name set_gettime to the text AT+GETTIME for target plcnet310; only Name differs
 * from get_gettime.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet310lib.ATCommands {
    public class GETTIME_Set_ATCommand : ATCommandInfo {
        public override string Name => "set_gettime";
        public override string CmdText => "AT+GETTIME";
        public override string Target => "plcnet310";
    }
}

/*
 * Maps the command name get_gettime to the text AT+GETTIME for target plcnet310; set_gettime
 * shares that text.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet310lib.ATCommands {
    public class GETTIME_Get_ATCommand : ATCommandInfo {
        public override string Name => "get_gettime";
        public override string CmdText => "AT+GETTIME";
        public override string Target => "plcnet310";
    }
}

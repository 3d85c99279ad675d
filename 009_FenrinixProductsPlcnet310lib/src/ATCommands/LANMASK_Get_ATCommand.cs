/*
 * Maps the command name get_lanmask to the text AT+LANMASK for target plcnet310; set_lanmask
 * shares that text.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet310lib.ATCommands {
    public class LANMASK_Get_ATCommand : ATCommandInfo {
        public override string Name => "get_lanmask";
        public override string CmdText => "AT+LANMASK";
        public override string Target => "plcnet310";
    }
}

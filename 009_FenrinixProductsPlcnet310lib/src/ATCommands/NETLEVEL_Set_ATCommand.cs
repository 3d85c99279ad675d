/*
 * Maps the command name set_netlevel to the text AT+NETLEVEL for target plcnet310; only Name
 * differs from get_netlevel.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet310lib.ATCommands {
    public class NETLEVEL_Set_ATCommand : ATCommandInfo {
        public override string Name => "set_netlevel";
        public override string CmdText => "AT+NETLEVEL";
        public override string Target => "plcnet310";
    }
}

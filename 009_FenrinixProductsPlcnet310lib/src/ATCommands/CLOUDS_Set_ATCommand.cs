/*
 * Maps the command name set_clouds to the text AT+CLOUDS for target plcnet310; only Name differs
 * from get_clouds.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet310lib.ATCommands {
    public class CLOUDS_Set_ATCommand : ATCommandInfo {
        public override string Name => "set_clouds";
        public override string CmdText => "AT+CLOUDS";
        public override string Target => "plcnet310";
    }
}

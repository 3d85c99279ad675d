/*
 * Maps the command name set_cloudol to the text AT+CLOUDOL for target plcnet310; only Name differs
 * from get_cloudol.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet310lib.ATCommands {
    public class CLOUDOL_Set_ATCommand : ATCommandInfo {
        public override string Name => "set_cloudol";
        public override string CmdText => "AT+CLOUDOL";
        public override string Target => "plcnet310";
    }
}

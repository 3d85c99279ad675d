/*
 * Maps the command name get_cloudol to the text AT+CLOUDOL for target plcnet310; set_cloudol
 * shares that text.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet310lib.ATCommands {
    public class CLOUDOL_Get_ATCommand : ATCommandInfo {
        public override string Name => "get_cloudol";
        public override string CmdText => "AT+CLOUDOL";
        public override string Target => "plcnet310";
    }
}

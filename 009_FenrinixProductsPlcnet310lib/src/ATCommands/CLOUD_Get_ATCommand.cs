/*
 * Maps the command name get_cloud to the text AT+CLOUD for target plcnet310; set_cloud shares that
 * text.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet310lib.ATCommands {
    public class CLOUD_Get_ATCommand : ATCommandInfo {
        public override string Name => "get_cloud";
        public override string CmdText => "AT+CLOUD";
        public override string Target => "plcnet310";
    }
}

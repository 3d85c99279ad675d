/*
 * Maps the command name set_cloud to the text AT+CLOUD for target plcnet310; only Name differs
 * from get_cloud.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet310lib.ATCommands {
    public class CLOUD_Set_ATCommand : ATCommandInfo {
        public override string Name => "set_cloud";
        public override string CmdText => "AT+CLOUD";
        public override string Target => "plcnet310";
    }
}

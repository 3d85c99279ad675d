using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet310lib.ATCommands {
    /// <summary>
    /// Reads the pass-through (transmission) state from the device.
    /// </summary>
    public class PASSTHROUGH_Get_ATCommand : ATCommandInfo {
        public override string Name => "get_passthrough";
        public override string CmdText => "AT+PASSTHROUGH";
        public override string Target => "plcnet310";
    }
}

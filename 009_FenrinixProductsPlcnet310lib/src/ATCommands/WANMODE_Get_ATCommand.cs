using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet310lib.ATCommands {
    /// <summary>
    /// Reads the WAN port mode from the device.
    /// </summary>
    public class WANMODE_Get_ATCommand : ATCommandInfo {
        public override string Name => "get_wanmode";
        public override string CmdText => "AT+WANMODE";
        public override string Target => "plcnet310";
    }
}

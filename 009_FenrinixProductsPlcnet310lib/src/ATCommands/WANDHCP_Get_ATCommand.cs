using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet310lib.ATCommands {
    /// <summary>
    /// Reads the WAN DHCP switch from the device.
    /// </summary>
    public class WANDHCP_Get_ATCommand : ATCommandInfo {
        public override string Name => "get_wandhcp";
        public override string CmdText => "AT+WANDHCP";
        public override string Target => "plcnet310";
    }
}

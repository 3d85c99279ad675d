using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet310lib.ATCommands {
    /// <summary>
    /// Reads the WAN address, mask and gateway used with DHCP on.
    /// </summary>
    public class WANND_Get_ATCommand : ATCommandInfo {
        public override string Name => "get_wannd";
        public override string CmdText => "AT+WANND";
        public override string Target => "plcnet310";
    }
}

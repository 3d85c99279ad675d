using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet310lib.ATCommands {
    /// <summary>
    /// Reads the WAN address, mask and gateway used with DHCP off.
    /// </summary>
    public class WANNS_Get_ATCommand : ATCommandInfo {
        public override string Name => "get_wanns";
        public override string CmdText => "AT+WANNS";
        public override string Target => "plcnet310";
    }
}

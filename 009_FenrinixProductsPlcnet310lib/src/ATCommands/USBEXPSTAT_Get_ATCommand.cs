using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet310lib.ATCommands {
    /// <summary>
    /// Reads the USB drive state and its export progress from the device.
    /// </summary>
    public class USBEXPSTAT_Get_ATCommand : ATCommandInfo {
        public override string Name => "get_usbexpstat";
        public override string CmdText => "AT+USBEXPSTAT";
        public override string Target => "plcnet310";
    }
}

using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet310lib.ATCommands {
    /// <summary>
    /// Starts an export of the settings to the USB drive.
    /// </summary>
    public class USBEXP_Set_ATCommand : ATCommandInfo {
        public override string Name => "set_usbexp";
        public override string CmdText => "AT+USBEXP";
        public override string Target => "plcnet310";
    }
}

using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet310lib.ATCommands {
    /// <summary>
    /// Asks the device to eject the USB drive.
    /// </summary>
    public class SELFEXITUSB_Set_ATCommand : ATCommandInfo {
        public override string Name => "set_selfexitusb";
        public override string CmdText => "AT+SELFEXITUSB";
        public override string Target => "plcnet310";
    }
}

/*
 * Defines the plcnet310 restart command: ATCmdIndex finds it as "reboot", and ToCmd sends the bare
 * text "AT+Z".
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet310lib.ATCommands {
    /// <summary>
    /// Restarts the device.
    /// </summary>
    public class REBOOT_ATCommand : ATCommandInfo {
        public override string Name => "reboot";
        public override string CmdText => "AT+Z";
        public override string Target => "plcnet310";
    }
}

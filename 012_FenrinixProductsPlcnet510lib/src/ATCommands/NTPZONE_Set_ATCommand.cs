/*
 * Describes the set_ntpzone command for the plcnet510 target, using a block namespace; it shares
 * AT+NTPZONE with get_ntpzone.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet510lib.ATCommands
{
    public class NTPZONE_Set_ATCommand : ATCommandInfo
    {
        public override string Name => "set_ntpzone";
        public override string CmdText => "AT+NTPZONE";
        public override string Target => "plcnet510";
    }
}

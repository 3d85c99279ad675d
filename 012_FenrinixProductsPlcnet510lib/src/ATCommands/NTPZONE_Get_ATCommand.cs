/*
 * Describes the get_ntpzone command for the plcnet510 target, using a block namespace; it shares
 * AT+NTPZONE with set_ntpzone.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet510lib.ATCommands
{
    public class NTPZONE_Get_ATCommand : ATCommandInfo
    {
        public override string Name => "get_ntpzone";
        public override string CmdText => "AT+NTPZONE";
        public override string Target => "plcnet510";
    }
}

/*
 * Describes the set_ip command for the plcnet510 target, using a block namespace; it shares AT+IP
 * with get_ip.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet510lib.ATCommands
{
    public class IP_Set_ATCommand : ATCommandInfo
    {
        public override string Name => "set_ip";
        public override string CmdText => "AT+IP";
        public override string Target => "plcnet510";
    }
}

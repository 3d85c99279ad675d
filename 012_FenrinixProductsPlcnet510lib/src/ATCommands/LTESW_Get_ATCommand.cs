/*
 * Describes the get_ltesw command for the plcnet510 target; unlike its siblings it stores values
 * in get-only auto-properties set once per instance.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet510lib.ATCommands
{
    public class LTESW_Get_ATCommand : ATCommandInfo
    {
        public override string Name { get; } = "get_ltesw";
        public override string CmdText { get; } = "AT+LTESW";
        public override string Target { get; } = "plcnet510";
    }
}

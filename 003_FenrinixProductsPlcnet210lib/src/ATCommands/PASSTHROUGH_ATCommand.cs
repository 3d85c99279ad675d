/*
 * Declares a single read entry, get_passthrough, which sends AT+PASSTHROUGH to plcnet210 and has
 * no set counterpart.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet210lib.ATCommands
{

    /// <summary>
    /// 透传模式 获取
    /// </summary>
    public class PASSTHROUGH_ATCommand : ATCommandInfo
    {
        public override string Name => @"get_passthrough";
        public override string CmdText => @"AT+PASSTHROUGH";
        public override string Target => @"plcnet210";
    }
}

/*
 * Declares a single entry, get_dnsd, which sends AT+DNSD to plcnet210; this file has no set
 * counterpart.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet210lib.ATCommands
{
    /// <summary>
    /// 网络 DNSD 获取
    /// </summary>
    public class DNSD_Get_ATCommand : ATCommandInfo
    {
        public override string Name => @"get_dnsd";
        public override string CmdText => @"AT+DNSD";
        public override string Target => @"plcnet210";
    }


}

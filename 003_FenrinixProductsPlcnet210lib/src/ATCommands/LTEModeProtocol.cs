/*
 * Declares the get_ltemode and set_ltemode entries for the plcnet210 AT+LTEMODE command.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet210lib.ATCommands
{

    /// <summary>
    /// 网络制式 获取
    /// </summary>
    public class LTEMODE_Get_ATCommand : ATCommandInfo
    {
        public override string Name => @"get_ltemode";
        public override string CmdText => @"AT+LTEMODE";
        public override string Target => @"plcnet210";
    }

    /// <summary>
    /// 网络制式 设置
    /// </summary>
    public class LTEMODE_Set_ATCommand : ATCommandInfo
    {
        /// <summary>
        /// Shares AT+LTEMODE with the get entry, so the set_ltemode Name alone marks it as the
        /// write form.
        /// </summary>
        public override string Name => @"set_ltemode";
        public override string CmdText => @"AT+LTEMODE";
        public override string Target => @"plcnet210";
    }
}

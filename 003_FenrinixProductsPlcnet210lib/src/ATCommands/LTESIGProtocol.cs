/*
 * Declares the get_ltesig and set_ltesig entries for the plcnet210 AT+LTESIG command.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet210lib.ATCommands
{

    /// <summary>
    /// 当前信号强度 获取
    /// </summary>
    public class LTESIG_Get_ATCommand : ATCommandInfo
    {
        public override string Name => @"get_ltesig";
        public override string CmdText => @"AT+LTESIG";
        public override string Target => @"plcnet210";
    }

    /// <summary>
    /// 当前信号强度 设置
    /// </summary>
    public class LTESIG_Set_ATCommand : ATCommandInfo
    {
        /// <summary>
        /// The text and target match the get class exactly; only Name differs.
        /// </summary>
        public override string Name => @"set_ltesig";
        public override string CmdText => @"AT+LTESIG";
        public override string Target => @"plcnet210";
    }
}

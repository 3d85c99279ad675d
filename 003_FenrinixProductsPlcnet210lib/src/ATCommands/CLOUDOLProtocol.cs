/*
 * Declares the get_cloudol and set_cloudol entries, which both send AT+CLOUDOL to the plcnet210
 * target.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet210lib.ATCommands
{

    /// <summary>
    /// 云 获取
    /// </summary>
    public class CLOUDOL_Get_ATCommand : ATCommandInfo
    {
        public override string Name => @"get_cloudol";
        public override string CmdText => @"AT+CLOUDOL";
        public override string Target => @"plcnet210";
    }

    /// <summary>
    /// 云 设置
    /// </summary>
    public class CLOUDOL_Set_ATCommand : ATCommandInfo
    {
        /// <summary>
        /// Only Name differs from the get class; the command text and target are identical.
        /// </summary>
        public override string Name => @"set_cloudol";
        public override string CmdText => @"AT+CLOUDOL";
        public override string Target => @"plcnet210";
    }
}

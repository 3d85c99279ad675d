/*
 * Declares the get_cloud and set_cloud entries for the plcnet210 AT+CLOUD command.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet210lib.ATCommands
{

    /// <summary>
    /// 云 获取
    /// </summary>
    public class CLOUD_Get_ATCommand : ATCommandInfo
    {
        public override string Name => @"get_cloud";
        public override string CmdText => @"AT+CLOUD";
        public override string Target => @"plcnet210";
    }

    /// <summary>
    /// 云 设置
    /// </summary>
    public class CLOUD_Set_ATCommand : ATCommandInfo
    {
        /// <summary>
        /// Shares AT+CLOUD with the get class, so Name is the only field that separates reading
        /// from writing.
        /// </summary>
        public override string Name => @"set_cloud";
        public override string CmdText => @"AT+CLOUD";
        public override string Target => @"plcnet210";
    }
}

/*
 * Declares get_hwver and set_hwver for AT+HWVER on plcnet210. Both carry Obsolete with the error
 * flag set, so any code that references either type fails to build.
 */
using System;
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet210lib.ATCommands
{

    /// <summary>
    /// 芯片固件版本号
    /// </summary>
    [Obsolete("去掉",true)]
    public class HWVER_Get_ATCommand : ATCommandInfo
    {
        public override string Name => @"get_hwver";
        public override string CmdText => @"AT+HWVER";
        public override string Target => @"plcnet210";
    }

    /// <summary>
    /// 芯片固件版本号
    /// </summary>
    [Obsolete("去掉",true)]
    public class HWVER_Set_ATCommand : ATCommandInfo
    {
        /// <summary>
        /// Differs from the get class only in its Name.
        /// </summary>
        public override string Name => @"set_hwver";
        public override string CmdText => @"AT+HWVER";
        public override string Target => @"plcnet210";
    }
}

/*
 * Declares the read and write entries for the plcnet210 AT+APN command, pairing a get_apn key with
 * a set_apn key.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet210lib.ATCommands
{

    /// <summary>
    /// APN 获取
    /// </summary>
    public class APN_Get_ATCommand : ATCommandInfo
    {
        public override string Name => @"get_apn";
        public override string CmdText => @"AT+APN";
        public override string Target => @"plcnet210";
    }

    /// <summary>
    /// APN 设置 
    /// </summary>
    public class APN_Set_ATCommand : ATCommandInfo
    {
        /// <summary>
        /// The command text matches the get class exactly, so Name is the only field that tells the
        /// two apart.
        /// </summary>
        public override string Name => @"set_apn";
        public override string CmdText => @"AT+APN";
        public override string Target => @"plcnet210";
    }
}

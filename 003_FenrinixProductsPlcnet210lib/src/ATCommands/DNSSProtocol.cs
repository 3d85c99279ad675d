/*
 * Declares the get_dnss and set_dnss entries for the plcnet210 AT+DNSS command.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet210lib.ATCommands
{

    /// <summary>
    /// 网络 DNS 获取
    /// </summary>
    public class DNSS_Get_ATCommand : ATCommandInfo
    {
        public override string Name => @"get_dnss";
        public override string CmdText => @"AT+DNSS";             
        public override string Target => @"plcnet210";
    }

    /// <summary>
    /// 网络 DNS 设置 
    /// </summary>
    public class DNSS_Set_ATCommand : ATCommandInfo
    {
        /// <summary>
        /// Shares AT+DNSS with the get class, so the set_dnss Name alone marks this entry as the
        /// write form.
        /// </summary>
        public override string Name => @"set_dnss";
        public override string CmdText => @"AT+DNSS";             
        public override string Target => @"plcnet210";
    }
}

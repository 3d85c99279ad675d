/*
 * Declares the get_clouds and set_clouds entries for the plcnet210 AT+CLOUDS command.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet210lib.ATCommands
{
    ///<summary>
    ///云 获取
    ///</summary>
    public class CLOUDS_Get_ATCommand : ATCommandInfo
    {
        public override string Name => "get_clouds";
        public override string CmdText => "AT+CLOUDS";             
        public override string Target => "plcnet210";
    }
    /// <summary>
    /// Mirrors the get class field for field except Name, which is the only distinguishing value.
    /// </summary>
    public class CLOUDS_Set_ATCommand : ATCommandInfo
        {
            public override string Name => "set_clouds";
            public override string CmdText => "AT+CLOUDS";
            public override string Target => "plcnet210";
        }
    }

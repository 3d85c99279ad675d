/*
 * Maps get_langw to the text AT+LANGW for plcnet310; marked Obsolete, so every use raises a
 * compiler warning.
 */
using System;
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet310lib.ATCommands {
    [Obsolete]
    public class LANGW_Get_ATCommand : ATCommandInfo {
        public override string Name => "get_langw";
        public override string CmdText => "AT+LANGW";
        public override string Target => "plcnet310";
    }
}

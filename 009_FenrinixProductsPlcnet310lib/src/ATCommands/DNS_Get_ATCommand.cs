/*
 * Maps get_dns to the text AT+DNS for plcnet310; marked Obsolete, so every use raises a compiler
 * warning.
 */
using System;
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet310lib.ATCommands {
    [Obsolete]
    public class DNS_Get_ATCommand : ATCommandInfo {
        public override string Name => "get_dns";
        public override string CmdText => "AT+DNS";
        public override string Target => "plcnet310";
    }
}

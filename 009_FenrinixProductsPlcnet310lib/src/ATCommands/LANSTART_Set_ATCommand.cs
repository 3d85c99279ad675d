/*
 * Maps set_lanstart to the text AT+LANSTART for plcnet310; Obsolete with error set, so any source
 * reference fails to compile.
 */
using System;
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet310lib.ATCommands {
    [Obsolete("去掉", true)]
    public class LANSTART_Set_ATCommand : ATCommandInfo {
        public override string Name => "set_lanstart";
        public override string CmdText => "AT+LANSTART";
        public override string Target => "plcnet310";
    }
}

/*
 * Describes the set_dns command for the plcnet510 target; it is marked Obsolete, so any use draws
 * a compiler warning.
 */
using System;
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet510lib.ATCommands;

[Obsolete]
public class DNS_Set_ATCommand : ATCommandInfo
{
    public override string Name => "set_dns";
    public override string CmdText => "AT+DNS";
    public override string Target => "plcnet510";
}

/*
 * Describes the set_langw command for the plcnet510 target; it is marked Obsolete, so any use
 * draws only a warning.
 */
using System;
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet510lib.ATCommands;

[Obsolete]
public class LANGW_Set_ATCommand : ATCommandInfo
{
    public override string Name => "set_langw";
    public override string CmdText => "AT+LANGW";
    public override string Target => "plcnet510";
}

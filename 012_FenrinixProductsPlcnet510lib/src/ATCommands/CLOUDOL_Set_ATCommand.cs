/*
 * Describes the set_cloudol command for the plcnet510 target; it shares AT+CLOUDOL with
 * get_cloudol and differs only by Name.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet510lib.ATCommands;

public class CLOUDOL_Set_ATCommand : ATCommandInfo
{
    public override string Name => "set_cloudol";
    public override string CmdText => "AT+CLOUDOL";
    public override string Target => "plcnet510";
}

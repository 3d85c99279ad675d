/*
 * Registers the OPC server panel as a module with its view and view model, disabled by default and
 * sorted almost last.
 */
using CyroTo.MEF.Abstractions.Modules;

namespace CalleVia.Modules.OPCServer
{
    [Module(Id = 4, Sort = int.MaxValue - 1, Enable = false, Name = "Main_Tab_Header_Opc", ViewModelType = typeof(OPCServerPanelViewModel), ViewType = typeof(OPCServerPanel))]
    public class OPCServerPanelDefinition : ModuleDefinition
    {
    }
}

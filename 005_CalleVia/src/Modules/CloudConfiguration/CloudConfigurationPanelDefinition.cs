/*
 * Declares the cloud panel as a module, pairing its view and view model under the cloud tab header
 * with Id 5, Sort int.MaxValue and Enable false.
 */
using CyroTo.MEF.Abstractions.Modules;
using CalleVia;
using CalleVia.Modules.CloudConfiguration;

namespace CalleVia.Modules.CloudConfiguration
{
    [Module(Name = Strings.Main_Tab_Header_Cloud,
        ViewModelType = typeof(CloudConfigurationPanelViewModel),
        ViewType = typeof(CloudConfigurationPanel),
        Id = 5, Sort = int.MaxValue, Enable = false)]
    public class CloudConfigurationPanelDefinition : ModuleDefinition
    {
    }
}

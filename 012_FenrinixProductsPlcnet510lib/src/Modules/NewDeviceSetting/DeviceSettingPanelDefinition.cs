/*
 * Registers the settings tab purely through attributes, pairing its view and view model with id,
 * sort order, a header resource key and an icon resource key.
 */
using CyroTo.MEF.Abstractions.Modules;
namespace Fenrinix.Products.Plcnet510lib.Modules.NewDeviceSetting
{
    [Module(Id = 4, Sort = 3, Name = "Main_Tab_Header_Setting", ViewModelType = typeof(DeviceSettingPanelViewModel), ViewType = typeof(DeviceSettingPanel))]
    [ModuleMetadata("Icon_Res", "Main_Tab_Header_Setting_Icon")]
    public class DeviceSettingPanelDefinition : ModuleDefinition
    {
        public DeviceSettingPanelDefinition()
        { }
    }
}

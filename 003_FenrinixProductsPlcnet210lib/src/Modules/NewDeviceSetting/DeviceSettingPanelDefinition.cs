/*
 * Registers the settings tab through the Module attribute, pairing the DeviceSettingPanel view
 * with DeviceSettingPanelViewModel under Id 4 at sort position 3, with an icon resource key in
 * metadata. The class adds no behaviour of its own.
 */
using CyroTo.MEF.Abstractions.Modules;

namespace Fenrinix.Products.Plcnet210lib.Modules.NewDeviceSetting
{
    [Module(
        Id = 4,
        Sort = 3,
        Name = "Main_Tab_Header_Setting",
        ViewModelType = typeof(DeviceSettingPanelViewModel),
        ViewType = typeof(DeviceSettingPanel)
    )]
    [ModuleMetadata("Icon_Res", "Main_Tab_Header_Setting_Icon")]
    public class DeviceSettingPanelDefinition : ModuleDefinition
    {
        public DeviceSettingPanelDefinition()
        {
            
        }
    }
}

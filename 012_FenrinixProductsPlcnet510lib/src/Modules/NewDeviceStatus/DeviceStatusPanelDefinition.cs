/*
 * Declares the device status module with id 3, pairing DeviceStatusPanel with its view model and
 * an icon resource key.
 */
using CyroTo.MEF.Abstractions.Modules;

namespace Fenrinix.Products.Plcnet510lib.Modules.NewDeviceStatus
{
    [Module(Id = 3, Sort = 2, Name = "Main_Tab_Header_Status", ViewType = typeof(DeviceStatusPanel), ViewModelType = typeof(DeviceStatusPanelViewModel))]
    [ModuleMetadata("Icon_Res", "Main_Tab_Header_Status_Icon")] //图标
    public class DeviceStatusPanelDefinition : ModuleDefinition
    {
    }
}

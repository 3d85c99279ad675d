/*
 * Registers the device status tab as module id 3 with sort 2, pairing DeviceStatusPanel with
 * DeviceStatusPanelViewModel and naming its header and icon resource keys.
 */
using CyroTo.MEF.Abstractions.Modules;

namespace Fenrinix.Products.Plcnet210lib.Modules.NewDeviceStatus
{
    [ModuleAttribute(Id = 3, Sort = 2, Name = "Main_Tab_Header_Status", ViewModelType = typeof(DeviceStatusPanelViewModel), ViewType = typeof(DeviceStatusPanel))]
    [ModuleMetadata("Icon_Res", "Main_Tab_Header_Status_Icon")]
    public class DeviceStatusPanelDefinition : ModuleDefinition
    {
    }
}

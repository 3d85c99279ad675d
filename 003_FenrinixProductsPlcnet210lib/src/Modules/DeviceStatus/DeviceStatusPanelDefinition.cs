/*
 * Registers the device-status panel as module Id 1, Sort 0, pairing its view and view model. It is
 * marked obsolete and registered with Enable false.
 */
using System;

using CyroTo.MEF.Abstractions.Modules;
using CyroTo.UI.Wpf.Mvvm;

namespace Fenrinix.Products.Plcnet210lib.Modules.DeviceStatus
{
    [Obsolete("弃用")]
    [Module(Id = 1, Sort = 0, Name = "Main_Tab_Header_Status", Enable = false, ViewModelType = typeof(DeviceStatusPanelViewModel), ViewType = typeof(DeviceStatusPanel))]
    public class DeviceStatusPanelDefinition : ModuleDefinition
    {
        public DeviceStatusPanelDefinition()
            : base()
        {
        }
    }
}

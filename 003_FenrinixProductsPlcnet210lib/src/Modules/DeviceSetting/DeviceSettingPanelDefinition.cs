/*
 * Registers the device-settings panel as module Id 2, Sort 1, pairing its view and view model. It
 * is marked obsolete and registered with Enable false.
 */
using System;

using CyroTo.MEF.Abstractions.Modules;
using CyroTo.UI.Wpf.Mvvm;

namespace Fenrinix.Products.Plcnet210lib.Modules.DeviceSetting
{
    [Obsolete("弃用")]
    [Module(Id = 2, Sort = 1, Name = "Main_Tab_Header_Setting", Enable = false, ViewModelType = typeof(DeviceSettingPanelViewModel), ViewType = typeof(DeviceSettingPanel))]
    public class DeviceSettingPanelDefinition : ModuleDefinition
    {
        public DeviceSettingPanelDefinition()
            : base()
        {
        }
    }
}

/*
 * Hosts the device status module's view, a user control that only builds its UI and, when the
 * language setting changes, hands its base class the dictionary for the chosen language.
 */
using Prism.Events;
using System;
using System.Windows;
using CyroTo.Configurations;
using CyroTo.UI.Wpf.Controls;

namespace Fenrinix.Products.Plcnet510lib.Modules.NewDeviceStatus
{
    /// <summary>
    /// DeviceStatusPanel.xaml 的交互逻辑
    /// </summary>
    public partial class DeviceStatusPanel : BaseUserControl
    {
        public DeviceStatusPanel(IEventAggregator eventAggregator, ConfigHelper configHelper) : base(eventAggregator, configHelper)
        {
            this.InitializeComponent();
        }

        protected override ResourceDictionary[] LangSettingChanged(string lang)
        {
            ResourceDictionary resourceDictionary = new ResourceDictionary();
            // Uses the same lowercased relative path as NetPanel, so both panels resolve one
            // shared dictionary per language.
            resourceDictionary.Source =
                new Uri($@"/Fenrinix.Products.Plcnet510lib;component/Resources/Language/{lang.ToLower()}.xaml",
                    UriKind.Relative);
            return new[] { resourceDictionary };
        }
    }
}

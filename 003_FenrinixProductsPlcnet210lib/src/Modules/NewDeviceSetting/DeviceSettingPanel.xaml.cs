/*
 * Code-behind for the device settings panel. The constructor hands the event aggregator and config
 * helper to BaseUserControl and then builds the XAML-defined content.
 */
using System;
using CyroTo.UI.Wpf.Controls;
using System.Windows;
using System.Windows.Controls;
using CyroTo.Configurations;
using Prism.Events;

namespace Fenrinix.Products.Plcnet210lib.Modules.NewDeviceSetting
{
    /// <summary>
    /// DeviceSettingPanel.xaml 的交互逻辑
    /// </summary>
    public partial class DeviceSettingPanel : BaseUserControl
    {
        public DeviceSettingPanel(IEventAggregator eventAggregator, ConfigHelper configHelper) : base(eventAggregator, configHelper)
        {
            InitializeComponent();
        }

        protected override ResourceDictionary[] LangSettingChanged(string lang) => new ResourceDictionary[]
        {
            new ResourceDictionary() {
                // The language name is lowercased before the URI is built, so "EN-US" and "en-us"
                // both load Resources/Language/en-us.xaml from this assembly.
                Source = new Uri($"/Fenrinix.Products.Plcnet210lib;component/Resources/Language/{lang.ToLower()}.xaml", UriKind.Relative)
            },

        };
    }
}

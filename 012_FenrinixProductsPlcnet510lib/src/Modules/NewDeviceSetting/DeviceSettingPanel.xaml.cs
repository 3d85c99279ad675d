/*
 * WPF code-behind for the settings tab: it hands the event aggregator and config helper to the
 * base control, builds the XAML content, and gives back the language resource dictionary whenever
 * the language setting changes.
 */
using Prism.Events;
using System;
using System.Windows;
using System.Windows.Controls;
using CyroTo.Configurations;
using CyroTo.UI;
using CyroTo.UI.Wpf.Controls;

namespace Fenrinix.Products.Plcnet510lib.Modules.NewDeviceSetting
{
    /// <summary>
    /// DeviceSettingPanel.xaml 的交互逻辑
    /// </summary>
    public partial class DeviceSettingPanel : BaseUserControl
    {
        public DeviceSettingPanel(IEventAggregator eventAggregator, ConfigHelper configHelper)
            : base(eventAggregator, configHelper)
        {
            InitializeComponent();
        }

        protected override ResourceDictionary[] LangSettingChanged(string lang)
        {
            // The language code is lower-cased into the file name, so "EN-US" loads
            // Resources/Language/en-us.xaml from this assembly.
            return new[] { new ResourceDictionary { Source = new Uri("/Fenrinix.Products.Plcnet510lib;component/Resources/Language/" + lang.ToLower() + ".xaml", UriKind.Relative) } };
        }
    }
}

/*
 * Code-behind for the device status tab view: it builds the XAML content and, on a language
 * change, returns a single dictionary for the chosen language.
 */
using Prism.Events;
using System;
using System.Windows;
using CyroTo.Configurations;
using CyroTo.UI.Wpf.Controls;

namespace Fenrinix.Products.Plcnet210lib.Modules.NewDeviceStatus
{
    /// <summary>
    /// Interaction logic for DeviceStatusPanel.xaml
    /// </summary>
    public partial class DeviceStatusPanel : BaseUserControl
    {
        public DeviceStatusPanel(IEventAggregator eventAggregator, ConfigHelper configHelper) : base(eventAggregator, configHelper)
        {
            InitializeComponent();
        }

        protected override ResourceDictionary[] LangSettingChanged(string lang)
        {
            ResourceDictionary newLangDictionary = new ResourceDictionary();
            // The path is relative to this assembly's component resources, and the code is
            // lower-cased, so "ZH" maps to zh.xaml.
            newLangDictionary.Source = new Uri($"/Fenrinix.Products.Plcnet210lib;component/Resources/Language/{lang.ToLower()}.xaml", UriKind.Relative);

            return new ResourceDictionary[] { newLangDictionary };
        }
    }
}

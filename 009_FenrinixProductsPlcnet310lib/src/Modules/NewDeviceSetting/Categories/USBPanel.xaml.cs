/*
 * Code-behind for the USB panel: it hands its dependencies to the base control, loads its markup,
 * and maps a language code to a resource dictionary.
 */
using Prism.Events;
using System;
using System.Windows;
using System.Windows.Controls;
using CyroTo.Configurations;
using CyroTo.UI.Wpf.Controls;

namespace Fenrinix.Products.Plcnet310lib.Modules.NewDeviceSetting.Categories
{
    /// <summary>
    /// USBPanel.xaml 的互動邏輯
    /// </summary>
    public partial class USBPanel : BaseUserControl
    {
        public USBPanel(IEventAggregator eventAggregator, ConfigHelper configHelper) : base(eventAggregator, configHelper)
        {
            this.InitializeComponent();
        }

        protected override ResourceDictionary[] LangSettingChanged(string lang)
        {
            // The code is lowercased, so "EN-US" resolves to en-us.xaml under Resources/Language
            // in this assembly.
            var local = new ResourceDictionary
            {
                Source = new Uri($"/Fenrinix.Products.Plcnet310lib;component/Resources/Language/{lang.ToLower()}.xaml", UriKind.Relative)
            };

            return new ResourceDictionary[] { local };
        }
    }
}

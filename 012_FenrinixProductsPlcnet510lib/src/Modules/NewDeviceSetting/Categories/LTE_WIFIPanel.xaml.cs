/*
 * Pairs the LTE / Wi-Fi category metadata with the panel's code-behind. The panel hands its event
 * aggregator and config helper to BaseUserControl and builds its XAML. It supplies one language
 * dictionary per language and keeps combo-box selection changes from bubbling up.
 */
using Prism.Events;
using System;
using System.Windows;
using CyroTo.Configurations;
using CyroTo.UI.Wpf.Controls;
using Fenrinix.Products.Plcnet510lib.Modules.Categories;

namespace Fenrinix.Products.Plcnet510lib.Modules.NewDeviceSetting.Categories
{
    /// <summary>
    /// LTE / Wi-Fi settings page; registers LTE_WIFIPanel with LTE_WIFIViewModel as the setting
    /// category at SORT 4.
    /// </summary>
    [Category(typeof(LTE_WIFIPanel), typeof(LTE_WIFIViewModel))]
    [CategoryMetadata("ID", "{69E7DFDE-65B3-4924-BEB8-4DD9F0D26973}")]
    [CategoryMetadata("SORT", 4)]
    [CategoryMetadata("NAME", "LTE_WIFI")]
    [CategoryMetadata("RESOURCES_KEY", "Category_Tab_Header_Setting_LTE_WIFI")]
    [CategoryMetadata("MODULE", "DeviceSetting")]
    internal class LTE_WIFICategory
    {
    }

    public partial class LTE_WIFIPanel : BaseUserControl
    {
        public LTE_WIFIPanel(IEventAggregator eventAggregator, ConfigHelper configHelper)
            : base(eventAggregator, configHelper)
        {
            InitializeComponent();
        }

        protected override ResourceDictionary[] LangSettingChanged(string lang)
        {
            // The language name is lowercased, so "EN" loads
            // "/Fenrinix.Products.Plcnet510lib;component/Resources/Language/en.xaml", a relative
            // pack path into this assembly.
            return new[] { new ResourceDictionary { Source = new Uri($"/Fenrinix.Products.Plcnet510lib;component/Resources/Language/{lang.ToLower()}.xaml", UriKind.Relative) } };
        }

        private void ComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Kept from reaching the settings tab control as its own selection change.
            e.Handled = true;
        }
    }
}

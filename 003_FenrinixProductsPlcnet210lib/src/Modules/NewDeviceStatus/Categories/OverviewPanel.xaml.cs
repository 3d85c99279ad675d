/*
 * Declares the Overview tab for the device status module and its panel. The attributes pair the
 * panel with its view model and give the tab its metadata. The panel's language override returns
 * the resource dictionary for the requested language.
 */
using System.Windows;
using System;
using CyroTo.UI.Wpf.Controls;
using Prism.Events;
using CyroTo.Configurations;

namespace Fenrinix.Products.Plcnet210lib.Modules.NewDeviceStatus.Categories
{
    /// <summary>
    /// The panel and view model types come in through the attribute and not through code, so
    /// renaming either class must update it.
    /// </summary>
    [Modules.Categories.Category(typeof(OverviewPanel), typeof(OverviewViewModel))]
    [Modules.Categories.CategoryMetadata("ID", "{ABBE5315-A293-4E5E-9E3E-C3650DAEA287}")]
    [Modules.Categories.CategoryMetadata("SORT", 0)]
    [Modules.Categories.CategoryMetadata("NAME", "Overview")]
    [Modules.Categories.CategoryMetadata("RESOURCES_KEY", "Category_Tab_Header_Status_Overview")]
    [Modules.Categories.CategoryMetadata("MODULE", "DeviceStatus")]
    class OverviewCategory
    {
    }

    /// <summary>
    /// OverviewPanel.xaml 的交互逻辑
    /// </summary>
    public partial class OverviewPanel : BaseUserControl
    {
        public OverviewPanel(IEventAggregator eventAggregator, ConfigHelper configHelper) : base(eventAggregator, configHelper)
        {
            InitializeComponent();
        }

        protected override ResourceDictionary[] LangSettingChanged(string lang)
        {
            // The language code is lowercased into the file name, so "EN-US" resolves to
            // "Language/en-us.xaml".
            return new ResourceDictionary[]
            {
                new ResourceDictionary() { Source = new Uri($"/Fenrinix.Products.Plcnet210lib;component/Resources/Language/{lang.ToLower()}.xaml", UriKind.Relative), },
            };
        }
    }
}

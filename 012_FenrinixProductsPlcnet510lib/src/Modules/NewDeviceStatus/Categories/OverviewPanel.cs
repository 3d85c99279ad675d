/*
 * A WPF user control whose localized strings come from a per-language XAML dictionary, paired
 * through attributes with its view model and tab metadata so it can be registered as the
 * DeviceStatus module's overview category.
 */
using System;
using System.Windows;
using Prism.Events;
using Fenrinix.Products.Plcnet510lib.Modules.Categories;
using CyroTo.Configurations;
using CyroTo.UI.Wpf.Controls;

namespace Fenrinix.Products.Plcnet510lib.Modules.NewDeviceStatus.Categories;

public partial class OverviewPanel : BaseUserControl
{
    public OverviewPanel(IEventAggregator eventAggregator, ConfigHelper configHelper) : base(eventAggregator,
        configHelper)
    {
        InitializeComponent();
    }

    protected override ResourceDictionary[] LangSettingChanged(string lang)
    {
        return new[]
        {
            new ResourceDictionary
            {
                // The language code is lowercased to pick the file, so "EN" loads
                // ".../Language/en.xaml" from this library's assembly.
                Source = new Uri("/Fenrinix.Products.Plcnet510lib;component/Resources/Language/" + lang.ToLower() + ".xaml",
                    UriKind.Relative)
            }
        };
    }
}

/// <summary>
/// This class has no members; it only carries the registration attributes.
/// </summary>
[Category(typeof(OverviewPanel), typeof(OverviewViewModel))]
[CategoryMetadata("ID", "{ABBE5315-A293-4E5E-9E3E-C3650DAEA287}")]
[CategoryMetadata("SORT", 0)]
[CategoryMetadata("NAME", "Overview")]
[CategoryMetadata("RESOURCES_KEY", "Category_Tab_Header_Status_Overview")]
[CategoryMetadata("MODULE", "DeviceStatus")]
internal class OverviewCategory
{
}

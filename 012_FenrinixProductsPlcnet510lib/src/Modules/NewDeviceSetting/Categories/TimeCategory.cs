/*
 * Marker class whose attributes register TimePanel with TimeViewModel as a DeviceSetting category,
 * giving its ID, sort position 7, name and tab-header resource key.
 */
using Prism.Events;

using CyroTo.Abstractions;
using CyroTo.Configurations;
using CyroTo.UI.Wpf.Controls;
using CyroTo.UI.Wpf.Mvvm;
using CyroTo.UI.Wpf.Mvvm.Models;

using Fenrinix.Products.Plcnet510lib.Modules.Categories;


namespace Fenrinix.Products.Plcnet510lib.Modules.NewDeviceSetting.Categories
{
    [Category(typeof(TimePanel), typeof(TimeViewModel))]
    [CategoryMetadata("ID", "{FEAB1E41-6D0C-4931-8916-F99E667257D2}")]
    [CategoryMetadata("SORT", 7)]
    [CategoryMetadata("NAME", "System")]
    [CategoryMetadata("RESOURCES_KEY", "Category_Tab_Header_Setting_Time")]
    [CategoryMetadata("MODULE", "DeviceSetting")]
    internal class TimeCategory
    {
    }
}

/*
 * Marker class whose attributes register ThirdCloudPanel with ThirdCloudViewModel as a
 * DeviceSetting category, giving its ID, sort position 9, name and tab-header resource key. The
 * class itself has no members.
 */
using Prism.Events;

using CyroTo.Abstractions;
using CyroTo.Configurations;
using CyroTo.UI.Events;
using CyroTo.UI.Wpf.Controls;
using CyroTo.UI.Wpf.Mvvm;
using CyroTo.UI.Wpf.Mvvm.Models;

using Fenrinix.Products.Plcnet510lib.Modules.Categories;

using Application = System.Windows.Application;

namespace Fenrinix.Products.Plcnet510lib.Modules.NewDeviceSetting.Categories
{
    [Category(typeof(ThirdCloudPanel), typeof(ThirdCloudViewModel))]
    [CategoryMetadata("ID", "{298E001B-6469-4252-8491-A0A8794BDE27}")]
    [CategoryMetadata("SORT", 9)]
    [CategoryMetadata("NAME", "ThirdCloud")]
    [CategoryMetadata("RESOURCES_KEY", "Category_Tab_Header_Setting_ThirdCloud")]
    [CategoryMetadata("MODULE", "DeviceSetting")]
    [CategoryMetadata("MODE", CategoryMode.Online)]
    internal class ThirdCloudCategory
    {
    }
}

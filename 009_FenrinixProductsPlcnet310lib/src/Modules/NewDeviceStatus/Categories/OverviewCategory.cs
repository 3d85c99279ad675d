/*
 * Defines the Overview category of the device status module, pairing OverviewPanel as the view
 * with OverviewViewModel through attributes, and attaching metadata for its identifier, sort
 * position, name, header resource key and module.
 */
using Fenrinix.Products.Plcnet310lib.Modules.Categories;
using Prism.Events;
using CyroTo.Configurations;
using CyroTo.UI.Wpf.Controls;
using System.Windows;
using System.Windows.Controls;
using System.Net.NetworkInformation;
using CyroTo;
using System.Runtime.InteropServices.WindowsRuntime;

namespace Fenrinix.Products.Plcnet310lib.Modules.NewDeviceStatus.Categories
{
    [Category(typeof(OverviewPanel),typeof(OverviewViewModel))]
    [CategoryMetadata("ID", "{ABBE5315-A293-4E5E-9E3E-C3650DAEA287}")]
    [CategoryMetadata("SORT", 0)]   //排序編號
    [CategoryMetadata("NAME", "Overview")]
    [CategoryMetadata("RESOURCES_KEY", "Category_Tab_Header_Status_Overview")]
    [CategoryMetadata("MODULE", "DeviceStatus")]
    class OverviewCategory
    {
        /// <summary>
        /// The class has no state or behaviour of its own; everything it contributes is carried by
        /// its attributes.
        /// </summary>
        public OverviewCategory()
        {
        }
    }
}

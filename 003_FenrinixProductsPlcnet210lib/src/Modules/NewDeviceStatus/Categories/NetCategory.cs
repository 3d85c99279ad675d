/*
 * Declares a marker class whose attributes register NetPanel with NetViewModel as the Net category
 * of the DeviceStatus module, with sort value 3 and a header resource key.
 */
using Fenrinix.Products.Plcnet210lib.Modules.Categories;
using CyroTo.UI.Wpf.Mvvm;

namespace Fenrinix.Products.Plcnet210lib.Modules.NewDeviceStatus.Categories
{
    [Category(typeof(NetPanel), typeof(NetViewModel))]
    [CategoryMetadata("ID", "{31178675-D188-41FF-B567-06885301D965}")]
    [CategoryMetadata("SORT", 3)]
    [CategoryMetadata("NAME", "Net")]
    [CategoryMetadata("RESOURCES_KEY", "Category_Tab_Header_Status_Net")]
    [CategoryMetadata("MODULE", "DeviceStatus")]
    internal class NetCategory
    {
    }
}

/*
 * Registers the network status tab of the DeviceStatus module, pairing NetworkPanel with
 * NetViewModel and giving its ID, sort order, name and header resource key.
 */
using CyroTo.UI.Wpf.Mvvm.Models;
using Fenrinix.Products.Plcnet310lib.Modules.Categories;

namespace Fenrinix.Products.Plcnet310lib.Modules.NewDeviceStatus.Categories;

[Category(typeof(NetworkPanel), typeof(NetViewModel))]
[CategoryMetadata("ID", @"{D7598B3E-A437-4015-9530-A47778D7C2B5}")]
[CategoryMetadata("SORT", 1)]
[CategoryMetadata("NAME", @"Network")]
[CategoryMetadata("RESOURCES_KEY", @"Category_Tab_Header_Status_Network")]
[CategoryMetadata("MODULE", @"DeviceStatus")]
class NetworkCategory
{
}

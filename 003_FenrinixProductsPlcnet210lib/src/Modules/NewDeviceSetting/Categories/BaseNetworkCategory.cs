/*
 * Declares, only through attributes, the "BaseNetwork" tab of the "DeviceSetting" module: its
 * panel and view-model types, ID, sort value and header resource key.
 */
using Fenrinix.Products.Plcnet210lib.Modules.Categories;

namespace Fenrinix.Products.Plcnet210lib.Modules.NewDeviceSetting.Categories
{
    [Category(typeof(BaseNetworkPanel), typeof(BaseNetworkViewModel))]
    [CategoryMetadata("ID", "{6B78F950-FD7F-4870-9DC3-E6A2CDA5543D}")]
    [CategoryMetadata("SORT", 1)]
    [CategoryMetadata("NAME", "BaseNetwork")]
    [CategoryMetadata("RESOURCES_KEY", "Category_Tab_Header_Base_Network")]
    [CategoryMetadata("MODULE", "DeviceSetting")]
    internal class BaseNetworkCategory
    {
    }
}

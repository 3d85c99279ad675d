using Fenrinix.Products.Plcnet210lib.Modules.Categories;

namespace Fenrinix.Products.Plcnet210lib.Modules.NewDeviceStatus.Categories
{
    /// <summary>
    /// 网络参数
    /// </summary>
    [Category(typeof(NetworkPanel), typeof(NetworkViewModel))]
    [CategoryMetadata("ID", "{D7598B3E-A437-4015-9530-A47778D7C2B5}")]
    [CategoryMetadata("SORT", 1)]
    [CategoryMetadata("NAME", "Network")]
    [CategoryMetadata("RESOURCES_KEY", "Category_Tab_Header_Status_Network")]
    [CategoryMetadata("MODULE", "DeviceStatus")]
    internal class NetworkCategory
    {
    }
}

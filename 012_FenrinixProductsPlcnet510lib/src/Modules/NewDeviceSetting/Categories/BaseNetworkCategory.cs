using Fenrinix.Products.Plcnet510lib.Modules.Categories;

namespace Fenrinix.Products.Plcnet510lib.Modules.NewDeviceSetting.Categories
{
    /// <summary>
    /// 网络设置标签
    /// </summary>
    [Category(typeof(BaseNetworkPanel), typeof(BaseNetworkViewModel))]
    [CategoryMetadata("ID", "{6B78F950-FD7F-4870-9DC3-E6A2CDA5543D}")]
    [CategoryMetadata("SORT", 1)]
    [CategoryMetadata("NAME", "BaseNetwork")]
    [CategoryMetadata("RESOURCES_KEY", "Category_Tab_Header_Base_Network")]
    [CategoryMetadata("MODULE", "DeviceSetting")]
    class BaseNetworkCategory
    {
    }
}

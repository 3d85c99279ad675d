/*
 * Declares no members; its CategoryMetadata attributes hold the WAN category's ID, sort order,
 * name, resource key and module, and its Category attribute pairs WanPanel with WanViewModel.
 */
using Fenrinix.Products.Plcnet210lib.Modules.Categories;

namespace Fenrinix.Products.Plcnet210lib.Modules.NewDeviceSetting.Categories
{
    [CategoryMetadata("ID", "{FF40F00D-AE14-429C-A3E0-B0BBA650543D}")]
    [CategoryMetadata("SORT", 2)]
    [CategoryMetadata("NAME", "Wan")]
    [CategoryMetadata("RESOURCES_KEY", "Category_Tab_Header_Setting_Wan")]
    [CategoryMetadata("MODULE", "DeviceSetting")]
    [Category(typeof(WanPanel), typeof(WanViewModel))]
    internal class WanCategory
    {
    }
}

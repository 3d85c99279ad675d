using Fenrinix.Products.Plcnet310lib.Modules.Categories;

namespace Fenrinix.Products.Plcnet310lib.Modules.NewDeviceSetting.Categories
{
    /// <summary>
    /// The LAN settings tab: pairs LanPanel with LanViewModel, so the category index lists it and
    /// the product registers both types.
    /// </summary>
    [Category(typeof(LanPanel), typeof(LanViewModel))]
    [CategoryMetadata("ID", "{9ADDE7D5-AC72-4880-9485-93F2CD6C0DB6}")]
    [CategoryMetadata("SORT", 3)]
    [CategoryMetadata("NAME", "Lan")]
    [CategoryMetadata("RESOURCES_KEY", "Category_Tab_Header_Setting_Lan")]
    [CategoryMetadata("MODULE", "DeviceSetting")]
    class LanCategory { }
}

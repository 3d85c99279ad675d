/*
 * Declares the Manual tab of the DeviceSetting module by attributes alone, pairing ManualPanel
 * with ManualViewModel and giving its id, SORT 6 and resource key.
 */
namespace Fenrinix.Products.Plcnet510lib.Modules.NewDeviceSetting.Categories
{
    using Fenrinix.Products.Plcnet510lib.Modules.Categories;

    [Category(typeof(ManualPanel), typeof(ManualViewModel))]
    [CategoryMetadata("ID", "{EF359B34-BE0C-4115-87F4-4E824A34275D}")]
    [CategoryMetadata("SORT", 6)]
    [CategoryMetadata("NAME", "Manual")]
    [CategoryMetadata("RESOURCES_KEY", "Category_Tab_Header_Setting_Manual")]
    [CategoryMetadata("MODULE", "DeviceSetting")]
    class ManualCategory
    {
    }
}

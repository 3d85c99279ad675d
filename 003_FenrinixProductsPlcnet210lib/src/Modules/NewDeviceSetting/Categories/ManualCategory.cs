/*
 * Registers a settings category that pairs ManualPanel with ManualViewModel, with attribute
 * metadata giving its ID, sort position 6, display name, header resource key and the DeviceSetting
 * module.
 */
using Fenrinix.Products.Plcnet210lib.Modules.Categories;

namespace Fenrinix.Products.Plcnet210lib.Modules.NewDeviceSetting.Categories
{
    [Category(typeof(ManualPanel), typeof(ManualViewModel))]
    [CategoryMetadata("ID", "{EF359B34-BE0C-4115-87F4-4E824A34275D}")]
    [CategoryMetadata("SORT", 6)]
    [CategoryMetadata("NAME", "Manual")]
    [CategoryMetadata("RESOURCES_KEY", "Category_Tab_Header_Setting_Manual")]
    [CategoryMetadata("MODULE", "DeviceSetting")]
    internal class ManualCategory { }
}

/*
 * Declares an empty marker class whose attributes pair USBPanel with USBViewModel and attach ID,
 * sort, name, resource-key and module metadata.
 */
using Fenrinix.Products.Plcnet310lib.Modules.Categories;

namespace Fenrinix.Products.Plcnet310lib.Modules.NewDeviceSetting.Categories
{
    [Category(typeof(USBPanel), typeof(USBViewModel))]
    [CategoryMetadata("ID", "{EC4FA928-444A-4A3F-A721-187D0A3EA54B}")]
    [CategoryMetadata("SORT", 10)]
    [CategoryMetadata("NAME", "USB")]
    [CategoryMetadata("RESOURCES_KEY", "Category_Tab_Header_Setting_UFD")]
    [CategoryMetadata("MODULE", "DeviceSetting")]
    class USBCategory { }
}

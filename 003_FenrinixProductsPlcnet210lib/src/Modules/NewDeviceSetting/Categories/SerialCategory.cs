/*
 * Registers a settings category that pairs SerialPanel with SerialViewModel, with attribute
 * metadata giving its ID, sort position 0, display name, header resource key and the DeviceSetting
 * module.
 */
using Fenrinix.Products.Plcnet210lib.Modules.Categories;

namespace Fenrinix.Products.Plcnet210lib.Modules.NewDeviceSetting.Categories
{
    [Category(typeof(SerialPanel), typeof(SerialViewModel))]
    [CategoryMetadata("ID", "{2D143D69-33B3-4E6D-A7D4-67F549E46D44}")]
    [CategoryMetadata("SORT", 0)]
    [CategoryMetadata("NAME", "Serial")]
    [CategoryMetadata("RESOURCES_KEY", "Category_Tab_Header_Setting_Serial")]
    [CategoryMetadata("MODULE", "DeviceSetting")]
    internal class SerialCategory { }
}

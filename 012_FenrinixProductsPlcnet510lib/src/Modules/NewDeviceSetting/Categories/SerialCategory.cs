/*
 * Declares the Serial tab of the DeviceSetting module by attributes alone, pairing SerialPanel
 * with SerialViewModel, with SORT 0 where Manual uses 6.
 */
namespace Fenrinix.Products.Plcnet510lib.Modules.NewDeviceSetting.Categories
{
    using Fenrinix.Products.Plcnet510lib.Modules.Categories;

    [Category(typeof(SerialPanel), typeof(SerialViewModel))]
    [CategoryMetadata("ID", "{2D143D69-33B3-4E6D-A7D4-67F549E46D44}")]
    [CategoryMetadata("SORT", 0)]
    [CategoryMetadata("NAME", "Serial")]
    [CategoryMetadata("RESOURCES_KEY", "Category_Tab_Header_Setting_Serial")]
    [CategoryMetadata("MODULE", "DeviceSetting")]
    class SerialCategory
    {
    }
}

/*
 * Declares the GPS tab of the device settings module, bound to GPSPanel and GPSViewModel, with its
 * id, position 8, name and header resource key.
 */
using Prism.Events;
using Fenrinix.Products.Plcnet510lib.Modules.Categories;

namespace Fenrinix.Products.Plcnet510lib.Modules.NewDeviceSetting.Categories
{
    [Category(typeof(GPSPanel), typeof(GPSViewModel))]
    [CategoryMetadata("ID", "{8495DB9B-041B-407B-9DCE-525540C57FCD}")]
    [CategoryMetadata("SORT", 8)]
    [CategoryMetadata("NAME", "GPS")]
    [CategoryMetadata("RESOURCES_KEY", "Category_Tab_Header_Setting_GPS")]
    [CategoryMetadata("MODULE", "DeviceSetting")]
    class GPSCategory
    {
    }
}

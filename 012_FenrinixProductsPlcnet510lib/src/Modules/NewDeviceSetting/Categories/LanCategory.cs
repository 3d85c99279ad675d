/*
 * Declares the Lan tab of the device settings module, bound to LanPanel and LanViewModel, with its
 * id, sort position 3, name and header resource key.
 */
using System.Windows;
using Prism.Events;
using Fenrinix.Products.Plcnet510lib.Modules.Categories;

namespace Fenrinix.Products.Plcnet510lib.Modules.NewDeviceSetting.Categories
{
    [Category(typeof(LanPanel), typeof(LanViewModel))]
    [CategoryMetadata("ID", "{9ADDE7D5-AC72-4880-9485-93F2CD6C0DB6}")]
    [CategoryMetadata("SORT", 3)]
    [CategoryMetadata("NAME", "Lan")]
    [CategoryMetadata("RESOURCES_KEY", "Category_Tab_Header_Setting_Lan")]
    [CategoryMetadata("MODULE", "DeviceSetting")]
    class LanCategory
    {
    }
}

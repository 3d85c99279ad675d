/*
 * Declares the Serial category of the device status module only through attribute metadata,
 * linking SerialPanel to SerialViewModel; the class body is empty, so every setting a host reads
 * here comes from the attributes.
 */
using System.Windows;
using System.Windows.Controls;
using CyroTo.Abstractions;
using Fenrinix.Products.Plcnet510lib.Modules.Categories;
namespace Fenrinix.Products.Plcnet510lib.Modules.NewDeviceStatus.Categories
{
    [CategoryMetadata("NAME", "Serial")]
    [CategoryMetadata("ID", "{11742B7C-B422-48BA-B22D-F26620CDE73A}")]
    [CategoryMetadata("SORT", 2)]
    [CategoryMetadata("RESOURCES_KEY", "Category_Tab_Header_Status_Serial")]
    [CategoryMetadata("MODULE", "DeviceStatus")]
    [Category(typeof(SerialPanel), typeof(SerialViewModel))]
    class SerialCategory
    {
        public SerialCategory()
        { }
    }
}

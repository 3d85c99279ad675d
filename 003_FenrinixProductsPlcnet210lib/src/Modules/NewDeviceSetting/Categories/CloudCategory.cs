/*
 * Registers the Cloud tab of the DeviceSetting module through attributes, pairing CloudPanel with
 * CloudViewModel and giving its ID, sort position 5 and header resource key.
 */
using Fenrinix.Products.Plcnet210lib.Modules.Categories;
using CyroTo.UI.Abstractions;

namespace Fenrinix.Products.Plcnet210lib.Modules.NewDeviceSetting.Categories
{
    [Category(typeof(CloudPanel), typeof(CloudViewModel))]
    [CategoryMetadata("ID", "{5DA79925-23C7-41B0-AF54-943CC95BC688}")]
    [CategoryMetadata("SORT", 5)]
    [CategoryMetadata("NAME", "Cloud")]
    [CategoryMetadata("RESOURCES_KEY", "Category_Tab_Header_Setting_Cloud")]
    [CategoryMetadata("MODULE", "DeviceSetting")]
    class CloudCategory
    {

    }
}

using System.ComponentModel.Composition;
using CyroTo.MEF.Abstractions.Attributes;
using Fenrinix.Products.Plcnet310lib.Modules.Categories;
using Fenrinix.Products.Plcnet310lib.Utilities;
using Fenrinix.Products.Plcnet310lib.Modules.Profile;
using Prism.Events;
using CyroTo.Configurations;
using CyroTo.UI.Wpf.Controls;
using System.Windows;
using System.Windows.Controls;
using System.Net.NetworkInformation;
using static Fenrinix.Products.Plcnet310lib.SuportedProduct;
using Fenrinix.Products.Plcnet310lib.DataContent;
using CyroTo;
using CyroTo.Core.Utils;
using Fenrinix.Products.Plcnet310lib.Communication.Core.IO;
using Fenrinix.Products.Plcnet310lib.Modules.NewDeviceStatus.Constants;
using CyroTo.UI.Wpf.Controls.Command;
using Fenrinix.Products.Plcnet310lib.Communication.Json;
using Ookii.Dialogs.Wpf;
using Fenrinix.Products.Plcnet310lib.Modules.ControlModules.Controls.Events.Args;
using CyroTo.UI.Wpf.ViewModel;
using ControlLib.Device.v20;
using Fenrinix.Products.Plcnet310lib.Communication.JsonObject.Download;
using Fenrinix.Products.Plcnet310lib.Modules.ControlModules.Controls.Models;
using Fenrinix.Products.Plcnet310lib.Communication.JsonObject.V100;
using Fenrinix.Products.Plcnet310lib.Communication.JsonObject;
using Fenrinix.Products.Plcnet310lib.Communication.Core.Processors.ModBusTCP;
using Fenrinix.Products.Plcnet310lib.Modules.AppSetting.Models;
using Fenrinix.Products.Plcnet310lib.Tools;
using Fenrinix.Products.Plcnet310lib.Modules.NewDeviceStatus.Models;
using System.Runtime.InteropServices.WindowsRuntime;

namespace Fenrinix.Products.Plcnet310lib.Modules.NewDeviceStatus.Categories
{
    /// <summary>
    /// Registers this class as a category that pairs OverviewPanel with OverviewViewModel; the
    /// class itself carries no behavior, only the metadata below.
    /// </summary>
    [Category(typeof(OverviewPanel),typeof(OverviewViewModel))]
    [CategoryMetadata("ID", "{ABBE5315-A293-4E5E-9E3E-C3650DAEA287}")]
    [CategoryMetadata("SORT", 0)]   //排序編號
    [CategoryMetadata("NAME", "Overview")]
    [CategoryMetadata("RESOURCES_KEY", "Category_Tab_Header_Status_Overview")]
    [CategoryMetadata("MODULE", "DeviceStatus")]
    class OverviewCategory
    {
        public OverviewCategory()
        {
        }
    }
}

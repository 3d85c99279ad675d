using Prism.Events;
using System.Windows;
using System.Windows.Controls;
using CyroTo.Abstractions;
using CyroTo.Configurations;
using CyroTo.Models.APIResult;
using CyroTo.Models.ATCommands;
using CyroTo.UI.Wpf.Controls;
using CyroTo.UI.Wpf.Mvvm;
using CyroTo.UI.Wpf.Mvvm.Models;
using CyroTo.UI.Abstractions;
using CyroTo.Utils;
using CyroTo.UI.Wpf.Mvvm.ViewModels;
using CyroTo.Utils.Extensions;
using CyroTo.UI.Wpf;
using System.Security.Cryptography.X509Certificates;
using static CyroTo.UI.Wpf.Utils.Exceptions;
using Fenrinix.Products.Plcnet210lib.Internals;
using System.Runtime.CompilerServices;
using System.Buffers.Text;
using System.Buffers.Binary;
using LanguageAbstractions = Fenrinix.Products.Plcnet210lib.Resources.Language.Abstractions;
using Fenrinix.Products.Plcnet210lib.Modules.Categories;
using CyroTo.Utils;

namespace Fenrinix.Products.Plcnet210lib.Modules.NewDeviceSetting.Categories
{
    /// <summary>
    /// LTE_WIFIPanel.xaml 的交互逻辑
    /// </summary>
    public partial class LTE_WIFIPanel
    {
    }

    /// <summary>
    /// LTE_WiFi
    /// </summary>
    [Category(typeof(LTE_WIFIPanel), typeof(LTE_WIFIViewModel))]
    [Fenrinix.Products.Plcnet210lib.Modules.Categories.CategoryMetadata("ID", "{69E7DFDE-65B3-4924-BEB8-4DD9F0D26973}")]
    [Fenrinix.Products.Plcnet210lib.Modules.Categories.CategoryMetadata("SORT", 4)]
    [Fenrinix.Products.Plcnet210lib.Modules.Categories.CategoryMetadata("NAME", "LTE_WIFI")]
    [Fenrinix.Products.Plcnet210lib.Modules.Categories.CategoryMetadata("RESOURCES_KEY", "Category_Tab_Header_Setting_LTE_WIFI")]
    [Fenrinix.Products.Plcnet210lib.Modules.Categories.CategoryMetadata("MODULE", "DeviceSetting")]
    internal class LTE_WIFICategory
    {
    }
}

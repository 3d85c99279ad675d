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
    /// GPSPanel.xaml 的交互逻辑
    /// </summary>
    public partial class GPSPanel
    {
    }



}

/*
 * Declares the Serial category of the DeviceStatus module through attributes alone. SerialPanel is
 * its view and SerialViewModel its logic, with a fixed GUID as ID, sort position 2 and the
 * resource key for its tab header. The class has no members.
 */
using System.Windows;
using System.Windows.Controls;
using Fenrinix.Products.Plcnet210lib.Modules.Categories;
using Prism.Events;
using CyroTo.Abstractions;
using CyroTo.Configurations;
using CyroTo.UI.Events;
using CyroTo.UI.Wpf.Controls;
using CyroTo.UI.Wpf.Mvvm;
using CyroTo.UI.Wpf;
using CyroTo.Models.ATCommands;
using CyroTo.Utils.Extensions;
using CyroTo.MEF.Abstractions.Modules;
using CyroTo.UI.Wpf.Mvvm.Models;
using CyroTo.Models;
using System.Runtime.CompilerServices;

namespace Fenrinix.Products.Plcnet210lib.Modules.NewDeviceStatus.Categories
{
    [Category(typeof(SerialPanel), typeof(SerialViewModel))]
    [CategoryMetadata("ID", "{11742B7C-B422-48BA-B22D-F26620CDE73A}")]
    [CategoryMetadata("SORT", 2)]
    [CategoryMetadata("NAME", "Serial")]
    [CategoryMetadata("RESOURCES_KEY", "Category_Tab_Header_Status_Serial")]
    [CategoryMetadata("MODULE", "DeviceStatus")]
    internal class SerialCategory
    {
        public SerialCategory()
        {

        }
    }
}

/*
 * Code-behind for the device-status view. It builds the XAML content and, on each language change,
 * returns a single resource dictionary for the chosen language, taken from this assembly.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using CyroTo.UI.Wpf.Controls;
using CyroTo.Configurations;
using Prism.Events;

using Fenrinix.Products.Plcnet210lib.Modules.Categories;

namespace Fenrinix.Products.Plcnet210lib.Modules.DeviceStatus
{
    /// <summary>
    /// DeviceStatusPanel.xaml 的交互逻辑
    /// </summary>
    public partial class DeviceStatusPanel : BaseUserControl
    {
        public DeviceStatusPanel(IEventAggregator eventAggregator, ConfigHelper configHelper)
            : base(eventAggregator, configHelper)
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Lower-cases the language code into a relative resource path in this assembly. For
        /// example, "ZH-CN" loads .../Language/zh-cn.xaml.
        /// </summary>
        protected override ResourceDictionary[] LangSettingChanged(string lang)
        {
            ResourceDictionary panelresdict = new ResourceDictionary() { Source = new Uri("/Fenrinix.Products.Plcnet210lib;component/Resources/Language/" + lang.ToLower() + ".xaml", UriKind.Relative) };

            return new ResourceDictionary[] { panelresdict };
        }
    }
}

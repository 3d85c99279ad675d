/*
 * Hosts the network-parameters view and supplies this library's language dictionary for the
 * current UI language.
 */
using Prism.Events;
using System;
using System.Windows.Controls;
using CyroTo.Configurations;
using CyroTo.UI.Wpf.Controls;
using Fenrinix.Products.Plcnet210lib.Modules.Categories;
using CyroTo.UI.Wpf.Mvvm.Models;
using CyroTo.Models.APIResult;
using System.Windows;
using CyroTo.Utils.Extensions;

namespace Fenrinix.Products.Plcnet210lib.Modules.NewDeviceStatus.Categories
{
    /// <summary>
    /// 网络参数 界面
    /// </summary>
    public partial class NetworkPanel : BaseUserControl
    {
        public NetworkPanel(IEventAggregator eventAggregator, ConfigHelper configHelper)
            : base(eventAggregator, configHelper)
        {
            InitializeComponent();
        }

        /// <summary>
        /// The language code is lower-cased to form the file name, so "en-US" loads
        /// Resources/Language/en-us.xaml from this assembly.
        /// </summary>
        protected override ResourceDictionary[] LangSettingChanged(string lang)
        {
            return new ResourceDictionary[]
            {
                new ResourceDictionary{ Source = new Uri($"/Fenrinix.Products.Plcnet210lib;component/Resources/Language/{lang.ToLower()}.xaml", UriKind.Relative)}
            };
        }
    }
}

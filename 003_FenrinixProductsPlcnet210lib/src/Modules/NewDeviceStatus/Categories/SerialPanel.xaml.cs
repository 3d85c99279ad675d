/*
 * Code-behind for the serial status view, which SerialCategory pairs with SerialViewModel. The
 * constructor passes its services to BaseUserControl and builds the XAML content.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Prism.Events;
using CyroTo.Configurations;
using CyroTo.UI.Wpf.Controls;

namespace Fenrinix.Products.Plcnet210lib.Modules.NewDeviceStatus.Categories
{
    /// <summary>
    /// SerialPanel.xaml 的交互逻辑
    /// </summary>
    public partial class SerialPanel : BaseUserControl
    {
        public SerialPanel(IEventAggregator eventAggregator, ConfigHelper configHelper) : base(eventAggregator, configHelper)
        {
            InitializeComponent();
        }

        protected override ResourceDictionary[] LangSettingChanged(string lang) => new ResourceDictionary[]
        {
            new ResourceDictionary() {
                // Lowercasing the language name maps any casing to one file, so "ZH-CN" and
                // "zh-cn" resolve to the same dictionary. The returned list holds only this one
                // entry.
                Source = new Uri($"/Fenrinix.Products.Plcnet210lib;component/Resources/Language/{lang.ToLower()}.xaml", UriKind.Relative)
            },

        };
    }
}

/*
 * WPF code-behind for the serial status panel: it passes the event aggregator and config helper to
 * the base control, builds the XAML content, and supplies the language dictionary on a language
 * change.
 */
using Prism.Events;
using System;
using System.Windows;
using System.Windows.Controls;
using CyroTo.Configurations;
using CyroTo.UI;
using CyroTo.UI.Wpf.Controls;

namespace Fenrinix.Products.Plcnet510lib.Modules.NewDeviceStatus.Categories
{
    /// <summary>
    /// SerialPanel.xaml 的交互逻辑
    /// </summary>
    public partial class SerialPanel : BaseUserControl
    {
        public SerialPanel(IEventAggregator eventAggregator, ConfigHelper configHelper)
            : base(eventAggregator, configHelper)
        {
            InitializeComponent();
        }

        protected override ResourceDictionary[] LangSettingChanged(string lang)
        {
            return new[] { new ResourceDictionary
            {
                // The lower-cased language code picks the file, so "ZH-CN" maps to
                // Resources/Language/zh-cn.xaml in this assembly.
                Source =   new Uri("/Fenrinix.Products.Plcnet510lib;component/Resources/Language/"+lang.ToLower()+".xaml", UriKind.Relative)
            } };
        }
    }
}

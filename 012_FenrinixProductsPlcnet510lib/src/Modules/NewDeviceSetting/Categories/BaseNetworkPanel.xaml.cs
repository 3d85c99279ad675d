/*
 * Code-behind for the device network-settings panel, whose visuals come from its XAML. The
 * constructor passes the event aggregator and config helper to the base control, then builds the
 * XAML content. The control supplies a per-language resource dictionary when the language changes.
 * It also keeps selection changes from its combo boxes inside the panel.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CyroTo.Configurations;
using Prism.Events;
using CyroTo.UI.Wpf.Domain;
using CyroTo.UI.Wpf.Controls;
using CyroTo.UI.Wpf;
using MahApps.Metro.Controls;
using CyroTo.UI.Events;
using CyroTo.UI.Abstractions;
using System.Composition;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using MahApps.Metro.Controls.Dialogs;
using CyroTo.UI.Wpf.Controls.Dialogs;
using Fenrinix.Products.Plcnet510lib.Modules.Categories;
using CyroTo;
using CyroTo.UI.Wpf.Mvvm;

namespace Fenrinix.Products.Plcnet510lib.Modules.NewDeviceSetting.Categories
{
    /// <summary>
    /// 基础设置面板控件
    ///   - 参数设置
    ///      - 设备网络设置
    /// </summary>
    public partial class BaseNetworkPanel
        : BaseUserControl
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="eventAggregator"></param>
        /// <param name="configHelper"></param>
        public BaseNetworkPanel(
            IEventAggregator eventAggregator,
            ConfigHelper configHelper)
            : base(eventAggregator, configHelper)
        {
            InitializeComponent();
        }

        /// <summary>
        /// 切换语言资源文件
        /// </summary>
        /// <param name="lang">语言代号</param>
        /// <returns>返回新的资源文件</returns>
        protected override ResourceDictionary[] LangSettingChanged(string lang)
        {
            ResourceDictionary res = new ResourceDictionary();
            // The language code is lower-cased to form the file name, so "en-US" loads
            // ".../Resources/Language/en-us.xaml".
            res.Source = new Uri($"/Fenrinix.Products.Plcnet510lib;component/Resources/Language/{lang.ToLower()}.xaml", UriKind.Relative);
            // 返回多个ResourceDictionary实例合并为单个ResourceDictionary类后，无法正常更改语言
            return new ResourceDictionary[] { res };
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged is a bubbling routed event, so marking it handled keeps an inner
            // combo-box change from reaching ancestor selectors such as the tab control hosting
            // this panel.
            e.Handled = true;
        }
    }
}

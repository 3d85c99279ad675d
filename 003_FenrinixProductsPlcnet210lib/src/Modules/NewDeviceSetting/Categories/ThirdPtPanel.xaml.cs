/*
 * Registers the time settings tab in the device-setting module; the TimeCategory attributes pair
 * TimePanel with TimeViewModel under the name "System" and sort position 7. TimePanel loads a
 * language resource dictionary chosen by the lowercased language code. It also marks ComboBox
 * selection changes as handled so they stop at the panel.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CyroTo.Configurations;
using CyroTo.UI.Wpf.Controls;
using Prism.Events;
using Fenrinix.Products.Plcnet210lib.Modules.Categories;

namespace Fenrinix.Products.Plcnet210lib.Modules.NewDeviceSetting.Categories
{
    /// <summary>
    /// 时间配置页面
    /// </summary>
    [Category(typeof(TimePanel), typeof(TimeViewModel))]
    [CategoryMetadata("ID", "{FEAB1E41-6D0C-4931-8916-F99E667257D2}")]
    [CategoryMetadata("SORT", 7)]
    [CategoryMetadata("NAME", "System")]
    [CategoryMetadata("RESOURCES_KEY", "Category_Tab_Header_Setting_Time")]
    [CategoryMetadata("MODULE", "DeviceSetting")]
    internal class TimeCategory
    {
        public TimeCategory()
        {
            
        }
    }

    /// <summary>
    /// TimePanel.xaml 的交互逻辑
    /// </summary>
    public partial class TimePanel : BaseUserControl
    {
        public TimePanel(IEventAggregator eventAggregator, ConfigHelper configHelper) : base(eventAggregator, configHelper)
        {
            InitializeComponent();
        }

        protected override ResourceDictionary[] LangSettingChanged(string lang)
        {
            ResourceDictionary ret = new ResourceDictionary();
            ret.Source = new Uri("/Fenrinix.Products.Plcnet210lib;component/Resources/Language/" + lang.ToLower() + ".xaml", UriKind.Relative);
            return new ResourceDictionary[] { ret };
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged is a bubbling routed event shared by every Selector, so without
            // this an enclosing Selector such as a TabControl would also receive the ComboBox's
            // change as its own.
            e.Handled = true;
        }
    }
}

/*
 * Serves as a user control for a serial settings panel: it passes its injected event aggregator
 * and config helper to the base control, loads its markup, and returns a language resource
 * dictionary chosen by language name. It also marks combo box selection changes as handled so they
 * stop at this panel.
 */
using Prism.Events;
using System.Windows;
using System.Windows.Controls;
using CyroTo.Configurations;
using CyroTo.UI.Wpf.Controls;

namespace Fenrinix.Products.Plcnet210lib.Modules.NewDeviceSetting.Categories
{
    /// <summary>
    /// SerialPanel.xaml 的交互逻辑
    /// </summary>
    public partial class SerialPanel : BaseUserControl
    {
        /// <summary>
        /// 来自容器注入
        /// </summary>
        /// <param name="eventAggregator"></param>
        /// <param name="configHelper"></param>
        public SerialPanel(IEventAggregator eventAggregator, ConfigHelper configHelper) : base(eventAggregator, configHelper)
        {
            // Must run first so the markup's controls exist before anything uses them.
            InitializeComponent();
        }

        protected override ResourceDictionary[] LangSettingChanged(string lang)
        {
            return new ResourceDictionary[] {
                new ()
                {
                    // The name is lower-cased, so "EN-US" resolves to en-us.xaml in this
                    // assembly's Resources/Language folder.
                    Source = new System.Uri("/Fenrinix.Products.Plcnet210lib;component/Resources/Language/" + $"{lang.ToLower()}.xaml", System.UriKind.Relative)
                }
            };
        }

        /// <summary>
        /// 阻止ComboBox，在此容器内冒泡上传
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            //阻止ComboBox，在此容器内冒泡上传
            e.Handled = true;
        }
    }
}

/*
 * Hosts the WAN settings panel: it hands the event aggregator and config helper to
 * BaseUserControl, builds the XAML, and supplies a per-language resource dictionary.
 */
using Prism.Events;
using System.Windows;
using System.Windows.Controls;
using CyroTo;
using CyroTo.Configurations;
using CyroTo.UI.Wpf.Controls;

namespace Fenrinix.Products.Plcnet210lib.Modules.NewDeviceSetting.Categories
{
    /// <summary>
    /// WanPanel.xaml 的交互逻辑
    /// </summary>
    public partial class WanPanel : BaseUserControl
    {
        public WanPanel(IEventAggregator eventAggregator, ConfigHelper configHelper)
            : base(eventAggregator, configHelper)
        {
            InitializeComponent();
        }

        protected override ResourceDictionary[] LangSettingChanged(string lang)
        {
            // lang must be non-null; it is lower-cased into the file name, so "EN" loads
            // Resources/Language/en.xaml from this assembly.
            var resc = new ResourceDictionary()
            {
                Source = new System.Uri("/Fenrinix.Products.Plcnet210lib;component/Resources/Language/" + lang.ToLower() + ".xaml", System.UriKind.Relative),
            };
            return new ResourceDictionary[] { resc };
        }


        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Marking it handled stops the routed SelectionChanged event bubbling to ordinary
            // handlers on ancestor controls.
            e.Handled = true;
        }


    }
}

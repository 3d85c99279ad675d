/*
 * Code-behind for the time settings panel. It loads the resource dictionary for the chosen
 * language and stops ComboBox selection changes from bubbling further.
 */
using Prism.Events;

using CyroTo.Configurations;
using CyroTo.UI.Wpf.Controls;

namespace Fenrinix.Products.Plcnet510lib.Modules.NewDeviceSetting.Categories
{
    /// <summary>
    /// TimePanel.xaml 的交互逻辑
    /// </summary>
    public partial class TimePanel : BaseUserControl
    {
        public TimePanel(IEventAggregator eventAggregator, ConfigHelper configHelper) : base(eventAggregator, configHelper)
        {
            InitializeComponent();
        }

        protected override System.Windows.ResourceDictionary[] LangSettingChanged(string lang)
        {
            // The language name is lowercased to form the path, e.g. "en" loads
            // Resources/Language/en.xaml.
            var l = new System.Windows.ResourceDictionary
            {
                Source = new System.Uri(@"/Fenrinix.Products.Plcnet510lib;component/Resources/Language/" + lang.ToLower() + ".xaml", System.UriKind.Relative)
            };
            return new[] { l };
        }

        private void ComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // SelectionChanged is a bubbling routed event, so marking it handled keeps a selection
            // change from reaching selectors among the panel's ancestors.
            e.Handled = true;
        }
    }
}

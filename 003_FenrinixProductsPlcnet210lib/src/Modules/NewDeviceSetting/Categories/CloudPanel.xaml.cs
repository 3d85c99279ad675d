/*
 * Code-behind for the Cloud settings panel: it hands its dependencies to BaseUserControl, supplies
 * the language dictionary for the chosen language and marks combo box selection changes as
 * handled.
 */
using Prism.Events;
using System.Windows;
using System.Windows.Controls;
using CyroTo.Configurations;
using CyroTo.UI.Wpf.Controls;

namespace Fenrinix.Products.Plcnet210lib.Modules.NewDeviceSetting.Categories
{
    /// <summary>
    /// CloudPanel.xaml 的交互逻辑
    /// </summary>
    public partial class CloudPanel : BaseUserControl
    {

        public CloudPanel(IEventAggregator eventAggregator, ConfigHelper configHelper) : base(eventAggregator, configHelper)
        {
            InitializeComponent();
        }

        protected override ResourceDictionary[] LangSettingChanged(string lang)
        {
            // Builds a relative pack URI from the lowercased language name, so "EN-US" loads
            // Resources/Language/en-us.xaml.
            var d0 = new ResourceDictionary
            {
                Source = new System.Uri("/Fenrinix.Products.Plcnet210lib;component/Resources/Language/" + lang.ToLower() + ".xaml", System.UriKind.Relative)
            };

            return new[] { d0 };
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Keeps the bubbling SelectionChanged routed event from reaching parent elements.
            e.Handled = true;
        }


       
    }
}

/*
 * Code-behind for a WPF user control that builds its XAML layout, supplies a per-language resource
 * dictionary, and stops combo box selection changes from bubbling to parent elements.
 */
using System.Windows.Controls;
using Prism.Events;
using CyroTo.Configurations;
using CyroTo.UI.Wpf.Controls;

namespace Fenrinix.Products.Plcnet510lib.Modules.NewDeviceSetting.Categories
{
    /// <summary>
    /// Interaction logic for SerialPanel.xaml
    /// </summary>
    public partial class SerialPanel :BaseUserControl
    {
        public SerialPanel(IEventAggregator eventAggregator, ConfigHelper configHelper) : base(eventAggregator, configHelper)
        {
            InitializeComponent();
        }

        protected override System.Windows.ResourceDictionary[] LangSettingChanged(string lang)
        {
            return new[]
            {
                new System.Windows.ResourceDictionary()
                {
                    // The language code is lowercased into a relative pack URI in this assembly,
                    // so "EN" loads Resources/Language/en.xaml.
                    Source = new System.Uri("/Fenrinix.Products.Plcnet510lib;component/Resources/Language/" + lang.ToLower() + ".xaml", System.UriKind.Relative)
                } 
            };
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Marking the routed event handled stops it bubbling to ancestor controls.
            e.Handled = true;
        }
    }
}

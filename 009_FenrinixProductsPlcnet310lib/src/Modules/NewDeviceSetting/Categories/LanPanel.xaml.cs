/*
 * WPF panel that forwards its dependencies to the base control, supplies a per-language resource
 * dictionary and stops combo box selection events from bubbling.
 */
using System.Windows;
using System.Windows.Controls;
using CyroTo.UI.Wpf.Controls;
using CyroTo.Configurations;
using Prism.Events;

namespace Fenrinix.Products.Plcnet310lib.Modules.NewDeviceSetting.Categories
{
	public partial class LanPanel : BaseUserControl
	{
		public LanPanel(IEventAggregator eventAggregator, ConfigHelper configHelper) : base(eventAggregator, configHelper)
		{
			this.InitializeComponent();
		}

		protected override ResourceDictionary[] LangSettingChanged(string lang)
		{
			ResourceDictionary languageSettings = new ResourceDictionary();
			// The language code is lower-cased, so "EN" loads Resources/Language/en.xaml from this
			// library's assembly.
			languageSettings.Source = new System.Uri("/Fenrinix.Products.Plcnet310lib;component/Resources/Language/" + lang.ToLower() + ".xaml", System.UriKind.Relative);
			return new ResourceDictionary[] { languageSettings };
		}
        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Marking the routed event handled keeps ancestor elements from reacting to the
            // selection change.
            e.Handled = true;
        }
    }
}

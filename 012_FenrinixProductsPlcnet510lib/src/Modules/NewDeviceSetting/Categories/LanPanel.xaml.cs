/*
 * WPF user control that passes its event aggregator and config helper to the base class, supplies
 * a per-language resource dictionary, and keeps combo box selection changes from bubbling up.
 */
using Prism.Events;
using System;
using CyroTo.Configurations;
using CyroTo.UI.Wpf.Controls;
using System.Windows;
using System.Windows.Controls;



namespace Fenrinix.Products.Plcnet510lib.Modules.NewDeviceSetting.Categories
{
    /// <summary>
    /// LanPanel.xaml 的互動邏輯
    /// </summary>
    public partial class LanPanel : BaseUserControl
    {
        public LanPanel(IEventAggregator eventAggregator, ConfigHelper configHelper)
            : base(eventAggregator, configHelper)
        {
            InitializeComponent();
        }

        /// <summary>
        /// The language code is lowercased into the assembly resource path, so "EN" loads
        /// Language/en.xaml.
        /// </summary>
        protected override ResourceDictionary[] LangSettingChanged(String lang) => new ResourceDictionary[1] { new ResourceDictionary() { Source = new Uri(String.Format(@"/Fenrinix.Products.Plcnet510lib;component/Resources/Language/{0}.xaml", lang.ToLower()), UriKind.Relative) } };

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Marking it handled keeps this routed event from reaching ancestor handlers.
            e.Handled = true;
        }
    }
}

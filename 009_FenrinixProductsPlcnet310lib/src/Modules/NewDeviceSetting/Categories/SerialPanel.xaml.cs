/*
 * Serial settings panel that hands its event aggregator and config helper to the base control,
 * supplies a per-language resource dictionary when the language changes, and stops combo box
 * selection changes from bubbling up.
 */
using Prism.Events;
using System;
using System.Windows;
using System.Windows.Controls;
using CyroTo.Configurations;
using CyroTo.UI.Wpf.Controls;

namespace Fenrinix.Products.Plcnet310lib.Modules.NewDeviceSetting.Categories
{
    /// <summary>
    /// SerialPanel.xaml 的互動邏輯
    /// </summary>
    public partial class SerialPanel : BaseUserControl
    {
        public SerialPanel(IEventAggregator eventAggregator,
            ConfigHelper configHelper) : base(eventAggregator, configHelper)
        {
            InitializeComponent();
        }

        protected override ResourceDictionary[] LangSettingChanged(string lang)
        {
            var rd = new ResourceDictionary();
            // The code is lowercased, so "EN-US" loads en-us.xaml from this assembly's
            // Resources/Language folder.
            rd.Source = new Uri($"/Fenrinix.Products.Plcnet310lib;component/Resources/Language/{lang.ToLower()}.xaml", System.UriKind.Relative);
            return new ResourceDictionary[] { rd };
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Marking it handled keeps parent elements' ordinary SelectionChanged handlers from
            // running for this routed event.
            e.Handled = true;
        }
    }
}

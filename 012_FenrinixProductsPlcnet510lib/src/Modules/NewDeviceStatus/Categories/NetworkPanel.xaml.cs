/*
 * Code-behind for the network status panel: builds the XAML view and, when the language changes,
 * supplies the resource dictionary for that language.
 */
using Prism.Events;
using System;
using System.Windows;
using System.Windows.Controls;
using CyroTo.Configurations;
using CyroTo.UI.Wpf.Controls;

namespace Fenrinix.Products.Plcnet510lib.Modules.NewDeviceStatus.Categories
{
    /// <summary>
    /// Interaction logic for NetworkPanel.xaml
    /// </summary>
    public partial class NetworkPanel : BaseUserControl
    {
        public NetworkPanel(IEventAggregator eventAggregator, ConfigHelper configHelper) : base(eventAggregator, configHelper)
        {
            InitializeComponent();
        }

        /// <summary>
        /// Example: lang "EN" loads Resources/Language/en.xaml, because the name is lowercased.
        /// </summary>
        protected override ResourceDictionary[] LangSettingChanged(string lang)
        {
            return new ResourceDictionary[]{
                    new ResourceDictionary(){ Source = new Uri($"/Fenrinix.Products.Plcnet510lib;component/Resources/Language/{lang.ToLower()}.xaml", UriKind.Relative) },
                };
        }
    }
}

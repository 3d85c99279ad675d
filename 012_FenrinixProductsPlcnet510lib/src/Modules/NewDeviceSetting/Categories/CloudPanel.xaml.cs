/*
 * Registers a settings category named Cloud, using attribute metadata that pairs CloudPanel with
 * CloudViewModel, and holds that panel's code-behind. The panel swaps in a resource dictionary for
 * each language, and it stops combo box selection changes from travelling further up the tree.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CyroTo.UI.Wpf.Controls;
using Prism.Events;
using CyroTo.Configurations;
using System.Composition;
using CyroTo.UI.Wpf;
using Fenrinix.Products.Plcnet510lib.Modules.Categories;

namespace Fenrinix.Products.Plcnet510lib.Modules.NewDeviceSetting.Categories
{
    /// <summary>
    /// A marker class with no members; the attributes carry its id, its sort position 5, its
    /// display name, its resource key and its module.
    /// </summary>
    [Category(typeof(CloudPanel), typeof(CloudViewModel))]
    [CategoryMetadata("ID", "{5DA79925-23C7-41B0-AF54-943CC95BC688}")]
    [CategoryMetadata("SORT", 5)]
    [CategoryMetadata("NAME", "Cloud")]
    [CategoryMetadata("RESOURCES_KEY", "Category_Tab_Header_Setting_Cloud")]
    [CategoryMetadata("MODULE", "DeviceSetting")]
    internal class CloudCategory
    {

    }

    /// <summary>
    /// CloudPanel.xaml 的交互逻辑
    /// </summary>
    public partial class CloudPanel : BaseUserControl
    {
        public CloudPanel(IEventAggregator eventAggregator, ConfigHelper configHelper)
            : base(eventAggregator, configHelper)
        {
            InitializeComponent();
        }

        /// <summary>
        /// The language code is lowercased to build the resource path; for example, "EN-US" loads
        /// Resources/Language/en-us.xaml from this assembly.
        /// </summary>
        protected override ResourceDictionary[] LangSettingChanged(string lang)
        {
            return new ResourceDictionary[]
            {
                new ResourceDictionary(){ Source=new Uri($@"/Fenrinix.Products.Plcnet510lib;component/Resources/Language/{lang.ToLower()}.xaml",UriKind.Relative) },
            };
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Marking the routed SelectionChanged event as handled keeps ancestor controls from
            // receiving it.
            e.Handled = true;
        }
    }
}

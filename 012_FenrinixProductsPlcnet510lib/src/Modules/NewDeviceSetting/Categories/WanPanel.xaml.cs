/*
 * Declares a WAN settings tab category through metadata attributes that pair the panel with its
 * view model, and defines that panel, which loads a language resource dictionary by language code
 * and stops combo box selection events from bubbling upward.
 */
using Prism.Events;
using System.Windows;
using System.Windows.Controls;
using Fenrinix.Products.Plcnet510lib.Modules.Categories;
using CyroTo.Configurations;
using CyroTo.UI.Wpf.Controls;

namespace Fenrinix.Products.Plcnet510lib.Modules.NewDeviceSetting.Categories
{
    /// <summary>
    /// Attributes give the category its id, sort position 2, name, header resource key and module.
    /// </summary>
    [CategoryMetadata("ID", "{FF40F00D-AE14-429C-A3E0-B0BBA650543D}")]
    [CategoryMetadata("SORT", 2)]
    [CategoryMetadata("NAME", "Wan")]
    [CategoryMetadata("RESOURCES_KEY", "Category_Tab_Header_Setting_Wan")]
    [CategoryMetadata("MODULE", "DeviceSetting")]
    [Category(typeof(WanPanel), typeof(WanViewModel))]
    internal class WanCategory
    {
    }

    /// <summary>
    /// WanPanel.xaml 的互動邏輯
    /// </summary>
    public partial class WanPanel : BaseUserControl
    {
        public WanPanel(IEventAggregator eventAggregator, ConfigHelper configHelper) :
            base(eventAggregator, configHelper)
        {
            InitializeComponent();
        }

        protected override ResourceDictionary[] LangSettingChanged(string lang)
        {
            // The code is lowercased, so "EN-US" maps to Language/en-us.xaml inside this library
            // assembly.
            var dict = new ResourceDictionary { Source = new System.Uri("/Fenrinix.Products.Plcnet510lib;component/Resources/Language/" + lang.ToLower() + ".xaml", System.UriKind.Relative) };
            var returnValue = new ResourceDictionary[] { dict };
            return returnValue;
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Marking the routed event handled keeps ancestors, such as an enclosing TabControl,
            // from receiving it.
            e.Handled = true;
        }
    }
}

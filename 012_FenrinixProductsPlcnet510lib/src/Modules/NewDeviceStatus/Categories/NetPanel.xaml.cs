/*
 * Registers the Net category of the device status module through attributes and supplies its
 * panel, a user control whose only logic builds the language dictionary for the chosen language
 * when the language setting changes.
 */
using Prism.Events;
using System;
using System.Windows;
using CyroTo.Configurations;
using CyroTo.UI.Wpf.Controls;
using Fenrinix.Products.Plcnet510lib.Modules.Categories;

namespace Fenrinix.Products.Plcnet510lib.Modules.NewDeviceStatus.Categories
{
    /// <summary>
    /// The MODULE value "DeviceStatus" is the key that DeviceStatusPanelViewModel passes to
    /// GetCategoryItems, and the attribute pairs NetPanel with NetViewModel.
    /// </summary>
    [Category(typeof(NetPanel), typeof(NetViewModel))]
    [CategoryMetadata("ID", "{31178675-D188-41FF-B567-06885301D965}")]
    [CategoryMetadata("SORT", 3)]
    [CategoryMetadata("NAME", "Net")]
    [CategoryMetadata("RESOURCES_KEY", "Category_Tab_Header_Status_Net")]
    [CategoryMetadata("MODULE", "DeviceStatus")]
    class NetCategory
    {
    }

    /// <summary>
    /// NetPanel.xaml 的交互逻辑
    /// </summary>
    public partial class NetPanel : BaseUserControl
    {
        public NetPanel(IEventAggregator eventAggregator, ConfigHelper configHelper) : base(eventAggregator, configHelper)
        {
            this.InitializeComponent();
        }

        protected override ResourceDictionary[] LangSettingChanged(string lang)
        {
            ResourceDictionary resourceDictionary = new ResourceDictionary();
            // The language name is lowercased into a relative pack URI, so "EN" maps to
            // Resources/Language/en.xaml in this assembly.
            resourceDictionary.Source =
                new Uri($@"/Fenrinix.Products.Plcnet510lib;component/Resources/Language/{lang.ToLower()}.xaml",
                    UriKind.Relative);
            return new[] { resourceDictionary };
        }
    }
}

/*
 * Declares a USB settings category through attribute metadata that pairs the USBPanel view with
 * USBViewModel, and defines that panel, which loads its XAML and returns a per-language resource
 * dictionary when the language changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CyroTo.UI.Wpf.Controls;
using CyroTo.Configurations;
using Prism.Events;
using Fenrinix.Products.Plcnet510lib.Modules.Categories;

namespace Fenrinix.Products.Plcnet510lib.Modules.NewDeviceSetting.Categories
{
   /// <summary>
   /// The class body is empty; only these attributes carry the category's ID, sort order, name,
   /// header resource key and module.
   /// </summary>
   [Category(typeof(USBPanel), typeof(USBViewModel))]
   [CategoryMetadata("ID", "{EC4FA928-444A-4A3F-A721-187D0A3EA54B}")]
   [CategoryMetadata("SORT", 10)]
   [CategoryMetadata("NAME", "USB")]
   [CategoryMetadata("RESOURCES_KEY", "Category_Tab_Header_Setting_UFD")]
   [CategoryMetadata("MODULE", "DeviceSetting")]
   internal class USBCategory
   {

   }

   /// <summary>
   /// USBPanel.xaml 的互動邏輯
   /// </summary>
   public partial class USBPanel:BaseUserControl
    {
      public USBPanel(IEventAggregator eventAggregator, ConfigHelper configHelper) : base(eventAggregator, configHelper)
      {
         InitializeComponent();
      }

      /// <summary>
      /// The language code is lowercased before building the pack URI, so "EN-US" resolves to
      /// Resources/Language/en-us.xaml in this assembly.
      /// </summary>
      protected override ResourceDictionary[] LangSettingChanged(string lang)
      {
         return new ResourceDictionary[]
         {
         new ResourceDictionary() { Source = new Uri($"/Fenrinix.Products.Plcnet510lib;component/Resources/Language/{lang.ToLower()}.xaml", UriKind.Relative) }
         };
      }
   }
}

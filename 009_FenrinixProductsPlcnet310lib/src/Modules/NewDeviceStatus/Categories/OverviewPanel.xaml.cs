/*
 * Code-behind for the overview panel: it builds its XAML layout on construction and, through the
 * base class's LangSettingChanged hook, supplies the resource dictionary for a given language.
 */
using Prism.Events;
using CyroTo.Configurations;
using CyroTo.UI.Wpf.Controls;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Fenrinix.Products.Plcnet310lib.Modules.NewDeviceStatus.Categories
{
    /// <summary>
    /// OverviewPanel.xaml 的互動邏輯
    /// </summary>
    public partial class OverviewPanel : BaseUserControl
    {
        public OverviewPanel(IEventAggregator eventAggregator, ConfigHelper configHelper) : base(eventAggregator, configHelper)
        {
            InitializeComponent();
        }

        protected override ResourceDictionary[] LangSettingChanged(string lang)
        {
            ResourceDictionary dict = new ResourceDictionary();
            // The language is lowercased into the file name, so "EN-US" loads
            // "/Fenrinix.Products.Plcnet310lib;component/Resources/Language/en-us.xaml" from this
            // assembly; a null lang throws NullReferenceException here.
            dict.Source = new Uri("/Fenrinix.Products.Plcnet310lib;component/Resources/Language/" + lang.ToLower() + ".xaml", UriKind.Relative);
            return new ResourceDictionary[] { dict };

        }
    }
}

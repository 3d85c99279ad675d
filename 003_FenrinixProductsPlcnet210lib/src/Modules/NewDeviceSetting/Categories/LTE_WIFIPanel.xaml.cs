/*
 * Sets up the LTE/APN settings page and supplies the language dictionary that the base control
 * loads when the language setting changes.
 */
using System;
using System.Windows;
using CyroTo.Configurations;
using CyroTo.UI.Wpf.Controls;
using Prism.Events;

namespace Fenrinix.Products.Plcnet210lib.Modules.NewDeviceSetting.Categories
{
    /// <summary>
    /// LTE_WIFIPanel.xaml: the LTE / APN settings page (the rest of the class is in
    /// LTE_WIFICategory.xaml.cs).
    /// </summary>
    public partial class LTE_WIFIPanel : BaseUserControl
    {
        public LTE_WIFIPanel(IEventAggregator eventAggregator, ConfigHelper configHelper) : base(eventAggregator, configHelper)
        {
            InitializeComponent();
        }

        /// <summary>
        /// The culture name is lowercased to form the file name, so "zh-CN" maps to
        /// Resources/Language/zh-cn.xaml inside this assembly.
        /// </summary>
        protected override ResourceDictionary[] LangSettingChanged(string lang)
        {
            return new ResourceDictionary[]
            {
                new ResourceDictionary { Source = new Uri($"/Fenrinix.Products.Plcnet210lib;component/Resources/Language/{lang.ToLower()}.xaml", UriKind.Relative) }
            };
        }
    }
}

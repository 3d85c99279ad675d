/*
 * Code-behind for the Net category view: the constructor only builds the XAML content, and a
 * language change is answered with the matching language resource dictionary from this assembly.
 */
using System;
using System.Windows;
using MahApps.Metro.Controls;
using Newtonsoft.Json.Linq;
using Prism.Events;
using CyroTo;
using CyroTo.Configurations;
using CyroTo.UI;
using CyroTo.UI.Wpf.Controls;
using CyroTo.UI.Wpf.Controls.Dialogs;
using CyroTo.UI.Wpf.Mvvm;
using CyroTo.UI.Wpf.Mvvm.Models;
using CyroTo.UI.Wpf.Mvvm.ViewModels;
using CyroTo.Utils;
using CyroTo.Utils.Extensions;

namespace Fenrinix.Products.Plcnet210lib.Modules.NewDeviceStatus.Categories
{
    /// <summary>
    /// NetPanel.xaml 的交互逻辑
    /// </summary>
    public partial class NetPanel : BaseUserControl
    {
        public NetPanel(IEventAggregator eventAggregator, ConfigHelper configHelper) : base(eventAggregator, configHelper)
        {
            InitializeComponent();
        }

        protected override ResourceDictionary[] LangSettingChanged(string lang)
        {
            ResourceDictionary newLangDictionary = new ResourceDictionary();
            // The language code is lower-cased before it goes into the path, so "EN" and "en" both
            // resolve to Resources/Language/en.xaml; a code with no matching file has no
            // dictionary to load.
            newLangDictionary.Source = new Uri($"/Fenrinix.Products.Plcnet210lib;component/Resources/Language/{lang.ToLower()}.xaml", UriKind.Relative);

            return new ResourceDictionary[] { newLangDictionary };
        }
    }
}

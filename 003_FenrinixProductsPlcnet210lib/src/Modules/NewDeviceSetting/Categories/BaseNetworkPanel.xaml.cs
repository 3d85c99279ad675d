/*
 * Code-behind for the base network panel. It builds the XAML content, supplies a language resource
 * dictionary when the base control asks for one, and keeps combo box selection changes from
 * bubbling to ancestor handlers.
 */
using System;
using System.Windows;

using Prism.Events;

using Fenrinix.Products.Plcnet210lib.Modules.Categories;

using CyroTo.Configurations;
using CyroTo.UI.Wpf.Abstractions;
using CyroTo.UI.Wpf.Controls;
using CyroTo.UI.Wpf.Mvvm;

namespace Fenrinix.Products.Plcnet210lib.Modules.NewDeviceSetting.Categories
{
    /// <summary>
    /// BaseNetworkPanel.xaml 的交互逻辑
    /// </summary>
    public partial class BaseNetworkPanel : BaseUserControl
    {
        public BaseNetworkPanel(IEventAggregator eventAggregator,
            ConfigHelper configHelper) : base(eventAggregator, configHelper)
        {
            InitializeComponent();
        }

        protected override ResourceDictionary[] LangSettingChanged(string lang)
        {
            return new ResourceDictionary[]
            {
                new ResourceDictionary
                {
                    // The language code is lower-cased to form the file name. For example, "EN-US"
                    // loads Resources/Language/en-us.xaml from the Plcnet210lib assembly.
                    Source = new Uri("/Fenrinix.Products.Plcnet210lib;component/Resources/Language/" +
                        $"{lang.ToLower()}.xaml", UriKind.Relative)
                }
            };
        }

        private void ComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // SelectionChanged is a bubbling routed event, so marking it handled stops ancestors,
            // such as a surrounding tab control, from reacting to a combo box choice.
            e.Handled = true;
        }
    }
}

/*
 * Hosts the network status view as a user control and supplies a language resource dictionary for
 * each chosen language.
 */
using Prism.Events;
using System.Windows;
using System.Windows.Controls;
using CyroTo.Configurations;
using CyroTo.Models;
using CyroTo.Models.APIResult;
using CyroTo.UI.Events;
using CyroTo.UI.Wpf.Controls;

namespace Fenrinix.Products.Plcnet310lib.Modules.NewDeviceStatus.Categories
{
    /// <summary>
    /// NetworkPanel.xaml 的交互逻辑
    /// </summary>

    public partial class NetworkPanel : BaseUserControl
    {
        public NetworkPanel(IEventAggregator eventAggregator, ConfigHelper configHelper) : base(eventAggregator, configHelper)
        {
            this.InitializeComponent();
        }
        /// <summary>
        /// Returns one dictionary per call, built from the language code passed in.
        /// </summary>
        protected override ResourceDictionary[]? LangSettingChanged(string lang)
        {
            return new ResourceDictionary[]{
                new()
                {
                    // The language code is lowercased into a relative pack path, so "EN-US" loads
                    // Resources/Language/en-us.xaml from this assembly.
                    Source=new System.Uri("/Fenrinix.Products.Plcnet310lib;component/Resources/Language/"+lang.ToLower()+".xaml", System.UriKind.Relative)
                }
            };
        }
    }
}

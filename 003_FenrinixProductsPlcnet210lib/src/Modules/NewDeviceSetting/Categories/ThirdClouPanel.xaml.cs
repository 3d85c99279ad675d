/*
 * Registers an online-only third-party cloud settings tab and hosts the embedded Chromium browser
 * for it. The constructor attaches the request, download, keyboard, context-menu and
 * render-process handlers to the browser and subscribes to its frame-load-end notification. Each
 * finished frame load is republished on the UI thread as a BrowserLoadedEvent carrying browser id
 * 1, the HTTP status and the plugin name "Plcnet210", which ThirdCloudViewModel filters on to
 * finish its pending page load.
 */
using CefSharp;
using Prism.Events;
using System;
using System.Windows;
using CyroTo.UI.Wpf.Controls;
using CyroTo.Configurations;
using CyroTo.Abstractions;
using CyroTo.UI.Events;
using CyroTo.UI.Cef;
using Fenrinix.Products.Plcnet210lib.Modules.Categories;
using CyroTo.UI.Wpf;

namespace Fenrinix.Products.Plcnet210lib.Modules.NewDeviceSetting.Categories
{
    /// <summary>
    /// 第三方云配置页面
    /// </summary>
    [Category(typeof(ThirdCloudPanel), typeof(ThirdCloudViewModel))]
    [CategoryMetadata("ID", "{298E001B-6469-4252-8491-A0A8794BDE27}")]
    [CategoryMetadata("SORT", 9)]
    [CategoryMetadata("NAME", "ThirdCloud")]
    [CategoryMetadata("RESOURCES_KEY", "Category_Tab_Header_Setting_ThirdCloud")]
    [CategoryMetadata("MODULE", "DeviceSetting")]
    [CategoryMetadata("MODE", CategoryMode.Online)]
    internal class ThirdCloudCategory
    {
        public ThirdCloudCategory()
        {
        }
    }

    /// <summary>
    /// ThirdCloudPanel.xaml 的交互逻辑
    /// </summary>
    public partial class ThirdCloudPanel : BaseUserControl
    {
        private BrowserLoadedEvent browserLoadedEventArgs;

        public ThirdCloudPanel(
            IEventAggregator eventAggregator,
            ConfigHelper configHelper,
            ISimpleLogger logger) : base(eventAggregator, configHelper)
        {
            InitializeComponent();
            
            this.cefbroMain.RenderProcessMessageHandler = new RenderProcessMessageHandler();
            this.cefbroMain.RequestHandler = new RequestHandler();
            this.cefbroMain.DownloadHandler = new DownloadHandler(logger);
            this.cefbroMain.KeyboardHandler = new KeyboardHandler();
            this.cefbroMain.MenuHandler = new ContextMenuHandler();
            this.cefbroMain.FrameLoadEnd += CefbroMain_FrameLoadEnd;
            // The event is fetched once here so the frame-load handler can publish without going
            // back to the aggregator.
            this.browserLoadedEventArgs = eventAggregator.GetEvent<BrowserLoadedEvent>();
        }

        protected override ResourceDictionary[] LangSettingChanged(string lang)
        {
            ResourceDictionary ret = new ResourceDictionary();
            // The language code is lowercased to form the resource file name, so "zh-CN" loads
            // .../Language/zh-cn.xaml.
            ret.Source = new Uri("/Fenrinix.Products.Plcnet210lib;component/Resources/Language/" + lang.ToLower() + ".xaml", UriKind.Relative);
            return new ResourceDictionary[] { ret };
        }

        private void CefbroMain_FrameLoadEnd(object sender, FrameLoadEndEventArgs e)
        {
            Application.Current.Invoke(() =>
            {
                // Id 1 and "Plcnet210" must match the view model's subscription filter; otherwise
                // its pending load never completes and only the two-minute timeout ends it.
                this.browserLoadedEventArgs.Publish(new BrowserLoadedEventArgs(1, e.HttpStatusCode, "Plcnet210"));
            });
        }
    }
}

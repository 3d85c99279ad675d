/*
 * Hosts the embedded Chromium browser for the cloud category. It installs the render-process,
 * request, download, keyboard and context-menu handlers, and reports each frame load end through
 * BrowserLoadedEvent so ThirdCloudViewModel can finish its pending load.
 */
using Prism.Events;

using CyroTo.Abstractions;
using CyroTo.Configurations;
using CyroTo.UI.Cef;
using CyroTo.UI.Events;
using CyroTo.UI.Wpf;
using CyroTo.UI.Wpf.Controls;
using CyroTo.UI.Wpf.Mvvm.Models;

namespace Fenrinix.Products.Plcnet510lib.Modules.NewDeviceSetting.Categories
{
    /// <summary>
    /// ThirdCloudPanel.xaml 的交互逻辑
    /// </summary>
    public partial class ThirdCloudPanel : BaseUserControl
    {
        public ThirdCloudPanel(IEventAggregator eventAggregator, ConfigHelper configHelper, ISimpleLogger logger) : base(eventAggregator, configHelper)
        {
            InitializeComponent();

            this.cefbroMain.RenderProcessMessageHandler = new RenderProcessMessageHandler();
            this.cefbroMain.RequestHandler = new RequestHandler();
            // Only the download handler is given the logger.
            this.cefbroMain.DownloadHandler = new DownloadHandler(logger);
            this.cefbroMain.KeyboardHandler = new KeyboardHandler();
            this.cefbroMain.MenuHandler = new ContextMenuHandler();
            this.cefbroMain.FrameLoadEnd += this.CefbroMain_FrameLoadEnd;

            // The event is fetched once here and reused by every FrameLoadEnd publish.
            this.browserLoadedEventArgs = eventAggregator.GetEvent<BrowserLoadedEvent>();
        }

        protected override System.Windows.ResourceDictionary[] LangSettingChanged(string lang)
        {
            // The language name is lowercased to build the resource path, e.g. "zh-CN" loads
            // Resources/Language/zh-cn.xaml.
            var l = new System.Windows.ResourceDictionary
            {
                Source = new System.Uri(@"/Fenrinix.Products.Plcnet510lib;component/Resources/Language/" + lang.ToLower() + ".xaml", System.UriKind.Relative)
            };
            return new[] { l };
        }

        private BrowserLoadedEvent browserLoadedEventArgs;

        private void CefbroMain_FrameLoadEnd(object sender, CefSharp.FrameLoadEndEventArgs e)
        {
            // CefSharp raises FrameLoadEnd on its own thread and once per frame, so publishing is
            // marshalled to the WPF UI thread and may happen several times for one page. Browser
            // id 1 and "Plcnet510" match the view model's subscription filter.
            System.Windows.Application.Current.Invoke(() =>
            {
                this.browserLoadedEventArgs.Publish(new BrowserLoadedEventArgs(1, e.HttpStatusCode, "Plcnet510"));
            });
        }
    }
}

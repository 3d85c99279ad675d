// Stands in for CefSharp.Wpf's ChromiumWebBrowser (Address, the handler properties, FrameLoadEnd) and CefSettings:
// loads Address over HTTP, shows the page in WPF's WebBrowser and raises FrameLoadEnd with the reply's status code.
// The handlers are kept for the caller; no Chromium process runs to call them.
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace CefSharp.Wpf
{
    public class CefSettings : CefSettingsBase
    {
    }

    public class ChromiumWebBrowser : ContentControl, IWebBrowser
    {
        public static readonly DependencyProperty AddressProperty =
            DependencyProperty.Register(nameof(Address), typeof(string), typeof(ChromiumWebBrowser),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((ChromiumWebBrowser)d).Load((string)e.NewValue)));

        private readonly WebBrowser view = new WebBrowser();

        public ChromiumWebBrowser()
        {
            Content = view;
        }

        public string Address
        {
            get => (string)GetValue(AddressProperty);
            set => SetValue(AddressProperty, value);
        }

        public IRenderProcessMessageHandler RenderProcessMessageHandler { get; set; }

        public IRequestHandler RequestHandler { get; set; }

        public IDownloadHandler DownloadHandler { get; set; }

        public IKeyboardHandler KeyboardHandler { get; set; }

        public IContextMenuHandler MenuHandler { get; set; }

        /// <summary>Raised on a background thread, as CefSharp raises it on a CEF thread.</summary>
        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;

        private void Load(string address)
        {
            if (string.IsNullOrEmpty(address))
                return;
            Task.Run(() =>
            {
                int status;
                string page;
                try
                {
                    using (var response = (HttpWebResponse)WebRequest.Create(address).GetResponse())
                        (status, page) = Read(response);
                }
                catch (WebException ex) when (ex.Response is HttpWebResponse response)
                {
                    using (response)
                        (status, page) = Read(response);
                }
                catch (Exception ex)
                {
                    (status, page) = (0, WebUtility.HtmlEncode(ex.Message));
                }
                Dispatcher.BeginInvoke(new Action(() => view.NavigateToString(string.IsNullOrEmpty(page) ? " " : page)));
                FrameLoadEnd?.Invoke(this, new FrameLoadEndEventArgs(status));
            });
        }

        private static (int, string) Read(HttpWebResponse response)
        {
            using (var reader = new StreamReader(response.GetResponseStream()))
                return ((int)response.StatusCode, reader.ReadToEnd());
        }
    }
}

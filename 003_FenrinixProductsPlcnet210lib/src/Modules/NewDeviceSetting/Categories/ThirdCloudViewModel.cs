/*
 * Drives the third-party cloud tab: it reads the device selected in the application, fills a URL
 * template with the user token, device serial and language code, and exposes the result through
 * Address for the browser to load. Each load is tracked by a TaskCompletionSource that the
 * browser-loaded event completes, that a LoadPanel failure completes with 1, or that a two-minute
 * timeout cancels. A placeholder status code decides whether the browser or a message is shown.
 * Read runs the load under a progress dialog and is used by Load and by setting or token changes
 * while the tab is active. Active runs it under an error wrapper after tab activation.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using CyroTo.Configurations;
using CyroTo.UI.Events;
using CyroTo.UI.Wpf;
using CyroTo.UI.Wpf.Mvvm;
using Prism.Events;
using Fenrinix.Products.Plcnet210lib.Modules.Categories;
using CyroTo.Abstractions;
using CyroTo.UI.Wpf.Mvvm.Models;

namespace Fenrinix.Products.Plcnet210lib.Modules.NewDeviceSetting.Categories
{
    internal class ThirdCloudViewModel : BaseViewModel, ICategoryViewModel
    {
        private readonly ISimpleLogger logger;
        private readonly IUserManager userManager;
        private readonly IEventAggregator eventAggregator;
        private readonly ConfigHelper configHelper;
        private string address;
        private bool showBrowser; 
        private string placeHolderInfo = string.Empty;
        private bool actived;
        /// <summary>
        /// Status values: -1 no usable device selected, -2 local device, -3 loading, 0 page load
        /// failure, 200 success, and other positive values are HTTP error codes.
        /// </summary>
        private int placeHolderStatus = -1;
        /// <summary>
        /// Non-null only while a load is pending; it is completed with 0 by the browser-loaded
        /// event or with 1 by a LoadPanel failure, then reset to null.
        /// </summary>
        private TaskCompletionSource<int> loadTaskCompletionSource;

        public ThirdCloudViewModel(ISimpleLogger logger, IUserManager userManager, IEventAggregator eventAggregator, ConfigHelper configHelper)
        {
            if (eventAggregator == null)
            {
                throw new ArgumentNullException(nameof(eventAggregator));
            }

            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.userManager = userManager ?? throw new ArgumentNullException(nameof(userManager));
            this.eventAggregator = eventAggregator ?? throw new ArgumentNullException(nameof(eventAggregator));
            this.configHelper = configHelper ?? throw new ArgumentNullException(nameof(configHelper));

            // Only events from browser 1 with plugin "Plcnet210" reach the handler. This
            // subscription holds the view model weakly, while the other two keep it alive, which
            // is why Dispose must unsubscribe them.
            eventAggregator.GetEvent<BrowserLoadedEvent>().Subscribe(this.OnBrowserLoadedEvent, ThreadOption.BackgroundThread, false, m => m.BrowserId == 1 && m.PluginName == "Plcnet210");
            eventAggregator.GetEvent<SettingChangedEvent>().Subscribe(this.SettingChanged, ThreadOption.BackgroundThread, true);
            eventAggregator.GetEvent<CyroTo.Events.UserTokenChangedEvent>().Subscribe(this.TokenChanged, ThreadOption.BackgroundThread, true);
        }

        public string Address
        {
            get { return address; }
            set { SetPropertyForce(ref address, value); }
        }

        public bool ShowBrowser
        {
            get { return showBrowser; }
            set { SetProperty(ref showBrowser, value); }
        }

        public string PlaceHolderInfo
        {
            get { return placeHolderInfo; }
            set { SetProperty(ref placeHolderInfo, value); }
        }

        void ICategoryViewModel.Load(bool noClean, bool showError, bool showProgress)
        {
            // The flags are ignored; the caller blocks until Read finishes, including the progress
            // dialog and the page load or its timeout.
            this.Read(null).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        void ICategoryViewModel.Active(Action fin)
        {
            // Set before the delay so setting or token changes arriving during that second already
            // trigger reloads.
            this.actived = true;

            Task.Run(() =>
            {
                Task.Delay(1000).Wait();
                this.Active();
            }).ContinueWith(t =>
            {
                // ContinueWith runs whether Active succeeded or threw, so fin is always invoked on
                // the UI thread.
                Application.Current.Invoke(fin);
            });
        }

        /// <summary>
        /// 所在的选项卡取消激活
        /// </summary>
        void ICategoryViewModel.Deactivate()
        {
            this.actived = false;
        }

        /// <summary>
        /// 加载网页
        /// </summary>
        private void LoadPanel(string _sn, DevTreeNodeType devType, object tag, bool? isOnline)
        {
            try
            {
                // A null "3rdcloud" config falls back to the built-in template below; any
                // exception here goes to the catch block.
                var config = this.configHelper.GetJsonFileConfigAsync<ThirdCloudConfig>("3rdcloud").ConfigureAwait(false).GetAwaiter().GetResult();

                var internalCfg = this.configHelper.GetJsonFileConfigAsync<InternalConfig>("config").ConfigureAwait(false).GetAwaiter().GetResult();
                // "zh-CN" maps to "0"; "en" and every other value map to "1".
                var lang = internalCfg.Lang switch
                {
                    "en" => "1",
                    "zh-CN" => "0",
                    _ => "1"
                };

                var template = config?.Path ?? "https://mp.cloud.example/bundle?token={token}&devId={devId}&lang={lang}/#/bundleLoading";
                // For example, with serial SN01 and language zh-CN, the default template becomes
                // ...token=<token>&devId=SN01&lang=0/#/bundleLoading.
                var cpath = template
                    .Replace("{token}", this.userManager.CurrentUser.UToken)
                    .Replace("{devId}", _sn)
                    .Replace("{lang}", lang);

                this.Address = cpath;

                // The token is masked before logging, while the serial and language code appear as
                // they are.
                this.logger.Debug("load url " + template.Replace("{token}", "***").Replace("{devId}", _sn).Replace("{lang}", lang), nameof(ThirdCloudViewModel));
            }
            catch (Exception err)
            {
                this.logger.Error("LoadPanel failed!", err, nameof(ThirdCloudViewModel));

                // Completes the pending load with 1 so waiters don't sit out the timeout, shows
                // the load-failure message, then rethrows so the calling wrapper sees the error.
                this.loadTaskCompletionSource.TrySetResult(1);
                this.loadTaskCompletionSource = null;
                this.DisplayPlaceHolderInfo(0);
                throw;
            }
        }

        private void Active()
        {
            // Only a connectable Device loads the page; a LocalDevice shows -2, and any other type
            // or no selection falls through to -1.
            if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out string _, out string _sn, out DevTreeNodeType devType, out object tag, out bool? isOnline))
            {
                if (devType == DevTreeNodeType.Device)
                {
                    // The completion source must exist before LoadPanel sets Address, because the
                    // browser-loaded handler only completes a non-null source.
                    this.CreateLoadTaskCompletionSource();
                    var loadTask = this.loadTaskCompletionSource.Task;
                    this.DisplayPlaceHolderInfo(-3);
                    Application.Current.ShowWhenThrowError(() =>
                    {
                        this.LoadPanel(_sn, devType, tag, isOnline);

                        // Blocks this pool thread until the page loads or the timeout cancels the
                        // task, in which case GetResult throws.
                        loadTask.GetAwaiter().GetResult();
                    }, () =>
                    {
                        this.DisplayPlaceHolderInfo(200);
                    });

                    return;
                }
                else
                {
                    if (devType == DevTreeNodeType.LocalDevice)
                    {
                        this.DisplayPlaceHolderInfo(-2);
                        return;
                    }
                }
            }

            this.DisplayPlaceHolderInfo(-1);
        }

        private async Task Read(object e)
        {
            // Same selection rules as Active, but the load task is awaited inside a progress
            // dialog instead of blocking a pool thread.
            if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out _, out string _sn, out DevTreeNodeType devType, out object tag, out bool? isOnline))
            {
                if (devType == DevTreeNodeType.Device)
                {
                    this.CreateLoadTaskCompletionSource();
                    var loadTask = this.loadTaskCompletionSource.Task;
                    this.DisplayPlaceHolderInfo(-3);
                    await Application.Current.ShowProgressDialogTask(() =>
                    {
                        this.LoadPanel(_sn, devType, tag, isOnline);

                        // Returning the task keeps the progress dialog open until the page loads
                        // or the load is cancelled.
                        return loadTask;
                    }, () =>
                    {
                        this.DisplayPlaceHolderInfo(200);
                    });
                }
                else
                {
                    if (devType == DevTreeNodeType.LocalDevice)
                    {
                        this.DisplayPlaceHolderInfo(-2);
                        return;
                    }
                    else
                    {
                        this.DisplayPlaceHolderInfo(-1);
                        return;
                    }
                }
            }
            else
            {
                this.DisplayPlaceHolderInfo(-1);
                return;
            }
        }

        /// <summary>
        /// For example, 404 shows Error_Cef_Http_Error_Status formatted with 404, -5 shows "unknown
        /// status", and 200 only reveals the browser, leaving PlaceHolderInfo as it was.
        /// </summary>
        private void DisplayPlaceHolderInfo(int status)
        {
            this.placeHolderStatus = status;
            if (this.placeHolderStatus == 200)
            {
                this.ShowBrowser = true;
            }
            else
            {
                var val = this.placeHolderStatus switch
                {
                    -1 => (string)Application.Current.FindResourceSafe("Msg_Not_Select_Device"),
                    -2 => (string)Application.Current.FindResourceSafe("Error_Local_Devices_Not_Supported_Failed"),
                    -3 => string.Empty,
                    0 => (string)Application.Current.FindResourceSafe("Error_Cef_Page_Load_Failed"),
                    200 => "",
                    _ => this.placeHolderStatus > 0 && this.placeHolderStatus != 200 ? string.Format((string)Application.Current.FindResourceSafe("Error_Cef_Http_Error_Status"), this.placeHolderStatus) : "unknown status"
                };

                this.ShowBrowser = false;
                this.PlaceHolderInfo = val;
            }
        }

        private void CreateLoadTaskCompletionSource()
        {
            this.loadTaskCompletionSource = new TaskCompletionSource<int>();
            // After two minutes the token cancels the specific source passed as state, even if the
            // field has been replaced or cleared by then. TrySetCanceled does nothing if that
            // source has already completed.
            var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(2));
            var ct = cts.Token;
            ct.Register(s => { (s as TaskCompletionSource<int>).TrySetCanceled(); }, this.loadTaskCompletionSource);
        }

        private void OnBrowserLoadedEvent(BrowserLoadedEventArgs args)
        {
            this.logger.Verbose(nameof(OnBrowserLoadedEvent), nameof(ThirdCloudViewModel));
            // A pending load is finished and the page's HTTP status decides the view, so 404 shows
            // an error. With no load pending, only a 200 updates the view, so a later failed frame
            // doesn't hide a page that is already shown.
            if (this.loadTaskCompletionSource != null)
            {             
                this.loadTaskCompletionSource.TrySetResult(0);
                this.loadTaskCompletionSource = null;
                this.DisplayPlaceHolderInfo(args.HttpStatusCode);
            }
            else
            {
                if(args.HttpStatusCode == 200)
                {
                    this.DisplayPlaceHolderInfo(args.HttpStatusCode);
                }
            }
        }

        /// <summary>
        /// 选项卡复用时要监听setting变化
        /// </summary>
        private void SettingChanged(SettingChangedEventArgs e)
        {
            // Runs on a background thread and blocks it until Read completes; nothing reloads
            // while the tab is inactive.
            if (this.actived)
            {
                this.Read(null).ConfigureAwait(false).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// 选项卡复用时要监听token变化
        /// </summary>
        private void TokenChanged(EventArgs e)
        {
            if (this.actived)
            {
                this.Read(null).ConfigureAwait(false).GetAwaiter().GetResult();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (!this.disposedValue)
            {
                // Unsubscribing releases the strong references the setting and token subscriptions
                // hold on this view model.
                if (disposing)
                {
                    this.eventAggregator.GetEvent<BrowserLoadedEvent>().Unsubscribe(this.OnBrowserLoadedEvent);
                    this.eventAggregator.GetEvent<SettingChangedEvent>().Unsubscribe(this.SettingChanged);
                    this.eventAggregator.GetEvent<CyroTo.Events.UserTokenChangedEvent>().Unsubscribe(this.TokenChanged);
                }
            }

            base.Dispose(disposing);
        }
    }
}

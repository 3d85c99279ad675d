/*
 * Drives the cloud-portal browser panel for the selected device tree node. Active and Read choose
 * a status from the node type. For a cloud device they build the portal URL into Address and wait
 * on a pending TaskCompletionSource. That task is completed by the browser's load event or by a
 * LoadPanel failure, or cancelled after two minutes. DisplayPlaceHolderInfo turns each status into
 * either a visible browser (200) or a hidden browser with a localized message. Setting and token
 * changes re-run Read only while the category is active, and Dispose removes the three event
 * subscriptions.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Prism.Events;

using CyroTo.Abstractions;
using CyroTo.Configurations;
using CyroTo.Events;
using CyroTo.UI.Events;
using CyroTo.UI.Wpf;
using CyroTo.UI.Wpf.Mvvm;
using CyroTo.UI.Wpf.Mvvm.Models;

using Fenrinix.Products.Plcnet510lib.Modules.Categories;

using Application = System.Windows.Application;

namespace Fenrinix.Products.Plcnet510lib.Modules.NewDeviceSetting.Categories
{
    /// <summary>
    /// ThirdCloudViewModel
    /// </summary>
    internal class ThirdCloudViewModel : BaseViewModel, ICategoryViewModel
    {
        private readonly ISimpleLogger logger;
        private readonly IUserManager userManager;
        private readonly IEventAggregator eventAggregator;
        private readonly ConfigHelper configHelper;

        private string address;
        /// <summary>
        /// Pending-load signal shared by Active, Read, LoadPanel and OnBrowserLoadedEvent. Null
        /// means no load is waiting, which changes how OnBrowserLoadedEvent treats an incoming
        /// event.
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

            // The handler runs on a background thread and accepts only events with browser id 1
            // and plugin name "Plcnet510", which is what ThirdCloudPanel publishes. Without
            // keepSubscriberReferenceAlive, Prism holds this subscriber weakly.
            eventAggregator.GetEvent<BrowserLoadedEvent>().Subscribe(OnBrowserLoadedEvent, option: ThreadOption.BackgroundThread, filter: e => e.BrowserId == 1 && e.PluginName == "Plcnet510");

            // keepSubscriberReferenceAlive makes Prism hold strong references to this handler and
            // the next, so they stay alive until Dispose unsubscribes them.
            eventAggregator.GetEvent<SettingChangedEvent>().Subscribe(SettingChanged, ThreadOption.BackgroundThread, keepSubscriberReferenceAlive: true);

            eventAggregator.GetEvent<UserTokenChangedEvent>().Subscribe(TokenChanged, ThreadOption.BackgroundThread, keepSubscriberReferenceAlive: true);
        }


        #region Interface Method

        public string Address { get => address; set => SetPropertyForce(ref address, value); }

        bool showBrowser = false;

        public bool ShowBrowser
        {
            get => showBrowser;
            set => SetProperty(ref showBrowser, value);
        }

        /// <summary>
        /// Only DisplayPlaceHolderInfo writes this field. A 200 status leaves the previous text in
        /// place and just shows the browser.
        /// </summary>
        string placeHolderInfo = string.Empty;
        /// <summary>
        /// 占位符信息，空时显示页面，否则显示提示信息
        /// </summary>
        public string PlaceHolderInfo { get => placeHolderInfo; set => SetProperty(ref placeHolderInfo, value); }

        /// <summary>
        /// Blocks the caller until Read finishes. The three flags are not used.
        /// </summary>
        void ICategoryViewModel.Load(bool noClean, bool showError, bool showProgress)
        {
            Read(null).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        bool actived = false;

        /// <summary>
        /// Sets actived at once, so setting and token events start reloading. Active then runs on a
        /// thread-pool thread after a one-second delay.
        /// </summary>
        void ICategoryViewModel.Active(Action fin)
        {
            actived = true;
            // ContinueWith fires whether Active completed or threw, so fin is invoked on the UI
            // thread in either case.
            Task.Run(() =>
            {
                Task.Delay(1000).Wait();
                Active();
            }).ContinueWith(t => Application.Current.Invoke(fin));
        }

        void ICategoryViewModel.Deactivate()
        {
            // This stops SettingChanged and TokenChanged from reloading. A load already in
            // progress is not cancelled.
            actived = false;
        }


        #endregion

        /// <summary>
        /// Builds the portal URL for the device serial and publishes it through Address. The
        /// browser load this triggers is what later completes the pending task.
        /// </summary>
        private void LoadPanel(string _sn, DevTreeNodeType devType, object tag, bool? isOnline)
        {
            try
            {
                // Both configs are read synchronously by blocking on the async reads.
                var config = configHelper.GetJsonFileConfigAsync<ThirdCloudConfig>("3rdcloud").ConfigureAwait(false).GetAwaiter().GetResult();

                var lang = configHelper.GetJsonFileConfigAsync<InternalConfig>("config").ConfigureAwait(false).GetAwaiter().GetResult().Lang;

                // Maps the configured language to the portal's code: "zh-CN" gives "0"; "en" and
                // any other value, including null, give "1".
                var l = lang switch
                {
                    "zh-CN" => "0",
                    "en" => "1",
                    _ => "1"
                };

                // A missing config or a missing Path falls back to the built-in template with
                // {token}, {devId} and {lang} placeholders.
                var url = config?.Path ?? @"https://portal.example/bundle?token={token}&devId={devId}&lang={lang}/#/bundleLoading";

                // Example: serial "A1" with lang "zh-CN" turns devId={devId}&lang={lang} into
                // devId=A1&lang=0, and {token} becomes the current user's token.
                var _url = url.Replace("{token}", userManager.CurrentUser.UToken)
                    .Replace("{devId}", _sn)
                    .Replace("{lang}", l);

                Address = _url;

                // Logs the same URL with the token masked as ***.
                logger.Debug($"load url {url.Replace("{token}", "***").Replace("{devId}", _sn).Replace("{lang}", l)}", nameof(ThirdCloudViewModel));
            }
            catch (Exception ex)
            {
                logger.Error("LoadPanel failed!", ex, nameof(ThirdCloudViewModel));

                // Completes the pending load with 1 and clears it, so a later browser event is
                // handled as an unrequested reload. It then shows the page-load-failed message
                // (status 0) and rethrows to the caller's error handling.
                this.loadTaskCompletionSource.TrySetResult(1);
                this.loadTaskCompletionSource = default;
                this.DisplayPlaceHolderInfo(0);

                throw;
            }
        }

        /// <summary>
        /// Same selection logic as Read, but it runs synchronously inside ShowWhenThrowError on the
        /// thread-pool thread started by ICategoryViewModel.Active.
        /// </summary>
        private void Active()
        {
            if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out _, out var _sn, out var devType, out var tag, out var isOnline))
            {
                if (devType == DevTreeNodeType.Device)
                {
                    //属于加载云端数据。
                    this.CreateLoadTaskCompletionSource();
                    // The task is captured before LoadPanel runs because OnBrowserLoadedEvent and
                    // the failure path null the field when they complete it.
                    var loadTask = this.loadTaskCompletionSource.Task;
                    // -3 hides the browser and clears the message while loading.
                    this.DisplayPlaceHolderInfo(-3);

                    //ShowWhenThrowError不是异步方法
                    Application.Current.ShowWhenThrowError(() =>
                    {
                        this.LoadPanel(_sn, devType, tag, isOnline);

                        // Blocks until the browser event completes the task. If the two-minute
                        // timeout cancels it first, GetResult throws TaskCanceledException into
                        // ShowWhenThrowError.
                        loadTask.GetAwaiter().GetResult();
                    },
                    () =>
                    {
                        //页面加载完成
                        this.DisplayPlaceHolderInfo(200);
                    });
                }
                else if (devType == DevTreeNodeType.LocalDevice)
                {
                    this.DisplayPlaceHolderInfo(-2);
                }
                else
                {
                    this.DisplayPlaceHolderInfo(-1);
                }
            }
            else
            {
                //当前未选择设备
                this.DisplayPlaceHolderInfo(-1);
            }
        }

        /// <summary>
        /// Reloads the panel for the currently selected device. Only cloud (Device) nodes load the
        /// portal; LocalDevice nodes get -2 and anything else or no selection gets -1.
        /// </summary>
        private async Task Read(object e)
        {
            if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out _, out var _sn, out var devType, out var tag, out var isOnline))
            {
                if (devType == DevTreeNodeType.Device)
                {
                    //属于加载云端数据。
                    this.CreateLoadTaskCompletionSource();
                    var loadTask = this.loadTaskCompletionSource.Task;
                    this.DisplayPlaceHolderInfo(-3);

                    // Unlike Active, the wait is handed to ShowProgressDialogTask as the returned
                    // loadTask instead of blocking inside the callback.
                    await Application.Current.ShowProgressDialogTask(() =>
                    {
                        this.LoadPanel(_sn, devType, tag, isOnline);

                        return loadTask;
                    }, () =>
                    {
                        //页面加载完成
                        this.DisplayPlaceHolderInfo(200);
                    });
                }
                else if (devType == DevTreeNodeType.LocalDevice)
                {
                    this.DisplayPlaceHolderInfo(-2);
                }
                else
                {
                    this.DisplayPlaceHolderInfo(-1);
                }
            }
            else
            {
                //当前未选择设备
                this.DisplayPlaceHolderInfo(-1);
            }
        }

        /// <summary>
        /// 占位符定义给，-1：未选择设备，-3表示正在加载，-2表示本地无法使用，等于200正常加载，其它表示错误
        /// </summary>
        private int placeHolderStatus = -1;

        /// <summary>
        /// Records the status and updates the two bound properties. The meaning of each code is
        /// listed on placeHolderStatus.
        /// </summary>
        private void DisplayPlaceHolderInfo(int status)
        {
            this.placeHolderStatus = status;

            // 200 shows the browser and returns early, so PlaceHolderInfo keeps its old value.
            if (placeHolderStatus == 200)
            {
                this.ShowBrowser = true;
                return;
            }

            // Positive codes other than 200 are HTTP errors, e.g. 404 formats the HTTP-error
            // resource with 404. Negative codes other than -1, -2 and -3, e.g. -5, give "unknown
            // status".
            var info = status switch
            {
                -1 => (string)Application.Current.FindResourceSafe("Msg_Not_Select_Device"),
                -2 => (string)Application.Current.FindResourceSafe("Error_Local_Devices_Not_Supported_Failed"),
                -3 => string.Empty,
                0 => (string)Application.Current.FindResourceSafe("Error_Cef_Page_Load_Failed"),
                200 => string.Empty,
                _ => (status > 0 && status != 200) == true
                ? string.Format((string)Application.Current.FindResourceSafe("Error_Cef_Http_Error_Status"), status)
                    : "unknown status"
            };

            // Every non-200 status hides the browser, including -3, whose message is empty.
            this.ShowBrowser = false;
            this.PlaceHolderInfo = info;
        }

        /// <summary>
        /// Overwrites the field with a new source, then arms a two-minute timeout that cancels it.
        /// TrySetCanceled has no effect if the load has already completed.
        /// </summary>
        private void CreateLoadTaskCompletionSource()
        {
            this.loadTaskCompletionSource = new TaskCompletionSource<int>();

            var token = new CancellationTokenSource(TimeSpan.FromMinutes(2)).Token;
            // The source is passed as callback state, so the timeout still targets this source
            // after the field is replaced or cleared.
            token.Register(s => (s as TaskCompletionSource<int>).TrySetCanceled(), this.loadTaskCompletionSource);
        }

        private void OnBrowserLoadedEvent(BrowserLoadedEventArgs args)
        {
            logger.Verbose($"OnBrowserLoadedEvent", nameof(ThirdCloudViewModel));
            // A pending load takes the first matching event. It is completed with 0 and cleared,
            // and the event's status code decides the display, e.g. 404 shows the HTTP error text.
            if (this.loadTaskCompletionSource != null)
            {
                this.loadTaskCompletionSource.TrySetResult(0);
                this.loadTaskCompletionSource = default;

                this.DisplayPlaceHolderInfo(args.HttpStatusCode);
            }
            else
            {
                // With no load pending, as when the page reloads itself, only a 200 changes the
                // display; other codes leave the current placeholder unchanged.
                if (args.HttpStatusCode == 200)
                {
                    //因为与云端通信。所以这里是在占位符显示info，特殊处理，专门处理webview会自己刷新的问题。
                    this.DisplayPlaceHolderInfo(args.HttpStatusCode);
                }
            }
        }

        private void SettingChanged(SettingChangedEventArgs e)
        {
            // Runs on the background thread and blocks it until Read, including its progress
            // dialog, completes. There is no one-second delay as in Active.
            if (actived)
            {
                //设置改变不延迟
                Read(null).ConfigureAwait(false).GetAwaiter().GetResult();
            }
        }

        private void TokenChanged(EventArgs e)
        {
            if (actived)
            {
                // Reloads so the portal URL is rebuilt with the new user token.
                Read(null).ConfigureAwait(false).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // Unsubscribing here matters because two of the subscriptions hold this view model
                // strongly.
                if (disposing)
                {
                    //从事件订阅中移除，避免观察者引用，防止内存泄漏
                    this.eventAggregator.GetEvent<BrowserLoadedEvent>().Unsubscribe(OnBrowserLoadedEvent);
                    this.eventAggregator.GetEvent<SettingChangedEvent>().Unsubscribe(SettingChanged);
                    this.eventAggregator.GetEvent<UserTokenChangedEvent>().Unsubscribe(TokenChanged);
                }
            }

            base.Dispose(disposing);
        }
    }
}

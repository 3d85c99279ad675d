/*
 * Drives the device status tab. On first load it builds one tab per DeviceStatus category,
 * subscribes to device, tab and online-status events, and starts a polling thread. Each trigger
 * funnels into LoadCurrentCategory, which asks the current category's view model to load data. The
 * shared selected flag, set from tab id 3, gates each of these loads. loadTick records the latest
 * load so the poller reloads only after ten quiet seconds. Dispose unsubscribes the handlers and
 * cancels the poller.
 */
using Autofac;
using MahApps.Metro.Controls;
using Prism.Events;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Collections.Immutable;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Controls;
using CyroTo.UI.Events;
using CyroTo.UI.Wpf;
using CyroTo.UI.Wpf.Domain;
using CyroTo.UI.Wpf.Mvvm;

using Fenrinix.Products.Plcnet510lib.Modules.Categories;
using CyroTo.Abstractions;
using System.Threading;
using CyroTo.Events;
using System.Windows;
using CyroTo.UI;
using CyroTo.UI.Wpf.Mvvm.Models;

namespace Fenrinix.Products.Plcnet510lib.Modules.NewDeviceStatus
{
    public class DeviceStatusPanelViewModel : BaseViewModel
    {
        private const string LOG_GROUP = "DeviceStatusPanelViewModel510";
        private readonly IEventAggregator eventAggregator;
        private readonly ICategoryIndex categoryIndex;
        private readonly ISimpleLogger logger;
        /// <summary>
        /// Index into categories of the current tab; both LoadCurrentCategory and
        /// CategorySelectedChanged pick their tab by it.
        /// </summary>
        private int currentPanelIndex;
        private Thread loadTimer;
        private CancellationTokenSource loadTimerCTS;
        /// <summary>
        /// Makes Loaded's setup run once, since WPF can raise Loaded again whenever the view is
        /// re-attached.
        /// </summary>
        private bool first = true;
        /// <summary>
        /// True only while the main tab with id 3, this module's Module Id, is selected; every path
        /// into LoadCurrentCategory checks it first.
        /// </summary>
        private bool selected = false;
        private ObservableCollection<TabItem> categories = new ObservableCollection<TabItem>();
        /// <summary>
        /// Ticks of the latest load start or finish; the poller reloads only when at least
        /// loadIntervel has passed since then.
        /// </summary>
        private long loadTick = 0;//循环轮询间隔计时
        private TimeSpan loadIntervel = TimeSpan.FromSeconds(10);

        public DeviceStatusPanelViewModel(
            IEventAggregator eventAggregator
            , IDeviceManager deviceManager, ICategoryIndex categoryIndex
            , ISimpleLogger logger
            )
        {
            this.eventAggregator = eventAggregator ?? throw new ArgumentNullException(nameof(eventAggregator));
            this.categoryIndex = categoryIndex ?? throw new ArgumentNullException(nameof(categoryIndex));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public ICommand LoadedCommand => new AnotherCommandImplementation(this.Loaded);
        public ObservableCollection<TabItem> Categories { get => categories; set => this.SetProperty(ref this.categories, value); }
        public int CurrentPanelIndex { get => currentPanelIndex; set => this.SetProperty(ref currentPanelIndex, value); }
        [Obsolete("弃用", true)]
        public ICommand CategoryLoadedCommand => new AnotherCommandImplementation(this.CategoryLoaded);
        public ICommand CategorySelectedChangedCommand => new AnotherCommandImplementation(this.CategorySelectedChanged);

        private void Loaded(object e)
        {
            if (first)
            {
                // Each category item becomes a MetroTabItem holding the item's panel as content
                // and the item itself in Tag, which later code reads back to reach its
                // DataContext.
                this.Categories = new ObservableCollection<TabItem>(categoryIndex.GetCategoryItems("DeviceStatus").Select((i) =>
                {
                    MetroTabItem tabItem = new MetroTabItem { Content = i.Panel, Tag = i };
                    // When the header key exists as a resource, a dynamic reference lets the
                    // header follow language changes; otherwise the raw key is shown as text.
                    if (Application.Current.TryFindResourceSafe(i.HeaderResourceKey, out var _))
                    {
                        tabItem.SetResourceReference(HeaderedContentControl.HeaderProperty, i.HeaderResourceKey);
                    }
                    else
                    {
                        tabItem.Header = i.HeaderResourceKey;
                    }
                    return tabItem;
                }));

                // Handlers run on background threads and keep strong references to this view
                // model. Device changes are filtered to this plugin and status changes to Online
                // only.
                this.eventAggregator.GetEvent<SelectedDeviceChangeEvent>().Subscribe(
                    this.OnSelectedDevice, ThreadOption.BackgroundThread, true, (v => v.PluginName.Equals(Plcnet510Product.PLUGIN_NAME)));

                this.eventAggregator.GetEvent<SelectedTabChangeEvent>().Subscribe(
                    this.OnTabSelected, ThreadOption.BackgroundThread, true);

                this.eventAggregator.GetEvent<DeviceStatusChangedEvent>().Subscribe(
                        this.DeviceStatusOnlineChanged, ThreadOption.BackgroundThread, true, (ap) => ap.Status == DeviceMqttMessageStatus.Online);

                // The token source is created before the thread starts because the thread loop
                // polls it.
                loadTimerCTS = new CancellationTokenSource();
                loadTimer = this.LoadTimerTask();
                first = false;
                // Loads at once only when the main tab already showing has id 3; otherwise
                // OnTabSelected does the first load.
                if (CyroTo.UI.Wpf.ApplicationExtensions.GetCurrentSelectedTabId(Application.Current, out int tabId))
                {
                    //载入时间页面和当前设备页面并非一致，所以需要进行判断
                    selected = 3 == tabId;
                    if (!selected)
                        return;

                    //这里需要临时使用task，毕竟在线状态池没启动
                    logger.Verbose($"Loaded");
                    Task.Run(() => LoadCurrentCategory());
                }
            }
        }

        private void OnTabSelected(SelectedTabChangeEventArgs e)
        {
            // The flag is updated before the plugin check, so switching to a tab with another id
            // clears it whichever plugin raised the event; loading happens only for this plugin.
            selected = 3 == e.Id;

            if (!selected)
                return;

            if (!e.PluginName.Equals(Plcnet510Product.PLUGIN_NAME))
                return;

            logger.Verbose($"OnTabSelected");
            LoadCurrentCategory();
        }

        private void OnSelectedDevice(SelectedDeviceChangeEventArgs e)
        {
            // Device changes reload only while this tab is showing; the subscription filter has
            // already limited them to this plugin.
            if (!selected)
                return;

            logger.Verbose($"OnSelectedDevice");
            LoadCurrentCategory();
        }

        //在线状态改变(用户配置和定时刷新实时数据)
        private void DeviceStatusOnlineChanged(DeviceStatusChangedEventArgs e)
        {
            // Reloads only when the current tree node is a cloud Device whose serial matches the
            // event's. The reload keeps old data until new data arrives, hides errors, and shows
            // progress only while the APP_ACTIVE switch is set. Exceptions are logged as warnings
            // instead of escaping the background handler.
            try
            {
                //这里确保载入成功后才能进行
                if (CyroTo.UI.Wpf.ApplicationExtensions.GetCurrentSelectedDeviceAndCanConnect(Application.Current,
                    out var _,
                    out var sn,
                    out var devType,
                    out var device,
                    out bool? canConnect
                    ) &&
                    devType.Equals(DevTreeNodeType.Device)
                    && e.Sn.Equals(sn))
                {
                    if (selected)
                    {
                        logger.Verbose($"DeviceStatusOnlineChanged");
                        LoadCurrentCategory(noClean: true, showError: false, showProgress: GlobalHelper.Default.CheckSwitch("APP_ACTIVE"));
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Warning($"DeviceStatusOnlineChanged failed!", DeviceStatusPanelViewModel.LOG_GROUP, ex);
            }
        }

        //load前离开页面、错误页面点击重试回来
        private void CategoryLoaded(object e)
        {
            // Reached only through CategoryLoadedCommand, which is marked obsolete as an error, so
            // C# code cannot reference it.
            if (!selected)
                return;

            LoadCurrentCategory();
        }

        private void CategorySelectedChanged(object e)
        {
            // The parameter must be a SelectionChangedEventArgs, or the cast throws
            // InvalidCastException.
            var arg = (SelectionChangedEventArgs)e;
            // Only selections whose first added item is a TabItem count, which skips events from
            // other selectors whose items are not tabs.
            if (arg.AddedItems.Count != 0 && arg.AddedItems[0] is TabItem)
            {
                logger.Verbose($"CategorySelectedChanged");
                var oldTab = arg.RemovedItems.Count != 0 ? (TabItem)arg.RemovedItems[0] : null;
                // The new tab is taken from currentPanelIndex rather than AddedItems, so this
                // relies on CurrentPanelIndex already holding the new index.
                TabItem newTab = this.categories[currentPanelIndex];
                var oldItem = (oldTab?.Tag as CategoryItem)?.DataContext;
                var newItem = (newTab.Tag as CategoryItem)?.DataContext;

                // The previous category is deactivated before the new one activates.
                oldItem?.Deactivate();

                //当前没有页面切换
                if (GlobalHelper.Default.SetSwitch("load"))
                {
                    //显示加载框
                    var pd = Application.Current.ShowProgressDialog();
                    // loadTick is stamped before activation and again in the completion callback,
                    // so the poller waits a full interval after the tab finishes activating. The
                    // held "load" switch also makes LoadCurrentCategory return early meanwhile.
                    loadTick = DateTime.Now.Ticks;
                    newItem?.Active(() =>
                    {
                        GlobalHelper.Default.CloseSwitch("load");
                        loadTick = DateTime.Now.Ticks;
                        Application.Current.CloseDialog(pd);
                    });
                }
            }

            // Marking the routed event handled stops it from bubbling further up the tree.
            arg.Handled = true;
        }

        /// <summary>
        /// 加载当前分类
        /// </summary>
        /// <param name="noClean">不立即清空数据，在显示新数据时再进行清空</param>
        /// <param name="showError">是否显示错误</param>
        /// <param name="showProgress">是否显示进度条</param>
        private void LoadCurrentCategory(bool noClean = false, bool showError = true, bool showProgress = true)
        {
            // Skips while either switch is set, for example while CategorySelectedChanged holds
            // "load" during a tab activation.
            if (GlobalHelper.Default.CheckSwitch("load", "load_Dev"))
                return;

            //没有分类
            if (categories.Count == 0)
            {
                return;
            }

            var selected_tab = categories[currentPanelIndex];

            // Tag is a WPF dependency property and this method also runs on background threads, so
            // the read goes through Application.Current.Invoke.
            var param = Application.Current.Invoke(() 
                => selected_tab.Tag as CategoryItem);
            loadTick = DateTime.Now.Ticks;
            logger.Verbose($"before load {loadTick}", LOG_GROUP);

            // Null when the tab holds no CategoryItem or the item has no DataContext; then nothing
            // loads, but loadTick is still stamped.
            param?.DataContext?.Load(noClean, showError, showProgress);


            // Example: a load ending at time T sets loadTick to T, so the poller, checking every
            // 500 ms, next reloads no earlier than T plus 10 seconds.
            loadTick = DateTime.Now.Ticks;
            logger.Verbose($"after load {loadTick}", LOG_GROUP);
        }

        /// <summary>
        /// 状态栏定时载入数据，采用定时轮询，是为了确保数据能更新到显示界面
        /// </summary>
        private Thread LoadTimerTask()
        {
            // Runs on a dedicated thread that receives this view model as its state. After an
            // initial 10 second delay it checks every 500 ms until loadTimerCTS is cancelled.
            Thread t = new Thread((object state) =>
            {
                DeviceStatusPanelViewModel p = state as DeviceStatusPanelViewModel;

                //首次延迟时间
                Thread.Sleep(loadIntervel);

                while (p.loadTimerCTS.IsCancellationRequested == false)
                {
                    TimeSpan ts1 = TimeSpan.FromTicks(DateTime.Now.Ticks - loadTick);
                    // A reload needs no MESSAGEBOX switch set, this plugin as the current plugin,
                    // a full interval since loadTick and this tab selected. It keeps old data and
                    // hides errors.
                    if (!GlobalHelper.Default.CheckSwitch("MESSAGEBOX")
                        && GlobalHelper.Default.GetCurrentPlugin().Equals(Plcnet510Product.PLUGIN_NAME)
                        && ts1 >= loadIntervel)
                    {
                        if (p.selected)
                        {
                            p.LoadCurrentCategory(noClean: true, showError: false, showProgress: GlobalHelper.Default.CheckSwitch("APP_ACTIVE"));
                        }
                    }
                    Thread.Sleep(500);
                }
            });

            t.Start(this);
            return t;
        }

        /// <summary>
        /// Loads the current category before the base work, and does neither while the tab is not
        /// selected.
        /// </summary>
        protected override void LoadPanelCore()
        {
            if (!selected)
                return;

            LoadCurrentCategory();
            base.LoadPanelCore();
        }

        protected override void OnChangeLang(SettingChangedEventArgs e)
        {
            // Each category view model that implements IChangeLang is told of the new language; it
            // is fetched through Application.Current.Invoke because Tag is read.
            foreach (TabItem tab in categories)
            {
                Application.Current.Invoke(() => (tab.Tag as CategoryItem)?.DataContext as CyroTo.UI.Wpf.Abstractions.IChangeLang)
                    ?.ChangeLang(e);
            }

            base.OnChangeLang(e);
        }

        #region IDisposable Support

        /// <summary>
        /// The disposedValue flag makes repeated calls do nothing; loadTimerCTS is still null when
        /// Loaded never ran its setup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    //取消订阅
                    eventAggregator.GetEvent<SelectedDeviceChangeEvent>().Unsubscribe(this.OnSelectedDevice);

                    eventAggregator.GetEvent<SelectedTabChangeEvent>().Unsubscribe(this.OnTabSelected);

                    eventAggregator.GetEvent<DeviceStatusChangedEvent>().Unsubscribe(this.DeviceStatusOnlineChanged);

                    if (loadTimerCTS != null)
                    {
                        // Cancelling ends the polling loop at its next check, within 500 ms, or
                        // after the initial 10 second delay if that is still running.
                        loadTimerCTS.Cancel();
                        loadTimerCTS.Dispose();
                    }
                }

                this.disposedValue = true;
            }
        }
        #endregion
    }
}

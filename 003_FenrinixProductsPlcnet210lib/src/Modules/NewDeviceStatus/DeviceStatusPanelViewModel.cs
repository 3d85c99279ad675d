/*
 * Drives the device status tab. On the first view load it builds one tab item per DeviceStatus
 * category, subscribes to device, tab and online events, and starts a polling thread. Reloads from
 * events, the timer and LoadPanelCore all go through LoadCurrentCategory, which asks the selected
 * category's view model to load. The shared loadTick holds the time of the last load, and the
 * polling thread reloads quietly once 30 seconds pass without one. The selected flag, true while
 * tab id 3 is active, gates most reloads, and Dispose unsubscribes the events and cancels the
 * polling thread.
 */
using System;
using System.ComponentModel.Design;
using Prism.Events;
using CyroTo.UI;
using CyroTo.UI.Wpf;
using CyroTo.UI.Wpf.Mvvm;
using CyroTo.UI.Wpf.Mvvm.Models;
using CyroTo.Abstractions;
using CyroTo.UI.Events;
using CyroTo.Mqtt;
using CyroTo.Events;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using MahApps.Metro.Controls;
using System.Windows.Input;
using CyroTo.UI.Wpf.Abstractions;
using Fenrinix.Products.Plcnet210lib.Modules.Categories;
using CyroTo.UI.Wpf.Domain;

namespace Fenrinix.Products.Plcnet210lib.Modules.NewDeviceStatus
{
    /// <summary>
    /// 状态类视图模型设计
    /// </summary>
    public class DeviceStatusPanelViewModel : BaseViewModel
    {
        private const string LOG_GROUP = "DeviceStatusPanelViewModel210";

        private readonly IEventAggregator eventAggregator;
        private readonly ICategoryIndex categoryIndex;
        private readonly ISimpleLogger logger;

        /// <summary>
        /// True while the tab with id 3 is the active one; the event handlers, LoadPanelCore and
        /// the timer skip reloading when it is false.
        /// </summary>
        private bool selected;
        /// <summary>
        /// Guards Loaded, so the categories, subscriptions and timer thread are created once even
        /// if the view is loaded again.
        /// </summary>
        private bool first = true;
        /// <summary>
        /// Minimum idle time before the timer thread reloads; it is also the delay before the
        /// thread's first check.
        /// </summary>
        private TimeSpan loadIntervel = TimeSpan.FromSeconds(30);

        private ObservableCollection<TabItem> categories;
        /// <summary>
        /// Bound index of the selected category tab; LoadCurrentCategory and
        /// CategorySelectedChanged read categories at this index.
        /// </summary>
        private int currentPanelIndex = 0;

        private Thread loadTimer;
        private CancellationTokenSource loadTimerCTS;
        /// <summary>
        /// DateTime ticks of the most recent load start or finish, written by loads and the Active
        /// callback and read by the timer thread to measure idle time.
        /// </summary>
        private long loadTick;

        public DeviceStatusPanelViewModel(IEventAggregator eventAggregator, IDeviceManager deviceManager, ICategoryIndex categoryIndex, ISimpleLogger logger)
        {
            this.eventAggregator = eventAggregator ?? throw new System.ArgumentNullException(nameof(eventAggregator));
            this.categoryIndex = categoryIndex ?? throw new ArgumentNullException(nameof(categoryIndex));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// 加载命令
        /// </summary>
        public ICommand LoadedCommand => new AnotherCommandImplementation(Loaded);

        /// <summary>
        /// 视图加载完成之后执行
        /// 当插件视图首次加载时执行一次
        /// </summary>
        private void Loaded(object e)
        {
            if (first)
            {
                // Each CategoryItem becomes a MetroTabItem whose Content is its panel and whose
                // Tag keeps the item, so later code reaches the category view model through the
                // tab.
                Categories = new ObservableCollection<TabItem>(categoryIndex.GetCategoryItems("DeviceStatus").Select(i =>
                {
                    MetroTabItem tabItem = new MetroTabItem()
                    {
                        Content = i.Panel,
                        Tag = i,
                    };
                    // If the header key exists as an application resource, the header is bound to
                    // it by a dynamic reference so it follows language changes; otherwise the raw
                    // key is shown as text.
                    if (Application.Current.TryFindResourceSafe(i.HeaderResourceKey, out _))
                    {
                        tabItem
                            .SetResourceReference(HeaderedContentControl.HeaderProperty, i.HeaderResourceKey);

                    }
                    else
                    {
                        tabItem.Header = i.HeaderResourceKey;
                    }
                    return tabItem;
                }));

                // All three handlers run on background threads, and keepSubscriberReferenceAlive
                // keeps strong references, so Dispose has to unsubscribe them; device changes are
                // filtered to this plugin's name.
                _ = eventAggregator.GetEvent<SelectedDeviceChangeEvent>().Subscribe(OnSelectedDevice, ThreadOption.BackgroundThread, keepSubscriberReferenceAlive: true, i => i.PluginName.Equals(Plcnet210Product.PLUGIN_NAME));

                _ = eventAggregator.GetEvent<SelectedTabChangeEvent>().Subscribe(OnTabSelected, ThreadOption.BackgroundThread, keepSubscriberReferenceAlive: true);

                // Only status changes reporting Online reach DeviceStatusOnlineChanged.
                _ = eventAggregator.GetEvent<DeviceStatusChangedEvent>().Subscribe(DeviceStatusOnlineChanged, ThreadOption.BackgroundThread, keepSubscriberReferenceAlive: true, s => s.Status == DeviceMqttMessageStatus.Online);

                // The token source is created before the thread starts because the thread loop
                // reads loadTimerCTS from its first check.
                loadTimerCTS = new CancellationTokenSource();
                loadTimer = LoadTimerTask();

                first = false;

                // If the status tab is already showing at the first load, the current category is
                // loaded on a worker thread instead of waiting for a tab event.
                if (Application.Current.GetCurrentSelectedTabId(out int id))
                {
                    selected = id == 3;
                    if (selected)
                    {
                        logger.Verbose("Loaded");
                        _ = Task.Run(() => LoadCurrentCategory(showError: true));
                    }
                }
            }
        }

        /// <summary>
        /// 选项卡切换执行
        /// </summary>
        private void OnTabSelected(SelectedTabChangeEventArgs e)
        {
            // selected is updated before the plugin check, so switching away from tab 3 clears it
            // even when the event names another plugin.
            selected = e.Id == 3;

            if (!selected)
                return;

            if (!e.PluginName.Equals(Plcnet210Product.PLUGIN_NAME))
                return;

            logger.Verbose("OnTabSelected");
            LoadCurrentCategory(showError: true);
        }

        /// <summary>
        /// 设备切换执行
        /// </summary>
        private void OnSelectedDevice(SelectedDeviceChangeEventArgs e)
        {
            // A device switch reloads only while the status tab is shown; the plugin filter is
            // applied at subscription.
            if (!selected)
                return;

            logger.Verbose("OnSelectedDevice");
            LoadCurrentCategory(showError: true);
        }

        /// <summary>
        /// 设备上线
        /// </summary>
        private void DeviceStatusOnlineChanged(DeviceStatusChangedEventArgs e)
        {
            try
            {
                // Reloads only when the device that came online is the one currently selected and
                // the tab is shown; noClean keeps the current view contents. Failures are logged
                // as warnings so they do not leave this background handler.
                if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out string _, out string sn, out DevTreeNodeType _, out _, out bool? _) && e.Sn.Equals(sn) && selected)
                {
                    logger.Verbose("DeviceStatusOnlineChanged");
                    LoadCurrentCategory(noClean: true);
                }
            }
            catch (Exception ex)
            {
                logger.Warning("DeviceStatusOnlineChanged failed!", LOG_GROUP, ex);
            }
        }

        #region Categories Panel

        /// <summary>
        /// 状态卡片视图
        /// </summary>
        public ObservableCollection<TabItem> Categories
        {
            get => categories;
            set => SetProperty(ref categories, value);
        }

        /// <summary>
        /// 状态卡片视图当前索引
        /// </summary>
        public int CurrentPanelIndex
        {
            get => currentPanelIndex;
            set => SetProperty(ref currentPanelIndex, value);
        }

        /// <summary>
        /// 废弃命令
        /// </summary>
        [Obsolete("弃用", true)]
        public ICommand CategoryLoadedCommand => new AnotherCommandImplementation(CategoryLoaded);

        /// <summary>
        /// 选项卡切换命令
        /// </summary>
        public ICommand CategorySelectedChangedCommand => new AnotherCommandImplementation(CategorySelectedChanged);

        /// <summary>
        /// 废弃方法
        /// </summary>
        private void CategoryLoaded(object e)
        {
            if (!selected)
                return;
            LoadCurrentCategory(showError: true);
        }

        /// <summary>
        /// 选项卡切换执行
        /// </summary>
        private void CategorySelectedChanged(object e)
        {
            SelectionChangedEventArgs args = (SelectionChangedEventArgs)e;
            // SelectionChanged is a routed event, so selections from nested selectors can arrive
            // here; any event whose first added item is not a TabItem is marked handled and
            // ignored.
            if (args.AddedItems.Count == 0 || args.AddedItems[0] is not TabItem)
            {
                args.Handled = true;
                return;
            }
            logger.Verbose("CategorySelectedChanged");

            // The new tab is read from categories at CurrentPanelIndex, which relies on the
            // binding already pointing at it; the previously selected tab's view model is
            // deactivated first.
            TabItem current_selected_tab = categories[currentPanelIndex], prev_selected_tab = args.RemovedItems.Count == 0 ? null : (TabItem)args.RemovedItems[0];
            (prev_selected_tab?.Tag as CategoryItem)?.DataContext?.Deactivate();

            ICategoryViewModel viewModel = (current_selected_tab.Tag as CategoryItem)?.DataContext;

            // 禁用状态面板同步加载
            if (GlobalHelper.Default.SetSwitch("load"))
            {
                CyroTo.UI.Wpf.Controls.Dialogs.ProgressDialog pd = Application.Current.ShowProgressDialog();
                loadTick = DateTime.Now.Ticks;
                // The callback given to Active undoes the setup: it closes the load switch, stamps
                // loadTick so the timer waits a full interval, and closes the progress dialog.
                viewModel?.Active(() => { GlobalHelper.Default.CloseSwitch("load"); loadTick = DateTime.Now.Ticks; Application.Current.CloseDialog(pd); });
            }
            args.Handled = true;
        }

        #endregion

        #region Load Current Categoty

        /// <summary>
        /// 加载当前状态选项卡
        /// </summary>
        /// <param name="showError">错误时显示错误弹窗</param>
        /// <param name="noClean">后台加载时执行，不执行界面清理操作</param>
        private void LoadCurrentCategory(bool noClean = false, bool showError = true, bool showProgress = true)
        {
            // Returns without loading when CheckSwitch reports load or load_Dev; load is the
            // switch CategorySelectedChanged holds while a category activates.
            if (GlobalHelper.Default.CheckSwitch("load", "load_Dev"))
                return;
            // Categories are filled by Loaded; an empty collection means there is nothing to load.
            if (categories.Count == 0)
                return;
            TabItem selected_tab = categories[currentPanelIndex];
            // The Tag is read through Application.Current.Invoke because the tab items are UI
            // objects and this method also runs on event and timer threads.
            var status_vm = Application.Current.Invoke(() => selected_tab.Tag as CategoryItem)?.DataContext;
            loadTick = DateTime.Now.Ticks;
            logger.Verbose($"before load {loadTick}", LOG_GROUP);
            status_vm?.Load(noClean, showError, showProgress);
            // Stamping loadTick again after Load means the timer measures its idle window from the
            // end of the latest load, not its start.
            loadTick = DateTime.Now.Ticks;
            logger.Verbose($"after load {loadTick}", LOG_GROUP);
        }

        /// <summary>
        /// 初始化定时器
        /// </summary>
        private Thread LoadTimerTask()
        {
            // The thread gets this view model as its start state, sleeps one interval, then polls
            // every 500 ms until the token source is cancelled.
            Thread timer = new Thread((object state) =>
            {
                DeviceStatusPanelViewModel that = state as DeviceStatusPanelViewModel;
                Thread.Sleep(loadIntervel);
                while (!that.loadTimerCTS.IsCancellationRequested)
                {
                    TimeSpan interval = TimeSpan.FromTicks(DateTime.Now.Ticks - loadTick);
                    // A timed reload needs no MESSAGEBOX switch, this plugin as the current one,
                    // the status tab shown, and at least loadIntervel since loadTick; with
                    // loadTick 31 s old it reloads, with 10 s it waits.
                    if ((!GlobalHelper.Default.CheckSwitch("MESSAGEBOX")) && GlobalHelper.Default.GetCurrentPlugin().Equals(Plcnet210Product.PLUGIN_NAME) && interval >= loadIntervel && selected)
                    {
                        // Timed reloads keep the view, suppress error dialogs, and show progress
                        // only when the APP_ACTIVE switch is set.
                        that.LoadCurrentCategory(noClean: true, showError: false, showProgress: GlobalHelper.Default.CheckSwitch("APP_ACTIVE"));
                    }
                    Thread.Sleep(500);
                }
            });
            timer.Start(this);
            return timer;
        }
        #endregion

        protected override void LoadPanelCore()
        {
            // While the status tab is not selected, both the load and the base implementation are
            // skipped.
            if (!selected)
                return;
            LoadCurrentCategory(showError: true);
            base.LoadPanelCore();
        }

        protected override void OnChangeLang(SettingChangedEventArgs e)
        {
            foreach (TabItem i in categories)
            {
                // Each category view model that implements IChangeLang is told of the new
                // language; the Tag is read on the UI thread.
                Application.Current.Invoke(() => (i.Tag as CategoryItem)?.DataContext as IChangeLang)?.ChangeLang(e);
            }
            base.OnChangeLang(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // dispose managed state (managed objects)
                    eventAggregator.GetEvent<SelectedDeviceChangeEvent>().Unsubscribe(OnSelectedDevice);

                    eventAggregator.GetEvent<SelectedTabChangeEvent>().Unsubscribe(OnTabSelected);

                    eventAggregator.GetEvent<DeviceStatusChangedEvent>().Unsubscribe(DeviceStatusOnlineChanged);

                    // Cancelling stops the polling loop at its next check; the thread is not
                    // joined here.
                    loadTimerCTS?.Cancel();
                    loadTimerCTS?.Dispose();
                }

                disposedValue = true;
            }
        }
    }
}

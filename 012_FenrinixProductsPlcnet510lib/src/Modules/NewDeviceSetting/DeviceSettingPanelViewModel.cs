/*
 * Builds the device-setting tabs from the category index entries under "DeviceSetting" and drives
 * each tab's category view model. After the first Loaded, the view model listens on a background
 * thread for host tab changes and for device changes filtered to "Plcnet510". It loads the current
 * tab while the host tab with id 4 is selected and deactivates it when that tab is left. When the
 * inner tab changes, it deactivates the previous tab's view model and activates the new one behind
 * a progress dialog, guarded by the global "load" switch. The `selected` flag, `categories` and
 * `currentPanelIndex` are shared by all these handlers. Export and Import walk every tab whose
 * data context is IExportable, and Dispose removes both subscriptions.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MahApps.Metro.Controls;
using Prism.Events;
using CyroTo;
using CyroTo.Abstractions;
using CyroTo.UI;
using CyroTo.UI.Abstractions;
using CyroTo.UI.Events;
using CyroTo.UI.Wpf.Abstractions;
using CyroTo.UI.Wpf.Controls.Dialogs;
using CyroTo.UI.Wpf.Domain;
using CyroTo.UI.Wpf.Mvvm;
using Fenrinix.Products.Plcnet510lib.Modules.Categories;
using System.Collections.Generic;
using System.Threading.Tasks;
using CyroTo.UI.Wpf;
using System.Linq;

namespace Fenrinix.Products.Plcnet510lib.Modules.NewDeviceSetting
{
	/// <summary>
	///   设备设置界面ViewModel
	/// </summary>
	public class DeviceSettingPanelViewModel
		: BaseViewModel, IExportable
	{
		/// <summary>
		///  构造函数
		/// </summary>
		/// <param name="eventAggregator"></param>
		/// <param name="deviceManager"></param>
        /// <param name="categoryIndex"></param>
        /// <param name="logger"></param>
        public DeviceSettingPanelViewModel(
			IEventAggregator eventAggregator,
			IDeviceManager deviceManager,
            Modules.Categories.ICategoryIndex categoryIndex,
            ISimpleLogger logger)
		{
			this.eventAggregator = eventAggregator ?? throw new ArgumentNullException(nameof(eventAggregator));
            this.categoryIndex = categoryIndex ?? throw new ArgumentNullException(nameof(categoryIndex));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }
        
		/// <summary>
		///  加载命令实现
		/// </summary>
		public ICommand LoadedCommand =>
			new AnotherCommandImplementation(Loaded);

        /// <summary>
        ///  导出模块集合
        /// </summary>
        public ObservableCollection<TabItem> Categories
        {
            get => categories;
            set => SetProperty(ref categories, value);
        }

        /// <summary>
        ///  当前面板的下标
        /// </summary>
        public int CurrentPanelIndex
        {
            get => currentPanelIndex;
            set => SetProperty(ref currentPanelIndex, value);
        }

        /// <summary>
        /// 弃用
        /// </summary>
        [Obsolete("弃用", true)]
        public ICommand CategoryLoadedCommand =>
            new AnotherCommandImplementation(CategoryLoaded);

        /// <summary>
        ///  子模块窗口选中事件
        /// </summary>
        public ICommand CategorySelectedChangedCommand =>
            new AnotherCommandImplementation(CategorySelectedChanged);

        /// <summary>
        ///  首次加载时初始化标签并订阅事件
        /// </summary>
        void Loaded(object e)
        {
            // WPF can raise Loaded more than once, so tabs are built and events subscribed only on
            // the first call.
            if (first)
            {
                BuildCategories();

                // Passing true keeps a strong reference to this subscriber, which is why Dispose
                // must unsubscribe explicitly.
                eventAggregator.GetEvent<SelectedDeviceChangeEvent>().Subscribe(
                    OnSelectedDevice,
                    ThreadOption.BackgroundThread,
                    true,
                    v => v.PluginName.Equals("Plcnet510"));

                eventAggregator.GetEvent<SelectedTabChangeEvent>().Subscribe(
                    OnTabSelected,
                    ThreadOption.BackgroundThread,
                    true);
                first = false;
                // If the host reports no current tab id, `selected` stays false and nothing loads
                // until OnTabSelected runs.
                if(Application.Current.GetCurrentSelectedTabId(out int tabId))
                {
                    selected = (tabId == 4);
                    if (!selected) return;
                    logger.Verbose(nameof(Loaded));
                    // The first load runs off the UI thread; LoadCurrentCategory reads the tab's
                    // Tag through Application.Current.Invoke.
                    Task.Run(() => LoadCurrentCategory());
                }
            }
        }

        /// <summary>
        ///  Builds the tabs from the category index: Loaded calls it, and Export and Import do
        ///  while the tabs were never built.
        /// </summary>
        private void BuildCategories()
        {
            // 初始化Tab
            Categories = new ObservableCollection<TabItem>(
                categoryIndex.GetCategoryItems("DeviceSetting")
                    .Select(i =>
                    {
                        // Tag holds the CategoryItem, which the other methods read back to reach
                        // the tab's category view model.
                        MetroTabItem tab = new MetroTabItem()
                        {
                            Content = i.Panel,
                            Tag = i
                        };
                        // When the key exists as a resource, the header is bound by resource
                        // reference so it follows later language changes; otherwise the raw key
                        // text is shown.
                        if (Application.Current.TryFindResourceSafe(i.HeaderResourceKey, out object _))
                            tab.SetResourceReference(HeaderedContentControl.HeaderProperty, i.HeaderResourceKey);
                        else
                            tab.Header = i.HeaderResourceKey;
                        return tab;
                    })
                );
        }

        /// <summary>
        ///  选项卡被选中
        /// </summary>
        /// <param name="e"></param>
        private void OnTabSelected(SelectedTabChangeEventArgs e)
        {
            // Runs on a background thread. Leaving id 4, or switching to it under another plugin
            // name, deactivates the current tab.
            selected = (e.Id == 4);
            if (!selected) DeactivateCurrentCategory();
            else if (!e.PluginName.Equals("Plcnet510")) DeactivateCurrentCategory();
            else LoadCurrentCategory();
        }

        /// <summary>
        /// 设备被选中
        /// </summary>
        /// <param name="e"></param>
        private void OnSelectedDevice(SelectedDeviceChangeEventArgs e)
        {
            // Device changes reload the current tab only while this panel's host tab is selected.
            if (!selected) return;
            else LoadCurrentCategory();
        }

        private void CategoryLoaded(object e)
        {
            if (!selected) return;
            LoadCurrentCategory();
        }

        /// <summary>
        /// 修复显示，捕获所有的TabItem的切换消息，然后修复UI
        ///  子模块窗口选中事件
        /// </summary>
        /// <param name="e"></param>
        private void CategorySelectedChanged(object e)
        {
            SelectionChangedEventArgs ee = (SelectionChangedEventArgs)e;
            // Only the first added item is checked; a selection event with no added items is
            // skipped.
            if (ee.AddedItems.Count > 0 && ee.AddedItems[0] is TabItem)
            {
                logger.Verbose(nameof(CategorySelectedChanged));
                // The previously selected tab comes from RemovedItems and is null on the very
                // first selection.
                TabItem selected = ee.RemovedItems.Count == 0 ? null : (TabItem)ee.RemovedItems[0];
                // The new tab is taken from currentPanelIndex rather than AddedItems, so the index
                // must already reflect the new selection when this runs.
                TabItem new_selected = categories[currentPanelIndex];
                ICategoryViewModel selectedCategoryVM = (selected?.Tag as CategoryItem)?.DataContext;
                ICategoryViewModel new_selectedCategoryVM = (new_selected.Tag as CategoryItem)?.DataContext;
                selectedCategoryVM?.Deactivate();
                // The progress dialog is shown and the new view model activated only when
                // SetSwitch("load") returns true; the Active callback clears the switch and closes
                // the dialog.
                if(GlobalHelper.Default.SetSwitch("load"))
                {
                    ProgressDialog pd = Application.Current.ShowProgressDialog();
                    new_selectedCategoryVM?.Active(() =>
                    {
                        GlobalHelper.Default.CloseSwitch("load");
                        Application.Current.CloseDialog(pd);
                    });
                }
            }
            // Handled stops the tab control's SelectionChanged from bubbling to outer selectors.
            ee.Handled = true;
        }

        /// <summary>
        ///  加载当前选中的标签
        /// </summary>
        private void LoadCurrentCategory()
        {
            // Loading is skipped while the "load" switch is set, for example during a tab
            // activation started in CategorySelectedChanged.
            if(!GlobalHelper.Default.CheckSwitch("load"))
            {
                if (categories.Count == 0)
                    return;

                // With currentPanelIndex 2 this takes the third tab. Tag is read via Invoke
                // because TabItem belongs to the UI thread and callers may run on a background
                // thread.
                TabItem selected_tab = categories[currentPanelIndex];
                CategoryItem ci = Application.Current.Invoke(() => selected_tab.Tag as CategoryItem);
                ICategoryViewModel ci_vm = ci?.DataContext;
                ci_vm?.Load(false, true,true);
            }
        }

        /// <summary>
        /// 停用当前选中的面板
        /// </summary>
        private void DeactivateCurrentCategory()
        {
            // The list is empty until BuildCategories has run, and indexing it would throw.
            if (categories.Count == 0)
            {
                return;
            }
            TabItem selected_tab = categories[currentPanelIndex];
            CategoryItem ci = Application.Current.Invoke(() => selected_tab.Tag as CategoryItem);
            ICategoryViewModel ci_vm = ci?.DataContext;
            ci_vm?.Deactivate();
        }

        /// <summary>
        /// Loads the current tab only while the host tab is selected, before running the base load.
        /// </summary>
        protected override void LoadPanelCore()
        {
            if (!selected) return;
            LoadCurrentCategory();
            base.LoadPanelCore();
        }

        /// <summary>
        /// 收到语言更改后更改导出模块的资源
        /// </summary>
        /// <param name="e"></param>
        protected override void OnChangeLang(SettingChangedEventArgs e)
        {
            // Each tab's DataContext is fetched on the UI thread; ChangeLang itself runs on the
            // calling thread.
            foreach(TabItem tab in categories)
            {
                IChangeLang vm = Application.Current.Invoke(() => (tab.Tag as CategoryItem)?.DataContext as IChangeLang);
                vm?.ChangeLang(e);
            }
            base.OnChangeLang(e);
        }

        protected override void Dispose(bool disposing)
        {
            // A second Dispose call does nothing once disposedValue is set.
            if (!disposedValue)
            {
                if (disposing)
                {
                    eventAggregator.GetEvent<SelectedDeviceChangeEvent>()
                        .Unsubscribe(OnSelectedDevice);
                    eventAggregator.GetEvent<SelectedTabChangeEvent>()
                        .Unsubscribe(OnTabSelected);
                }
                disposedValue = true;
            }
        }

        /// <summary>
        ///  导出
        /// </summary>
        /// <returns></returns>
        public async Task<IDictionary<string, object>> Export()
        {
            Dictionary<string, object> dict = new Dictionary<string, object>();
            // Building on demand lets Export run before the panel has ever been loaded.
            if (categories.Count == 0) Application.Current.Invoke(BuildCategories);
            foreach(TabItem c in categories)
            {
                // Content is accessed dynamically; tabs whose DataContext is not IExportable add
                // nothing. Dictionary.Add throws if two tabs export the same key.
                if (Application.Current.Invoke<object>(() => ((dynamic)c.Content).DataContext) is IExportable vm)
                    foreach (var _d in await vm.Export())
                        dict.Add(_d.Key, _d.Value);
            }
            return dict;
        }

            /// <summary>
            /// 导入
            /// </summary>
            /// <param name="dict"></param>
            /// <returns></returns>
        public async Task Import(IDictionary<string, object> dict)
        {
            // Tabs are built on demand as in Export. Every IExportable tab receives the whole
            // dictionary and picks its own keys.
            if (categories.Count == 0) Application.Current.Invoke(BuildCategories);
            foreach (TabItem c in categories)
            {
                if (Application.Current.Invoke<object>(() => ((dynamic)c.Content).DataContext) is IExportable vm)
                    await vm.Import(dict);
            }
        }

        /// <summary>
        /// 事件代理
        /// </summary>
        private readonly IEventAggregator eventAggregator;
        
        /// <summary>
        /// 标签索引器
        /// </summary>
        private readonly ICategoryIndex categoryIndex;

        /// <summary>
        /// 当前的标签面板
        /// </summary>
        private int currentPanelIndex;

        /// <summary>
        /// 判断是否是第一次调用Loaded
        /// </summary>
        private bool first = true;

        /// <summary>
        /// True while the host tab with id 4 is current; gates every load path.
        /// </summary>
        private bool selected = false;

		/// <summary>
		///  导出模块的集合
		/// </summary>
		private ObservableCollection<TabItem> categories = new ObservableCollection<TabItem>();

        /// <summary>
        /// 日志
        /// </summary>
        private readonly ISimpleLogger logger;
    }
}

/*
 * Hosts the device-setting tabs and decides when the current tab's view model loads or
 * deactivates. The first Loaded command builds the tabs from the category index and subscribes to
 * tab-change and device-change events, which are handled on background threads. The shared flag
 * selected records whether the host tab with id 4 is showing, and every load path checks it first.
 * LoadCurrentCategory does nothing while the global "load" switch is set; CategorySelectedChanged
 * sets that switch before activating a tab and closes it in the activation callback. Export and
 * Import visit every tab's view model in order, building the tabs first if needed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Prism.Events;

using Fenrinix.Products.Plcnet210lib.Modules.Categories;

using CyroTo.Abstractions;
using CyroTo.UI;
using CyroTo.UI.Abstractions;
using CyroTo.UI.Events;
using CyroTo.UI.Wpf;
using CyroTo.UI.Wpf.Abstractions;
using CyroTo.UI.Wpf.Controls.Dialogs;
using CyroTo.UI.Wpf.Domain;
using CyroTo.UI.Wpf.Mvvm;

namespace Fenrinix.Products.Plcnet210lib.Modules.NewDeviceSetting
{
    public class DeviceSettingPanelViewModel : BaseViewModel, IExportable
    {
        private readonly IEventAggregator eventAggregator;
        private readonly ICategoryIndex categoryIndex;
        private readonly ISimpleLogger logger;
        /// <summary>
        /// True only while the host tab with id 4 is current. Loaded and OnTabSelected write it;
        /// OnSelectedDevice, CategoryLoaded and LoadPanelCore read it before loading.
        /// </summary>
        private bool selected = false;
        /// <summary>
        /// Bound through CurrentPanelIndex and used as an index into categories.
        /// LoadCurrentCategory and DeactivateCurrentCategory check only that categories is
        /// non-empty, not that this index is in range.
        /// </summary>
        private int currentPanelIndex = 0;
        /// <summary>
        /// Limits tab building and event subscription to one run, because a WPF view can raise
        /// Loaded more than once.
        /// </summary>
        private bool first=true;
        private ObservableCollection<TabItem> categories = new ObservableCollection<TabItem>();

        public DeviceSettingPanelViewModel(IEventAggregator eventAggregator,
            IDeviceManager deviceManager,
            ICategoryIndex categoryIndex,
            ISimpleLogger logger)
        {
            this.eventAggregator = eventAggregator ?? throw new ArgumentNullException(nameof(eventAggregator));
            this.categoryIndex = categoryIndex ?? throw new ArgumentNullException(nameof(categoryIndex));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public ICommand LoadedCommand
        {
            get
            {
                return new AnotherCommandImplementation(Loaded);
            }
        }

        public ObservableCollection<TabItem> Categories
        {
            get
            {
                return categories;
            }

            set
            {
                SetProperty(ref categories, value);
            }
        }

        public int CurrentPanelIndex
        {
            get
            {
                return currentPanelIndex;
            }

            set
            {
                SetProperty(ref currentPanelIndex, value);
            }
        }

        [Obsolete("弃用", true)]
        public ICommand CategoryLoadedCommand
        {
            get
            {
                return new AnotherCommandImplementation(CategoryLoaded);
            }
        }
        public ICommand CategorySelectedChangedCommand
        {
            get
            {
                return new AnotherCommandImplementation(CategorySelectedChanged);
            }
        }


        private void Loaded(object e)
        {
            if (first)
            {
                BuildCategories();

                // The predicate passes only events whose PluginName is "Plcnet210". Handlers run
                // on a background thread, so tab properties are read through
                // Application.Current.Invoke. Strong references are kept, so Dispose must
                // unsubscribe.
                eventAggregator.GetEvent<SelectedDeviceChangeEvent>().Subscribe(OnSelectedDevice, 
                    option: ThreadOption.BackgroundThread, keepSubscriberReferenceAlive: true, predicate: v=>v.PluginName.Equals("Plcnet210"));
                eventAggregator.GetEvent<SelectedTabChangeEvent>().Subscribe(OnTabSelected, option: ThreadOption.BackgroundThread, keepSubscriberReferenceAlive: true);
                first = false;
                // If the current tab id cannot be read, selected stays false and nothing loads
                // until a tab-change event arrives.
                if (Application.Current.GetCurrentSelectedTabId(out var id))
                {
                    selected = id == 4;
                    if (selected)
                    {
                        logger.Verbose("Loaded");
#pragma warning disable CS4014
                        // The load runs on a pool thread and is not awaited, so the Loaded command
                        // returns at once.
                        Task.Run(() =>
                        {
                            LoadCurrentCategory();
                        });
#pragma warning restore CS4014
                    }
                    else
                    {
                        return;
                    }
                }
                else
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Builds the tabs from the category index: Loaded calls it, and Export and Import do while
        /// the tabs were never built.
        /// </summary>
        private void BuildCategories()
        {
            Categories = new ObservableCollection<TabItem>(categoryIndex.GetCategoryItems("DeviceSetting").Select(i =>
            {
                var tabItem = new MahApps.Metro.Controls.MetroTabItem
                {
                    Content = i.Panel,
                    Tag = i
                };
                if (Application.Current.TryFindResourceSafe(i.HeaderResourceKey, out _))
                {
                    tabItem.SetResourceReference(HeaderedContentControl.HeaderProperty, i.HeaderResourceKey);
                }
                else
                {
                    tabItem.Header = i.HeaderResourceKey;
                }
                return tabItem;
            }));
        }

        private void OnTabSelected(SelectedTabChangeEventArgs e)
        {
            // Worked cases: id 3 deactivates; id 4 from another plugin leaves selected true but
            // still deactivates; only id 4 with "Plcnet210" loads the current tab.
            selected = e.Id == 4;
            if (!selected)
            {
                DeactivateCurrentCategory();
            }
            else
            {
                if (!e.PluginName.Equals("Plcnet210"))
                {
                    DeactivateCurrentCategory();
                }
                else
                {
                    LoadCurrentCategory();
                }
            }
        }

        private void OnSelectedDevice(SelectedDeviceChangeEventArgs e)
        {
            // Device changes reload the current tab only while the host tab is showing.
            if (!selected)
            {
                return;
            }
            LoadCurrentCategory();
        }


        private void CategoryLoaded(object e)
        {
            if (!selected)
            {
                return;
            }
            LoadCurrentCategory();
        }
        private void CategorySelectedChanged(object e)
        {
            var args = ((SelectionChangedEventArgs)e);
            // Selection changes that added nothing are skipped.
            if (args.AddedItems.Count > 0 && args.AddedItems[0] is TabItem)
            {
                logger.Verbose("CategorySelectedChanged");
                // The tab at currentPanelIndex supplies the view model to activate. The first
                // removed item, if there is one, supplies the view model to deactivate.
                var oldTab = categories[currentPanelIndex];

                // When nothing was removed, as on a first selection, there is no old view model
                // and no deactivation happens.
                var oldViewModel = ((args.RemovedItems.Count == 0 ? null : (TabItem)args.RemovedItems[0])?.Tag as CategoryItem)?.DataContext;
                var newViewModel = (oldTab.Tag as CategoryItem)?.DataContext;
                oldViewModel?.Deactivate();

                // Activation proceeds only when SetSwitch("load") returns true. The switch and the
                // progress dialog are both closed only from the callback passed to Active.
                if (GlobalHelper.Default.SetSwitch("load"))
                {
                    var pd = Application.Current.ShowProgressDialog();
                    newViewModel?.Active(() =>
                    {
                        GlobalHelper.Default.CloseSwitch("load");
                        Application.Current.CloseDialog(pd);
                    });
                }
            }
            // Every selection change is marked handled here, including those that activated
            // nothing.
            args.Handled = true;
        }

        private void LoadCurrentCategory()
        {
            // While the "load" switch is set, this returns, so device or tab events do not start a
            // load alongside an activation in progress.
            if (GlobalHelper.Default.CheckSwitch("load"))
            {
                return;
            }
            if (categories.Count == 0)
            {
                return;
            }
            var selected_tab = categories[currentPanelIndex];
            // The tab's Tag is read on the UI thread, because callers such as the event handlers
            // run on background threads.
            var viewModel = Application.Current.Invoke(() => selected_tab.Tag as CategoryItem)?.DataContext;
            if (viewModel == null)
            {
                return;
            }
            viewModel.Load(false);
        }
        private void DeactivateCurrentCategory()
        {
            // Categories stay empty until BuildCategories has run, and then there is nothing to
            // deactivate.
            if (categories.Count == 0)
            {
                return;
            }
            var selected_tab = categories[currentPanelIndex];
            var viewModel = Application.Current.Invoke(() => selected_tab.Tag as CategoryItem)?.DataContext;
            if (viewModel == null)
            {
                return;
            }
            viewModel.Deactivate();
        }
        protected override void LoadPanelCore()
        {
            // When the host tab is not showing, neither the category nor the base panel load runs.
            if (!selected)
            {
                return;
            }
            LoadCurrentCategory();
            base.LoadPanelCore();
        }

        protected override void OnChangeLang(SettingChangedEventArgs e)
        {
            foreach (var item in categories)
            {
                // Only tab view models that implement IChangeLang are told of the language change,
                // and they are told before the base class handles it.
                var viewModel = Application.Current.Invoke(() => (item.Tag as CategoryItem)?.DataContext as IChangeLang);
                viewModel?.ChangeLang(e);
            }
            base.OnChangeLang(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Unsubscribing here is the only release of the strong subscriptions made in
                    // Loaded.
                    eventAggregator.GetEvent<SelectedDeviceChangeEvent>().Unsubscribe(OnSelectedDevice);
                    eventAggregator.GetEvent<SelectedTabChangeEvent>().Unsubscribe(OnTabSelected);
                }

                disposedValue = true;
            }
        }

        public async Task<IDictionary<string, object>> Export()
        {
            var dict = new Dictionary<string, object>();
            // Builds the tabs on the UI thread if they were never built, so export works even if
            // the panel was never loaded.
            if (categories.Count == 0) Application.Current.Invoke(BuildCategories);
            foreach (var item in categories)
            {
                // The view model comes from the panel's DataContext (item.Content), not from the
                // CategoryItem in Tag.
                var viewModel = Application.Current.Invoke(() => (item.Content as dynamic)?.DataContext) as IExportable;
                if (viewModel == null)
                {
                    continue;
                }
                foreach (var ele in await viewModel.Export())
                {
                    // Entries from all tabs go into one dictionary, and Dictionary.Add throws if
                    // two tabs export the same key.
                    dict.Add(ele.Key, ele.Value);
                }
            }
            return dict;
        }

        public async Task Import(IDictionary<string, object> dict)
        {
            if (categories.Count == 0) Application.Current.Invoke(BuildCategories);
            foreach (var item in categories)
            {
                var viewModel = Application.Current.Invoke(() => (item.Content as dynamic)?.DataContext) as IExportable;
                if (viewModel == null)
                {
                    continue;
                }
                // Every tab receives the whole dictionary, one after another in tab order, each
                // awaited before the next.
                await viewModel.Import(dict);
            }
        }
    }
}

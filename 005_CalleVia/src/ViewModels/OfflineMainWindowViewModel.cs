/*
 * Backs the offline main window, which has a tree of remote devices, a tree of locally discovered
 * devices and a tab strip of module pages supplied by product plugins. When a device node is
 * selected, a plugin is matched from the device's serial number. That plugin's tabs are built once
 * and cached by plugin name in tabsDict, then copied into Tabs. Selection and tab changes go out
 * to other components through the Prism event aggregator. Device searches run through the device
 * manager, and each device it reports is added to or updated in the local group under a lock, with
 * every collection change sent to the UI thread. Handlers for settings, tree-enable and refresh
 * events are subscribed on background threads in the constructor and removed in Dispose, which
 * also disposes every cached page.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AsyncAwaitBestPractices.MVVM;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using MaterialDesignThemes.Wpf;
using Prism.Events;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CyroTo.Abstractions;
using CyroTo.Events;
using CyroTo.MEF.Abstractions;
using CyroTo.MEF.Abstractions.Modules;
using CyroTo.Models;
using CyroTo.Models.APIResult;
using CyroTo.UI;
using CyroTo.UI.Events;
using CyroTo.UI.Wpf;
using CyroTo.UI.Wpf.Abstractions;
using CyroTo.UI.Wpf.Controls;
using CyroTo.UI.Wpf.Domain;
using CyroTo.UI.Wpf.Mvvm.Models;
using CyroTo.UI.Wpf.Mvvm.ViewModels;
using CyroTo.Utils;
using CalleVia.Controls.Dialogs;
using CalleVia.Events;
using static CyroTo.UI.Wpf.Mvvm.ViewModels.BaseMainWindowViewModel;
using CyroTo.UI.Abstractions;
using HeaderedControlHelper = CyroTo.UI.Wpf.Controls.HeaderedControlHelper;

namespace CalleVia.ViewModels;

/// <summary>
/// Export and Import are not handled here; both forward to the IExportable view model among the
/// tabs of the plugin that matches the selected device.
/// </summary>
public class OfflineMainWindowViewModel : BaseMainWindowViewModel, IExportable {
    /// <summary>
    /// Plugin name asked for at startup; LoadDefaultPlugin may fall back to another plugin if none
    /// has this name.
    /// </summary>
    private const string DEFAULT_PLUGIN_NAME = "Plcnet510";

    private readonly IEventAggregator eventAggregator;
    private readonly IDeviceManager deviceManager;
    private readonly ISimpleLogger logger;
    private readonly IPluginIndex pluginIndex;

    private DeviceBaseTreeNode? remoteDevices;

    private DeviceBaseTreeNode? localDevices;

    private ObservableCollection<MetroTabItem>? tabs;
    private int currentPanelIndex;
    private bool isSearching;
    private bool isSearchingAndRefresh;
    private DeviceBaseTreeNode? selectedNode;
    /// <summary>
    /// Cache of built tab lists keyed by plugin name, so each plugin's views and view models are
    /// resolved at most once and reused on later selections.
    /// </summary>
    private Dictionary<string, List<MetroTabItem>> tabsDict;

    private bool leftTreeEnable = true;
    /// <summary>
    /// Cleared while SelectedItemChanged swaps Tabs and resets CurrentPanelIndex, so
    /// TabSelectedChangedCommand reports that it cannot execute during the swap.
    /// </summary>
    private bool tabSelectedChangedCommandCanExecute = true;


    public OfflineMainWindowViewModel(
        IEventAggregator eventAggregator,
        IDeviceManager deviceManager,
        ISimpleLogger logger,
        IPluginIndex pluginIndex)

    {
        // Each tree gets a hidden "Root" node holding a single expanded group ("g_remote" or
        // "g_local"); SearchAndRefresh, AddSearchedDevice and SettingChanged look these groups up
        // by id.
        var current = Application.Current;
        RemoteDevicesRoot = new DeviceBaseTreeNode(this) {
            NodeId = "r",
            Caption = "Root",
            Children = new(new List<DeviceBaseTreeNode>(){
                new (this){
                     NodeId="g_remote",
                     Caption= current.FindResourceSafe(nameof(Resources.Main_DevsTree_RemoteGroupName)),
                     Children=new ObservableCollection<BaseTreeNode>(),
                     IsExpanded=true
                }
            })
        };

        LocalDevicesRoot = new DeviceBaseTreeNode(this) {
            NodeId = "r",
            Caption = "Root",
            Children = new ObservableCollection<BaseTreeNode>(new List<DeviceBaseTreeNode>() {
                new (this){
                     NodeId="g_local",
                     Caption= current.FindResourceSafe(nameof(Resources.Main_DevsTree_LocalGroupName)),
                     Children=new ObservableCollection<BaseTreeNode>(),
                     IsExpanded=true
                }
            })
        };

        // Must be created before LoadDefaultPlugin runs below, because that method reads and fills
        // this cache.
        tabsDict = new();
        this.eventAggregator = eventAggregator ?? throw new ArgumentNullException(nameof(eventAggregator));
        this.deviceManager = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        this.pluginIndex = pluginIndex ?? throw new ArgumentNullException(nameof(pluginIndex));
        // ThreadOption.BackgroundThread means these handlers run off the UI thread, so they route
        // UI work through Application.Current.Invoke.
        this.eventAggregator.GetEvent<SettingChangedEvent>().Subscribe(SettingChanged, ThreadOption.BackgroundThread);
        this.eventAggregator.GetEvent<LeftTreeEnableSwitchEvent>().Subscribe(LeftTreeEnableSwitch, ThreadOption.BackgroundThread);
        this.eventAggregator.GetEvent<ManualRefreshEvent>().Subscribe(ManualRefresh, ThreadOption.BackgroundThread);

        var page = LoadDefaultPlugin(DEFAULT_PLUGIN_NAME);

        // Tabs holds a copy of the cached list, so later replacing or clearing Tabs leaves
        // tabsDict untouched.
        tabs = new(page);
        CurrentPanelIndex = 0;
    }

    public ObservableCollection<MetroTabItem>? Tabs {
        get => tabs;
        set => SetProperty(ref tabs, value);
    }

    public int CurrentPanelIndex {
        get => currentPanelIndex;
        set => SetProperty(ref currentPanelIndex, value);
    }

    public DeviceBaseTreeNode? RemoteDevicesRoot {
        get => remoteDevices;
        set => SetProperty(ref remoteDevices, value);
    }

    private object LocalDevicesRootLocker = new();
    public DeviceBaseTreeNode? LocalDevicesRoot {
        get => localDevices;
        set => SetProperty(ref localDevices, value);
    }

    public bool IsSearching {
        get => isSearching;
        set {
            SetProperty(ref isSearching, value);
        }
    }
    /// <summary>
    /// Each read of these properties creates a new command instance.
    /// </summary>
    public ICommand LoadedCommand => new AnotherCommandImplementation(Loaded);
    public ICommand SearchCommand => new AnotherCommandImplementation(Search);
    public ICommand SearchAndRefreshCommand => new AnotherCommandImplementation(SearchAndRefresh);
    public ICommand SelectedItemChangedCommand => new AnotherCommandImplementation(SelectedItemChanged);
    /// <summary>
    /// Can-execute is driven only by tabSelectedChangedCommandCanExecute.
    /// </summary>
    public ICommand TabSelectedChangedCommand => new AnotherCommandImplementation(TabSelectedChanged, _ => tabSelectedChangedCommandCanExecute);
    public override BaseTreeNode? SelectedNode => selectedNode;

    /// <summary>
    /// Tab Tag holds the module Id set in BuildTabList; it is read on the UI thread because callers
    /// may be on background threads.
    /// </summary>
    public override int SelectedTabId => Application.Current.Invoke(() => (int)(tabs[currentPanelIndex].Tag));
    public bool LeftTreeEnable {
        get => leftTreeEnable;
        set => SetProperty(ref leftTreeEnable, value);
    }

    /// <summary>
    /// Returns a new, empty collection on every read.
    /// </summary>
    public ObservableCollection<FrameworkElement> MenuCommands => new ObservableCollection<FrameworkElement>();

    #region IExportable
    public async Task<IDictionary<string, object>> Export() {
        var current = Application.Current;
        // A null canConnect is treated as allowed; only an explicit false, or having no selected
        // device at all, raises the device-must-be-online error.
        if (current.GetCurrentSelectedDeviceAndCanConnect(out var proto, out var sn, out var clientType, out var client, out var canConnect)) {
            if (canConnect.HasValue && !canConnect.Value) {
                throw new Exception(current.FindResourceSafe<string>(nameof(Resources.Msg_Device_Must_Online)));
            }
            // Remote devices report their version through DeviceStatus and discovered local
            // devices through Ver; any other node type raises NotSupportedException.
            var ver = clientType switch {
                DevTreeNodeType.Device => ((Dev)client!).DeviceStatus.Version,
                DevTreeNodeType.LocalDevice => ((DiscoveredDevice)client!).Ver,
                _ => throw new NotSupportedException(),
            };
            // MatchPlugin may show the firmware-too-low message box and may build and cache the
            // plugin's tabs if they were not loaded yet.
            var match = MatchPlugin(sn, ver, out var name, out var isNewLoaded);
            // Export goes through the view model of the matched plugin's tab that implements
            // IExportable (its settings page).
            return await current.Invoke(() => match.Select(t => ((UserControl)t.Content).DataContext).OfType<IExportable>().First()).Export();
        }
        // Reached when no device is currently selected.
        throw new Exception(current.FindResourceSafe<string>(nameof(Resources.Msg_Device_Must_Online)));
    }

    public async Task Import(IDictionary<string, object> dict) {
        var current = Application.Current;
        if (current.GetCurrentSelectedDeviceAndCanConnect(out var proto, out var sn, out var clientType, out var client, out var canConnect)) {
            if (canConnect.HasValue && !canConnect.Value) {
                throw new Exception(current.FindResourceSafe<string>(nameof(Resources.Msg_Device_Must_Online)));
            }
            var ver = clientType switch {
                DevTreeNodeType.Device => ((Dev)client!).DeviceStatus.Version,
                DevTreeNodeType.LocalDevice => ((DiscoveredDevice)client!).Ver,
                _ => throw new NotSupportedException(),
            };
            // Same device, version and plugin resolution as Export, so both act on the same
            // settings page.
            var match = MatchPlugin(sn, ver, out var name, out var isNewLoaded);
            // Import uses the same exportable tab as Export.
            await current.Invoke(() => match.Select(t => ((UserControl)t.Content).DataContext).OfType<IExportable>().First()).Import(dict);
            return;
        }
        throw new Exception(current.FindResourceSafe<string>(nameof(Resources.Msg_Device_Must_Online)));
    }
    #endregion

    /// <summary>
    /// Looks in both trees; either root being present is assumed.
    /// </summary>
    public override bool HasNode(string nodeId) {
       return remoteDevices.FindByNodeId(nodeId) != null || localDevices.FindByNodeId(nodeId) != null;
    }

    private void Loaded(object? obj) {
        // Runs one second after the window loads, on a thread-pool continuation, so the tab Tag is
        // read through Invoke before the current tab and plugin are announced.
        Task.Delay(1000).ContinueWith(_ => {
            var id = Application.Current.Invoke(() => (int)(tabs[currentPanelIndex].Tag));
            eventAggregator.GetEvent<SelectedTabChangeEvent>().Publish(new(id, GlobalHelper.Default.GetCurrentPlugin()));
        });
    }
    private async void Search(object? obj) {
        // Re-entry guard: a second click while a search is running is ignored.
        if (isSearching) return;
        IsSearching = true;
        // The search is limited to ten seconds by this token.
        var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));

        cts.Token.Register(() => {
        });

        // The device manager calls AddSearchedDevice for each device it finds; IsSearching is
        // cleared only after the search task completes.
        await deviceManager.StartSearch(cts.Token, AddSearchedDevice);

        IsSearching = false;
    }
    private async void SearchAndRefresh(object? obj) {
        // Skipped entirely while the "load_Dev" switch is set.
        if (GlobalHelper.Default.CheckSwitch("load_Dev")) return;
        if (isSearchingAndRefresh) return;
        isSearchingAndRefresh = true;
        List<Task> ts = new();
        // The keyword dialog returns an array: item 0 is whether the user confirmed, item 1 is the
        // broadcast keyword string.
        var inputRes = (object[])await DialogHost.Show(
            GlobalHelper.Default.AutofacContainerHost.Resolve<BroadcastKeywordDialog>(),
            "RootDialog2");
        // If the dialog is cancelled, ts stays empty, WhenAll completes at once, and the finally
        // block resets both flags.
        if ((bool)inputRes[0]) {
            // A plain Search already in progress takes precedence; only the refresh guard is
            // released.
            if (isSearching) {
                isSearchingAndRefresh = false;
                return;
            }
            IsSearching = true;
            // Existing local nodes are deselected and their discovered devices are removed from
            // the device manager before the group is emptied, because ClearDiscoveredDevice reads
            // each child's Tag.
            var localgroup = localDevices!.FindByNodeId("g_local");
            if (localgroup is not null) {
                foreach (var item in localgroup.Children) {
                    item.IsSelected = false;
                }
                ClearDiscoveredDevice(localgroup.Children);
                localgroup.Children.Clear();
            }
            var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));

            cts.Token.Register(() => {

            });
            // The keyword from the dialog is passed to the search; found devices arrive through
            // AddSearchedDevice as in Search.
            ts.Add(deviceManager.StartSearch(cts.Token, AddSearchedDevice, (string)inputRes[1]));
        }
        try {
            // The finally block resets IsSearching and the refresh guard even if the search task
            // throws.
            await Task.WhenAll(ts);
        } finally {
            IsSearching = false;
            isSearchingAndRefresh = false;
        }
    }
    private void SelectedItemChanged(object? e) {
        var newValue = ((RoutedPropertyChangedEventArgs<object>)e!).NewValue;
        // A cleared selection is ignored, so selectedNode keeps the previous node.
        if (newValue == null) return;
        selectedNode = newValue as DeviceBaseTreeNode;
        var selectedDeviceChangeEventArgsbuilder = new SelectedDeviceChangeEventArgsBuilder();
        // Remote nodes carry a Dev in Tag and local nodes carry a DiscoveredDevice; any other
        // node, such as a group, leaves the builder empty and nothing is published.
        if (newValue is DevTreeNode) {
            var node = (DeviceBaseTreeNode)newValue;
            var tag = (Dev)node.Tag!;
            // This check is reached only for nodes that are also DevTreeNode; those are reported
            // as virtual, and all other remote nodes as physical.
            if (newValue is SubDevTreeNode) {
                selectedDeviceChangeEventArgsbuilder.WithRemote(node.NodeType, node.NodeId, tag.Devid, tag.Sn, tag.Mac,
                    tag.DeviceStatus.Version, tag.OnlineStatus, SubDevTreeNodeType.Virtual);
            }
            else {
                selectedDeviceChangeEventArgsbuilder.WithRemote(node.NodeType, node.NodeId, tag.Devid, tag.Sn, tag.Mac,
                    tag.DeviceStatus.Version, tag.OnlineStatus, SubDevTreeNodeType.Physical);
            }
        }
        else if (newValue is LocalDevTreeNode) {
            var node = (DeviceBaseTreeNode)newValue;
            var tag = (DiscoveredDevice)node.Tag!;
            selectedDeviceChangeEventArgsbuilder.WithLocal(node.NodeType, node.NodeId, tag.Sn, tag.MAC, tag.IP, tag.Ver);
        }
        if (!selectedDeviceChangeEventArgsbuilder.IsNull()) {
            var match = MatchPlugin(selectedDeviceChangeEventArgsbuilder.Sn!, selectedDeviceChangeEventArgsbuilder.ver!, out var name, out var isNewLoaded);
            // When the plugin changes, the cached tabs of the new plugin replace Tabs; when it
            // stays the same, only SelectedDeviceChangeEvent is published.
            if (!GlobalHelper.Default.GetCurrentPlugin().Equals(name)) {
                var index = currentPanelIndex;
                GlobalHelper.Default.SetCurrentPlugin(name);
                tabSelectedChangedCommandCanExecute = false;

                this.Tabs = new ObservableCollection<MetroTabItem>(match);
                // The tab position is kept if the new plugin has that many tabs. For example,
                // index 3 with 3 tabs gives 4 > 3, so the index resets to 0, while index 2 is
                // kept.
                if (index + 1 > match.Count) {
                    CurrentPanelIndex = 0;
                }
                else {
                    CurrentPanelIndex = index;
                }
                tabSelectedChangedCommandCanExecute = true;
                // For a plugin whose tabs were cached earlier, the current tab is announced with
                // the new plugin name; for newly built tabs nothing is published here.
                if (!isNewLoaded) {
                    var id = Application.Current.Invoke(() => (int)(tabs[currentPanelIndex].Tag));
                    eventAggregator.GetEvent<SelectedTabChangeEvent>().Publish(new(id, name));
                    return;
                }
            }
            else {
                eventAggregator.GetEvent<SelectedDeviceChangeEvent>().Publish(selectedDeviceChangeEventArgsbuilder.WithPluginName(name).Build());
            }
        }
    }

    private void TabSelectedChanged(object? e) {
        // SelectionChanged is a bubbling routed event, so selectors inside a tab's content also
        // raise it; only changes from the TabControl itself are forwarded.
        if (((RoutedEventArgs)e!).OriginalSource is TabControl)
        {
            if (currentPanelIndex > -1 && tabs?.Count > currentPanelIndex) {
                var args = new SelectedTabChangeEventArgs((int)(tabs[currentPanelIndex].Tag), GlobalHelper.Default.GetCurrentPlugin());
                eventAggregator.GetEvent<SelectedTabChangeEvent>().Publish(args);
            }
        }
    }

    void SettingChanged(SettingChangedEventArgs e) {
        MethodExtensions.TryDo(() => {
            // Only the tabs currently in Tabs are notified; cached tabs of other plugins in
            // tabsDict are not. A tab's content and its DataContext are each checked for
            // IChangeLang.
            foreach (var item in this.tabs!) {
                Application.Current.Invoke(() => (item.Content as IChangeLang)?.ChangeLang(e));
                Application.Current.Invoke(() => ((item.Content as UserControl) as IChangeLang)?.ChangeLang(e));
                Application.Current.Invoke(() => (item.Content as UserControl)?.DataContext as IChangeLang)?.ChangeLang(e);
            }
        });
        //处理树的语言更改
        var localGroup = LocalDevicesRoot!.FindByNodeId("g_local")!;
        // Group captions come from resources and are reassigned on the UI thread because this
        // handler runs on a background thread.
        Application.Current.Invoke(() => localGroup!.Caption = Application.Current.FindResourceSafe(nameof(Resources.Main_DevsTree_LocalGroupName))!);
        var remoteGroup = RemoteDevicesRoot!.FindByNodeId("g_remote")!;
        Application.Current.Invoke(() => remoteGroup!.Caption = Application.Current.FindResourceSafe(nameof(Resources.Main_DevsTree_RemoteGroupName))!);

        // Every node in both trees refreshes its own localized text.
        RemoteDevicesRoot!.Every((n) => {
            n.ChangeLan();
        });
        LocalDevicesRoot!.Every((n) => {
            n.ChangeLan();
        });
    }

    private void LeftTreeEnableSwitch(EventArgs e) {
        // The notice reflects the state about to be entered: while the tree is enabled, a disable
        // notice with the transmission-start text is shown.
        if (leftTreeEnable) {
            eventAggregator.GetEvent<NoticeEvent>().Publish(new NoticeEventArgs(string.Format(Application.Current.FindResourceSafe<string>(nameof(Resources.Notice_Left_Tree_Disable)),
            Application.Current.FindResourceSafe(nameof(Resources.Dict_Transmission_Start)))));
        }
        else {
            eventAggregator.GetEvent<NoticeEvent>().Publish(new NoticeEventArgs(string.Format(Application.Current.FindResourceSafe<string>(nameof(Resources.Notice_Left_Tree_Enable)),
            Application.Current.FindResourceSafe(nameof(Resources.Dict_Transmission_Stop)))));
        }
        // The toggle runs on the UI thread because LeftTreeEnable is bound to the view.
        Application.Current.Invoke(() => LeftTreeEnable = !leftTreeEnable);
    }
    private void ManualRefresh() {
        MetroTabItem tab = tabs![currentPanelIndex];
        // Reloads the current tab only if its content implements ILoad.
        Application.Current.Invoke(() => tab.Content as ILoad)?.LoadPanel();
    }

    Task AddSearchedDevice(DiscoveredDevice device) {
        return Task.Run(() => {
            // The device manager may report devices concurrently; the lock keeps each
            // find-then-add atomic, so one serial number never gets two nodes.
            lock (LocalDevicesRootLocker) {
                BaseTreeNode? ldNode;
                var localGroup = LocalDevicesRoot!.FindByNodeId("g_local")!;
                // Node ids are derived from device.Sn, so a rediscovered device overwrites its
                // caption and Tag in place.
                if (localGroup.FindChildrenByNodeId(Internals.MainTreeNodeIdBuilder.BuildLocalDeviceNodeId(device.Sn), out ldNode)) {
                    //更新
#pragma warning disable CS8603 // 可能返回 null 引用。
                    Application.Current.Invoke(() => {
                        // The caption shows the name followed by the serial in parentheses, for
                        // example Name "Pump" and Sn "A1" give "Pump(A1)".
                        ldNode.Caption = device.Name + "(" + device.Sn + ")";
                        ldNode.Tag = device;
                    });
#pragma warning restore CS8603 // 可能返回 null 引用。
                }
                else {
                    // The bound ObservableCollection is changed only on the UI thread.
                    Application.Current.Invoke(() => {
                        localGroup.Children.Add(DeviceBaseTreeNode.CreateDeviceNode(this, device));
                    });
                }

            }
        });
    }
    private void ClearDiscoveredDevice(ObservableCollection<BaseTreeNode> children) {
        // Tags are read on the UI thread; any child whose Tag is not a DiscoveredDevice
        // contributes a null entry to the array.
        deviceManager.DeleteSocketDevice(children.Select(i => Application.Current.Invoke(() => i.Tag as DiscoveredDevice)!).ToArray());
    }

    #region Dispose
    protected override void Dispose(bool disposing) {
        // disposedValue makes repeated Dispose calls do nothing after the first.
        if (!disposedValue) {
            if (disposing) {
                eventAggregator.GetEvent<SettingChangedEvent>().Unsubscribe(SettingChanged);
                eventAggregator.GetEvent<LeftTreeEnableSwitchEvent>().Unsubscribe(LeftTreeEnableSwitch);
                eventAggregator.GetEvent<ManualRefreshEvent>().Unsubscribe(ManualRefresh);

                // Disposal walks every cached plugin's tabs, not just the visible ones. Each view
                // is disposed, its resources are cleared, and its view model is disposed if it
                // supports it.
                foreach (var pagediclist in tabsDict.Values) {
                    foreach (var pageitem in pagediclist) {
                        var pagecontent = (ContentControl)pageitem;
                        (pagecontent as IDisposable)?.Dispose();
                        ((UserControl)pagecontent.Content).Resources.Clear();
                        (((UserControl)pagecontent.Content).DataContext as IDisposable)?.Dispose();
                    }
                }
                // Tabs is a copy, so clearing it does not affect the lists already disposed above.
                tabs!.Clear();
                tabs = null;
                tabsDict.Clear();
                tabs = null;
                // Also clears the device manager's state when the view model is disposed.
                deviceManager.Clear();
            }

            disposedValue = true;
        }
    }
    #endregion


    private List<MetroTabItem> LoadPlugin(string name) {
        // Returns the cached list when present; otherwise the named plugin must exist, because
        // FindPlugin's result is dereferenced with !.
        if (tabsDict.TryGetValue(name, out var cachedTabs)) {
            return cachedTabs;
        }
        var current = (App)Application.Current;

        var tlist = BuildTabList(current, pluginIndex.FindPlugin(name)!.Value).ToList();
        tabsDict.Add(name, tlist);
        return tlist;
    }

    private List<MetroTabItem> LoadDefaultPlugin(string name) {
        if (tabsDict.TryGetValue(name, out var cachedTabs)) {
            return cachedTabs;
        }
        var current = (App)Application.Current;
        // May return a different plugin than the one named. The current plugin is set from the
        // found plugin's metadata name, while the cache key is the requested name.
        var plugin = pluginIndex.FindOrGetFirstPlugin(name);
        if (plugin != null) {
            GlobalHelper.Default.SetCurrentPlugin(plugin.Metadata.Name);
            var tlist = BuildTabList(current, plugin.Value).ToList();
            // If no plugin is available at all, an empty tab list is returned and nothing is
            // cached.
            tabsDict.Add(name, tlist);
            return tlist;
        }
        return new List<MetroTabItem>();
    }

    private List<MetroTabItem> MatchPlugin(string sn, string version, out string name, out bool isNewLoaded) {
        var plugin = pluginIndex.MatchPlugin(sn, out name);
        // A firmware version below the plugin's matched version only triggers an informational
        // message box, with the "MESSAGEBOX" switch held during it; matching still continues.
        if (VersionHelper.Compare(version, plugin.Metadata.MatchedVersion) < 0) {
            GlobalHelper.Default.SetSwitch("MESSAGEBOX");
            Application.Current.ShowMainWindowsMessageBox(Application.Current.FindResourceSafe<string>(nameof(Resources.Main_Firmware_Version_Too_Low)), "", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            GlobalHelper.Default.CloseSwitch("MESSAGEBOX");
        }

        // isNewLoaded is true only when this call built the tabs, which SelectedItemChanged uses
        // to decide whether to publish a tab change.
        if (tabsDict.TryGetValue(name, out var cachedTabs)) {
            isNewLoaded = false;
            return cachedTabs;
        }
        var current = (App)Application.Current;

        // ToList forces the lazy query once, so views and view models are resolved a single time
        // per plugin.
        var tlist = BuildTabList(current, plugin.Value).ToList();
        tabsDict.Add(name, tlist);
        isNewLoaded = true;
        return tlist;
    }

    private IEnumerable<MetroTabItem> BuildTabList(App app, IProductPlugin plugin) {
        // App-level modules and plugin modules are merged, filtered to enabled Offline-mode ones,
        // and ordered by Sort, so shared tabs interleave with product tabs.
        return app.GetModules().Concat(plugin.GetModules().Values.AsEnumerable()).Where(a => a.Item1.Enable && a.Item1.Mode.HasFlag(ModuleMode.Offline)).OrderBy(a => a.Item1.Sort)
            .Select(a => {
                // View and view model are resolved from the container per module, and the view's
                // DataContext is set before the tab is created.
                var content = GlobalHelper.Default.AutofacContainerHost.Resolve(a.Item1.ViewType);
                (content as UserControl)!.DataContext = GlobalHelper.Default.AutofacContainerHost.Resolve(a.Item1.ViewModelType);

                // Tag holds the module Id, which SelectedTabId, Loaded and TabSelectedChanged cast
                // back to int.
                var pageItem = new MetroTabItem() { Header = a.Item1.Name, Content = content, Tag = a.Item1.Id };
                MahApps.Metro.Controls.HeaderedControlHelper.SetHeaderFontSize(pageItem, 19d);
                // An optional "Icon_Res" entry in the module's metadata dictionary names an Image
                // resource found from the view, shown at 20x20 as the header icon.
                if (a.Item2.ContainsKey("Icon_Res")) {
                    var image = (Image)(content as FrameworkElement)?.TryFindResource(a.Item2["Icon_Res"])!;
                    image!.Width = image!.Height = 20;
                    pageItem.SetValue(HeaderedControlHelper.HeaderIconProperty, image);
                }
                pageItem.SetValue(HeaderedControlHelper.IsHeaderSeparatorsProperty, true);
                // The header is also bound as a dynamic resource keyed by the module name, so it
                // follows language changes instead of keeping the literal set above.
                pageItem.SetResourceReference(MetroTabItem.HeaderProperty, a.Item1.Name);
                pageItem.SetResourceReference(HeaderedControlHelper.SelectedBackgroundProperty, "MaterialDesignToolBarBackground");
                pageItem.SetResourceReference(HeaderedControlHelper.HeaderSeparatorsGroundProperty, "MaterialDesignSelection");
                pageItem.SetResourceReference(FrameworkElement.StyleProperty, "CyroTo.UI.TabItemWithBGIcon");
                return pageItem;
            });
    }
}

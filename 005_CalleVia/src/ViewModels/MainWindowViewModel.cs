/*
 * Runs the main window. It keeps two device trees: cloud devices under a fixed "g_remote" group,
 * and LAN-discovered devices under "g_local". It also shows a strip of tabs built from the plugin
 * that matches the selected device. The constructor seeds both trees, subscribes to aggregator
 * events on background threads and builds the default plugin's tabs; the Loaded command then runs
 * LoadDev to rebuild the remote tree, register device ids over MQTT and publish the current tab.
 * Selecting a node resolves a plugin by serial number: a different plugin swaps the tab set, the
 * same plugin publishes a device-change event. Tab lists are cached per plugin name, and
 * MatchPlugin, Export, Import and Dispose all work from that cache.
 */
using MahApps.Metro.Controls;

using Prism.Events;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using CyroTo;
using CyroTo.Abstractions;
using CyroTo.Events;
using CyroTo.Models;
using CyroTo.Models.APIResult;
using CyroTo.UI;
using CyroTo.UI.Events;
using CyroTo.UI.Wpf;
using CyroTo.UI.Wpf.Abstractions;
using CyroTo.UI.Wpf.Controls;
using CyroTo.UI.Wpf.Controls.Dialogs;
using CyroTo.UI.Wpf.Domain;
using CyroTo.UI.Wpf.Mvvm.Models;
using CyroTo.UI.Wpf.Mvvm.ViewModels;
using CyroTo.UI.Abstractions;
using CyroTo.Utils;
using CalleVia.Events;
using CalleVia.Internals;
using CalleVia.Utils;
using CalleVia.Controls.Dialogs;
using CyroTo.Configurations;
using CyroTo.MEF.Abstractions;
using CyroTo.MEF.Abstractions.Modules;

namespace CalleVia.ViewModels
{
    /// <summary>
    /// Serves as the main-window view model and as an IExportable. Export and Import are forwarded
    /// to whichever tab view model of the selected device's plugin is itself exportable.
    /// </summary>
    public class MainWindowViewModel : BaseMainWindowViewModel, IExportable
    {
        private readonly IEventAggregator eventAggregator;
        private readonly IDeviceManager deviceManager;
        private readonly IMqttManager mqttManager;
        private readonly IUserManager userManager;
        private readonly ISimpleLogger logger;
        private readonly UpdateManager updateManager;
        private readonly IPluginIndex pluginIndex;
        private readonly ConfigHelper configHelper;
        /// <summary>
        /// Backing fields for the two tree roots. The local root is also changed from thread-pool
        /// callbacks, which take LocalDevicesRootLocker first.
        /// </summary>
        private DeviceBaseTreeNode remoteDevices;
        private DeviceBaseTreeNode localDevices;
        private ObservableCollection<MetroTabItem> tabs;
        /// <summary>
        /// Index into tabs. The Tag of the tab at this index is the module id that is published in
        /// SelectedTabChangeEvent.
        /// </summary>
        private int currentPanelIndex;
        private Color footerStatusColor = Colors.Transparent;
        /// <summary>
        /// Guards against starting a second discovery while one runs. isSearchingAndRefresh
        /// separately guards re-entry into SearchAndRefresh.
        /// </summary>
        private bool isSearching;
        private bool isSearchingAndRefresh;
        private string footerStatus;
        private DeviceBaseTreeNode selectedNode;
        private string newVersionBadged;
        private string newVersionBadgedToolTip;
        /// <summary>
        /// Tab lists keyed by plugin name, so each plugin's views and view models are resolved once
        /// and reused whenever the selection returns to that plugin.
        /// </summary>
        private Dictionary<string, List<MetroTabItem>> tabsDict;
        private bool leftTreeEnable = true;
        /// <summary>
        /// Read from the "mqtt" config in Loaded. When true, changing the selection moves the
        /// heart-topic subscriptions from the old device to the new one.
        /// </summary>
        private bool dynamicSubscribe;
        /// <summary>
        /// Cleared while SelectedItemChanged replaces Tabs and CurrentPanelIndex, so the tab
        /// command's can-execute predicate reports false for the length of the swap.
        /// </summary>
        private bool tabSelectedChangedCommandCanExecute = true;

        /// <summary>
        /// Serializes AddSearchedDevice, whose calls run on the thread pool. Each call looks up a
        /// node and then adds it; without the lock, two results for the same serial could both miss
        /// and add duplicate nodes.
        /// </summary>
        private object LocalDevicesRootLocker = new object();

        public MainWindowViewModel(IEventAggregator eventAggregator,
            IDeviceManager deviceManager,
            IMqttManager mqttManager,
            IUserManager userManager,
            ISimpleLogger logger,
            UpdateManager updateManager,
            IPluginIndex pluginIndex,
            ConfigHelper configHelper)
        {
            // Every dependency is required; a null one fails construction at once instead of later
            // inside an event handler.
            this.eventAggregator = eventAggregator ?? throw new ArgumentNullException(nameof(eventAggregator));
            this.deviceManager = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
            this.mqttManager = mqttManager ?? throw new ArgumentNullException(nameof(mqttManager));
            this.userManager = userManager ?? throw new ArgumentNullException(nameof(userManager));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.updateManager = updateManager ?? throw new ArgumentNullException(nameof(updateManager));
            this.pluginIndex = pluginIndex ?? throw new ArgumentNullException(nameof(pluginIndex));
            this.configHelper = configHelper ?? throw new ArgumentNullException(nameof(configHelper));
            // Application.Current supplies the localized group captions, so the view model must be
            // built where the WPF application already exists.
            Application app = Application.Current;

            // Each root is a hidden "r" node with one expanded group. LoadDev, SearchAndRefresh,
            // SettingChanged and AddSearchedDevice find these groups by the ids "g_remote" and
            // "g_local", so the ids must not change.
            RemoteDevicesRoot = new DeviceBaseTreeNode(this)
            {
                NodeId = "r",
                Caption = "Root",
                Children = new ObservableCollection<BaseTreeNode>(
                    new List<DeviceBaseTreeNode>
                    {
                        new DeviceBaseTreeNode(this)
                        {
                            NodeId = "g_remote",
                            Caption = app.FindResourceSafe("Main_DevsTree_RemoteGroupName"),
                            Children = new ObservableCollection<BaseTreeNode>(),
                            IsExpanded = true
                        }
                    }
                )
            };
            LocalDevicesRoot = new DeviceBaseTreeNode(this)
            {
                NodeId = "r",
                Caption = "Root",
                Children = new ObservableCollection<BaseTreeNode>(
                    new List<DeviceBaseTreeNode>
                    {
                        new DeviceBaseTreeNode(this)
                        {
                            NodeId = "g_local",
                            Caption = app.FindResourceSafe("Main_DevsTree_LocalGroupName"),
                            Children = new ObservableCollection<BaseTreeNode>(),
                            IsExpanded = true
                        }
                    }
                )
            };
            // Must exist before LoadDefaultPlugin runs below, because that method both reads and
            // fills the cache.
            tabsDict = new Dictionary<string, List<MetroTabItem>>();

            // The handlers run on background threads, so every one that touches bound properties
            // marshals through Application.Current.Invoke. Dispose unsubscribes these same six
            // handlers.
            eventAggregator.GetEvent<UpdateCheckedEvent>().Subscribe(ShowUpdate, ThreadOption.BackgroundThread);
            eventAggregator.GetEvent<MqttConnectStatusChangedEvent>().Subscribe(ShowMqttStatus, ThreadOption.BackgroundThread);
            eventAggregator.GetEvent<SettingChangedEvent>().Subscribe(SettingChanged, ThreadOption.BackgroundThread);
            eventAggregator.GetEvent<DeviceStatusChangedEvent>().Subscribe(DeviceStatusChanged, ThreadOption.BackgroundThread);
            eventAggregator.GetEvent<LeftTreeEnableSwitchEvent>().Subscribe(LeftTreeEnableSwitch, ThreadOption.BackgroundThread);
            eventAggregator.GetEvent<ManualRefreshEvent>().Subscribe(ManualRefresh, ThreadOption.BackgroundThread);

            // Builds the default plugin's tabs and records that plugin as current in GlobalHelper.
            // When no plugin is found, the list is empty.
            var tlist = LoadDefaultPlugin(DEFAULT_PLUGIN_NAME);
            tabs = new ObservableCollection<MetroTabItem>(tlist);
            CurrentPanelIndex = 0;
        }

        /// <summary>
        /// Null while no user is signed in.
        /// </summary>
        public string CurrentUserName => userManager.CurrentUser?.Account;

        public ObservableCollection<MetroTabItem> Tabs
        {
            get => tabs;
            set => SetProperty(ref tabs, value);
        }
        public int CurrentPanelIndex
        {
            get => currentPanelIndex;
            set => SetProperty(ref currentPanelIndex, value);
        }
        public DeviceBaseTreeNode RemoteDevicesRoot
        {
            get => remoteDevices;
            set => SetProperty(ref remoteDevices, value);
        }
        public DeviceBaseTreeNode LocalDevicesRoot
        {
            get => localDevices;
            set => SetProperty(ref localDevices, value);
        }
        public bool IsSearching
        {
            get => isSearching;
            set => SetProperty(ref isSearching, value);
        }

        public string FooterStatus
        {
            get => footerStatus;
            set => SetProperty(ref footerStatus, value);
        }
        public Color FooterStatusColor
        {
            get => footerStatusColor;
            set => SetProperty(ref footerStatusColor, value);
        }

        /// <summary>
        /// Each read of these properties wraps the handler in a new command instance.
        /// </summary>
        public ICommand LoadedCommand => new AnotherCommandImplementation(Loaded);
        public ICommand SearchCommand => new AnotherCommandImplementation(Search);
        public ICommand SearchAndRefreshCommand => new AnotherCommandImplementation(SearchAndRefresh);
        public ICommand SelectedItemChangedCommand => new AnotherCommandImplementation(SelectedItemChanged);
        /// <summary>
        /// The predicate reads the flag on every query, so it follows SelectedItemChanged's swap
        /// without any extra notification.
        /// </summary>
        public ICommand TabSelectedChangedCommand => new AnotherCommandImplementation(TabSelectedChanged, 
            s => tabSelectedChangedCommandCanExecute);
        public override BaseTreeNode SelectedNode => selectedNode;
        /// <summary>
        /// The Tag is the module id that BuildTabList stored. It is read through the UI thread
        /// because callers may run on background threads.
        /// </summary>
        public override int SelectedTabId => Application.Current.Invoke(() => (int)tabs[currentPanelIndex].Tag);
        public string NewVersionBadged { get => newVersionBadged; set => SetProperty(ref newVersionBadged, value); }
        public string NewVersionBadgedToolTip { get => newVersionBadgedToolTip; set => SetProperty(ref newVersionBadgedToolTip, value); }
        public bool LeftTreeEnable { get => leftTreeEnable; set => SetProperty(ref leftTreeEnable, value); }
        /// <summary>
        /// Each read returns a new empty collection.
        /// </summary>
        public ObservableCollection<FrameworkElement> MenuCommands => new ObservableCollection<FrameworkElement>()
        {

        };

        /// <summary>
        /// Looks in both trees, so a node id counts as present whether it is a cloud or a local
        /// node.
        /// </summary>
        public override bool HasNode(string nodeId)
        {
            return remoteDevices.FindByNodeId(nodeId) != null || localDevices.FindByNodeId(nodeId) != null;
        }

        /// <summary>
        /// Reconciles the remote tree with the cloud device list, then registers every
        /// plugin-matched device id for MQTT. The new-API path marks nodes with a timestamp and
        /// sweeps stale ones. The older path compares the tree with the grouped result directly.
        /// Both edit existing nodes in place, so selection and expansion survive a refresh.
        /// </summary>
        internal async Task LoadDev()
        {
            // Makes the load single-entry: the method returns at once when SetSwitch reports
            // false. The finally block closes the switch, and SearchAndRefresh checks the same
            // "load_Dev" name before starting.
            if (!GlobalHelper.Default.SetSwitch("load_Dev"))
            {
                return;
            }
            
            ProgressDialog pd = null;
            try
            {
                // Assigned inside try so the finally block closes the dialog on every path. If
                // showing it fails, CloseDialog receives null.
                pd = Application.Current.ShowProgressDialog(null);
                SetFooterStatus("Loading devices ...", 1);
                string[] ids;
                // A missing config or flag yields null, which falls back to true, so the new API
                // is the default.
                bool useNewApi = (await configHelper.GetJsonFileConfigAsync<UrlsConfig>("urls"))?.UseNewDevsApi ?? true;
                logger.Information($"use_new_api flag {useNewApi}", "DefaultInformation");
                if (useNewApi)
                {
                    GetAllDeviceList devs = await deviceManager.LoadDevNew();

                    // Outer groups are keyed by GroupId and inner groups by SnGroup. The first Dev
                    // of an inner group stands for the whole serial group and carries its virtual
                    // devices.
                    var devs_group = GetDevs_group_new(devs);
                    // Ids come from AllDevs with the same serial and plugin filters, so the
                    // registered set can include devices that never appear in the tree.
                    ids = GetAllDevs_new(devs).Select(i => i.Devid).ToArray();

                    // Materialized once because the source query is lazy and builds new Dev
                    // objects every time it is enumerated. The dictionary lets the project walk
                    // look up devices by project id repeatedly against the same objects.
                    var devs_group_lp = devs_group.ToDictionary(i => i.Key, i => i.ToList());

                    // All tree edits run on the UI thread because the Children collections are
                    // bound to the view.
                    Application.Current.Invoke(() =>
                    {
                        if (!RemoteDevicesRoot.FindChildrenByNodeId("g_remote", out var rGroup))
                        {
                            logger.Error("cannot load remote group", new Exception("failed to find remote group!"), "DefaultError");
                            return;
                        }
                        // Devices whose group id equals the top project's id go directly under
                        // g_remote rather than under a project node.
                        long id = devs.ProjectsTree.Id;
                        // Mark-and-sweep stamp. Every node created or updated in this pass
                        // receives this value, and anything left with an older CreateTime is
                        // removed afterwards. For example, a project stamped T0 by the last load
                        // that is absent now keeps T0 < T1 and is swept.
                        long time = DateTimeOffset.Now.Ticks;
                        if (devs_group_lp.TryGetValue(id, out var gr))
                        {
                            foreach (var dev in gr)
                            {
                                // An existing device node keeps its identity and only has its
                                // caption, Tag, status and stamp refreshed. A missing one is
                                // created with the current stamp.
                                if (rGroup.FindChildrenByNodeId(MainTreeNodeIdBuilder.BuildCloudDeviceNodeId(dev.First().Devid), out var devNode))
                                {
                                    devNode.Caption = dev.First().DisplayName;
                                    devNode.Tag = dev.First();

                                    devNode.SetStatus(dev.First().OnlineStatus);
                                    devNode.CreateTime = time;
                                }
                                else
                                {
                                    rGroup.Children.Add(DeviceBaseTreeNode.CreateDeviceNode(this, dev, time));
                                }
                            }
                        }
                        // Visits each project. A project deeper than level 2 is attached only if
                        // its "g_{ParentId}" node can already be found, so parents have to be
                        // visited before their children or the child is dropped for this pass.
                        GetAllProjectsTreeExtension.Every(devs.ProjectsTree, p =>
                        {
                            // An existing project node is refreshed and re-stamped, and its device
                            // list is reconciled the same way as the top-level devices.
                            if (rGroup.TryFindByNodeId($"g_{p.Id}", out var gNode))
                            {
                                gNode.Caption = p.ProjectName;
                                gNode.CreateTime = time;

                                if (devs_group_lp.TryGetValue(p.Id, out var g))
                                {
                                    foreach (var dev in g)
                                    {
                                        if (gNode.FindChildrenByNodeId(MainTreeNodeIdBuilder.BuildCloudDeviceNodeId(dev.First().Devid), out var devNode))
                                        {
                                            devNode.Caption = dev.First().DisplayName;
                                            devNode.Tag = dev.First();
                                            devNode.SetStatus(dev.First().OnlineStatus);
                                            devNode.CreateTime = time;
                                        }
                                        else
                                        {
                                            gNode.Children.Add(DeviceBaseTreeNode.CreateDeviceNode(this, dev, time));
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // A new project node takes its devices from the dictionary, or an
                                // empty list when the project has none of its own.
                                var tnode = new DeviceBaseTreeNode(this)
                                {
                                    NodeId = $"g_{p.Id}",
                                    Caption = p.ProjectName,
                                    NodeType = DevTreeNodeType.Group,
                                    CreateTime = time,
                                    Children = new ObservableCollection<BaseTreeNode>((devs_group_lp.TryGetValue(p.Id, out var g) ? g.Select(d => DeviceBaseTreeNode.CreateDeviceNode(this, d, time)).ToList() : new List<DevTreeNode>()))
                                };
                                // Projects at level 2 or above hang directly on g_remote. Deeper
                                // ones are nested under their parent project node.
                                if (p.Level <= 2)
                                {
                                    rGroup.Children.Add(tnode);
                                }
                                else
                                {
                                    if (rGroup.TryFindByNodeId($"g_{p.ParentId}", out var pNode))
                                    {
                                        pNode.Children.Add(tnode);
                                    }
                                }
                            }
                        });

                        //Remove unnecessary variable group
                        List<BaseTreeNode> deleteGroup = new List<BaseTreeNode>();
                        // Stale nodes are collected first and removed afterwards, since removing
                        // them during the walk would change collections that Every is still
                        // enumerating.
                        rGroup.Every(gNode =>
                        {
                            // Device nodes are stamped too, so a device that vanished from the
                            // cloud list is swept here as well as a vanished project.
                            if (gNode.CreateTime < time)
                            {
                                deleteGroup.Add(gNode);
                            }
                        });
                        foreach (var toDelete in deleteGroup)
                        {
                            rGroup.RemoveById(toDelete.NodeId);
                            toDelete?.Dispose();
                        }

                        //Remove unnecessary device group
                        List<BaseTreeNode> deleteGroup2 = new List<BaseTreeNode>();
                        // A second sweep drops non-leaf project nodes whose walk finds only "g_"
                        // ids, that is, branches holding project nodes but no devices. A project
                        // node with no children is a leaf and is skipped here.
                        rGroup.Every(gNode =>
                        {
                            if (gNode.IsLeaf) return;
                            bool empty = true;
                            gNode.Every(n =>
                            {
                                if (!n.NodeId.StartsWith("g_")) empty = false;
                            });
                            if (empty) deleteGroup2.Add(gNode);
                        });
                        foreach (var toDelete in deleteGroup2)
                        {
                            rGroup.RemoveById(toDelete.NodeId);
                            toDelete?.Dispose();
                        }
                    });
                }
                else
                {
                    // The older API returns groups instead of a project tree, so the tree is one
                    // level of "g_{GroupId}" nodes under g_remote.
                    GetDevsResult devs = await deviceManager.LoadDev();

                    // The grouping query also assigns each Dev the virtual devices that share its
                    // SnGroup.
                    var devs_group = GetDevs_group(devs);
                    // Distinct ensures that a device id listed twice is registered only once.
                    ids = GetAllDevs(devs).Select(i => i.Devid).Distinct().ToArray();

                    Application.Current.Invoke(() =>
                    {
                        if (!RemoteDevicesRoot.FindChildrenByNodeId("g_remote", out var rGroup))
                        {
                            logger.Error("cannot load remote group", new Exception("failed to find remote group!"), "DefaultError");
                            return;
                        }
                        // This path passes 0 as the creation time and never sweeps by stamp;
                        // removal happens by membership further down.
                        foreach (var devg in devs_group)
                        {
                            if (rGroup.FindChildrenByNodeId($"g_{devg.Key}", out var dGroup))
                            {
                                // The group caption comes from the first device of the first
                                // serial group, since every device in the group shares the group
                                // name.
                                dGroup.Caption = devg.First().First().GroupName;
                                foreach (var dev in devg)
                                {
                                    if (dGroup.FindChildrenByNodeId(MainTreeNodeIdBuilder.BuildCloudDeviceNodeId(dev.First().Devid), out var devNode))
                                    {
                                        devNode.Caption = dev.First().DisplayName;
                                        devNode.Tag = dev.First();
                                        devNode.SetStatus(dev.First().OnlineStatus);
                                    }
                                    else
                                    {
                                        // A new device node is added next to the existing ones,
                                        // leaving current nodes and their selection untouched.
                                        dGroup.Children.Add(DeviceBaseTreeNode.CreateDeviceNode(this, dev, 0));
                                    }
                                }
                            }
                            else
                            {
                                DeviceBaseTreeNode gNode = new DeviceBaseTreeNode(this)
                                {
                                    NodeId = $"g_{devg.First().First().GroupId}",
                                    Caption = devg.First().First().GroupName,
                                    NodeType = DevTreeNodeType.Group,
                                    Children = new ObservableCollection<BaseTreeNode>(devg.Select(d => DeviceBaseTreeNode.CreateDeviceNode(this, d, 0)).ToList())
                                };
                                rGroup.Children.Add(gNode);
                            }
                        }
                        //Remove unnecessary group
                        List<BaseTreeNode> deleteGroup = new List<BaseTreeNode>();
                        // Removes group nodes whose id matches no current group key. Inside the
                        // groups that remain, it removes device nodes that match no serial group's
                        // first device. Removals are collected and applied after each loop so that
                        // Children is never changed while it is being enumerated.
                        foreach (DeviceBaseTreeNode gNode in rGroup.Children)
                        {
                            if (Enumerable.Count(devs_group, i => $"g_{i.Key}".Equals(gNode.NodeId)) == 0)
                            {
                                deleteGroup.Add(gNode);
                            }
                            else
                            {
                                // Single cannot find duplicates here because GroupBy produces one
                                // group per key.
                                var dGroup = devs_group.Single(i => $"g_{i.Key}".Equals(gNode.NodeId));
                                List<BaseTreeNode> deleteNode = new List<BaseTreeNode>();
                                foreach (DeviceBaseTreeNode devNode in gNode.Children)
                                {
                                    if (Enumerable.Count(dGroup, i => MainTreeNodeIdBuilder.BuildCloudDeviceNodeId(i.First().Devid).Equals(devNode.NodeId)) == 0)
                                    {
                                        deleteNode.Add(devNode);
                                    }
                                }
                                foreach (var dev in deleteNode)
                                {
                                    gNode.Children.Remove(dev);
                                    dev?.Dispose();
                                }
                            }
                        }
                        foreach (var dele in deleteGroup)
                        {
                            rGroup.Children.Remove(dele);
                            dele?.Dispose();
                        }
                    });
                }

                // Registration runs only after the tree is rebuilt. A failure in either API path
                // skips it and goes to the catch block.
                SetFooterStatus("Subscribing MQTT ...", 1);
                await deviceManager.RegisterDevices(ids);
                SetFooterStatus("MQTT Connected", 0);
            }
            catch (Exception ex)
            {
                logger.Error("LoadDev failed!", ex, "DefaultError");
                SetFooterStatus("Some error hanppend.Log file for detial", 2);
                Application.Current.ShowMainWindowsMessageBox(ExceptionsHelper.GetFriendlyError(ex), "", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            finally
            {
                // Runs on success or failure, so neither the progress dialog nor the load switch
                // stays open.
                Application.Current.CloseDialog(pd);
                GlobalHelper.Default.CloseSwitch("load_Dev");
            }
        }

        /// <summary>
        /// Keeps only devices with a serial that some plugin matches. The query is lazy, so each
        /// enumeration in LoadDev reruns the filters and reassigns VirtuaDevices on the same Dev
        /// objects.
        /// </summary>
        private IEnumerable<IGrouping<long, IGrouping<string, Dev>>> GetDevs_group(GetDevsResult devs)
        {
            return devs.Dev.Where(i => !string.IsNullOrEmpty(i.Sn)).Where(i => pluginIndex.MatchPlugin(i.Sn, out _) != null).Select(i =>
                                {
                                    i.VirtuaDevices = devs.VirtuaDevices.Where(j => j.SnGroup == i.SnGroup).ToArray();
                                    return i;
                                }).GroupBy(i => i.SnGroup).GroupBy(i => i.First().GroupId);
        }
        /// <summary>
        /// A flat list of every plugin-matched device with a serial, used only for MQTT
        /// registration.
        /// </summary>
        private IEnumerable<Dev> GetAllDevs(GetDevsResult devs)
        {
            return devs.AllDevs.Where(i => !string.IsNullOrEmpty(i.Sn)).Where(i => pluginIndex.MatchPlugin(i.Sn, out _) != null);
        }

        /// <summary>
        /// Converts new-API entries into Dev objects so the shared tree and selection code can
        /// handle both APIs. A virtual device is attached when its Sn equals the entry's SnGroup,
        /// and it inherits the parent's group, online status and software version.
        /// </summary>
        private IEnumerable<IGrouping<long, IGrouping<string, Dev>>> GetDevs_group_new(GetAllDeviceList devs)
        {
            return devs.List.Where(i => !string.IsNullOrEmpty(i.Sn)).Where(i => pluginIndex.MatchPlugin(i.Sn, out _) != null).Select(i =>
            {
                return new Dev()
                {
                    VirtuaDevices = devs.VirtuaDevices.Where(j => j.Sn == i.SnGroup).Select(j =>
                    {
                        return new Dev()
                        {
                            Devid = j.Devid,
                            GroupId = i.GroupId,
                            Sn = j.Sn,
                            GroupName = i.GroupName,
                            MacRaw = j.Mac,
                            Name = j.Name,
                            OnlineStatus = i.OnlineStatus,
                            DeviceStatus = new DeviceStatus()
                            {
                                Version = i.Softver,
                            }
                        };
                    }).ToArray(),
                    Devid = i.Devid,
                    GroupId = i.GroupId,
                    Sn = i.Sn,
                    GroupName = i.GroupName,
                    MacRaw = i.MacRaw,
                    Name = i.Name,
                    OnlineStatus = i.OnlineStatus,
                    DeviceStatus = new DeviceStatus()
                    {
                        Version = i.Softver,
                    }
                };
            
            }).GroupBy(i => i.SnGroup).GroupBy(i => i.First().GroupId);
        }
        /// <summary>
        /// Applies the same serial and plugin filters to the new API's full device list.
        /// </summary>
        private IEnumerable<GetAllDeviceList.ListClass> GetAllDevs_new(GetAllDeviceList devs)
        {
            return devs.AllDevs.Where(i => !string.IsNullOrEmpty(i.Sn)).Where(i => pluginIndex.MatchPlugin(i.Sn, out _) != null);
        }

        #region Events
        /// <summary>
        /// Runs the start-up work on the thread pool so the one-second delay and the blocking
        /// config and load calls do not freeze the window. The current tab is published only after
        /// the first load completes.
        /// </summary>
        private void Loaded(object obj)
        {
            Task.Run(() =>
            {
                logger.Verbose("mainwindow vm loaded command.", "DefaultVerbose");
                Thread.Sleep(1000);
                dynamicSubscribe = configHelper.GetJsonFileConfigAsync<MqttConfig>("mqtt").GetAwaiter().GetResult()?.DynamicSubscribe ?? false;
                LoadDev().ConfigureAwait(false).GetAwaiter().GetResult();
                // The tab is read on the UI thread because this code runs on a worker.
                var tab = Application.Current.Invoke(() => (int)tabs[currentPanelIndex].Tag);
                eventAggregator.GetEvent<SelectedTabChangeEvent>().Publish(new SelectedTabChangeEventArgs(tab, GlobalHelper.Default.GetCurrentPlugin()));
                // After each MQTT connection, the tree is reloaded three seconds later. LoadDev's
                // switch drops the reload if another load is still running.
                mqttManager.OnConnected += (s, e) =>
                {
                    Task.Delay(3000).ContinueWith(t => LoadDev());
                };
            });
        }
        /// <summary>
        /// Local discovery with a ten-second limit. Each device found goes to AddSearchedDevice,
        /// and the busy flag is cleared once StartSearch returns.
        /// </summary>
        private async void Search(object obj)
        {
            if (isSearching) return;
            IsSearching = true;
            var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var token = cts.Token;
            token.Register(() =>
            {
                return;
            });
            await deviceManager.StartSearch(cts.Token,AddSearchedDevice);
            IsSearching = false;
        }
        /// <summary>
        /// Shows the keyword dialog. Its result is an object array: [0] says whether to search, and
        /// [1] is the keyword. It then runs a keyword search and a cloud reload in parallel and
        /// awaits both. The finally block resets both busy flags even if either task throws.
        /// </summary>
        private async void SearchAndRefresh(object obj)
        {
            // Skipped while a cloud load is already running, since the refresh part would be
            // dropped by LoadDev's switch.
            if (GlobalHelper.Default.CheckSwitch("load_Dev")) return;
            if (isSearchingAndRefresh) return;
            isSearchingAndRefresh = true;

            List<Task> ts = new List<Task>();
            var tr = await MaterialDesignThemes.Wpf.DialogHost.Show(GlobalHelper.Default.AutofacContainerHost.Resolve(typeof(BroadcastKeywordDialog)) as BroadcastKeywordDialog,
                "RootDialog2");
            var info = tr as object[];
            var needSearch = (bool)info[0];
            if(needSearch)
            {
                // A plain Search already in progress cancels this request; its own flag is reset
                // so a later request is not blocked.
                if (isSearching)
                {
                    isSearchingAndRefresh = false;
                    return;
                }
                IsSearching = true;
                var fnd = localDevices.FindByNodeId("g_local");
                if (fnd != null)
                {
                    // Nodes are deselected before removal so the tree does not keep a selection
                    // pointing at discarded nodes.
                    foreach (var node in fnd.Children) node.IsSelected = false;
                    // Must run before Clear because it reads each node's Tag to tell the device
                    // manager which discovered devices to drop.
                    ClearDiscoveredDevice(fnd.Children);
                    fnd.Children.Clear();
                }

                var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                var token = cts.Token;
                token.Register(() =>
                {
                    return;
                });
                ts.Add(deviceManager.StartSearch(cts.Token, AddSearchedDevice, info[1] as string));
            }
            // The cloud reload runs on every refresh, whether or not a search was requested.
            ts.Add(Task.Run(LoadDev));
            try
            {
                await Task.WhenAll(ts);
            }
            finally
            {
                IsSearching = false;
                isSearchingAndRefresh = false;
            }
        }

        /// <summary>
        /// Handles the tree's selection change. It builds event data from the node's Tag: a Dev for
        /// cloud nodes, a DiscoveredDevice for local ones. It then resolves the plugin for the
        /// serial. If the plugin differs from the current one, the tab set is swapped. Otherwise
        /// the MQTT subscriptions are adjusted and the selected device is published.
        /// </summary>
        private void SelectedItemChanged(object e)
        {
            logger.Verbose("SelectedItemChangedCommand called.", "DefaultVerbose");
            var newValue = (e as RoutedPropertyChangedEventArgs<object>).NewValue;
            var oldvalue = (e as RoutedPropertyChangedEventArgs<object>).OldValue;
            if (newValue == null)
            {
                logger.Warning("SelectedItemChangedCommand args do not have newvalue.", "DefaultInformation");
                return;
            }
            DeviceBaseTreeNode selectedTree = newValue as DeviceBaseTreeNode;
            if (selectedTree == null)
            {
                logger.Warning("SelectedItemChangedCommand args is not DeviceBaseTreeNode.", "DefaultInformation");
                return;
            }
            // Stored before the plugin work, so SelectedNode reflects the new node even if a later
            // step fails.
            this.selectedNode = selectedTree;
            try
            {
                var eb = new SelectedDeviceChangeEventArgsBuilder();
                if (newValue is DevTreeNode)
                {
                    DeviceBaseTreeNode model = (DeviceBaseTreeNode)newValue;
                    var d = (Dev)model.Tag;
                    // A SubDevTreeNode is reported as a virtual device. Any other cloud node is
                    // physical and also lists its virtual devices.
                    if (newValue is SubDevTreeNode)
                    {
                        eb.WithRemote(model.NodeType, model.NodeId, d.Devid, d.Sn, d.Mac, d.DeviceStatus.Version, d.OnlineStatus, SubDevTreeNodeType.Virtual);
                    }
                    else 
                    {
                        eb.WithRemote(model.NodeType, model.NodeId, d.Devid, d.Sn, d.Mac, d.DeviceStatus.Version, d.OnlineStatus, SubDevTreeNodeType.Physical);
                        eb.WithSubDev(d.VirtuaDevices);
                    }
                }
                else if (newValue is LocalDevTreeNode)
                {
                    DeviceBaseTreeNode model = (DeviceBaseTreeNode)newValue;
                    DiscoveredDevice d = (DiscoveredDevice)model.Tag;
                    eb.WithLocal(model.NodeType, model.NodeId, d.Sn, d.MAC, d.IP, d.Ver);
                }
                // IsNull holds when the node was neither a cloud nor a local device node, for
                // example a group, and then nothing is published.
                if (!eb.IsNull())
                {
                    // Also builds and caches the plugin's tabs on first use, and may show the
                    // firmware warning.
                    var tlist = MatchPlugin(eb.Sn, eb.ver, out var plname, out bool isNewLoaded);
                    if (!GlobalHelper.Default.GetCurrentPlugin().Equals(plname))
                    {
                        // The old index is kept when it fits the new list. For example, index 3
                        // with a new list of 3 tabs gives 3 + 1 > 3, so the index resets to 0,
                        // while index 2 would stay.
                        var oldIndex = currentPanelIndex;
                        GlobalHelper.Default.SetCurrentPlugin(plname);
                        tabSelectedChangedCommandCanExecute = false;
                        Tabs = new ObservableCollection<MetroTabItem>(tlist);
                        if (oldIndex + 1 > tlist.Count)
                        {
                            CurrentPanelIndex = 0;
                        }
                        else
                        {
                            CurrentPanelIndex = oldIndex;
                        }
                        tabSelectedChangedCommandCanExecute = true;
                        // The tab change is published here only when cached tabs were reused. No
                        // SelectedDeviceChangeEvent is published in this branch.
                        if (!isNewLoaded)
                        {
                            var tab = Application.Current.Invoke(() => (int)tabs[currentPanelIndex].Tag);
                            eventAggregator.GetEvent<SelectedTabChangeEvent>().Publish(new SelectedTabChangeEventArgs(tab, plname));
                        }
                    }
                    else
                    {
                        if (dynamicSubscribe)
                        {
                            // Unsubscribes the previous physical device and its virtual devices,
                            // with duplicate ids removed. Subscribes only when the new device is
                            // online. The calls are waited on synchronously inside this handler.
                            if (oldvalue != null && oldvalue is DevTreeNode && !(oldvalue is SubDevTreeNode))
                            {
                                var od = (Dev)((DeviceBaseTreeNode)oldvalue).Tag;
                                foreach (var v in new string[] { od.Devid }.Concat(od.VirtuaDevices.Select(i => i.Devid)).Distinct())
                                {
                                    mqttManager.UnSubscribeTopic(v, MqttFunc.Heart, MqttDirection.Up, mqttManager.AppTag).GetAwaiter().GetResult();
                                }
                            }
                            if (eb.IsOnline)
                            {
                                foreach (var v in eb.Devids)
                                {
                                    mqttManager.SubscribeTopic(v, MqttFunc.Heart, MqttDirection.Up, mqttManager.AppTag).GetAwaiter().GetResult();
                                }
                            }
                        }
                        eventAggregator.GetEvent<SelectedDeviceChangeEvent>().Publish(eb.WithPluginName(plname).Build());
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("SelectedItemChangedCommand failed!", ex, "DefaultError");
            }
        }
        /// <summary>
        /// SelectionChanged is a routed event that bubbles up from selectors inside the tab
        /// content, so only events raised by the TabControl itself are published.
        /// </summary>
        private void TabSelectedChanged(object e)
        {
            var ts = (e as RoutedEventArgs).OriginalSource;
            if (ts is System.Windows.Controls.TabControl)
            {
                // Guards against -1 when nothing is selected, and against an index past the end
                // while Tabs is being replaced.
                if (currentPanelIndex > -1)
                {
                    if (tabs?.Count > currentPanelIndex)
                    {
                        var evArg = new SelectedTabChangeEventArgs((int)tabs[currentPanelIndex].Tag, GlobalHelper.Default.GetCurrentPlugin());
                        eventAggregator.GetEvent<SelectedTabChangeEvent>().Publish(evArg);
                    }
                }
            }
        }
        /// <summary>
        /// Runs on a background thread, so the badge properties are set through the UI thread. Any
        /// non-empty badge text enables Update.
        /// </summary>
        private void ShowUpdate(UpdateCheckedEventArgs e)
        {
            logger.Information($"Find a newer version {e.Version}.It's a {e.Advice} version.", "DefaultInformation");
            Application.Current.Invoke(() =>
            {
                NewVersionBadged = "new";
                NewVersionBadgedToolTip = $"{e.Advice}{e.Version}";
            });
        }
        /// <summary>
        /// Starts an update only when a badge is showing and the user confirms the prompt.
        /// </summary>
        private async void Update(object sender)
        {
            if (!string.IsNullOrEmpty(newVersionBadged))
            {
                var r = Application.Current.ShowWindowsConfirm(Application.Current.FindResourceSafe<string>("Main_Update_Confirm"));
                if (r == MessageBoxResult.OK)
                {
                    await updateManager.StartUpdate();
                }
            }
        }
        /// <summary>
        /// Only reconnecting (red) and connected (green) change the footer. Other statuses leave it
        /// as it was.
        /// </summary>
        private void ShowMqttStatus(MqttConnectStatusChangedEventArgs e)
        {
            switch (e.MqttConnectedStatus)
            {
                case MqttConnectedStatus.ConnectRepeat:
                    {
                        SetFooterStatus("MQTT reconnect...", 2);
                        break;
                    }
                case MqttConnectedStatus.Connected:
                    {
                        SetFooterStatus("MQTT Connected", 0);
                        break;
                    }
            }
        }
        /// <summary>
        /// Passes the language change to each tab's content and its DataContext where they
        /// implement IChangeLang, then refreshes the two group captions and every tree node.
        /// </summary>
        private void SettingChanged(SettingChangedEventArgs e)
        {
            MethodExtensions.TryDo(() =>
            {
                foreach (var item in tabs)
                {
                    Application.Current.Invoke(() => (item.Content as IChangeLang)?.ChangeLang(e));
                    Application.Current.Invoke(() => ((item.Content as UserControl) as IChangeLang)?.ChangeLang(e));
                    Application.Current.Invoke(() => (item.Content as UserControl)?.DataContext as IChangeLang)?.ChangeLang(e);
                }
            });
            // The group lookups run on the calling thread; only the caption assignments are
            // marshalled to the UI thread.
            var localGroup = LocalDevicesRoot.FindByNodeId("g_local");
            Application.Current.Invoke(() => localGroup.Caption = Application.Current.FindResourceSafe("Main_DevsTree_LocalGroupName"));
            var remoteGroup = RemoteDevicesRoot.FindByNodeId("g_remote");
            Application.Current.Invoke(() => remoteGroup.Caption = Application.Current.FindResourceSafe("Main_DevsTree_RemoteGroupName"));
            RemoteDevicesRoot.Every(n =>
            {
                n.ChangeLan();
            });
            LocalDevicesRoot.Every(n =>
            {
                n.ChangeLan();
            });
        }
        /// <summary>
        /// Finds the cloud node built from the event's serial and ignores unknown devices. For
        /// online and offline events it also writes OnlineStatus (1 or 0) into the node's Dev, so
        /// the next selection reports the current state, and it publishes a localized notice.
        /// </summary>
        private void DeviceStatusChanged(DeviceStatusChangedEventArgs e)
        {
            logger.Verbose($"MainWindowViewModel:DeviceStatusChanged calling {e.Sn} {e.Status}", "DefaultVerbose");
            var node = remoteDevices.FindByNodeId(MainTreeNodeIdBuilder.BuildCloudDeviceNodeId(e.Sn));
            if (node != null)
            {
                node.SetStatus(e.Status);
                logger.Verbose($"MainWindowViewModel:DeviceStatusChanged after SetStatus {e.Sn} {e.Status}", "DefaultVerbose");
                switch (e.Status)
                {
                    case DeviceMqttMessageStatus.Offline:
                        {
                            if (node is DevTreeNode)
                            {
                                var d = (node as DevTreeNode).Tag as Dev;
                                if(d != null) d.OnlineStatus = 0;
                            }
                            logger.Verbose($"MainWindowViewModel:DeviceStatusChanged before notice {e.Sn} {e.Status}", "DefaultVerbose");
                            eventAggregator.GetEvent<NoticeEvent>().Publish(new NoticeEventArgs(string.Format(Application.Current.FindResourceSafe<string>("Notice_DeviceStatus"), e.DeviceName, Application.Current.FindResourceSafe("Status_Panel_NetworkType_Offline"))));
                            break;
                        }
                    case DeviceMqttMessageStatus.Online:
                        {
                            
                            if (node is DevTreeNode)
                            {
                                var d = (node as DevTreeNode).Tag as Dev;
                                if (d != null) d.OnlineStatus = 1;
                            }
                            logger.Verbose($"MainWindowViewModel:DeviceStatusChanged before notice {e.Sn} {e.Status}", "DefaultVerbose");
                            eventAggregator.GetEvent<NoticeEvent>().Publish(new NoticeEventArgs(string.Format(Application.Current.FindResourceSafe<string>("Notice_DeviceStatus"), e.DeviceName, Application.Current.FindResourceSafe("Status_Panel_NetworkType_Online"))));
                            break;
                        }
                }
            }

        }
        /// <summary>
        /// The notice is chosen from the state before the toggle: enabled becomes disabled, and the
        /// other way round. The flip itself happens on the UI thread.
        /// </summary>
        private void LeftTreeEnableSwitch(EventArgs e)
        {
            if(leftTreeEnable)
            {
                eventAggregator.GetEvent<NoticeEvent>().Publish(new NoticeEventArgs(string.Format(Application.Current.FindResourceSafe<string>("Notice_Left_Tree_Disable"), Application.Current.FindResourceSafe("Dict_Transmission_Start"))));
            }
            else
            {
                eventAggregator.GetEvent<NoticeEvent>().Publish(new NoticeEventArgs(string.Format(Application.Current.FindResourceSafe<string>("Notice_Left_Tree_Enable"), Application.Current.FindResourceSafe("Dict_Transmission_Stop"))));
            }
            Application.Current.Invoke(() => LeftTreeEnable = !leftTreeEnable);
        }
        /// <summary>
        /// Asks the current tab's content to reload when it implements ILoad.
        /// </summary>
        private void ManualRefresh()
        {
            MetroTabItem tab = tabs[currentPanelIndex];
            Application.Current.Invoke(() => tab.Content as ILoad)?.LoadPanel();
        }
        #endregion

        #region functions

        /// <summary>
        /// The callback given to StartSearch. Each discovered device either updates the local node
        /// that has the same serial-based id or adds a new one.
        /// </summary>
        private Task AddSearchedDevice(DiscoveredDevice device)
        {
            return Task.Run(()=>
            {
                // The lock covers both the lookup and the synchronous Invoke, so checking for a
                // node and adding it happen as one step per device.
                lock(LocalDevicesRootLocker)
                {
                    var localGroup = LocalDevicesRoot.FindByNodeId("g_local");

                    if (localGroup.FindChildrenByNodeId(MainTreeNodeIdBuilder.BuildLocalDeviceNodeId(device.Sn), out var ldNode))
                    {
                        // 如果节点已存在，则更新现有节点的信息
                        Application.Current.Invoke(() =>
                        {
                            ldNode.Caption = device.Name + "(" + device.Sn + ")";
                            ldNode.Tag = device;
                        });
                    }
                    else
                    {
                        // 如果节点不存在，则在局域网组下创建新节点
                        Application.Current.Invoke(() =>
                            {
                                localGroup.Children.Add(DeviceBaseTreeNode.CreateDeviceNode(this, device));
                            });
                    }
                }
            });
        }
        /// <summary>
        /// Reads each node's Tag on the UI thread and passes the discovered devices to the device
        /// manager. A Tag of another type becomes null in the array.
        /// </summary>
        private void ClearDiscoveredDevice(ObservableCollection<BaseTreeNode> children)
        {
            deviceManager.DeleteSocketDevice(children.Select(i => Application.Current.Invoke(() => (i.Tag as DiscoveredDevice))).ToArray());
        }
        /// <summary>
        /// Type 0 shows green, type 1 dark blue, and any other value dark red. Callers pass 2 for
        /// errors. Any exception is swallowed, so a footer update never interrupts LoadDev or an
        /// event handler.
        /// </summary>
        private void SetFooterStatus(string info, byte type)
        {
            try
            {
                Application.Current?.Dispatcher?.Invoke(() =>
                {
                    FooterStatus = info;
                    if (type == 0)
                    {
                        FooterStatusColor = Colors.Green;
                    }
                    else if (type == 1)
                    {
                        FooterStatusColor = Colors.DarkBlue;
                    }
                    else
                    {
                        FooterStatusColor = Colors.DarkRed;
                    }
                });
            }
            catch
            {

            }
        }
        #endregion

        /// <summary>
        /// disposedValue makes the release run once. Disposal covers every cached tab of every
        /// plugin, not only the visible ones: each tab's view resources are cleared and its view
        /// model is disposed when it is IDisposable.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    eventAggregator.GetEvent<UpdateCheckedEvent>().Unsubscribe(ShowUpdate);
                    eventAggregator.GetEvent<MqttConnectStatusChangedEvent>().Unsubscribe(ShowMqttStatus);
                    eventAggregator.GetEvent<SettingChangedEvent>().Unsubscribe(SettingChanged);
                    eventAggregator.GetEvent<DeviceStatusChangedEvent>().Unsubscribe(DeviceStatusChanged);

                    eventAggregator.GetEvent<LeftTreeEnableSwitchEvent>().Unsubscribe(LeftTreeEnableSwitch);
                    eventAggregator.GetEvent<ManualRefreshEvent>().Unsubscribe(ManualRefresh);
                    foreach (var l in tabsDict.Values)
                    {
                        foreach (var item in l)
                        {
                            var i = (ContentControl)item;
                            (i as IDisposable)?.Dispose();
                            (i.Content as UserControl).Resources.Clear();
                            ((i.Content as UserControl).DataContext as IDisposable)?.Dispose();
                        }
                    }
                    tabs.Clear();
                    tabs = null;
                    tabsDict.Clear();
                    tabs = null;
                    deviceManager.Clear();
                }
                disposedValue = true;
            }
        }
        private const string DEFAULT_PLUGIN_NAME = "Plcnet510";
        /// <summary>
        /// Returns the cached tabs for the name, or builds them from the plugin found by that name
        /// and caches them.
        /// </summary>
        private List<MetroTabItem> LoadPlugin(string name)
        {
            if (tabsDict.TryGetValue(name, out var existTabs)) return existTabs;
            App app = (Application.Current as App);
            var list = BuildTabList(app, pluginIndex.FindPlugin(name).Value)?.ToList();
            tabsDict.Add(name, list);
            return list;
        }
        /// <summary>
        /// Falls back to the first plugin when the name is not found and marks that plugin current
        /// by its metadata name. The tabs are cached under the requested name. With no plugin at
        /// all, an empty list is returned and nothing is cached.
        /// </summary>
        private List<MetroTabItem> LoadDefaultPlugin(string name)
        {
            if (tabsDict.TryGetValue(name, out var existTabs)) return existTabs;
            App app = (Application.Current as App);
            var pl = pluginIndex.FindOrGetFirstPlugin(name);
            if (pl != null)
            {
                GlobalHelper.Default.SetCurrentPlugin(pl.Metadata.Name);
                var list = BuildTabList(app, pl.Value)?.ToList();
                tabsDict.Add(name, list);
                return list;
            }
            return new List<MetroTabItem>();
        }
        /// <summary>
        /// Resolves the plugin by serial number. A firmware version ranked below the plugin's
        /// MatchedVersion shows a warning between "MESSAGEBOX" switch calls, but the tabs are still
        /// returned. isNewLoaded is true only when this call built the list.
        /// </summary>
        private List<MetroTabItem> MatchPlugin(string sn, string version, out string name, out bool isNewLoaded)
        {
            var pl = pluginIndex.MatchPlugin(sn, out name);
            if (!string.IsNullOrEmpty(version) && VersionHelper.Compare(version, pl.Metadata.MatchedVersion) < 0)
            {
                //Device firmware version too low!
                GlobalHelper.Default.SetSwitch("MESSAGEBOX");
                Application.Current.ShowMainWindowsMessageBox(Application.Current.FindResourceSafe<string>("Main_Firmware_Version_Too_Low"), "", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                GlobalHelper.Default.CloseSwitch("MESSAGEBOX");
            }
            else if (string.IsNullOrEmpty(version))
            {
                logger.Debug("MatchPlugin " + sn + " no version", "DefaultDebug");
            }
            if (tabsDict.TryGetValue(name, out var existTabs))
            {
                isNewLoaded = false;
                return existTabs;
            }
            App app = (Application.Current as App);
            var list = BuildTabList(app, pl.Value)?.ToList();
            tabsDict.Add(name, list);
            isNewLoaded = true;
            return list;
        }
        /// <summary>
        /// Combines the app-wide modules with the plugin's modules, keeps the enabled ones and
        /// orders them by Sort. Each view and view model is resolved from Autofac, and the view
        /// model becomes the view's DataContext. The query is lazy, so callers call ToList to
        /// resolve the views only once.
        /// </summary>
        private IEnumerable<MetroTabItem> BuildTabList(App app, IProductPlugin plugin)
        {
            return app.GetModules().Concat<(ModuleAttribute meta, Dictionary<string, object> dict)>(((IDictionary<int, (ModuleAttribute meta, Dictionary<string, object> dict)>)plugin.GetModules()).Values.AsEnumerable()).Where(a => a.meta.Enable).OrderBy(a => a.meta.Sort)
                    .Select(a =>
                    {
                        var view = GlobalHelper.Default.AutofacContainerHost.Resolve(a.meta.ViewType);
                        (view as UserControl).DataContext = GlobalHelper.Default.AutofacContainerHost.Resolve(a.meta.ViewModelType);
                        var metroTab = new MetroTabItem()
                        {
                            Header = a.meta.Name,
                            Content = view,
                            Tag = a.meta.Id
                        };
                        // The header is set to the module name and then bound as a resource key
                        // with the same name, so the caption follows language resource changes.
                        MahApps.Metro.Controls.HeaderedControlHelper.SetHeaderFontSize(metroTab, 19);
                        if (a.dict.ContainsKey("Icon_Res"))
                        {
                            // The icon is looked up in the view's own resources under the key
                            // given in the module's Icon_Res entry and sized to 20.
                            var ico = (view as System.Windows.FrameworkElement)?.TryFindResource(a.dict["Icon_Res"]) as Image;
                            ico.Width = ico.Height = 20;
                            metroTab.SetValue(CyroTo.UI.Wpf.Controls.HeaderedControlHelper.HeaderIconProperty, ico);
                        }
                        metroTab.SetValue(CyroTo.UI.Wpf.Controls.HeaderedControlHelper.IsHeaderSeparatorsProperty, true);
                        metroTab.SetResourceReference(HeaderedContentControl.HeaderProperty, a.meta.Name);
                        metroTab.SetResourceReference(CyroTo.UI.Wpf.Controls.HeaderedControlHelper.SelectedBackgroundProperty, "MaterialDesignToolBarBackground");
                        metroTab.SetResourceReference(CyroTo.UI.Wpf.Controls.HeaderedControlHelper.HeaderSeparatorsGroundProperty, "MaterialDesignSelection");
                        metroTab.SetResourceReference(FrameworkElement.StyleProperty, "CyroTo.UI.TabItemWithBGIcon");
                        return metroTab;
                    });
        }
        /// <summary>
        /// Only a connected remote Dev or a local device can be exported. A null connection state
        /// is allowed through. Export is delegated to the tab of the matched plugin whose view
        /// model implements IExportable (its settings page).
        /// </summary>
        public async Task<IDictionary<string, object>> Export()
        {
            // The helper reports the selected node's id, serial, type and Tag object, plus a
            // nullable connection state.
            if (!Application.Current.GetCurrentSelectedDeviceAndCanConnect(out var selectedNodeId, out var selectedSn,
                out DevTreeNodeType selectedNodeType, out var selectedObj, out var selectedConnected))
            {
                throw new Exception(Application.Current.FindResourceSafe<string>("Msg_Device_Must_Online"));
            }
            if (selectedConnected.HasValue && !selectedConnected.Value)
            {
                throw new Exception(Application.Current.FindResourceSafe<string>("Msg_Device_Must_Online"));
            }
            string ver;
            // The firmware version used for plugin matching comes from the Dev status for cloud
            // devices and from the discovery result for local ones.
            switch (selectedNodeType)
            {
                case DevTreeNodeType.Device:
                    ver = (selectedObj as Dev).DeviceStatus.Version;
                    break;
                case DevTreeNodeType.LocalDevice:
                    ver = (selectedObj as DiscoveredDevice).Ver;
                    break;
                default:
                    throw new NotSupportedException();
            }
            // Reuses or builds the cached tabs of the matched plugin, and may show the firmware
            // warning.
            var tlist = MatchPlugin(selectedSn, ver, out _, out _);
            // The exportable view model is found on the UI thread, and its Export is awaited after
            // that. First throws when none of the tabs' view models is IExportable.
            return await Application.Current.Invoke(() => tlist.Select(t => (t.Content as UserControl).DataContext).OfType<IExportable>().First()).Export();
        }

        /// <summary>
        /// The same selection and connection rules as Export apply, and the dictionary is passed to
        /// the same exportable tab.
        /// </summary>
        public async Task Import(IDictionary<string, object> dict)
        {
            if (!Application.Current.GetCurrentSelectedDeviceAndCanConnect(out var selectedNodeId, out var selectedSn,
                out DevTreeNodeType selectedNodeType, out var selectedObj, out var selectedConnected))
            {
                throw new Exception(Application.Current.FindResourceSafe<string>("Msg_Device_Must_Online"));
            }
            if (selectedConnected.HasValue && !selectedConnected.Value)
            {
                throw new Exception(Application.Current.FindResourceSafe<string>("Msg_Device_Must_Online"));
            }
            string ver;
            // Reads the version the same way Export does, so both calls resolve the same plugin
            // for the same selection.
            switch (selectedNodeType)
            {
                case DevTreeNodeType.Device:
                    ver = (selectedObj as Dev).DeviceStatus.Version;
                    break;
                case DevTreeNodeType.LocalDevice:
                    ver = (selectedObj as DiscoveredDevice).Ver;
                    break;
                default:
                    throw new NotSupportedException();
            }
            var tlist = MatchPlugin(selectedSn, ver, out _, out _);
            // Hands the dictionary to the first exportable tab view model, found on the UI thread.
            await Application.Current.Invoke(() => tlist.Select(t => (t.Content as UserControl).DataContext).OfType<IExportable>().First()).Import(dict);
        }
    }
}

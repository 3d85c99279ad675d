/*
 * Two window shells are defined here: an online MainWindow and a reduced OfflineMainWindow.
 * MainWindow subscribes to notice, setting-change and update-check events through the Prism event
 * aggregator on background threads. Notices go into a blocking queue that a dedicated worker
 * thread drains, and each one is shown in the footer text through the UI thread. Closing and
 * logout are refused while GlobalHelper.Default.CanMainFormClose returns false. A close that goes
 * ahead unsubscribes the handlers and completes the queue, which ends the worker loop. Both
 * windows keep the local and remote tree selections mutually exclusive and publish
 * ManualRefreshEvent on F5.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Humanizer;
using MahApps.Metro.Controls;
using MaterialDesignThemes.Wpf;
using Prism.Events;
using CyroTo.Abstractions;
using CyroTo.Events;
using CyroTo.UI;
using CyroTo.UI.Events;
using CyroTo.UI.Wpf;
using CyroTo.UI.Wpf.Abstractions;
using CyroTo.UI.Wpf.Mvvm;
using CyroTo.UI.Wpf.Mvvm.ViewModels;
using CalleVia.Controls;
using CalleVia.Controls.Tests;
using CalleVia.Events;
using CalleVia.Modules.LeftUnder;
using CalleVia.ViewModels;

namespace CalleVia
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Shared by the constructor subscriptions and the OnClosing unsubscriptions, so both act
        /// on the same event instances.
        /// </summary>
        private readonly IEventAggregator eventAggregator;
        private readonly CyroTo.Abstractions.ISimpleLogger logger;
        private readonly CyroTo.Abstractions.IDeviceManager deviceManager;
        private readonly CyroTo.Abstractions.IUserManager userManager;
        /// <summary>
        /// Resolved once in the constructor and published by the F5 handler.
        /// </summary>
        private readonly ManualRefreshEvent manualRefreshEvent;

        /// <summary>
        /// Producer is Notice, which runs on publisher background threads; the consumer is
        /// ShowNotificationThread. CompleteAdding in OnClosing is what ends the consumer.
        /// </summary>
        private BlockingCollection<string> notificationQueue;
        private Thread showNotificationThread;

        public MainWindow(
            IEventAggregator eventAggregator,
            CyroTo.Abstractions.ISimpleLogger logger,
            CyroTo.Abstractions.IDeviceManager deviceManager,
            CyroTo.Abstractions.IUserManager userManager)
        {
            // Must run first, because dh_Root, dh_Root2 and the other named elements are only
            // assigned by InitializeComponent.
            InitializeComponent();
            // Registers both dialog hosts of this window in the shared WpfUIHelper.DialogHosts
            // collection.
            WpfUIHelper.DialogHosts.Add(dh_Root);
            WpfUIHelper.DialogHosts.Add(dh_Root2);

            this.Title += " V" + App.GetCurrentVersion();

            this.eventAggregator = eventAggregator;
            // ThreadOption.BackgroundThread means Notice, SettingChanged and ShowUpdate run off
            // the UI thread, which is why they marshal UI work through Application.Current.Invoke.
            this.eventAggregator.GetEvent<NoticeEvent>().Subscribe(Notice, ThreadOption.BackgroundThread);
            this.eventAggregator.GetEvent<SettingChangedEvent>().Subscribe(SettingChanged, ThreadOption.BackgroundThread);

            this.eventAggregator.GetEvent<UpdateCheckedEvent>().Subscribe(ShowUpdate, ThreadOption.BackgroundThread);

            this.manualRefreshEvent = this.eventAggregator.GetEvent<ManualRefreshEvent>();

            // The worker reads this field once on start and returns at once if it is null, so the
            // queue must exist before the thread is started below.
            this.notificationQueue = new BlockingCollection<string>();

            // Null logger, deviceManager or userManager fails construction with
            // ArgumentNullException.
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.deviceManager = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
            this.userManager = userManager ?? throw new ArgumentNullException(nameof(userManager));

            // The window itself is passed as the thread state, and the thread polls the queue
            // until adding is completed.
            showNotificationThread = new Thread(new ParameterizedThreadStart(ShowNotificationThread));
            showNotificationThread.Start(this);
        }

        /// <summary>
        /// Creates the left-under panel and its view model together and places the control in
        /// cp_left_under. SettingChanged and CloseOpc later reach the panel and its DataContext
        /// through that content.
        /// </summary>
        private void windowMain_Loaded(object sender, RoutedEventArgs e)
        {
            (UserControl, BaseViewModel) result = Application.Current.CreateControlAndVM<LeftUnderPanel, LeftUnderPanelViewModel>();
            this.cp_left_under.Content = result.Item1;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // A refused close shows a localized message box and sets Cancel, leaving every
            // subscription and the worker thread running.
            if (!GlobalHelper.Default.CanMainFormClose())
            {
                Application.Current.ShowMainWindowsMessageBox(Application.Current.FindResourceSafe("Main_Can_Not_Close_Because_Transmission") as string, "");
                e.Cancel = true;
                return;
            }

            // Unsubscribing happens only after the close check passes, so a cancelled close still
            // receives events.
            this.eventAggregator.GetEvent<NoticeEvent>().Unsubscribe(Notice);
            this.eventAggregator.GetEvent<SettingChangedEvent>().Unsubscribe(SettingChanged);
            this.eventAggregator.GetEvent<UpdateCheckedEvent>().Unsubscribe(ShowUpdate);

            // Sets IsAddingCompleted, so the worker loop exits after its current sleep of at most
            // 500, 1000 or 3000 ms. Any notices still queued are not shown.
            notificationQueue.CompleteAdding();

            base.OnClosing(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // With Alt held, WPF reports the key in SystemKey rather than Key. Swallowing Alt+F4
            // here stops that shortcut from closing the window.
            if ((Keyboard.Modifiers == ModifierKeys.Alt) && (e.SystemKey == Key.F4))
            {
                e.Handled = true;
                return;
            }

            base.OnKeyDown(e);
        }

        /// <summary>
        /// 消息通知
        /// </summary>
        /// <param name="e"></param>
        private void Notice(NoticeEventArgs e)
        {
            // Only enqueues, so the publishing thread returns without waiting for the display
            // delays.
            this.logger.Verbose("MainWindow:Notice add to queue " + e.Content, "DefaultVerbose");
            notificationQueue.TryAdd(e.Content);
        }

        /// <summary>
        /// 提示
        /// </summary>
        /// <param name="state"></param>

        private void ShowNotificationThread(object state)
        {
            // state is the window passed to Start in the constructor.
            var dialog = state as MainWindow;
            var queue = dialog.notificationQueue;
            if (queue == null)
                return;

            // TryTake without a timeout returns immediately, so an empty queue is polled every 500
            // ms.
            while (!queue.IsAddingCompleted)
            {
                if (queue.TryTake(out string content))
                {
                    this.logger.Verbose("MainWindow:ShowNotificationThread before show " + content, "DefaultVerbose");
                    // Count is read after the take. If A, B and C are queued, A and B each show
                    // for 1 s without clearing, and C, the last one, shows for 3 s and is then
                    // cleared.
                    if (queue.Count > 0)
                    {
                        dialog.ShowNotice(content);
                        Thread.Sleep(1000);
                        continue;
                    }
                    dialog.ShowNotice(content);
                    Thread.Sleep(3000);
                    dialog.ShowNotice(null);
                    continue;
                }

                Thread.Sleep(500);
            }
        }

        private void ShowNotice(string content)
        {
            // sb_Notification belongs to the UI thread, and this is called from the worker thread.
            Application.Current.Invoke(() =>
            {
                // null is the clear signal. Otherwise the text becomes the localized
                // Main_Footer_Notice prefix, a colon, then the content.
                if (content == null)
                    sb_Notification.Text = string.Empty;
                else
                    sb_Notification.Text = string.Format("{0}:{1}", Application.Current.FindResourceSafe("Main_Footer_Notice"), content);
                this.logger.Verbose("MainWindow:ShowNotice " + content, "DefaultVerbose");
            });
        }

        private void btnTest_Click(object sender, RoutedEventArgs e)
        {
            var win = new ControlsWindow();
            win.Show();
        }

        private void btnTest2_Click(object sender, RoutedEventArgs e)
        {
            var win = new LogicTestWindow();
            win.ShowDialog();
        }

        /// <summary>
        /// IsChecked is a nullable bool, so unchecked and indeterminate both choose Light. Each
        /// toggle adds another merged dictionary, and WPF resolves keys from the last-added one
        /// first.
        /// </summary>
        private void DarkTheme_ToggleButton_Checked(object sender, RoutedEventArgs e)
        {
            string uri = null;
            var isCheck = (sender as ToggleButton).IsChecked;
            if (isCheck == true)
            {
                uri = "Dark";
            }
            else
            {
                uri = "Light";
            }
            var skin = new ResourceDictionary() { Source = new Uri($"pack://application:,,,/CyroTo.UI;component/Wpf/Resources/Themes/{uri}.xaml", UriKind.Absolute) };
            Application.Current.Resources.MergedDictionaries.Add(skin);
        }

        private void btnUser_Click(object sender, RoutedEventArgs e)
        {
            // Opens the button's own context menu anchored to the button on a normal click.
            // Marking the event handled stops it from routing further.
            var btn = sender as Button;
            var menu = btn.ContextMenu;
            menu.PlacementTarget = btn;
            menu.IsOpen = true;

            e.Handled = true;
        }

        /// <summary>
        /// Runs on a background thread and marshals to the UI thread. Either the panel control, its
        /// DataContext, or both receive ChangeLang if they implement IChangeLang; anything else is
        /// skipped.
        /// </summary>
        private void SettingChanged(SettingChangedEventArgs e)
        {
            Application.Current.Invoke(() =>
            {
                (this.cp_left_under.Content as IChangeLang)?.ChangeLang(e);
                ((this.cp_left_under.Content as FrameworkElement)?.DataContext as IChangeLang)?.ChangeLang(e);
            });
        }

        /// <summary>
        /// Clearing the local selection raises the local SelectedItemChanged. The local handler is
        /// detached around that step so it cannot clear the remote selection just made. Selected
        /// items are cast to BaseTreeNode.
        /// </summary>
        private void TreeView_Remote_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (sender is TreeView tv)
            {
                this.logger.Verbose($"remote tree SelectedItemChanged {this.tree_Local.SelectedItem != null}", "DefaultVerbose");
                if (this.tree_Local.SelectedItem != null)
                {
                    this.tree_Local.SelectedItemChanged -= TreeView_Local_SelectedItemChanged;
                    (this.tree_Local.SelectedItem as BaseTreeNode).IsSelected = false;
                    this.tree_Local.SelectedItemChanged += TreeView_Local_SelectedItemChanged;
                }
            }
        }

        /// <summary>
        /// Mirror of the remote handler: it clears the remote selection while the remote handler is
        /// detached.
        /// </summary>
        private void TreeView_Local_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (sender is TreeView tv)
            {
                this.logger.Verbose($"local tree SelectedItemChanged {this.tree_Remote.SelectedItem != null}", "DefaultVerbose");
                if (this.tree_Remote.SelectedItem != null)
                {
                    this.tree_Remote.SelectedItemChanged -= TreeView_Remote_SelectedItemChanged;
                    (this.tree_Remote.SelectedItem as BaseTreeNode).IsSelected = false;
                    this.tree_Remote.SelectedItemChanged += TreeView_Remote_SelectedItemChanged;
                }
            }
        }

        /// <summary>
        /// Logout is blocked under the same condition as closing. It proceeds only when
        /// SetSwitch("Logout_Flag") returns true, and then logs the user out and clears devices
        /// before the login window opens.
        /// </summary>
        private void btn_logout_Click(object sender, RoutedEventArgs e)
        {
            if (GlobalHelper.Default.CanMainFormClose() == false)
            {
                Application.Current.ShowMainWindowsMessageBox(Application.Current.FindResourceSafe("Main_Can_Not_Logout_Because_Transmission") as string, "");
                return;
            }

            if (GlobalHelper.Default.SetSwitch("Logout_Flag"))
            {
                this.userManager.Logout();
                this.deviceManager.Clear();
                Application.Current.OpenNewMainWindow<LoginWindow, LoginViewModel>();
            }
        }

        /// <summary>
        /// F5 is ignored while CheckSwitch("load", "load_Dev") returns true; otherwise it publishes
        /// a manual refresh to subscribers.
        /// </summary>
        private void windowMain_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F5)
            {
                if (GlobalHelper.Default.CheckSwitch("load", "load_Dev"))
                {
                    return;
                }

                this.manualRefreshEvent.Publish();
            }
        }

        /// <summary>
        /// Same context-menu opening as btnUser_Click.
        /// </summary>
        private void btnSettingNew_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            var menu = btn.ContextMenu;
            menu.PlacementTarget = btn;
            menu.IsOpen = true;

            e.Handled = true;
        }

        private void btnSetting_Click(object sender, RoutedEventArgs e)
        {
            // The string identifies the dialog to OpenNewWindowDialog, and the out result is
            // discarded.
            Application.Current.OpenNewWindowDialog<SettingWindow, SettingWindowViewModel>("DIALOG2_SHOW", out _);
        }

        private void btnVersion_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.OpenNewWindowDialog<VersionWindow, VersionWindowViewModel>("DIALOG3_SHOW", out _);
        }

        /// <summary>
        /// 显示是否有新版本
        /// </summary>
        /// <param name="e"></param>
        private void ShowUpdate(UpdateCheckedEventArgs e)
        {
            // Runs on a background thread.
            logger.Information($"Find a newer version {e.Version}.It's a {e.Advice} version.", "DefaultInformation");

            switch (e.Advice)
            {
                // For a major update, an unclosable main form only gets a message and nothing
                // more. Otherwise the forced-update message is shown and the version dialog is
                // opened on the UI thread.
                case UpdateAdvice.Major:
                    if (!GlobalHelper.Default.CanMainFormClose())
                    {
                        Application.Current.ShowWindowsMessageBox(this, Application.Current.FindResourceSafe("Main_Can_Not_Upgrade_Force_Because_Transmission") as string, "");
                        return;
                    }
                    Application.Current.ShowMainWindowsMessageBox(Application.Current.FindResourceSafe("Main_Update_Force") as string, "");
                    Application.Current.Invoke(() => Application.Current.OpenNewWindowDialog<VersionWindow, VersionWindowViewModel>("DIALOG3_SHOW", out _));
                    break;

                // Minor and every other advice value only reveal the badge, tooltip and version
                // menu entry. The tooltip label is a resource reference keyed by the humanized
                // enum name, for example Minor gives "Minor", and the version text follows with an
                // underscore prefix.
                case UpdateAdvice.Minor:
                default:
                    Application.Current.Invoke(() =>
                    {
                        badged_Config_Tooltip.Visibility = System.Windows.Visibility.Visible;
                        menuIcon_Version.Visibility = Visibility.Visible;
                        // SetResourceReference binds dynamically, so the badge text follows later
                        // resource changes such as a language switch.
                        badged_Config.SetResourceReference(ControlzEx.BadgedEx.BadgeProperty, "Main_Settings_ContextMenu_Badged");
                        if (!Application.Current.TryFindResourceSafe(e.Advice.Humanize(), out _))
                        {
                            _ = e.Advice;
                        }
                        badged_Config_TooltipL.SetResourceReference(TextBlock.TextProperty, e.Advice.Humanize());
                        badged_Config_TooltipR.Text = "_" + e.Version;
                    });
                    break;
            }
        }

        /// <summary>
        /// Reads the panel's view model on the UI thread and then calls its CloseOpc outside that
        /// Invoke. Nothing happens if the panel is not loaded or has another DataContext.
        /// </summary>
        internal void CloseOpc()
        {
            var viewModel = Application.Current.Invoke(() => (this.cp_left_under.Content as UserControl)?.DataContext as LeftUnderPanelViewModel);
            viewModel?.CloseOpc();
        }
    }

    public partial class OfflineMainWindow : MetroWindow
    {
        private readonly IEventAggregator eventAggregator;
        private readonly ManualRefreshEvent manualRefreshEvent;

        /// <summary>
        /// logger is accepted but not stored; only the setting-change subscription and the refresh
        /// event are wired.
        /// </summary>
        public OfflineMainWindow(
            IEventAggregator eventAggregator,
            CyroTo.Abstractions.ISimpleLogger logger
            )
        {
            InitializeComponent();
            WpfUIHelper.DialogHosts.Add(dh_Root);
            WpfUIHelper.DialogHosts.Add(dh_Root2);

            this.Title += " V" + App.GetCurrentVersion();

            this.eventAggregator = eventAggregator;
            this.eventAggregator.GetEvent<SettingChangedEvent>().Subscribe(SettingChanged, ThreadOption.BackgroundThread);

            this.manualRefreshEvent = this.eventAggregator.GetEvent<ManualRefreshEvent>();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // No close check runs here. The OFFLINE_MODE switch is closed on every close before
            // the unsubscribe.
            GlobalHelper.Default.CloseSwitch("OFFLINE_MODE");

            this.eventAggregator.GetEvent<SettingChangedEvent>().Unsubscribe(SettingChanged);
            base.OnClosing(e);
        }

        private void btnTest_Click(object sender, RoutedEventArgs e)
        {
            var win = new ControlsWindow();
            win.Show();
        }

        private void btnTest2_Click(object sender, RoutedEventArgs e)
        {
            var win = new LogicTestWindow();
            win.ShowDialog();
        }

        private void DarkTheme_ToggleButton_Checked(object sender, RoutedEventArgs e)
        {
            string uri = null;
            var isCheck = (sender as ToggleButton).IsChecked;
            if (isCheck == true)
            {
                uri = "Dark";
            }
            else
            {
                uri = "Light";
            }
            var skin = new ResourceDictionary() { Source = new Uri($"pack://application:,,,/CyroTo.UI;component/Wpf/Resources/Themes/{uri}.xaml", UriKind.Absolute) };
            Application.Current.Resources.MergedDictionaries.Add(skin);
        }

        /// <summary>
        /// Unlike the online window, this goes straight to the login window when
        /// SetSwitch("Logout_Flag") returns true, with no user logout or device clearing.
        /// </summary>
        private void btnUser_Click(object sender, RoutedEventArgs e)
        {
            if (GlobalHelper.Default.SetSwitch("Logout_Flag"))
            {
                Application.Current.OpenNewMainWindow<LoginWindow, LoginViewModel>();
            }
        }

        private void SettingChanged(SettingChangedEventArgs e)
        {
        }

        /// <summary>
        /// Same detach, clear and reattach sequence as the online window, without logging.
        /// </summary>
        private void TreeView_Remote_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (sender is TreeView tv)
            {
                if (this.tree_Local.SelectedItem != null)
                {
                    this.tree_Local.SelectedItemChanged -= TreeView_Local_SelectedItemChanged;
                    (this.tree_Local.SelectedItem as BaseTreeNode).IsSelected = false;
                    this.tree_Local.SelectedItemChanged += TreeView_Local_SelectedItemChanged;
                }
            }
        }

        private void TreeView_Local_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (sender is TreeView tv)
            {
                if (this.tree_Remote.SelectedItem != null)
                {
                    this.tree_Remote.SelectedItemChanged -= TreeView_Remote_SelectedItemChanged;
                    (this.tree_Remote.SelectedItem as BaseTreeNode).IsSelected = false;
                    this.tree_Remote.SelectedItemChanged += TreeView_Remote_SelectedItemChanged;
                }
            }
        }

        /// <summary>
        /// Same F5 gating and refresh publish as the online window.
        /// </summary>
        private void windowMain_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F5)
            {
                if (GlobalHelper.Default.CheckSwitch("load", "load_Dev"))
                {
                    return;
                }

                this.manualRefreshEvent.Publish();
            }
        }

        private void btnSetting_Click(object sender, RoutedEventArgs e)
        {
            // Uses the OpenNewWindowDialog overload without a dialog identifier string.
            Application.Current.OpenNewWindowDialog<SettingWindow, SettingWindowViewModel>(out _);
        }
    }
}

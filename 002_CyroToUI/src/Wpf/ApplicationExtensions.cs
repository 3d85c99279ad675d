/*
 * Extension methods on the WPF Application that move work onto the UI dispatcher, build windows
 * and controls with their view models from the Autofac container, and show MaterialDesign
 * DialogHost dialogs. They also run async work behind a progress or log dialog, show message
 * boxes, and read the current selection from the main window's view model. Most helpers that touch
 * UI objects go through Invoke, which runs inline on the dispatcher thread and otherwise blocks on
 * Dispatcher.Invoke. Named switches on GlobalHelper.Default gate several entry points: when
 * SetSwitch returns false the method does nothing, and a switch that was set is closed in a
 * finally. The progress dialog disables the main window when shown, and CloseProgress enables it
 * again, so the two calls must be paired.
 */
using Autofac.Core;
using MaterialDesignThemes.Wpf;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CyroTo;
using CyroTo.UI.Abstractions;
using CyroTo.UI.Wpf.Controls.Dialogs;
using CyroTo.UI.Wpf.Mvvm;
using CyroTo.UI.Wpf.Mvvm.Models;
using CyroTo.UI.Wpf.Mvvm.ViewModels;
using CyroTo.Utils;

namespace CyroTo.UI.Wpf
{
    public static class ApplicationExtensions
    {
        /// <summary>
        /// Runs the action directly when already on the dispatcher thread. Otherwise
        /// Dispatcher.Invoke blocks the caller until the action has run on the UI thread. In both
        /// branches, exceptions from the action reach the caller.
        /// </summary>
        public static void Invoke(this Application app, Action action)
        {
            if (app.Dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                app.Dispatcher.Invoke(action);
            }
        }

        /// <summary>
        /// This generic overload checks and invokes on Application.Current's dispatcher rather than
        /// on the app argument's dispatcher, and returns the delegate's value.
        /// </summary>
        public static T Invoke<T>(this Application app, Func<T> action)
        {
            if (Application.Current.Dispatcher.CheckAccess())
                return action();
            else
                return Application.Current.Dispatcher.Invoke(action);
        }

        /// <summary>
        /// The result is cast to T, so a resource of another type throws InvalidCastException.
        /// </summary>
        public static T FindResourceSafe<T>(this Application app, object resourceKey)
        {
            return (T)app.FindResourceSafe(resourceKey);
        }

        /// <summary>
        /// Wraps FindResource in Invoke so it can be called from any thread. FindResource throws
        /// when the key is not found.
        /// </summary>
        public static object FindResourceSafe(this Application app, object resourceKey)
        {
            return app.Invoke(() =>
            {
                return app.FindResource(resourceKey);
            });
        }

        /// <summary>
        /// TryFindResource returns null for a missing key, so the result is true only when a
        /// resource was found.
        /// </summary>
        public static bool TryFindResourceSafe(this Application app, object resourceKey, out object resource)
        {
            resource = app.Invoke(() =>
            {
                return app.TryFindResource(resourceKey);
            });

            return resource != null;
        }

        public static bool TryFindResourceSafe(this Application app, object resourceKey, out object resource, object @default)
        {
            resource = app.Invoke(() =>
            {
                return app.TryFindResource(resourceKey);
            });
            if (resource == null)
                resource = @default;

            return resource != null;
        }

        /// <summary>
        /// Shows the window modelessly and returns at once, with both objects still live.
        /// </summary>
        public static (TWindow, TViewModel) OpenNewWindow<TWindow, TViewModel>(this Application app, Parameter[] winParameters = null, Parameter[] vmParameters = null)
          where TWindow : Window
          where TViewModel : BaseViewModel
        {
            var (window, vm) = CreateWindowAndVM<TWindow, TViewModel>(app, winParameters, vmParameters);

            window.Show();

            return (window, vm);
        }

        /// <summary>
        /// isCancel receives ShowDialog's return value, which is the window's DialogResult once the
        /// modal loop ends.
        /// </summary>
        public static (TWindow, TViewModel) OpenNewWindowDialog<TWindow, TViewModel>(this Application app, out bool? isCancel, Parameter[] winParameters = null, Parameter[] vmParameters = null)
          where TWindow : Window
          where TViewModel : BaseViewModel
        {
            var (window, vm) = CreateWindowAndVM<TWindow, TViewModel>(app, winParameters, vmParameters);

            isCancel = window.ShowDialog();

            return (window, vm);
        }

        /// <summary>
        /// When SetSwitch refuses the switch, no window is created. isCancel is false and both
        /// tuple items are null, so callers must check before using them.
        /// </summary>
        public static (TWindow, TViewModel) OpenNewWindowDialog<TWindow, TViewModel>(this Application app, string dialogSwitch, out bool? isCancel, Parameter[] winParameters = null, Parameter[] vmParameters = null)
          where TWindow : Window
          where TViewModel : BaseViewModel
        {
            if (GlobalHelper.Default.SetSwitch(dialogSwitch))
            {
                try
                {
                    var (window, vm) = CreateWindowAndVM<TWindow, TViewModel>(app, winParameters, vmParameters);

                    isCancel = window.ShowDialog();

                    return (window, vm);
                }
                finally
                {
                    // Closed in finally, so the switch is released even if resolving or showing throws.
                    GlobalHelper.Default.CloseSwitch(dialogSwitch);
                }
            }
            else
            {
                isCancel = false;
                return (default, default);
            }
        }

        /// <summary>
        /// Replaces the application's main window. The new window is shown and assigned to
        /// MainWindow before the old one is closed, so MainWindow always refers to an open window
        /// during the swap.
        /// </summary>
        public static (TWindow window, TViewModel vm) OpenNewMainWindow<TWindow, TViewModel>(this Application app)
          where TWindow : Window
          where TViewModel : BaseViewModel
        {
            // Disposes the closing window's view model when it implements IDisposable. The handler
            // captures nothing, so the delegate created for -= compares equal to the one that was
            // added.
            void MainWindow_Closing(object sender, CancelEventArgs n)
            {
                (((Window)sender)?.DataContext as IDisposable)?.Dispose();
            }

            var window = app.MainWindow;
            var (newWindow, vm) = app.OpenNewWindow<TWindow, TViewModel>();
            app.MainWindow = newWindow;

            // On the first call there is no previous main window, so this whole block is skipped.
            if (window != null)
            {
                // Close raises Closing while the handler is still attached, which disposes the old
                // view model. Only afterwards is the handler removed.
                window.Close();
                window.Closing -= MainWindow_Closing;
                window = null;
                // Requests a collection so the closed window and its view model can be reclaimed.
                // Optimized mode lets the runtime skip it if it judges the collection
                // unproductive.
                GC.Collect(3, GCCollectionMode.Optimized);
            }

            app.MainWindow.Closing += MainWindow_Closing;

            return (newWindow, vm);
        }

        /// <summary>
        /// Null parameter arrays become empty arrays, so Resolve always gets an array. The window
        /// is resolved first and the view model second. DataContext is set only after both exist,
        /// so the window's constructor does not see the view model.
        /// </summary>
        public static (TWindow window, TViewModel vm) CreateWindowAndVM<TWindow, TViewModel>(this Application app, Parameter[] winParameters = null, Parameter[] vmParameters = null)
          where TWindow : Window
          where TViewModel : BaseViewModel
        {
            winParameters = winParameters ?? Enumerable.Empty<Parameter>().ToArray();
            vmParameters = vmParameters ?? Enumerable.Empty<Parameter>().ToArray();

            var window = GlobalHelper.Default.AutofacContainerHost.Resolve<TWindow>(winParameters);
            var vm = GlobalHelper.Default.AutofacContainerHost.Resolve<TViewModel>(vmParameters);
            window.DataContext = vm;

            return (window, vm);
        }

        /// <summary>
        /// Same as CreateWindowAndVM, but for a UserControl and without any resolve parameters.
        /// </summary>
        public static (TControl control, TViewModel vm) CreateControlAndVM<TControl, TViewModel>(this Application app)
          where TControl : UserControl
          where TViewModel : BaseViewModel
        {
            var window = GlobalHelper.Default.AutofacContainerHost.Resolve<TControl>();
            var vm = GlobalHelper.Default.AutofacContainerHost.Resolve<TViewModel>();
            window.DataContext = vm;

            return (window, vm);
        }

        /// <summary>
        /// A null dialog is ignored. A ProgressDialog is routed to CloseProgress so the main window
        /// is enabled again.
        /// </summary>
        public static void CloseDialog(this Application app, IInputElement dialog)
        {
            if (dialog == null)
                return;

            if (dialog is ProgressDialog)
            {
                app.CloseProgress((ProgressDialog)dialog);
              return;
            }

            app.Invoke(() =>
            {
                // The command is executed with the dialog as target, so it routes up to the
                // DialogHost that contains it. false is the result passed to that host.
                DialogHost.CloseDialogCommand.Execute(false, dialog);
            });
        }

        /// <summary>
        /// Runs func synchronously and never rethrows. A TaskCanceledException shows the
        /// Msg_Timeout resource. Any other exception shows otherException's text, or ex.Message
        /// when that text is null.
        /// </summary>
        public static void ShowWhenThrowError(this Application app, Action func, Action timeOut = null, Func<Exception, string> otherException = null, Action<Exception, string> exception = null)
        {
            string errorMessage = default;
            Exception @ex = null;

            try
            {
                func();
            }
            catch (TaskCanceledException ex2)
            {
                errorMessage = (string)app.FindResourceSafe("Msg_Timeout");
                timeOut?.Invoke();
                ex = ex2;
            }
            catch (Exception ex2)
            {
                errorMessage = otherException?.Invoke(ex2) ?? ex2.Message;
                ex = ex2;
            }
            finally
            {
                // On success errorMessage stays null, so nothing is shown. An exception whose
                // mapped text is empty is also swallowed without any message box.
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    exception?.Invoke(ex, errorMessage);
                    app.ShowMainWindowsMessageBox(errorMessage);
                }
            }
        }

        /// <summary>
        /// Returns null without showing anything when another dialog is open or the DIALOGs switch
        /// is set. The id must match the Identifier of a DialogHost in the visual tree.
        /// </summary>
        public static ProgressDialog ShowProgressDialog(this Application app, object dialogIdentifier = null)
        {
            var id = dialogIdentifier ?? "RootDialog";
            ProgressDialog pd = null;

            app.Invoke(() =>
            {
                if (WpfUIHelper.IsAnyDialogOpen() == false && GlobalHelper.Default.CheckSwitch(GlobalConstant.DIALOGs) == false)
                {
                    pd = GlobalHelper.Default.AutofacContainerHost.Resolve<ProgressDialog>();

                    // Disabling the main window blocks input until CloseProgress enables it again.
                    // DialogHost.Show's task is not awaited, so this method returns as soon as the
                    // dialog is up.
                    Application.Current.MainWindow.IsEnabled = false;
                    DialogHost.Show(pd, id);
                }
            }
            );

            return pd;
        }

        /// <summary>
        /// Runs async work behind an optional progress dialog while holding the "load" switch. If
        /// the switch is already refused, the call returns silently without running func.
        /// </summary>
        public static async Task ShowProgressDialogTask(this Application app
          , Func<Task> func
          , Action timeOut = null
          , Func<Exception, string> otherException = null
          , Action<Exception, string> exception = null
          , bool showError = true, bool showProgress = true, bool parallel = false, uint minExecTime = 1000)
        {
            ProgressDialog pd = null;
            string errorMessage = default;
            Exception ex = null;
            if (GlobalHelper.Default.SetSwitch("load") == false)
                return;

            try
            {
                // The progress dialog appears only when the APP_ACTIVE switch is set and
                // showProgress is true; otherwise pd stays null.
                if (GlobalHelper.Default.CheckSwitch("APP_ACTIVE") && showProgress)
                    pd = app.ShowProgressDialog();

                // Sequential mode waits minExecTime before starting func, so with the default 1000
                // ms a 300 ms func takes about 1300 ms. After ConfigureAwait(false), func starts
                // on a pool thread and must marshal its own UI work.
                if (parallel == false)
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(minExecTime)).ConfigureAwait(false);
                    await func();
                }
                else
                {
                    // Parallel mode runs the delay and func together, so the total is the longer
                    // of the two. A 300 ms func therefore keeps the dialog up for about 1000 ms.
                    // func() is called before WhenAll, so a synchronous throw is also caught
                    // below.
                    await Task.WhenAll(Task.Delay(TimeSpan.FromMilliseconds(minExecTime)), func()).ConfigureAwait(false);
                }
            }
            catch (TaskCanceledException ex1)
            {
                errorMessage = (string)app.FindResourceSafe("Msg_Timeout");
                timeOut?.Invoke();
                ex = ex1;
            }
            catch (Exception ex1)
            {
                errorMessage = otherException?.Invoke(ex1) ?? ex1.Message;
                ex = ex1;
            }
            finally
            {
                // The finally may run off the UI thread, which is why only Invoke-based helpers
                // are used here. CloseDialog does nothing when pd is null.
                if (showProgress)
                    app.CloseDialog(pd);

                if (string.IsNullOrEmpty(errorMessage) == false && showError)
                {
                    exception?.Invoke(ex, errorMessage);
                    app.ShowMainWindowsMessageBox(errorMessage);
                }

                // The switch is released last. The message box blocks until it is dismissed, so
                // another load cannot start while the error is still on screen.
                GlobalHelper.Default.CloseSwitch("load");
            }
        }

        /// <summary>
        /// Closes the dialog and enables the main window again, undoing the disable done in
        /// ShowProgressDialog.
        /// </summary>
        public static void CloseProgress(this Application app, ProgressDialog dialog)
        {
            if (dialog == null)
                return;

            app.Invoke(() =>
            {
                DialogHost.CloseDialogCommand.Execute(false, dialog);

                Application.Current.MainWindow.IsEnabled = true;
            }
            );
        }

        /// <summary>
        /// Unlike the progress dialog, this one ignores the DIALOGs switch and leaves the main
        /// window enabled. It returns null when another dialog is already open.
        /// </summary>
        public static EventBasedLogDialog ShowEventBasedLogDialog(this Application app, object dialogIdentifier = null, string caption = "Caption")
        {
            var id = dialogIdentifier ?? "RootDialog";
            EventBasedLogDialog dilog = null;

            app.Invoke(
              () =>
              {
                  if (WpfUIHelper.IsAnyDialogOpen() == false)
                  {
                      dilog = GlobalHelper.Default.AutofacContainerHost.Resolve<EventBasedLogDialog>();
                      dilog.Caption = caption;
                      DialogHost.Show(dilog, id);
                  }
              }
            );

            return dilog;
        }

        public static async Task ShowEventBasedLogDialogTask(this Application app
          , string caption, Func<IEventBasedLogEvent, Task> func
          , Action timeOut = null
          , Func<IEventBasedLogEvent, Exception, string> otherException = null
          , Action<IEventBasedLogEvent, Exception, string> exception = null)
        {
            EventBasedLogDialog dialog = null;
            string errorMessage = default;
            Exception ex = null;
            try
            {
                // If another dialog is open, dialog is null and the method returns without running
                // func or reporting an error.
                dialog = app.ShowEventBasedLogDialog(caption: caption);

                if (dialog == null)
                    return;

                // func receives the dialog's LogEvent so it can write entries into the visible
                // log.
                await func(dialog.LogEvent);
            }
            catch (TaskCanceledException ex1)
            {
                errorMessage = (string)app.FindResourceSafe("Msg_Timeout");
                timeOut?.Invoke();
                ex = ex1;
            }
            catch (Exception ex1)
            {
                errorMessage = otherException?.Invoke(dialog.LogEvent, ex1) ?? ex1.Message;
                ex = ex1;
            }
            finally
            {
                // The 2-second pause runs on every exit, including the early return and after
                // errors, so the log stays readable before the dialog closes.
                await Task.Delay(2000);

                if (string.IsNullOrEmpty(errorMessage) == false)
                {
                    exception?.Invoke(dialog.LogEvent, ex, errorMessage);
                    // The error box is shown before the dialog closes, and it blocks until
                    // dismissed.
                    app.ShowMainWindowsMessageBox(errorMessage);
                }

                app.CloseDialog(dialog);
            }
        }

        /// <summary>
        /// The box is owned by MainWindow, and the call blocks the caller until the box is
        /// dismissed.
        /// </summary>
        public static void ShowMainWindowsMessageBox(this Application app, string message, string caption = "", MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.Information)
        {
            app.Invoke(
                () => MessageBox.Show(app.MainWindow, message, caption, button, icon)
          );
        }

        public static void ShowWindowsMessageBox(this Application app, string message, string caption = "", MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.Information)
        {
            app.Invoke(
                () => MessageBox.Show(message, caption, button, icon)
          );
        }

        public static void ShowWindowsMessageBox(this Application app, Window owner, string message, string caption = "", MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.Information)
        {
            app.Invoke(
                () => MessageBox.Show(owner, message, caption, button, icon)
          );
        }

        /// <summary>
        /// Shows an OK/Cancel box owned by MainWindow and returns OK or Cancel.
        /// </summary>
        public static MessageBoxResult ShowWindowsConfirm(this Application app, string message, string caption = "")
        {
            return app.ShowWindowsConfirm(app.MainWindow, message, caption);
        }

        public static MessageBoxResult ShowWindowsConfirm(this Application app, Window owner, string message, string caption = "")
        {
            return app.Invoke(() =>
            {
              return MessageBox.Show(owner, message, caption, MessageBoxButton.OKCancel);
            });
        }

        /// <summary>
        /// Shows a Yes/No box owned by MainWindow and returns Yes or No.
        /// </summary>
        public static MessageBoxResult ShowWindowsYesNo(this Application app, string message, string caption = "")
        {
            return app.ShowWindowsYesNo(app.MainWindow, message, caption);
        }

        public static MessageBoxResult ShowWindowsYesNo(this Application app, Window owner, string message, string caption = "")
        {
            return app.Invoke(() =>
            {
              return MessageBox.Show(owner, message, caption, MessageBoxButton.YesNo);
            });
        }

        /// <summary>
        /// Returns true only when the main window's view model is a BaseMainWindowViewModel, a node
        /// is selected, HasNode confirms its id, Tag is non-null and Sn is non-empty. On a false
        /// result, the out values filled before the failing check are kept. For example, nodeId is
        /// already set when HasNode fails.
        /// </summary>
        public static bool GetCurrentSelectedDevice(this Application app
          , out string nodeId
          , out string sn
          , out CyroTo.UI.Wpf.Mvvm.Models.DevTreeNodeType nodeType
          , out object tag)
        {
            nodeId = sn = default;
            nodeType = CyroTo.UI.Wpf.Mvvm.Models.DevTreeNodeType.Group;
            tag = null;
            var dataContext = app.Invoke(() => app.MainWindow.DataContext);

            if (dataContext is BaseMainWindowViewModel)
            {
                var mvm = (BaseMainWindowViewModel)dataContext;

                if (mvm.SelectedNode == null)
                    return false;

                nodeId = mvm.SelectedNode.NodeId;

                if (mvm.HasNode(nodeId) == false)
                    return false;

                nodeType = mvm.SelectedNode.NodeType;

                // A null Tag leaves sn null, and the following checks then return false.
                sn = (string)mvm.SelectedNode.Tag?.Sn;
                tag = mvm.SelectedNode.Tag;


                if (tag == null)
                    return false;

                if (string.IsNullOrEmpty(sn))
                    return false;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Same checks as GetCurrentSelectedDevice, but it also reports isOnline. The return value
        /// does not depend on isOnline, so callers must test it themselves.
        /// </summary>
        public static bool GetCurrentSelectedDeviceAndCanConnect(this Application app
          , out string nodeId
          , out string sn
          , out CyroTo.UI.Wpf.Mvvm.Models.DevTreeNodeType nodeType
          , out object tag
          , out bool? isOnline)
        {
            nodeId = sn = default;
            nodeType = CyroTo.UI.Wpf.Mvvm.Models.DevTreeNodeType.Group;
            tag = null;
            isOnline = null;
            var dataContext = app.Invoke(() => app.MainWindow.DataContext);

            if (dataContext is BaseMainWindowViewModel)
            {
                var mvm = (BaseMainWindowViewModel)dataContext;

                if (mvm.SelectedNode == null)
                    return false;

                nodeId = mvm.SelectedNode.NodeId;

                if (mvm.HasNode(nodeId) == false)
                    return false;

                nodeType = mvm.SelectedNode.NodeType;

                var tagData = mvm.SelectedNode.Tag;
                if (null == tagData)
                    return false;

                sn = (string)tagData?.Sn;
                tag = mvm.SelectedNode.Tag;

                // isOnline stays null when Tag has no OnlineStatus property. Otherwise it is true
                // only for an OnlineStatus of 1, and any other value gives false.
                if (CyroTo.Utils.DynamicClassExtensions.IsPropertyExist(tagData, "OnlineStatus"))
                    isOnline = tagData.OnlineStatus == 1;

                if (string.IsNullOrEmpty(sn))
                    return false;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Copies SelectedTabId and returns true whenever the main window's view model is a
        /// BaseMainWindowViewModel. Otherwise tabId stays 0 and the result is false.
        /// </summary>
        public static bool GetCurrentSelectedTabId(this Application app
          , out int tabId)
        {
            tabId = 0;
            var dataContext = app.Invoke(() => app.MainWindow.DataContext);

            if (dataContext is BaseMainWindowViewModel)
            {
                var mvm = (BaseMainWindowViewModel)dataContext;
                tabId = mvm.SelectedTabId;
                return true;
            }

            return false;
        }
    }
}

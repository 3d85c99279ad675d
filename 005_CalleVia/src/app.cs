/*
 * Boots a WPF desktop application. It forces English culture, lets only one instance run through a
 * named mutex, and builds an Autofac container holding framework services, the app's windows and
 * view models, and modules found by reflection. It then loads the configured language and shows a
 * starting dialog, followed by the login window if that dialog is accepted. BuildContainer must
 * run before LoadDefaultLang and before any Resolve call. ShutdownMode stays OnExplicitShutdown
 * until the login window is open, so closing the modal starting window does not end the process.
 * Unhandled dispatcher exceptions are logged and swallowed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Autofac;
using CyroTo;
using CyroTo.Abstractions;
using CyroTo.Configurations;
using CyroTo.DependencyInjection;
using CalleVia.Configurations;
using CalleVia.ViewModels;
using CyroTo.AutoUpdate;
using CyroTo.UI;
using CyroTo.UI.Utils;
using CyroTo.UI.Wpf;
using System.Security.AccessControl;
using System.Security.Principal;
using CyroTo.DevicesIO.DependencyInjection;
using CyroTo.MEF.Abstractions;
using CyroTo.MEF.Abstractions.Modules;
using CyroTo.VirtualPort;

namespace CalleVia
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Shared name of the mutex that marks a running instance; whichever process creates it
        /// first is treated as the only instance.
        /// </summary>
        const string MUTEX_NAME = "{29CF1075-7959-4867-85FD-B2E5BAE8FA83}";
        internal const string UPDATE_CHECKER_NAME = "{BD0BECBA-1B33-4DE4-B190-8F68080C9023}";
        const string LOG_GROUP = "APP";

        /// <summary>
        /// Module entries keyed by ModuleAttribute.Name, filled inside BuildContainer's
        /// registration callback; GetModules dereferences it, so it needs that callback to have
        /// run.
        /// </summary>
        private Dictionary<string, (ModuleAttribute ModuleAttribute, Dictionary<string, object> Metadatas)> defaultModules;
        private Mutex _mutex;
        /// <summary>
        /// Null until the end of BuildContainer, which is why the unhandled-exception handler falls
        /// back to the container host's own logger.
        /// </summary>
        private ISimpleLogger logger;

        private GlobalHelper globalHelper = GlobalHelper.Default;

        public App()
        {
            // Both cultures start as English; SetLanguage later changes only the UI culture.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("en");
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en");

            // Same Unregister-then-Register pair that SetMessageBoxLang wraps around changing the
            // button captions.
            MessageBoxManager.Unregister();
            MessageBoxManager.Register();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Attached before the mutex and container work so dispatcher exceptions during startup
            // are also caught.
            this.DispatcherUnhandledException += App_DispatcherUnhandledException;
            // Requests initial ownership; createNew is true only when this process created the
            // mutex rather than opening an existing one.
            _mutex = new Mutex(true, MUTEX_NAME, out var createNew);
            if (createNew)
            {
                try
                {
                    // The container must exist first because LoadDefaultLang resolves ConfigHelper
                    // from it.
                    BuildContainer();
                    LoadDefaultLang();
                }
                catch (Exception ex)
                {
                    // Walks the InnerException chain, so a wrapper with one inner exception yields
                    // two type/message lines, each followed by its stack trace.
                    System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
                    stringBuilder.AppendLine("App OnStartup failed!");
                    for (var tempEx = ex; tempEx != null; tempEx = tempEx.InnerException)
                    {
                        stringBuilder.AppendLine($@"{tempEx.GetType().FullName}: {tempEx.Message}");
                        stringBuilder.AppendLine(tempEx.StackTrace);
                    }
                    // Uses the host's built-in logger because the app logger may not have been
                    // resolved when startup fails.
                    globalHelper.AutofacContainerHost.Logger.Fatal(stringBuilder.ToString(), LOG_GROUP);
                    // Exit code 10003 marks a failed container build or language load; returning
                    // skips every window.
                    Shutdown(10003);
                    return;
                }

                StartingWindow startingWindow = globalHelper.AutofacContainerHost.Resolve<StartingWindow>();

                startingWindow.DataContext = globalHelper.AutofacContainerHost.Resolve<StartingViewModel>();
                MainWindow = startingWindow;
                // ShowDialog blocks until the starting window closes.
                startingWindow.ShowDialog();
                // DialogResult is nullable, so false, or null when the window closes without
                // setting it, both shut down with code 10004.
                if (startingWindow.DialogResult != true)
                {
                    this.Shutdown(10004);
                    return;
                }

                // The login window becomes MainWindow first, and only then is the shutdown mode
                // switched, so the app ends when that main window closes.
                OnStartupCore(e);
                ShutdownMode = ShutdownMode.OnMainWindowClose;
                base.OnStartup(e);
            }
            else
            {
                // A second instance only shows an information message box and exits with code
                // 10001 without building the container.
                App.Current.ShowWindowsMessageBox("目前已有一个程序在运行，请勿重复运行程序", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                this.Shutdown(10001);
            }
        }

        protected void OnStartupCore(StartupEventArgs e)
        {
            // Uses the UI library's extension to open LoginWindow with a LoginViewModel as the new
            // main window.
            Current.OpenNewMainWindow<LoginWindow, LoginViewModel>();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            try
            {
                // Stopping the host sits in try so the mutex is still disposed and base OnExit
                // still runs if Stop throws.
                globalHelper.AutofacContainerHost.Stop();
            }
            finally
            {
                _mutex.Dispose();
                base.OnExit(e);
            }
        }

        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            try
            {
                // Prefers the app logger and falls back to the host logger only while logger is
                // still null.
                if (logger is null)
                    globalHelper.AutofacContainerHost.Logger.Fatal(e.Exception, $"App_DispatcherUnhandledException");
                else
                    logger.Fatal($"App_DispatcherUnhandledException", e.Exception, LOG_GROUP);
            }
            catch { }
            finally
            {
                // Marking the exception handled in finally keeps the application running whatever
                // the logging outcome.
                e.Handled = true;
            }
        }

        protected override void OnActivated(EventArgs e)
        {
            // Sets a named switch while the application is active; OnDeactivated closes the same
            // switch.
            GlobalHelper.Default.SetSwitch("APP_ACTIVE");
            base.OnActivated(e);
        }

        protected override void OnDeactivated(EventArgs e)
        {
            GlobalHelper.Default.CloseSwitch("APP_ACTIVE");
            base.OnDeactivated(e);
        }

        internal IEnumerable<(ModuleAttribute ModuleAttribute, Dictionary<string, object> Metadatas)> GetModules()
        {
            // Exposes only the values, the attribute and metadata pairs, not the name keys.
            return defaultModules.Values.AsEnumerable();
        }

        private void LoadDefaultLang()
        {
            // Reads the "config" JSON synchronously by blocking on the async call, so this runs on
            // the UI thread before any window is shown.
            string lang = globalHelper.AutofacContainerHost.Resolve<ConfigHelper>().GetJsonFileConfigAsync<InternalConfig>("config").GetAwaiter().GetResult().Lang;
            // The comparison is case-sensitive, so "EN" takes the SetLanguage path; plain "en"
            // only relabels the message box buttons, because English resources need no extra
            // dictionary.
            if (!"en".Equals(lang))
                SetLanguage(lang);
            else
                SetMessageBoxLang();
        }

        private void BuildContainer()
        {
            // Keeps the app alive while windows open and close during startup; OnStartup switches
            // the mode back after login opens.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            globalHelper.AutofacContainerHost.Logger.Information("AutofacContainerHost begin register");
            globalHelper.AutofacContainerHost.RegisterDefault();
            globalHelper.AutofacContainerHost.Register(containerBuilder =>
            {
                containerBuilder.RegisterType<Internals.SerilogWrapperConfiger>().As<CyroTo.Abstractions.ISerilogWrapperConfiger>();
            });
            globalHelper.AutofacContainerHost.RegisterUserManagement();
            globalHelper.AutofacContainerHost.RegisterDeviceManagement();
            globalHelper.AutofacContainerHost.RegisterMQTTManagement((c, o) => o.AppNameForAppTag = "CalleVia");
            globalHelper.AutofacContainerHost.RegisterLocalDeviceManagement();
            globalHelper.AutofacContainerHost.RegisterTranManagement();
            CyroTo.VirtualPcap.VirtualPcap.AutofacContainerHostExtension.RegisterVirtualManagement(globalHelper.AutofacContainerHost);
            CyroTo.Usbip.DependencyInjection.AutofacContainerHostExtension.RegisterUsbip(globalHelper.AutofacContainerHost);

            globalHelper.AutofacContainerHost.RegisterStateStorageManagement();
            globalHelper.AutofacContainerHost.UseCoreUI();
            globalHelper.AutofacContainerHost.Register(containerBuilder =>
            {
                containerBuilder.RegisterType<StartingWindow>();
                containerBuilder.RegisterType<LoginWindow>();
                containerBuilder.RegisterType<MainWindow>();
                containerBuilder.RegisterType<OfflineMainWindow>();
                containerBuilder.RegisterType<Controls.SettingWindow>();
                containerBuilder.RegisterType<Controls.SettingByLoginWindow>();
                containerBuilder.RegisterType<Controls.VersionWindow>();
                containerBuilder.RegisterType<Controls.AddDeviceWindow>();

                containerBuilder.RegisterType<CyroTo.UI.Wpf.Mvvm.EmptyViewModel>();
                containerBuilder.RegisterType<StartingViewModel>();
                containerBuilder.RegisterType<LoginViewModel>();
                containerBuilder.RegisterType<MainWindowViewModel>();
                containerBuilder.RegisterType<OfflineMainWindowViewModel>();
                containerBuilder.RegisterType<SettingWindowViewModel>();
                containerBuilder.RegisterType<SettingByLoginWindowViewModel>();
                containerBuilder.RegisterType<VersionWindowViewModel>();
                containerBuilder.RegisterType<DevTreeNode>();
                containerBuilder.RegisterType<SubDevTreeNode>();
                containerBuilder.RegisterType<LocalDevTreeNode>();
                containerBuilder.RegisterType<AddDeviceDialogViewModel>();
                containerBuilder.RegisterType<FirmwareUpgradesViewModel>();

                containerBuilder.RegisterType<Modules.LeftUnder.LeftUnderPanel>();
                containerBuilder.RegisterType<Modules.LeftUnder.LeftUnderPanelViewModel>();
                containerBuilder.RegisterType<Controls.Dialogs.FirmwareUpgradesDialog>();
                containerBuilder.RegisterType<Controls.Dialogs.BroadcastKeywordDialog>();

                // Scans every loaded assembly whose name starts with none of the host's filter
                // prefixes and keeps the types that carry a ModuleAttribute directly, not
                // inherited. Each entry pairs the first ModuleAttribute with a map of
                // ModuleMetadataAttribute Name to Value. A type marked with module name "X" and
                // two metadata attributes becomes key "X" with a two-entry map. ToDictionary
                // throws on duplicate module names or duplicate metadata names within a type.
                defaultModules = AppDomain.CurrentDomain.GetAssemblies().Where(a => !AutofacContainerHost.AssemblyFilters.Any(f => a.GetName().Name.StartsWith(f))).SelectMany(a => a.GetTypes()).Where(t => t.GetCustomAttributes(typeof(ModuleAttribute), false).Length > 0).Select(t => (First: t.GetCustomAttributes(typeof(ModuleAttribute), false).Cast<ModuleAttribute>().First(), Second: t.GetCustomAttributes(typeof(ModuleMetadataAttribute), false).Cast<ModuleMetadataAttribute>().ToDictionary(i => i.Name, i => (object)i.Value))).ToDictionary(i => i.First.Name, i => i);
                foreach (var module in defaultModules)
                {
                    // Registers each module's view and view model types so the container can
                    // resolve them.
                    containerBuilder.RegisterType(module.Value.ModuleAttribute.ViewType);
                    containerBuilder.RegisterType(module.Value.ModuleAttribute.ViewModelType);
                }

                // Single instances, so every resolve shares the same update manager, cache helper
                // and auto-login manager.
                containerBuilder.RegisterType<Utils.UpdateManager>().SingleInstance();
                containerBuilder.RegisterType<UpdateServiceAPI>();
                containerBuilder.RegisterType<Utils.CacheFilesHelper>().SingleInstance();
                containerBuilder.RegisterType<Utils.AutoLoginManager>().SingleInstance();
            });

            globalHelper.AutofacContainerHost.UsePlugInLib();
            // Build must follow every registration above; each Resolve below depends on the built
            // container.
            globalHelper.AutofacContainerHost.Build();

            globalHelper.AutofacContainerHost.Logger.Information("AutofacContainerHost load UpdateManager");
            // Resolved and discarded so the singleton UpdateManager is constructed during startup
            // rather than on first use.
            _ = globalHelper.AutofacContainerHost.Resolve<Utils.UpdateManager>();
            globalHelper.AutofacContainerHost.Resolve<ConfigHelper>().AddJsonFileConfig<CustomConfig>("custom", $"custom.json", true);
            globalHelper.AutofacContainerHost.Resolve<ConfigHelper>().AddJsonFileConfig<ThirdCloudConfig>("3rdcloud", $"3rdcloud.json", true);
            globalHelper.AutofacContainerHost.Resolve<ConfigHelper>().AddJsonFileConfig<LoginConfig>("login", $"login.json", true);

            globalHelper.AutofacContainerHost.Logger.Information("AutofacContainerHost load app logger");
            // From here on the unhandled-exception handler uses this logger.
            logger = globalHelper.AutofacContainerHost.Resolve<ISimpleLogger>();
        }

        internal void SetLanguage(string lang)
        {
            // Relative URI to the app's own language dictionary; lang is lowercased, so "zh-CN"
            // loads zh-cn.xaml.
            ResourceDictionary resourceDictionary = new ResourceDictionary
            {
                Source = new Uri($@"Resources\Language\{lang.ToLower()}.xaml", UriKind.Relative)
            };
            // Dictionaries are appended and never removed, so repeated calls stack them and later
            // ones take precedence in lookups.
            this.Resources.MergedDictionaries.Add(resourceDictionary);

            // Adds the matching dictionary from the CyroTo.UI assembly after the app's own, so its
            // keys win where both define one.
            ResourceDictionary resourceDictionary2 = new ResourceDictionary
            {
                Source = new Uri($@"pack://application:,,,/CyroTo.UI;component/Wpf/Resources/Language/{lang.ToLower()}.xaml", UriKind.Absolute)
            };
            this.Resources.MergedDictionaries.Add(resourceDictionary2);

            // Only the UI culture follows the language; CurrentCulture stays English, so number
            // and date formatting do not change.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(lang);
            SetMessageBoxLang();
        }

        internal void SetMessageBoxLang()
        {
            // Unregisters before changing the captions and registers again afterwards so the new
            // button texts take effect.
            MessageBoxManager.Unregister();
            // Captions come from the currently merged resource dictionaries, so this must run
            // after SetLanguage has added them.
            MessageBoxManager.OK = (string)Application.Current.FindResourceSafe("MessageBoxManager_OK");
            MessageBoxManager.Cancel = (string)Application.Current.FindResourceSafe("MessageBoxManager_Cancel");
            MessageBoxManager.Abort = (string)Application.Current.FindResourceSafe("MessageBoxManager_Abort");
            MessageBoxManager.Retry = (string)Application.Current.FindResourceSafe("MessageBoxManager_Retry");
            MessageBoxManager.Ignore = (string)Application.Current.FindResourceSafe("MessageBoxManager_Ignore");
            MessageBoxManager.Yes = (string)Application.Current.FindResourceSafe("MessageBoxManager_Yes");
            MessageBoxManager.No = (string)Application.Current.FindResourceSafe("MessageBoxManager_No");
            MessageBoxManager.Register();
        }

        internal static string GetCurrentVersion()
        {
            // Returns the informational version string and needs that attribute to be present on
            // the App assembly.
            return typeof(App).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;
        }
    }
}

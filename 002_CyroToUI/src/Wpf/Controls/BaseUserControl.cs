/*
 * Base control that swaps language resource dictionaries at runtime. On Loaded it applies the
 * configured language unless that is "en", and on every SettingChangedEvent it reapplies it.
 * SetLanguage removes what this instance merged earlier, then merges a fresh language dictionary
 * plus any subclass overrides into both its own and the application's resources, and sets the
 * thread's UI culture.
 */
using Prism.Events;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CyroTo.Configurations;
using CyroTo.UI.Events;
using CyroTo.UI.Wpf.Abstractions;

namespace CyroTo.UI.Wpf.Controls
{
    public class BaseUserControl : BaseThemeControl, ILoad
    {
        private readonly ConfigHelper configHelper;
        private readonly List<ResourceDictionary> addedDictionaries = new List<ResourceDictionary>();
        /// <summary>
        /// Static, so it is shared by every instance: it holds the last language dictionary any
        /// instance merged into the application, which lets the next swap remove it.
        /// </summary>
        private static ResourceDictionary appLangDictionary;

        public BaseUserControl()
        {
        }

        public BaseUserControl(IEventAggregator eventAggregator, ConfigHelper configHelper) : base(1)
        {
            if (eventAggregator is null)
            {
                throw new ArgumentNullException(nameof(eventAggregator));
            }

            eventAggregator.GetEvent<SettingChangedEvent>().Subscribe(SettingChangedCore, ThreadOption.UIThread);
            this.configHelper = configHelper ?? throw new ArgumentNullException(nameof(configHelper));
            Loaded += BaseUserControl_Loaded;
        }

        private void BaseUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Reads the config synchronously on the UI thread. The comparison is case-sensitive,
            // so only exactly "en" is skipped; any other value, including "EN", goes through
            // SetLanguage.
            var cfg = configHelper.GetJsonFileConfigAsync<InternalConfig>("config").GetAwaiter().GetResult();
            var lang = cfg.Lang;
            if ("en".Equals(lang) == false)
            {
                SetLanguage(lang);
            }
        }

        private void SetLanguage(string lang)
        {
            // Lang must not be null, because ToLower is called on it. For example, "zh-CN"
            // resolves to .../Language/zh-cn.xaml in the CyroTo.UI assembly.
            var res = new ResourceDictionary()
            {
                Source = new Uri("pack://application:,,,/CyroTo.UI;component/Wpf/Resources/Language/" + lang.ToLower() + ".xaml", UriKind.Absolute)
            };
            // Removal must run before the new dictionaries are added; otherwise old and new
            // entries would both stay merged, and whichever came later would win lookups.
            foreach (var old in addedDictionaries)
            {
                Resources.MergedDictionaries.Remove(old);
                Application.Current.Resources.MergedDictionaries.Remove(old);
            }
            addedDictionaries.Clear();
            if (appLangDictionary != null)
            {
                Application.Current.Resources.MergedDictionaries.Remove(appLangDictionary);
            }
            appLangDictionary = res;
            Resources.MergedDictionaries.Add(res);
            Application.Current.Resources.MergedDictionaries.Add(res);
            addedDictionaries.Add(res);
            // Subclass overrides are merged after the base dictionary, so in WPF lookup their keys
            // win. They are tracked here, so the next switch removes them too.
            var relus = LangSettingChanged(lang);
            foreach (var rt in relus)
            {
                Resources.MergedDictionaries.Add(rt);
                Application.Current.Resources.MergedDictionaries.Add(rt);
                addedDictionaries.Add(rt);
            }

            System.Threading.Thread.CurrentThread.CurrentUICulture = new CultureInfo(lang);
        }

        private async void SettingChangedCore(SettingChangedEventArgs obj)
        {
            // Unlike the Loaded path, there is no "en" check here, so switching back to English
            // merges en.xaml.
            var cfg = await configHelper.GetJsonFileConfigAsync<InternalConfig>("config");
            var lang = cfg.Lang;
            Application.Current.Invoke(() =>
            {
                SetLanguage(lang);
            });
        }
        protected virtual ResourceDictionary[] LangSettingChanged(string lang) { return Array.Empty<ResourceDictionary>(); }

        void ILoad.LoadPanel()
        {
            LoadPanel();
        }

        protected void LoadPanel()
        {
            Application.Current.Invoke(() =>
            {
                // Returns null when DataContext does not implement ILoad, and the null-conditional
                // then skips the call. LoadPanel on the result runs after Invoke returns.
                return DataContext as ILoad;
            })?.LoadPanel();
        }
    }
}

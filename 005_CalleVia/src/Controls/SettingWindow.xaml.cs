/*
 * Switches the interface language at run time. Two buttons merge a language resource dictionary
 * into the application resources and set the thread's UI culture to English or Simplified Chinese.
 * A third button shows a localized string, so the active language can be seen.
 */
using System;
using System.Globalization;
using System.Windows;
using MahApps.Metro.Controls;
using CyroTo.UI.Wpf;

namespace CalleVia.Controls
{
    /// <summary>
    /// 设置
    /// </summary> 
    public partial class SettingWindow : MetroWindow
    {
        /// <summary>
        /// 设置
        /// </summary>
        public SettingWindow()
        {
            InitializeComponent();
        }


        /// <summary>
        /// Each click appends another dictionary instead of replacing the earlier one. WPF searches
        /// the merged dictionaries from the last one added, so the language chosen most recently
        /// wins for resource lookups.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // 加载新的资源 
            var myNewResource = new ResourceDictionary
            {
                Source = new Uri("Resources\\Language\\en.xaml", UriKind.Relative)
            }; 
            // 合并新的资源字典 
            Application.Current.Resources.MergedDictionaries.Add(myNewResource);

            // Only the calling thread's UI culture changes, and a click handler runs on the UI
            // thread.
            System.Threading.Thread.CurrentThread.CurrentUICulture = new CultureInfo("en");
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            // 加载新的资源 
            var myNewResource = new ResourceDictionary
            {
                Source = new Uri("Resources\\Language\\zh-cn.xaml", UriKind.Relative)
            }; 
            // 合并新的资源字典 
            Application.Current.Resources.MergedDictionaries.Add(myNewResource);

            System.Threading.Thread.CurrentThread.CurrentUICulture = new CultureInfo("zh-CN");
        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            // The key is looked up at click time, so the text follows whichever language
            // dictionary was merged last.
            Application.Current.ShowWindowsMessageBox(this, Application.Current.FindResourceSafe("Starting_Window_Initializing").ToString(), "");
        }
    }
}

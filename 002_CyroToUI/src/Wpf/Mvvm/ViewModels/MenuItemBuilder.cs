/*
 * Menu items made here share one private step that binds the header to a resource key. The public
 * overloads then attach either a command or a Click handler.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CyroTo.UI.Wpf.Mvvm.ViewModels
{
    /// <summary>
    /// Builds menu items whose header is a resource reference, so it follows language changes.
    /// </summary>
    public static class MenuItemBuilder
    {
        public static MenuItem Build(string resourceKey, ICommand command)
        {
            var item = Build(resourceKey);
            item.Command = command;
            return item;
        }

        public static MenuItem Build(string resourceKey, RoutedEventHandler click)
        {
            var item = Build(resourceKey);
            item.Click += click;
            return item;
        }

        private static MenuItem Build(string resourceKey)
        {
            var item = new MenuItem();
            // A resource reference, unlike a one-time lookup, updates the header whenever the
            // dictionary holding the key is replaced.
            item.SetResourceReference(HeaderedItemsControl.HeaderProperty, resourceKey);
            return item;
        }
    }
}

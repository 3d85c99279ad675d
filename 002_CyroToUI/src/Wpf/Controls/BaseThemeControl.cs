/*
 * UserControl base whose int constructor hooks Loaded to LoadTheme, while the parameterless one
 * hooks nothing. The int value itself is never read, and LoadTheme's body is empty.
 */
using System.Windows;
using System.Windows.Controls;

namespace CyroTo.UI.Wpf.Controls
{
    public class BaseThemeControl : UserControl
    {
        public BaseThemeControl()
        {
        }

        public BaseThemeControl(int i)
        {
            Loaded += BaseUserControl_Loaded;
        }

        private void BaseUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            LoadTheme();
        }


        private void LoadTheme()
        {
        }
    }
}

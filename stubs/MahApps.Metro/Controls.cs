// Stands in for MahApps.Metro's MahApps.Metro.Controls (MetroWindow with RightWindowCommands, WindowCommands,
// MetroTabItem, HeaderedControlHelper.HeaderFontSize) and its XAML namespace: plain WPF controls, no Metro styling.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]
[assembly: XmlnsPrefix("http://metro.mahapps.com/winfx/xaml/controls", "mah")]

namespace MahApps.Metro.Controls
{
    /// <summary>A window whose right window commands are shown at the top right, above its content.</summary>
    public class MetroWindow : Window
    {
        public static readonly DependencyProperty RightWindowCommandsProperty =
            DependencyProperty.Register(nameof(RightWindowCommands), typeof(WindowCommands), typeof(MetroWindow),
                new PropertyMetadata(null, (d, e) => ((MetroWindow)d).Arrange()));

        public WindowCommands RightWindowCommands
        {
            get => (WindowCommands)GetValue(RightWindowCommandsProperty);
            set => SetValue(RightWindowCommandsProperty, value);
        }

        protected override void OnContentChanged(object oldContent, object newContent)
        {
            base.OnContentChanged(oldContent, newContent);
            Arrange();
        }

        private DockPanel frame;

        // Shows the commands docked on top of the window's own content.
        private void Arrange()
        {
            if (RightWindowCommands == null || Content == frame)
                return;
            var content = Content;
            frame = new DockPanel();
            Content = frame;
            DockPanel.SetDock(RightWindowCommands, Dock.Top);
            RightWindowCommands.HorizontalAlignment = HorizontalAlignment.Right;
            frame.Children.Add(RightWindowCommands);
            if (content is UIElement element)
                frame.Children.Add(element);
            else if (content != null)
                frame.Children.Add(new ContentControl { Content = content });
        }
    }

    /// <summary>A horizontal row of command elements for a window's title area.</summary>
    public class WindowCommands : ItemsControl
    {
        public WindowCommands()
        {
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            ItemsPanel = new ItemsPanelTemplate(panel);
        }
    }

    public class MetroTabItem : TabItem
    {
    }

    /// <summary>Holds the header font size that MahApps' styles read; this stand-in has no styles.</summary>
    public static class HeaderedControlHelper
    {
        public static readonly DependencyProperty HeaderFontSizeProperty =
            DependencyProperty.RegisterAttached("HeaderFontSize", typeof(double), typeof(HeaderedControlHelper),
                new FrameworkPropertyMetadata(SystemFonts.MessageFontSize));

        public static double GetHeaderFontSize(UIElement element) => (double)element.GetValue(HeaderFontSizeProperty);

        public static void SetHeaderFontSize(UIElement element, double value) => element.SetValue(HeaderFontSizeProperty, value);
    }
}

namespace MahApps.Metro.Controls.Dialogs
{
    // The namespace is imported by CalleVia's files; none of its dialog API is used.
    internal static class DialogsNamespace
    {
    }
}

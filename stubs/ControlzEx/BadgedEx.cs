// Stands in for ControlzEx's ControlzEx.BadgedEx: a content control that shows its Badge at the top right corner.
using System.Windows;
using System.Windows.Controls;

namespace ControlzEx
{
    public class BadgedEx : ContentControl
    {
        public static readonly DependencyProperty BadgeProperty =
            DependencyProperty.Register(nameof(Badge), typeof(object), typeof(BadgedEx), new FrameworkPropertyMetadata(null));

        public object Badge
        {
            get => GetValue(BadgeProperty);
            set => SetValue(BadgeProperty, value);
        }

        /// <summary>
        /// The badge here always sits top right; ControlzEx's BadgedEx also offers placement and
        /// other badge settings.
        /// </summary>
        public BadgedEx()
        {
            var grid = new FrameworkElementFactory(typeof(Grid));
            grid.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            var badge = new FrameworkElementFactory(typeof(ContentPresenter));
            badge.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(BadgeProperty));
            badge.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Right);
            badge.SetValue(VerticalAlignmentProperty, VerticalAlignment.Top);
            grid.AppendChild(badge);
            Template = new ControlTemplate(typeof(BadgedEx)) { VisualTree = grid };
        }
    }
}

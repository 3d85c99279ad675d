// Stands in for MaterialDesignThemes.Wpf's PackIcon (Kind), Badged and Snackbar, and maps the MaterialDesign XAML
// namespace. PackIcon shows its kind's name in place of the icon geometry.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]
[assembly: XmlnsPrefix("http://materialdesigninxaml.net/winfx/xaml/themes", "materialDesign")]

namespace MaterialDesignThemes.Wpf
{
    public enum PackIconKind
    {
        Account,
        Cog
    }

    public class PackIcon : ContentControl
    {
        public static readonly DependencyProperty KindProperty =
            DependencyProperty.Register(nameof(Kind), typeof(PackIconKind), typeof(PackIcon),
                new PropertyMetadata(default(PackIconKind), (d, e) => ((PackIcon)d).Content = e.NewValue.ToString()));

        public PackIconKind Kind
        {
            get => (PackIconKind)GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }
    }

    public class Badged : ControlzEx.BadgedEx
    {
    }

    public class Snackbar : Control
    {
    }
}

/*
 * Attached properties that control templates can bind to, so that header icons, separators,
 * backgrounds and margins can be set per element in XAML. Each property follows the standard
 * pattern: a registered DependencyProperty plus static Get and Set wrappers around GetValue and
 * SetValue. The attributes put them under the "CyroTo.UI" category in the designer and show them
 * for HeaderedContentControl and its subclasses. Because each registration fixes the type,
 * SetValue rejects a value of the wrong type, and the getters' casts always match.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CyroTo.UI.Wpf.Controls
{
    public static class HeaderedControlHelper
    {

        /// <summary>
        /// Typed as object, with no default in the metadata, so the default is null. It can hold
        /// any content, such as an image or a geometry.
        /// </summary>
        public static readonly DependencyProperty HeaderIconProperty =
            DependencyProperty.RegisterAttached("HeaderIcon", typeof(object), typeof(HeaderedControlHelper), new UIPropertyMetadata());
        /// <summary>
        /// The nameof pieces join to the literal "CyroTo.UI", so renaming the namespace keeps the
        /// category in step.
        /// </summary>
        [Category(nameof(CyroTo) + "." + nameof(UI))]
        [AttachedPropertyBrowsableForType(typeof(HeaderedContentControl))]
        public static object GetHeaderIcon(UIElement element)
        {
            return element.GetValue(HeaderIconProperty);
        }
        [Category(nameof(CyroTo) + "." + nameof(UI))]
        [AttachedPropertyBrowsableForType(typeof(HeaderedContentControl))]
        public static void SetHeaderIcon(UIElement element, object value)
        {
            element.SetValue(HeaderIconProperty, value);
        }


        /// <summary>
        /// Defaults to false, so a template shows separators only where an element opts in.
        /// </summary>
        public static readonly DependencyProperty IsHeaderSeparatorsProperty =
        DependencyProperty.RegisterAttached("IsHeaderSeparators", typeof(bool), typeof(HeaderedControlHelper), new UIPropertyMetadata(false));
        [Category(nameof(CyroTo) + "." + nameof(UI))]
        [AttachedPropertyBrowsableForType(typeof(HeaderedContentControl))]
        public static bool GetIsHeaderSeparators(UIElement element)
        {
            return (bool)element.GetValue(IsHeaderSeparatorsProperty);
        }
        [Category(nameof(CyroTo) + "." + nameof(UI))]
        [AttachedPropertyBrowsableForType(typeof(HeaderedContentControl))]
        public static void SetIsHeaderSeparators(UIElement element, bool value)
        {
            element.SetValue(IsHeaderSeparatorsProperty, value);
        }

        /// <summary>
        /// Defaults to Brushes.LightGray whenever an element sets no brush of its own.
        /// </summary>
        public static readonly DependencyProperty HeaderSeparatorsGroundProperty =
        DependencyProperty.RegisterAttached("HeaderSeparatorsGround", typeof(Brush), typeof(HeaderedControlHelper), new UIPropertyMetadata(Brushes.LightGray));
        [Category(nameof(CyroTo) + "." + nameof(UI))]
        [AttachedPropertyBrowsableForType(typeof(HeaderedContentControl))]
        public static Brush GetHeaderSeparatorsGround(UIElement element)
        {
            return (Brush)element.GetValue(HeaderSeparatorsGroundProperty);
        }
        [Category(nameof(CyroTo) + "." + nameof(UI))]
        [AttachedPropertyBrowsableForType(typeof(HeaderedContentControl))]
        public static void SetHeaderSeparatorsGround(UIElement element, Brush value)
        {
            element.SetValue(HeaderSeparatorsGroundProperty, value);
        }

        /// <summary>
        /// Defaults to Transparent, so an element that does not set it shows no selection
        /// highlight.
        /// </summary>
        public static readonly DependencyProperty SelectedBackgroundProperty =
        DependencyProperty.RegisterAttached("SelectedBackground", typeof(Brush), typeof(HeaderedControlHelper), new UIPropertyMetadata(Brushes.Transparent));

        [Category(nameof(CyroTo) + "." + nameof(UI))]
        [AttachedPropertyBrowsableForType(typeof(HeaderedContentControl))]
        public static Brush GetSelectedBackground(UIElement element)
        {
            return (Brush)element.GetValue(SelectedBackgroundProperty);
        }
        [Category(nameof(CyroTo) + "." + nameof(UI))]
        [AttachedPropertyBrowsableForType(typeof(HeaderedContentControl))]
        public static void SetSelectedBackground(UIElement element, Brush value)
        {
            element.SetValue(SelectedBackgroundProperty, value);
        }

        /// <summary>
        /// Defaults to a zero Thickness on all four sides.
        /// </summary>
        public static readonly DependencyProperty HeaderMarginProperty =
        DependencyProperty.RegisterAttached("HeaderMargin", typeof(Thickness), typeof(HeaderedControlHelper), new UIPropertyMetadata(new Thickness(0)));

        [Category(nameof(CyroTo) + "." + nameof(UI))]
        [AttachedPropertyBrowsableForType(typeof(HeaderedContentControl))]
        public static Thickness GetHeaderMargin(UIElement element)
        {
            return (Thickness)element.GetValue(HeaderMarginProperty);
        }
        [Category(nameof(CyroTo) + "." + nameof(UI))]
        [AttachedPropertyBrowsableForType(typeof(HeaderedContentControl))]
        public static void SetHeaderMargin(UIElement element, Thickness value)
        {
            element.SetValue(HeaderMarginProperty, value);
        }


    }
    /// <summary>
    /// The same attached-property pattern, applied to tab layout: a content border background and
    /// the margin of the tab strip.
    /// </summary>
    public static class TabControlHelper
    {
        /// <summary>
        /// Defaults to Transparent, so the content border shows what lies behind it until a brush
        /// is set.
        /// </summary>
        public static readonly DependencyProperty ContentBorderBackgroundProperty =
DependencyProperty.RegisterAttached("ContentBorderBackground", typeof(Brush), typeof(TabControlHelper), new UIPropertyMetadata(Brushes.Transparent));
        [Category(nameof(CyroTo) + "." + nameof(UI))]
        [AttachedPropertyBrowsableForType(typeof(HeaderedContentControl))]
        public static Brush GetContentBorderBackground(UIElement element)
        {
            return (Brush)element.GetValue(ContentBorderBackgroundProperty);
        }
        [Category(nameof(CyroTo) + "." + nameof(UI))]
        [AttachedPropertyBrowsableForType(typeof(HeaderedContentControl))]
        public static void SetContentBorderBackground(UIElement element, Brush value)
        {
            element.SetValue(ContentBorderBackgroundProperty, value);
        }

        /// <summary>
        /// Defaults to a zero Thickness, leaving the tab panel unoffset.
        /// </summary>
        public static readonly DependencyProperty TabPanelMarginProperty =
       DependencyProperty.RegisterAttached("TabPanelMargin", typeof(Thickness), typeof(TabControlHelper), new UIPropertyMetadata(new Thickness(0)));

        [Category(nameof(CyroTo) + "." + nameof(UI))]
        [AttachedPropertyBrowsableForType(typeof(HeaderedContentControl))]
        public static Thickness GetTabPanelMargin(UIElement element)
        {
            return (Thickness)element.GetValue(TabPanelMarginProperty);
        }
        [Category(nameof(CyroTo) + "." + nameof(UI))]
        [AttachedPropertyBrowsableForType(typeof(HeaderedContentControl))]
        public static void SetTabPanelMargin(UIElement element, Thickness value)
        {
            element.SetValue(TabPanelMarginProperty, value);
        }
    }
}

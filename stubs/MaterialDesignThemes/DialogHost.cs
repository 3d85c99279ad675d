// Stands in for MaterialDesignThemes.Wpf.DialogHost (Identifier, IsOpen, static Show, CloseDialogCommand) and its
// opened/closing event arguments: shows the dialog content over the host's own content until it is closed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf
{
    public delegate void DialogOpenedEventHandler(object sender, DialogOpenedEventArgs eventArgs);

    public delegate void DialogClosingEventHandler(object sender, DialogClosingEventArgs eventArgs);

    /// <summary>
    /// Has no Session in this stub, unlike MaterialDesign's.
    /// </summary>
    public class DialogOpenedEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Has no Parameter, Session or Cancel, so a closing handler in this stub cannot read the
    /// result or keep the dialog open, as MaterialDesign's can.
    /// </summary>
    public class DialogClosingEventArgs : EventArgs
    {
    }

    public class DialogHost : ContentControl
    {
        private static readonly HashSet<DialogHost> LoadedInstances = new HashSet<DialogHost>();

        /// <summary>Closes the dialog that holds the command target; the parameter becomes the result of Show.</summary>
        public static readonly RoutedCommand CloseDialogCommand = new RoutedCommand();

        public static readonly DependencyProperty IdentifierProperty =
            DependencyProperty.Register(nameof(Identifier), typeof(object), typeof(DialogHost), new PropertyMetadata(null));

        /// <summary>
        /// In this stub, setting IsOpen only shows or hides the layer. Closing this way leaves
        /// Show's task pending and the content set, whereas MaterialDesign's DialogHost ends the
        /// session when IsOpen turns false.
        /// </summary>
        public static readonly DependencyProperty IsOpenProperty =
            DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(DialogHost), new FrameworkPropertyMetadata(false));

        private static readonly DependencyProperty DialogContentProperty =
            DependencyProperty.Register("DialogContent", typeof(object), typeof(DialogHost), new PropertyMetadata(null));

        private TaskCompletionSource<object> session;
        private DialogClosingEventHandler closingHandler;

        public object Identifier
        {
            get => GetValue(IdentifierProperty);
            set => SetValue(IdentifierProperty, value);
        }

        public bool IsOpen
        {
            get => (bool)GetValue(IsOpenProperty);
            set => SetValue(IsOpenProperty, value);
        }

        public DialogHost()
        {
            // The host's content, and over it (while open) a shaded layer that holds the dialog content.
            var grid = new FrameworkElementFactory(typeof(Grid));
            grid.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            var overlay = new FrameworkElementFactory(typeof(Border));
            overlay.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0)));
            overlay.SetBinding(VisibilityProperty, new System.Windows.Data.Binding(nameof(IsOpen))
            {
                RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent,
                Converter = new BooleanToVisibilityConverter()
            });
            var dialog = new FrameworkElementFactory(typeof(ContentPresenter));
            dialog.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(DialogContentProperty));
            dialog.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            dialog.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            overlay.AppendChild(dialog);
            grid.AppendChild(overlay);
            Template = new ControlTemplate(typeof(DialogHost)) { VisualTree = grid };

            CommandBindings.Add(new CommandBinding(CloseDialogCommand, (s, e) => Close(e.Parameter), (s, e) => e.CanExecute = IsOpen));
            Loaded += (s, e) => LoadedInstances.Add(this);
            Unloaded += (s, e) => LoadedInstances.Remove(this);
        }

        public static Task<object> Show(object content, object dialogIdentifier)
            => Show(content, dialogIdentifier, null, null);

        public static Task<object> Show(object content, object dialogIdentifier, DialogOpenedEventHandler openedEventHandler, DialogClosingEventHandler closingEventHandler)
        {
            if (content == null)
                throw new ArgumentNullException(nameof(content));
            var targets = LoadedInstances.Where(h => dialogIdentifier == null || Equals(h.Identifier, dialogIdentifier)).ToList();
            if (targets.Count == 0)
                throw new InvalidOperationException("No loaded DialogHost has an Identifier matching " + dialogIdentifier + ".");
            if (targets.Count > 1)
                throw new InvalidOperationException("Multiple loaded DialogHost instances match " + dialogIdentifier + ".");
            return targets[0].Open(content, openedEventHandler, closingEventHandler);
        }

        private Task<object> Open(object content, DialogOpenedEventHandler openedEventHandler, DialogClosingEventHandler closingEventHandler)
        {
            if (IsOpen)
                throw new InvalidOperationException("DialogHost is already open.");
            session = new TaskCompletionSource<object>();
            closingHandler = closingEventHandler;
            SetValue(DialogContentProperty, content);
            IsOpen = true;
            openedEventHandler?.Invoke(this, new DialogOpenedEventArgs());
            return session.Task;
        }

        private void Close(object parameter)
        {
            if (!IsOpen)
                return;
            closingHandler?.Invoke(this, new DialogClosingEventArgs());
            IsOpen = false;
            ClearValue(DialogContentProperty);
            session.TrySetResult(parameter);
        }
    }
}

/*
 * Shows AT command traffic for the manual category as a rich-text log of at most 101 paragraphs,
 * with its own Clear and Export context menu. Entries arrive through InternalReadWriteLogEvent on
 * a background thread. Only entries carrying LogEventId are taken, and each is handed to the UI
 * thread before being drawn as coloured paragraphs. ManualViewModel publishes its send, receive
 * and error entries with this same id, which is how the two halves meet. The custom menu items are
 * built on the first menu opening and reused after that.
 */
namespace Fenrinix.Products.Plcnet510lib.Modules.NewDeviceSetting.Categories
{
    using Ookii.Dialogs.Wpf;
    using Prism.Events;
    using System;
    using System.IO;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Media;
    using CyroTo.Configurations;
    using CyroTo.UI.Events.Logs;
    using CyroTo.UI.Wpf.Controls;
    using CyroTo.UI.Wpf.Mvvm.ViewModels;
    using Fenrinix.Products.Plcnet510lib.Modules.DeviceSetting.Events;

    /// <summary>
    /// ManualPanel.xaml 的交互逻辑
    /// </summary>
    public partial class ManualPanel : BaseUserControl
    {
        /// <summary>
        /// Shared tag for this log: the subscription filter below accepts only events with this id,
        /// and ManualViewModel stamps every entry it publishes with it.
        /// </summary>
        internal static Guid LogEventId = Guid.Parse("{152FA2CB-A540-42E2-A8CA-B9B7ADED812E}");


        /// <summary>
        /// Set once the custom menu items have been added, so later openings reuse them instead of
        /// adding duplicates.
        /// </summary>
        private bool isCustomAdded = false;
        public ManualPanel(IEventAggregator eventAggregator, ConfigHelper configHelper) : base(eventAggregator, configHelper)
        {
            this.InitializeComponent();
            // Clears whatever the XAML document holds at start, so the log begins empty.
            this.rtbLog.Document.Blocks.Clear();
            this.rtbLog.ContextMenuOpening += this.richTextBox_ContextMenuOpening;
            // The handler runs on a background thread, which is why Log goes through the
            // Dispatcher. The filter drops log events meant for other panels.
            eventAggregator.GetEvent<InternalReadWriteLogEvent>().Subscribe(this.Log, Prism.Events.ThreadOption.BackgroundThread, true, e => e.Id.Equals(LogEventId));
        }

        /// <summary>
        /// Picks the language dictionary by lowercased name, so "EN" and "en" both load the file
        /// en.xaml from this assembly's resources.
        /// </summary>
        protected override ResourceDictionary[] LangSettingChanged(string lang)
        {
            return new[]
            {
                    new ResourceDictionary
                    {
                        Source = new Uri($"/Fenrinix.Products.Plcnet510lib;component/Resources/Language/{lang.ToLower()}.xaml", UriKind.Relative)
                    }
                };
        }
        /// <summary>
        /// Replaces the default text-box menu with Clear and Export, then opens it by hand and
        /// marks the event handled so WPF does not show its own menu.
        /// </summary>
        private void richTextBox_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Ignores openings raised by anything other than a RichTextBox.
            if (!(sender is RichTextBox r)) return;

            ContextMenu c = r.ContextMenu;

            if (!this.isCustomAdded)
            {
                // Drops the existing items so that only the two custom entries remain.
                this.rtbLog.ContextMenu.Items.Clear();
                var clear = MenuItemBuilder.Build("Dict_Clear", this.ClearClick);
                clear.Icon = new Image()
                {
                    Source = new DrawingImage()
                    {
                        Drawing = new GeometryDrawing()
                        {
                            Brush = (SolidColorBrush)Application.Current.FindResource("MaterialDesignBody"),
                            Geometry = Geometry.Parse("M16,8.0000272L18,8.0000272 18,27.000028 16,27.000028z M11,8.0000272L13,8.0000272 13,27.000028 11,27.000028z M6.0000005,8.0000272L8.0000005,8.0000272 8.0000005,27.000028 6.0000005,27.000028z M2.9990063,5.0000274L2.9990063,30.000026 20.999983,30.000026 20.999006,5.0000274z M13.771989,1.9959999L10.198989,2.0000001C10.158989,2.025,9.9989892,2.241,9.9989892,2.6000001L9.9989892,3.0000258 13.998989,3.0000258 13.998989,2.6000001C13.998989,2.241,13.838988,2.025,13.771989,1.9959999z M10.198989,0L13.798988,0C15.031989,0,15.998989,1.142,15.998989,2.6000001L15.998989,3.0000258 22.999006,3.0000258 24,3.0000272 24,5.0000274 22.999006,5.0000274 22.999006,30.000026C22.999006,31.102992,22.102034,32.000026,20.999006,32.000026L2.9990063,32.000026C1.895979,32.000026,0.99900633,31.102992,0.9990066,30.000026L0.9990066,5.0000274 0,5.0000274 0,3.0000272 0.9990066,3.0000272 7.9989887,3.0000258 7.9989887,2.6000001C7.9989887,1.142,8.9659887,0,10.198989,0z")
                        }
                    }
                };
                this.rtbLog.ContextMenu.Items.Add(clear);

                var export = MenuItemBuilder.Build("Dict_Export", this.ExportClick);
                export.Icon = new Image()
                {
                    Source = new DrawingImage()
                    {
                        Drawing = new GeometryDrawing()
                        {
                            Brush = (SolidColorBrush)Application.Current.FindResource("MaterialDesignBody"),
                            Geometry = Geometry.Parse("M7.9999733,21.999969L7.9999733,29.999969 10.999944,29.999969 10.999944,23.999994 12.999944,23.999994 12.999944,29.999969 19.999973,29.999969 19.999973,21.999969z M7.9999437,2.9999943L7.9999437,14.999994 23.999945,14.999994 23.999945,2.9999943z M2.5,2C2.224,2,1.9999998,2.2250004,2,2.5L2,27.434 5.9999733,29.833797 5.9999733,19.999969 21.999973,19.999969 21.999973,30 29.5,30C29.775,30,30,29.775,30,29.5L30,2.5C30,2.2250004,29.775,2,29.5,2L25.999945,2 25.999945,16.999994 5.9999442,16.999994 5.9999442,2z M2.5,0L29.5,0C30.879,0,32,1.1210003,32,2.5L32,29.5C32,30.879,30.879,32,29.5,32L5.7219996,32 0,28.566 0,2.5C0,1.1210003,1.1209998,0,2.5,0z")
                        }
                    }
                };
                this.rtbLog.ContextMenu.Items.Add(export);
                this.isCustomAdded = true;
            }

            // Anchors the menu to the text box before opening it, so it appears there.
            c.PlacementTarget = r;
            c.IsOpen = true;
            e.Handled = true;
        }

        /// <summary>
        /// Removes every paragraph; new log entries keep arriving afterwards.
        /// </summary>
        private void ClearClick(object sender, RoutedEventArgs e)
        {
            this.rtbLog.Document.Blocks.Clear();
        }
        /// <summary>
        /// Saves the whole log as plain text, so colours and bold are lost, to a file the user
        /// picks; a cancelled dialog writes nothing.
        /// </summary>
        private void ExportClick(object sender, RoutedEventArgs e)
        {
            TextRange range = new TextRange(this.rtbLog.Document.ContentStart, this.rtbLog.Document.ContentEnd);

            var dialog = new VistaSaveFileDialog
            {
                Filter = "Text files (*.log)|*.log|All files (*.*)|*.*",
                DefaultExt = "log",
            };

            if (dialog.ShowDialog(Application.Current.MainWindow).Value)
            {
                // FileMode.Create overwrites an existing file of the same name.
                using (FileStream fileStream = new FileStream(dialog.FileName, FileMode.Create))
                {
                    range.Save(fileStream, DataFormats.Text);
                    fileStream.Close();
                }
            }
        }

        /// <summary>
        /// Turns one log event into one paragraph. A gray placeholder starts each line, followed by
        /// each inline in its own colour, bold where flagged.
        /// </summary>
        private void Log(EventBasedLogEventArgs e)
        {
            this.rtbLog.Dispatcher.Invoke(new Action(() =>
            {
                // Keeps the log bounded. At 101 paragraphs the oldest is removed before the new
                // one is added, so the count stays at 101.
                if (this.rtbLog.Document.Blocks.Count > 100)
                {
                    this.rtbLog.Document.Blocks.Remove(this.rtbLog.Document.Blocks.FirstBlock);
                }
                Paragraph paragraph = new Paragraph();
                // Gray prefix written at the start of the entry and of each following line.
                string place = e.BeginPlaceholder;
                paragraph.Inlines.Add(new Run(place)
                {
                    Foreground = new SolidColorBrush(Colors.Gray)
                });
                int i = 0;
                foreach (var l in e.InLines)
                {
                    Inline inline = new Run(l.Text)
                    {
                        Foreground = new SolidColorBrush(l.Foreground)
                    };
                    if (l.Bold) inline = new Bold(inline);
                    paragraph.Inlines.Add(inline);
                    // Non-Block inlines end their line. Block inlines leave the next inline on the
                    // same line with no new prefix.
                    if (!l.Block)
                    {
                        paragraph.Inlines.Add(new LineBreak());
                        // No prefix after the last inline. For three non-Block lines this gives:
                        // prefix, L1, break, prefix, L2, break, prefix, L3, break.
                        if (i < e.InLines.Count - 1)
                        {
                            paragraph.Inlines.Add(new Run(place)
                            {
                                Foreground = new SolidColorBrush(Colors.Gray)
                            });
                        }
                    }
                    i++;
                }
                this.rtbLog.Document.Blocks.Add(paragraph);
                // Keeps the newest entry in view.
                this.rtbLog.ScrollToEnd();
            }));
        }
    }
}

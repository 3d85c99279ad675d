/*
 * Shows a scrolling, colour-coded log of the AT command traffic produced by the manual command
 * view model. Log entries arrive as InternalReadWriteLogEvent messages on a background thread,
 * filtered to this panel's LogEventId. Log marshals each entry onto the UI thread and turns it
 * into one paragraph. The log's context menu is replaced on first opening with two entries: Clear
 * empties the document, and Export writes its plain text to a file the user chooses.
 */
using CyroTo.Configurations;
using CyroTo.UI.Events.Logs;
using CyroTo.UI.Wpf.Controls;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Ookii.Dialogs.Wpf;
using CyroTo.UI.Wpf.Mvvm.ViewModels;
using System.IO;
using Prism.Events;
using Fenrinix.Products.Plcnet210lib.Modules.DeviceSetting.Events;

namespace Fenrinix.Products.Plcnet210lib.Modules.NewDeviceSetting.Categories
{
    /// <summary>
    /// ManualPanel.xaml 的交互逻辑
    /// </summary>
    public partial class ManualPanel : BaseUserControl
    {
        /// <summary>
        /// Shared tag for log events: ManualViewModel stamps every event it publishes with this
        /// Guid, and the subscription filter below accepts only events carrying it, so other
        /// producers of the same event type do not show up here.
        /// </summary>
        internal static Guid LogEventId = Guid.Parse("{152FA2CB-A540-42E2-A8CA-B9B7ADED812E}");

        /// <summary>
        /// Becomes true once the custom context menu items have been built, so later openings reuse
        /// them instead of building them again.
        /// </summary>
        private bool isCustomAdded;

        public ManualPanel(IEventAggregator eventAggregator, ConfigHelper configHelper) : base(eventAggregator, configHelper)
        {
            InitializeComponent();

            // Starts with an empty document so that only paragraphs added by Log appear.
            rtbLog.Document.Blocks.Clear();
            rtbLog.ContextMenuOpening += richTextBox_ContextMenuOpening;

            // Prism delivers matching events on a background thread, which is why Log must
            // dispatch to the UI thread; the true argument keeps a strong reference to this
            // subscriber.
            eventAggregator.GetEvent<InternalReadWriteLogEvent>().Subscribe(Log, ThreadOption.BackgroundThread, true, e => { return e.Id.Equals(LogEventId); });
        }


        /// <summary>
        /// Supplies the language dictionary for this control, e.g. lang "EN-US" loads
        /// component/Resources/Language/en-us.xaml, since the name is lower-cased before building
        /// the relative pack Uri.
        /// </summary>
        protected override ResourceDictionary[] LangSettingChanged(string lang)
        {
            ResourceDictionary langDic = new ResourceDictionary();
            langDic.Source = new Uri("/Fenrinix.Products.Plcnet210lib;component/Resources/Language/" + lang.ToLower() + ".xaml", UriKind.Relative);
            return new ResourceDictionary[] { langDic };
        }

        /// <summary>
        /// Takes over the opening of the RichTextBox context menu, so the menu declared for rtbLog
        /// must already exist.
        /// </summary>
        private void richTextBox_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            RichTextBox rtb = sender as RichTextBox;
            if (rtb == null)
            {
                return;
            }

            ContextMenu contextMenu = rtb.ContextMenu;

            if (!isCustomAdded)
            {
                // Removes whatever items the menu already had, so only Clear and Export are shown.
                rtbLog.ContextMenu.Items.Clear();
                #region Clear
                var clearItem = MenuItemBuilder.Build("Dict_Clear", ClearClick);

                clearItem.Icon = new Image
                {
                    Source =
                        new DrawingImage(
                            new GeometryDrawing
                            {
                                Brush = (SolidColorBrush)Application.Current.FindResource("MaterialDesignBody"),
                                Geometry =
                                    Geometry.Parse("M16,8.0000272L18,8.0000272 18,27.000028 16,27.000028z M11,8.0000272L13,8.0000272 13,27.000028 11,27.000028z M6.0000005,8.0000272L8.0000005,8.0000272 8.0000005,27.000028 6.0000005,27.000028z M2.9990063,5.0000274L2.9990063,30.000026 20.999983,30.000026 20.999006,5.0000274z M13.771989,1.9959999L10.198989,2.0000001C10.158989,2.025,9.9989892,2.241,9.9989892,2.6000001L9.9989892,3.0000258 13.998989,3.0000258 13.998989,2.6000001C13.998989,2.241,13.838988,2.025,13.771989,1.9959999z M10.198989,0L13.798988,0C15.031989,0,15.998989,1.142,15.998989,2.6000001L15.998989,3.0000258 22.999006,3.0000258 24,3.0000272 24,5.0000274 22.999006,5.0000274 22.999006,30.000026C22.999006,31.102992,22.102034,32.000026,20.999006,32.000026L2.9990063,32.000026C1.895979,32.000026,0.99900633,31.102992,0.9990066,30.000026L0.9990066,5.0000274 0,5.0000274 0,3.0000272 0.9990066,3.0000272 7.9989887,3.0000258 7.9989887,2.6000001C7.9989887,1.142,8.9659887,0,10.198989,0z")
                            }
                        )
                };
                rtbLog.ContextMenu.Items.Add(clearItem);
                #endregion
                #region Export
                var exportItem = MenuItemBuilder.Build("Dict_Export", ExportClick);
                exportItem.Icon = new Image
                {
                    Source =
                        new DrawingImage(
                            new GeometryDrawing
                            {
                                Brush = (SolidColorBrush)Application.Current.FindResource("MaterialDesignBody"),
                                Geometry =
                                    Geometry.Parse("M7.9999733,21.999969L7.9999733,29.999969 10.999944,29.999969 10.999944,23.999994 12.999944,23.999994 12.999944,29.999969 19.999973,29.999969 19.999973,21.999969z M7.9999437,2.9999943L7.9999437,14.999994 23.999945,14.999994 23.999945,2.9999943z M2.5,2C2.224,2,1.9999998,2.2250004,2,2.5L2,27.434 5.9999733,29.833797 5.9999733,19.999969 21.999973,19.999969 21.999973,30 29.5,30C29.775,30,30,29.775,30,29.5L30,2.5C30,2.2250004,29.775,2,29.5,2L25.999945,2 25.999945,16.999994 5.9999442,16.999994 5.9999442,2z M2.5,0L29.5,0C30.879,0,32,1.1210003,32,2.5L32,29.5C32,30.879,30.879,32,29.5,32L5.7219996,32 0,28.566 0,2.5C0,1.1210003,1.1209998,0,2.5,0z")
                            }
                        )
                };
                rtbLog.ContextMenu.Items.Add(exportItem);
                #endregion
                // Set only after both items are added, so the build runs on the first opening
                // alone.
                isCustomAdded = true;
            }

            // The menu is opened by hand and the event is marked handled, so WPF does not also run
            // its own default menu opening.
            contextMenu.PlacementTarget = rtb;
            contextMenu.IsOpen = true;
            e.Handled = true;
        }

        /// <summary>
        /// Dropping every block empties the log; new entries from Log then start again from a count
        /// of zero.
        /// </summary>
        private void ClearClick(object sender, RoutedEventArgs e)
        {
            rtbLog.Document.Blocks.Clear();
        }


        private void ExportClick(object sender, RoutedEventArgs e)
        {
            // The range spans the whole document, so the export holds every paragraph still kept,
            // which is at most 101 after trimming in Log.
            TextRange textRange = new TextRange(rtbLog.Document.ContentStart, rtbLog.Document.ContentEnd);
            VistaSaveFileDialog vistaSaveFileDialog = new VistaSaveFileDialog();
            vistaSaveFileDialog.Filter = "Text files (*.log)|*.log|All files (*.*)|*.*";
            vistaSaveFileDialog.DefaultExt = "log";
            // The file is written only when the dialog reports that the user confirmed a file
            // name.
            if (vistaSaveFileDialog.ShowDialog(Application.Current.MainWindow).Value)
            {
                // FileMode.Create overwrites an existing file of the same name instead of
                // appending to it.
                using (FileStream fileStream = new FileStream(vistaSaveFileDialog.FileName, FileMode.Create))
                {
                    // Saving as DataFormats.Text keeps only the characters, so colours and bold
                    // formatting are lost in the exported file.
                    textRange.Save(fileStream, DataFormats.Text);
                    fileStream.Close();
                }
            }
        }

        /// <summary>
        /// Runs on a background thread. All document work happens inside Dispatcher.Invoke, which
        /// blocks the publishing thread until the UI thread has appended the entry.
        /// </summary>
        private void Log(EventBasedLogEventArgs e)
        {
            rtbLog.Dispatcher.Invoke(() =>
            {
                // Caps the log. When 101 blocks exist, the oldest is removed before the new one is
                // added, so the count stays at 101.
                if (rtbLog.Document.Blocks.Count > 100)
                {
                    //防止FirstBlock为空报错，刚好确认Blocks是不是空的
                    rtbLog.Document.Blocks.Remove(rtbLog.Document.Blocks.FirstBlock);
                }
                Paragraph paragraph = new Paragraph();
                // The gray prefix from the event starts the paragraph and is repeated at the start
                // of each later line.
                string prefix = e.BeginPlaceholder;
                paragraph.Inlines.Add(
                    new Run(prefix)
                    {
                        Foreground = new SolidColorBrush(Colors.Gray)
                    }
                );
                // Index used to spot the last inline, so no dangling prefix is written after the
                // final line break.
                int i = 0;
                foreach (LogEventInline item in e.InLines)
                {
                    Inline inline = new Run(item.Text)
                    {
                        Foreground = new SolidColorBrush(item.Foreground)
                    };
                    if (item.Bold)
                    {
                        inline = new Bold(inline);
                    }
                    paragraph.Inlines.Add(inline);
                    // An inline with Block false ends its line. For three such inlines A, B and C
                    // the paragraph reads prefix A, break, prefix B, break, prefix C, break. With
                    // Block true, the next inline continues on the same line with no break and no
                    // prefix.
                    if (!item.Block)
                    {
                        paragraph.Inlines.Add(new LineBreak());
                        if (i < e.InLines.Count - 1)
                        {
                            paragraph.Inlines.Add(
                                new Run(prefix)
                                {
                                    Foreground = new SolidColorBrush(Colors.Gray)
                                }
                            );
                        }
                    }
                    i++;
                }
                rtbLog.Document.Blocks.Add(paragraph);
                // Keeps the newest entry in view after each append.
                rtbLog.ScrollToEnd();
            });
        }
    }
}

/*
 * Shows a scrolling, coloured log for a device-settings panel, fed by log events from other parts
 * of the program. The constructor subscribes Log to InternalReadWriteLogEvent on a background
 * thread and accepts only events tagged with LogEventId. Log hands its work to the rich text box's
 * dispatcher, trims the oldest entry and adds one paragraph per event. LangSettingChanged supplies
 * the language resource dictionary whenever the language changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

using Prism.Events;
using CyroTo.Configurations;
using CyroTo.UI.Wpf.Controls;
using CyroTo.UI.Events.Logs;
using Fenrinix.Products.Plcnet210lib.Modules.DeviceSetting.Events;

namespace Fenrinix.Products.Plcnet210lib.Modules.DeviceSetting
{
    public partial class DeviceSettingPanel : BaseUserControl
    {
        /// <summary>
        /// Publishers must tag their events with this exact Guid; events with any other Id never
        /// reach Log.
        /// </summary>
        internal static Guid LogEventId = Guid.Parse("{3F8CF884-1CA4-49F4-87AC-5DD349282DDE}");

        private readonly IEventAggregator eventAggregator;

        public DeviceSettingPanel(IEventAggregator eventAggregator, ConfigHelper configHelper)
            : base(eventAggregator, configHelper)
        {
            this.InitializeComponent();

            this.eventAggregator = eventAggregator ?? throw new ArgumentNullException(nameof(eventAggregator));

            // With keepSubscriberReferenceAlive set to false, Prism holds this panel only weakly.
            // Handlers run on a background thread, which is why Log goes through the dispatcher.
            this.eventAggregator.GetEvent<InternalReadWriteLogEvent>().Subscribe(this.Log, ThreadOption.BackgroundThread, false, e => e.Id.Equals(LogEventId));
        }

        protected override ResourceDictionary[] LangSettingChanged(string lang)
        {
            // The language code is lower-cased into a relative resource path in this assembly, so
            // "EN-US" loads .../Language/en-us.xaml.
            ResourceDictionary panelresdict = new ResourceDictionary() { Source = new Uri("/Fenrinix.Products.Plcnet210lib;component/Resources/Language/" + lang.ToLower() + ".xaml", UriKind.Relative) };
            return new ResourceDictionary[] { panelresdict };
        }

        private void Log(EventBasedLogEventArgs e)
        {
            // Invoke blocks the publishing background thread until the paragraph has been added on
            // the UI thread.
            this.rtbLog.Dispatcher.Invoke(() =>
            {
                // Only one block is removed per call. Above 100 blocks the document drops its
                // oldest block before adding, so it stays at about 101 paragraphs.
                if (this.rtbLog.Document.Blocks.Count > 100)
                    this.rtbLog.Document.Blocks.Remove(this.rtbLog.Document.Blocks.FirstBlock);

                var paragraph = new System.Windows.Documents.Paragraph();
                // One timestamp, taken when the event is handled, is shared by every line the
                // event produces.
                string time = DateTimeOffset.Now.ToString() + "  ";
                paragraph.Inlines.Add(new Run(time) { Foreground = new SolidColorBrush(Colors.Gray) });

                int index = 0;
                foreach (var item in e.InLines)
                {
                    Inline inline = new Run(item.Text) { Foreground = new SolidColorBrush(item.Foreground) };
                    if (item.Bold)
                        inline = new Bold(inline);

                    paragraph.Inlines.Add(inline);
                    // Items with Block set stay on the current line. Any other item ends the line,
                    // and a fresh gray timestamp starts the next one.
                    if (!item.Block)
                    {
                        paragraph.Inlines.Add(new LineBreak());

                        if (index < e.InLines.Count) //最大情况
                            paragraph.Inlines.Add(new Run(time) { Foreground = new SolidColorBrush(Colors.Gray) });
                    }

                    index++;
                }

                this.rtbLog.Document.Blocks.Add(paragraph);
                this.rtbLog.ScrollToEnd();
            });
        }
    }
}

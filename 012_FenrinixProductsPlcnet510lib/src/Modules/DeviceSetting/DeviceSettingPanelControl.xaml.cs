/*
 * Shows log events in a rich text box, each as one paragraph with a gray timestamp prefix. The
 * constructor subscribes to InternalReadWriteLogEvent, filtered to LogEventId. Log moves the work
 * onto the box's dispatcher, drops the oldest paragraph once the document holds more than 100, and
 * builds the new paragraph from the event's inlines. A module definition marked Enable = false
 * registers this view with DeviceSettingPanelViewModel.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Prism.Events;
using CyroTo.UI.Wpf.Controls;
using CyroTo.Configurations;
using System.Net.NetworkInformation;
using CyroTo.MEF.Abstractions.Modules;
using Fenrinix.Products.Plcnet510lib.Modules.Categories;
using CyroTo.Utils.Extensions;
using CyroTo.Models.ATCommands;
using CyroTo.UI;
using CyroTo.UI.Wpf.Mvvm.Models;
using CyroTo.UI.Wpf.Domain;
using Fenrinix.Products.Plcnet510lib.Modules.DeviceSetting.Events;
using CyroTo.UI.Events.Logs;
using CyroTo.UI.Events;
using System.Windows.Threading;
using CyroTo.Events;

namespace Fenrinix.Products.Plcnet510lib.Modules.DeviceSetting
{
    public partial class DeviceSettingPanel : BaseUserControl
    {
        /// <summary>
        /// Only log events whose Id equals this value reach Log, so publishers must use this same
        /// Guid to write into this panel.
        /// </summary>
        internal static Guid LogEventId = Guid.Parse("{3F8CF884-1CA4-49F4-87AC-5DD349282DDE}");

        private readonly IEventAggregator eventAggregator;

        public DeviceSettingPanel(IEventAggregator eventAggregator, ConfigHelper configHelper) : base(eventAggregator, configHelper)
        {
            InitializeComponent();
            this.eventAggregator =eventAggregator ?? throw new ArgumentNullException(nameof(eventAggregator));

            // The handler runs on the publisher's thread, which is why Log marshals to the
            // dispatcher; passing false holds the subscription by weak reference.
            this.eventAggregator.GetEvent<InternalReadWriteLogEvent>().Subscribe(Log, ThreadOption.PublisherThread, false, e => e.Id.Equals(LogEventId));
        }

        protected override ResourceDictionary[] LangSettingChanged(string lang)
        {
            // The language code is lowercased to build the resource path, e.g. "EN-US" loads
            // Language/en-us.xaml.
            return [new ResourceDictionary() { Source = new Uri($"/Fenrinix.Products.Plcnet510lib;component/Resources/Language/{lang.ToLower()}.xaml", UriKind.Relative) }];
        }

        private void Log(EventBasedLogEventArgs e)
        {
            // Invoke is synchronous, so the publisher waits until the paragraph has been added.
            this.rtbLog.Dispatcher.Invoke(() =>
            {
                // The count is checked before adding, so the document settles at 101 paragraphs:
                // 101 becomes 100 after the removal and 101 again after the add.
                if (rtbLog.Document.Blocks.Count > 100)
                {
                    rtbLog.Document.Blocks.Remove(rtbLog.Document.Blocks.FirstBlock);
                }

                var paragraph = new Paragraph();
                // The timestamp is taken once, so every line of one paragraph shows the same time.
                var prefix = DateTimeOffset.Now.ToString() + "  ";

                paragraph.Inlines.Add(new Run(prefix)
                {
                    Foreground = new SolidColorBrush(Colors.Gray)
                });

                int eCounter = 0;
                foreach (var ie in e.InLines)
                {
                    Inline inLine = new Run(ie.Text)
                    {
                        Foreground = new SolidColorBrush(ie.Foreground)
                    };

                    if (ie.Bold)
                    {
                        inLine = new Bold(inLine);
                    }

                    paragraph.Inlines.Add(inLine);
                    // A non-block inline ends its line, and a new prefix follows only if more
                    // inlines remain; e.g. inlines A(block), B, C give "prefix A B", "prefix C"
                    // and a trailing line break.
                    if (!ie.Block)
                    {
                        paragraph.Inlines.Add(new LineBreak());
                        if (eCounter < e.InLines.Count - 1)
                        {
                            paragraph.Inlines.Add(new Run(prefix)
                            {
                                Foreground = new SolidColorBrush(Colors.Gray)
                            });
                        }
                    }
                    eCounter++;
                }

                rtbLog.Document.Blocks.Add(paragraph);
                rtbLog.ScrollToEnd();
            });
        }
    }

    [Obsolete("弃用")]
    [Module(Id = 2, Sort = 1, Name = "Main_Tab_Header_Setting", Enable = false, ViewModelType = typeof(DeviceSettingPanelViewModel), ViewType = typeof(DeviceSettingPanel))]
    public class DeviceSettingPanelDefinition : ModuleDefinition
    {
    }
}

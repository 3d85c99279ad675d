/*
 * Dialog that shows a rolling, timestamped log in a RichTextBox. Each instance owns a private
 * EventAggregator, so only callers holding this dialog's LogEvent can publish to it. Published
 * entries arrive on a background thread, and Log marshals them onto rtbLog's dispatcher.
 */
using Prism.Events;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using CyroTo.UI.Abstractions;
using CyroTo.UI.Events.Logs;

namespace CyroTo.UI.Wpf.Controls.Dialogs
{
	/// <summary>
	/// EventBasedLogDialog.xaml 的交互逻辑
	/// </summary>
	public partial class EventBasedLogDialog : BasePopupControl
	{

		private readonly IEventAggregator internalEventAggregator;
		public string Caption
        {
            get => txt_Caption.Text;
            // Only the setter is marshalled through Application.Current.Invoke; the getter reads
            // the TextBlock directly and so belongs on the UI thread.
            set => Application.Current.Invoke(() => txt_Caption.Text = value);
        }
        public EventBasedLogDialog()
        {
            InitializeComponent();
			internalEventAggregator = new EventAggregator();
			internalEventAggregator.GetEvent<InternalEventBasedLogEvent>().Subscribe(Log, ThreadOption.BackgroundThread);

		}

		public IEventBasedLogEvent LogEvent { get => internalEventAggregator.GetEvent<InternalEventBasedLogEvent>(); }
		private void Log(EventBasedLogEventArgs e)
        {
			rtbLog.Dispatcher.Invoke(() =>
			{
				// Removes at most one block per call before adding one, so the count stays at most
				// 101: 101 drops to 100, then the new paragraph makes it 101 again.
				if (rtbLog.Document.Blocks.Count > 100)
				{
                    rtbLog.Document.Blocks.Remove(rtbLog.Document.Blocks.FirstBlock);
                }
				var p = new Paragraph();
				// Captured once per call, so every line in this paragraph shares the same
				// timestamp.
				var dt =DateTimeOffset.Now.ToString() + "  ";
				p.Inlines.Add(new Run(dt)
				{
					Foreground = new SolidColorBrush(Colors.Gray)
				});
				var i = 0;
				foreach (var v in e.InLines)
                {
					Inline res = new Run(v.Text)
					{
						Foreground = new SolidColorBrush(v.Foreground)
					};
					if (v.Bold)
					{
						res = new Bold(res);
					}
					p.Inlines.Add(res);
					// A Block segment continues the current line. Otherwise a break ends the line,
					// and a new timestamp starts the next line unless this was the last segment.
					// For example, A (Block), B, C gives "dt AB", then "dt C".
					if (v.Block == false)
					{
						p.Inlines.Add(new LineBreak());
						if (i < e.InLines.Count - 1)
						{
							p.Inlines.Add(new Run(dt)
							{
								Foreground = new SolidColorBrush(Colors.Gray)
							});
						}
                    }

					i++;
				}

				rtbLog.Document.Blocks.Add(p);
				rtbLog.ScrollToEnd();
			});

		}
	}

	/// <summary>
	/// Its explicit IEventBasedLogEvent.Publish forwards to PubSubEvent.Publish, which is how
	/// LogEvent callers reach Log.
	/// </summary>
	class InternalEventBasedLogEvent : PubSubEvent<EventBasedLogEventArgs>, IEventBasedLogEvent
    {
        void IEventBasedLogEvent.Publish(EventBasedLogEventArgs payload)
        {
            Publish(payload);
        }
    }
}

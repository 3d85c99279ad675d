/*
 * Builds a single-piece log entry. A prefix with the humanized direction and the local time to the
 * millisecond goes into BeginPlaceholder. The title, with escapes made visible, is coloured by
 * trace level.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;

using Humanizer;

using CyroTo.Events;
using CyroTo.Utils;

namespace CyroTo.UI.Events.Logs
{
    public class SimpleRecvSendedLogEventArgs : EventBasedLogEventArgs
    {
        public SimpleRecvSendedLogEventArgs(Guid id, MessageDirection direction, string title, TraceType logType)
            : base(id)
        {
            // The time part reads, for example, 14:03:07.250, taken when the entry is built.
            BeginPlaceholder = $">[{direction.Humanize()}][{DateTimeOffset.Now:HH:mm:ss.fff}]:";
            var lines = new List<LogEventInline>()
            {
                new LogEventTextBlock(bold: false, TextUtil.ReplaceToEscapes(title), GetColor(logType))
            };

            InLines = lines.ToImmutableList();
        }
    }
}

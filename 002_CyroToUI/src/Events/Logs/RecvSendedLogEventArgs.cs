/*
 * Builds a detailed log entry for a received or sent message. It holds a bold level tag coloured
 * by trace type, the direction with the title, and the message. Optionally it adds the raw text
 * with escapes made visible and the bytes of that text in hex. Each extra section is preceded by
 * an empty line piece.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Windows;
using System.Windows.Media;

using CyroTo.Events;
using CyroTo.Utils;
using CyroTo.UI.Wpf;

namespace CyroTo.UI.Events.Logs
{
    public class RecvSendedLogEventArgs : EventBasedLogEventArgs
    {
        public RecvSendedLogEventArgs(Guid id, MessageDirection direction, string title, string message, string raw, System.Text.Encoding encoding, TraceType logType, bool hex = true)
            : base(id)
        {
            // Body text colour comes from the MaterialDesignBody resource, which the cast requires
            // to be a SolidColorBrush.
            Color color = ((SolidColorBrush)Application.Current.FindResourceSafe("MaterialDesignBody")).Color;

            var lines = new List<LogEventInline>()
            {
                new LogEventTextBlock(true, $"[{Enum.GetName(typeof(TraceType), logType)}]",GetColor(logType)),
                new LogEventTextBlock(false, $@"{Enum.GetName(typeof(MessageDirection),direction)}[{title}]:", color),
                new LogEventTextBlock(false, message, color)
            };

            // The raw section is skipped for null or empty raw.
            if (!string.IsNullOrEmpty(raw))
            {
                lines.Add(new LogEventTextLine(false, "", color));
                lines.Add(new LogEventTextBlock(false, TextUtil.ReplaceToEscapes(raw), color));
            }

            if (hex)
            {
                lines.Add(new LogEventTextLine(false, "", color));
                // This runs even when raw is null or empty, then giving "[]". The encoding must be
                // non-null whenever hex is true, because it turns the raw text into bytes.
                lines.Add(new LogEventTextBlock(false, $"[{ByteArrayUtil.ToHexString(encoding.GetBytes(raw ?? string.Empty))}]", color));
            }

            InLines = lines.ToImmutableList();
        }
    }
}

/*
 * Base payload for a log entry: an id, an optional leading placeholder text and an immutable run
 * of inline text pieces. The constructor is protected, so derived types fill BeginPlaceholder and
 * InLines themselves. They share GetColor to colour text by trace level.
 */
using System;
using System.Collections.Immutable;
using System.Windows.Media;

using CyroTo.Events;

namespace CyroTo.UI.Events.Logs
{
    public class EventBasedLogEventArgs
    {
        protected EventBasedLogEventArgs(Guid id)
        {
            Id = id;
        }

        public Guid Id { get; }
        /// <summary>
        /// Stays null unless a derived constructor sets it.
        /// </summary>
        public string BeginPlaceholder { get; protected set; }
        /// <summary>
        /// Filled by derived constructors; null if one never assigns it.
        /// </summary>
        public ImmutableList<LogEventInline> InLines { get; protected set; }

        /// <summary>
        /// Fatal and Error share red. Verbose and any unlisted value fall through to gray.
        /// </summary>
        protected static Color GetColor(TraceType traceType)
        {
            Color color;
            switch (traceType)
            {
                case TraceType.Fatal:
                case TraceType.Error:
                    color = Colors.Red;
                    break;
                case TraceType.Warning:
                    color = Colors.OrangeRed;
                    break;
                case TraceType.Information:
                    color = Colors.Green;
                    break;
                case TraceType.Verbose:
                default:
                    color = Colors.Gray;
                    break;
            }

            return color;
        }
    }
}

/*
 * Base for one formatted piece of log text. Boldness, text and colour are fixed at construction,
 * and subclasses only decide the Block flag.
 */
using System;
using System.Windows.Media;

namespace CyroTo.UI.Events.Logs
{
    public abstract class LogEventInline
    {
        public abstract bool Block { get; }
        public bool Bold { get; }
        public string Text { get; }
        public Color Foreground { get; }

        protected LogEventInline(bool bold, string text, Color foreground)
        {
            Bold = bold;
            // Null text is rejected, but an empty string is allowed and serves as a separator
            // piece.
            Text = text ?? throw new ArgumentNullException(nameof(text));
            Foreground = foreground;
        }
    }
}

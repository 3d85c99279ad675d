/*
 * Log text piece whose Block flag is false. With empty text it separates blocks.
 */
using System.Windows.Media;

namespace CyroTo.UI.Events.Logs
{
    public class LogEventTextLine : LogEventInline
    {
        public LogEventTextLine(bool bold, string text, Color foreground)
            : base(bold, text, foreground)
        {
        }

        public override bool Block => false;
    }
}

/*
 * Log text piece whose Block flag is true.
 */
using System.Windows.Media;

namespace CyroTo.UI.Events.Logs
{
    public class LogEventTextBlock : LogEventInline
    {
        public LogEventTextBlock(bool bold, string text, Color foreground)
            : base(bold, text, foreground)
        {
        }

        public override bool Block => true;
    }
}

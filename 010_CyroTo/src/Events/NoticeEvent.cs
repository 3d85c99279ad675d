/*
 * Prism event carrying a single notice text for subscribers to handle.
 */
using Prism.Events;

namespace CyroTo.Events
{
    public class NoticeEvent : PubSubEvent<NoticeEventArgs>
    {
    }

    public class NoticeEventArgs
    {
        public NoticeEventArgs(string content)
        {
            Content = content;
        }

        public string Content { get; }
    }
}

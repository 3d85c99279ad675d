/*
 * Prism pub-sub event whose payload carries a browser id, an HTTP status code and a plugin name,
 * all set once by the constructor and read-only afterwards.
 */
using Prism.Events;

namespace CyroTo.UI.Events
{
    public class BrowserLoadedEvent : PubSubEvent<BrowserLoadedEventArgs>
    {
    }

    public class BrowserLoadedEventArgs
    {
        public BrowserLoadedEventArgs(int browserId, int httpStatusCode, string plugin_name)
        {
            BrowserId = browserId;
            HttpStatusCode = httpStatusCode;
            PluginName = plugin_name;
        }

        public string PluginName { get; }
        public int BrowserId { get; }
        public int HttpStatusCode { get; }
    }
}

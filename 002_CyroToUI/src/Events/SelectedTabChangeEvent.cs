/*
 * Prism pub/sub event for a tab selection. Its payload carries an integer tab id and a plugin
 * name, both fixed at construction.
 */
using Prism.Events;

namespace CyroTo.UI.Events
{
    public class SelectedTabChangeEvent : PubSubEvent<SelectedTabChangeEventArgs> { }

    public class SelectedTabChangeEventArgs
    {
        private readonly int id;
        private readonly string pluginName;

        public SelectedTabChangeEventArgs(int id,string pluginName)
        {
            this.id = id;
            this.pluginName= pluginName;
        }

        public int Id => id;
        public string PluginName => pluginName;
    }
}

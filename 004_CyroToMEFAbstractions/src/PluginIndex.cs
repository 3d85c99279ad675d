/*
 * The exported IPluginIndex receives the imported product plugins with their metadata. It resolves
 * a plugin by name or by serial-number prefix, preferring the highest Version, and routes fast
 * calls to that plugin.
 */
using System;
using System.Collections.Generic;
using System.Composition;
using System.Linq;
using System.Threading.Tasks;

namespace CyroTo.MEF.Abstractions
{
    [Export(typeof(IPluginIndex))]
	public class PluginIndex : IPluginIndex
	{
		[ImportMany]
		public IEnumerable<Lazy<IProductPlugin, ProductPluginMetaData>> Plugins { get; set; }

		public Task<int> FastCall(string sn, int method, object state)
		{
			// Failure is detected through the out name, so a matched plugin whose Name is null or
			// empty also yields NO_PLUGIN.
			var plugin = MatchPlugin(sn, out var name);
			if (string.IsNullOrEmpty(name))
				return Task.FromResult(FastCallErrors.NO_PLUGIN);
			return plugin.Value.FastCall(method, state);
		}

		public Lazy<IProductPlugin, ProductPluginMetaData> FindPlugin(string name)
		{
			// Version is a string, so ordering is by text, and "9" ranks above "10". First throws
			// when no plugin has the name.
			return Plugins
				.Where(i => i.Metadata.Name.Equals(name))
				.OrderByDescending(i => i.Metadata.Version)
				.First();
		}

		public Lazy<IProductPlugin, ProductPluginMetaData> FindOrGetFirstPlugin(string name)
		{
			if (string.IsNullOrEmpty(name))
			{
				var group = Plugins.GroupBy(i => i.Metadata.Name).FirstOrDefault();
				if (group == null)
					return null;
				return group.OrderByDescending(i => i.Metadata.Version).First();
			}
			var plugin = Plugins
				.Where(i => i.Metadata.Name.Equals(name))
				.OrderByDescending(i => i.Metadata.Version)
				.FirstOrDefault();
			if (plugin != null)
				return plugin;

			// An unknown name falls back to the first name group in import order and takes its
			// highest Version. The result is null when there are no plugins.
			var group1 = Plugins.GroupBy(i => i.Metadata.Name).FirstOrDefault();
			if (group1 == null)
				return null;
			return group1.OrderByDescending(i => i.Metadata.Version).First();
		}

		public Lazy<IProductPlugin, ProductPluginMetaData> MatchPlugin(string sn, out string name)
		{
			var plugin = Plugins
				.Where(i => i.Metadata.Matches.Count(j => sn.StartsWith(j)) > 0)
				.OrderByDescending(i => i.Metadata.Version)
				.FirstOrDefault();
			if (plugin == null)
			{
				name = null;
				return null;
			}
			name = plugin.Metadata.Name;
			return plugin;
		}
	}
}

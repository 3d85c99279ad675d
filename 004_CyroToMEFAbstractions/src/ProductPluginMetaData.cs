/*
 * Metadata attached to each plugin export; PluginIndex selects plugins by Name, Matches prefixes
 * and text-ordered Version.
 */
namespace CyroTo.MEF.Abstractions
{
    public class ProductPluginMetaData
	{
		public string Id { get; set; }

		public string Name { get; set; }
		/// <summary>
		/// 版本
		/// </summary>
		public string Version { get; set; }

		/// <summary>
		/// 匹配
		/// </summary>
		public string[] Matches { get; set; }

		public string MatchedVersion { get; set; }
	}
}

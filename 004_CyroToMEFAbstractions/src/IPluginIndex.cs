using System;
using System.Collections.Generic;
using System.Composition;
using System.Threading.Tasks;

namespace CyroTo.MEF.Abstractions
{
    /// <summary>
    /// Looks up product plug-ins by name or serial-number prefix and routes quick commands to them.
    /// </summary>
    public interface IPluginIndex
	{
		/// <summary>
		/// 检索插件列表
		/// </summary>
		IEnumerable<Lazy<IProductPlugin, ProductPluginMetaData>> Plugins { get; set; }

		/// <summary>
		/// 快速调用
		/// </summary>
		/// <param name="sn">序列号</param>
		/// <param name="method">方法</param>
		/// <returns>是否成功调用</returns>
		Task<int> FastCall(string sn, int method, object state);

		/// <summary>
		/// 查找指定插件
		/// </summary>
		/// <param name="name">插件名称</param>
		/// <returns>插件信息</returns>
		Lazy<IProductPlugin, ProductPluginMetaData> FindPlugin(string name);

		/// <summary>
		/// 查找或获取第一个插件
		/// </summary>
		/// <param name="name">产品名称，为空则取第一个</param>
		/// <returns>插件信息</returns>
		Lazy<IProductPlugin, ProductPluginMetaData> FindOrGetFirstPlugin(string name);

		/// <summary>
		/// 匹配插件
		/// </summary>
		/// <param name="sn">sn序列号</param>
		/// <param name="name">匹配的插件名称</param>
		/// <returns>插件信息，如果找不到侧返回null</returns>
		Lazy<IProductPlugin, ProductPluginMetaData> MatchPlugin(string sn, out string name);
	}
}

using Autofac;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CyroTo.MEF.Abstractions
{
    /// <summary>
    /// Contract each product plug-in exports so the host can register its modules and types.
    /// </summary>
    public interface IProductPlugin
	{
		/// <summary>
		/// 获取模块列表
		/// </summary>
		IDictionary<int, (Modules.ModuleAttribute attr, Dictionary<string, object> meta)> GetModules();

		/// <summary>
		/// 相互程序集注册
		/// </summary>
		/// <param name="containerBuilder"></param>
		void RegisterTypes(ContainerBuilder containerBuilder);

		/// <summary>
		/// 加载应用程序引用
		/// </summary>
		void LoadApplicationResources();

		/// <summary>
		/// 快速调用
		/// </summary>
		/// <param name="method">方法</param>
		/// <param name="state">参数</param>
		/// <returns>返回值</returns>
		Task<int> FastCall(int method, object state);
	}
}

using System;

namespace CyroTo.MEF.Abstractions.Modules
{
    /// <summary>
    /// Flags enum; All equals Online | Offline.
    /// </summary>
    [Flags]
	public enum ModuleMode
	{
		/// <summary>
		/// 在线
		/// </summary>
		Online = 1,
		/// <summary>
		/// 离线
		/// </summary>
		Offline = 2,
		/// <summary>
		/// 离线和在线任务
		/// </summary>
		All = 3,
	}
}

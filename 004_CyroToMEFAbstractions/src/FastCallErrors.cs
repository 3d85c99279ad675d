namespace CyroTo.MEF.Abstractions
{
    /// <summary>
    /// Result codes returned by FastCall; values above 100 are plug-in method errors.
    /// </summary>
    public static class FastCallErrors
	{
		/// <summary>
		/// 成功
		/// </summary>
		public const int SUCCESS = 0;
		/// <summary>
		/// 未找到
		/// </summary>
		public const int NO_PLUGIN = 1;
		/// <summary>
		/// 方法不存在
		/// </summary>
		public const int NO_FAST_METHOD = 101;
	}
}

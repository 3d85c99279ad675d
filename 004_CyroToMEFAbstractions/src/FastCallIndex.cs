namespace CyroTo.MEF.Abstractions
{
    /// <summary>
    /// Method ids passed to FastCall.
    /// </summary>
    public static class FastCallIndex
	{
		/// <summary>
		/// 重启
		/// </summary>
		public const int Reboot = 101;
	}
}

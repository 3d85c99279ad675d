namespace CalleVia.Events
{
    /// <summary>
    /// Carries the outcome of an update check: the version string found and the advice on
    /// upgrading. Both are fixed at construction.
    /// </summary>
    internal class UpdateCheckedEventArgs
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="version">新版本</param>
        /// <param name="advice">是否升级</param>
        public UpdateCheckedEventArgs(string version, UpdateAdvice advice)
        {
            Version = version;
            Advice = advice;
        }

        /// <summary>
        /// 新版本
        /// </summary>
        public string Version { get; }

        /// <summary>
        /// 是否升级
        /// </summary>
        public UpdateAdvice Advice { get; }
    }
}

namespace EltaTia.Utils
{
    /// <summary>
    /// CH_ZN is 1 and EN_US is 2; 0 is not a defined value.
    /// </summary>
    public enum ApiLang
    {
        /// <summary>
        /// 中文
        /// </summary>
        CH_ZN = 1,

        /// <summary>
        /// 英文
        /// </summary>
        EN_US
    }


}

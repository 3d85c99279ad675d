/*
 * Format-string and MAC-address helpers for strings.
 */
namespace CyroTo.Utils
{
    public static class StringExtensions
    {
        public static string FormatTo(this string format, params object[] args) => string.Format(format, args);

        /// <summary>
        /// As TextUtil.TryFriendlyMacAddress, with the bytes joined by separator.
        /// </summary>
        public static bool TryFriendlyMacAddress(this string mac, out string friendly, string separator)
        {
            var result = TextUtil.TryFriendlyMacAddress(mac, out friendly);
            // Only a successful format is re-joined, so "aabbccddeeff" with "-" gives
            // "AA-BB-CC-DD-EE-FF". On failure friendly keeps the input unchanged.
            if (result)
                friendly = friendly.Replace(":", separator);
            return result;
        }
    }
}

using CyroTo.Exceptions;

namespace CyroTo.Utils
{
    public static class StringExtensions
    {
        public static string FormatTo(this string format, params object[] args) => string.Format(format, args);

        /// <summary>
        /// The value as Int32; throws an exception with errorMessage when it is not one.
        /// </summary>
        public static int CheckInt32(this string value, string errorMessage) => ThrowHelper.CheckInt32(value, errorMessage);

        /// <summary>
        /// As TextUtil.TryFriendlyMacAddress, with the bytes joined by separator.
        /// </summary>
        public static bool TryFriendlyMacAddress(this string mac, out string friendly, string separator)
        {
            var result = TextUtil.TryFriendlyMacAddress(mac, out friendly);
            if (result)
                friendly = friendly.Replace(":", separator);
            return result;
        }
    }
}

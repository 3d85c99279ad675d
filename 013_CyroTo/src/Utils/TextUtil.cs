using System;
using System.Text;

namespace CyroTo.Utils
{
    public static class TextUtil
    {
        /// <summary>
        /// Written in logs in place of a sensitive value.
        /// </summary>
        public const string LOG_PLACEHOLDER = "******";

        /// <summary>
        /// In JSON text, turns an escaped backslash before r, n or t (the user typed "\r") into the
        /// JSON escape of that control character, so the device receives CR, LF or TAB.
        /// </summary>
        public static string ReplaceEscapes(string json)
        {
            return json.Replace(@"\\r", @"\r").Replace(@"\\n", @"\n").Replace(@"\\t", @"\t");
        }

        /// <summary>
        /// Shows CR, LF and TAB as the visible escapes \r, \n and \t.
        /// </summary>
        public static string ReplaceToEscapes(this string text)
        {
            return text?.Replace("\r", @"\r").Replace("\n", @"\n").Replace("\t", @"\t");
        }

        /// <summary>
        /// Writes a MAC of 12 hex digits (with or without separators) as AA:BB:CC:DD:EE:FF; any
        /// other text is given back unchanged and the result is false.
        /// </summary>
        public static bool TryFriendlyMacAddress(string mac, out string friendly)
        {
            friendly = mac;
            if (mac == null) return false;
            var hex = new StringBuilder();
            foreach (var c in mac)
            {
                if (c == ':' || c == '-') continue;
                if (!Uri.IsHexDigit(c)) return false;
                hex.Append(char.ToUpperInvariant(c));
            }
            if (hex.Length != 12) return false;
            for (int i = 10; i > 0; i -= 2) hex.Insert(i, ':');
            friendly = hex.ToString();
            return true;
        }
    }
}

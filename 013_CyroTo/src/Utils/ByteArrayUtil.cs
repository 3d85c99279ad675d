/*
 * Formats byte arrays as upper-case hex text, either the whole array or a slice given by start
 * index and byte count.
 */
using System.Text;

namespace CyroTo.Utils
{
    public static class ByteArrayUtil
    {
        /// <summary>
        /// Upper-case hex bytes separated by spaces, e.g. "0D 0A".
        /// </summary>
        public static string ToHexString(this byte[] buf) => ToHexString(buf, 0, buf?.Length ?? 0);

        public static string ToHexString(this byte[] buf, int index, int length)
        {
            if (buf == null) return string.Empty;
            var sb = new StringBuilder(length * 3);
            for (int i = index; i < index + length; i++)
            {
                // A space goes before every byte but the first, so the bytes 0x0D, 0x0A give "0D
                // 0A" with no trailing space.
                if (i > index) sb.Append(' ');
                sb.Append(buf[i].ToString("X2"));
            }
            return sb.ToString();
        }
    }
}

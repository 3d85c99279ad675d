using System;
using System.Linq;

namespace CalleVia
{
    /// <summary>
    /// Compares firmware versions such as "V1.2.14.000000.0000" part by part as numbers; a leading
    /// "V" is ignored and a missing part counts as 0.
    /// </summary>
    public static class VersionHelper
    {
        public static int Compare(string a, string b)
        {
            var x = Parts(a);
            var y = Parts(b);
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                var c = (i < x.Length ? x[i] : 0).CompareTo(i < y.Length ? y[i] : 0);
                if (c != 0)
                    return c;
            }
            return 0;
        }

        static long[] Parts(string v) =>
            (v ?? string.Empty).Trim().TrimStart('V', 'v').Split('.').Select(p => long.TryParse(p, out var n) ? n : 0).ToArray();
    }
}

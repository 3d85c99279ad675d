using System.Collections.Generic;

namespace CyroTo.Utils
{
    public static class DynamicClassExtensions
    {
        /// <summary>
        /// Whether the object (a dictionary-backed dynamic object or a plain one) has the named
        /// member; false for null.
        /// </summary>
        public static bool IsPropertyExist(object obj, string name)
        {
            if (obj is IDictionary<string, object> dict)
                return dict.ContainsKey(name);

            return obj?.GetType().GetProperty(name) != null;
        }
    }
}

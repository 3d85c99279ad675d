using System;
using System.Collections.Generic;
using System.Globalization;

namespace CyroTo.Utils
{
    public static class SettingExtensions
    {
        /// <summary>
        /// For an imported setting: when the key is present, converts its value to T and hands it
        /// to set; an absent key leaves the setting as it is.
        /// </summary>
        public static void GetValueFromSetting<T>(this IDictionary<string, object> dict, string key, Action<T> set)
        {
            if (!dict.TryGetValue(key, out var value))
                return;

            set(value is T t ? t : value == null ? default : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture));
        }
    }
}

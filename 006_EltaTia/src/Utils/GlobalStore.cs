/*
 * Provides one process-wide key/value store of objects backed by a ConcurrentDictionary, with a
 * runtime type check each time a value is read back.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using EltaTia.Models;

namespace EltaTia.Utils
{
    public class GlobalStore
    {
        private ConcurrentDictionary<string, Object> concurrentDictionary = new ConcurrentDictionary<string, Object>();

        public const string LOGINTYPE = "LOGINTYPE";
        /// <summary>
        /// 同步Setter
        /// </summary>
        public void Set(string key, Object value)
        {
            // Adds the key or overwrites its current value, so the last Set wins.
            concurrentDictionary.AddOrUpdate(key, value, (k, v) => value);
        }

        /// <summary>
        /// 泛型同步GETTER
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key"></param>
        /// <returns></returns>
        public T Get<T>(string key)
        {

            // A missing key throws KeyNotFoundException. A value of another type throws
            // InvalidCastException, and so does a stored null, because null is never T.
            if (concurrentDictionary.TryGetValue(key, out var val))
            {
                if (val is T)
                {
                    return (T)val;
                }
                throw new InvalidCastException("类型转换" + typeof(T).FullName + "失败");
            }
            throw new KeyNotFoundException(key);
        }

        /// <summary>
        /// 泛型同步TryGetValue
        /// </summary>
        public bool TryGetValue<T>(string key, out T value)
        {
            // Unlike Get, it reports a missing key or a wrong type by returning false, with value
            // left at default(T).
            value = default(T);
            if (concurrentDictionary.TryGetValue(key, out var val))
            {
                if (val is T)
                {
                    value = (T)val;
                    return true;
                }
                return false;
            }
            return false;
        }


        private static Lazy<GlobalStore> _lazy = new Lazy<GlobalStore>(() => new GlobalStore());
        /// <summary>
        /// Reads _lazy.Value during static initialization, so the instance is built as soon as the
        /// type initializes. _lazy must stay declared above this field, or it is still null at this
        /// point.
        /// </summary>
        public static GlobalStore Intrance = _lazy.Value;
        private GlobalStore() { }
    }
}

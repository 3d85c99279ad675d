/*
 * Keeps a keyed registry of JSON configuration files under the config directory, each backed by a
 * background load that starts as soon as the entry is registered. Readers await that load and get
 * the deserialized object, or null for an optional file that is absent. A type check lets callers
 * ask only for the registered type or one of its base classes. Saving writes over the file with
 * either the current object after the caller's setter has run or a caller-built JObject, then
 * restarts the load so later reads see what was written. The constructor registers five entries,
 * and the one keyed "config" must exist on disk or construction throws.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;

namespace CyroTo.Configurations
{
    /// <summary>
    /// Registered as a singleton by RegisterDefault and resolved eagerly in
    /// AutofacContainerHost.Build, so its constructor runs while the container is built.
    /// </summary>
    public class ConfigHelper
    {
        #region const

        /// <summary>
        /// Relative path, so it resolves against the process working directory, not the
        /// executable's folder.
        /// </summary>
        public const string CONFIG_DIR = "config";

        #endregion const

        #region Fields

        /// <summary>
        /// Maps a lookup key such as "urls" to the load task of one file; keys match exactly and a
        /// later registration under the same key replaces the earlier one.
        /// </summary>
        private ConcurrentDictionary<string, IExtendedConfigTask> extendedConfigFileTask;

        #endregion Fields

        #region ctor

        public ConfigHelper()
        {
            if (!Directory.Exists(CONFIG_DIR))
                Directory.CreateDirectory(CONFIG_DIR);

            extendedConfigFileTask = new ConcurrentDictionary<string, IExtendedConfigTask>();
            // Only this entry passes optional false, so a missing config/config.json makes the
            // constructor throw FileNotFoundException; the other four may be absent and then read
            // as null.
            AddJsonFileConfig<InternalConfig>(CONFIG_DIR, "config.json", false);
            AddJsonFileConfig<UrlsConfig>("urls", "urls.json");
            AddJsonFileConfig<LoggingConfig>("logging", "logging.json");
            AddJsonFileConfig<ProxyConfig>("proxy", "proxy.json");
            AddJsonFileConfig<MqttConfig>("mqtt", "mqtt.json");
        }

        #endregion ctor

        #region Method
        /// <summary>
        /// 增加以 json 为结尾的配置文件，根目录为 './config/'
        /// </summary>
        /// <typeparam name="TOption">需要返回的 类型</typeparam>
        /// <param name="key">配置文件 key</param>
        /// <param name="path">配置文件名</param>
        /// <param name="optional">是否可以为空</param>
        /// <param name="encoding">配置文件编码</param>
        public void AddJsonFileConfig<TOption>(string key, string path, bool optional = true, Encoding? encoding = null) where TOption : class
        {
            if (string.IsNullOrEmpty(key)) throw new ArgumentException("Can not be null or empty", nameof(key));
            if (string.IsNullOrEmpty(path)) throw new ArgumentException("Can not be null or empty", nameof(path));
            var filePath = Path.Combine(CONFIG_DIR, path);
            // The required-file check runs here at registration as well as inside each load, so a
            // missing required file fails at once instead of on first read.
            if ((!File.Exists(filePath) && !optional)) throw new FileNotFoundException(filePath);
            // Constructing the task already starts reading the file on a worker thread.
            var newLoadTask = new ExtendedConfigTask<TOption>(filePath, encoding, optional);
            // The update delegate returns the new task, so registering a key again discards the
            // old load and its cached object.
            extendedConfigFileTask.AddOrUpdate(key, newLoadTask, (k, v) => newLoadTask);
        }

        /// <summary>
        /// 增加以 json 为结尾的配置文件，根目录为 './config/'
        /// </summary>
        /// <typeparam name="TOption">需要返回的 类型</typeparam>
        /// <param name="key">配置文件 key</param>
        /// <param name="optionSetter">配置赋值方式</param>
        /// <param name="newFilePath">新增配置文件的文件名</param>
        /// <param name="optionCreator">配置文件值 创建器</param>
        /// <param name="encoding">配置文件编码</param>
        /// <exception cref="ArgumentException"></exception>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="InvalidCastException"></exception>
        public async Task SaveJsonFileConfigAsync<TOption>(string key, Action<TOption> optionSetter, string? newFilePath, Func<JObject> optionCreator, Encoding? encoding = null) where TOption : class
        {
            if (string.IsNullOrEmpty(key)) throw new ArgumentException("Can not be null or empty", nameof(key));
            if (optionSetter == null) throw new ArgumentNullException("Can not be null or empty", nameof(optionSetter));

            // Known key: the existing file is updated in place.
            if (extendedConfigFileTask.TryGetValue(key, out IExtendedConfigTask? extendedConfigTask))
            {
                // If the stored load faulted, for example because a required file was removed from
                // disk, the exception surfaces here and nothing is written.
                var option = await GetJsonFileConfigAsync<TOption>(key);//基础类型转换可能报错 InvalidCastException
                // Null means the optional file was absent or deserialized to null, so the setter
                // has no object to change and the creator's JObject is written instead.
                if (option == default(TOption))
                {
                    var optionobj = GetJObject<TOption>(optionCreator);
                    await extendedConfigTask.SetOption(optionobj);
                }
                else
                {
                    // The setter mutates the object held by the completed load task, which is the
                    // same instance earlier reads returned, before it is serialized back.
                    optionSetter(option);
                    await extendedConfigTask.SetOption(option);
                }
            }
            else
            {
                //增加新的 key 需要配置新文件名
                var optionobj = GetJObject<TOption>(optionCreator);
                // Example: key "proxy2" with no newFilePath writes config/proxy2.json; a given
                // file name is still placed under config.
                var filePath = Path.Combine(CONFIG_DIR, string.IsNullOrEmpty(newFilePath) ? $"{key}.json" : newFilePath);
                // New entries are registered as required; SetOption then writes the file and
                // restarts the load.
                var newLoadTask = new ExtendedConfigTask<TOption>(filePath, encoding, false);
                extendedConfigFileTask.AddOrUpdate(key, newLoadTask, (k, v) => newLoadTask);
                await newLoadTask.SetOption(optionobj);
            }
        }

        /// <summary>
        /// Awaits the entry's current load, so every read between two saves gets the same cached
        /// instance. An unknown key throws KeyNotFoundException, and a TOption that does not match
        /// throws from GetOption.
        /// </summary>
        public async Task<TOption?> GetJsonFileConfigAsync<TOption>(string key) where TOption : class
        {
            if (string.IsNullOrEmpty(key)) throw new ArgumentException("Can not be null or empty", nameof(key));
            if (extendedConfigFileTask.TryGetValue(key, out IExtendedConfigTask? awaiter))
            {
                return await awaiter.GetOption<TOption>().ConfigureAwait(false);
            }
            else
            {
                throw new KeyNotFoundException($"Can not find config file {key}");
            }
        }

        private static JObject GetJObject<TOption>(Func<JObject> optionCreator) where TOption : class
        {
            if (optionCreator == null) throw new ArgumentNullException("Can not be null or empty", nameof(optionCreator));
            return optionCreator();
        }

        #endregion Configuration

        /// <summary>
        /// Non-generic view of ExtendedConfigTask so that entries with different option types share
        /// one dictionary; the generic methods carry the type the caller expects.
        /// </summary>
        private interface IExtendedConfigTask
        {
            Encoding Encoding { get; }

            Task<TOption?> GetOption<TOption>() where TOption : class;

            Task SetOption<TOption>(TOption option) where TOption : class;

            Task SetOption(JObject option);
        }

        /// <summary>
        /// Owns one file path and its latest load; T is the type the file is deserialized into and
        /// is fixed at registration.
        /// </summary>
        private class ExtendedConfigTask<T> : IExtendedConfigTask where T : class
        {
            private readonly string filePath;
            private readonly bool optional;
            public Encoding encoding;

            /// <summary>
            /// Replaced after every write; readers that already awaited an older load keep their
            /// old object.
            /// </summary>
            private ConfiguredTaskAwaitable<T?> awaiter;

            public ExtendedConfigTask(string filePath, Encoding? encoding, bool optional)
            {
                if (string.IsNullOrEmpty(filePath)) throw new ArgumentException("message", nameof(filePath));
                // Falls back to UTF-8 when no encoding is given.
                this.encoding = encoding ?? Encoding.UTF8;

                this.filePath = filePath;
                this.optional = optional;
                // Loading starts in the constructor, so registration never waits on disk.
                this.awaiter = LoadConfigAsync();
            }

            public Encoding Encoding => encoding;

            public async Task<TOption?> GetOption<TOption>() where TOption : class
            {
                // IsSubclassOf ignores interfaces, so asking for an interface that T implements
                // throws, while asking for T itself or a base class such as object works.
                if (typeof(T) == typeof(TOption) || typeof(T).IsSubclassOf(typeof(TOption)))
                {
                    return await awaiter as TOption;
                }
                else
                    throw new Exception($"{typeof(TOption).FullName} can not cast to {typeof(T).FullName}");
            }

            public async Task SetOption<TOption>(TOption option) where TOption : class
            {
                if (typeof(T) == typeof(TOption) || typeof(T).IsSubclassOf(typeof(TOption)))
                {
                    // The whole file is overwritten with indented JSON on a worker thread, and the
                    // load restarts only after that write finishes.
                    await Task.Run(() => File.WriteAllText(filePath, JsonConvert.SerializeObject(option, Formatting.Indented)));
                    awaiter = LoadConfigAsync();
                }
                else
                    throw new Exception($"{typeof(TOption).FullName} can not cast to {typeof(T).FullName}");
            }

            public async Task SetOption(JObject option)
            {
                if (option == null) throw new Exception($"option can not be null!");

                await Task.Run(() => File.WriteAllText(filePath, JsonConvert.SerializeObject(option, Formatting.Indented)));
                // The JObject is written without any check against T; the restarted load
                // deserializes whatever was written into T.
                awaiter = LoadConfigAsync();
            }

            private ConfiguredTaskAwaitable<T?> LoadConfigAsync()
            {
                // Missing file: optional entries yield null, while required ones fault the task
                // with FileNotFoundException, which is rethrown on every await of it.
                return Task.Run(() =>
                {
                    if (!File.Exists(filePath))
                    {
                        if (optional == true)
                            return default(T);
                        else
                        {
                            throw new FileNotFoundException(filePath);
                        }
                    }

                    // ConfigureAwait(false) means code awaiting this continues on a pool thread
                    // instead of the caller's context.
                    return JsonConvert.DeserializeObject<T?>(File.ReadAllText(filePath));
                }).ConfigureAwait(false);
            }
        }
    }
}

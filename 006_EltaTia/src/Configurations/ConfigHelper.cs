/*
 * Loads and saves the application's JSON settings, which live in the "config" folder beside the
 * executable. The constructor reads the main file, config.json, into an InternalConfig on a
 * background task. Readers block on that task. Each Save* method changes the loaded object, writes
 * it back and starts a new load so later reads match the disk. Other JSON files are registered by
 * key in a concurrent dictionary. Each is wrapped in an ExtendedConfigTask that loads itself in
 * the background, checks the requested option type and reloads after every write through it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using EltaTia.Configrations;

namespace EltaTia.Configurations
{
    public class ConfigHelper
    {
        /// <summary>
        /// Folder name joined to Application.StartupPath. It holds config.json and every extended
        /// file, and relative paths given to AddJsonFileConfig are placed beneath it.
        /// </summary>
        public const string CONFIG_DIR = "config";

        /// <summary>
        /// File name of the main settings file inside CONFIG_DIR.
        /// </summary>
        private const string CONFIG_CONFIG_PATH = "config.json";
        //异步任务
        private Task<InternalConfig> loadConfigFileTask;

        /// <summary>
        /// Wraps one JSON file read as T. The constructor starts loading at once, and both
        /// SetOption overloads replace loadTask with a new load after writing, so GetOption awaits
        /// whichever read was started last.
        /// </summary>
        private class ExtendedConfigTask<T> : IExtendedConfigTask where T : class
        {
            private readonly string filePath;
            private readonly bool optional;

            public ExtendedConfigTask(string filePath, Encoding encoding, bool optional)
            {
                // An empty path is rejected before any load is started.
                if (string.IsNullOrEmpty(filePath))
                {
                    throw new ArgumentException("message", nameof(filePath));
                }

                // A null encoding falls back to UTF-8, which the Encoding property then reports.
                if (encoding is null)
                {
                    this.encoding = Encoding.UTF8;
                }
                else
                {
                    this.encoding = encoding;
                }

                this.filePath = filePath;
                this.optional = optional;
                // Loading begins here on a thread-pool task, so construction returns without
                // waiting for the disk.
                loadTask = Task.Run(LoadConfigAsync);
            }

            /// <summary>
            /// Replaced after every write; callers that already hold the old task still get the old
            /// result.
            /// </summary>
            public Task<T> loadTask { get; set; }
            public Encoding encoding;
            public Encoding Encoding => encoding;

            /// <summary>
            /// Example: with T = InternalConfig, asking for InternalConfig passes; asking for an
            /// interface that T implements throws, because IsSubclassOf only follows base classes.
            /// </summary>
            public async Task<TOption> GetOption<TOption>() where TOption : class
            {
                if (typeof(T) == typeof(TOption) || typeof(T).IsSubclassOf(typeof(TOption)))
                {
                    // A load that threw rethrows here when awaited, and a null load result comes
                    // back as null.
                    T config = await loadTask;
                    return config as TOption;
                }
                else
                {
                    throw new Exception(typeof(TOption).FullName + " can not cast to " + typeof(T).FullName);
                }
            }

            /// <summary>
            /// Overwrites the file with option serialized without indentation, then restarts the
            /// load so the cached value matches the disk.
            /// </summary>
            public async Task SetOption<TOption>(TOption option) where TOption : class
            {
                if (typeof(T) == typeof(TOption) || typeof(T).IsSubclassOf(typeof(TOption)))
                {
                    await Task.Run(() =>
                    {
                        // WriteAllText replaces the whole file and creates it if absent, but
                        // throws if the folder itself is missing.
                        File.WriteAllText(filePath, JsonConvert.SerializeObject(option));
                    });

                    //磁盘中的配置文件更新之后重新读取选项卡
                    loadTask = Task.Run(LoadConfigAsync);
                }
                else
                {
                    throw new Exception(typeof(TOption).FullName + " can not cast to " + typeof(T).FullName);
                }
            }

            /// <summary>
            /// Writes a raw JObject, which SaveJsonFileConfigAsync uses when there is no typed
            /// value yet; null is refused before anything touches the disk.
            /// </summary>
            public async Task SetOption(JObject option)
            {
                if (option is null)
                {
                    throw new Exception("option can not be null!");
                }
                await Task.Run(() =>
                    {
                        File.WriteAllText(filePath, JsonConvert.SerializeObject(option));
                        return;
                    });

                //磁盘中的配置文件更新之后重新读取选项卡
                loadTask = Task.Run(LoadConfigAsync);
            }

            /// <summary>
            /// Task.Run given a task-returning delegate unwraps it, so loadTask completes with the
            /// T itself.
            /// </summary>
            private Task<T> LoadConfigAsync()
            {
                return System.Threading.Tasks.Task.Run(() =>
                {
                    if (!File.Exists(filePath))
                    {
                        if (optional)
                        {
                            throw new FileNotFoundException(filePath);
                        }
                        else
                        {
                            return null;
                        }
                    }
                    else
                    {
                        // An empty file deserializes to null; malformed JSON faults the task, and
                        // the exception then surfaces from GetOption.
                        var config = JsonConvert.DeserializeObject<T>(File.ReadAllText(filePath));
                        return config;
                    }
                });
            }
        }

        /// <summary>
        /// Non-generic view of ExtendedConfigTask&lt;T&gt;, so entries with different T can share
        /// one dictionary.
        /// </summary>
        private interface IExtendedConfigTask
        {
            Encoding Encoding { get; }

            Task<TOption> GetOption<TOption>() where TOption : class;

            Task SetOption<TOption>(TOption option) where TOption : class;

            Task SetOption(JObject option);
        }

        /// <summary>
        /// Maps a key to its file wrapper; the concurrent dictionary allows registration and lookup
        /// from several threads without a lock.
        /// </summary>
        private ConcurrentDictionary<string, IExtendedConfigTask> extendedConfigFileTask;


        /// <summary>
        /// The config folder is created first because the main load, SaveInternlConfigFile and the
        /// extended files all read or write inside it.
        /// </summary>
        public ConfigHelper()
        {
            //选项卡目录
            var configDir = Path.Combine(Application.StartupPath, CONFIG_DIR);
            if (!Directory.Exists(configDir))
            {
                Directory.CreateDirectory(configDir);
            }
            //加载文件
            loadConfigFileTask = LoadConfigAsync();
            // Must exist before the next line, which adds to it.
            extendedConfigFileTask = new ConcurrentDictionary<string, IExtendedConfigTask>();
            // Registers config.json a second time under the key "config", so it can also be read
            // with GetJsonFileConfigAsync<InternalConfig>("config"). This entry and
            // loadConfigFileTask load on their own and do not refresh each other.
            AddJsonFileConfig<InternalConfig>(CONFIG_DIR, CONFIG_CONFIG_PATH);

        }




        #region 操作配置文件----------------------------------------------
        /// <summary>
        /// 异步加载默认配置文件
        /// </summary>
        /// <returns></returns>
        private Task<InternalConfig> LoadConfigAsync()
        {
            // Runs on a pool thread; GetConfigCoreAsync waits for this task.
            return System.Threading.Tasks.Task.Run(() => {
                var path = Path.Combine(Application.StartupPath, CONFIG_DIR, CONFIG_CONFIG_PATH);
                if (!File.Exists(path))
                {
                    // Creates an empty file, which deserializes to null; a default config is
                    // used in that case.
                    File.Create(path).Dispose();
                }
                // The ?? fallback also covers a file that holds the JSON literal null. Malformed
                // JSON instead faults the task and rethrows from GetConfigCoreAsync.
                var _Config = JsonConvert.DeserializeObject<InternalConfig>(File.ReadAllText(path))
                    ?? new InternalConfig();
                return _Config;
            });
        }
        /// <summary>
        /// 保存默认配置文件
        /// </summary>
        /// <param name="configObj"></param>
        private void SaveInternlConfigFile(InternalConfig configObj)
        {
            // Writes indented JSON, unlike the compact writes of the extended files.
            var jsonObj = JsonConvert.SerializeObject(configObj, Formatting.Indented);
            File.WriteAllText(Path.Combine(Application.StartupPath, CONFIG_DIR, CONFIG_CONFIG_PATH), jsonObj);
        }
        /// <summary>
        /// 同步获取默认配置文件
        /// </summary>
        /// <returns></returns>
        public InternalConfig GetConfigCoreAsync()
        {
            // Reads the field once, so a Save* method that reassigns it during the call does not
            // change which task is awaited.
            var configTask = loadConfigFileTask;
            // Blocks the caller until the load finishes and rethrows its original exception, not
            // an AggregateException.
            return configTask.GetAwaiter().GetResult();
        }


        /// <summary>
        /// 保存默认语言lang
        /// </summary>
        /// <returns></returns>
        public void SaveLangConfigAsync(string lang)
        {
            // Each Save* method follows this pattern: get the loaded object, change it, write the
            // whole object, then reload. The object changed is the same instance earlier
            // GetConfigCoreAsync callers hold, so they see the new value before the reload
            // finishes.
            var _Config = GetConfigCoreAsync();
            _Config.Lang = lang;
            SaveInternlConfigFile(_Config);

            //磁盘中的配置文件更新之后重新读取选项卡
            loadConfigFileTask = LoadConfigAsync();
        }

        /// <summary>
        /// 保存登录页默认信息
        /// </summary>
        /// <param name="IsAuto"></param>
        /// <param name="IsPwd"></param>
        /// <param name="LastUser"></param>
        /// <param name="LastLoginType"></param>
        public void SaveLoginConfigAsync(bool IsAuto,bool IsPwd,string LastUser,string LastLoginType)
        {
            // Four login fields are set together and written in a single save.
            var _Config = GetConfigCoreAsync();
            _Config.IsAuto = IsAuto;
            _Config.IsPwd = IsPwd;
            _Config.LastUser = LastUser;
            _Config.LastLoginType = LastLoginType;
            SaveInternlConfigFile(_Config);

            //磁盘中的配置文件更新之后重新读取选项卡
            loadConfigFileTask = LoadConfigAsync();
        }
        /// <summary>
        /// 保存TOKEN
        /// </summary>
        /// <param name="token"></param>
        public void SaveTokenConfigAsync(string token)
        {
            // Same read-change-write-reload pattern, for the token only.
            var _Config = GetConfigCoreAsync();
            _Config.Token = token;
            SaveInternlConfigFile(_Config);

            //磁盘中的配置文件更新之后重新读取选项卡
            loadConfigFileTask = LoadConfigAsync();
        }
        /// <summary>
        /// 修改登录第一页信息面板展示
        /// </summary>
        /// <returns></returns>
        public void SaveInfoFlagShowConfigAsync(bool InfoFlagShow)
        {
            // Same pattern, for the first-page info flag only.
            var _Config = GetConfigCoreAsync();
            _Config.InfoFlagShow = InfoFlagShow;
            SaveInternlConfigFile(_Config);

            //磁盘中的配置文件更新之后重新读取选项卡
            loadConfigFileTask = LoadConfigAsync();
        }
        #endregion

        #region 扩展配置
        /// <summary>
        /// 返回指定Json
        /// </summary>
        /// <typeparam name="TOption"></typeparam>
        /// <param name="key"></param>
        /// <returns></returns>
        public async Task<TOption> GetJsonFileConfigAsync<TOption>(string key) where TOption : class
        {
            // An empty key is rejected the same way as in AddJsonFileConfig.
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentException("Can not be null or empty", nameof(key));
            }
            // Only keys added by the constructor, AddJsonFileConfig or SaveJsonFileConfigAsync
            // exist; any other key throws KeyNotFoundException.
            if (extendedConfigFileTask.TryGetValue(key, out var currentTask))
            {
                // ConfigureAwait(false) means the rest of this method is not sent back to the
                // caller's synchronization context.
                var taskResult = await currentTask.GetOption<TOption>().ConfigureAwait(false);
                return taskResult;
            }
            throw new System.Collections.Generic.KeyNotFoundException("Can not find config file " + key);
        }


        /// <summary>
        /// 添加额外的json配置文件（路径）Configs/name.json
        /// </summary>
        /// <typeparam name="TOption"></typeparam>
        /// <param name="key">键</param>
        /// <param name="path">路径</param>
        /// <param name="optional">是否存在</param>
        /// <param name="encoding">编码格式</param>
        public void AddJsonFileConfig<TOption>(string key, string path, bool optional = false, Encoding encoding = null) where TOption : class
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentException("Can not be null or empty", nameof(key));
            }
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentException("Can not be null or empty", nameof(path));
            }
            // Example: path "a.json" becomes <startup>\config\a.json; a rooted path is used as
            // given, because Path.Combine drops the earlier parts.
            var absPath = Path.Combine(Application.StartupPath, CONFIG_DIR, path);
            if (!File.Exists(absPath))
            {
                if (optional)
                {
                    throw new FileNotFoundException(absPath);
                }
            }
            // The wrapper starts reading the file inside its constructor.
            var newLoadTask = new ExtendedConfigTask<TOption>(absPath, encoding, optional);
            // A key that is already present is replaced; the old wrapper can no longer be reached
            // through this helper.
            extendedConfigFileTask.AddOrUpdate(key, newLoadTask, (k, v) => newLoadTask);
        }

        /// <summary>
        /// 保存额外Json Config/option.json
        /// </summary>
        /// <typeparam name="TOption"></typeparam>
        /// <param name="key"></param>
        /// <param name="optionSetter"></param>
        /// <param name="newFilePath">如果需要创建配置文件需要提供文件路径</param>
        /// <param name="optionCreator">配置文件创建时选项</param>
        /// <param name="encoding"></param>
        /// <returns></returns>
        public async Task SaveJsonFileConfigAsync<TOption>(string key,
            Action<TOption> optionSetter,
            string newFilePath,
            Func<JObject> optionCreator,
            Encoding encoding = null) where TOption : class
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentException("Can not be null or empty", nameof(key));
            }
            else if (optionSetter is null)
            {
                throw new ArgumentNullException("Can not be null or empty", nameof(optionSetter));
            }
            else if (extendedConfigFileTask.TryGetValue(key, out var currentTask))
            {
                // Goes through the public getter, so a TOption that does not fit the registered
                // type throws before anything is written.
                var currentOption = await GetJsonFileConfigAsync<TOption>(key);
                // A null value, from a missing or empty file, cannot be handed to optionSetter.
                // The file is reset to optionCreator's result instead, and the setter is not
                // applied.
                if (currentOption is null)
                {   //释放并更新为空配置文件 
                    await currentTask.SetOption(CheckoutIsNullOption());
                }
                else
                {
                    // The setter changes the loaded instance in place; that instance is then
                    // written in full and reloaded.
                    optionSetter(currentOption);
                    await currentTask.SetOption(currentOption);
                }
            }
            else
            {   //添加新的Json配置
                var optionJOjb = CheckoutIsNullOption();
                // Example: key "plc" with an empty newFilePath gives <startup>\config\plc.json.
                // The entry is registered as not optional.
                var newLoadTask = new ExtendedConfigTask<TOption>(Path.Combine(Application.StartupPath, CONFIG_DIR, string.IsNullOrEmpty(newFilePath) ? key + ".json" : newFilePath), encoding, false);
                // Registered before the write. A read made while the write is pending awaits the
                // first load, which may find no file yet.
                extendedConfigFileTask.AddOrUpdate(key, newLoadTask, (k, v) => newLoadTask);
                // After writing, SetOption replaces the first load with a reload of the written
                // content.
                await newLoadTask.SetOption(optionJOjb);
            }

            // A local function, so optionCreator is checked only on the paths that need it; a call
            // that edits an existing non-null value may pass null.
            JObject CheckoutIsNullOption()
            {
                if (optionCreator is null)
                {
                    throw new ArgumentNullException("Can not be null or empty", nameof(optionCreator));
                }
                // If the creator returns null, SetOption throws "option can not be null!" and
                // nothing is written.
                return optionCreator();
            }
        }

        #endregion
    }

}

using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CyroTo.Abstractions;
using CyroTo.CloudAPIs;
using CyroTo.Configurations;
using CyroTo.DevicesIO.Discovery;
using CyroTo.Exceptions;
using CyroTo.Models;
using CyroTo.Models.APIResult;
using CyroTo.MEF.Abstractions;
using CyroTo.Utils;
using CyroTo.Utils.Extensions;

namespace CyroTo.DevicesIO
{
    /// <summary>
    /// 设备管理接口实现类
    /// </summary>
    internal class DeviceManager : IDeviceManager
    {
        /// <summary>
        /// 日志记录器
        /// </summary>
        private readonly ISimpleLogger logHelper;

        /// <summary>
        /// 云API类
        /// </summary>
        private readonly CloudAPI cloudAPI;

        /// <summary>
        /// 用户管理器
        /// </summary>
        private readonly IUserManager userManager;

        /// <summary>
        /// 配置助手，主要用于处理配置管理
        /// </summary>
        private readonly ConfigHelper configHelper;

        /// <summary>
        /// MQTT 动态方法管理器
        /// </summary>
        private readonly IMqttManager mqttManager;

        /// <summary>
        /// 本地设备 Socket 管理器
        /// </summary>
        private readonly ISocketDeviceManager socketDeviceManager;

        /// <summary>
        /// 插件索引，主要用于处理插件相关逻辑
        /// </summary>
        private readonly IPluginIndex pluginIndex;

        /// <summary>
        /// 默认广播端口
        /// </summary>
        private const int DEFAULT_BROADCAST_PORT = 48899;

        /// <summary>
        /// 默认本地端口
        /// </summary>
        private const int DEFAULT_BROADCAST_LOCAL_PORT = 8001;

        /// <summary>
        /// 广播
        /// </summary>
        private static IList<BroadcastClass> broadcastClasses = new List<BroadcastClass>();

        /// <summary>
        /// DeviceManager 类的构造函数
        /// </summary>
        /// <param name="logHelper">日志记录器</param>
        /// <param name="cloudAPI">云API类</param>
        /// <param name="userManager">用户管理器</param>
        /// <param name="configHelper">配置助手</param>
        /// <param name="mqttManager">MQTT 动态方法管理器</param>
        /// <param name="socketDeviceManager">本地设备 Socket 管理器</param>
        /// <param name="pluginIndex">插件索引</param>
        /// <exception cref="ArgumentNullException">传入任何一个逻辑的时候会引发空参数异常</exception>
        public DeviceManager(ISimpleLogger logHelper, CloudAPI cloudAPI, IUserManager userManager, ConfigHelper configHelper, IMqttManager mqttManager, ISocketDeviceManager socketDeviceManager, IPluginIndex pluginIndex)
        {
            // 设置日志记录器，如果为空则抛出异常，这样做是为了确保 logHelper 不为空，否则在后续的日志记录操作中会发生错误。
            this.logHelper = logHelper ?? throw new ArgumentNullException(nameof(logHelper));
            // 设置云 API 类，如果为空则抛出异常，确保 cloudAPI 不为空，因为它是与云服务交互的关键部分。
            this.cloudAPI = cloudAPI ?? throw new ArgumentNullException(nameof(cloudAPI));
            // 设置用户管理器，如果为空则抛出异常，以确保 userManager 不为空，因为它是与用户管理和授权相关的核心组件。
            this.userManager = userManager ?? throw new ArgumentNullException(nameof(userManager));
            // 设置配置助手，确保 configHelper 不为空。
            this.configHelper = configHelper ?? throw new ArgumentNullException(nameof(configHelper));
            // 设置 MQTT 管理器，如果为空则抛出异常，确保 mqttManager 不为空，因为它是 MQTT 相关的管理器。
            this.mqttManager = mqttManager ?? throw new ArgumentNullException(nameof(mqttManager));
            // 设置本地设备 Socket 管理器，确保 socketDeviceManager 不为空。
            this.socketDeviceManager = socketDeviceManager ?? throw new ArgumentNullException(nameof(socketDeviceManager));
            // 设置插件索引，确保 pluginIndex 不为空。
            this.pluginIndex = pluginIndex ?? throw new ArgumentNullException(nameof(pluginIndex));
            // 添加配置文件 "broadcast.json"
            configHelper.AddJsonFileConfig<BroadcastConfig>("broadcast", "broadcast.json", true, null);
        }

        /// <summary>
        /// 加载设备信息的异步方法
        /// </summary>
        /// <returns>表示异步操作的任务，包含设备信息</returns>
        public Task<GetDevsResult> LoadDev()
        {
            // Uses the token of the current user at call time; CurrentUser must already be set,
            // otherwise this line throws before any request is made.
            return this.cloudAPI.GetAllDevsAsync(this.userManager.CurrentUser.UToken);
    
        }

        /// <summary>
        /// 新版加载设备
        /// </summary>
        /// <returns></returns>
        public async Task<GetAllDeviceList> LoadDevNew()
        {
            // The three cloud requests run one after another, not in parallel, and a failure in
            // any of them fails the whole load with no partial result.
            var devs = await this.cloudAPI.GetAllDeviceListAsync(this.userManager.CurrentUser.UToken);
            var d = await this.cloudAPI.GetVirtualDeviceListAsync(this.userManager.CurrentUser.UToken);
            // The virtual-device list replaces whatever VirtuaDevices the first response carried.
            devs.VirtuaDevices = d;
            var k = await this.cloudAPI.GetAllProjectsTreeAsync(this.userManager.CurrentUser.UToken);
            // Only the first project tree is kept; First() throws InvalidOperationException if the
            // cloud returns an empty list.
            devs.ProjectsTree =  k.First();
            return devs;
        }

        /// <summary>
        /// 开始搜索设备的方法（使用异步操作）
        /// </summary>
        /// <param name="token">用于取消操作的标记</param>
        /// <param name="func">处理发现设备的异步方法</param>
        /// <returns>任务</returns>
        [Obsolete("use Task StartSearch(CancellationToken token, Func<DiscoveredDevice, Task> func, string keyword)", false)]
        public Task StartSearch(CancellationToken token, Func<DiscoveredDevice, Task> func)
        {
            // Without a keyword, SendBroadcast falls back to the keyword from broadcast.json or
            // the built-in default.
            return this.SendBroadcast(token, func);
        }

        /// <summary>
        /// An empty or null keyword behaves like the overload without one and uses the configured
        /// or default keyword.
        /// </summary>
        public Task StartSearch(CancellationToken token, Func<DiscoveredDevice, Task> func, string keyword)
        {
            // The returned task completes only after every per-address broadcast has stopped, so
            // callers end a search through the token.
            return this.SendBroadcast(token, func, keyword);
        }

        /// <summary>
        /// 添加设备的异步方法
        /// </summary>
        /// <param name="token">用于取消操作的标记</param>
        /// <param name="projectId">项目ID</param>
        /// <param name="templateId">模板ID（可选）</param>
        /// <param name="mac">MAC地址</param>
        /// <param name="sn">序列号</param>
        /// <param name="groupId">组ID</param>
        /// <param name="name">设备名称</param>
        /// <param name="funcCloud">是否使用云功能</param>
        /// <returns>表示添加设备操作是否成功的任务</returns>
        public Task<bool> AddDevice(string token, long projectId, long? templateId, string mac, string sn, long groupId, string name, bool funcCloud)
        {
            return this.cloudAPI.AddDevice(token, projectId, templateId, mac, sn, groupId, name, funcCloud);
        }

        /// <summary>
        /// 清理设备的方法，包括清理 MQTT 和本地设备
        /// </summary>
        public void Clear()
        {
            // 清理 MQTT 相关资源
            this.mqttManager.Clear();
            // 清理本地设备相关资源
            this.socketDeviceManager.Clear();
        }

        /// <summary>
        /// Discovery runs one BroadcastClass per preferred IPv4 address on every interface; an
        /// adapter with two such addresses gets two broadcasters.
        /// </summary>
        private async Task SendBroadcast(CancellationToken token, Func<DiscoveredDevice, Task> func, string keyword = null)
        {
            logHelper.Debug("begin broadcast", "DefaultDebug");
            // This is a lazy iterator, so interfaces are enumerated while the loop below runs, not
            // here.
            var t = BroadcastAllNetwork();
            foreach (var (adapter, add) in t)
            {
                // The config file is read three times per address, once for each of port, local
                // port and keyword. Every broadcaster binds the same local port number, once per
                // address.
                var broad = new BroadcastClass(adapter.Name, GetBroadcastPort(), add.Address, GetBroadcastLocalPort(), string.IsNullOrEmpty(keyword) ? GetBroadcastKeyWord() : keyword, token, CreateDiscoveredFunc(func),this.logHelper, this.pluginIndex);
                // The list is static and shared by all instances, so two searches running at once
                // would add to and clear the same list.
                broadcastClasses.Add(broad);
            }
            // Waits for every broadcaster, so one that never stops keeps the whole search open.
            await Task.WhenAll(broadcastClasses.Select(i=>i.Stop()));
            // Clearing only after all have stopped keeps Stop from being lost on a broadcaster
            // that is still running.
            broadcastClasses.Clear();
            logHelper.Debug("end broadcast", "DefaultDebug");
        }

        /// <summary>
        /// 获取广播端口号。尝试从配置管理器的获取广播端口号
        /// </summary>
        /// <returns>端口号</returns>
        private int GetBroadcastPort()
        {
            // Blocks on the async config read with .Result; a missing config or missing Port falls
            // back to 48899.
            int? port = this.configHelper.GetJsonFileConfigAsync<BroadcastConfig>("broadcast").Result?.Port;
            // 使用可空类型的值，如果 port 为 null，则返回 DEFAULT_BROADCAST_PORT，否则返回 port 的值
            return port ?? DEFAULT_BROADCAST_PORT;
        }

        /// <summary>
        /// 获取广播本地端口号。将尝试从配置管理器获取广播本地端口号
        /// </summary>
        /// <returns>本地端口号</returns>
        private int GetBroadcastLocalPort()
        {
            // Same blocking read as the port; a missing LocalPort falls back to 8001.
            int? localPort = this.configHelper.GetJsonFileConfigAsync<BroadcastConfig>("broadcast").Result?.LocalPort;
            // 使用可空类型的值
            return localPort ?? DEFAULT_BROADCAST_LOCAL_PORT;
        }

        /// <summary>
        /// 获取广播关键字。将尝试从配置管理器获取广播关键字
        /// </summary>
        /// <returns>关键字</returns>
        private string GetBroadcastKeyWord()
        {
            // A keyword of null falls back to the default, but an empty string from config is
            // passed through unchanged.
            var s = this.configHelper.GetJsonFileConfigAsync<BroadcastConfig>("broadcast").Result?.Keyword;
            return s ?? "www.device-search.example";
        }

        /// <summary>
        /// 创建发现设备的函数，将处理设备发现的异步逻辑
        /// </summary>
        /// <param name="func">处理发现设备的异步方法</param>
        /// <returns>包装后的函数</returns>
        private Func<DiscoveredDevice, Task> CreateDiscoveredFunc(Func<DiscoveredDevice, Task> func)
        {
            // 包装原始函数，添加 OnDiscovered
            return (DiscoveredDevice d) =>
            {
                // The connector is registered before the caller's handler runs, so the handler can
                // already send AT commands to the device. If OnDiscovered throws, the caller's
                // handler is never invoked.
                this.OnDiscovered(d);
                // The caller's task is returned unawaited, so its exceptions surface to whoever
                // awaits the wrapper.
                return func(d);
            };
        }

        /// <summary>
        /// 广播所有网络的方法，枚举活动的 IPv4 广播网络接口
        /// </summary>
        /// <returns>包含网络接口和IP地址信息的元组的枚举</returns>
        static IEnumerable<(NetworkInterface adapter, UnicastIPAddressInformation)> BroadcastAllNetwork()
        {
            // 获取所有网络接口
            var adapters = NetworkInterface.GetAllNetworkInterfaces();
            // Interfaces are not filtered by operational status, so adapters that are down but
            // still hold an address are included.
            foreach (NetworkInterface adapter in adapters)
            {
                // 获取接口的 IP 属性
                var adapterProperties = adapter.GetIPProperties();

                // Addresses that are tentative, duplicate or deprecated are skipped, as are all
                // IPv6 addresses. Mono has no duplicate-address state: there every IPv4 address counts.
                foreach (var anyIPAddressInformation in adapterProperties.UnicastAddresses)
                {
                    // 确保只处理 IPv4 并且具有首选地址状态的单播地址
                    if (anyIPAddressInformation.Address.AddressFamily == AddressFamily.InterNetwork &&
                        (Type.GetType("Mono.Runtime") != null || anyIPAddressInformation.DuplicateAddressDetectionState == DuplicateAddressDetectionState.Preferred))
                    {
                        // The address is returned together with its adapter so each broadcaster
                        // can log and bind by adapter name.
                        yield return (adapter, anyIPAddressInformation);
                    }
                }
            }
        }

        /// <summary>
        /// 当设备被发现时的处理方法，将添加新的连接组件
        /// </summary>
        /// <param name="device">被发现的设备</param>
        private void OnDiscovered(DiscoveredDevice device)
        {
            // A device reported again with the same Sn replaces and disposes its earlier
            // connector.
            this.socketDeviceManager.AddNewConnector(device);
        }

        /// <summary>
        /// 发送本地Socket设备AT命令的方法（已弃用）
        /// </summary>
        /// <param name="devId">设备ID</param>
        /// <param name="cmd">命令</param>
        /// <param name="timeout">超时时间</param>
        /// <param name="encoding">编码格式（可选）</param>
        /// <returns>AT命令的结果</returns>
        [Obsolete("弃用")]
        public async Task<string> SendSocketATCmd(string devId, string cmd, TimeSpan timeout, Encoding encoding = null)
        {
            // 如果编码为空，使用默认的UTF-8编码
            var _encoding = encoding ?? Encoding.UTF8;

            // 获取指定编码的字节数
            var len = _encoding.GetByteCount(cmd);

            // 从共享内存池中租用一段字节数组
            byte[] sendBuf = ArrayPool<byte>.Shared.Rent(len);

            // 使用指定编码将字符串命令转换为字节数组
            int actual = _encoding.GetBytes(cmd, 0, cmd.Length, sendBuf, 0);

            // The slice uses the byte count len and not the pooled array size, because Rent may
            // return a larger array holding leftover bytes.
            try
            {
                // 调用发送Socket AT命令的异步方法，等待结果
                byte[] recvBuf = await this.SendSocketATCmd(devId, new ReadOnlyMemory<byte>(sendBuf).Slice(0, len), timeout).ConfigureAwait(false);
                // 将接收到的字符串解码，返回给调用者
                return _encoding.GetString(recvBuf);
            }
            finally
            {
                // 不需要清除数据，如果没用到的数据不会被内存池返回，因为内存池也无法判断数据哪一段不需要清除
                ArrayPool<byte>.Shared.Return(sendBuf, false);
            }
        }

        /// <summary>
        /// 发送本地Socket设备AT命令的方法（已弃用）
        /// </summary>
        /// <param name="devId">设备ID</param>
        /// <param name="raw">原始数据</param>
        /// <param name="timeout">超时时间</param>
        /// <returns>AT命令的结果</returns>
        [Obsolete("弃用")]
        public async Task<byte[]> SendSocketATCmd(string devId, ReadOnlyMemory<byte> raw, TimeSpan timeout)
        {
            // 调用发送并等待接收的方法发送原始数据
            return await this.socketDeviceManager.SendWaitRecv(raw.ToArray(), 0, raw.Length, 0, devId, timeout, 3)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// 通过本地Socket设备发送JSON格式的AT命令的方法
        /// </summary>
        /// <param name="devId">设备ID</param>
        /// <param name="timeout">超时时间</param>
        /// <param name="encoding">编码格式</param>
        /// <param name="cmds">AT命令数组</param>
        /// <returns>包含MQTT_A_AT结果的任务</returns>
        public async Task<MqttA_ATResult[]> SendSocketJsonATCmds(string devId, TimeSpan timeout, Encoding encoding = null,
            params string[] cmds)
        {
            // 调用发送并等待接收的方法发送JSON格式的AT命令
            return await this.socketDeviceManager.SendSocketJsonATCmds(devId, timeout, 3, encoding, cmds).ConfigureAwait(false);
        }

        /// <summary>
        /// 删除设备的方法，清除设备相关的连接
        /// </summary>
        /// <param name="devices">要删除的设备数组</param>
        public void DeleteSocketDevice(DiscoveredDevice[] devices)
        {
            // 遍历要删除的设备数组，清除设备相关的连接
            foreach (var device in devices)
            {
                // Unknown devices are ignored; a null array throws on enumeration.
                this.socketDeviceManager.DeleteConnector(device);
            }
        }

        /// <summary>
        /// 注册设备的方法，通过MQTT管理器注册设备
        /// </summary>
        /// <param name="deviceIds">要注册的设备ID数组</param>
        /// <returns>表示设备注册操作完成的任务</returns>
        public Task RegisterDevices(string[] deviceIds)
        {
            // Registration is fully delegated; the returned task reflects the MQTT manager's
            // result.
            return this.mqttManager.RegisterDevices(deviceIds);
        }

        /// <summary>
        /// 通过MQTT管理器发送云级AT命令的方法
        /// </summary>
        /// <param name="devId">设备ID</param>
        /// <param name="cmd">AT命令</param>
        /// <param name="timeout">超时时间</param>
        /// <param name="encoding">编码格式</param>
        /// <returns>包含指定AT命令的结果的任务</returns>
        public async Task<string> SendCloudA_ATCmd(string devId, string cmd, TimeSpan timeout, Encoding encoding = null)
        {
            // Picks, from all returned results, the one for this command. The fallback message
            // trims CR and LF so the text stays on one line.
            return (await this.mqttManager.PublishA_ATCommand(devId, timeout, encoding, cmd).ConfigureAwait(false))
                .MatchResultString(cmd,"Can not find result of "+cmd.Trim('\r','\n'));
        }

        /// <summary>
        /// 通过MQTT管理器发送云级AT命令的方法
        /// </summary>
        /// <param name="devId">设备ID</param>
        /// <param name="timeout">超时时间</param>
        /// <param name="encoding">编码格式</param>
        /// <param name="cmds">AT命令数组</param>
        /// <returns>包含MQTT_A_AT结果的任务</returns>
        public Task<MqttA_ATResult[]> SendCloudA_ATCmds(string devId, TimeSpan timeout, Encoding encoding = null, params string[] cmds)
        {
            // All commands go in one publish, and the results come back as an array.
            return this.mqttManager.PublishA_ATCommand(devId, timeout, encoding, cmds);
        }

        /// <summary>
        /// 订阅MQTT主题的方法，通过MQTT管理器订阅指定主题
        /// </summary>
        /// <param name="key">订阅key</param>
        /// <param name="devId">设备ID</param>
        /// <param name="mqttFunc">MQTT方法</param>
        /// <param name="mqttDirection">MQTT方向</param>
        /// <param name="recv">接收数据的回调方法</param>
        public void SubscribeTopic(string key, string devId, MqttFunc mqttFunc, MqttDirection mqttDirection, Action<byte[]> recv)
        {
            // 调用MQTT管理器订阅主题的方法
            this.mqttManager.SubscribeTopic(key, devId, mqttFunc, mqttDirection, null, recv);
        }

        /// <summary>
        /// 取消订阅MQTT主题的方法，通过MQTT管理器取消订阅指定主题
        /// </summary>
        /// <param name="key">订阅key</param>
        /// <param name="devId">设备ID</param>
        /// <param name="mqttFunc">MQTT方法</param>
        /// <param name="mqttDirection">MQTT方向</param>
        public void UnSubscribeTopic(string key,string devId, MqttFunc mqttFunc, MqttDirection mqttDirection)
        {
            // 调用MQTT管理器取消订阅主题的方法
            this.mqttManager.UnSubscribeTopic(key,devId, mqttFunc, mqttDirection, null);
        }

        /// <summary>
        /// 发布MQTT消息的方法，通过MQTT管理器发布指定消息
        /// </summary>
        /// <param name="message">要发布的消息</param>
        /// <param name="devId">设备ID</param>
        /// <param name="mqttFunc">MQTT方法</param>
        /// <param name="mqttDirection">MQTT方向</param>
        /// <param name="appTag">应用程序标签</param>
        /// <returns>包含发布操作成功与否的任务</returns>
        public Task<int> Publish(byte[] message, string devId, MqttFunc mqttFunc, MqttDirection mqttDirection,
            string appTag = null)
        {
            // 调用MQTT管理器发布消息的方法
            return this.mqttManager.Publish(message, devId, mqttFunc, mqttDirection, appTag);
        }
    }
}

/*
 * Keeps one MQTT client per broker URL and routes each device's traffic to the client that serves
 * it. RegisterDevices asks the hub API which broker each device uses, starts or reuses a client
 * per URL, subscribes the default topics, and fills the device-to-URL map. Every publish and
 * subscribe call resolves a device through that map and then through the client map, so
 * RegisterDevices must run first. PublishCore prefixes each payload with a 2-byte message id and
 * can attach a temporary receive handler that completes a TaskCompletionSource with the decoded
 * reply; PublishWaitRaw adds a timeout and retries on top of it. Clear and Dispose stop the
 * clients.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using MQTTnet;
using MQTTnet.Client;
using MQTTnet.Client.Connecting;
using MQTTnet.Client.Disconnecting;
using MQTTnet.Exceptions;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Prism.Events;

using CyroTo.Abstractions;
using CyroTo.CloudAPIs;
using CyroTo.Configurations;
using CyroTo.DevicesIO.Configurations;
using CyroTo.DevicesIO.Internals;
using CyroTo.Events;
using CyroTo.Exceptions;
using CyroTo.Models.APIResult;
using CyroTo.Utils;

namespace CyroTo.Mqtt
{

    /// <summary>
    /// Shares one cancellation source, one message-id counter and one appTag across all broker
    /// clients it creates.
    /// </summary>
    internal class MqttManager : IMqttManager, IDisposable
    {
        private const string LOG_GROUP = "MQTT";
        /// <summary>
        /// Client for one broker that turns connect and disconnect callbacks and device status
        /// messages into Prism events.
        /// </summary>
        private class InternalMqttClientWrapper : MqttClientWrapper
        {
            private readonly string[] devs;
            private readonly ILoggedUser user;
            private readonly string appTag;
            private readonly ISimpleLogger logger;
            private readonly MqttConnectStatusChangedEvent mqttStatusChangedEvent;
            private readonly DeviceStatusChangedEvent deviceStatusChangedEvent;

            /// <summary>
            /// The password sent to the base client is "t:" plus the user token for certificate
            /// logins and "p:" plus the password otherwise. The client id is "APP:" followed by
            /// appTag and the account. The three handlers are attached here, so they are wired
            /// before any Start call.
            /// </summary>
            internal InternalMqttClientWrapper(
                Uri mqttUrl, string[] devs, ILoggedUser user, string appTag,
                ISimpleLogger logger, IEventAggregator eventAggregator, CancellationToken cancellationToken,
                ConfigHelper configHelper,
                IUserManager userManager) :
                base(LOG_GROUP, mqttUrl, user.Account,
                    user.LoggedType == LoggedType.Cert ? $"t:{user.UToken}" : $"p:{user.Password}",
                    $"APP:{appTag}{user.Account}",
                    logger, cancellationToken,
                    configHelper,
                    userManager)
            {
                this.devs = devs;
                this.user = user;
                this.appTag = appTag;
                this.logger = logger;
                mqttStatusChangedEvent = eventAggregator.GetEvent<MqttConnectStatusChangedEvent>();
                deviceStatusChangedEvent = eventAggregator.GetEvent<DeviceStatusChangedEvent>();
                OnReceived += Mqtt_client_MqttMsgPublishReceived;
                OnConnected += Mqtt_client_MqttClientConnected;
                OnDisconnected += Mqtt_client_ConnectionClosed;
            }
            /// <summary>
            /// Adds no work of its own on reconnect.
            /// </summary>
            protected override Task ReconnectCore()
            {
                return Task.CompletedTask;
            }
            protected override void StopCore()
            {
                base.StopCore();
            }
            private void Mqtt_client_MqttClientConnected(object sender, MqttClientConnectedEventArgs e)
            {
                // Each successful connect of this broker publishes Connected to all subscribers of
                // the event.
                mqttStatusChangedEvent.Publish(new MqttConnectStatusChangedEventArgs(MqttConnectedStatus.Connected));
            }
            private void Mqtt_client_ConnectionClosed(object sender, MqttClientDisconnectedEventArgs e)
            {
                // Each disconnect publishes ConnectRepeat rather than a disconnected state.
                mqttStatusChangedEvent.Publish(new MqttConnectStatusChangedEventArgs(MqttConnectedStatus.ConnectRepeat));
            }
            private void Mqtt_client_MqttMsgPublishReceived(
                object sender, MqttApplicationMessageReceivedEventArgs e)
            {
                Debug.WriteLine($"Mqtt_client_MqttMsgPublishReceived" +
                   $"--{e.ApplicationMessage.Topic}" +
                   $"--{e.ApplicationMessage.Payload.Length}");
                // Only topics starting with "/app/status/" are handled here. Other messages are
                // left to handlers that PublishCore and SubscribeTopic add to OnReceived.
                if (e.ApplicationMessage.Topic.StartsWith("/app/status/"))
                {
                    // 设备状态
                    try
                    {
                        var res = JsonConvert.DeserializeObject<MqttMessage>(
                              Encoding.UTF8.GetString(e.ApplicationMessage.Payload));
                        // A payload whose F is anything but "online" is ignored. A payload that
                        // deserializes to null or has no F throws, and the catch below logs it.
                        if (res.F.Equals("online"))
                        {
                            // 在线状态
                            logger.Verbose($"Mqtt_client_MqttMsgPublishReceived online status {e.ApplicationMessage.Payload.Length}", LOG_GROUP);
                            // Reads deviceId, deviceName and an integer status from the C object
                            // and casts the status to DeviceMqttMessageStatus without checking its
                            // range.
                            deviceStatusChangedEvent.Publish(
                                new DeviceStatusChangedEventArgs(
                                    ((JToken)res.C).Value<string>("deviceId"),
                                    ((JToken)res.C).Value<string>("deviceName"),
                                    (DeviceMqttMessageStatus)((JToken)res.C).Value<int>("status")));
                        }
                    }
                    catch (Exception ex)
                    {
                        // Logs the raw payload as hex, so bad JSON can be inspected.
                        logger.Error($"recv invalid {e.ApplicationMessage.Payload.ToHexString()}", ex, LOG_GROUP);
                    }
                }
            }

        }

        /// <summary>
        /// Built from the configured app name and the machine UUID. It is part of every device
        /// topic and of each client id.
        /// </summary>
        private string appTag;
        private readonly ISimpleLogger logger;
        private readonly HubAPI hubAPI;
        private readonly IUserManager userManager;
        private readonly IEventAggregator eventAggregator;
        private readonly ConfigHelper configHelper;

        /// <summary>
        /// Keyed by the broker URL string, as returned by the hub API. Several devices can share
        /// one entry.
        /// </summary>
        private ConcurrentDictionary<string, InternalMqttClientWrapper> mqttClients;
        /// <summary>
        /// 设备Id->mqttUrl
        /// </summary>
        private ConcurrentDictionary<string, string> deviceMqttUrl;
        /// <summary>
        /// topic处理器
        /// </summary>
        private ConcurrentDictionary<string, EventHandler<MqttApplicationMessageReceivedEventArgs>> topicHandlers;
        /// <summary>
        /// 取消器
        /// </summary>
        private CancellationTokenSource cts;
        /// <summary>
        /// 消息Id创建器
        /// </summary>
        private readonly MessageIdCreater messageIdCreater;

        public string AppTag => appTag;

        public MqttManager(MqttManagerOption mqttManagerOption,
            ISimpleLogger logger,
            HubAPI hubAPI,
            IUserManager userManager,
            IEventAggregator eventAggregator,
            ConfigHelper configHelper)
        {
            // Only logger, hubAPI and userManager are null-checked here.
            this.appTag = MqttUtil.CreateAppTagUUID(mqttManagerOption.AppNameForAppTag, EnvironmentExtension.GetMachineUUID());
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.hubAPI = hubAPI ?? throw new ArgumentNullException(nameof(hubAPI));
            this.userManager = userManager ?? throw new ArgumentNullException(nameof(userManager));
            this.eventAggregator = eventAggregator;
            this.configHelper = configHelper;
            mqttClients = new ConcurrentDictionary<string, InternalMqttClientWrapper>();
            deviceMqttUrl = new ConcurrentDictionary<string, string>();
            topicHandlers = new ConcurrentDictionary<string, EventHandler<MqttApplicationMessageReceivedEventArgs>>();
            // Its token goes to every client this manager creates and is cancelled only in
            // Dispose.
            cts = new CancellationTokenSource();
            messageIdCreater = new MessageIdCreater();
        }
        /// <summary>
        /// Raised whenever any broker client connects, through forwarders added in InitMqtt.
        /// </summary>
        public event EventHandler<EventArgs> OnConnected;

        #region 外部方法
        /// <summary>
        /// 注册要远程操作的开发板
        /// </summary>
        public async Task RegisterDevices(string[] deviceIds)
        {
            // 获取设备对应的MQTT服务器并分组
            var hub_urls = (await hubAPI.GetDevServerAddr(deviceIds, HubGetDevServerAddrQueryFlag.Mqtt))
                .GroupBy(i => i.Url)
                .ToDictionary(i => i.Key, i => i.SelectMany(c => c.DeviceNos).Distinct());
            // 生成异步任务来启动对应的MQTT客户端
            var tasksInit = new List<Task>();
            // Devices are grouped by broker. For example, devices A and B on url1 and C on url2
            // give url1→[A,B] and url2→[C], so only two clients start.
            foreach (var item in hub_urls)
            {
                // Registers the URL with the logger's sensitive list before it can appear in log
                // messages.
                logger.AddSensitive(item.Key);
                // The continuation runs SubscribeDefaultTopic once InitMqtt has completed,
                // whatever its outcome. Unwrap makes the added task stand for that subscription.
                // The continuation receives the InitMqtt task but does not inspect it.
                var apiTuple = (item.Key, item.Value.ToArray());
                // 预连接MQTT
                tasksInit.Add(InitMqtt(apiTuple).ContinueWith(SubscribeDefaultTopic(apiTuple)).Unwrap());
                foreach (var deviceId in apiTuple.Item2)
                {
                    // If a device is registered again under another broker, the newer URL replaces
                    // the older one.
                    deviceMqttUrl.AddOrUpdate(deviceId, apiTuple.Item1, (k, v) => apiTuple.Item1);
                }
            }
            // Any failure in the subscription tasks is thrown here.
            await Task.WhenAll(tasksInit);
        }
        /// <summary>
        /// 发布消息
        /// </summary>
        /// <returns>流水号</returns>
        public Task<int> Publish(byte[] message, string devId, MqttFunc mqttFunc, MqttDirection mqttDirection, string appTag = null)
        {
            // Fire-and-forget: no wait handler is attached, so strictMatch has no effect. The
            // caller gets the message id used.
            return PublishCore(message, devId, mqttFunc, mqttDirection, appTag, strictMatch: false);
        }

        /// <summary>
        /// 发布消息，等待预期回复,如果等待超时则返回TaskCanceledException
        /// </summary>
        /// <param name="repeatTimes">最大发送次数,例如5次表示总共发送5次</param>
        public async Task<T> PublishWait<T>(byte[] message, string devId, MqttFunc mqttFunc, MqttDirection mqttDirection, TimeSpan timeout,
            bool strictMatch, int repeatTimes = 0, string appTag = null)
        {
            // Timeouts and retries are handled in PublishWaitRaw. This method only interprets the
            // reply.
            var t = await PublishWaitRaw(message, devId, mqttFunc, mqttDirection, timeout, strictMatch, repeatTimes, appTag).ConfigureAwait(false);
            try
            {
                // A nonzero E is the device's error code. It is thrown together with I.
                if (t.E != 0)
                {
                    throw new FenrinixMqttErrorException(t.E, t.I);
                }
                // Converts the reply's C body to T, so a reply shape that doesn't fit T also
                // throws and is logged below.
                return ((JToken)t.C).ToObject<T>();
            }
            catch (Exception ex)
            {
                logger.Error($"{nameof(PublishWait)} {devId} {mqttFunc} {mqttDirection} failed!", ex, LOG_GROUP);
                // Rethrows the original exception after logging it, keeping its type for the
                // caller.
                throw;
            }
        }
        public async Task<MqttMessage> PublishWaitRaw(byte[] message, string devId, MqttFunc mqttFunc, MqttDirection mqttDirection, TimeSpan timeout,
            bool strictMatch, int repeatTimes = 0, string appTag = null)
        {
            MqttMessage res;
            // Counts attempts. repeatTimes is the total number of sends, so 0 or 1 means a single
            // attempt.
            int times = 0;

            while (true)
            {
                try
                {
                    times++;
                    // A new completion source for each attempt. The previous attempt's handler has
                    // already been detached, because its source was cancelled.
                    var waitTcs = new TaskCompletionSource<MqttMessage>();
                    // A zero timeout waits for a reply with no limit.
                    if (!timeout.Equals(TimeSpan.Zero))
                    {
                        // When the timeout elapses, the registration cancels the source, so the
                        // await below throws TaskCanceledException.
                        var cts = new CancellationTokenSource(timeout);
                        cts.Token.Register((tcs) =>
                        {
                            ((TaskCompletionSource<MqttMessage>)tcs).TrySetCanceled();
                        }, waitTcs);
                    }
                    // Lookup and connection errors from PublishCore reach the catch blocks below
                    // before any wait starts.
                    await PublishCore(message, devId, mqttFunc, mqttDirection, appTag, strictMatch, waitTcs).ConfigureAwait(false);
                    res = await waitTcs.Task.ConfigureAwait(false);
                    break;
                }
                catch (TaskCanceledException ex)
                {
                    logger.Error($"{nameof(PublishWaitRaw)} {devId} {mqttFunc} {mqttDirection} timeout {times}/{repeatTimes}!", ex, LOG_GROUP);
                    // 发送失败重试
                    // 为解决直接发送数据时偶发性没有回复问题，发送数据5次或10次没有回复才返回错误，发送5/10次用时4s/8s最大，4S/8S对加工影响不大
                    if (repeatTimes > 0 && times < repeatTimes)
                    {
                        // With repeatTimes 5, attempts 1 to 4 that time out resend at once with no
                        // delay, and the fifth rethrows.
                        continue;
                    }
                    throw;
                }
                catch (FenrinixMqttNotConnectedException ex)
                {
                    logger.Error($"{nameof(PublishWaitRaw)} {devId} {mqttFunc} {mqttDirection} mqtt not connected {times}/{repeatTimes}!", ex, LOG_GROUP);
                    if (repeatTimes > 0 && times < repeatTimes)
                    {
                        // A disconnected client gets 6 seconds to reconnect before the next
                        // attempt.
                        await Task.Delay(6000).ConfigureAwait(false);
                        continue;
                    }

                    // Running out of attempts here is reported as TaskCanceledException, so
                    // callers see the same exception type as for a timeout.
                    throw new TaskCanceledException("", ex);
                }
                catch (MqttCommunicationException ex)
                {
                    logger.Error($"{nameof(PublishWaitRaw)} {devId} {mqttFunc} {mqttDirection} communication failed {times}/{repeatTimes}!", ex, LOG_GROUP);
                    if (repeatTimes > 0 && times < repeatTimes)
                    {
                        await Task.Delay(6000).ConfigureAwait(false);
                        // 继续执行代码继续发送
                        continue;
                    }
                    // Same handling as for a disconnected client: a 6-second pause per retry, then
                    // TaskCanceledException once attempts run out.
                    throw new TaskCanceledException("", ex);
                }
                catch (Exception ex)
                {
                    // Any other error, such as an unknown device or an undecodable reply, fails at
                    // once without retry.
                    logger.Error($"{nameof(PublishWaitRaw)} {devId} {mqttFunc} {mqttDirection} failed!", ex, LOG_GROUP);
                    throw;
                }
            }
            return res;
        }
        public async Task<bool> PublishWaitStatus(byte[] message, string devId, MqttFunc mqttFunc, MqttDirection mqttDirection, TimeSpan timeout,
            bool strictMatch, int repeatTimes = 0, string appTag = null)
        {
            var t = await PublishWaitRaw(message, devId, mqttFunc, mqttDirection, timeout, strictMatch, repeatTimes, appTag).ConfigureAwait(false);
            // Returns false for a device error code, but timeouts and exhausted retries still
            // throw.
            return t.E == 0;
        }

        /// <summary>
        /// 订阅一个设备的主题
        /// </summary>
        public async Task SubscribeTopic(string key, string devId, MqttFunc mqttFunc, MqttDirection mqttDirection, string appTag = null, Action<byte[]> recv = null)
        {
            // Throws, unlike the overload without a key, when the device or its broker is unknown.
            if (!deviceMqttUrl.TryGetValue(devId, out var mqttUrl))
            {
                throw new FenrinixMqttDevIdNotFoundException($"not found device {devId}");
            }
            if (!mqttClients.TryGetValue(mqttUrl, out var mqttClientWrapper))
            {
                throw new FenrinixMqttUrlNotFoundException($"not found mqtt {mqttUrl}");
            }
            // An empty or null appTag falls back to this manager's own tag.
            var topic = MqttUtil.CreateTopic(devId, mqttFunc, mqttDirection, string.IsNullOrEmpty(appTag) ? this.appTag : appTag);
            await mqttClientWrapper.Client.SubscribeAsync(topic, MqttUtil.DEFAULT_QOS);
            // 消息处理
            if (recv != null)
            {
                // The handler comes from MqttUtil for this topic and passes received payloads to
                // recv.
                var tempHandler = MqttUtil.CreateMqttOnRecvHandler(recv, topic);
                // Each key holds at most one handler. Re-subscribing under the same key detaches
                // the old handler before the new one is stored, so callbacks are not doubled.
                topicHandlers.AddOrUpdate(key, tempHandler,
                    (k, v) =>
                    {
                        mqttClientWrapper.OnReceived -= v;
                        return tempHandler;
                    });
                // Attached after the broker subscription has been sent.
                mqttClientWrapper.OnReceived += tempHandler;
            }
        }
        public async Task UnSubscribeTopic(string key, string devId, MqttFunc mqttFunc, MqttDirection mqttDirection,string appTag=null)
        {
            if (!deviceMqttUrl.TryGetValue(devId, out var mqttUrl))
            {
                throw new FenrinixMqttDevIdNotFoundException($"not found device {devId}");
            }
            if (!mqttClients.TryGetValue(mqttUrl, out var mqttClientWrapper))
            {
                throw new FenrinixMqttUrlNotFoundException($"not found mqtt {mqttUrl}");
            }
            var topic = MqttUtil.CreateTopic(devId, mqttFunc, mqttDirection, string.IsNullOrEmpty(appTag) ? this.appTag : appTag);
            // Unsubscribing at the broker affects every key that uses this topic.
            await mqttClientWrapper.Client.UnsubscribeAsync(topic);
            // The handler is removed by key alone, whatever topic it was created for.
            if (topicHandlers.TryRemove(key, out var handler))
            {
                mqttClientWrapper.OnReceived -= handler;
            }
        }
        /// <summary>
        /// 如果没有已连接的对应MQTT服务器，则不订阅。
        /// 外部收到系统连接状态的消息时，要调用此方法订阅。
        /// 系统会断线自动订阅（不断线则一直连接，不需要订阅），
        /// 如果MQTT返回appTag变更，则所以主题都需要重订阅。
        /// </summary>
        public async Task SubscribeTopic(string devId, MqttFunc mqttFunc, MqttDirection mqttDirection,string appTag=null)
        {
            // Returns silently when the device or its broker is unknown, so it can be called on a
            // status change even before registration.
            if (!deviceMqttUrl.TryGetValue(devId, out var mqttUrl))
            {
                return;
            }
            if (!mqttClients.TryGetValue(mqttUrl, out var mqttClientWrapper))
            {
                return;
            }
            // The appTag is passed to CreateTopic unchanged, without the fallback to this
            // manager's tag used by the keyed overload.
            await mqttClientWrapper.Client.SubscribeAsync(MqttUtil.CreateTopic(devId, mqttFunc, mqttDirection, appTag), MqttUtil.DEFAULT_QOS)
                .ConfigureAwait(false);
        }
        /// <summary>
        /// Returns silently, like its subscribe counterpart, when the device or its broker is
        /// unknown.
        /// </summary>
        public async Task UnSubscribeTopic(string devId, MqttFunc mqttFunc, MqttDirection mqttDirection,string appTag=null)
        {
            if (!deviceMqttUrl.TryGetValue(devId, out var mqttUrl))
            {
                return;
            }
            if (!mqttClients.TryGetValue(mqttUrl, out var mqttClientWrapper))
            {
                return;
            }
            // As in SubscribeTopic, appTag is passed through as given.
            await mqttClientWrapper.Client.UnsubscribeAsync(MqttUtil.CreateTopic(devId, mqttFunc, mqttDirection, appTag))
                .ConfigureAwait(false);

        }

        #endregion

        #region 内部实现
        /// <summary>
        /// 发布消息
        /// </summary>
        /// <param name="waitTCS">等待Tcs</param>
        /// <returns>流水号</returns>
        private async Task<int> PublishCore(byte[] message, string devId, MqttFunc mqttFunc, MqttDirection mqttDirection,
            string appTag, bool strictMatch, TaskCompletionSource<MqttMessage> waitTCS = null)
        {
            // 查找命令通路
            // 1.有设备编号
            // 设备编号存在并有可通路
            if (!deviceMqttUrl.TryGetValue(devId, out var mqttUrl))
            {
                // The three checks separate an unregistered device, a registered device whose
                // broker client is missing, and a client that is not connected. PublishWaitRaw
                // retries only the last case.
                throw new FenrinixMqttDevIdNotFoundException($"not found device {devId}");
            }
            // 设备编号存在但没有可通路
            if (!mqttClients.TryGetValue(mqttUrl, out var mqttClientWrapper))
            {
                throw new FenrinixMqttUrlNotFoundException($"not found mqtt {mqttUrl}");
            }
            if (!mqttClientWrapper.IsAvailable)
            {
                throw new FenrinixMqttNotConnectedException($"mqtt client has not connected {mqttUrl}");
            }
            // The reply is matched against this same topic string below.
            var topic = MqttUtil.CreateTopic(devId, mqttFunc, mqttDirection, string.IsNullOrEmpty(appTag) ? this.appTag : appTag);

            var memoryPool = MemoryPool<byte>.Shared;
            // The rented block can be larger than requested, so later steps slice it to the exact
            // length.
            var buffer = memoryPool.Rent(message.Length + 2);
            var messageId_int = messageIdCreater.GetNewIndex();
            // The 2-byte message id goes first, big-endian. For example, id 258 is written as 0x01
            // 0x02, followed by the caller's bytes.
            BinaryPrimitives.WriteUInt16BigEndian(buffer.Memory.Span, messageId_int);
            message.CopyTo(buffer.Memory.Slice(2));
            EventHandler<MqttApplicationMessageReceivedEventArgs> recvHandler = (object sender, MqttApplicationMessageReceivedEventArgs e) =>
            {
                // Every message on this client reaches the handler, so anything on another topic
                // is ignored.
                if (!MqttUtil.MatchTopic(e.ApplicationMessage.Topic, topic))
                {
                    return;
                }
                var recvMessageId = BinaryPrimitives.ReadUInt16BigEndian(e.ApplicationMessage.Payload.AsSpan());
                // In strict mode only a reply that echoes the same id is accepted. Otherwise the
                // first reply on the topic completes the wait, even if it answers an earlier
                // request.
                if (strictMatch && messageId_int != recvMessageId)
                {
                    return;
                }
                // Drops the 2-byte id and decodes the rest as UTF-8 JSON.
                var recvDataNew = e.ApplicationMessage.Payload.AsSpan().Slice(2).ToArray();
                try
                {
                    var mRes = Encoding.UTF8.GetString(recvDataNew);
                    MqttMessage recvMessage;
                    try
                    {
                        recvMessage = JsonConvert.DeserializeObject<MqttMessage>(mRes);
                    }
                    catch (JsonReaderException ex)
                    {
                        // Wraps JSON errors with the raw text so the log shows what arrived.
                        throw new FenrinixMqttMessageDeserializeException($"raw:{mRes}", ex);
                    }
                    // TrySetResult means later replies, or a reply after a timeout, are ignored.
                    waitTCS.TrySetResult(recvMessage);
                }
                catch (Exception ex)
                {
                    logger.Error($"MQTT:Recv invalid {e.ApplicationMessage.Topic[1]} {e.ApplicationMessage.Payload.ToHexString()}", ex, LOG_GROUP);
                    // Fails the waiting caller instead of letting it run until the timeout.
                    waitTCS.TrySetException(ex);
                }
            };
            // The handler is attached before publishing, so a fast reply cannot arrive unseen.
            if (waitTCS != null)
            {
                mqttClientWrapper.OnReceived += recvHandler;
                waitTCS.Task.ContinueWith((t) =>
                {
                    // Runs on result, fault or cancellation alike, so each wait removes its own
                    // handler.
                    mqttClientWrapper.OnReceived -= recvHandler;
                });
            }
            // Copies exactly the id plus the message, leaving out the spare bytes of the rented
            // block.
            var sendData = buffer.Memory.Slice(0, message.Length + 2).ToArray();
            await mqttClientWrapper.Client.PublishAsync(
                new MqttApplicationMessageBuilder()
                .WithTopic(topic)
                .WithPayload(sendData)
                .WithQualityOfServiceLevel(MqttUtil.DEFAULT_QOS)
                .Build(), CancellationToken.None)

                .ConfigureAwait(false);
            // The rented block goes back to the pool only after the publish succeeds.
            buffer.Dispose();
            // The returned id lets callers match replies themselves.
            return messageId_int;
        }
        private Task InitMqtt((string, string[]) api)
        {
            return Task.Run(async () =>
            {
                try
                {
                    var mqttUrl = new Uri(api.Item1);
                    // If a client for this URL already exists, the update function keeps it, so
                    // registering again reuses the same connection and its subscriptions.
                    var mqttClient = mqttClients.AddOrUpdate(
                        api.Item1,
                        (k) => new InternalMqttClientWrapper(
                            mqttUrl, api.Item2, userManager.CurrentUser, appTag,
                            logger, eventAggregator, cts.Token,
                            configHelper,
                            userManager),
                        (k, v) => v);
                    // Start is awaited before the forwarder is added and before IsAvailable is
                    // checked.
                    await mqttClient.Start();
                    // Forwards this client's connect events to the manager's OnConnected.
                    mqttClient.OnConnected += (object s, MqttClientConnectedEventArgs e) =>
                    {
                        OnConnected?.Invoke(s, e);
                    };

                    // A client that is not available after Start counts as a failed init.
                    if (!mqttClient.IsAvailable)
                    {
                        throw new FenrinixMqttNotConnectedException("Exception connecting to the broker");
                    }
                }
                catch (Exception ex)
                {
                    // Logs the tuple and rethrows.
                    logger.Error($"{nameof(InitMqtt)} {api} failed!", ex, LOG_GROUP);
                    throw;
                }
            });
        }
        /// <summary>
        /// 订阅主题
        /// </summary>
        private Func<Task, Task> SubscribeDefaultTopic((string, string[]) serverUrl)
        {
            // Returned as a continuation so it can be chained after InitMqtt. The argument is the
            // init task, which it does not read.
            return async (initMqttTask) =>
            {
                // If no client was added for this URL, for example because the URL failed to
                // parse, nothing is subscribed.
                if (!mqttClients.TryGetValue(serverUrl.Item1, out var mqttClientWrapper))
                {
                    return;
                }
                await SubscribeAction(mqttClientWrapper.Client, appTag, userManager.CurrentUser, serverUrl.Item2, configHelper);
            };
        }
        /// <summary>
        /// 订阅主题
        /// </summary>
        internal static async Task SubscribeAction(
            IMqttClient mqttClient, string appTag, ILoggedUser user, string[] devs, ConfigHelper configHelper)
        {
            var account = user.Account;
            // 监听账号服务器响应消息
            await mqttClient.SubscribeAsync(MqttUtil.CreateAppTopic(account, MqttAppFunc.Status, MqttDirection.Up), MqttUtil.DEFAULT_QOS);
            // 设置订阅设备监测消息
            var mqttConfig = await configHelper.GetJsonFileConfigAsync<MqttConfig>("mqtt");
            // If the mqtt config is missing or DynamicSubscribe is false, heartbeat topics for all
            // devices are subscribed now. Otherwise they are left to SubscribeTopic calls.
            if (!(mqttConfig?.DynamicSubscribe ?? false))
            {
                // One upward Heart topic per device, built with the given appTag.
                foreach (var dev in devs.Select(i => MqttUtil.CreateTopic(i, MqttFunc.Heart, MqttDirection.Up, appTag)).ToArray())
                {
                    await mqttClient.SubscribeAsync(dev, MqttUtil.DEFAULT_QOS);
                }
            }
        }
        #endregion

        #region Dispose
        /// <summary>
        /// After Clear, any publish or keyed subscribe throws device-not-found until
        /// RegisterDevices runs again. The shared cancellation source stays live, so the manager
        /// can be reused.
        /// </summary>
        public void Clear()
        {
            deviceMqttUrl.Clear();
            foreach (var item in mqttClients)
            {
                // Each client is stopped before the map is emptied, so none are left running
                // without a reference.
                item.Value.Stop();
            }
            mqttClients.Clear();
            // Stored handlers are dropped without being detached.
            topicHandlers.Clear();
        }
        /// <summary>
        /// 检查连接状态，如果设备号为空返回全体连接状态
        /// </summary>
        public bool CheckIsConnected(string devId)
        {
            if (string.IsNullOrEmpty(devId))
            {
                // Works on a snapshot of the clients. With no clients at all, All returns true.
                return mqttClients.Values.ToArray().All(i => i.IsAvailable);
            }
            else
            {
                if (!deviceMqttUrl.TryGetValue(devId, out var mqttUrl))
                {
                    // Throws rather than returning false for an unknown device or broker, as
                    // PublishCore does.
                    throw new FenrinixMqttDevIdNotFoundException($"not found device {devId}");
                }
                if (!mqttClients.TryGetValue(mqttUrl, out var mqttClientWrapper))
                {
                    throw new FenrinixMqttUrlNotFoundException($"not found mqtt {mqttUrl}");
                }
                return mqttClientWrapper.IsAvailable;
            }
        }
        #region IDisposable support
        /// <summary>
        /// Keeps a second Dispose call from cancelling or disposing the source again.
        /// </summary>
        private bool disposedValue = false; // 检测冗余的调用
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Cancels the shared token before stopping the clients. The maps are not
                    // cleared.
                    cts.Cancel();
                    foreach (var item in mqttClients)
                    {
                        item.Value.Stop();
                    }
                    cts.Dispose();
                }

                disposedValue = true;
            }
        }

        /// <summary>
        /// Has no finalizer, so Dispose(false) is never called here.
        /// </summary>
        public void Dispose()
        {
            // 请勿更改此代码。将清理代码放入以上 Dispose(bool disposing) 中。
            Dispose(true);
        }
        #endregion
        #endregion
    }

}

/*
 * Wraps an MQTTnet client in a small lifecycle: Start builds TCP options and connects once, every
 * disconnect schedules a reconnect after one second, and Stop tears the client down for good. The
 * constructor installs the three handler adapters, and the public events forward into their
 * delegate fields, so subscribers run inside MQTTnet's callbacks. Start, Reconnect and Stop share
 * a byte state whose writes are locked, so a stopped wrapper is never marked connected again. The
 * nested client records each subscribed filter and replays them on every connect, because the
 * session is opened clean and the broker forgets subscriptions.
 */
using Autofac;
using MQTTnet;
using MQTTnet.Client;
using MQTTnet.Client.Connecting;
using MQTTnet.Client.Disconnecting;
using MQTTnet.Client.Options;
using MQTTnet.Client.Publishing;
using MQTTnet.Client.Receiving;
using MQTTnet.Client.Subscribing;
using MQTTnet.Client.Unsubscribing;
using MQTTnet.Extensions.ManagedClient;
using MQTTnet.Protocol;
using RestSharp;
using Serilog.Events;
using System;
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Tracing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using CyroTo.Abstractions;
using CyroTo.Configurations;
using CyroTo.Utils;
using static System.Collections.Specialized.BitVector32;
using static System.Net.Mime.MediaTypeNames;

namespace CyroTo.Mqtt;

/// <summary>
/// Mqtt Client
/// </summary>
public class MqttClientWrapper
{
    private readonly string logGroup;
    private InternalMqttClient client;
    private readonly Uri mqttUrl;
    private readonly string userName;
    /// <summary>
    /// Not readonly: when a user manager is present, BuildMqttOption replaces it before each
    /// connect.
    /// </summary>
    private string password;
    private readonly string clientId;
    private readonly ISimpleLogger logger;
    private readonly CancellationToken cancellationToken;
    private readonly ConfigHelper configHelper;
    private readonly IUserManager userManager;
    private IMqttClientOptions mqttOptions;
    /// <summary>
    /// Lifecycle state: 0 before the first connect, 1 connected, 2 reconnecting, 3 stopped. 3 is
    /// terminal, because SetConnected and SetReConnected refuse to leave it.
    /// </summary>
    private byte state;
    /// <summary>
    /// Serialises state writes so a SetStop cannot be overwritten by a connect that already passed
    /// the unlocked check.
    /// </summary>
    private readonly object stateLocker = new();

    /// <summary>
    /// Mqtt Client
    /// </summary>
    /// <param name="logGroup"></param>
    /// <param name="mqttUrl"></param>
    /// <param name="userName"></param>
    /// <param name="password"></param>
    /// <param name="clientId"></param>
    /// <param name="logger"></param>
    /// <param name="cancellationToken"></param>
    /// <param name="configHelper"></param>
    /// <param name="userManager"></param>
    public MqttClientWrapper(string logGroup, Uri mqttUrl, string userName, string? password, string clientId, ISimpleLogger logger, CancellationToken cancellationToken, ConfigHelper configHelper, IUserManager userManager)
    {
        this.logGroup = logGroup;
        this.mqttUrl = mqttUrl;
        this.userName = userName;
        this.password = password;
        this.clientId = clientId;
        this.logger = logger;
        this.cancellationToken = cancellationToken;
        this.configHelper = configHelper;
        this.userManager = userManager;
        var mqttFactory = new MqttFactory();
        client = new InternalMqttClient(mqttFactory.CreateMqttClient());
        // The handlers must be assigned before the event subscriptions below, since the event
        // accessors cast them to the concrete adapter types; setting ConnectedHandler also hooks
        // the resubscription on connect.
        client.ApplicationMessageReceivedHandler = new Mqtt.Handlers.MqttApplicationMessageReceivedHandler();
        client.ConnectedHandler = new Mqtt.Handlers.MqttClientConnectedHandler();
        client.DisconnectedHandler = new Mqtt.Handlers.MqttClientDisconnectedHandler();

        // The wrapper's own handlers; the disconnect one drives automatic reconnection, and Stop
        // removes all three.
        OnReceived += Mqtt_client_MqttMsgPublishReceived;
        OnConnected += Mqtt_client_MqttClientConnected;
        OnDisconnected += Mqtt_client_ConnectionClosed;
    }

    /// <summary>
    /// OnReceived
    /// </summary>
    public event EventHandler<MqttApplicationMessageReceivedEventArgs> OnReceived
    {
        // Subscribers are stored on the adapter's delegate, so they are invoked synchronously
        // inside MQTTnet's receive callback.
        add { ((Mqtt.Handlers.MqttApplicationMessageReceivedHandler)client.ApplicationMessageReceivedHandler).@event += value; }
        remove { ((Mqtt.Handlers.MqttApplicationMessageReceivedHandler)client.ApplicationMessageReceivedHandler).@event -= value; }
    }

    /// <summary>
    /// OnConnected
    /// </summary>
    public event EventHandler<MqttClientConnectedEventArgs> OnConnected
    {
        add { ((Mqtt.Handlers.MqttClientConnectedHandler)client.ConnectedHandler).@event += value; }
        remove { ((Mqtt.Handlers.MqttClientConnectedHandler)client.ConnectedHandler).@event -= value; }
    }

    /// <summary>
    /// OnDisconnected
    /// </summary>
    public event EventHandler<MqttClientDisconnectedEventArgs> OnDisconnected
    {
        add { ((Mqtt.Handlers.MqttClientDisconnectedHandler)client.DisconnectedHandler).@event += value; }
        remove { ((Mqtt.Handlers.MqttClientDisconnectedHandler)client.DisconnectedHandler).@event -= value; }
    }

    /// <summary>
    /// Client
    /// </summary>
    public IMqttClient Client => client;

    /// <summary>
    /// Start
    /// </summary>
    /// <returns></returns>
    public async Task Start()
    {
        try
        {
            // Only the initial state connects; any other state, including stopped, is treated as
            // already connected and just logged.
            if (state == 0)
            {
                BuildMqttOption();
                // Use TCP connection.
                await client.ConnectAsync(mqttOptions, CancellationToken.None);
                // If Stop ran while ConnectAsync was pending, the state stays stopped and this
                // throw lands in the catch below.
                if (!SetConnected())
                {
                    throw new InvalidOperationException("MqttClientWrapper has stopped.");
                }
            }
            else
            {
                logger.Debug($"mqtt alrerady connected {mqttUrl}.", logGroup);
            }
        }
        catch (Exception e)
        {
            // Failures are logged and swallowed, and Start itself leaves state at 0, so callers
            // have to check IsAvailable.
            logger.Error($"connect {mqttUrl} failed!", e, logGroup);
        }
    }

    /// <summary>
    /// Stop
    /// </summary>
    public void Stop()
    {
        if (client is not null)
        {
            // The subclass hook runs before the handlers are removed and the client is disposed.
            StopCore();
            // Removing the disconnect handler before disconnecting keeps this deliberate
            // disconnect from scheduling a reconnect.
            OnReceived -= Mqtt_client_MqttMsgPublishReceived;
            OnConnected -= Mqtt_client_MqttClientConnected;
            OnDisconnected -= Mqtt_client_ConnectionClosed;
            client.DisconnectAsync();
            client.Dispose();
            // From here on Client returns null.
            client = null!;
        }
        // Outside the null check, so calling Stop twice still ends in the stopped state.
        SetStop();
    }

    /// <summary>
    /// ReconnectCore
    /// </summary>
    /// <returns></returns>
    protected virtual Task ReconnectCore()
    {
        // Subclass hook awaited by Reconnect after a successful connect and before the state
        // returns to connected; the default does nothing.
        return Task.CompletedTask;
    }

    /// <summary>
    /// StopCore
    /// </summary>
    protected virtual void StopCore()
    {
    }

    private void BuildMqttOption()
    {
        // With a user manager, the stored password becomes the current user's credential, prefixed
        // t: for certificate login and p: otherwise; because this runs before every connect, a
        // reconnect picks up a changed user.
        if (userManager is not null)
        {
            var u = userManager.CurrentUser;
            password = u.LoggedType == LoggedType.Cert ? "t:" + u.UToken : "p:" + u.Password;
            logger.Verbose("MqttClientWrapper use UserManager clientId", "DefaultVerbose");
        }
        else
        { 
            logger.Verbose("MqttClientWrapper use password arg", "DefaultVerbose");
        }
        // Uri.Port is -1 when the URL has no port and its scheme has no default, and then the
        // standard MQTT port 1883 is used; the clean session is why InternalMqttClient replays
        // subscriptions itself.
        var mqttClientOptions = new MqttClientOptionsBuilder()
         .WithClientId(clientId)
         .WithCredentials(userName, password)
         .WithTcpServer(mqttUrl.Host, mqttUrl.Port == -1 ? 1883 : mqttUrl.Port)
         .WithCleanSession(true)
         .Build();
        mqttOptions = mqttClientOptions;
    }

    /// <summary>
    /// Runs from the disconnect handler after a delay: marks the state reconnecting, rebuilds
    /// options, connects, lets a subclass restore its own setup, then marks it connected. Any
    /// failure, including a stop in between, is logged, and this method does not retry.
    /// </summary>
    private async Task Reconnect()
    {
        try
        {
            //try reconnect
            if (!SetReConnected())
            {
                // Because state 2 is claimed first, a wrapper stopped during the one-second delay
                // never reconnects.
                throw new InvalidOperationException("MqttClientWrapper has stopped.");
            }
            BuildMqttOption();
            await client.ConnectAsync(mqttOptions, CancellationToken.None);
            await ReconnectCore();
            if (!SetConnected())
            {
                throw new InvalidOperationException("MqttClientWrapper has stopped.");
            }
        }
        catch (Exception e)
        {
            logger.Error("First commected failed", e, logGroup);
        }
    }

    private void Mqtt_client_MqttClientConnected(object sender, MqttClientConnectedEventArgs e)
    {
        logger.Verbose("Mqtt_client_MqttClientConnected", logGroup);
    }

    private void Mqtt_client_ConnectionClosed(object sender, MqttClientDisconnectedEventArgs e)
    {
        // The one-second delay runs on the thread pool and the continuation's task is not
        // observed, so errors have to be caught inside Reconnect, which it does.
        logger.Verbose("Mqtt_client_ConnectionClosed", logGroup);
        //reconnect
        Task.Delay(1000).ContinueWith(async t =>
        {
            await Reconnect();
        });
    }
    private void Mqtt_client_MqttMsgPublishReceived(object sender, MqttApplicationMessageReceivedEventArgs e)
    {
    }

    /// <summary>
    /// IsAvailable
    /// </summary>
    public bool IsAvailable => state == 1;

    /// <summary>
    /// The unlocked reads answer quickly for already connected or stopped; the locked re-check
    /// covers a SetStop between the read and the write. It returns false only when stopped.
    /// Example: state 2 takes the lock, becomes 1 and returns true.
    /// </summary>
    private bool SetConnected()
    {
        if (state == 1)
        {
            return true;
        }
        else if (state == 3)
        {
            return false;
        }
        lock (stateLocker)
        {
            if (state != 3)
            {
                state = 1;
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Same pattern as SetConnected for state 2: from 0 or 1 it moves to 2, and from 3 it returns
    /// false.
    /// </summary>
    private bool SetReConnected()
    {
        if (state == 2)
        {
            return true;
        }
        else if (state == 3)
        {
            return false;
        }
        lock (stateLocker)
        {
            if (state != 3)
            {
                state = 2;
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Written under the lock but with no check, so it overrides any state and wins over a connect
    /// that has not yet taken the lock.
    /// </summary>
    private void SetStop()
    {
        lock (stateLocker)
        {
            state = 3;
        }
    }

    /// <summary>
    /// Pass-through IMqttClient that keeps a topic-keyed record of subscribed filters and replays
    /// it on each connect; the remaining members forward to the wrapped MQTTnet client.
    /// </summary>
    private class InternalMqttClient : IMqttClient
    {
        private IMqttClient mqttClient;

        /// <summary>
        /// Keyed by topic string, so subscribing the same topic again replaces the stored filter,
        /// for example with a new QoS, instead of adding a duplicate.
        /// </summary>
        private ConcurrentDictionary<string, MqttTopicFilter> topics = new();

        public InternalMqttClient(IMqttClient mqttClient)
        {
            this.mqttClient = mqttClient;
        }

        public bool IsConnected => mqttClient.IsConnected;

        public IMqttClientOptions Options => mqttClient.Options;

        public IMqttClientConnectedHandler ConnectedHandler
        {
            get => mqttClient.ConnectedHandler;
            // The cast means only the connected adapter type can be assigned, and each assignment
            // adds another ReSubscribeAsync subscription.
            set
            {
                mqttClient.ConnectedHandler = value;
                ((Mqtt.Handlers.MqttClientConnectedHandler)mqttClient.ConnectedHandler).@event += ReSubscribeAsync;
            }
        }

        public IMqttClientDisconnectedHandler DisconnectedHandler
        {
            get => mqttClient.DisconnectedHandler;
            set => mqttClient.DisconnectedHandler = value;
        }

        public IMqttApplicationMessageReceivedHandler ApplicationMessageReceivedHandler
        {
            get => mqttClient.ApplicationMessageReceivedHandler!;
            set => mqttClient.ApplicationMessageReceivedHandler = value;
        }

        public async Task<MqttClientConnectResult> ConnectAsync(IMqttClientOptions options, CancellationToken cancellationToken)
        {
            // The first continuation passes the result through, or rethrows the original error via
            // GetResult when the connect faulted or was cancelled. The second spins SpinWait(2000)
            // and then reads Result, so a failed connect reaches the awaiting caller as an
            // AggregateException wrapping that error.
            return await mqttClient.ConnectAsync(options, cancellationToken).ContinueWith(t =>
            {
                if (t.Status == TaskStatus.RanToCompletion)
                {
                    return t.Result;
                }
                return t.GetAwaiter().GetResult();
            }).ContinueWith(t =>
            {
                Thread.SpinWait(2000);
                return t.Result;
            });
        }

        public Task DisconnectAsync(MqttClientDisconnectOptions options, CancellationToken cancellationToken)
        {
            return mqttClient.DisconnectAsync(options, cancellationToken);
        }

        public void Dispose()
        {
            mqttClient.Dispose();
        }

        public Task PingAsync(CancellationToken cancellationToken)
        {
            return mqttClient.PingAsync(cancellationToken);
        }

        public Task<MqttClientPublishResult> PublishAsync(MqttApplicationMessage applicationMessage, CancellationToken cancellationToken)
        {
            return mqttClient.PublishAsync(applicationMessage, cancellationToken);
        }

        public Task SendExtendedAuthenticationExchangeDataAsync(MQTTnet.Client.ExtendedAuthenticationExchange.MqttExtendedAuthenticationExchangeData data, CancellationToken cancellationToken)
        {
            return mqttClient.SendExtendedAuthenticationExchangeDataAsync(data, cancellationToken);
        }

        public Task<MqttClientSubscribeResult> SubscribeAsync(MqttClientSubscribeOptions options, CancellationToken cancellationToken)
        {
            // Filters are recorded before the broker replies and kept even if the subscribe fails,
            // so the next connect tries them again.
            foreach (var topicFilter in options.TopicFilters)
            {
                topics.AddOrUpdate(topicFilter.Topic, topicFilter, delegate (string k, MqttTopicFilter v) { return topicFilter; });
            };
            // A faulted or cancelled subscribe is not rethrown; the returned task completes with
            // null instead of a result.
            return mqttClient.SubscribeAsync(options, cancellationToken).ContinueWith(t =>
            {
                if (t.Status == TaskStatus.RanToCompletion)
                {
                    return t.Result;
                }
                return default;
            }).ContinueWith(t =>
            {
                Thread.SpinWait(5);
                return t.Result;
            });
        }

        public Task<MqttClientUnsubscribeResult> UnsubscribeAsync(MqttClientUnsubscribeOptions options, CancellationToken cancellationToken)
        {
            foreach (var topicFilter in options.TopicFilters)
            {
                // Removed by topic string, the same key SubscribeAsync uses, so an unsubscribed
                // topic is not replayed on reconnect; removal happens even if the broker call
                // later fails.
                topics.TryRemove(topicFilter, out _);
            };
            return mqttClient.UnsubscribeAsync(options, cancellationToken).ContinueWith(t =>
            {
                if (t.Status == TaskStatus.RanToCompletion)
                {
                    return t.Result;
                }
                return default;
            }).ContinueWith(t =>
            {
                Thread.SpinWait(5);
                return t.Result;
            });
        }

        /// <summary>
        /// Runs synchronously inside the connected callback and blocks until the broker answers,
        /// and with nothing recorded it does nothing. The constructor sets ConnectedHandler before
        /// the wrapper adds its own handler, so this runs first among connected subscribers.
        /// </summary>
        internal void ReSubscribeAsync(object sender, MqttClientConnectedEventArgs args)
        {
            var topics = this.topics.Values.ToArray();
            if (topics.Length > 0)
            {
                // Calls the inner client directly, so the replay does not record the filters
                // again; the array snapshot keeps concurrent changes out of this call.
                mqttClient.SubscribeAsync(topics).GetAwaiter().GetResult();
            }
        }
    }
}

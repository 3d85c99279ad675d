// Stand-in for the vendor cloud's MQTT broker (not the product), on MQTTnet.Server: it signs app clients in
// ("t:<token>" or "p:<MD5 of the password>"), hands requests on device topics /<f>/<devId>/<appTag>/<u|d>
// to the simulated gateways and sends their replies straight to the requesting client (the cloud subscribes
// the client itself), and publishes /app/status/<account>/u and /app/data/<dev>/u.
using System.Buffers;
using System.Net;
using System.Text;
using System.Text.Json;
using MQTTnet;
using MQTTnet.Protocol;
using MQTTnet.Server;

namespace CloudStandIn;

public class Broker
{
    const string SELF = "standin";
    readonly Store store;
    MqttServer server;

    public Broker(Store store) => this.store = store;

    public async Task Start(int port)
    {
        var options = new MqttServerFactory().CreateServerOptionsBuilder()
            .WithDefaultEndpoint()
            .WithDefaultEndpointBoundIPAddress(IPAddress.Loopback)
            .WithDefaultEndpointBoundIPV6Address(IPAddress.None)
            .WithDefaultEndpointPort(port)
            .Build();
        server = new MqttServerFactory().CreateMqttServer(options);
        server.ValidatingConnectionAsync += e =>
        {
            var acc = store.FindByName(e.UserName) ?? store.FindCert(e.UserName);
            var pwd = e.Password ?? "";
            bool ok = acc != null && (pwd.StartsWith("t:") ? store.CheckToken(pwd[2..]) == acc
                : pwd.StartsWith("p:") && Store.PasswordMatches(acc, pwd[2..]));
            if (!ok) e.ReasonCode = MqttConnectReasonCode.BadUserNameOrPassword;
            Console.WriteLine($"[standin] MQTT connect {e.ClientId} user {e.UserName}: {(ok ? "accepted" : "refused")}");
            return Task.CompletedTask;
        };
        server.ClientConnectedAsync += e => server.SubscribeAsync(e.ClientId, $"/app/status/{e.UserName}/u");
        server.InterceptingPublishAsync += OnPublish;
        await server.StartAsync();
        Console.WriteLine($"[standin] MQTT broker on 127.0.0.1:{port}");
    }

    Task OnPublish(InterceptingPublishEventArgs e)
    {
        var topic = e.ApplicationMessage.Topic;
        var payload = e.ApplicationMessage.Payload.ToArray();
        var parts = topic.Split('/');
        if (e.ClientId is null or SELF) return Task.CompletedTask; // our own injected messages
        if (parts.Length == 5 && parts[1] == "app" && parts[2] == "data" && parts[4] == "d")
        {
            var gw = store.FindGateway(parts[3]);
            if (gw != null && gw.Online == 1)
                _ = Task.Run(() => Publish($"/app/data/{parts[3]}/u", gw.DataUpload(gw.SetData(payload))));
            return Task.CompletedTask;
        }
        if (parts.Length != 5 || parts[1].Length != 1 || parts[4] is not ("u" or "d")) return Task.CompletedTask;
        var target = store.FindGateway(parts[2]);
        if (target == null) return Task.CompletedTask;
        e.ProcessPublish = false; // the gateway is ours: the request goes to it alone
        if (target.Online != 1) return Task.CompletedTask; // an offline gateway stays silent
        _ = Task.Run(async () =>
        {
            var reply = target.Handle(payload);
            if (reply == null) return;
            var replyTopic = topic[..^1] + (parts[4] == "u" ? "d" : "u");
            await server.SubscribeAsync(e.ClientId, replyTopic);
            await Publish(replyTopic, reply);
        });
        return Task.CompletedTask;
    }

    public Task Publish(string topic, byte[] payload)
    {
        if (payload == null || server == null) return Task.CompletedTask;
        var msg = new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(payload).Build();
        return server.InjectApplicationMessage(new InjectedMqttApplicationMessage(msg) { SenderClientId = SELF });
    }

    /// <summary>Sets a gateway on- or offline and tells every account that sees it.</summary>
    public async Task SetOnline(Gateway gw, int value)
    {
        gw.Online = value;
        var body = JsonSerializer.SerializeToUtf8Bytes(new { f = "online", c = new { deviceId = gw.Devid, deviceName = gw.Name, status = value } });
        foreach (var name in store.OwnersOf(gw).SelectMany(a => new[] { a.Name, a.Tel, a.Email }).Where(n => !string.IsNullOrEmpty(n)))
            await Publish($"/app/status/{name}/u", body);
    }

    /// <summary>Drops one client's connection (or every client's), as a network fault would.</summary>
    public async Task Kick(string clientId)
    {
        foreach (var c in await server.GetClientsAsync())
            if (clientId == null || c.Id == clientId) await c.DisconnectAsync(new MqttServerClientDisconnectOptions());
    }

    /// <summary>Uploads the values of a gateway's data points (all of them, or one).</summary>
    public Task Upload(Gateway gw, long? dataId = null) =>
        Publish($"/app/data/{gw.Devid}/u", gw.DataUpload(gw.Points.Where(x => dataId == null || x.d.DataId == dataId)));

    public void StartPeriodicUploads(int seconds)
    {
        if (seconds <= 0) return;
        _ = Task.Run(async () =>
        {
            while (true)
            {
                await Task.Delay(TimeSpan.FromSeconds(seconds));
                foreach (var gw in store.Seed.Gateways.Where(g => g.Online == 1)) await Upload(gw);
            }
        });
    }
}

// Stand-in for the vendor cloud and its gateways (not the product; see README): one program on 127.0.0.1 with
// the cloud's HTTP APIs (Cloud.cs), its MQTT broker (Broker.cs) and simulated gateways (Gateway.cs), all in
// memory, seeded from seed.json. Stand-in-only endpoints under /standin/ let tests read an SMS code and drive
// the gateways. Args: --http-port 8080 --mqtt-port 1883 --udp-port 48899 (0: off) --udp-bind 127.0.0.1 --seed <file>
using System.Net;
using System.Text.Json.Nodes;
using CloudStandIn;

var opt = new Dictionary<string, string> { ["http-port"] = "8080", ["mqtt-port"] = "1883", ["udp-port"] = "48899", ["udp-bind"] = "127.0.0.1", ["seed"] = Path.Combine(AppContext.BaseDirectory, "seed.json") };
for (int i = 0; i + 1 < args.Length; i += 2) opt[args[i].TrimStart('-')] = args[i + 1];
int httpPort = int.Parse(opt["http-port"]), mqttPort = int.Parse(opt["mqtt-port"]), udpPort = int.Parse(opt["udp-port"]);

var store = new Store(opt["seed"]);
Gateway.MqttPort = mqttPort;
var broker = new Broker(store);
await broker.Start(mqttPort);
broker.StartPeriodicUploads(store.Seed.DataIntervalSec);
if (udpPort > 0) UdpGateway.Run(store, IPAddress.Parse(opt["udp-bind"]), udpPort);

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls($"http://127.0.0.1:{httpPort}");
var app = builder.Build();
app.Use(async (ctx, next) =>
{
    await next();
    Console.WriteLine($"[standin] HTTP {ctx.Request.Method} {ctx.Request.Path} -> {ctx.Response.StatusCode}");
});
Cloud.Map(app, store, httpPort, mqttPort);

// ---- stand-in only
app.MapGet("/standin/lastcode", (string username) =>
    Results.Json(new { username = username ?? store.LastCodeUser, code = username == null || username == store.LastCodeUser ? store.LastCode : null }));
Gateway Gw(string sn) => store.FindGateway(sn);
app.MapPost("/standin/gateway/{sn}/online", async (string sn, int value) =>
{
    if (Gw(sn) is not Gateway gw) return Results.NotFound();
    await broker.SetOnline(gw, value);
    return Results.Json(new { gw.Devid, online = gw.Online });
});
app.MapPost("/standin/gateway/{sn}/data", async (string sn, long? id, string value) =>
{
    if (Gw(sn) is not Gateway gw) return Results.NotFound();
    if (id != null && value != null && gw.Points.FirstOrDefault(x => x.d.DataId == id).d is DataPoint d) d.Value = value;
    await broker.Upload(gw, id);
    return Results.Json(new { gw.Devid, points = gw.Points.Select(x => new { x.d.DataId, x.d.Value }) });
});
app.MapPost("/standin/mqtt/kick", async (string clientId) => { await broker.Kick(clientId); return Results.Ok(); });
app.MapGet("/standin/gateway/{sn}", (string sn) => Gw(sn) is Gateway gw
    ? Results.Json(new { gw.Devid, gw.Sn, gw.Online, settings = gw.State, gw.SerialMode, gw.SerialTag, gw.SerialParams, gw.BoundBuses })
    : Results.NotFound());

Console.WriteLine($"[standin] HTTP on http://127.0.0.1:{httpPort}");
await app.StartAsync();
Console.WriteLine("[standin] ready");
await app.WaitForShutdownAsync();

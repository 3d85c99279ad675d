// Stand-in for a PLC network gateway (a device, not the product): it keeps its settings and answers
// AT commands, serial, USB and virtual-adapter requests framed as [2-byte big-endian id][JSON], over the
// stand-in broker (Broker.cs) and over UDP port 48899 (UdpGateway below, with the LAN search reply).
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CloudStandIn;

public class Gateway
{
    public static int MqttPort;
    const string OK = "\r\nOK\r\n", ERROR = "\r\nERROR\r\n";
    static readonly JsonSerializerOptions Plain = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>One id, as the program reads it: 20 characters beginning with the product prefix.</summary>
    public string Sn { get; set; }
    public string Devid => Sn;
    public string Mac { get; set; }
    public string Name { get; set; }
    public string Version { get; set; } = "1.0.0";
    public long ProjectId { get; set; }
    public long GroupId { get; set; }
    public int Online { get; set; } = 1;
    /// <summary>Answers on the UDP port (the LAN gateway).</summary>
    public bool Lan { get; set; }
    /// <summary>Suffixes of its virtual devices ("-2" second serial port, "-U1" USB...).</summary>
    public List<string> Virtual { get; set; } = new();
    public Dictionary<string, string> Settings { get; set; } = new();
    public List<JsonObject> Usb { get; set; } = new();
    /// <summary>Virtual adapter answer: ipaddr, netmask, innerIpAddr.</summary>
    public JsonObject Inner { get; set; } = new();
    public List<Slave> Slaves { get; set; } = new();

    // state
    Dictionary<string, string> seedSettings;
    public Dictionary<string, string> State { get; private set; }
    public bool SerialMode { get; private set; }
    public string SerialTag { get; private set; }
    public JsonNode SerialParams { get; private set; }
    public HashSet<string> BoundBuses { get; } = new();
    readonly object sync = new();

    public void Init(Dictionary<string, string> defaults)
    {
        seedSettings = new(defaults, StringComparer.OrdinalIgnoreCase);
        foreach (var kv in Settings) seedSettings[kv.Key] = kv.Value;
        seedSettings["SN"] = Sn;
        seedSettings["MAC"] = Mac;
        seedSettings["VER"] = Version;
        State = new(seedSettings, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>One AT command: a query gives "+NAME:value" and OK, a set stores and gives OK, unknown gives ERROR.</summary>
    public string At(string cmd)
    {
        var c = (cmd ?? "").Trim();
        if (c.Equals("AT", StringComparison.OrdinalIgnoreCase)) return OK;
        if (!c.StartsWith("AT+", StringComparison.OrdinalIgnoreCase)) return ERROR;
        var body = c[3..];
        int eq = body.IndexOf('=');
        string name = eq < 0 ? body.TrimEnd('?') : body[..eq], arg = eq < 0 ? null : body[(eq + 1)..];
        lock (sync)
        {
            if (name.Equals("Z", StringComparison.OrdinalIgnoreCase)) return OK;
            if (name.Equals("RELD", StringComparison.OrdinalIgnoreCase))
            {
                State = new(seedSettings, StringComparer.OrdinalIgnoreCase);
                return OK;
            }
            if (name.Equals("PINGSVR", StringComparison.OrdinalIgnoreCase) && arg != null)
                return $"\r\n+{name}:{arg},12\r\n{OK}";
            if (!State.ContainsKey(name)) return ERROR;
            if (arg == null) return $"\r\n+{name}:{State[name]}\r\n{OK}";
            State[name] = arg;
            return OK;
        }
    }

    static object Msg(string f, object c, long e = 0, string i = "") => new { f, c, e, i };

    /// <summary>Answers one framed request; null when the device stays silent.</summary>
    public byte[] Handle(byte[] p)
    {
        if (p.Length < 3) return null;
        JsonObject req = null;
        try { req = JsonNode.Parse(p.AsSpan(2)) as JsonObject; } catch (JsonException) { }
        if (req == null) return SerialMode ? p : null; // bytes on the serial line come back (loopback)
        object reply;
        if (req["at"] is JsonArray at)
            reply = Msg("at", at.Select(x => new { c = (string)x, r = At((string)x) }).ToArray());
        else if (req["t"] is JsonObject t)
        {
            int c = (int?)t["c"] ?? 0;
            lock (sync)
            {
                if (c == 1) (SerialMode, SerialTag) = (true, (string)t["tag"]);
                else if (c == 3) (SerialMode, SerialTag) = (false, null);
            }
            reply = c is 1 or 2 or 3 ? Msg("t", t.DeepClone()) : Msg("t", null, 1, "unknown t command");
        }
        else if (req["serial"] is JsonArray s)
        {
            SerialParams = s.DeepClone();
            reply = Msg("serial", s.DeepClone());
        }
        else if (req["type"] is JsonNode type)
            reply = Service((string)type, req["req"] as JsonObject ?? new JsonObject());
        else
            reply = Msg("", null, 1, "unknown request");
        var json = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(reply, Plain));
        return [p[0], p[1], .. json];
    }

    object Service(string type, JsonObject r)
    {
        string appTag = (string)r["appTag"];
        int option = (int?)r["option"] ?? 0;
        string busid = (string)r["busid"];
        lock (sync)
            switch (type)
            {
                case "usb" when option == 0:
                    return Msg("usb", new { cmd = 0, appTag, bus = Usb });
                case "usb" when option == 1:
                    return Usb.Any(b => (string)b["busid"] == busid) && BoundBuses.Add(busid)
                        ? Msg("usb", new { cmd = 1, appTag, busid }) : Msg("usb", null, 1, $"can not bind {busid}");
                case "usb" when option == 2:
                    return BoundBuses.Remove(busid) ? Msg("usb", new { cmd = 2, appTag, busid }) : Msg("usb", null, 1, $"{busid} is not bound");
                case "mac":
                    var c = (JsonObject)Inner.DeepClone();
                    c["cmd"] = option; c["appTag"] = appTag; c["mac"] = Mac;
                    return Msg("mac", c);
                case "maddr":
                    return Msg("maddr", new { cmd = 80, appTag, iptype = "mqtt", mipaddr = "127.0.0.1", mport = MqttPort });
                default:
                    return Msg(type, null, 1, $"unknown request {type}/{option}");
            }
    }

    public IEnumerable<(Slave s, DataPoint d)> Points => Slaves.SelectMany(s => s.Points.Select(d => (s, d)));

    /// <summary>A data upload for /app/data/&lt;dev&gt;/u: {"dataPoints":[{dataPointId,value,timeMs,slaveIndex}]}.</summary>
    public byte[] DataUpload(IEnumerable<(Slave s, DataPoint d)> points)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var list = points.Select(x => new { dataPointId = x.d.DataId, value = x.d.Value, timeMs = now, slaveIndex = x.s.SlaveIndex }).ToArray();
        return list.Length == 0 ? null : JsonSerializer.SerializeToUtf8Bytes(new { dataPoints = list });
    }

    /// <summary>Applies a write {"setDataPoint":[{dataPointId,value,...}]} sent on /app/data/&lt;dev&gt;/d; gives the points changed.</summary>
    public List<(Slave s, DataPoint d)> SetData(byte[] payload)
    {
        var changed = new List<(Slave, DataPoint)>();
        try
        {
            if (JsonNode.Parse(payload)?["setDataPoint"] is not JsonArray set) return changed;
            foreach (var item in set)
            {
                var hit = Points.FirstOrDefault(x => x.d.DataId == (long?)item?["dataPointId"]);
                if (hit.d == null) continue;
                hit.d.Value = item["value"]?.ToString();
                changed.Add(hit);
            }
        }
        catch (JsonException) { }
        return changed;
    }
}

/// <summary>The LAN gateway's UDP port: search keyword reply, AT frames, and the old raw AT form.</summary>
public static class UdpGateway
{
    public static void Run(Store store, IPAddress bind, int port)
    {
        var udp = new UdpClient(new IPEndPoint(bind, port)) { EnableBroadcast = true };
        Console.WriteLine($"[standin] UDP gateway on {bind}:{port}");
        new Thread(() =>
        {
            while (true)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                byte[] data;
                try { data = udp.Receive(ref from); } catch (SocketException) { continue; }
                var gw = store.Seed.Gateways.FirstOrDefault(g => g.Lan);
                if (gw == null) continue;
                var text = Encoding.UTF8.GetString(data);
                byte[] reply;
                if (text == gw.State.GetValueOrDefault("SEARCHKEY"))
                {
                    foreach (var other in store.Seed.Gateways.Where(g => g.Lan && g != gw)) // every LAN gateway answers a search
                    {
                        reply = Encoding.UTF8.GetBytes($"{bind},{other.Mac},{other.Name},{other.Version},{other.Sn}");
                        udp.Send(reply, reply.Length, from);
                    }
                    reply = Encoding.UTF8.GetBytes($"{bind},{gw.Mac},{gw.Name},{gw.Version},{gw.Sn}");
                }
                else if (text.StartsWith("AT", StringComparison.OrdinalIgnoreCase))
                    reply = [0, 0, .. Encoding.UTF8.GetBytes(gw.At(text))];
                else
                    reply = gw.Handle(data);
                Console.WriteLine($"[standin] UDP {from} {(reply == null ? "no reply" : "answered")} {text.Length} chars");
                if (reply != null) udp.Send(reply, reply.Length, from);
            }
        }) { IsBackground = true, Name = "udp-gateway" }.Start();
    }
}

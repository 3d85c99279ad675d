// Stand-in for the vendor cloud's data (not the product): accounts, tokens, SMS codes, projects, groups,
// templates and gateways, seeded from seed.json and kept in memory while the stand-in runs.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CloudStandIn;

public class Account
{
    public long Uid { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("account")] public string Name { get; set; }
    public string Tel { get; set; } = "";
    public string Email { get; set; } = "";
    public string Password { get; set; }
    /// <summary>true: a cloud-configuration user (fenrinixCloud login); false: an account of the auth service.</summary>
    public bool CloudUser { get; set; }
    public List<long> Projects { get; set; } = new();
}

public class GroupNode
{
    public long Id { get; set; }
    public string Title { get; set; }
    public List<GroupNode> Children { get; set; } = new();
}

public class Project
{
    public long Id { get; set; }
    public string ProjectName { get; set; }
    public List<GroupNode> Groups { get; set; } = new();
    public List<JsonObject> Templates { get; set; } = new();
}

public class Slave
{
    public string SlaveIndex { get; set; }
    public string SlaveName { get; set; }
    public List<DataPoint> Points { get; set; } = new();
}

public class DataPoint
{
    public long DataId { get; set; }
    public string Name { get; set; }
    public string ItemId { get; set; }
    public string DataType { get; set; } = "short";
    public int WriteRead { get; set; } = 2;
    public string Formula { get; set; } = "";
    public string ReverseFormula { get; set; } = "";
    public string Value { get; set; } = "0";
}

public class Seed
{
    public int TokenSeconds { get; set; } = 7200;
    public int DataIntervalSec { get; set; } = 10;
    public List<Account> Accounts { get; set; } = new();
    public List<Project> Projects { get; set; } = new();
    public Dictionary<string, string> DefaultSettings { get; set; } = new();
    public List<Gateway> Gateways { get; set; } = new();
    public List<JsonObject> Updates { get; set; } = new();
}

public class Store
{
    public readonly Seed Seed;
    readonly ConcurrentDictionary<string, (Account acc, long exp)> tokens = new();
    readonly ConcurrentDictionary<string, string> codes = new(StringComparer.OrdinalIgnoreCase);
    public string LastCodeUser, LastCode;

    public Store(string seedFile)
    {
        var opt = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip };
        Seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(seedFile), opt);
        foreach (var g in Seed.Gateways) g.Init(Seed.DefaultSettings);
    }

    public static string Md5(string s) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(s)));

    /// <summary>A password as sent: its MD5, in either case.</summary>
    public static bool PasswordMatches(Account a, string sent) =>
        Md5(a.Password).Equals(sent, StringComparison.OrdinalIgnoreCase);

    public Account FindCert(string user) => Seed.Accounts.FirstOrDefault(a => !a.CloudUser && user != null &&
        (a.Name == user || a.Tel == user || a.Email.Equals(user, StringComparison.OrdinalIgnoreCase)));

    public Account FindCloudUser(string user) => Seed.Accounts.FirstOrDefault(a => a.CloudUser && a.Name == user);

    public Account FindByName(string account) => Seed.Accounts.FirstOrDefault(a => a.Name == account);

    /// <summary>Issues a JWT-shaped token ({sub, uid, exp, iat} in its middle part, as EltaTia reads it).</summary>
    public string IssueToken(Account a)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), exp = now + Seed.TokenSeconds;
        string Part(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=');
        string body;
        do // the token travels unescaped in a query string: keep '+' and '/' out of it
        {
            body = Part(JsonSerializer.Serialize(new { sub = a.Name, uid = a.Uid, exp, iat = now, jti = RandomNumberGenerator.GetHexString(8) }));
        } while (body.Contains('+') || body.Contains('/'));
        var token = Part("{\"alg\":\"none\",\"typ\":\"JWT\"}") + "." + body + "." + RandomNumberGenerator.GetHexString(24).ToLowerInvariant();
        tokens[token] = (a, exp);
        return token;
    }

    public Account CheckToken(string token) =>
        token != null && tokens.TryGetValue(token, out var t) && t.exp > DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? t.acc : null;

    public string NewCode(string user)
    {
        var code = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
        codes[user] = code;
        (LastCodeUser, LastCode) = (user, code);
        return code;
    }

    /// <summary>A code is good once.</summary>
    public bool TakeCode(string user, string code) =>
        user != null && code != null && codes.TryGetValue(user, out var c) && c == code && codes.TryRemove(user, out _);

    public IEnumerable<Gateway> GatewaysOf(Account a) => Seed.Gateways.Where(g => a.Projects.Contains(g.ProjectId));

    public IEnumerable<Account> OwnersOf(Gateway g) => Seed.Accounts.Where(a => a.Projects.Contains(g.ProjectId));

    /// <summary>A gateway by its id, or a virtual device id (id + "-2", "-U1"...).</summary>
    public Gateway FindGateway(string id) => id == null ? null :
        Seed.Gateways.FirstOrDefault(g => g.Sn == id) ??
        Seed.Gateways.FirstOrDefault(g => id.StartsWith(g.Sn + "-"));

    public Project FindProject(long id) => Seed.Projects.FirstOrDefault(p => p.Id == id);

    public static IEnumerable<(GroupNode g, long parent)> Flatten(Project p)
    {
        var stack = new Stack<(GroupNode, long)>(p.Groups.Select(g => (g, p.Id)));
        while (stack.Count > 0)
        {
            var (g, parent) = stack.Pop();
            yield return (g, parent);
            foreach (var c in g.Children) stack.Push((c, g.Id));
        }
    }

    /// <summary>Name of a group or project id (a device may hang straight under its project).</summary>
    public string GroupName(Gateway gw)
    {
        var p = FindProject(gw.ProjectId);
        if (p == null) return "";
        return gw.GroupId == p.Id ? p.ProjectName : Flatten(p).FirstOrDefault(x => x.g.Id == gw.GroupId).g?.Title ?? "";
    }
}

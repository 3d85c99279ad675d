// Stand-in for the vendor cloud's HTTP APIs (not the product): auth service (/api/Login/*), cloud API and
// cloud-configuration login (/fenrinixCloud/*), hub (/device/getDevServerAddr), history server
// (/history/lastDatapoint) and update server (/update/operates/getParam), answering from the Store.
// Replies use the {status, info, data} envelope with status 0 for success (hub: {code, devServer}).
using System.Text.Json.Nodes;

namespace CloudStandIn;

public static class Cloud
{
    static async Task<JsonObject> Body(HttpRequest r)
    {
        var text = await new StreamReader(r.Body).ReadToEndAsync();
        try { if (JsonNode.Parse(text) is JsonObject o) return o; } catch (System.Text.Json.JsonException) { }
        return new JsonObject();
    }

    static IResult Ok(object data, string info = "success") => Results.Json(new { status = 0, info, data });
    static IResult Fail(int status, string info) => Results.Json(new { status, info, data = (object)null });
    static IResult BadToken => Fail(401, "token invalid or expired");
    static string Str(JsonNode n) => n?.ToString();
    static long? Long(JsonNode n) => long.TryParse(n?.ToString(), out var v) ? v : null;

    static IEnumerable<T> Page<T>(IEnumerable<T> all, long? pageNo, long? pageSize) =>
        pageSize is > 0 ? all.Skip((int)((Math.Max(pageNo ?? 1, 1) - 1) * pageSize.Value)).Take((int)pageSize.Value) : all;

    public static void Map(WebApplication app, Store store, int httpPort, int mqttPort)
    {
        // a cloud call: token in the header or the body
        void Post(string path, Func<Account, JsonObject, IResult> handler) =>
            app.MapPost(path, async (HttpRequest r) =>
            {
                var body = await Body(r);
                var acc = store.CheckToken(r.Headers["token"].FirstOrDefault() ?? Str(body["token"]));
                return acc == null ? BadToken : handler(acc, body);
            });

        object CertUser(Account a) => new { uid = a.Uid, tel = a.Tel, email = a.Email, wechat_unionid = "", account = a.Name, utoken = store.IssueToken(a) };

        // ---- auth service (CertAPI)
        app.MapPost("/api/Login/sendVerificationCode", async (HttpRequest r) =>
        {
            var b = await Body(r);
            var user = Str(b["username"] ?? b["account"]);
            if (store.FindCert(user) == null) return Fail(1, "account is not registered");
            Console.WriteLine($"[standin] SMS code for {user}: {store.NewCode(user)}");
            return Ok(null, "verification code sent");
        });
        app.MapPost("/api/Login/loginByPasswordToMp", async (HttpRequest r) =>
        {
            var b = await Body(r);
            var acc = store.FindCert(Str(b["username"]));
            return acc != null && Store.PasswordMatches(acc, Str(b["password"])) ? Ok(CertUser(acc)) : Fail(1, "wrong account or password");
        });
        app.MapPost("/api/Login/loginByVercodeToMp", async (HttpRequest r) =>
        {
            var b = await Body(r);
            var user = Str(b["username"] ?? b["account"]);
            var acc = store.FindCert(user);
            return acc != null && store.TakeCode(user, Str(b["verificationCode"])) ? Ok(CertUser(acc)) : Fail(1, "wrong verification code");
        });

        // ---- cloud-configuration login and token refresh (CCLoginAPI, EltaTia's CloudAPI)
        app.MapPost("/fenrinixCloud/user/login", async (HttpRequest r) =>
        {
            var b = await Body(r);
            var acc = store.FindCloudUser(Str(b["account"] ?? b["username"]));
            return acc != null && Store.PasswordMatches(acc, Str(b["password"]))
                ? Ok(new { token = store.IssueToken(acc), uid = acc.Uid, account = acc.Name }) : Fail(1, "wrong account or password");
        });
        app.MapGet("/fenrinixCloud/user/refreshToken", (string token) =>
            store.CheckToken(token) is Account acc ? Ok(store.IssueToken(acc)) : BadToken);

        // ---- devices
        object Dev(Gateway g) => new { devid = g.Devid, groupId = g.GroupId, sn = g.Sn, groupName = store.GroupName(g), mac = g.Mac, name = g.Name, onlineStatus = g.Online, deviceStatus = new { version = g.Version } };
        IEnumerable<object> Virtuals(IEnumerable<Gateway> gws) => gws.SelectMany(g => g.Virtual.Select(v =>
            new { devid = g.Devid + v, groupId = g.GroupId, sn = g.Sn, groupName = store.GroupName(g), mac = g.Mac, name = g.Name + v, onlineStatus = g.Online, deviceStatus = new { version = g.Version } }));
        IEnumerable<Gateway> Seek(Account a, JsonObject b)
        {
            var seek = Str(b["seek"]);
            return store.GatewaysOf(a).Where(g => string.IsNullOrEmpty(seek) || g.Name.Contains(seek) || g.Sn.Contains(seek));
        }

        Post("/fenrinixCloud/dev/getDevs", (a, b) =>
        {
            var all = Seek(a, b).ToList();
            long offset = Long(b["wrapper"]?["offset"] ?? b["page"]?["offset"]) ?? 0, size = Long(b["wrapper"]?["size"] ?? b["page"]?["limit"]) ?? 0;
            var page = all.Skip((int)offset).Take(size > 0 ? (int)size : all.Count).ToList();
            return Ok(new { dev = page.Select(Dev), virtuaDevices = Virtuals(page), total = all.Count });
        });
        Post("/fenrinixCloud/dev/getAllDeviceList", (a, b) =>
        {
            var all = Seek(a, b).ToList();
            return Ok(new
            {
                total = all.Count,
                list = all.Select(g => new { devid = g.Devid, name = g.Name, sn = g.Sn, groupId = g.GroupId, groupName = store.GroupName(g), mac = g.Mac, onlineStatus = g.Online, softver = g.Version, projectId = g.ProjectId })
            });
        });
        Post("/fenrinixCloud/dev/getVirtualDeviceList", (a, b) => Ok(Virtuals(store.GatewaysOf(a))));

        // ---- projects, groups, templates
        object TreeNode(GroupNode g, long parent, int level, long uid) => new
        {
            id = g.Id, parentId = level == 0 ? null : (long?)parent, projectName = g.Title, ownerUid = uid, level, childrenCount = g.Children.Count,
            children = g.Children.Select(c => TreeNode(c, g.Id, level + 1, uid))
        };
        object GroupJson(GroupNode g, long parent, long projectId) => new
        {
            id = g.Id, parentId = parent, projectId, title = g.Title, children = g.Children.Select(c => GroupJson(c, g.Id, projectId))
        };
        Post("/fenrinixCloud/projectInfo/queryProjectList", (a, b) =>
        {
            var projects = a.Projects.Select(store.FindProject).Where(p => p != null).ToList();
            if (b["queryGroupListStatus"] != null && b["pageNo"] == null) // the tree: account root (id 0), projects, groups
                return Ok(new[] { TreeNode(new GroupNode { Id = 0, Title = a.Name, Children = projects.Select(p => new GroupNode { Id = p.Id, Title = p.ProjectName, Children = p.Groups }).ToList() }, 0, 0, a.Uid) });
            var seek = Str(b["seek"]);
            var found = projects.Where(p => string.IsNullOrEmpty(seek) || p.ProjectName.Contains(seek)).ToList();
            return Ok(new
            {
                list = Page(found, Long(b["pageNo"]), Long(b["pageSize"])).Select(p => new { id = p.Id, projectName = p.ProjectName, groupList = p.Groups.Select(g => GroupJson(g, p.Id, p.Id)) }),
                total = found.Count
            });
        });
        Project OwnProject(Account a, JsonObject b) =>
            Long(b["projectId"]) is long id && a.Projects.Contains(id) ? store.FindProject(id) : null;
        Post("/fenrinixCloud/dev/getDevGroups", (a, b) => OwnProject(a, b) is Project p
            ? Ok(new { groupList = Store.Flatten(p).Select(x => new { id = x.g.Id, projectId = p.Id, title = x.g.Title }) })
            : Fail(1, "project not found"));
        Post("/fenrinixCloud/dev/template/getDeviceTemplates", (a, b) => OwnProject(a, b) is Project p
            ? Ok(new { list = Page(p.Templates, Long(b["pageNo"]), Long(b["pageSize"])), total = p.Templates.Count })
            : Fail(1, "project not found"));

        // ---- add a device: party.name1 = "deviceId:<mac>,sn:<sn>"
        Post("/fenrinixCloud/dev/addDevice", (a, b) =>
        {
            var party = b["party"] as JsonObject ?? new JsonObject();
            var p = OwnProject(a, party);
            if (p == null) return Fail(1, "project not found");
            long groupId = Long(party["groupId"]) ?? p.Id;
            if (groupId != p.Id && Store.Flatten(p).All(x => x.g.Id != groupId)) return Fail(1, "group not found");
            var fields = (Str(party["name1"]) ?? "").Split(',').Select(f => f.Split(':', 2)).Where(f => f.Length == 2).ToDictionary(f => f[0].Trim(), f => f[1].Trim());
            var sn = fields.GetValueOrDefault("sn");
            if (string.IsNullOrEmpty(sn)) return Fail(1, "sn is required");
            if (store.FindGateway(sn) != null) return Fail(1, "device already exists");
            var gw = new Gateway { Sn = sn, Mac = fields.GetValueOrDefault("deviceId"), Name = Str(party["name"]) ?? sn, ProjectId = p.Id, GroupId = groupId };
            gw.Init(store.Seed.DefaultSettings);
            store.Seed.Gateways = [.. store.Seed.Gateways, gw]; // copy on write: readers keep their list
            Console.WriteLine($"[standin] device {sn} added to project {p.Id}");
            return Ok(null);
        });

        // ---- data points (EltaTia) and their last values (history server)
        Post("/fenrinixCloud/datadic/getDataPointInfoByDevice", (a, b) =>
        {
            var ids = (b["device_ids"] as JsonArray ?? new JsonArray()).Select(Str).ToHashSet();
            return Ok(store.GatewaysOf(a).Where(g => ids.Contains(g.Devid)).Select(g => new
            {
                deviceId = g.Devid,
                slaves = g.Slaves.Select(s => new
                {
                    slaveIndex = s.SlaveIndex, slaveName = s.SlaveName,
                    iotDataDescription = s.Points.Select(d => new
                    {
                        name = d.Name, formula = d.Formula, edgeJson = "",
                        iotModbusDataCmd = new { dataid = d.DataId, itemId = d.ItemId, writeRead = d.WriteRead, relId = d.DataId, dataType = d.DataType, reverseFormula = d.ReverseFormula }
                    })
                })
            }));
        });
        Post("/history/lastDatapoint", (a, b) => Ok(new
        {
            list = (b["dev_dataPoints"] as JsonArray ?? new JsonArray()).Select(x => (gw: store.FindGateway(Str(x?["deviceNo"])), id: Long(x?["dataPointId"])))
                .Select(x => (x.gw, p: x.gw?.Points.FirstOrDefault(y => y.d.DataId == x.id) ?? default))
                .Where(x => x.p.d != null)
                .Select(x => new { dataPointId = x.p.d.DataId, deviceNo = x.gw.Devid, value = x.p.d.Value, slaveIndex = x.p.s.SlaveIndex })
        }));

        // ---- hub: broker (queryFlag 5, or none) or history server (queryFlag 3) of each known gateway
        app.MapPost("/device/getDevServerAddr", async (HttpRequest r) =>
        {
            var b = await Body(r);
            var ids = (b["lisdeviceids"] ?? b["devNoList"]) is JsonArray arr ? arr.Select(Str).Where(i => store.FindGateway(i) != null).ToArray() : [];
            var url = Long(b["queryFlag"]) == 3 ? $"http://127.0.0.1:{httpPort}" : $"tcp://127.0.0.1:{mqttPort}";
            return Results.Json(new { code = 0, devServer = ids.Length == 0 ? [] : new[] { new { url, deviceNos = ids } } });
        });

        // ---- update server: plain {path, version, advice}
        app.MapMethods("/update/operates/getParam", ["GET", "POST"], (string softName, string version) =>
            store.Seed.Updates.FirstOrDefault(u => Str(u["softName"]) == softName) is JsonObject u
                ? Results.Json(new { path = Str(u["path"]), version = Str(u["version"]), advice = Str(u["advice"]) })
                : Results.NotFound($"no software {softName}"));
    }
}

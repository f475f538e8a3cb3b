// Stand-in for the Xenon web service, which can't be had here. It answers what the client in src/
// calls (see ../shared/server-api.md), from state kept in memory and seeded from data.json. The
// sign-in, ETS100 and site pages are plain stand-ins: one account, no real ETS100 behind it.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var root = AppContext.BaseDirectory;
var data = JsonNode.Parse(File.ReadAllText(Path.Combine(root, "data.json")));
var state = new State(data);

IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);
IResult Page(string title, string body) => Results.Content("<!doctype html><meta charset=\"utf-8\"><title>" + Enc(title) + "</title><h1>" + Enc(title) + "</h1>" + body, "text/html; charset=utf-8");
static string Enc(string value) => System.Net.WebUtility.HtmlEncode(value);
static string Random(int length) {
    const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_";
    return new string(Enumerable.Range(0, length).Select(_ => alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)]).ToArray());
}
async Task<JsonObject> Body(HttpRequest request) {
    try { return await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject(); } catch (JsonException) { return new JsonObject(); }
}
string Field(JsonObject body, string key) => body[key] is JsonValue value && value.TryGetValue(out string text) ? text : "";
string Url(string platform) => (string)data["releases"][platform]["latest"]["url"];
// The release's size and hash come from the file its url serves, read once at start.
JsonObject Release(string platform) {
    var latest = data["releases"][platform]["latest"].DeepClone().AsObject();
    var bytes = File.ReadAllBytes(Path.Combine(root, "releases", Path.GetFileName(Url(platform))));
    latest["size"] = bytes.Length;
    latest["sha256"] = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    return latest;
}
var windowsRelease = Release("windows");
var androidRelease = Release("android");
int minimum = (int)data["releases"]["windows"]["minimum"];

// A client below the Windows release's minimum gets 426 everywhere but the release manifests.
app.Use(async (context, next) => {
    var path = context.Request.Path.Value ?? "";
    int.TryParse(context.Request.Headers["X-Xenon-Version"], out var version);
    if (path.StartsWith("/api/client/") && !path.StartsWith("/api/client/releases/") && version < minimum) {
        await Error(426, "当前客户端版本已停止使用，请更新后继续。").ExecuteAsync(context);
        return;
    }
    await next();
});
// Signed-in endpoints find their session here; a missing or unknown token is the only 401.
app.Use(async (context, next) => {
    var path = context.Request.Path.Value ?? "";
    var header = context.Request.Headers.Authorization.ToString();
    var signedIn = !path.StartsWith("/api/client/") || path.StartsWith("/api/client/releases/") || path.StartsWith("/api/client/windows-auth");
    if (!signedIn) lock (state) signedIn = header.StartsWith("Bearer ") && state.Sessions.Contains(header.Substring(7));
    if (!signedIn) { await Error(401, "登录已失效，请重新登录。").ExecuteAsync(context); return; }
    await next();
});

app.MapPost("/api/client/windows-auth", () => {
    var pairing = new Pairing { Id = Random(32), Code = RandomNumberGenerator.GetInt32(1000000).ToString("D6"), DeviceCode = Random(43) };
    lock (state) state.Pairings.Add(pairing);
    return Results.Json(new { verification_url = "/client/windows/verify/" + pairing.Id, pairing_code = pairing.Code, device_code = pairing.DeviceCode });
});
IResult Confirmed() => Page("已确认登录", "<p>可以回到 Xenon 客户端。</p>");
app.MapGet("/client/windows/verify/{id}", (string id) => {
    Pairing pairing; lock (state) pairing = state.Pairings.FirstOrDefault(item => item.Id == id);
    if (pairing == null) return Results.NotFound();
    if (pairing.Approved) return Confirmed();
    return Page("确认登录 Xenon", "<p>确认客户端显示的识别码与此处一致：</p><p><strong>" + pairing.Code.Insert(3, " ") + "</strong></p><p>账户：" + Enc(state.Username) + "</p><form method=\"post\"><button>确认登录</button></form>");
});
app.MapPost("/client/windows/verify/{id}", (string id) => {
    lock (state) {
        var pairing = state.Pairings.FirstOrDefault(item => item.Id == id);
        if (pairing == null) return Results.NotFound();
        pairing.Approved = true;
    }
    return Confirmed();
});
app.MapPost("/api/client/windows-auth/token", async (HttpRequest request) => {
    var deviceCode = Field(await Body(request), "device_code");
    lock (state) {
        var pairing = state.Pairings.FirstOrDefault(item => item.DeviceCode == deviceCode);
        if (pairing == null) return Error(400, "登录请求不存在或已过期。");
        if (!pairing.Approved) return Results.Json(new { pending = true });
        // The token is handed out once; the pairing is gone after that.
        state.Pairings.Remove(pairing);
        var token = "xdev_" + Random(43);
        state.Sessions.Add(token);
        return Results.Json(new { token });
    }
});
app.MapDelete("/api/client/session", (HttpRequest request) => {
    lock (state) state.Sessions.Remove(request.Headers.Authorization.ToString().Substring(7));
    return Results.NoContent();
});

app.MapGet("/api/client/library", () => {
    lock (state) return Results.Json(new {
        username = state.Username,
        binding = state.Bound == null ? "" : "ETS100 " + Regex.Replace((string)state.Bound["phone"], "^(.{3}).*(.{4})$", "$1****$2"),
        profile = new { role = (string)data["account"]["role"], balance_half_cents = state.Balance },
        items = state.Items.Select(item => new { id = item.Id, title = item.Title, ets_list_status = item.Status, starts_at = item.StartsAt, created_at = item.CreatedAt })
    });
});
app.MapPost("/api/client/ets", async (HttpRequest request) => {
    var body = await Body(request);
    var phone = Field(body, "phone"); var password = Field(body, "password");
    var account = data["ets_accounts"].AsArray().FirstOrDefault(item => (string)item["phone"] == phone && (string)item["password"] == password);
    if (account == null) return Error(422, "ETS100 手机号或密码不正确。");
    lock (state) state.Bound = account;
    return Results.Json(new { });
});
app.MapDelete("/api/client/ets", () => {
    lock (state) state.Bound = null;
    return Results.NoContent();
});
app.MapPost("/api/client/library/sync", () => {
    lock (state) {
        if (state.Bound == null) return Error(422, "请先连接 ETS100 账户。");
        var unavailable = state.Bound["unavailable_statuses"].AsArray().Select(status => (string)status).ToList();
        var now = DateTimeOffset.UtcNow;
        state.Items.Clear();
        foreach (var assignment in state.Bound["assignments"].AsArray()) {
            if (unavailable.Contains((string)assignment["ets_list_status"])) continue;
            state.Items.Add(new Item {
                Id = ++state.LastId, Title = (string)assignment["title"], Status = (string)assignment["ets_list_status"],
                StartsAt = now.AddDays(-(double)assignment["starts_days_ago"]).ToUnixTimeSeconds(),
                CreatedAt = now.ToString("yyyy-MM-dd HH:mm:ss"), Source = assignment["content"]
            });
        }
        return Results.Json(new { count = state.Items.Count, unavailable_statuses = unavailable });
    }
});

IResult Missing() => Error(404, "作业不存在。");
IResult Homework(int id, bool parse) {
    lock (state) {
        var item = state.Find(id);
        if (item == null) return Missing();
        if (parse) item.Parsed = item.Source.DeepClone().AsObject();
        var result = item.Parsed == null ? new JsonObject() : item.Parsed.DeepClone().AsObject();
        result["title"] = item.Title;
        return Results.Json(result);
    }
}
app.MapGet("/api/client/homework/{id:int}", (int id) => Homework(id, false));
app.MapPost("/api/client/homework/{id:int}", (int id) => Homework(id, true));
app.MapPost("/api/client/homework/{id:int}/share", (int id) => {
    lock (state) {
        var item = state.Find(id);
        if (item == null) return Missing();
        var code = Random(24);
        state.Shares[code] = (item, DateTimeOffset.UtcNow.AddDays(7));
        return Results.Json(new { path = "/share/" + code });
    }
});
app.MapGet("/share/{code}", (string code) => {
    lock (state) {
        if (!state.Shares.TryGetValue(code, out var share) || share.Expires < DateTimeOffset.UtcNow) return Results.NotFound();
        var rows = new List<string>();
        Collect(share.Item.Parsed, rows);
        return Page(share.Item.Title, string.Concat(rows));
    }
});
// Walks the parsed content for prompts and answers, in the order the client reads them.
static void Collect(JsonNode node, List<string> rows) {
    if (node is JsonArray array) { foreach (var child in array) Collect(child, rows); return; }
    if (node is not JsonObject row) return;
    var prompt = row["question"] ?? row["xt_value"] ?? row["xt_nr"];
    if (prompt != null) {
        var answers = row["answers"] is JsonArray list ? list.Select(answer => (string)answer) : new[] { (string)row["answer"] };
        rows.Add("<p>" + Enc(Regex.Replace((string)prompt, "<[^>]*>", "")) + "</p><ul>" + string.Concat(answers.Where(answer => answer != null).Select(answer => "<li>" + Enc(answer) + "</li>")) + "</ul>");
        return;
    }
    foreach (var child in row) Collect(child.Value, rows);
}

app.MapGet("/question-media/{name}", (string name) => {
    var file = Regex.IsMatch(name, "^[A-Za-z0-9_-]{20,80}$") ? Directory.GetFiles(Path.Combine(root, "media"), name + ".*").FirstOrDefault() : null;
    return file == null ? Results.NotFound() : Results.File(file, Path.GetExtension(file) == ".wav" ? "audio/wav" : "image/png");
});

app.MapPost("/api/client/wallet/redeem", async (HttpRequest request) => {
    var code = Field(await Body(request), "code");
    lock (state) {
        var entry = data["redeem_codes"].AsArray().FirstOrDefault(item => (string)item["code"] == code);
        if (entry == null || !state.UsedCodes.Add(code)) return Error(422, "兑换码无效或已被使用。");
        state.Balance += (int)entry["value_half_cents"];
        return Results.Json(new { balance_half_cents = state.Balance });
    }
});
app.MapPost("/api/client/account/password", async (HttpRequest request) => {
    var body = await Body(request);
    var next = Field(body, "new_password");
    lock (state) {
        if (Field(body, "current_password") != state.Password) return Error(422, "当前密码不正确。");
        if (!Regex.IsMatch(next, "^[A-Za-z0-9]{6,128}$")) return Error(422, "新密码需为 6–128 位数字或英文字母。");
        if (Field(body, "confirm_password") != next) return Error(422, "两次输入的新密码不一致。");
        state.Password = next;
    }
    return Results.NoContent();
});

app.MapGet("/api/client/releases/windows", () => Results.Json(new { latest = windowsRelease, minimum, announcement = data["releases"]["windows"]["announcement"] }));
app.MapGet("/api/client/releases/android", () => Results.Json(new { latest = androidRelease }));
app.MapGet("/releases/{file}", (string file) => {
    var path = Path.Combine(root, "releases", Path.GetFileName(file));
    return File.Exists(path) ? Results.File(path, "application/octet-stream", Path.GetFileName(file)) : Results.NotFound();
});

app.MapGet("/register", () => Page("注册氙维网账户", "<p>这是服务的替身页面：注册在正式站点完成。</p>"));
app.MapGet("/forgot-password", () => Page("找回密码", "<p>这是服务的替身页面：找回密码在正式站点完成。</p>"));
app.MapGet("/account/email", () => Page("绑定邮箱", "<p>这是服务的替身页面：邮箱绑定在正式站点完成。</p>"));
app.MapGet("/admin", () => Page("管理后台", "<p>这是服务的替身页面：管理后台在正式站点。</p>"));
app.MapGet("/download", () => Page("下载 Xenon", "<p><a href=\"" + Url("windows") + "\">Windows 版</a> · <a href=\"" + Url("android") + "\">Android 版</a></p>"));

app.Run();

sealed class Pairing { public string Id, Code, DeviceCode; public bool Approved; }
sealed class Item { public int Id; public string Title, Status, CreatedAt; public long StartsAt; public JsonNode Source; public JsonObject Parsed; }
sealed class State {
    public readonly string Username;
    public string Password;
    public int Balance, LastId;
    public JsonNode Bound;
    public readonly List<Pairing> Pairings = new();
    public readonly HashSet<string> Sessions = new(), UsedCodes = new();
    public readonly List<Item> Items = new();
    public readonly Dictionary<string, (Item Item, DateTimeOffset Expires)> Shares = new();
    public Item Find(int id) => Items.FirstOrDefault(item => item.Id == id);
    public State(JsonNode data) {
        Username = (string)data["account"]["username"];
        Password = (string)data["account"]["password"];
        Balance = (int)data["account"]["balance_half_cents"];
    }
}

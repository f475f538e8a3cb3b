using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Xunit;

// Runs against the stand-in service that the README's test command starts at XENON_ORIGIN. The
// tests share its one account, so they stay in this one class and never run at the same time.
public class ServiceTests {
 static readonly HttpClient Browser = new HttpClient();

 /// <summary>
 /// Returns the ApiError that the call throws, so its Status and Message can be checked; the test
 /// fails if nothing is thrown.
 /// </summary>
 static async Task<ApiError> Fails(Func<Task> call) { return await Assert.ThrowsAsync<ApiError>(call); }

 // The device flow as the window runs it, with the browser's confirmation in between.
 static async Task<string> SignIn() {
  var request = await Client.Send("POST", "/api/client/windows-auth");
  var path = Client.Text(request, "verification_url"); var device = Client.Map("device_code", Client.Text(request, "device_code"));
  Assert.Matches("^/client/windows/verify/[A-Za-z0-9_-]{32}$", path);
  Assert.Matches("^[0-9]{6}$", Client.Text(request, "pairing_code"));
  // Polling before the browser confirms gets pending rather than a token.
  Assert.Equal(true, Client.Get(await Client.Send("POST", "/api/client/windows-auth/token", null, device), "pending"));
  // The page shows the six-digit code split after three digits, for example 123456 as "123 456".
  Assert.Contains(Client.Text(request, "pairing_code").Insert(3, " "), await Browser.GetStringAsync(Client.Address(path)));
  (await Browser.PostAsync(Client.Address(path), null)).EnsureSuccessStatusCode();
  var token = Client.Text(await Client.Send("POST", "/api/client/windows-auth/token", null, device), "token");
  Assert.Matches("^xdev_[A-Za-z0-9_-]{43}$", token);
  // The pairing is removed once its token is issued, so a second poll with the same device code is
  // refused, but as a failed request rather than as a lost session.
  Assert.NotEqual(401, (await Fails(() => Client.Send("POST", "/api/client/windows-auth/token", null, device))).Status);
  return token;
 }

 static async Task<int> BindAndSync(string token) {
  // Each sync renumbers the items, so the homework is looked up by its title rather than by a
  // fixed id.
  await Client.Send("POST", "/api/client/ets", token, Client.Map("phone", "13800000001", "password", "ets-pass-1"));
  await Client.Send("POST", "/api/client/library/sync", token);
  var items = Client.Items(Client.Get(await Client.Send("GET", "/api/client/library", token), "items")).Cast<Dictionary<string, object>>();
  return Client.Number(items.First(item => Client.Text(item, "title") == "八年级听说模拟测试一"), "id");
 }

 [Fact]
 public async Task SendReadsEveryKindOfReply() {
  var token = await SignIn();
  // A 204 reply with no body reads as an empty map.
  Assert.Empty(await Client.Send("DELETE", "/api/client/ets", token));
  var error = await Fails(() => Client.Send("GET", "/api/client/homework/999999", token));
  Assert.Equal(404, error.Status); Assert.Equal("作业不存在。", error.Message);
  error = await Fails(() => Client.Send("GET", "/no-such-page"));
  // An unknown route carries no JSON error, so the message falls back to one naming the HTTP
  // status.
  Assert.Equal(404, error.Status); Assert.Equal("Xenon 暂时无法响应（HTTP 404）", error.Message);
  error = await Fails(() => Client.Send("GET", "/register"));
  // The register page answers 200 with HTML, which Send can't parse; that is reported with status
  // 0.
  Assert.Equal(0, error.Status); Assert.StartsWith("服务器返回了无法读取的内容", error.Message);
 }

 [Fact]
 public async Task SignInGivesASessionThatSignOutEnds() {
  var token = await SignIn();
  var library = await Client.Send("GET", "/api/client/library", token);
  Assert.Equal("xenon-demo", Client.Text(library, "username"));
  Assert.Equal("admin", Client.Text(Client.Get(library, "profile") as Dictionary<string, object>, "role"));
  Assert.Equal(401, (await Fails(() => Client.Send("GET", "/api/client/library"))).Status);
  await Client.Send("DELETE", "/api/client/session", token);
  Assert.Equal(401, (await Fails(() => Client.Send("GET", "/api/client/library", token))).Status);
 }

 [Fact]
 public async Task BindSyncAndUnbind() {
  var token = await SignIn();
  Assert.Equal(422, (await Fails(() => Client.Send("POST", "/api/client/ets", token, Client.Map("phone", "13800000001", "password", "wrong")))).Status);
  await Client.Send("POST", "/api/client/ets", token, Client.Map("phone", "13900000002", "password", "ets-pass-2"));
  var sync = await Client.Send("POST", "/api/client/library/sync", token);
  // Two assignments survive because those whose status is listed as unavailable are skipped during
  // sync.
  Assert.Equal(2, Client.Number(sync, "count"));
  Assert.NotEmpty(Client.Items(Client.Get(sync, "unavailable_statuses")));
  var library = await Client.Send("GET", "/api/client/library", token);
  // The phone keeps its first three and last four digits: 13900000002 becomes 139****0002.
  Assert.Equal("ETS100 139****0002", Client.Text(library, "binding"));
  var starts = Client.Items(Client.Get(library, "items")).Cast<Dictionary<string, object>>().Select(item => new Assignment { StartsAt = DateTimeOffset.FromUnixTimeSeconds(Convert.ToInt64(Client.Get(item, "starts_at"))) }).ToList();
  // starts_at comes back as Unix seconds; the first item starts inside the last seven days and the
  // second before them.
  Assert.Equal(new[] { true, false }, starts.Select(item => item.Recent(DateTimeOffset.UtcNow)));
  await Client.Send("DELETE", "/api/client/ets", token);
  Assert.Equal("", Client.Text(await Client.Send("GET", "/api/client/library", token), "binding"));
  Assert.Equal(422, (await Fails(() => Client.Send("POST", "/api/client/library/sync", token))).Status);
 }

 [Fact]
 public async Task CloudHomeworkParsesIntoQuestionsWithMediaAndShares() {
  var token = await SignIn();
  var id = await BindAndSync(token);
  var opened = new List<Question>();
  // Until the POST below parses the homework, GET returns only the title, which yields no
  // questions.
  Study.Append(await Client.Send("GET", "/api/client/homework/" + id, token), opened, true, 0);
  Assert.Empty(opened);
  var parsed = await Client.Send("POST", "/api/client/homework/" + id, token);
  Assert.Equal("八年级听说模拟测试一", Client.Text(parsed, "title"));
  var questions = new List<Question>();
  Study.Append(parsed, questions, true, 0);
  Assert.Equal(new[] { "听力", "听力", "口语" }, questions.Select(q => q.Category));
  Assert.Equal(new[] { "A. Sunny", "B. Rainy", "C. Windy" }, questions[0].Options);
  Assert.Equal(2, questions[0].Images.Count);
  Assert.Equal(3, questions[2].Answers.Count);
  // The reader loads pictures and recordings through Client.Address.
  var audio = await Browser.GetAsync(Client.Address(questions[0].Audio[0]));
  Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString((await audio.Content.ReadAsByteArrayAsync()).Take(4).ToArray()));
  // The share page lists prompts and answers from the parsed copy that the POST above stored.
  var share = Client.Address(Client.Text(await Client.Send("POST", "/api/client/homework/" + id + "/share", token), "path"));
  Assert.Contains("Reading opens a window to the world and helps us grow.", await Browser.GetStringAsync(share));
 }

 [Fact]
 public async Task RedeemAddsACodeOnce() {
  var token = await SignIn();
  Func<Task<int>> balance = async () => Client.Number(Client.Get(await Client.Send("GET", "/api/client/library", token), "profile") as Dictionary<string, object>, "balance_half_cents");
  var before = await balance();
  await Client.Send("POST", "/api/client/wallet/redeem", token, Client.Map("code", "XENON-TEN-YUAN"));
  // The code adds 2000 half cents; used codes are remembered for the server's lifetime, so a
  // second use is refused.
  Assert.Equal(before + 2000, await balance());
  Assert.Equal(422, (await Fails(() => Client.Send("POST", "/api/client/wallet/redeem", token, Client.Map("code", "XENON-TEN-YUAN")))).Status);
 }

 [Fact]
 public async Task PasswordChangesOnlyWithTheCurrentOne() {
  var token = await SignIn();
  Func<string, string, Task<Dictionary<string, object>>> change = (current, next) => Client.Send("POST", "/api/client/account/password", token, Client.Map("current_password", current, "new_password", next, "confirm_password", next));
  Assert.Equal(422, (await Fails(() => change("wrong", "abc12345"))).Status);
  // A successful change answers 204 and reads as an empty map; the second change restores the
  // seeded password so the shared account ends as it began.
  Assert.Empty(await change("xenon2026", "abc12345"));
  Assert.Empty(await change("abc12345", "xenon2026"));
 }

 [Fact]
 public async Task ReleasesDescribeTheFilesTheyServe() {
  var windows = await Client.Send("GET", "/api/client/releases/windows");
  Assert.Equal(6, Client.Number(windows, "minimum"));
  foreach (var latest in new[] { Client.Get(windows, "latest"), Client.Get(await Client.Send("GET", "/api/client/releases/android"), "latest") }.Cast<Dictionary<string, object>>()) {
   // A latest code above Client.Version means the running client would be offered an update.
   Assert.True(Client.Number(latest, "code") > Client.Version);
   var file = await Browser.GetByteArrayAsync(Client.Address(Client.Text(latest, "url")));
   Assert.Equal(file.Length, Client.Number(latest, "size"));
   // The service hashes the served file at start-up and reports lowercase hex, which the "x2"
   // format matches.
   using (var sha = SHA256.Create()) Assert.Equal(Client.Text(latest, "sha256"), string.Concat(sha.ComputeHash(file).Select(b => b.ToString("x2"))));
  }
 }
}

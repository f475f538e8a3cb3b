/*
 * Sends JSON requests to a configurable origin and turns every failure into an ApiError with a
 * user-facing message. It also keeps one secret string encrypted for the current Windows user in a
 * key file, and opens same-origin paths with the shell. Study reads question sets from a JSON file
 * or a zip of JSON files, using Client's parsing and size-limited reading. Study.Append walks
 * nested sections into a flat list of Question objects. Assignment derives a display date and a
 * recency check from a start time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;

/// <summary>
/// All members are static, and the one HttpClient built in the static constructor is reused by
/// every Send call.
/// </summary>
internal static class Client {
 // XENON_ORIGIN points the client at another service, such as the stand-in in stubs/Server.
 public static readonly string Origin = Environment.GetEnvironmentVariable("XENON_ORIGIN") ?? "https://service.example";
 public const int Version = 6;
 public const string VersionName = "2.2.0";
 /// <summary>
 /// 10 * 1024 * 1024 = 10,485,760 bytes caps both the buffered response body and the JSON length
 /// the serializer accepts.
 /// </summary>
 const int MaxResponseBytes = 10 * 1024 * 1024;
 static readonly HttpClient Http;
 static readonly string KeyPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Xenon", "device.bin");

 /// <summary>
 /// Runs before any request, so the TLS switches and protocol setting apply to the shared client.
 /// With redirects off, a 3xx reaches Send as a non-success status and becomes an ApiError. The
 /// client timeout is infinite because Send cancels each request itself.
 /// </summary>
 static Client() {
  AppContext.SetSwitch("Switch.System.Net.DontEnableSystemDefaultTlsVersions", false);
  AppContext.SetSwitch("Switch.System.Net.DontEnableSchUseStrongCrypto", false);
  ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
  Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = Timeout.InfiniteTimeSpan, MaxResponseContentBufferSize = MaxResponseBytes };
 }
 static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = MaxResponseBytes, RecursionLimit = 70 }; }
 /// <summary>
 /// A leading byte-order mark is dropped first. Malformed JSON throws ArgumentException or
 /// InvalidOperationException, and Send catches exactly those two.
 /// </summary>
 public static Dictionary<string, object> Object(string value) { return Json().Deserialize<Dictionary<string, object>>(value.TrimStart('\uFEFF')); }
 /// <summary>
 /// Keys sit at even indexes and values follow them, so Map("a", 1, "b", 2) gives {a: 1, b: 2}. An
 /// odd count overruns the array, and a repeated key throws from Add.
 /// </summary>
 public static Dictionary<string, object> Map(params object[] pairs) {
  var result = new Dictionary<string, object>();
  for (var i = 0; i < pairs.Length; i += 2) result.Add((string)pairs[i], pairs[i + 1]);
  return result;
 }
 public static object Get(Dictionary<string, object> map, string key) { object value; return map != null && map.TryGetValue(key, out value) ? value : null; }
 /// <summary>
 /// A missing key or null value yields "", because Convert.ToString of a null object returns an
 /// empty string.
 /// </summary>
 public static string Text(Dictionary<string, object> map, string key) { return Convert.ToString(Get(map, key)) ?? ""; }
 /// <summary>
 /// A missing key gives 0, and a non-numeric string throws FormatException.
 /// </summary>
 public static int Number(Dictionary<string, object> map, string key) { return Convert.ToInt32(Get(map, key)); }
 /// <summary>
 /// Anything that is not a list, including a lone dictionary or a string, becomes an empty
 /// sequence.
 /// </summary>
 public static IEnumerable Items(object value) { return value as IList ?? new object[0]; }
 /// <summary>
 /// The check happens before each write, so a stream of exactly limit bytes passes, while one byte
 /// more throws.
 /// </summary>
 public static byte[] Read(Stream stream, int limit) {
  using (var ms = new MemoryStream()) {
   var buffer = new byte[8192]; int n;
   while ((n = stream.Read(buffer, 0, buffer.Length)) > 0) { if (ms.Length + n > limit) throw new InvalidDataException("文件超过允许大小"); ms.Write(buffer, 0, n); }
   return ms.ToArray();
  }
 }
 public static async Task<Dictionary<string, object>> Send(string verb, string path, string token = null, Dictionary<string, object> body = null) {
  // POST /api/client/homework/... waits 110 s, POST /api/client/windows-auth waits 15 s, any other
  // POST waits 65 s, and every other verb waits 15 s.
  var timeoutSeconds = verb == "POST" ? (path.StartsWith("/api/client/homework/", StringComparison.Ordinal) ? 110 : (path.StartsWith("/api/client/windows-auth", StringComparison.Ordinal) ? 15 : 65)) : 15;
  using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds)))
  using (var request = new HttpRequestMessage(new HttpMethod(verb), Origin + path)) {
   request.Headers.Add("X-Xenon-Version", Version.ToString());
   request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
   if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
   if (body != null) request.Content = new StringContent(Json().Serialize(body), Encoding.UTF8, "application/json");
   try {
    using (var response = await Http.SendAsync(request, HttpCompletionOption.ResponseContentRead, cts.Token).ConfigureAwait(false)) {
     // A 204 has no body to parse, so an empty map stands in for it.
     if (response.StatusCode == HttpStatusCode.NoContent) return Map();
     var text = (await response.Content.ReadAsStringAsync().ConfigureAwait(false)).TrimStart('\uFEFF').TrimStart();
     Dictionary<string, object> result = null;
     // Only bodies starting with '{' are parsed. A parse failure leaves result null, so an error
     // status still raises its HTTP message and a success raises the unreadable-content error
     // below.
     if (text.StartsWith("{", StringComparison.Ordinal)) try { result = Object(text); } catch (ArgumentException) { } catch (InvalidOperationException) { }
     // The server's "error" field is shown when present; otherwise the message carries the status
     // code.
     if (!response.IsSuccessStatusCode) { var message = Text(result, "error"); throw new ApiError((int)response.StatusCode, message.Length > 0 ? message : "Xenon 暂时无法响应（HTTP " + (int)response.StatusCode + "）"); }
     if (result == null) throw new ApiError(0, "服务器返回了无法读取的内容。请检查网络代理，或稍后重试。");
     return result;
    }
   } catch (OperationCanceledException) {
    // The per-request timeout surfaces here as a cancellation.
    throw new ApiError(0, "连接超时，请检查网络后重试。");
   } catch (HttpRequestException error) {
    // The inner WebException status separates TLS failures and name-resolution failures from the
    // generic connection message.
    var webError = error.InnerException as WebException;
    if (webError != null && (webError.Status == WebExceptionStatus.SecureChannelFailure || webError.Status == WebExceptionStatus.TrustFailure)) {
     throw new ApiError(0, "无法建立 HTTPS 安全连接。请检查 Windows 时间、系统更新和网络代理。");
    }
    if (webError != null && (webError.Status == WebExceptionStatus.NameResolutionFailure || webError.Status == WebExceptionStatus.ProxyNameResolutionFailure)) {
     throw new ApiError(0, "无法解析 Xenon 服务器地址。请检查网络或 DNS。");
    }
    throw new ApiError(0, "无法连接 Xenon。请检查网络后重试。");
   }
  }
 }
 public static string Restore() {
  // A missing file or directory (both IOExceptions) or data that cannot be decrypted for this user
  // returns null instead of throwing.
  try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(KeyPath), null, DataProtectionScope.CurrentUser)); } catch (IOException) { return null; } catch (CryptographicException) { return null; }
 }
 /// <summary>
 /// The encrypted bytes go to a uniquely named temporary file that then replaces or becomes the key
 /// file, so an existing key is never left half-written. The finally block removes the temporary
 /// file if the move did not happen.
 /// </summary>
 public static void Save(string value) {
  Directory.CreateDirectory(Path.GetDirectoryName(KeyPath));
  var temporary = KeyPath + "." + Guid.NewGuid().ToString("N");
  try {
   File.WriteAllBytes(temporary, ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
   if (File.Exists(KeyPath)) File.Replace(temporary, KeyPath, null); else File.Move(temporary, KeyPath);
  } finally {
   if (File.Exists(temporary)) File.Delete(temporary);
  }
 }
 public static void Forget() {
  if (File.Exists(KeyPath)) File.Delete(KeyPath);
 }
 public static Uri Address(string path) {
  // Rejects null, paths not rooted at "/", protocol-relative "//host" paths and backslashes before
  // any URI is built.
  if (path == null || !path.StartsWith("/", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal) || path.Contains("\\")) return null;
  Uri uri;
  // The resolved URI is checked again against the origin's scheme, host and port, so Open starts
  // nothing for paths leaving this origin.
  var origin = new Uri(Origin);
  if (!Uri.TryCreate(origin, path, out uri) || uri.Scheme != origin.Scheme || uri.Host != origin.Host || uri.Port != origin.Port || uri.UserInfo.Length != 0) return null;
  return uri;
 }
 /// <summary>
 /// Paths that Address rejects are ignored silently. Valid ones are handed to the shell's default
 /// handler as absolute URIs.
 /// </summary>
 public static void Open(string path) { var uri = Address(path); if (uri != null) Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
}

/// <summary>
/// Status is 0 for client-side failures such as timeouts, connection errors and unreadable bodies;
/// otherwise it holds the HTTP status code.
/// </summary>
internal sealed class ApiError : Exception {
 public readonly int Status;
 public ApiError(int status, string text) : base(text) { Status = status; }
}

internal sealed class Question {
 public string Caption, Category, Part, Prompt, Hint, Source, Number; public readonly List<string> Options = new List<string>(), Answers = new List<string>(), Images = new List<string>(), Audio = new List<string>();
}
internal static class Study {
 /// <summary>
 /// Tags are stripped before entities are decoded, so "&amp;lt;b&amp;gt;" survives as literal
 /// "&lt;b&gt;", while "&lt;i&gt;A&amp;amp;B&lt;/i&gt; " becomes "A&amp;B".
 /// </summary>
 static string Clean(string value) { var withoutAnswers = Regex.Replace(value, "ets_th[0-9]+", ""); return HttpUtility.HtmlDecode(Regex.Replace(withoutAnswers, "<[^>]*>", "")).Trim(); }
 /// <summary>
 /// The file may be at most 12 MiB. A plain file is read up to 10 MiB, and a result with no
 /// questions throws. Imported questions never get media because cloud is false.
 /// </summary>
 public static List<Question> Import(string path) {
  var result = new List<Question>();
  using (var file = File.OpenRead(path)) {
   if (file.Length > 12 * 1024 * 1024) throw new InvalidDataException("文件最大 12 MiB");
   if (Path.GetExtension(path).Equals(".zip", StringComparison.OrdinalIgnoreCase)) using (var archive = new ZipArchive(file)) {
    if (archive.Entries.Count > 512) throw new InvalidDataException("压缩包包含过多文件");
    // One decompression budget is shared by all .json entries: a first entry of 3 MiB leaves 5 MiB
    // for the rest. Entries with other extensions are skipped.
    var decompressedBudget = 8 * 1024 * 1024;
    foreach (var entry in archive.Entries) if (entry.Name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) using (var stream = entry.Open()) { var bytes = Client.Read(stream, decompressedBudget); decompressedBudget -= bytes.Length; Append(Client.Object(Encoding.UTF8.GetString(bytes)), result, false, 0); }
   } else Append(Client.Object(Encoding.UTF8.GetString(Client.Read(file, 10 * 1024 * 1024))), result, false, 0);
  }
  if (result.Count == 0) throw new InvalidDataException("文件中没有可识别的题目");
  return result;
 }
 public static void Append(Dictionary<string, object> data, List<Question> result, bool cloud, int depth) {
  // Recursion stops below depth 10, and the total stops at 1200 questions, counted across every
  // call that shares result.
  if (data == null || depth > 10 || result.Count >= 1200) return;
  var sections = Client.Get(data, "sections");
  // A node that has "sections" is treated only as a container, and any questions on that same node
  // are ignored.
  if (sections != null) { foreach (var section in Client.Items(sections)) Append(section as Dictionary<string, object>, result, cloud, depth + 1); return; }
  var info = Client.Get(data, "info") as Dictionary<string, object>;
  // Questions are looked up under "questions", then info.xtlist, then a top-level xtlist.
  var questions = Client.Get(data, "questions") ?? Client.Get(info, "xtlist") ?? Client.Get(data, "xtlist");
  var caption = Clean(Client.Text(data, "caption")); if (caption.Length == 0) caption = "题目";
  var source = Clean(Client.Text(data, "source_text"));
  // Without source_text, the source becomes the distinct non-empty material texts joined by blank
  // lines.
  if (source.Length == 0) source = string.Join("\n\n", Client.Items(Client.Get(data, "materials")).OfType<Dictionary<string, object>>().Select(material => Clean(Client.Text(material, "text"))).Where(value => value.Length > 0).Distinct());
  var number = 0;
  foreach (var item in Client.Items(questions)) {
   var row = item as Dictionary<string, object>; if (row == null) continue;
   if (result.Count >= 1200) break;
   var prompt = Clean(Convert.ToString(Client.Get(row, "question") ?? Client.Get(row, "xt_value") ?? Client.Get(row, "xt_nr")));
   var order = Client.Text(row, "order");
   // Only dictionary rows advance the counter, and a non-empty "order" replaces it as the shown
   // number.
   number++;
   var question = new Question { Caption = caption, Category = Client.Text(data, "category"), Part = Client.Text(data, "part_label"), Number = order.Length > 0 ? order : number.ToString(), Prompt = prompt, Hint = Clean(Client.Text(row, "analysis_hint")), Source = source };
   // At most 30 options are kept. A dictionary option like {xx_mc: "A", xx_nr: "cat"} becomes "A.
   // cat", while any other value is converted as it is.
   foreach (var option in Client.Items(Client.Get(row, "options") ?? Client.Get(row, "xxlist"))) { if (question.Options.Count >= 30) break; var o = option as Dictionary<string, object>; question.Options.Add(Clean(o == null ? Convert.ToString(option) : Client.Text(o, "xx_mc") + ". " + Client.Text(o, "xx_nr"))); }
   // A single "answer" is wrapped in a one-item array so both shapes share the loop below, where
   // nulls are skipped and at most 12 answers are kept.
   var answers = Client.Get(row, "answers") ?? new object[] { Client.Get(row, "answer") };
   foreach (var answer in Client.Items(answers)) {
    if (answer == null) continue;
    if (question.Answers.Count >= 12) break;
    question.Answers.Add(Clean(Convert.ToString(answer)));
   }
   if (cloud) {
    AddMedia(question.Images, Client.Get(row, "images"));
    AddMedia(question.Audio, Client.Get(row, "audios"));
    // An option without an image yields "", which the media pattern rejects.
    foreach (var option in Client.Items(Client.Get(row, "option_items"))) AddMedia(question.Images, new[] { Client.Text(option as Dictionary<string, object>, "image") });
   }
   result.Add(question);
  }
 }
 /// <summary>
 /// A path is kept only if it matches the pattern, is not already listed and the list has fewer
 /// than 24 entries.
 /// </summary>
 static void AddMedia(List<string> list, object value) { foreach (var item in Client.Items(value)) { var path = Convert.ToString(item); if (list.Count < 24 && Regex.IsMatch(path, "^/question-media/[A-Za-z0-9_-]{20,80}$") && !list.Contains(path)) list.Add(path); } }
}
internal sealed class Assignment {
 public int Id { get; set; } public string Title { get; set; } public string Status { get; set; } public DateTimeOffset? StartsAt { get; set; } public string SyncedDate { get; set; }
 /// <summary>
 /// The date is shown at a fixed +08:00 offset, so an instant at 17:00 UTC shows the next calendar
 /// day. Without a start time, the date is "".
 /// </summary>
 public string AssignedDate { get { return StartsAt == null ? "" : StartsAt.Value.ToOffset(TimeSpan.FromHours(8)).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture); } }
 /// <summary>
 /// True only for starts within the seven days up to and including now; future starts and a missing
 /// start are false.
 /// </summary>
 public bool Recent(DateTimeOffset now) { return StartsAt != null && StartsAt.Value >= now.AddDays(-7) && StartsAt.Value <= now; }
}

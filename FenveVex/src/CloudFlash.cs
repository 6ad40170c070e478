/*
 * Runs a device-flashing workflow through a remote service, accepting each step only when the
 * service returns a signed receipt tied to that exact request. Call sends every request one at a
 * time, retries some transport failures and passes the reply to Verify. Verify checks the RSA
 * signature, the nonce, the request hash, the machine, the grant hash and the time window, then
 * returns the inner result. Static fields hold the current workflow id, adapter, hashed device key
 * and firmware digest and length, and Context compares each result against them. The intended
 * order is BeginRead, Identify, InspectFirmware, PrepareWrite, then OpenPreparedFirmware within
 * 120 seconds; End or Reset clears the state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Reflection;
using System.Web.Script.Serialization;

internal static class CloudFlash {
    /// <summary>
    /// Marks a 503 reply that carries the retry header; Call's loop catches it and tries again
    /// instead of failing at once.
    /// </summary>
    private sealed class BusyException : Exception {}
    /// <summary>
    /// Read from app settings, with a built-in default when the key is absent.
    /// </summary>
    internal static readonly string Endpoint = System.Configuration.ConfigurationManager.AppSettings["FlashServiceEndpoint"] ?? "https://flash-service.example/flash/automation/v1/command";
    /// <summary>
    /// One shared client with no redirects and no cookies. Its own timeout is infinite, so every
    /// deadline comes from the cancellation token in Call.
    /// </summary>
    private static readonly HttpClient client = CreateClient();
    /// <summary>
    /// Lets only one Call run at a time. Time spent waiting here counts against the same deadline
    /// as the request.
    /// </summary>
    private static readonly SemaphoreSlim serial = new SemaphoreSlim(1, 1);
    private static string workflow, adapter, deviceKey, digest;
    private static long length;
    /// <summary>
    /// Set only when PrepareWrite succeeds and cleared by nearly every other step; together with
    /// permitAge it gates OpenPreparedFirmware.
    /// </summary>
    private static bool prepared;
    private static System.Diagnostics.Stopwatch permitAge;
    private static HttpClient CreateClient() {
        // Adds TLS 1.2 to the process-wide protocol set without removing protocols already
        // enabled.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        HttpClient c = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
        c.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
        return c;
    }
    private static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant(); }
    internal static string Hash(byte[] b) { using (SHA256 s = SHA256.Create()) return Hex(s.ComputeHash(b)); }
    private static string PublicKey() { using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("license-public.xml")) using (StreamReader r = new StreamReader(s)) return r.ReadToEnd(); }
    private static string[] Credentials() { return LicenseSession.AutomationCredentials(); }
    /// <summary>
    /// 32 random bytes give 64 lowercase hex characters; used for workflow ids and per-call nonces.
    /// </summary>
    private static string NewId() { byte[] b = new byte[32]; using (RandomNumberGenerator r = RandomNumberGenerator.Create()) r.GetBytes(b); return Hex(b); }
    private static byte[] Decode(string s) {
        // Accepts only unpadded base64url. The regex also rejects an empty string.
        if (s == null || s.Length > 32768 || !System.Text.RegularExpressions.Regex.IsMatch(s, "\\A[A-Za-z0-9_-]+\\z")) throw new InvalidDataException();
        // Restores the padding: a 6-character input gives (6+3)/4*4 = 8, so two '=' are appended.
        s = s.Replace('-', '+').Replace('_', '/'); return Convert.FromBase64String(s.PadRight((s.Length + 3) / 4 * 4, '='));
    }
    internal static string Text(Dictionary<string, object> d, string key) { object v; if (d == null || !d.TryGetValue(key, out v) || !(v is string)) throw new InvalidDataException("自动操作响应缺少字段。"); return (string)v; }
    /// <summary>
    /// Only int or long values pass; a fractional number, which the serializer does not yield as
    /// int or long, is rejected.
    /// </summary>
    internal static long Number(Dictionary<string, object> d, string key) { object v; if (d == null || !d.TryGetValue(key, out v) || !(v is int || v is long)) throw new InvalidDataException("自动操作响应数值无效。"); return Convert.ToInt64(v); }
    private static Dictionary<string, object> Object(Dictionary<string, object> d, string key) { object v; if (d == null || !d.TryGetValue(key, out v) || !(v is Dictionary<string, object>)) throw new InvalidDataException("自动操作响应无效。"); return (Dictionary<string, object>)v; }
    private static void Kind(Dictionary<string, object> d, string expected) { if (Text(d, "kind") != expected) throw new InvalidDataException("自动操作步骤不匹配。"); }
    /// <summary>
    /// The signed text must have exactly three dot-separated parts: a fixed tag, the base64url
    /// payload, and the base64url signature over the raw payload bytes.
    /// </summary>
    internal static Dictionary<string, object> Verify(string signed, string nonce, byte[] request, string machine, string grant, string key) {
        try {
        if (signed == null || signed.Length > 32768) throw new InvalidDataException();
        var p = signed.Split('.'); if (p.Length != 3 || p[0] != "XGTF1") throw new InvalidDataException();
        var payload = Decode(p[1]);
        // Rejects keys under 3072 bits as well as bad signatures.
        using (RSACryptoServiceProvider r = LicenseCore.Rsa()) { r.FromXmlString(key); if (r.KeySize < 3072 || !r.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), Decode(p[2]))) throw new InvalidDataException(); }
        var serializer = new JavaScriptSerializer { MaxJsonLength = 32768, RecursionLimit = 16 };
        // The throwing UTF-8 decoder rejects malformed bytes instead of replacing them.
        var data = serializer.Deserialize<Dictionary<string, object>>(new UTF8Encoding(false, true).GetString(payload));
        // Ties the receipt to this call: the same nonce, the SHA-256 of the exact body sent, and
        // this machine and grant.
        if (Number(data, "protocol") != 1 || Text(data, "product") != "flash" || Text(data, "nonce") != nonce || Text(data, "requestSha256") != Hash(request) || Text(data, "machine") != machine || Text(data, "grantSha256") != Hash(Encoding.ASCII.GetBytes(grant))) throw new InvalidDataException();
        long issued = Number(data, "issued"), expires = Number(data, "expires"), now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        // Lifetime must be exactly 120 seconds, with 300 seconds of clock skew allowed. With
        // now=1000, issued=1300 passes but issued=1301 fails.
        if (expires - issued != 120 || issued > now + 300 || expires < now - 300) throw new InvalidDataException();
        return Object(data, "result");
        }
        catch { throw new InvalidDataException("自动操作回执校验失败，未启动新操作。"); }
    }
    /// <summary>
    /// The timeout in seconds covers the queue wait, every attempt and every delay between
    /// attempts.
    /// </summary>
    internal static async Task<Dictionary<string, object>> Call(Dictionary<string, object> request, int seconds = 8) {
        using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(seconds))) {
            try { await serial.WaitAsync(cts.Token); }
            catch (OperationCanceledException) { throw new IOException("自动操作服务排队超时，未启动新操作。"); }
            try {
        string[] session = Credentials();
        string nonce = NewId();
        // Writes into the caller's dictionary, so the caller sees the added fields.
        request["protocol"] = 1; request["version"] = "4.0.6";
        byte[] body = Encoding.UTF8.GetBytes(new JavaScriptSerializer { MaxJsonLength = 100000, RecursionLimit = 16 }.Serialize(request));
        if (body.Length > 100000) throw new InvalidDataException("自动操作请求过大。");
        // Every attempt reuses the same nonce and body, so any attempt's receipt verifies against
        // them.
        for (int attempt = 0; attempt < 4; attempt++) {
        try {
        using (HttpRequestMessage r = new HttpRequestMessage(HttpMethod.Post, Endpoint)) {
            r.Headers.Add("X-XGF-Machine", session[0]); r.Headers.Add("X-XGF-Grant", session[1]); r.Headers.Add("X-XGF-Nonce", nonce);
            r.Content = new ByteArrayContent(body); r.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            using (HttpResponseMessage response = await client.SendAsync(r, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false)) {
                // An over-large declared length fails early. The buffer is one byte larger than
                // the limit, so a body with no declared length that fills it is caught by the next
                // check.
                if (response.Content == null || response.Content.Headers.ContentLength > 32768) throw new InvalidDataException("自动操作服务响应异常。");
                using (Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false)) {
                    byte[] data = new byte[32769]; int offset = 0, read;
                    while (offset < data.Length && (read = await input.ReadAsync(data, offset, data.Length - offset, cts.Token).ConfigureAwait(false)) > 0) offset += read;
                    if (offset > 32768) throw new InvalidDataException("自动操作服务响应过大。");
                    // A body shorter or longer than its declared length counts as truncated and is
                    // retried.
                    if (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength.Value != offset) throw new EndOfStreamException();
                    // Only a 503 with the retry header is retried. Other non-success codes throw
                    // UnauthorizedAccessException, which leaves the loop at once.
                    if (response.StatusCode == HttpStatusCode.ServiceUnavailable && response.Headers.Contains("X-XGF-Retryable")) throw new BusyException();
                    if (!response.IsSuccessStatusCode) throw new UnauthorizedAccessException(response.StatusCode == HttpStatusCode.Forbidden ? "烧录器授权已失效，请重新验证兑换码。" : "自动操作服务暂不可用，未启动新操作。");
                    Dictionary<string, object> wrapper = new JavaScriptSerializer { MaxJsonLength = 32768, RecursionLimit = 16 }.Deserialize<Dictionary<string, object>>(new UTF8Encoding(false, true).GetString(data, 0, offset));
                    return Verify(Text(wrapper, "plan"), nonce, body, session[0], session[1], PublicKey());
                }
            }
        }
        }
        catch (HttpRequestException) {
            // Connection failures are retried unless this was the last attempt or the deadline has
            // passed.
            if (attempt == 3 || cts.IsCancellationRequested) throw new IOException("自动操作服务连接失败，未启动新操作。");
        }
        catch (TaskCanceledException) {
            // A timed-out or cancelled send is not retried.
            throw new IOException("自动操作服务连接超时，未启动新操作。");
        }
        catch (EndOfStreamException) {
            if (attempt == 3 || cts.IsCancellationRequested) throw new IOException("自动操作回执未接收完整，未启动新操作。");
        }
        catch (BusyException) {
            if (attempt == 3 || cts.IsCancellationRequested) throw new IOException("自动操作服务繁忙，请稍后重试。");
        }
        if (cts.IsCancellationRequested) throw new IOException("自动操作服务连接超时，未启动新操作。");
        // Waits 150–299 ms, jittered by the nonce's first hex character. For '3' (51) on attempt
        // 1, (51+47)%150 = 98 gives 248 ms.
        try { await Task.Delay(150 + (nonce[0] + attempt * 47) % 150, cts.Token).ConfigureAwait(false); }
        catch (TaskCanceledException) { throw new IOException("自动操作服务连接超时，未启动新操作。"); }
        }
        throw new IOException("自动操作服务暂不可用，未启动新操作。");
            }
            finally { serial.Release(); }
        }
    }
    /// <summary>
    /// Ends any open workflow before starting a new one. Only the SHA-256 of the physical
    /// identifier is stored and sent.
    /// </summary>
    internal static async Task BeginRead(string a, string physical) {
        if (workflow != null) await End();
        // Clears the firmware digest and length, so InspectFirmware must run again for the new
        // device.
        prepared = false; workflow = NewId(); adapter = a; deviceKey = Hash(Encoding.UTF8.GetBytes(physical)); digest = null; length = 0;
        var q = Request("read"); q["adapter"] = adapter; q["deviceKey"] = deviceKey;
        Dictionary<string, object> d = await Call(q);
        Kind(d, "read-dna"); Context(d);
    }
    /// <summary>
    /// Forwards the read output and returns the nested device object once the service reports the
    /// device ready.
    /// </summary>
    internal static async Task<Dictionary<string, object>> Identify(string output) {
        var q = Request("read-result"); q["output"] = output;
        Dictionary<string, object> d = await Call(q);
        Kind(d, "device-ready"); Context(d); return Object(d, "device");
    }
    internal static async Task InspectFirmware(byte[] data) {
        // Sends the first window of up to 4096 bytes from offset 0. The service then replies with
        // the offset and count it wants next, until it answers firmware-ready. Empty data gives
        // count 0 and fails the check below.
        prepared = false; digest = Hash(data); length = data.LongLength; long offset = 0; int count = (int)Math.Min(4096, length); long last = 0;
        for (int attempt = 0; attempt < 1024; attempt++) {
            string kind = attempt == 0 ? "firmware" : "firmware-window";
            var q = Request(kind);
            q["length"] = length; q["sha256"] = digest; q["offset"] = offset;
            // Caps each window at 64 KiB and the total bytes sent at 2 MiB. A 10000-byte file
            // starts with a 4096-byte window.
            if (count < 1 || count > 65536 || offset < 0 || offset > data.LongLength - count || (last += count) > 2097152) throw new InvalidDataException("固件头信息偏移或大小异常。");
            q["data"] = Convert.ToBase64String(data, (int)offset, count);
            Dictionary<string, object> d = await Call(q); Context(d); string got = Text(d, "kind");
            if (got == "firmware-ready") { if (Text(d, "sha256") != digest || Number(d, "length") != length) throw new InvalidDataException("固件指纹不匹配。"); return; }
            Kind(d, "firmware-window"); offset = Number(d, "offset"); long need = Number(d, "count");
            // The requested window must lie inside the file; the limits above are checked again on
            // the next pass.
            if (offset < 0 || offset >= length || need < 1 || need > Math.Min(65536, length - offset)) throw new InvalidDataException("固件头信息请求无效。");
            count = (int)need;
        }
        throw new InvalidDataException("固件头信息请求过多，未开始烧录。");
    }
    internal static async Task PrepareWrite(string physical, bool retry) {
        prepared = false;
        // Needs the digest from InspectFirmware and the same physical device used in BeginRead.
        if (digest == null || Hash(Encoding.UTF8.GetBytes(physical)) != deviceKey) throw new InvalidDataException("设备或固件准备状态已变化。");
        var q = Request(retry ? "retry" : "write"); q["deviceKey"] = deviceKey; q["sha256"] = digest; q["length"] = length;
        Dictionary<string, object> d = await Call(q);
        Kind(d, retry ? "retry-program" : "program"); Context(d);
        if (Text(d, "sha256") != digest || Number(d, "length") != length) throw new InvalidDataException("固件指纹不匹配。");
        // Starts the 120-second clock checked by OpenPreparedFirmware.
        prepared = true; permitAge = System.Diagnostics.Stopwatch.StartNew();
    }
    /// <summary>
    /// Single-use: prepared is cleared before the file opens, so a second call fails even if this
    /// one fails. The returned stream is rewound and owned by the caller, and FileShare.Read blocks
    /// writers while it stays open.
    /// </summary>
    internal static FileStream OpenPreparedFirmware(string path) {
        try {
            if (!prepared || permitAge == null || permitAge.Elapsed > TimeSpan.FromSeconds(120)) throw new UnauthorizedAccessException("本次自动操作授权已失效，请重新开始。");
            prepared = false;
            var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Re-hashes the file on disk so that a file changed since InspectFirmware is refused.
            try { string actual; using (SHA256 h = SHA256.Create()) actual = Hex(h.ComputeHash(s)); if (s.Length != length || actual != digest) throw new InvalidDataException("待写入固件已变化，未启动烧录。"); s.Seek(0, SeekOrigin.Begin); return s; }
            catch { s.Dispose(); throw; }
        }
        catch (Exception ex) { throw new InvalidDataException("待写入固件或本次授权状态校验失败，未启动烧录。", ex); }
    }
    /// <summary>
    /// Sends no workflow id and skips Context; only the echoed action is checked.
    /// </summary>
    internal static async Task Utility(string action) {
        var q = new Dictionary<string, object>();
        q.Add("operation", "utility");
        q.Add("action", action);
        Dictionary<string, object> d = await Call(q);
        Kind(d, "utility");
        if (Text(d, "action") != action) throw new InvalidDataException("辅助操作回执不匹配。");
    }
    /// <summary>
    /// Uses a 2-second timeout. The digest and length are cleared even if the finish call fails,
    /// but the workflow, adapter and device key are kept.
    /// </summary>
    internal static async Task End() {
        prepared = false;
        if (workflow == null) return;
        try { Dictionary<string, object> d = await Call(Request("finish"), 2); Kind(d, "finished"); if (Text(d, "workflow") != workflow) throw new InvalidDataException("自动操作会话不匹配。"); }
        finally { digest = null; length = 0; }
    }
    /// <summary>
    /// Clears all local state without contacting the service.
    /// </summary>
    internal static void Reset() { prepared = false; digest = null; deviceKey = null; adapter = null; workflow = null; length = 0; permitAge = null; }
    /// <summary>
    /// Base request carrying the current workflow id, which is null before BeginRead.
    /// </summary>
    private static Dictionary<string, object> Request(string op) { return new Dictionary<string, object> { { "operation", op }, { "workflow", workflow } }; }
    /// <summary>
    /// Rejects any result whose workflow, adapter or device key differs from the local state.
    /// </summary>
    private static void Context(Dictionary<string, object> d) { if (Text(d, "workflow") != workflow || Text(d, "adapter") != adapter || Text(d, "deviceKey") != deviceKey) throw new InvalidDataException("自动操作设备上下文不匹配。"); }
}

/*
 * Wraps the account web service that handles sign-up, login, session checks, charging, refunds,
 * usage history and upload links. The service address is read from PromptTemplateStore through
 * BaseUrl on every call. Most public methods build a dictionary body and hand it to SendAsync.
 * SendAsync POSTs it as JSON, logs the exchange, and turns HTTP or content failures into
 * exceptions. The Parse methods then map the returned JSON object onto result objects through
 * GetString, GetDouble, GetBool and GetDict, which yield defaults for missing or mistyped keys.
 * The four model lookups post directly to one endpoint with their own six-second limit, and
 * uploads PUT a local file to a URL issued earlier by the service.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace AIModelStudioWpf
{
    /// <summary>
    /// Keeps no per-user state: the caller holds the session token and passes it into each call, so
    /// every method can be called from any place in any order once the address is configured.
    /// </summary>
    internal static class AccountClient
    {
        /// <summary>
        /// One client for every request, including uploads; its 35-second timeout applies on top of
        /// any cancellation token passed to SendAsync, and whichever limit ends first cancels the
        /// call.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(35) };
        /// <summary>
        /// Deserialized JSON objects come back as Dictionary&lt;string, object&gt; and arrays as
        /// object[], which is why the code below casts to those types; the raised MaxJsonLength
        /// lifts the serializer's default size cap for large responses.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        private static string BaseUrl
        {
            get
            {
                // Read on every access, so a changed setting applies to the next call without
                // restarting.
                string url = PromptTemplateStore.Get(Seg.hy()).Trim();
                if (string.IsNullOrWhiteSpace(url)) throw new Exception(Seg.hZ());
                // Trailing slashes are removed so that appending a path does not double them, for
                // example "host/api//" becomes "host/api".
                return url.TrimEnd('/');
            }
        }

        /// <summary>
        /// Never throws: any exception while reading the setting is reported as not configured, and
        /// only text that is non-blank after trimming counts.
        /// </summary>
        public static bool IsConfigured()
        {
            try { return !string.IsNullOrWhiteSpace(PromptTemplateStore.Get(Seg.hy()).Trim()); }
            catch { return false; }
        }

        /// <summary>
        /// Of the four model lookups, only this one fails loudly: an unconfigured address, a
        /// non-success status, the six-second timeout, unparseable JSON or a blank field all end in
        /// an exception, which the catch logs and then rethrows unchanged.
        /// </summary>
        public static async Task<string> GetVideoModelNameAsync()
        {
            if (!IsConfigured()) throw new Exception(Seg.Sj());
            string url = BaseUrl + Seg.SK();
            HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, url);
            // The body is an empty JSON object; the endpoint is chosen only by the Seg.SK() path,
            // and the same request is also sent by the three forced-model lookups.
            req.Content = new StringContent(Json.Serialize(new Dictionary<string, object>()), Encoding.UTF8, Seg.Sa());
            req.Headers.TryAddWithoutValidation(Seg.Sk(), Seg.Sa());
            ApiDebugLogger.Log(Seg.SL(), Seg.r() + url);
            Stopwatch sw = Stopwatch.StartNew();
            // The token goes only to SendAsync, but SendAsync buffers the whole response body by
            // default before it completes, so the read that follows is effectively covered by the
            // same six seconds.
            using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(6)))
            {
                try
                {
                    HttpResponseMessage resp = await Client.SendAsync(req, cts.Token);
                    string respText = await resp.Content.ReadAsStringAsync();
                    sw.Stop();
                    ApiDebugLogger.Log(Seg.Sl(), Seg.G() + (int)resp.StatusCode + Seg.g() + sw.ElapsedMilliseconds + Seg.RP() + respText);
                    if (!resp.IsSuccessStatusCode) throw new Exception(Seg.SM() + (int)resp.StatusCode);
                    // A JSON array or scalar fails the "as" cast and leaves root null, so
                    // GetString returns its fallback and the blank-name check below throws.
                    Dictionary<string, object> root = Json.DeserializeObject(string.IsNullOrWhiteSpace(respText) ? Seg.Sm() : respText) as Dictionary<string, object>;
                    string modelName = GetString(root, Seg.SN()).Trim();
                    if (string.IsNullOrWhiteSpace(modelName)) throw new Exception(Seg.Sn());
                    return modelName;
                }
                catch (Exception ex)
                {
                    sw.Stop();
                    ApiDebugLogger.Log(Seg.SO(), Seg.T() + sw.ElapsedMilliseconds + Seg.ax() + ex.Message);
                    throw;
                }
            }
        }

        /// <summary>
        /// Sends the same request as GetVideoModelNameAsync and reads field Seg.SP() instead. Every
        /// failure path returns string.Empty rather than throwing, including an unconfigured
        /// address, a bad status, a timeout and unparseable JSON, so callers can treat empty as
        /// "nothing forced". Each of the four lookups makes its own round trip.
        /// </summary>
        public static async Task<string> GetForcedBananaModelAsync()
        {
            if (!IsConfigured()) return string.Empty;
            string url = BaseUrl + Seg.SK();
            HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Content = new StringContent(Json.Serialize(new Dictionary<string, object>()), Encoding.UTF8, Seg.Sa());
            req.Headers.TryAddWithoutValidation(Seg.Sk(), Seg.Sa());
            Stopwatch sw = Stopwatch.StartNew();
            using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(6)))
            {
                try
                {
                    HttpResponseMessage resp = await Client.SendAsync(req, cts.Token);
                    string respText = await resp.Content.ReadAsStringAsync();
                    sw.Stop();
                    ApiDebugLogger.Log(Seg.So(), Seg.G() + (int)resp.StatusCode + Seg.g() + sw.ElapsedMilliseconds + Seg.RP() + respText);
                    // A non-success status is logged above but yields empty here, with no
                    // exception.
                    if (!resp.IsSuccessStatusCode) return string.Empty;
                    Dictionary<string, object> root = Json.DeserializeObject(string.IsNullOrWhiteSpace(respText) ? Seg.Sm() : respText) as Dictionary<string, object>;
                    return GetString(root, Seg.SP()).Trim();
                }
                catch (Exception ex)
                {
                    sw.Stop();
                    ApiDebugLogger.Log(Seg.Sp(), Seg.T() + sw.ElapsedMilliseconds + Seg.ax() + ex.Message);
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Same request and failure handling as GetForcedBananaModelAsync; only the field read from
        /// the response (Seg.Sq()) and the log labels differ.
        /// </summary>
        public static async Task<string> GetForcedPromptModelAsync()
        {
            if (!IsConfigured()) return string.Empty;
            string url = BaseUrl + Seg.SK();
            HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Content = new StringContent(Json.Serialize(new Dictionary<string, object>()), Encoding.UTF8, Seg.Sa());
            req.Headers.TryAddWithoutValidation(Seg.Sk(), Seg.Sa());
            Stopwatch sw = Stopwatch.StartNew();
            using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(6)))
            {
                try
                {
                    HttpResponseMessage resp = await Client.SendAsync(req, cts.Token);
                    string respText = await resp.Content.ReadAsStringAsync();
                    sw.Stop();
                    ApiDebugLogger.Log(Seg.SQ(), Seg.G() + (int)resp.StatusCode + Seg.g() + sw.ElapsedMilliseconds + Seg.RP() + respText);
                    if (!resp.IsSuccessStatusCode) return string.Empty;
                    Dictionary<string, object> root = Json.DeserializeObject(string.IsNullOrWhiteSpace(respText) ? Seg.Sm() : respText) as Dictionary<string, object>;
                    return GetString(root, Seg.Sq()).Trim();
                }
                catch (Exception ex)
                {
                    sw.Stop();
                    ApiDebugLogger.Log(Seg.SR(), Seg.T() + sw.ElapsedMilliseconds + Seg.ax() + ex.Message);
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Same request and failure handling as GetForcedBananaModelAsync, reading field Seg.SS().
        /// </summary>
        public static async Task<string> GetForcedGptImageModelAsync()
        {
            if (!IsConfigured()) return string.Empty;
            string url = BaseUrl + Seg.SK();
            HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Content = new StringContent(Json.Serialize(new Dictionary<string, object>()), Encoding.UTF8, Seg.Sa());
            req.Headers.TryAddWithoutValidation(Seg.Sk(), Seg.Sa());
            Stopwatch sw = Stopwatch.StartNew();
            using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(6)))
            {
                try
                {
                    HttpResponseMessage resp = await Client.SendAsync(req, cts.Token);
                    string respText = await resp.Content.ReadAsStringAsync();
                    sw.Stop();
                    ApiDebugLogger.Log(Seg.Sr(), Seg.G() + (int)resp.StatusCode + Seg.g() + sw.ElapsedMilliseconds + Seg.RP() + respText);
                    if (!resp.IsSuccessStatusCode) return string.Empty;
                    Dictionary<string, object> root = Json.DeserializeObject(string.IsNullOrWhiteSpace(respText) ? Seg.Sm() : respText) as Dictionary<string, object>;
                    return GetString(root, Seg.SS()).Trim();
                }
                catch (Exception ex)
                {
                    sw.Stop();
                    ApiDebugLogger.Log(Seg.Ss(), Seg.T() + sw.ElapsedMilliseconds + Seg.ax() + ex.Message);
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Returns true for the typed exception. Otherwise it matches the message
        /// case-insensitively against the same three markers as IsVersionTooOldMessage, plus a
        /// fourth rule that needs both Seg.IB() and Seg.Ib() present. This lets plain exceptions
        /// carrying that text be recognized too. Only ex itself is checked; inner exceptions are
        /// not examined.
        /// </summary>
        public static bool IsVersionTooOldException(Exception ex)
        {
            if (ex is AccountVersionTooOldException) return true;
            string msg = ex == null ? Seg.a() : ex.Message ?? Seg.a();
            return msg.IndexOf(Seg.hz(), StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf(Seg.IA(), StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf(Seg.Ia(), StringComparison.OrdinalIgnoreCase) >= 0
                || (msg.IndexOf(Seg.IB(), StringComparison.OrdinalIgnoreCase) >= 0 && msg.IndexOf(Seg.Ib(), StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// The message the login overlay shows: an aggregate is unwrapped to the exception it
        /// holds, and the text is trimmed.
        /// </summary>
        public static string CleanErrorMessage(Exception ex)
        {
            while (ex is AggregateException && ex.InnerException != null) ex = ex.InnerException;
            // A null exception yields the Seg.a() fallback instead of throwing.
            return ex == null ? Seg.a() : (ex.Message ?? Seg.a()).Trim();
        }

        /// <summary>
        /// Null arguments are replaced so every key is present in the JSON. No token is sent and
        /// the response is discarded, but SendAsync still throws on a failed status or on a success
        /// body that is not a JSON object.
        /// </summary>
        public static async Task RegisterAsync(string username, string password, string displayName, string deviceId, string appVersion)
        {
            var body = new Dictionary<string, object>
            {
                { Seg.Ij(), username ?? Seg.a() },
                { Seg.ST(), password ?? Seg.a() },
                { Seg.St(), displayName ?? Seg.a() },
                { Seg.SU(), deviceId ?? Seg.a() },
                { Seg.Su(), appVersion ?? Seg.a() }
            };
            await SendAsync(Seg.SV(), body, Seg.a());
        }

        /// <summary>
        /// The login action counts as a key-fetch action in IsKeyFetchAction, so its response body
        /// is logged only as "[redacted]".
        /// </summary>
        public static async Task<AccountSessionResult> LoginAsync(string username, string password, string deviceId, string appVersion)
        {
            var body = new Dictionary<string, object>
            {
                { Seg.Ij(), username ?? Seg.a() },
                { Seg.ST(), password ?? Seg.a() },
                { Seg.SU(), deviceId ?? Seg.a() },
                { Seg.Su(), appVersion ?? Seg.a() }
            };
            Dictionary<string, object> root = await SendAsync(Seg.Ih(), body, Seg.a());
            return ParseSession(root);
        }

        /// <summary>
        /// Revalidates an existing token and parses the reply exactly like a login, so the caller
        /// receives fresh balances and permissions. This action is also a key-fetch action, so its
        /// body is redacted in the log.
        /// </summary>
        public static async Task<AccountSessionResult> MeAsync(string token, string deviceId, string appVersion)
        {
            var body = new Dictionary<string, object>
            {
                { Seg.SU(), deviceId ?? Seg.a() },
                { Seg.Su(), appVersion ?? Seg.a() }
            };
            Dictionary<string, object> root = await SendAsync(Seg.II(), body, token);
            return ParseSession(root);
        }

        /// <summary>
        /// Same body as MeAsync, but the parsed reply is dropped; only a thrown exception tells the
        /// caller that the session or version was refused.
        /// </summary>
        public static async Task HeartbeatAsync(string token, string deviceId, string appVersion)
        {
            var body = new Dictionary<string, object>
            {
                { Seg.SU(), deviceId ?? Seg.a() },
                { Seg.Su(), appVersion ?? Seg.a() }
            };
            await SendAsync(Seg.Sv(), body, token);
        }

        public static async Task LogoutAsync(string token)
        {
            // A blank token returns at once without any request or error, so logging out when
            // never logged in is harmless.
            if (string.IsNullOrWhiteSpace(token)) return;
            await SendAsync(Seg.SW(), new Dictionary<string, object>(), token);
        }

        /// <summary>
        /// A null balanceType falls back to Seg.EZ(), and amount is sent as a JSON number. The
        /// reply's Idempotent flag is read from the response top level by ParseCharge.
        /// </summary>
        public static async Task<AccountChargeResult> ChargeAsync(string token, string balanceType, string feature, double amount, string requestId, string localTaskId, string appVersion)
        {
            var body = new Dictionary<string, object>
            {
                { Seg.In(), balanceType ?? Seg.EZ() },
                { Seg.Iq(), feature ?? Seg.a() },
                { Seg.IN(), amount },
                { Seg.Sw(), requestId ?? Seg.a() },
                { Seg.SX(), localTaskId ?? Seg.a() },
                { Seg.Su(), appVersion ?? Seg.a() }
            };
            Dictionary<string, object> root = await SendAsync(Seg.hV(), body, token);
            return ParseCharge(root);
        }

        public static async Task<AccountChargeResult> AuthorizeTaskAsync(string token, string balanceType, string feature, double amount, string requestId, string localTaskId, int imageCount, string appVersion)
        {
            // Delegates with credentialType fixed to Seg.EZ(), the same default the longer
            // overload uses for a null value.
            return await AuthorizeTaskAsync(token, balanceType, Seg.EZ(), feature, amount, requestId, localTaskId, imageCount, appVersion);
        }

        /// <summary>
        /// The result comes from ParseAuthorization, so it carries the authorization id and API key
        /// as well as the charge fields. This action's logged body is passed through the regex in
        /// RedactAccountResponse.
        /// </summary>
        public static async Task<AccountChargeResult> AuthorizeTaskAsync(string token, string balanceType, string credentialType, string feature, double amount, string requestId, string localTaskId, int imageCount, string appVersion)
        {
            // imageCount is clamped to at least 1: 0 or -3 is sent as 1, while 4 stays 4.
            var body = new Dictionary<string, object>
            {
                { Seg.In(), balanceType ?? Seg.EZ() },
                { Seg.Sx(), credentialType ?? Seg.EZ() },
                { Seg.Iq(), feature ?? Seg.a() },
                { Seg.IN(), amount },
                { Seg.Sw(), requestId ?? Seg.a() },
                { Seg.SX(), localTaskId ?? Seg.a() },
                { Seg.SY(), Math.Max(1, imageCount) },
                { Seg.Su(), appVersion ?? Seg.a() }
            };
            Dictionary<string, object> root = await SendAsync(Seg.IE(), body, token);
            return ParseAuthorization(root);
        }

        /// <summary>
        /// The reason is normalized before sending. The action value Seg.Ir() is the same one
        /// ToAccountUsageRecord compares record actions against when marking refunds.
        /// </summary>
        public static async Task<AccountChargeResult> RefundAsync(string token, string chargeId, string reason, string appVersion)
        {
            var body = new Dictionary<string, object>
            {
                { Seg.Im(), chargeId ?? Seg.a() },
                { Seg.pM(), NormalizeRefundReason(reason) },
                { Seg.Su(), appVersion ?? Seg.a() }
            };
            Dictionary<string, object> root = await SendAsync(Seg.Ir(), body, token);
            return ParseCharge(root);
        }

        /// <summary>
        /// Tries the Seg.IC() pattern and then the Seg.ID() pattern, each case-insensitively; the
        /// first match returns Seg.Ic() plus its first capture group. If neither matches but the
        /// whole text matches Seg.Id(), the whole trimmed text gets the Seg.Ic() prefix. Any other
        /// text is cut to 80 characters, so a 100-character reason keeps its first 80.
        /// </summary>
        private static string NormalizeRefundReason(string reason)
        {
            if (string.IsNullOrWhiteSpace(reason)) return Seg.a();
            string trimmed = reason.Trim();
            Match idMatch = Regex.Match(trimmed, Seg.IC(), RegexOptions.IgnoreCase);
            if (idMatch.Success) return Seg.Ic() + idMatch.Groups[1].Value;
            idMatch = Regex.Match(trimmed, Seg.ID(), RegexOptions.IgnoreCase);
            if (idMatch.Success) return Seg.Ic() + idMatch.Groups[1].Value;
            if (Regex.IsMatch(trimmed, Seg.Id())) return Seg.Ic() + trimmed;
            return trimmed.Length > 80 ? trimmed.Substring(0, 80) : trimmed;
        }

        /// <summary>
        /// Narrows the balance type to two values: exactly Seg.aW() (ignoring case) is sent as
        /// Seg.aW(), and anything else, including null, is sent as Seg.EZ().
        /// </summary>
        public static async Task<AccountUsageResult> QueryUsageAsync(string token, string balanceType, string appVersion)
        {
            var body = new Dictionary<string, object>
            {
                { Seg.In(), string.Equals(balanceType, Seg.aW(), StringComparison.OrdinalIgnoreCase) ? Seg.aW() : Seg.EZ() },
                { Seg.Su(), appVersion ?? Seg.a() }
            };
            Dictionary<string, object> root = await SendAsync(Seg.Sy(), body, token);
            return ParseUsage(root);
        }

        /// <summary>
        /// count is sent unchanged. The returned list can be shorter than requested, because
        /// ParseUploadUrlItems skips non-object entries and returns an empty list when the items
        /// key is missing.
        /// </summary>
        public static async Task<List<AccountUploadUrlItem>> CreateVideoShotUploadUrlsAsync(string token, string taskId, int count, string appVersion)
        {
            var body = new Dictionary<string, object>
            {
                { Seg.SZ(), taskId ?? Seg.a() },
                { Seg.Qf(), count },
                { Seg.Su(), appVersion ?? Seg.a() }
            };
            Dictionary<string, object> root = await SendAsync(Seg.Sz(), body, token);
            return ParseUploadUrlItems(root);
        }

        public static async Task<List<AccountUploadUrlItem>> CreateTextApi2UploadUrlsAsync(string token, string taskId, List<string> extensions, string appVersion)
        {
            // A null list becomes empty, so the sent count and the extension array always agree,
            // at zero if need be.
            if (extensions == null) extensions = new List<string>();
            var body = new Dictionary<string, object>
            {
                { Seg.SZ(), taskId ?? Seg.a() },
                { Seg.Qf(), extensions.Count },
                { Seg.sA(), extensions.ToArray() },
                { Seg.Su(), appVersion ?? Seg.a() }
            };
            Dictionary<string, object> root = await SendAsync(Seg.sa(), body, token);
            return ParseUploadUrlItems(root);
        }

        /// <summary>
        /// Fills in content type Seg.HJ(), then the next overload adds CancellationToken.None, so
        /// this upload is bounded only by the client's 35-second timeout.
        /// </summary>
        public static async Task UploadFileToSignedUrlAsync(AccountUploadUrlItem item, string path)
        {
            await UploadFileToSignedUrlAsync(item, path, Seg.HJ());
        }

        public static async Task UploadFileToSignedUrlAsync(AccountUploadUrlItem item, string path, string contentType)
        {
            await UploadFileToSignedUrlAsync(item, path, contentType, CancellationToken.None);
        }

        /// <summary>
        /// Unlike SendAsync, this sends no Authorization header and does not catch transport
        /// errors; they propagate without a log entry. An item with a blank UploadUrl, which
        /// ParseUploadUrlItems can produce, is rejected here before any request is made.
        /// </summary>
        public static async Task UploadFileToSignedUrlAsync(AccountUploadUrlItem item, string path, string contentType, CancellationToken cancellationToken)
        {
            if (item == null || string.IsNullOrWhiteSpace(item.UploadUrl)) throw new Exception(Seg.sB());
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) throw new FileNotFoundException(Seg.sb(), path);
            HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Put, item.UploadUrl);
            // Header values issued by the service are copied verbatim. A name that belongs to
            // content headers is refused by the request header collection, since
            // TryAddWithoutValidation returns false instead of throwing, and the content type is
            // set on the content below.
            foreach (var header in item.Headers)
            {
                req.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            // The whole file is read into memory, and ByteArrayContent then knows the exact length
            // to send.
            req.Content = new ByteArrayContent(File.ReadAllBytes(path));
            req.Content.Headers.ContentType = new MediaTypeHeaderValue(string.IsNullOrWhiteSpace(contentType) ? Seg.sC() : contentType);
            ApiDebugLogger.Log(Seg.sc(), Seg.sD() + path + Seg.sd() + item.PublicUrl);
            Stopwatch sw = Stopwatch.StartNew();
            HttpResponseMessage resp = await Client.SendAsync(req, cancellationToken);
            string respText = await resp.Content.ReadAsStringAsync();
            sw.Stop();
            ApiDebugLogger.Log(Seg.sE(), Seg.G() + (int)resp.StatusCode + Seg.g() + sw.ElapsedMilliseconds + Seg.RP() + respText);
            // Any non-success status throws with both the status code and the response text, so a
            // storage error body reaches the caller.
            if (!resp.IsSuccessStatusCode) throw new Exception(Seg.se() + (int)resp.StatusCode + Seg.cx() + respText);
        }

        /// <summary>
        /// Shared path for every account action. The URL is the base address, then Seg.Cl(), then
        /// the action name. A null body is sent as an empty object. Transport errors are logged and
        /// rethrown unchanged. After that the status is classified into a version error or a
        /// general error, and on success a non-null JSON object is returned, which every Parse
        /// method assumes.
        /// </summary>
        private static async Task<Dictionary<string, object>> SendAsync(string action, Dictionary<string, object> body, string token)
        {
            string url = BaseUrl + Seg.Cl() + action;
            HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Content = new StringContent(Json.Serialize(body ?? new Dictionary<string, object>()), Encoding.UTF8, Seg.Sa());
            // A blank token sends no Authorization header at all; any other token is sent with
            // scheme Seg.sF().
            if (!string.IsNullOrWhiteSpace(token)) req.Headers.Authorization = new AuthenticationHeaderValue(Seg.sF(), token);
            // Only whether a token is present is logged, never its value.
            ApiDebugLogger.Log(Seg.sf(), Seg.sG() + action + Seg.sg() + url + Seg.ar() + !string.IsNullOrWhiteSpace(token));
            Stopwatch sw = Stopwatch.StartNew();
            HttpResponseMessage resp;
            string respText;
            try
            {
                // No cancellation token is passed, so only the client's 35-second timeout bounds
                // account actions.
                resp = await Client.SendAsync(req);
                respText = await resp.Content.ReadAsStringAsync();
                sw.Stop();
            }
            catch (Exception ex)
            {
                sw.Stop();
                ApiDebugLogger.Log(Seg.sH(), Seg.sG() + action + Seg.sh() + sw.ElapsedMilliseconds + Seg.ax() + ex.Message);
                if (IsKeyFetchAction(action)) ApiDebugLogger.Log(Seg.sI(), Seg.sG() + action + Seg.si() + sw.ElapsedMilliseconds + Seg.sJ());
                throw;
            }
            // The logged text goes through RedactAccountResponse, but parsing below uses the
            // original respText, so redaction never changes what callers receive.
            ApiDebugLogger.Log(Seg.sH(), Seg.sG() + action + Seg.sj() + (int)resp.StatusCode + Seg.g() + sw.ElapsedMilliseconds + Seg.RP() + RedactAccountResponse(action, respText));
            Dictionary<string, object> root;
            // A body that is no JSON, such as a gateway's HTML error page, leaves root null as a
            // non-object body does, so the status check below still reports the status.
            try { root = Json.DeserializeObject(string.IsNullOrWhiteSpace(respText) ? Seg.Sm() : respText) as Dictionary<string, object>; }
            catch (ArgumentException) { root = null; }
            if (IsKeyFetchAction(action))
            {
                Dictionary<string, object> app = GetDict(root, Seg.sK());
                // For login and session checks, this extra line records only whether two fields of
                // the Seg.sK() object are non-blank, not their values.
                ApiDebugLogger.Log(Seg.sI(), Seg.sG() + action + Seg.sk() + (resp.IsSuccessStatusCode ? Seg.sL() : Seg.pI()) + Seg.sj() + (int)resp.StatusCode + Seg.g() + sw.ElapsedMilliseconds + Seg.sl() + (!string.IsNullOrWhiteSpace(GetString(app, Seg.sM()))) + Seg.sm() + (!string.IsNullOrWhiteSpace(GetString(app, Seg.sN()))));
            }
            // The version check runs before friendly-message mapping, so a refused version always
            // surfaces as AccountVersionTooOldException. It triggers on HTTP 426, a code equal to
            // Seg.hz(), any non-blank Seg.sO() field, or a matching message.
            if (!resp.IsSuccessStatusCode)
            {
                string code = GetString(root, Seg.sn());
                string msg = GetString(root, Seg.pl());
                if (resp.StatusCode == System.Net.HttpStatusCode.UpgradeRequired
                    || string.Equals(code, Seg.hz(), StringComparison.OrdinalIgnoreCase)
                    || !string.IsNullOrWhiteSpace(GetString(root, Seg.sO()))
                    || IsVersionTooOldMessage(msg))
                {
                    // A blank service message falls back to Seg.so(), and the Seg.sO() field
                    // becomes the exception's Detail.
                    throw new AccountVersionTooOldException(string.IsNullOrWhiteSpace(msg) ? Seg.so() : msg, GetString(root, Seg.sO()));
                }
                string friendly = FriendlyAccountErrorMessage(msg);
                // With no usable message, the text is Seg.sP() plus the numeric status, for
                // example a 500 with an empty body gives Seg.sP() followed by "500".
                throw new Exception(string.IsNullOrWhiteSpace(friendly) ? Seg.sP() + (int)resp.StatusCode : friendly);
            }
            // The response succeeded, but the body was not a JSON object or no JSON at all, or was
            // blank and replaced by Seg.Sm(). Callers rely on a non-null root, so this throws.
            if (root == null) throw new Exception(Seg.sp());
            return root;
        }

        /// <summary>
        /// Used only for logging. Login and session replies are replaced whole by "[redacted]", and
        /// a blank body keeps the fallback. The authorization reply has only the text matching
        /// Seg.Ie() replaced with Seg.IF(), so the rest stays readable. All other actions are
        /// logged unchanged.
        /// </summary>
        private static string RedactAccountResponse(string action, string text)
        {
            if (IsKeyFetchAction(action)) return string.IsNullOrWhiteSpace(text) ? Seg.a() : "[redacted]";
            if (!string.Equals(action, Seg.IE(), StringComparison.OrdinalIgnoreCase)) return text ?? Seg.a();
            if (string.IsNullOrWhiteSpace(text)) return Seg.a();
            return Regex.Replace(text, Seg.Ie(), Seg.IF(), RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Expects root[Seg.If()] to be a JSON array. Non-object entries are skipped, so list
        /// positions may not match the request order one to one. Entries lacking a URL are kept
        /// with a blank UploadUrl. Header entries with blank names or null values are dropped, and
        /// other values are converted with Convert.ToString, so a number 123 becomes "123".
        /// </summary>
        private static List<AccountUploadUrlItem> ParseUploadUrlItems(Dictionary<string, object> root)
        {
            List<AccountUploadUrlItem> list = new List<AccountUploadUrlItem>();
            object itemsObj;
            if (root == null || !root.TryGetValue(Seg.If(), out itemsObj) || itemsObj == null) return list;
            object[] arr = itemsObj as object[];
            if (arr == null) return list;
            for (int i = 0; i < arr.Length; i++)
            {
                Dictionary<string, object> item = arr[i] as Dictionary<string, object>;
                if (item == null) continue;
                AccountUploadUrlItem upload = new AccountUploadUrlItem();
                upload.UploadUrl = GetString(item, Seg.IG());
                upload.PublicUrl = GetString(item, Seg.Ig());
                Dictionary<string, object> headers = GetDict(item, Seg.IH());
                if (headers != null)
                {
                    foreach (var kv in headers)
                    {
                        if (!string.IsNullOrWhiteSpace(kv.Key) && kv.Value != null) upload.Headers[kv.Key] = Convert.ToString(kv.Value);
                    }
                }
                list.Add(upload);
            }
            return list;
        }

        /// <summary>
        /// These are the two actions whose replies carry the session token that ParseSession reads,
        /// which is why their logging is redacted and gets the extra presence line.
        /// </summary>
        private static bool IsKeyFetchAction(string action)
        {
            return string.Equals(action, Seg.Ih(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(action, Seg.II(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Missing parts yield defaults rather than errors. HasBalances is set only when a balance
        /// object arrived, which tells "balances are 0" apart from "no balances sent". A missing
        /// permission object leaves image, video and trial all false.
        /// </summary>
        private static AccountSessionResult ParseSession(Dictionary<string, object> root)
        {
            AccountSessionResult r = new AccountSessionResult();
            r.Token = GetString(root, Seg.Ii());
            Dictionary<string, object> user = GetDict(root, Seg.IJ());
            r.Username = GetString(user, Seg.Ij());
            Dictionary<string, object> bal = GetDict(root, Seg.IK());
            if (bal != null)
            {
                r.ImageBalance = GetDouble(bal, Seg.Ik());
                r.VideoBalance = GetDouble(bal, Seg.IL());
                r.HasBalances = true;
            }
            Dictionary<string, object> perm = GetDict(root, Seg.Il());
            r.ImageAvailable = GetBool(perm, Seg.EZ());
            r.VideoAvailable = GetBool(perm, Seg.aW());
            r.Trial = GetBool(perm, Seg.IM());
            return r;
        }

        /// <summary>
        /// Charge fields come from the nested Seg.hV() object while Idempotent and the balances sit
        /// at the top level, so a reply lacking the nested object still yields balances with a
        /// blank ChargeId and zero Amount.
        /// </summary>
        private static AccountChargeResult ParseCharge(Dictionary<string, object> root)
        {
            AccountChargeResult r = new AccountChargeResult();
            Dictionary<string, object> ch = GetDict(root, Seg.hV());
            r.ChargeId = GetString(ch, Seg.Im());
            r.Amount = GetDouble(ch, Seg.IN());
            r.BalanceType = GetString(ch, Seg.In());
            r.Idempotent = GetBool(root, Seg.IO());
            r.Trial = GetBool(ch, Seg.IM());
            Dictionary<string, object> bal = GetDict(root, Seg.IK());
            if (bal != null)
            {
                r.ImageBalance = GetDouble(bal, Seg.Ik());
                r.VideoBalance = GetDouble(bal, Seg.IL());
                r.HasBalances = true;
            }
            return r;
        }

        /// <summary>
        /// Builds on ParseCharge. Trial is true if either the nested charge or the top level says
        /// so: a charge trial of false with a top-level trial of true gives true.
        /// </summary>
        private static AccountChargeResult ParseAuthorization(Dictionary<string, object> root)
        {
            AccountChargeResult r = ParseCharge(root);
            r.AuthorizationId = GetString(root, Seg.Io());
            r.ApiKey = GetString(root, Seg.IP());
            r.Trial = r.Trial || GetBool(root, Seg.IM());
            return r;
        }

        /// <summary>
        /// A missing balance type defaults to Seg.EZ(). Records keep the response order, and
        /// entries that are not JSON objects are skipped.
        /// </summary>
        private static AccountUsageResult ParseUsage(Dictionary<string, object> root)
        {
            AccountUsageResult r = new AccountUsageResult();
            r.BalanceType = GetString(root, Seg.In());
            if (string.IsNullOrWhiteSpace(r.BalanceType)) r.BalanceType = Seg.EZ();
            r.UsedAmount = GetDouble(root, Seg.Ip());
            Dictionary<string, object> bal = GetDict(root, Seg.IK());
            if (bal != null)
            {
                r.ImageBalance = GetDouble(bal, Seg.Ik());
                r.VideoBalance = GetDouble(bal, Seg.IL());
                r.HasBalances = true;
            }
            object recordsObj;
            if (root != null && root.TryGetValue(Seg.IQ(), out recordsObj))
            {
                object[] arr = recordsObj as object[];
                if (arr != null)
                {
                    for (int i = 0; i < arr.Length; i++)
                    {
                        Dictionary<string, object> item = arr[i] as Dictionary<string, object>;
                        if (item != null) r.Records.Add(ToAccountUsageRecord(item));
                    }
                }
            }
            return r;
        }

        /// <summary>
        /// A record whose action equals Seg.Ir() is marked as a refund unless its model already
        /// contains Seg.IS(). A blank model becomes Seg.Is(), and any other model gets Seg.Ee()
        /// appended. A model still blank after that shows as Seg.It(). Cost uses format Seg.Ez()
        /// plus suffix Seg.eA(), and the token and duration columns are filled with Seg.a().
        /// </summary>
        private static UsageRecord ToAccountUsageRecord(Dictionary<string, object> item)
        {
            double cost = GetDouble(item, Seg.IN());
            string model = GetString(item, Seg.Iq());
            string action = GetString(item, Seg.IR());
            if (string.Equals(action, Seg.Ir(), StringComparison.OrdinalIgnoreCase) && !model.Contains(Seg.IS()))
            {
                model = string.IsNullOrWhiteSpace(model) ? Seg.Is() : model + Seg.Ee();
            }
            return new UsageRecord
            {
                TimeText = FormatCloudTime(GetString(item, Seg.IT())),
                TokenName = Seg.a(),
                ModelName = string.IsNullOrWhiteSpace(model) ? Seg.It() : model,
                DurationText = Seg.a(),
                CostText = cost.ToString(Seg.Ez()) + Seg.eA()
            };
        }

        /// <summary>
        /// DateTime.TryParse uses the current culture, and a value with Z or an offset is converted
        /// to local time before formatting with Seg.eB(). Text it cannot parse is returned
        /// unchanged rather than dropped.
        /// </summary>
        private static string FormatCloudTime(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return Seg.a();
            DateTime dt;
            if (DateTime.TryParse(value, out dt)) return dt.ToString(Seg.eB());
            return value;
        }

        /// <summary>
        /// Returns null when root is null, the key is missing, or the value is not a JSON object,
        /// such as an array or a number; every caller treats null as absent.
        /// </summary>
        private static Dictionary<string, object> GetDict(Dictionary<string, object> root, string key)
        {
            object v;
            return root != null && root.TryGetValue(key, out v) ? v as Dictionary<string, object> : null;
        }

        /// <summary>
        /// Non-null values are converted with Convert.ToString, so a number 5 becomes "5" and a
        /// JSON true becomes "True". Missing keys, null values and a null root all give Seg.a().
        /// </summary>
        private static string GetString(Dictionary<string, object> root, string key)
        {
            object v;
            return root != null && root.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : Seg.a();
        }

        /// <summary>
        /// Checks the three single-marker rules of IsVersionTooOldException without its paired
        /// Seg.IB()/Seg.Ib() rule. SendAsync uses it on the service's message field.
        /// </summary>
        private static bool IsVersionTooOldMessage(string message)
        {
            string msg = message ?? Seg.a();
            return msg.IndexOf(Seg.hz(), StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf(Seg.IA(), StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf(Seg.Ia(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Only an exact match after trimming, ignoring case, is translated. A message with extra
        /// text around a known one is returned trimmed but otherwise unchanged.
        /// </summary>
        private static string FriendlyAccountErrorMessage(string message)
        {
            string msg = (message ?? Seg.a()).Trim();
            if (string.Equals(msg, Seg.IU(), StringComparison.OrdinalIgnoreCase)) return Seg.Iu();
            if (string.Equals(msg, Seg.IV(), StringComparison.OrdinalIgnoreCase)) return Seg.Iv();
            if (string.Equals(msg, Seg.IW(), StringComparison.OrdinalIgnoreCase)) return Seg.Iw();
            if (string.Equals(msg, Seg.IX(), StringComparison.OrdinalIgnoreCase)) return Seg.Ix();
            if (string.Equals(msg, Seg.IY(), StringComparison.OrdinalIgnoreCase)) return Seg.Iy();
            if (string.Equals(msg, Seg.IZ(), StringComparison.OrdinalIgnoreCase)) return Seg.Iz();
            if (string.Equals(msg, Seg.iA(), StringComparison.OrdinalIgnoreCase)) return Seg.ia();
            return msg;
        }

        private static double GetDouble(Dictionary<string, object> root, string key)
        {
            object v;
            if (root == null || !root.TryGetValue(key, out v) || v == null) return 0d;
            try { return Convert.ToDouble(v); } catch { return 0d; }
        }

        /// <summary>
        /// JSON booleans pass straight through, and numbers are true when nonzero. The strings
        /// "true" and "false" parse ignoring case, but a string such as "1" makes Convert.ToBoolean
        /// throw and so reads as false.
        /// </summary>
        private static bool GetBool(Dictionary<string, object> root, string key)
        {
            object v;
            if (root == null || !root.TryGetValue(key, out v) || v == null) return false;
            try { return Convert.ToBoolean(v); } catch { return false; }
        }
    }

    /// <summary>
    /// Raised when the account service refuses this app version. Detail holds the service's
    /// Seg.sO() value, blank when it sent none.
    /// </summary>
    internal sealed class AccountVersionTooOldException : Exception
    {
        /// <summary>
        /// Set once in the constructor; SendAsync fills it from the Seg.sO() response field, and a
        /// null value is stored as "".
        /// </summary>
        public readonly string Detail;

        /// <summary>
        /// The message becomes Exception.Message, which CleanErrorMessage shows and
        /// IsVersionTooOldException can also match by text.
        /// </summary>
        public AccountVersionTooOldException(string message, string detail) : base(message)
        {
            Detail = detail ?? "";
        }
    }
}

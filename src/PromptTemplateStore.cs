/*
 * Loads the prompt templates once per process from the prompt service and serves them by key. The
 * first Get, GetRequired or Fill takes the lock and runs LoadFromCloud. That sends the client RSA
 * public key, receives a bundle address and an RSA-wrapped content key, downloads the bundle,
 * unwraps the key, checks the bundle's HMAC and AES-decrypts it into JSON whose templates fill the
 * shared dictionary. A load that throws leaves the dictionary null, so the next call starts over.
 * The key pair is kept under the current user's data protection, and the DER helpers encode its
 * public half for the request header.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using System.Media;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Web.Script.Serialization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;


namespace AIModelStudioWpf
{
    internal static class PromptTemplateStore
    {
        /// <summary>
        /// Serialises the first load, so two threads that both find _templates null do not both
        /// fetch.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Raised to int.MaxValue so neither a large reply nor the decrypted bundle exceeds the
        /// serializer's default length limit.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        /// <summary>
        /// Relative paths such as /getPrompt resolve against the prompt service address. The
        /// 20-second timeout applies to each request sent through this client, the bundle download
        /// included.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient { BaseAddress = new Uri(Program.PromptServiceUrl), Timeout = TimeSpan.FromSeconds(20) };
        /// <summary>
        /// Null until a load succeeds; EnsureLoaded treats null as the not-yet-loaded signal.
        /// </summary>
        private static Dictionary<string, string> _templates;
        /// <summary>
        /// Taken from the service reply and used only in log lines and error texts.
        /// </summary>
        private static string _version = "";
        /// <summary>
        /// Every bundle must begin with these four ASCII bytes; DecryptBundle compares them one by
        /// one.
        /// </summary>
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("AIPB");

        /// <summary>
        /// Unlike Get, a missing or blank template is an error, so a caller that needs the template
        /// fails with the key named in the message.
        /// </summary>
        public static string GetRequired(string key)
        {
            var value = Get(key);
            if (string.IsNullOrWhiteSpace(value)) throw new Exception("云端 Prompt 模板缺少：" + key);
            return value;
        }

        /// <summary>
        /// The first call can block on network requests and throw. After that it is a dictionary
        /// lookup, and an unknown key gives an empty string.
        /// </summary>
        public static string Get(string key)
        {
            EnsureLoaded();
            string value;
            return _templates != null && _templates.TryGetValue(key, out value) ? value : "";
        }

        /// <summary>
        /// Placeholders are written {name}. Each pair replaces every occurrence in turn, with a
        /// null value becoming empty: "Hi {n}" with n=Ann gives "Hi Ann". A placeholder without a
        /// pair stays as written, and a value that contains another placeholder can be replaced by
        /// a later pair.
        /// </summary>
        public static string Fill(string key, Dictionary<string, string> values)
        {
            var template = GetRequired(key);
            if (values == null) return template;
            foreach (var pair in values) template = template.Replace("{" + pair.Key + "}", pair.Value ?? "");
            return template;
        }

        /// <summary>
        /// The unlocked test skips the lock once loading is done. The second test inside the lock
        /// stops a thread that waited on the lock from loading again.
        /// </summary>
        private static void EnsureLoaded()
        {
            if (_templates != null) return;
            lock (Gate)
            {
                if (_templates != null) return;
                // If this throws, _templates stays null and the exception reaches the caller, so
                // the next call repeats the whole load.
                LoadFromCloud();
            }
        }

        private static void LoadFromCloud()
        {
            var total = Stopwatch.StartNew();
            // The same pair is reused across runs, because the server wraps the content key with
            // whatever public key the header carries.
            var clientRsa = LoadOrCreateClientRsa();
            // AppendLine ends each PEM line with the platform newline. CRLF breaks are removed and
            // any bare LF becomes the two characters backslash and n, so the header value stays on
            // one line.
            var publicPem = ToRsaPublicKeyPem(clientRsa.ExportParameters(false)).Replace("\r\n", "").Replace("\n", "\\n");
            var request = new HttpRequestMessage(HttpMethod.Get, "/getPrompt");
            request.Headers.TryAddWithoutValidation("X-AIP-RSA-Public-Key", publicPem);
            ApiDebugLogger.Log("Prompt", "请求开始 method=GET url=/getPrompt");
            var requestStopwatch = Stopwatch.StartNew();
            // This blocks on the async call, so the first load stalls its thread for up to the
            // client timeout. The body is read before the status check so that it can go into the
            // error text.
            var response = Client.SendAsync(request).GetAwaiter().GetResult();
            var bodyText = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            requestStopwatch.Stop();
            ApiDebugLogger.Log("Prompt", "请求结束 status=" + (int)response.StatusCode + " elapsedMs=" + requestStopwatch.ElapsedMilliseconds + " bytes=" + Encoding.UTF8.GetByteCount(bodyText ?? ""));
            if (!response.IsSuccessStatusCode)
                throw new Exception("获取 Prompt 失败 status=" + (int)response.StatusCode + " body=" + bodyText);

            // The reply must be a JSON object. A missing encryptedBundleUrl, encryptedKey or
            // version reads as empty through ReadString.
            var outer = Json.DeserializeObject(bodyText) as Dictionary<string, object>;
            if (outer == null) throw new Exception("获取 Prompt 失败：返回不是 JSON 对象。");
            var encryptedBundleUrl = ReadString(outer, "encryptedBundleUrl");
            var encryptedKey = ReadString(outer, "encryptedKey");
            _version = ReadString(outer, "version");
            if (string.IsNullOrWhiteSpace(encryptedBundleUrl) || string.IsNullOrWhiteSpace(encryptedKey))
                throw new Exception("获取 Prompt 失败：远程包或密钥地址缺失。");
            // Convert.FromBase64String throws FormatException here for a key that is not Base64,
            // before the download starts.
            ApiDebugLogger.Log("Prompt 远程包就绪", "version=" + _version + " encryptedBundleUrl=" + encryptedBundleUrl + " encryptedKeyLength=" + Convert.FromBase64String(encryptedKey).Length);

            var bundleBytes = DownloadBundle(encryptedBundleUrl);
            var decryptStopwatch = Stopwatch.StartNew();
            // The true argument selects OAEP padding, and the private half of the client key pair
            // unwraps the content key.
            var contentKey = clientRsa.Decrypt(Convert.FromBase64String(encryptedKey), true);
            var plainBytes = DecryptBundle(bundleBytes, contentKey);
            // A leading byte order mark is trimmed so that the parser finds the JSON object at the
            // start.
            var plainJson = Encoding.UTF8.GetString(plainBytes).TrimStart('\uFEFF');
            decryptStopwatch.Stop();
            ApiDebugLogger.Log("Prompt 本地解密完成", "version=" + _version + " elapsedMs=" + decryptStopwatch.ElapsedMilliseconds + " plainBytes=" + Encoding.UTF8.GetByteCount(plainJson ?? ""));

            var bundle = Json.DeserializeObject(plainJson) as Dictionary<string, object>;
            var result = new Dictionary<string, string>();
            object rawTemplates;
            // templates must be a JSON object, and each member's value becomes one template
            // string.
            var templates = bundle != null && bundle.TryGetValue("templates", out rawTemplates) ? rawTemplates as Dictionary<string, object> : null;
            if (templates == null) throw new Exception("解密 Prompt 包失败：templates 缺失。version=" + _version);
            foreach (var pair in templates)
            {
                result[pair.Key] = TemplateValueToString(pair.Value);
            }

            // Assigned only after every template is converted, so the unlocked check never sees a
            // half-filled dictionary.
            _templates = result;
            total.Stop();
            ApiDebugLogger.Log("Prompt 加载完成", "version=" + _version + " templateCount=" + result.Count + " totalElapsedMs=" + total.ElapsedMilliseconds);
        }

        /// <summary>
        /// A JSON array is joined with newlines, so ["a","b"] becomes "a\nb". Any other value goes
        /// through Convert.ToString, which turns a number into its text and null into an empty
        /// string.
        /// </summary>
        private static string TemplateValueToString(object value)
        {
            var arr = value as object[];
            if (arr == null) return Convert.ToString(value);
            var parts = new List<string>();
            for (var i = 0; i < arr.Length; i++) parts.Add(Convert.ToString(arr[i]));
            return string.Join("\n", parts.ToArray());
        }

        /// <summary>
        /// Overwrites the cached copy on each load. The returned bytes, not the file, are what gets
        /// decrypted.
        /// </summary>
        private static byte[] DownloadBundle(string url)
        {
            var promptCacheDir = GetPromptCacheDir();
            Directory.CreateDirectory(promptCacheDir);
            var bundlePath = Path.Combine(promptCacheDir, "encrypted-prompts.bundle");
            ApiDebugLogger.Log("Prompt", "下载远程包开始 url=" + url + " saveTo=" + bundlePath);
            var stopwatch = Stopwatch.StartNew();
            var bytes = Client.GetByteArrayAsync(url).GetAwaiter().GetResult();
            stopwatch.Stop();
            File.WriteAllBytes(bundlePath, bytes);
            ApiDebugLogger.Log("Prompt", "下载远程包完成 elapsedMs=" + stopwatch.ElapsedMilliseconds + " bytes=" + (bytes == null ? 0 : bytes.Length) + " saveTo=" + bundlePath);
            return bytes;
        }

        /// <summary>
        /// The key XML, private part included, is stored encrypted for the current Windows user. A
        /// file that another user wrote makes Unprotect throw a CryptographicException.
        /// </summary>
        private static RSACryptoServiceProvider LoadOrCreateClientRsa()
        {
            var promptCacheDir = GetPromptCacheDir();
            Directory.CreateDirectory(promptCacheDir);
            var keyPath = Path.Combine(promptCacheDir, "client-rsa.blob");
            // When the key file exists, FromXmlString replaces this new 2048-bit key with the
            // stored one; otherwise the new key is saved.
            var rsa = new RSACryptoServiceProvider(2048);
            if (File.Exists(keyPath))
            {
                var protectedKeyXml = File.ReadAllBytes(keyPath);
                var plainXml = ProtectedData.Unprotect(protectedKeyXml, null, DataProtectionScope.CurrentUser);
                rsa.FromXmlString(Encoding.UTF8.GetString(plainXml));
                return rsa;
            }

            var xml = rsa.ToXmlString(true);
            var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(xml), null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(keyPath, protectedBytes);
            return rsa;
        }

        /// <summary>
        /// Both the bundle copy and the key file live here, under the roaming application data
        /// folder.
        /// </summary>
        private static string GetPromptCacheDir()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AIPublisherPoster", "prompt-cache");
        }

        /// <summary>
        /// A missing key or a null value gives an empty string; any other value is converted to
        /// text.
        /// </summary>
        private static string ReadString(Dictionary<string, object> data, string key)
        {
            object value;
            return data != null && data.TryGetValue(key, out value) && value != null ? Convert.ToString(value) : "";
        }

        /// <summary>
        /// The layout is 4 header bytes, a version byte that must be 1, a 16-byte IV, a 4-byte
        /// big-endian cipher length, the ciphertext and a 32-byte HMAC-SHA256 over everything
        /// before it. The 53-byte test only guards the header reads; the exact length is checked
        /// below.
        /// </summary>
        private static byte[] DecryptBundle(byte[] bundle, byte[] contentKey)
        {
            if (bundle == null || bundle.Length < 53) throw new CryptographicException("句柄提示词远程包无效。");
            for (int i = 0; i < Magic.Length; i++)
            {
                if (bundle[i] != Magic[i]) throw new CryptographicException("句柄提示词远程包头无效。");
            }
            if (bundle[4] != 1) throw new CryptographicException("不支持的句柄提示词包版本。");

            var iv = new byte[16];
            Buffer.BlockCopy(bundle, 5, iv, 0, iv.Length);

            // Bytes 00 00 01 00 give 256. A top byte of 0x80 or more makes the int negative, which
            // the next check rejects.
            int cipherLength = (bundle[21] << 24) | (bundle[22] << 16) | (bundle[23] << 8) | bundle[24];
            int offset = 25;
            // The declared length must account for every byte. For example, a cipherLength of 256
            // needs a bundle of exactly 25 + 256 + 32 = 313 bytes.
            if (cipherLength <= 0 || offset + cipherLength + 32 != bundle.Length)
                throw new CryptographicException("远程提示词包长度无效。");

            int macOffset = offset + cipherLength;
            // The MAC covers the header, IV, length and ciphertext, and it is checked before any
            // decryption, so a changed byte anywhere fails here rather than inside AES.
            var expectedMac = Hmac(DeriveMacKey(contentKey), bundle, 0, macOffset);
            // The loop ORs together every byte difference and tests only at the end, so the time
            // taken does not depend on where the first mismatch lies.
            if (!FixedTimeEquals(expectedMac, bundle, macOffset, 32))
                throw new CryptographicException("远程提示词包完整性校验失败。");

            var cipher = new byte[cipherLength];
            Buffer.BlockCopy(bundle, offset, cipher, 0, cipherLength);

            using (var aes = new AesCryptoServiceProvider())
            {
                aes.KeySize = 256;
                aes.Key = contentKey;
                aes.IV = iv;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                // TransformFinalBlock removes the PKCS7 padding and throws a
                // CryptographicException if the padding is invalid.
                using (var decryptor = aes.CreateDecryptor())
                    return decryptor.TransformFinalBlock(cipher, 0, cipher.Length);
            }
        }

        private static byte[] Hmac(byte[] key, byte[] data, int offset, int count)
        {
            using (var hmac = new HMACSHA256(key))
                return hmac.ComputeHash(data, offset, count);
        }

        /// <summary>
        /// The MAC key is the SHA-256 of the ASCII label followed by the content key. This makes
        /// the MAC key differ from the AES key while both come from the one unwrapped key.
        /// </summary>
        private static byte[] DeriveMacKey(byte[] contentKey)
        {
            var label = Encoding.ASCII.GetBytes("aip-prompt-pack-v1");
            var input = new byte[label.Length + contentKey.Length];
            Buffer.BlockCopy(label, 0, input, 0, label.Length);
            Buffer.BlockCopy(contentKey, 0, input, label.Length, contentKey.Length);
            using (var sha256 = SHA256.Create())
                return sha256.ComputeHash(input);
        }

        /// <summary>
        /// Returns false instead of throwing when the lengths do not line up, such as a 32-byte MAC
        /// that would run past the end of the bundle.
        /// </summary>
        private static bool FixedTimeEquals(byte[] expected, byte[] actual, int actualOffset, int count)
        {
            if (expected == null || actual == null || expected.Length != count || actualOffset + count > actual.Length) return false;
            int diff = 0;
            for (int i = 0; i < count; i++) diff |= expected[i] ^ actual[actualOffset + i];
            return diff == 0;
        }

        /// <summary>
        /// Builds a SubjectPublicKeyInfo: a sequence holding an algorithm sequence (object
        /// identifier plus NULL) and a bit string that wraps the modulus-and-exponent sequence. The
        /// result is then written as Base64 in 64-character lines between the PEM markers.
        /// </summary>
        private static string ToRsaPublicKeyPem(RSAParameters p)
        {
            byte[] encoded;
            using (var ms = new MemoryStream())
            {
                WriteDerSequence(ms, inner =>
                {
                    WriteDerSequence(inner, algorithm =>
                    {
                        WriteDerObjectIdentifier(algorithm, new byte[] { 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01 });
                        WriteDerNull(algorithm);
                    });
                    byte[] keyBytes;
                    using (var keyStream = new MemoryStream())
                    {
                        WriteDerSequence(keyStream, innerKey =>
                        {
                            WriteDerInteger(innerKey, p.Modulus);
                            WriteDerInteger(innerKey, p.Exponent);
                        });
                        keyBytes = keyStream.ToArray();
                    }
                    WriteDerBitString(inner, keyBytes);
                });
                encoded = ms.ToArray();
            }
            var b64 = Convert.ToBase64String(encoded);
            var sb = new StringBuilder();
            sb.AppendLine("-----BEGIN PUBLIC KEY-----");
            for (int i = 0; i < b64.Length; i += 64)
                sb.AppendLine(b64.Substring(i, Math.Min(64, b64.Length - i)));
            sb.AppendLine("-----END PUBLIC KEY-----");
            return sb.ToString();
        }

        /// <summary>
        /// The content goes to a scratch stream first, because DER puts the length before the
        /// content and the length is known only afterwards.
        /// </summary>
        private static void WriteDerSequence(MemoryStream output, Action<MemoryStream> writer)
        {
            using (var inner = new MemoryStream())
            {
                writer(inner);
                var bytes = inner.ToArray();
                output.WriteByte(0x30);
                WriteDerLength(output, bytes.Length);
                output.Write(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// DER integers are signed and minimal. Leading zero bytes are dropped, keeping at least
        /// one, and a 0x00 is put back when the top bit is set. For example, exponent bytes 01 00
        /// 01 stay three bytes, while a modulus starting 0xC3 gains a zero, giving 257 bytes for a
        /// 2048-bit key.
        /// </summary>
        private static void WriteDerInteger(MemoryStream output, byte[] value)
        {
            int offset = 0;
            while (offset < value.Length - 1 && value[offset] == 0) offset++;
            bool pad = value[offset] >= 0x80;
            output.WriteByte(0x02);
            WriteDerLength(output, value.Length - offset + (pad ? 1 : 0));
            if (pad) output.WriteByte(0x00);
            output.Write(value, offset, value.Length - offset);
        }

        private static void WriteDerObjectIdentifier(MemoryStream output, byte[] encodedOid)
        {
            output.WriteByte(0x06);
            WriteDerLength(output, encodedOid.Length);
            output.Write(encodedOid, 0, encodedOid.Length);
        }

        private static void WriteDerNull(MemoryStream output)
        {
            output.WriteByte(0x05);
            output.WriteByte(0x00);
        }

        /// <summary>
        /// The first content byte counts the unused bits in the last byte; it is zero because the
        /// key bytes are whole.
        /// </summary>
        private static void WriteDerBitString(MemoryStream output, byte[] value)
        {
            output.WriteByte(0x03);
            WriteDerLength(output, value.Length + 1);
            output.WriteByte(0x00);
            output.Write(value, 0, value.Length);
        }

        /// <summary>
        /// Below 128 the short form is used; 0x81 plus one byte covers up to 255, and 0x82 plus two
        /// bytes covers up to 65535. For example, a length of 270 is written as 82 01 0E.
        /// </summary>
        private static void WriteDerLength(MemoryStream output, int length)
        {
            if (length < 128)
            {
                output.WriteByte((byte)length);
                return;
            }
            if (length <= 0xff)
            {
                output.WriteByte(0x81);
                output.WriteByte((byte)length);
                return;
            }
            output.WriteByte(0x82);
            output.WriteByte((byte)(length >> 8));
            output.WriteByte((byte)length);
        }
    }
}

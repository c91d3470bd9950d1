/*
 * Keeps a log of billing charges for each balance type in a JSON file under the config directory,
 * and finds, compares and downloads program updates from a manifest URL.
 * BillingUsageRecordStore.Add prepends each charge to one shared file under a lock. Load reads the
 * whole file back and keeps only the rows for the requested balance type, and
 * BillingUsageRecord.ToUsageRecord turns a row into the display form. UpdateClient.CheckAsync
 * fetches the manifest and returns it only when its version is newer, after which
 * DownloadPackageAsync saves the package and checks its SHA-256 when one is given. The remaining
 * types hold account session, charge, usage and upload-URL results, plus a color palette.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Application = System.Windows.Application;
using Cursors = System.Windows.Input.Cursors;
using FontFamily = System.Windows.Media.FontFamily;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using TextBox = System.Windows.Controls.TextBox;
using WpfButton = System.Windows.Controls.Button;
using WpfOpenFileDialog = Microsoft.Win32.OpenFileDialog;

namespace AIModelStudioWpf
{
    /// <summary>
    /// One stored charge, serialized field by field by JavaScriptSerializer. The time is kept both
    /// as a DateTime and as text formatted when the row was written.
    /// </summary>
    internal sealed class BillingUsageRecord
    {
        public DateTime Time;
        public string LocalTimeText = "";
        public string BalanceType = "ALL";
        public string ModelName = "";
        public double Amount;
        public double RemainingBalance;
        public bool HasRemainingBalance;
        public string RecordType = "";
        public string ChargeId = "";

        public UsageRecord ToUsageRecord()
        {
            // The time text prefers the stored LocalTimeText. If that is blank it formats Time in
            // local time, and a Time of DateTime.MinValue gives an empty string. Cost is rounded
            // to two decimals, so an Amount of 3.5 shows as "3.50元".
            return new UsageRecord
            {
                TimeText = string.IsNullOrWhiteSpace(LocalTimeText) ? (Time == DateTime.MinValue ? "" : Time.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")) : LocalTimeText,
                TokenName = "",
                ModelName = ModelName ?? "",
                DurationText = "",
                CostText = Amount.ToString("0.00") + "元"
            };
        }
    }

    internal static class BillingUsageRecordStore
    {
        /// <summary>
        /// The length limit is raised to int.MaxValue so a long history file is not rejected by the
        /// serializer's default maximum.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private static readonly object SaveLock = new object();

        private static string Dir { get { return Path.Combine(ConfigStore.ConfigDir, "aistudio-billing"); } }
        private static string PathName { get { return Path.Combine(Dir, "billing_usage.json"); } }

        /// <summary>
        /// Each call rereads the whole file, adds one row and rewrites the whole file.
        /// </summary>
        public static void Add(string balanceType, string modelName, double amount, double remainingBalance, bool hasRemainingBalance, string recordType, string chargeId)
        {
            // The lock only orders Add calls within this process, so two concurrent adds cannot
            // both read the same old list and drop each other's row.
            lock (SaveLock)
            {
                DateTime now = DateTime.Now;
                List<BillingUsageRecord> rows = LoadUnsafe();
                // A file that cannot be read now is left as it is rather than rewritten with the
                // new record alone.
                if (rows == null) return;
                // Inserting at index 0 keeps the list newest first. Any balance type other than
                // IMAGE, including null, is stored as VIDEO.
                rows.Insert(0, new BillingUsageRecord
                {
                    Time = now,
                    LocalTimeText = now.ToString("yyyy-MM-dd HH:mm:ss"),
                    BalanceType = string.Equals(balanceType, "IMAGE", StringComparison.OrdinalIgnoreCase) ? "IMAGE" : "VIDEO",
                    ModelName = modelName ?? "",
                    Amount = amount,
                    RemainingBalance = remainingBalance,
                    HasRemainingBalance = hasRemainingBalance,
                    RecordType = recordType ?? "",
                    ChargeId = chargeId ?? ""
                });
                Directory.CreateDirectory(Dir);
                File.WriteAllText(PathName, Json.Serialize(rows), Encoding.UTF8);
            }
        }

        /// <summary>
        /// The scope mapping matches Add, so a null or unknown type reads the VIDEO rows. Rows
        /// whose BalanceType is neither IMAGE nor VIDEO, such as the class default ALL, are never
        /// returned.
        /// </summary>
        public static List<BillingUsageRecord> Load(string balanceType)
        {
            string scope = string.Equals(balanceType, "IMAGE", StringComparison.OrdinalIgnoreCase) ? "IMAGE" : "VIDEO";
            List<BillingUsageRecord> rows = new List<BillingUsageRecord>();
            // An unreadable file reads here as no records, unlike Add, which gives up.
            foreach (BillingUsageRecord row in LoadUnsafe() ?? new List<BillingUsageRecord>())
            {
                if (row != null && string.Equals(row.BalanceType, scope, StringComparison.OrdinalIgnoreCase)) rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// A missing file gives an empty list. A file holding JSON null also gives an empty list,
        /// while any read or parse error gives null, which lets callers tell "nothing yet" apart
        /// from "could not read".
        /// </summary>
        private static List<BillingUsageRecord> LoadUnsafe()
        {
            try
            {
                if (!File.Exists(PathName)) return new List<BillingUsageRecord>();
                string raw = File.ReadAllText(PathName, Encoding.UTF8);
                List<BillingUsageRecord> rows = Json.Deserialize<List<BillingUsageRecord>>(raw);
                return rows ?? new List<BillingUsageRecord>();
            }
            catch { return null; }
        }
    }

    /// <summary>
    /// A shared palette held as System.Windows.Media colors, not brushes.
    /// </summary>
    internal static class Colors
    {
        public static readonly System.Windows.Media.Color AppBackground = System.Windows.Media.Color.FromRgb(245, 242, 247); // #F5F2F7
        public static readonly System.Windows.Media.Color Surface = System.Windows.Media.Color.FromRgb(255, 252, 249); // #FFFCF9
        public static readonly System.Windows.Media.Color SurfaceSubtle = System.Windows.Media.Color.FromRgb(249, 246, 248); // #F9F6F8
        public static readonly System.Windows.Media.Color Border = System.Windows.Media.Color.FromRgb(218, 207, 213); // #DACFD5
        public static readonly System.Windows.Media.Color Text = System.Windows.Media.Color.FromRgb(36, 32, 40); // #242028
        public static readonly System.Windows.Media.Color Muted = System.Windows.Media.Color.FromRgb(105, 96, 111); // #69606F
        public static readonly System.Windows.Media.Color Primary = System.Windows.Media.Color.FromRgb(202, 160, 78); // #CAA04E
        public static readonly System.Windows.Media.Color PrimaryText = System.Windows.Media.Color.FromRgb(36, 27, 16); // #241B10
        public static readonly System.Windows.Media.Color Shadow = System.Windows.Media.Color.FromRgb(72, 60, 78); // #483C4E
        public static readonly System.Windows.Media.Color PrimaryShadow = System.Windows.Media.Color.FromRgb(176, 126, 38);
        public static readonly System.Windows.Media.Color Success = System.Windows.Media.Color.FromRgb(21, 128, 61); // #15803D
        public static readonly System.Windows.Media.Color Danger = System.Windows.Media.Color.FromRgb(185, 28, 28); // #B91C1C
        public static readonly System.Windows.Media.Color Warning = System.Windows.Media.Color.FromRgb(161, 98, 7);
        public static readonly System.Windows.Media.Color Focus = System.Windows.Media.Color.FromRgb(214, 172, 92); // #D6AC5C
    }

    internal sealed class UpdateManifest
    {
        public string version = "";
        public string packageUrl = "";
        public string sha256 = "";
        public bool force = false;
        public string notes = "";
        public bool hasUpdate = false;

        /// <summary>The running program's exe file name, which the updater starts again.</summary>
        public static string TargetExeName { get { return AppDomain.CurrentDomain.FriendlyName; } }
    }

    internal static class UpdateClient
    {
        /// <summary>
        /// The environment variable, when set, replaces the built-in manifest address, which Hidden
        /// assembles from character codes.
        /// </summary>
        private static readonly string ManifestUrl = Environment.GetEnvironmentVariable("AIMS_UPDATE_MANIFEST_URL") ?? Hidden(104, 116, 116, 112, 115, 58, 47, 47, 117, 112, 100, 97, 116, 101, 115, 46, 101, 120, 97, 109, 112, 108, 101, 47, 117, 112, 100, 97, 116, 101, 47, 118, 101, 114, 115, 105, 111, 110, 46, 106, 115, 111, 110);
        /// <summary>
        /// One shared client serves both the manifest and the package download, and the 45-second
        /// timeout covers each whole request.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(45) };
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        /// <summary>
        /// Returns null when the manifest is missing, lacks a version or package URL, or is not
        /// newer than currentVersion. HTTP and parse errors from GetLatestManifestAsync are not
        /// caught here and reach the caller.
        /// </summary>
        public static async Task<UpdateManifest> CheckAsync(string currentVersion)
        {
            UpdateManifest manifest = await GetLatestManifestAsync();
            if (manifest == null || string.IsNullOrWhiteSpace(manifest.version) || string.IsNullOrWhiteSpace(manifest.packageUrl)) return null;
            manifest.hasUpdate = IsNewer(manifest.version, currentVersion);
            return manifest.hasUpdate ? manifest : null;
        }

        public static async Task<UpdateManifest> GetLatestManifestAsync()
        {
            // The tick-count query value makes every request URL different, so an HTTP cache does
            // not return an older copy of the manifest.
            string raw = await Client.GetStringAsync(ManifestUrl + "?ts=" + DateTime.Now.Ticks);
            return Json.Deserialize<UpdateManifest>(raw);
        }

        /// <summary>
        /// A newer version written to update_version.txt in the app directory takes priority over
        /// the built-in version. If the file is absent, not newer, or cannot be read, appVersion is
        /// returned unchanged.
        /// </summary>
        public static string EffectiveCurrentVersion(string appVersion, string appDir)
        {
            try
            {
                string marker = Path.Combine(appDir ?? "", "update_version.txt");
                if (File.Exists(marker))
                {
                    string value = File.ReadAllText(marker, Encoding.UTF8).Trim();
                    return IsNewer(value, appVersion) ? value : appVersion;
                }
            }
            catch { }
            return appVersion;
        }

        public static async Task<string> DownloadPackageAsync(UpdateManifest manifest)
        {
            if (manifest == null || string.IsNullOrWhiteSpace(manifest.packageUrl)) throw new InvalidOperationException("未找到更新包地址。");
            string tempDir = Path.Combine(ConfigStore.ConfigDir, "updates");
            Directory.CreateDirectory(tempDir);
            // The name depends only on the version, so downloading the same version again
            // overwrites the earlier file.
            string fileName = "张禹的AI_更新_v" + SanitizeFileName(manifest.version) + ".exe";
            string tempPath = Path.Combine(tempDir, fileName);
            byte[] data = await Client.GetByteArrayAsync(manifest.packageUrl);
            File.WriteAllBytes(tempPath, data);
            // The hash check runs only when the manifest supplies one. On a mismatch the file is
            // deleted before the error is thrown, so no unchecked package is left at tempPath.
            if (!string.IsNullOrWhiteSpace(manifest.sha256))
            {
                string actual = Sha256(tempPath);
                if (!string.Equals(actual, manifest.sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    try { File.Delete(tempPath); } catch { }
                    throw new InvalidOperationException("更新包校验失败，请稍后重试。");
                }
            }
            return tempPath;
        }

        /// <summary>
        /// Both strings are parsed as System.Version after a leading "v" is dropped, so "v1.2.10"
        /// against "1.2.9" compares 1.2.10 &gt; 1.2.9 and returns true. If either fails to parse,
        /// it falls back to an ordinal, case-insensitive string order, where "1.10a" against "1.9a"
        /// returns false because '1' sorts before '9'.
        /// </summary>
        private static bool IsNewer(string remote, string current)
        {
            Version remoteVersion, currentVersion;
            if (Version.TryParse(NormalizeVersion(remote), out remoteVersion) && Version.TryParse(NormalizeVersion(current), out currentVersion)) return remoteVersion > currentVersion;
            return string.Compare(remote ?? "", current ?? "", StringComparison.OrdinalIgnoreCase) > 0;
        }

        private static string NormalizeVersion(string value)
        {
            string v = (value ?? "").Trim();
            if (v.StartsWith("v", StringComparison.OrdinalIgnoreCase)) v = v.Substring(1);
            return v;
        }

        /// <summary>
        /// Produces lowercase hex, and the caller compares it case-insensitively, so a manifest
        /// hash in upper case still matches.
        /// </summary>
        private static string Sha256(string path)
        {
            using (SHA256 hash = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                byte[] bytes = hash.ComputeHash(stream);
                StringBuilder sb = new StringBuilder();
                foreach (byte b in bytes) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Each character invalid in a file name becomes an underscore, so "1.2/3" becomes "1.2_3".
        /// A blank version becomes "latest".
        /// </summary>
        private static string SanitizeFileName(string value)
        {
            string result = string.IsNullOrWhiteSpace(value) ? "latest" : value.Trim();
            foreach (char c in Path.GetInvalidFileNameChars()) result = result.Replace(c, '_');
            return result;
        }

        /// <summary>
        /// Turns each integer into the character with that code, in order.
        /// </summary>
        private static string Hidden(params int[] values)
        {
            char[] chars = new char[values.Length];
            for (int i = 0; i < values.Length; i++) chars[i] = (char)values[i];
            return new string(chars);
        }
    }

    /// <summary>
    /// Result of opening an account session, with a token, user name, and image and video balances.
    /// HasBalances tells whether the balance fields were filled.
    /// </summary>
    internal sealed class AccountSessionResult
    {
        public string Token = "";
        public string Username = "";
        public double ImageBalance;
        public double VideoBalance;
        public bool HasBalances;
        public bool ImageAvailable;
        public bool VideoAvailable;
        public bool Trial;
    }

    /// <summary>
    /// Result of one charge against an account. Idempotent, ChargeId and AuthorizationId describe
    /// the charge, and BalanceType names the balance it drew from.
    /// </summary>
    internal sealed class AccountChargeResult
    {
        public double Amount;
        public double ImageBalance;
        public double VideoBalance;
        public bool HasBalances;
        public bool Idempotent;
        public bool Trial;
        public string ChargeId = "";
        public string AuthorizationId = "";
        public string ApiKey = "";
        public string BalanceType = "";
        // No account response carries a shared payment, so AccountClient leaves these unset.
        public bool Pending;
        public string SharedPaymentId = "";
    }

    /// <summary>
    /// Usage total and records for one balance type. Records is created once and is read-only as a
    /// field, so callers fill it rather than replace it.
    /// </summary>
    internal sealed class AccountUsageResult
    {
        public double UsedAmount;
        public double ImageBalance;
        public double VideoBalance;
        public bool HasBalances;
        public string BalanceType = "VIDEO";
        public readonly List<UsageRecord> Records = new List<UsageRecord>();
    }

    /// <summary>
    /// A pre-signed upload target. Headers holds the extra request headers to send along with the
    /// upload to UploadUrl.
    /// </summary>
    internal sealed class AccountUploadUrlItem
    {
        public string UploadUrl = "";
        public string PublicUrl = "";
        public Dictionary<string, string> Headers = new Dictionary<string, string>();
    }
}

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using AIModelStudioWpf.StandIns;
using Xunit;

namespace AIModelStudioWpf.Tests
{
    /// <summary>
    /// Hosts the stand-ins once per test run and points the program's settings at them. Call
    /// Shared before the first use of a program class that reads a setting.
    /// </summary>
    internal static class StandIns
    {
        private static readonly Lazy<StandInSet> Set = new Lazy<StandInSet>(delegate
        {
            StandInSet set = StandInSet.Start();
            Environment.SetEnvironmentVariable("AIMS_UPDATE_MANIFEST_URL", set.Update.ManifestUrl);
            Environment.SetEnvironmentVariable("AIMS_PROMPT_SERVICE_URL", set.Prompt.BaseUrl);
            return set;
        });

        public static StandInSet Shared { get { return Set.Value; } }

        /// <summary>Draws a width x height image and saves it at path (JPEG for .jpg, else PNG), making its folder.</summary>
        public static string SaveImage(string path, int width, int height, Action<Graphics> draw)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (Bitmap bitmap = new Bitmap(width, height))
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                draw(g);
                bitmap.Save(path, path.EndsWith(".jpg") ? ImageFormat.Jpeg : ImageFormat.Png);
            }
            return path;
        }

        /// <summary>A file aims-&lt;name&gt;.png in the temp folder that starts as a PNG; where only its being there counts.</summary>
        public static string TempImage(string name)
        {
            string path = Path.Combine(Path.GetTempPath(), "aims-" + name + ".png");
            File.WriteAllBytes(path, new byte[] { 137, 80, 78, 71 });
            return path;
        }

        /// <summary>Registers a new user (password "secret1") and logs it in.</summary>
        public static async Task<AccountSessionResult> NewUserAsync()
        {
            string user = "u" + Guid.NewGuid().ToString("N").Substring(0, 10);
            await AccountClient.RegisterAsync(user, "secret1", user, "dev-1", AuthGate.AppVersion);
            return await AccountClient.LoginAsync(user, "secret1", "dev-1", AuthGate.AppVersion);
        }

        /// <summary>
        /// Makes a new user, gives it a balance of that type and charges amount of it for
        /// feature: the session token and the key of the paid charge.
        /// </summary>
        public static async Task<string[]> PaidKeyAsync(string balanceType, double balance, string feature, double amount)
        {
            AccountSessionResult session = await NewUserAsync();
            Shared.Account.GiveBalance(session.Username, balanceType, balance);
            AccountChargeResult charge = await AccountClient.AuthorizeTaskAsync(session.Token, balanceType, feature, amount, Guid.NewGuid().ToString("N"), "t1", 1, AuthGate.AppVersion);
            return new[] { session.Token, charge.ApiKey };
        }
    }

    /// <summary>
    /// The files of the user's app-data folder that the tests write: read before the group's
    /// first test, and put back (or removed, if they weren't there) after its last.
    /// </summary>
    public sealed class AppDataFiles : IDisposable
    {
        private readonly Dictionary<string, byte[]> _found = new Dictionary<string, byte[]>();

        public AppDataFiles()
        {
            foreach (string name in new[] { "config.json", "last-session.json", "last-session.json.bak", "video-tasks.json", Path.Combine("aistudio-billing", "billing_usage.json") })
            {
                string path = Path.Combine(ConfigStore.ConfigDir, name);
                _found[path] = File.Exists(path) ? File.ReadAllBytes(path) : null;
            }
        }

        public void Dispose()
        {
            foreach (KeyValuePair<string, byte[]> file in _found)
            {
                if (file.Value != null) File.WriteAllBytes(file.Key, file.Value);
                else if (File.Exists(file.Key)) File.Delete(file.Key);
            }
        }
    }

    [CollectionDefinition("Program state")]
    public sealed class ProgramState : ICollectionFixture<AppDataFiles>
    {
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace AIModelStudioWpf
{
    /// <summary>
    /// The user's settings: save folder, defaults, sound, the remembered login and the balances
    /// last read from the account service.
    /// </summary>
    internal sealed class AppConfig
    {
        public string SaveDir { get; set; }
        public string Api { get; set; }
        public string Key { get; set; }
        public string ApiKey { get; set; }
        public string VideoApiKey { get; set; }
        public List<ExtraApiEntry> ExtraApis { get; set; }
        public string DefaultApi { get; set; }
        public string DefaultRatio { get; set; }
        public int DefaultCount { get; set; }
        public int ModelCount { get; set; }
        public bool RememberConfig { get; set; }
        public bool EnableSound { get; set; }
        public string AuthToken { get; set; }
        public string AuthUsername { get; set; }
        public string AuthDeviceId { get; set; }
        public bool AuthRememberLogin { get; set; }
        public bool HasAccountBalances { get; set; }
        public double ImageBalance { get; set; }
        public double VideoBalance { get; set; }

        public AppConfig()
        {
            ExtraApis = new List<ExtraApiEntry>();
        }
    }

    /// <summary>One more API route in the settings, picked by its model name.</summary>
    internal sealed class ExtraApiEntry
    {
        public string ModelName { get; set; }
        public string Key { get; set; }
    }

    /// <summary>
    /// Keeps AppConfig as JSON in config.json under the user's application-data folder, beside
    /// the session, billing and update files.
    /// </summary>
    internal static class ConfigStore
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private static readonly object SaveLock = new object();

        public static string ConfigDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AIModelStudioWpf"); }
        }

        internal static string ConfigPath { get { return Path.Combine(ConfigDir, "config.json"); } }

        /// <summary>A missing or unreadable file gives the default settings.</summary>
        public static AppConfig Load()
        {
            try
            {
                if (File.Exists(ConfigPath))
                {
                    AppConfig config = Json.Deserialize<AppConfig>(File.ReadAllText(ConfigPath, Encoding.UTF8));
                    if (config != null)
                    {
                        if (config.ExtraApis == null) config.ExtraApis = new List<ExtraApiEntry>();
                        return config;
                    }
                }
            }
            catch (Exception ex)
            {
                ApiDebugLogger.Log("配置读取失败", ex.Message);
            }
            return new AppConfig();
        }

        public static void Save(AppConfig config)
        {
            if (config == null) return;
            lock (SaveLock)
            {
                Directory.CreateDirectory(ConfigDir);
                string tempPath = ConfigPath + ".tmp";
                File.WriteAllText(tempPath, Json.Serialize(config), Encoding.UTF8);
                if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
                File.Move(tempPath, ConfigPath);
            }
        }
    }
}

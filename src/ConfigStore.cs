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
        public string SaveDir;
        public string Api;
        public string Key;
        public string ApiKey;
        public string VideoApiKey;
        public List<ExtraApiEntry> ExtraApis = new List<ExtraApiEntry>();
        public string DefaultApi;
        public string DefaultRatio;
        public int DefaultCount;
        public bool RememberConfig;
        public bool EnableSound;
        public string AuthToken;
        public string AuthUsername;
        public string AuthDeviceId;
        public bool AuthRememberLogin;
        public bool HasAccountBalances;
        public double ImageBalance;
        public double VideoBalance;
    }

    /// <summary>One more API route in the settings, picked by its model name.</summary>
    internal sealed class ExtraApiEntry
    {
        public string ModelName;
        public string Key;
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

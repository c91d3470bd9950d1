using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace AIModelStudioWpf
{
    /// <summary>
    /// Start-up's check of the settings file as it lies on disk.
    /// </summary>
    internal static class ConfigDiskValidator
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        /// <summary>
        /// Returns the reason that blocks login, or "" when the file is fine. No file is fine (the
        /// defaults apply); a file that cannot be read, or a configured Api whose Key is blank,
        /// is not. Never throws.
        /// </summary>
        public static string ValidateApiKeysOnDisk()
        {
            string path = ConfigStore.ConfigPath;
            try
            {
                if (!File.Exists(path)) return "";
                AppConfig config = Json.Deserialize<AppConfig>(File.ReadAllText(path, Encoding.UTF8));
                if (config == null) return "配置文件为空：" + path;
                if (!string.IsNullOrWhiteSpace(config.Api) && string.IsNullOrWhiteSpace(config.Key)) return "配置文件缺少接口 Key：" + config.Api;
                return "";
            }
            catch (Exception ex)
            {
                return "配置文件读取失败：" + ex.Message;
            }
        }
    }

    /// <summary>
    /// Start-up's checks of what the account and image services need from this machine.
    /// </summary>
    internal static class BackendClient
    {
        /// <summary>
        /// Returns the reason that blocks login, or "": a save folder, when set, must be a full
        /// path. Never throws.
        /// </summary>
        public static string ValidateLocal(AppConfig config)
        {
            string dir = config == null ? "" : (config.SaveDir ?? "").Trim();
            if (dir.Length == 0) return "";
            try { return Path.IsPathRooted(dir) ? "" : "导出保存路径无效：" + dir; }
            catch (Exception ex) { return "导出保存路径无效：" + dir + "\r\n" + ex.Message; }
        }

        /// <summary>
        /// Whether the prompt bundle gives the image routes web addresses. The bundle is loaded off
        /// the UI thread on the way; a failed load answers false and never throws.
        /// </summary>
        public static Task<bool> ValidateImageUrlAsync()
        {
            return Task.Run(delegate
            {
                try { return ApiClient.LooksLikeImageUrl(PromptTemplateStore.Get("AI_BANANA_BASE_URL")) && ApiClient.LooksLikeImageUrl(PromptTemplateStore.Get("AI_GPT_IMAGE_URL")); }
                catch (Exception ex) { ApiDebugLogger.Log("startup", "图片接口地址检查失败：" + ex.Message); return false; }
            });
        }
    }

    /// <summary>
    /// A draft's folder under the save folder, as start-up tries it: created and written, then
    /// removed if the try made it. Code is 0 when it can be written, NotWritable when not.
    /// </summary>
    internal sealed class DraftFolder
    {
        public const int NotWritable = 20;
        public string SaveDir;
        public int Code;
        public string Message = "";
        private bool _created;

        /// <summary>A blank save folder falls back to tmp_output under the config folder, as ProductRoot does.</summary>
        public static string Root(string saveDir)
        {
            return string.IsNullOrWhiteSpace(saveDir) ? Path.Combine(ConfigStore.ConfigDir, "tmp_output") : saveDir.Trim();
        }

        /// <summary>The config folder and the save folder; a failure is logged, and the write test reports it.</summary>
        public static void EnsureDefaults(string saveDir)
        {
            try
            {
                Directory.CreateDirectory(ConfigStore.ConfigDir);
                Directory.CreateDirectory(Root(saveDir));
            }
            catch (Exception ex) { ApiDebugLogger.Log("startup", "默认文件夹创建失败：" + ex.Message); }
        }

        public static DraftFolder New(string saveDir, string name)
        {
            return new DraftFolder { SaveDir = Path.Combine(Root(saveDir), name) };
        }

        public async Task<DraftFolder> EnsureAsync()
        {
            try
            {
                _created = !Directory.Exists(SaveDir);
                Directory.CreateDirectory(SaveDir);
                string probe = Path.Combine(SaveDir, Guid.NewGuid().ToString("N") + ".tmp");
                using (FileStream stream = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, true))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes("ok");
                    await stream.WriteAsync(bytes, 0, bytes.Length);
                }
                File.Delete(probe);
            }
            catch (Exception ex)
            {
                Code = NotWritable;
                Message = ex.Message;
            }
            return this;
        }

        /// <summary>Only a folder that EnsureAsync made is removed; one that was there stays.</summary>
        public void Remove()
        {
            try { if (_created && Directory.Exists(SaveDir)) Directory.Delete(SaveDir, true); }
            catch (Exception ex) { ApiDebugLogger.Log("startup", "草稿文件夹删除失败：" + ex.Message); }
        }
    }
}

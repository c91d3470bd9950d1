/*
 * Persists the whole session state as one JSON file in the config folder and reads it back,
 * keeping the previous file as a backup. Save writes a temporary file, copies the current file to
 * the backup, then moves the temporary file into place, all under one lock. Load reads both files
 * and prefers the main one, then the backup, as judged by HasMeaningfulState and its per-draft
 * checks. Each step is logged through ApiDebugLogger, and Summary gives a one-line account of a
 * state.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace AIModelStudioWpf
{
    internal static class OperationStateStore
    {
        private static readonly string StatePath = Path.Combine(ConfigStore.ConfigDir, "last-session.json");
        /// <summary>
        /// MaxJsonLength is raised to int.MaxValue so large states are not rejected by the
        /// serializer's much lower default limit, on either save or load.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        /// <summary>
        /// Serializes Save calls within this process; Load takes no lock.
        /// </summary>
        private static readonly object SaveLock = new object();

        public static OperationState Load()
        {
            OperationState mainState = LoadFrom(StatePath, "主状态");
            // Both files are read before choosing, so both reads are logged even when the main
            // file is used.
            OperationState backupState = LoadFrom(StatePath + ".bak", "状态备份");
            if (HasMeaningfulState(mainState))
            {
                ApiDebugLogger.Log("状态加载路径", "使用主状态：" + Summary(mainState));
                return mainState;
            }
            if (HasMeaningfulState(backupState))
            {
                ApiDebugLogger.Log("状态加载路径", "主状态无有效内容，自动使用状态备份：主状态[" + Summary(mainState) + "]，备份状态[" + Summary(backupState));
                return backupState;
            }
            // When neither file has content, this returns the main state if it parsed, else the
            // backup, else null. Callers get null when no file could be read.
            OperationState fallback = mainState ?? backupState;
            ApiDebugLogger.Log("状态加载路径", "未发现有效状态，空状态来源=" + (mainState != null ? "主状态空对象" : backupState != null ? "备份空对象" : "找不到文件") + "，" + Summary(fallback));
            return fallback;
        }

        private static OperationState LoadFrom(string path, string label)
        {
            try
            {
                // A missing, empty, unreadable or unparsable file becomes null instead of an
                // exception, and the reason goes only to the log.
                if (!File.Exists(path))
                {
                    ApiDebugLogger.Log("状态读取跳过", label + "不存在：" + path);
                    return null;
                }
                string text = File.ReadAllText(path, Encoding.UTF8);
                if (string.IsNullOrWhiteSpace(text))
                {
                    ApiDebugLogger.Log("状态读取为空", label + "文件为空：" + path);
                    return null;
                }
                OperationState state = Json.Deserialize<OperationState>(text);
                ApiDebugLogger.Log("状态读取成功", label + "，文件大小 " + Encoding.UTF8.GetByteCount(text) + " 字节：" + Summary(state));
                return state;
            }
            catch (Exception ex)
            {
                ApiDebugLogger.Log("状态读取失败", label + "：" + path + "；异常：" + ex);
                return null;
            }
        }

        public static void Save(OperationState state)
        {
            // Exceptions from the writes are not caught here; they reach the caller, and the lock
            // is released.
            lock (SaveLock)
            {
                // The folder is created first so that the first save can write into it.
                Directory.CreateDirectory(ConfigStore.ConfigDir);
                string text = Json.Serialize(state);
                string tempPath = StatePath + ".tmp";
                string backupPath = StatePath + ".bak";
                // Writing to .tmp first means a failed write leaves the current file untouched.
                File.WriteAllText(tempPath, text, Encoding.UTF8);
                // With an existing file, last-session.json is copied over last-session.json.bak,
                // deleted, and the .tmp file is renamed to it, so the backup holds the state from
                // before this save. If the process stops between the delete and the move, Load
                // finds no main file and uses the backup.
                if (File.Exists(StatePath)) File.Copy(StatePath, backupPath, true);
                // File.Move does not overwrite an existing file, so the old file must be deleted
                // before the move.
                if (File.Exists(StatePath)) File.Delete(StatePath);
                File.Move(tempPath, StatePath);
                ApiDebugLogger.Log("状态保存", Summary(state));
            }
        }

        private static bool HasMeaningfulState(OperationState state)
        {
            if (state == null) return false;
            // A single draft or list with content is enough. Only a state in which every draft is
            // empty and every history list is null or empty counts as having nothing.
            if (HasDraftData(state.Current)) return true;
            if (HasDetailDraftData(state.DetailCurrent)) return true;
            if (HasMainImageDraftData(state.MainImageCurrent)) return true;
            if (HasPhysicalImageDraftData(state.PhysicalImageCurrent)) return true;
            if (HasVideoDraftData(state.VideoCurrent)) return true;
            // History lists count by length alone, even if their entries are empty.
            if (state.Drafts != null && state.Drafts.Count > 0) return true;
            if (state.MainImageDrafts != null && state.MainImageDrafts.Count > 0) return true;
            if (state.PhysicalImageDrafts != null && state.PhysicalImageDrafts.Count > 0) return true;
            if (state.DetailDrafts != null && state.DetailDrafts.Count > 0) return true;
            if (state.VideoDrafts != null && state.VideoDrafts.Count > 0) return true;
            if (state.Tasks != null && state.Tasks.Count > 0) return true;
            return false;
        }

        /// <summary>
        /// Only these path, SKU and text fields, plus any non-blank entry in Details, make the
        /// draft count.
        /// </summary>
        private static bool HasDraftData(DraftTask draft)
        {
            if (draft == null) return false;
            return !string.IsNullOrWhiteSpace(draft.ModelFront)
                || !string.IsNullOrWhiteSpace(draft.ModelSide)
                || !string.IsNullOrWhiteSpace(draft.ClothingFront)
                || !string.IsNullOrWhiteSpace(draft.ClothingBack)
                || !string.IsNullOrWhiteSpace(draft.Detail)
                || HasAny(draft.Details)
                || !string.IsNullOrWhiteSpace(draft.Scene)
                || !string.IsNullOrWhiteSpace(draft.Sku)
                || !string.IsNullOrWhiteSpace(draft.ClothingText)
                || !string.IsNullOrWhiteSpace(draft.ExtraText);
        }

        private static bool HasDetailDraftData(DetailDraft draft)
        {
            if (draft == null) return false;
            return HasAny(draft.ModelImages)
                || !string.IsNullOrWhiteSpace(draft.ClothingFront)
                || !string.IsNullOrWhiteSpace(draft.ClothingBack)
                || HasAny(draft.ClothingDetails)
                || !string.IsNullOrWhiteSpace(draft.StyleName)
                || !string.IsNullOrWhiteSpace(draft.Sku)
                || !string.IsNullOrWhiteSpace(draft.Color)
                || !string.IsNullOrWhiteSpace(draft.Fabric)
                || !string.IsNullOrWhiteSpace(draft.Highlights)
                || !string.IsNullOrWhiteSpace(draft.SizeInfo)
                || !string.IsNullOrWhiteSpace(draft.Requirement);
        }

        private static bool HasMainImageDraftData(MainImageDraft draft)
        {
            if (draft == null) return false;
            if (!string.IsNullOrWhiteSpace(draft.Sku) || HasAny(draft.ReferenceImages)) return true;
            if (draft.Rows == null) return false;
            for (int i = 0; i < draft.Rows.Count; i++)
            {
                MainImageRowDraft row = draft.Rows[i];
                if (row == null) continue;
                // Ratios counts only when it differs from the row default "1:1", so a new row with
                // nothing chosen does not make the draft count.
                if (!string.IsNullOrWhiteSpace(row.ReferenceMode)
                    || !string.IsNullOrWhiteSpace(row.CopyText)
                    || row.AiCopy
                    || (!string.IsNullOrWhiteSpace(row.Ratios) && row.Ratios != "1:1")) return true;
            }
            return false;
        }

        private static bool HasPhysicalImageDraftData(PhysicalImageDraft draft)
        {
            if (draft == null || draft.Rows == null) return false;
            for (int i = 0; i < draft.Rows.Count; i++)
            {
                PhysicalImageRowDraft row = draft.Rows[i];
                if (row == null) continue;
                // Here the untouched ratio is "2:3", the physical row default.
                if (!string.IsNullOrWhiteSpace(row.ModelImage)
                    || !string.IsNullOrWhiteSpace(row.ClothingImage)
                    || !string.IsNullOrWhiteSpace(row.Sku)
                    || !string.IsNullOrWhiteSpace(row.Spec)
                    || !string.IsNullOrWhiteSpace(row.Color)
                    || (!string.IsNullOrWhiteSpace(row.Ratios) && row.Ratios != "2:3")) return true;
            }
            return false;
        }

        private static bool HasVideoDraftData(VideoDraft draft)
        {
            if (draft == null) return false;
            return !string.IsNullOrWhiteSpace(draft.Sku)
                || HasAny(draft.MaterialImages)
                || !string.IsNullOrWhiteSpace(draft.Requirement)
                || !string.IsNullOrWhiteSpace(draft.ScriptText)
                || !string.IsNullOrWhiteSpace(draft.ScriptImprove)
                || !string.IsNullOrWhiteSpace(draft.GridImprove)
                || !string.IsNullOrWhiteSpace(draft.GridPrompt)
                || !string.IsNullOrWhiteSpace(draft.ScriptJson)
                || !string.IsNullOrWhiteSpace(draft.GridPath)
                || HasAny(draft.ShotPaths);
        }

        private static bool HasAny(System.Collections.Generic.List<string> values)
        {
            // A list counts only if at least one entry has non-whitespace text, so a list holding
            // "" and " " counts as empty.
            if (values == null) return false;
            for (int i = 0; i < values.Count; i++)
            {
                if (!string.IsNullOrWhiteSpace(values[i])) return true;
            }
            return false;
        }

        private static string Summary(OperationState state)
        {
            if (state == null) return "状态为空";
            // Used only in log text. Booleans print as True or False, and null lists print as 0.
            return "有有效" + HasMeaningfulState(state)
                + "，生图页：" + (state.ActiveGenerator ?? "")
                + "，生图草稿：" + HasDraftData(state.Current)
                + "，详情草稿：" + HasDetailDraftData(state.DetailCurrent)
                + "，主图草稿：" + HasMainImageDraftData(state.MainImageCurrent)
                + "，实物草稿：" + HasPhysicalImageDraftData(state.PhysicalImageCurrent)
                + "，视频草稿：" + HasVideoDraftData(state.VideoCurrent)
                + "，生图历史：" + Count(state.Drafts)
                + "，主图历史：" + Count(state.MainImageDrafts)
                + "，实物历史：" + Count(state.PhysicalImageDrafts)
                + "，详情历史：" + Count(state.DetailDrafts)
                + "，视频历史：" + Count(state.VideoDrafts)
                + "，任务卡：" + Count(state.Tasks);
        }

        private static int Count<T>(System.Collections.Generic.List<T> list)
        {
            return list == null ? 0 : list.Count;
        }
    }
}

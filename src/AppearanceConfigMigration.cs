/*
 * Applies a one-time theme migration described by a pending JSON intent file. When the current
 * theme still matches the recorded canonical hash but the legacy profile's theme differs, the
 * legacy theme replaces it. Its image and font files are copied first and the current theme is
 * backed up. The intent is then marked completed, and any exception is only logged, leaving the
 * intent unchanged for a later run.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace DorraVik;

public static class AppearanceConfigMigration
{
    /// <summary>
    /// Hashes the whole file as uppercase hex, so comparisons below ignore case.
    /// </summary>
    private static string Hash(string file) { return Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))); }
    public static void Apply()
    {
        string pending = Path.Combine(AppearanceStore.Root, "appearance", "pending-editor-migration.json");
        if (!File.Exists(pending)) return;
        try
        {
            var intent = JsonSerializer.Deserialize<PendingMigration>(File.ReadAllText(pending), AppearanceStore.JsonOptions);
            // Null, unknown-version or completed intents return without rewriting the file.
            if (intent == null || intent.Version != 1 || intent.Completed) return;
            string profiles = Directory.GetParent(AppearanceStore.Root)!.FullName;
            if (string.IsNullOrWhiteSpace(intent.LegacyDirectory) || Path.IsPathRooted(intent.LegacyDirectory)) throw new InvalidDataException("旧配置目录格式错误");
            string legacyRoot = Path.GetFullPath(Path.Combine(profiles, intent.LegacyDirectory));
            // The legacy directory must resolve under the parent of Root and not be Root itself.
            // The added separator stops a sibling such as "profilesX" passing as inside
            // "profiles".
            if (!legacyRoot.StartsWith(profiles.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(legacyRoot, AppearanceStore.Root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("旧配置目录超出范围");
            string legacyFile = Path.Combine(legacyRoot, "appearance", "theme.json");
            // Migrates only if the current theme is still unedited (canonical) and the legacy one
            // differs; otherwise the intent is just marked completed.
            if (File.Exists(AppearanceStore.ThemePath) && File.Exists(legacyFile) &&
                string.Equals(Hash(AppearanceStore.ThemePath), intent.CanonicalThemeHash, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(Hash(legacyFile), intent.CanonicalThemeHash, StringComparison.OrdinalIgnoreCase))
            {
                var current = JsonSerializer.Deserialize<AppearanceTheme>(File.ReadAllText(AppearanceStore.ThemePath), AppearanceStore.JsonOptions)!;
                var legacy = JsonSerializer.Deserialize<AppearanceTheme>(File.ReadAllText(legacyFile), AppearanceStore.JsonOptions)!;
                // The current export directory survives the swap.
                legacy.ExportDirectory = current.ExportDirectory;
                AppearanceStore.Validate(legacy);
                var resources = new List<AppearanceResource>(legacy.Images.Values); resources.AddRange(legacy.Fonts.Values);
                var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Blank paths are skipped and duplicates collapse case-insensitively.
                foreach (AppearanceResource resource in resources) foreach (string path in new[] { resource.File, resource.OriginalFile }) if (!string.IsNullOrWhiteSpace(path)) paths.Add(path);
                foreach (string relative in paths)
                {
                    string target = AppearanceStore.SafePath(relative), source = Path.GetFullPath(Path.Combine(legacyRoot, relative.Replace('/', Path.DirectorySeparatorChar)));
                    // Each resource must stay under legacyRoot after resolution.
                    if (!source.StartsWith(legacyRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("旧资源路径超出范围");
                    // Existing target files are kept, never overwritten.
                    if (File.Exists(target)) continue;
                    if (!File.Exists(source)) throw new FileNotFoundException("旧外观资源不存在", source);
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!); File.Copy(source, target);
                }
                string backup = Path.Combine(AppearanceStore.Root, "backups", DateTimeOffset.Now.ToString("yyyyMMdd-HHmmss") + "-editor-migration");
                // Overwrite allows a rerun within the same second.
                Directory.CreateDirectory(backup); File.Copy(AppearanceStore.ThemePath, Path.Combine(backup, "theme.json"), true);
                // Saving happens only after every resource was copied, so a missing file aborts
                // before the theme changes.
                AppearanceStore.Save(legacy);
                Plugin.Logger.LogInfo("[Appearance] 已迁移兼容面板中保存的外观设置");
            }
            intent.Completed = true;
            string temp = pending + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(intent, AppearanceStore.JsonOptions));
            // Writing a temp file then moving it replaces the intent file whole.
            File.Move(temp, pending, true);
        }
        catch (Exception exception) { Plugin.Logger.LogWarning("[Appearance] 兼容外观迁移未完成，保留现有设置：" + exception.Message); }
    }
    /// <summary>
    /// Version stays 1 when the JSON omits it.
    /// </summary>
    private sealed class PendingMigration { public string LegacyDirectory { get; set; } = null!; public string CanonicalThemeHash { get; set; } = null!; public bool Completed { get; set; } public int Version { get; set; } = 1; }
}

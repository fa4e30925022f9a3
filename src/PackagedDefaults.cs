namespace DorraVik;

/// <summary>
/// Installs the default resources shipped in the plug-in's defaults folder into the config folder.
/// </summary>
internal static class PackagedDefaults
{
    /// <summary>
    /// Copies each shipped file that the config folder lacks; files already there, edited or not,
    /// are never overwritten. Returns a log line, or null when nothing was missing.
    /// </summary>
    internal static string? Apply(string root, string pluginFolder)
    {
        string source = Path.Combine(pluginFolder, "defaults");
        if (!Directory.Exists(source)) throw new DirectoryNotFoundException("找不到默认资源目录：" + source);
        int installed = 0;
        foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(root, Path.GetRelativePath(source, file));
            if (File.Exists(target)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
            installed++;
        }
        return installed == 0 ? null : $"已安装 {installed} 个默认资源";
    }
}

using System;
using System.Globalization;
using System.IO;

namespace DorraVik;

public static class B30ExportFiles
{
    /// <summary>
    /// The default desktop folder for new InFalsus archives.
    /// </summary>
    public static string DefaultDirectory
    {
        get
        {
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // GetFolderPath returns an empty string when the folder cannot be resolved, so this
            // guard keeps the result from being a relative path.
            if (string.IsNullOrWhiteSpace(desktop))
                throw new DirectoryNotFoundException("无法找到当前用户的桌面文件夹");
            return Path.Combine(desktop, "InFalsusB30");
        }
    }

    /// <summary>
    /// Validates an absolute export folder, expanding environment variables. Empty means default.
    /// </summary>
    public static string NormalizeDirectory(string directory)
    {
        // Blank or whitespace input returns "" rather than throwing, and ResolveDirectory reads
        // that as the default folder.
        if (string.IsNullOrWhiteSpace(directory))
            return "";
        directory = Environment.ExpandEnvironmentVariables(directory.Trim());
        // The check runs after expansion, so "%USERPROFILE%\x" passes while a relative path such
        // as "exports" is rejected.
        if (!Path.IsPathFullyQualified(directory))
            throw new InvalidDataException("请输入完整的文件夹路径，或点击浏览选择文件夹");
        var normalized = Path.GetFullPath(directory);
        // An existing file is rejected; a folder that does not exist yet passes and is returned as
        // is.
        if (File.Exists(normalized))
            throw new InvalidDataException("导出位置必须是文件夹，不能选择文件");
        return normalized;
    }

    /// <summary>
    /// The directory used by save/export operations. A blank setting intentionally uses the default.
    /// </summary>
    public static string ResolveDirectory(string configuredDirectory)
    {
        var directory = NormalizeDirectory(configuredDirectory);
        return directory.Length == 0 ? DefaultDirectory : directory;
    }

    /// <summary>
    /// Creates a generation-paired archive name that does not replace any prior export.
    /// </summary>
    public static (string Jackets, string NoJackets) CreatePaths(string directory)
    {
        // Both names share one generation number, so the pair is advanced until neither file
        // exists; e.g. if only b30_nojacket.png exists, the pair becomes b30_2.png and
        // b30_nojacket_2.png.
        for (int generation = 1; ; generation++)
        {
            var qualifier = generation == 1 ? "" : "_" + generation.ToString(CultureInfo.InvariantCulture);
            var jackets = Path.Combine(directory, "b30" + qualifier + ".png");
            var noJackets = Path.Combine(directory, "b30_nojacket" + qualifier + ".png");
            if (!File.Exists(jackets) && !File.Exists(noJackets))
                return (jackets, noJackets);
        }
    }

    /// <summary>
    /// Returns the next non-overwriting B30 filename for the requested directory.
    /// </summary>
    public static string CreatePath(string directory, bool jackets)
    {
        var stem = jackets ? "b30" : "b30_nojacket";
        // Only this one stem is checked, so the number can get out of step with the other
        // variant's; e.g. b30_3.png may be returned while b30_nojacket.png is still free.
        for (int generation = 1; ; generation++)
        {
            var suffix = generation == 1 ? "" : "_" + generation.ToString(CultureInfo.InvariantCulture);
            var path = Path.Combine(directory, stem + suffix + ".png");
            if (!File.Exists(path))
                return path;
        }
    }
}

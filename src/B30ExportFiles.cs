/*
 * Chooses the folder and file names for exported B30 images. A configured folder is trimmed and
 * has environment variables expanded, and it must be fully qualified and must not be an existing
 * file. A blank setting falls back to an InFalsusB30 folder on the desktop. CreatePaths and
 * CreatePath then try b30.png, b30_2.png, b30_3.png and so on, returning the first names not yet
 * on disk.
 */
using System;
using System.Globalization;
using System.IO;

namespace DorraVik;

public static class B30ExportFiles
{
    /// <summary>
    /// Only builds the path and does not create the folder. It throws if the platform reports no
    /// desktop folder.
    /// </summary>
    public static string DefaultDirectory
    {
        get
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            if (string.IsNullOrWhiteSpace(desktop))
                throw new DirectoryNotFoundException("无法找到当前用户的桌面文件夹");
            return Path.Combine(desktop, "InFalsusB30");
        }
    }

    public static string NormalizeDirectory(string? directory)
    {
        // An empty result means "no setting", which ResolveDirectory turns into DefaultDirectory.
        if (string.IsNullOrWhiteSpace(directory))
            return "";
        directory = Environment.ExpandEnvironmentVariables(directory.Trim());
        // Expansion runs before this check, so "%USERPROFILE%\out" passes but "out" is rejected.
        if (!Path.IsPathFullyQualified(directory))
            throw new InvalidDataException("请输入完整的文件夹路径，或点击浏览选择文件夹");
        string full = Path.GetFullPath(directory);
        if (File.Exists(full))
            throw new InvalidDataException("导出位置必须是文件夹，不能选择文件");
        return full;
    }

    public static string ResolveDirectory(string? configuredDirectory)
    {
        string normalized = NormalizeDirectory(configuredDirectory);
        return normalized.Length == 0 ? DefaultDirectory : normalized;
    }

    public static (string Jackets, string NoJackets) CreatePaths(string directory)
    {
        // A number is skipped if either file of the pair exists, so both names share one suffix.
        // For example, if only b30_nojacket.png exists, this returns b30_2.png and
        // b30_nojacket_2.png.
        for (int index = 1; ; index++)
        {
            string suffix = index == 1 ? "" : "_" + index.ToString(CultureInfo.InvariantCulture);
            string jackets = Path.Combine(directory, "b30" + suffix + ".png");
            string noJackets = Path.Combine(directory, "b30_nojacket" + suffix + ".png");
            if (!File.Exists(jackets) && !File.Exists(noJackets)) return (jackets, noJackets);
        }
    }

    public static string CreatePath(string directory, bool jackets)
    {
        string prefix = jackets ? "b30" : "b30_nojacket";
        // Unlike CreatePaths, this checks only the file with its own prefix.
        for (int index = 1; ; index++)
        {
            string suffix = index == 1 ? "" : "_" + index.ToString(CultureInfo.InvariantCulture);
            string path = Path.Combine(directory, prefix + suffix + ".png");
            if (!File.Exists(path)) return path;
        }
    }
}

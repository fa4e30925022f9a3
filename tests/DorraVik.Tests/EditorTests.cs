/*
 * These tests drive the appearance editor and its settings: the served page, theme saves with
 * uploaded images and fonts, preferences and the export folder, the F5 hotkey, reloading a theme
 * edited on disk, clamping in Validate, resource path checks, hotkey parsing and edge tracking,
 * and a one-time profile migration. The HTTP tests go through Host.Send, and the Post and Error
 * helpers either return or assert the status. Tests that change shared settings or the foreground
 * window put them back in finally blocks, so later tests start from the F5/F6/F7 hotkeys, zh, the
 * host config root and the game window.
 */
using System.Net;
using System.Runtime.InteropServices;
using System.Text.Json;
using StandIn;
using UnityEngine;
using Xunit;

namespace DorraVik.Tests;

public class EditorTests
{
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();

    /// <summary>
    /// Returns the status without checking it, so callers can test either success or failure.
    /// </summary>
    private static (HttpStatusCode Status, JsonElement Body) Post(string path, string body)
    {
        using var response = Host.Send(HttpMethod.Post, path, body);
        return (response.StatusCode, JsonDocument.Parse(Host.Text(response)).RootElement.Clone());
    }

    /// <summary>
    /// Asserts a 400 and returns the error text the server gave.
    /// </summary>
    private static string Error(string path, string body)
    {
        var (status, answer) = Post(path, body);
        Assert.Equal(HttpStatusCode.BadRequest, status);
        return answer.GetProperty("error").GetString()!;
    }

    /// <summary>
    /// A JSON round trip gives a deep copy of the current state, so the edit never touches
    /// AppearanceStore.Current before the save under test.
    /// </summary>
    private static string State(Action<AppearanceState> edit)
    {
        var state = JsonSerializer.Deserialize<AppearanceState>(JsonSerializer.Serialize(AppearanceStore.Current.State, AppearanceStore.JsonOptions), AppearanceStore.JsonOptions)!;
        edit(state);
        return JsonSerializer.Serialize(state, AppearanceStore.JsonOptions);
    }

    [Fact]
    public void PageIsServedWithTitleAndKey()
    {
        Host.Start();
        using var response = Host.Send(HttpMethod.Get, "/");
        var page = Host.Text(response);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("<title>DorraVik 外观编辑器", page);
        // The injected host object must carry the key from EditorUrl, the text after "key=", and
        // the placeholder comment must be replaced.
        Assert.Contains("window.IF_HOST={\"key\":\"" + AppearanceHost.EditorUrl.Split("key=")[1], page);
        Assert.DoesNotContain("<!--IF_HOST-->", page);
    }

    [Fact]
    public void ThemeSaveStoresUploadsNameAndLayers()
    {
        Host.Start();
        var png = "data:image/png;base64," + Convert.ToBase64String(File.ReadAllBytes(Path.Combine(Host.Root, "jacket", "mirinae.png")));
        // The bytes begin 00 01 00 00, the TrueType signature, so the data passes as a ttf font.
        var font = "data:font/ttf;base64," + Convert.ToBase64String(new byte[] { 0, 1, 0, 0, 9, 9, 9, 9 });
        // The custom art points at image id upload-1, which the resources in the same request
        // supply.
        var state = State(s => { s.Name = "Tester"; s.Art = "custom"; s.ImageIds["art"] = "upload-1"; s.Overlay["name"].X = 12; });
        var (status, answer) = Post("/api/theme", "{\"state\":" + state + ",\"resources\":{\"art\":{\"id\":\"upload-1\",\"src\":\"" + png + "\"}},\"fonts\":{\"mine\":{\"src\":\"" + font + "\",\"name\":\"Mine\"}}}");
        Assert.True(status == HttpStatusCode.OK, answer.ToString());
        Assert.Equal("Tester", File.ReadAllText(Path.Combine(Host.Root, "name.txt")));
        using var saved = JsonDocument.Parse(File.ReadAllText(AppearanceStore.ThemePath));
        Assert.Equal(12, saved.RootElement.GetProperty("state").GetProperty("overlay").GetProperty("name").GetProperty("x").GetDouble());
        // The uploaded image is stored as a file inside the config folder, and the font is kept
        // with a .ttf extension.
        Assert.True(File.Exists(AppearanceStore.SafePath(AppearanceStore.Current.Images["art"].File)));
        Assert.EndsWith(".ttf", AppearanceStore.Current.Fonts["mine"].File);

        // A data URL labelled PNG whose bytes are not a PNG is refused.
        Assert.Equal("图片内容与格式不匹配", Error("/api/theme", "{\"state\":" + state + ",\"resources\":{\"art\":{\"id\":\"upload-2\",\"src\":\"data:image/png;base64,AAAAAAAAAAAAAAAA\"}}}"));
        // Referencing an image id that neither the store nor the request provides is refused.
        Assert.Equal("请重新导入人物图片", Error("/api/theme", "{\"state\":" + State(s => s.ImageIds["art"] = "other") + "}"));
        // A blank name is replaced with Player.
        Post("/api/theme", "{\"state\":" + State(s => { s.Name = " "; s.Art = "mirinae"; }) + "}");
        Assert.Equal("Player", AppearanceStore.Current.State.Name);
    }

    [Fact]
    public void PreferencesAndExportFolderAreValidated()
    {
        Host.Start();
        try
        {
            var (_, answer) = Post("/api/preferences", """{"interfaceLanguage":"en","hotkeys":{"editor":"ctrl+f9","overlay":"F6","export":"F7"}}""");
            // Hotkey names come back in canonical form, for example ctrl+f9 as Ctrl+F9.
            Assert.Equal("Ctrl+F9", answer.GetProperty("hotkeys").GetProperty("editor").GetString());
            // The same key for two functions, a system combination such as Alt+F4 and an unknown
            // language are each refused with their own error text.
            Assert.Equal("快捷键重复，请为三个功能选择不同的按键", Error("/api/preferences", """{"hotkeys":{"editor":"F6","overlay":"F6","export":"F7"}}"""));
            Assert.Equal("此组合键由系统保留，请选择其他按键", Error("/api/preferences", """{"hotkeys":{"editor":"Alt+F4","overlay":"F6","export":"F7"}}"""));
            Assert.Equal("请选择中文、日本語或 English", Error("/api/preferences", """{"interfaceLanguage":"fr"}"""));
            var folder = Path.Combine(Host.Parent, "chosen");
            // An absolute folder is stored as given; a relative one is refused.
            Assert.Equal(folder, Post("/api/export-directory", JsonSerializer.Serialize(new { directory = folder })).Body.GetProperty("exportDirectory").GetString());
            Assert.Equal(folder, AppearanceStore.Current.ExportDirectory);
            Error("/api/export-directory", """{"directory":"relative/folder"}""");
        }
        finally { Post("/api/preferences", """{"interfaceLanguage":"zh","hotkeys":{"editor":"F5","overlay":"F6","export":"F7"}}"""); }
    }

    [Fact]
    public void F5HandsTheUrlToTheOpenerThenFrontsTheEditorWindow()
    {
        Host.Start();
        var bin = Directory.CreateDirectory(Path.Combine(Host.Parent, "bin")).FullName;
        var opened = Path.Combine(Host.Parent, "opened.txt");
        // A fake xdg-open placed first on PATH writes the URL it receives to opened.txt.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$1\" > '" + opened + "'\n");
        // Without the execute bit the shell could not run the script.
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
        // 0x74 is the F5 virtual key; the first press must hand EditorUrl to the opener.
        Host.Press(0x74);
        Host.Until(() => File.Exists(opened) && File.ReadAllText(opened).Trim() == AppearanceHost.EditorUrl);
        // A window titled like the editor now exists, so the second press is expected to bring it
        // to the front rather than run the opener again.
        var editor = Win32Host.CreateWindow("BrowserWindow", "DorraVik 外观编辑器", 1, 0, 0, 800, 600);
        Thread.Sleep(300);
        File.Delete(opened);
        Host.Press(0x74);
        try
        {
            Assert.Equal(editor, GetForegroundWindow());
            // opened.txt was deleted before the press, so its absence shows the opener was not run
            // a second time.
            Assert.False(File.Exists(opened));
        }
        finally { Win32Host.SetForeground(PlayerLoop.Window); }
    }

    [Fact]
    public void ThemeEditedOnDiskIsPickedUpAndABrokenOneKept()
    {
        Host.Start();
        var theme = File.ReadAllText(AppearanceStore.ThemePath);
        File.WriteAllText(AppearanceStore.ThemePath, theme.Replace("\"name\": \"" + AppearanceStore.Current.State.Name + "\"", "\"name\": \"Disk\""));
        // Each write gets a later modification time than the one before (+1, +2, +3 s), so every
        // change shows up as a new timestamp.
        File.SetLastWriteTimeUtc(AppearanceStore.ThemePath, DateTime.UtcNow.AddSeconds(1));
        Host.Until(() => AppearanceStore.Current.State.Name == "Disk", 3000);
        var generation = AppearanceStore.Generation;
        File.WriteAllText(AppearanceStore.ThemePath, "{ broken");
        File.SetLastWriteTimeUtc(AppearanceStore.ThemePath, DateTime.UtcNow.AddSeconds(2));
        var deadline = Environment.TickCount64 + 1500;
        Host.Until(() => Environment.TickCount64 > deadline);
        // A broken file must be ignored: the generation and the loaded name stay as they were.
        Assert.Equal(generation, AppearanceStore.Generation);
        Assert.Equal("Disk", AppearanceStore.Current.State.Name);
        // Restoring the original text must load again, moving the name away from Disk.
        File.WriteAllText(AppearanceStore.ThemePath, theme);
        File.SetLastWriteTimeUtc(AppearanceStore.ThemePath, DateTime.UtcNow.AddSeconds(3));
        Host.Until(() => AppearanceStore.Current.State.Name != "Disk", 3000);
    }

    [Fact]
    public void ValidateClampsAndFillsDefaults()
    {
        var theme = new AppearanceTheme { InterfaceLanguage = "fr", SongTitleTier = "silver", PackBackgroundTier = "gold" };
        theme.State.Overlay["name"].X = 500;
        theme.State.Overlay["rating"].Scale = double.NaN;
        theme.State.Overlay.Remove("delta");
        theme.State.Overlay["extra"] = new AppearanceLayer();
        theme.State.Canvas["overlay"].Width = 10;
        theme.State.Name = new string('x', 60);
        AppearanceStore.Validate(theme);
        // Unknown values fall back to defaults: fr gives zh, silver gives gold and gold gives
        // static.
        Assert.Equal(("zh", "gold", "static"), (theme.InterfaceLanguage, theme.SongTitleTier, theme.PackBackgroundTier));
        // The out-of-range X of 500 is clamped to 100, and the NaN scale is replaced with 100.
        Assert.Equal(100, theme.State.Overlay["name"].X);
        Assert.Equal(100, theme.State.Overlay["rating"].Scale);
        // The missing delta layer is restored and the unknown extra layer is removed.
        Assert.True(theme.State.Overlay.ContainsKey("delta") && !theme.State.Overlay.ContainsKey("extra"));
        // A canvas width of 10 is raised to 240, and the 60-character name is cut to 48.
        Assert.Equal(240, theme.State.Canvas["overlay"].Width);
        Assert.Equal(48, theme.State.Name.Length);
        // An unsupported Version throws instead of being repaired.
        Assert.Throws<InvalidDataException>(() => AppearanceStore.Validate(new AppearanceTheme { Version = 2 }));
    }

    [Fact]
    public void SafePathKeepsResourcesInsideTheConfigFolder()
    {
        Host.Start();
        // A relative path resolves under the config root, and a blank one gives null.
        Assert.Equal(Path.Combine(Host.Root, "jacket", "a.png"), AppearanceStore.SafePath("jacket/a.png"));
        Assert.Null(AppearanceStore.SafePath(" "));
        // Absolute paths and paths that climb out with .. both throw.
        Assert.Throws<InvalidDataException>(() => AppearanceStore.SafePath("/etc/passwd"));
        Assert.Throws<InvalidDataException>(() => AppearanceStore.SafePath("../outside.png"));
    }

    [Fact]
    public void HotkeyNamesParseToCanonicalBindings()
    {
        var binding = HotkeyBinding.Parse("shift+ctrl+f5");
        // Modifiers are put in canonical order, Ctrl before Shift; F5 is key 0x74, and Ctrl+Shift
        // is encoded as 5.
        Assert.Equal(("Ctrl+Shift+F5", 0x74, 5), (binding.Name, binding.Key, binding.Modifiers));
        Assert.Equal(("Numpad3", 0x63), (HotkeyBinding.Parse("numpad3").Name, HotkeyBinding.Parse("numpad3").Key));
        // A repeated modifier, a modifier alone, F25 and Ctrl+Escape are all rejected.
        Assert.Throws<InvalidDataException>(() => HotkeyBinding.Parse("Ctrl+Ctrl+A"));
        Assert.Throws<InvalidDataException>(() => HotkeyBinding.Parse("Ctrl"));
        Assert.Throws<InvalidDataException>(() => HotkeyBinding.Parse("F25"));
        Assert.Throws<InvalidDataException>(() => HotkeyBinding.Parse("Ctrl+Escape"));
        var settings = new HotkeySettings { Editor = "f5", Overlay = "F5", Export = "F7" };
        // Bindings that differ only in letter case count as duplicates.
        Assert.Throws<InvalidDataException>(() => HotkeyBinding.Validate(settings));
    }

    [Fact]
    public void TrackerFiresOnEdgesWithExactModifiers()
    {
        var held = new HashSet<int>();
        var tracker = new HotkeyTracker();
        var settings = new HotkeySettings { Editor = "F5", Overlay = "Ctrl+F6", Export = "F7" };
        // Each step replaces the whole set of held keys and returns the tracker's bits: 1 for the
        // editor, 2 for the overlay and 4 for export.
        int Step(params int[] keys) { held.Clear(); held.UnionWith(keys); return tracker.Update(settings, true, held.Contains); }
        Assert.Equal(0, Step());
        Assert.Equal(1, Step(0x74));
        // Holding F5 into a second step fires nothing; only the press edge counts.
        Assert.Equal(0, Step(0x74));
        // F6 without Ctrl (0x11) does not match Ctrl+F6, and with Ctrl it fires 2.
        Assert.Equal(0, Step(0x75));
        Assert.Equal(2, Step(0x75, 0x11));
        Assert.Equal(0, Step());
        // F5 with the Windows key (0x5B) held fails the exact-modifier match.
        Assert.Equal(0, Step(0x74, 0x5B));
        Assert.Equal(0, Step());
        // Pressing F5 and F7 together fires both, giving 1 | 4 = 5.
        Assert.Equal(5, Step(0x74, 0x76));
        // An inactive update fires nothing, and F7 still held after it does not count as a new
        // press.
        Assert.Equal(0, tracker.Update(settings, false, _ => false));
        Assert.Equal(0, tracker.Update(settings, true, key => key == 0x76));
    }

    [Fact]
    public void PendingMigrationRunsOnceAndOnlyOverTheCanonicalTheme()
    {
        Host.Start();
        var profiles = Directory.CreateTempSubdirectory().FullName;
        var current = Path.Combine(profiles, "current");
        var legacy = Path.Combine(profiles, "legacy", "appearance");
        Directory.CreateDirectory(legacy);
        // The legacy profile's theme is named Legacy, so a completed migration is visible by name.
        File.WriteAllText(Path.Combine(legacy, "theme.json"), JsonSerializer.Serialize(new AppearanceTheme { State = { Name = "Legacy" } }, AppearanceStore.JsonOptions));
        var pending = Path.Combine(current, "appearance", "pending-editor-migration.json");
        // The intent file names the legacy folder and the hash that the canonical theme must have
        // for the migration to go ahead.
        void Intent(string hash) => File.WriteAllText(pending, JsonSerializer.Serialize(new { legacyDirectory = "legacy", canonicalThemeHash = hash, version = 1 }));
        try
        {
            AppearanceStore.Initialize(current);
            // The SHA-256 of the freshly created theme file, which the matching intent below
            // names.
            var canonical = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(AppearanceStore.ThemePath)));
            Intent("0000");
            // With a hash that does not match, the theme stays Player, yet the intent is marked
            // completed.
            AppearanceStore.Initialize(current);
            Assert.Equal("Player", AppearanceStore.Current.State.Name);
            Assert.Contains("\"completed\": true", File.ReadAllText(pending));
            Intent(canonical);
            AppearanceStore.Initialize(current);
            // With the matching hash, the legacy theme replaces the canonical one and exactly one
            // backup folder is made.
            Assert.Equal("Legacy", AppearanceStore.Current.State.Name);
            Assert.Single(Directory.GetDirectories(Path.Combine(current, "backups")));
            AppearanceStore.Save(new AppearanceTheme());
            // After a new save, initializing again keeps Player, so the migration does not run
            // twice.
            AppearanceStore.Initialize(current);
            Assert.Equal("Player", AppearanceStore.Current.State.Name);
        }
        finally { AppearanceStore.Initialize(Host.Root); }
    }
}

/*
 * Defines the appearance theme model and stores it as indented camelCase JSON in
 * appearance/theme.json under a root directory. Initialize fixes the root, runs the config
 * migration, and then either writes a default theme or loads the existing one. Save and Reload
 * both run Validate under the Gate lock before they swap Current and bump the generation counter,
 * so readers can use Snapshot to detect changes. Poll compares the file's write time with the last
 * recorded one and reloads on a change, keeping the previous theme if the new file fails. Validate
 * normalizes and clamps values in place, and it upgrades one legacy B30 layout a single time.
 */
using System.Text.Json;

namespace DorraVik;

public sealed class AppearanceLayer
{
 /// <summary>
 /// Validate replaces non-finite values and then clamps X and Y into 0–100, Scale into 10–400,
 /// Opacity into 0–100 and FontSize into 0–400.
 /// </summary>
 public double X { get; set; }
 public double Y { get; set; }
 public double Scale { get; set; } = 100;
 public double Opacity { get; set; } = 100;
 public bool Visible { get; set; } = true;
 public bool Mirror { get; set; }
 public double FontSize { get; set; }
 public string Font { get; set; } = "geometric";
 public string Color { get; set; } = "#F1EDF9";
}
/// <summary>
/// One instance exists per mode ("overlay" and "b30"). Validate clamps Width and Height with ranges
/// that depend on the mode.
/// </summary>
public sealed class AppearanceCanvas
{
 public int Width { get; set; }
 public int Height { get; set; }
 public int Columns { get; set; } = 5;
 public int Gap { get; set; } = 18;
 public string Anchor { get; set; } = "top-center";
 public int ScreenX { get; set; }
 public int ScreenY { get; set; } = 24;
 public double PanelScale { get; set; } = 100;
 public bool IncludeInGameScreenshots { get; set; }
 public bool PreserveFontSize { get; set; } = true;
 public double TextScale { get; set; } = 100;
 public string OverlayStyle { get; set; } = "infalsus";
 public string CardFont { get; set; } = "geometric";
 public string CardColor { get; set; } = "#F1EDF9";
 public double CardScale { get; set; } = 100;
 public bool JacketGrades { get; set; } = true;
 public bool JacketClearStates { get; set; } = true;
 public double JacketGlow { get; set; } = 70;
 public double HeaderHeight { get; set; } = 17;
 public string BackgroundStyle { get; set; } = "existing";
 public double ArtistScale { get; set; } = 125;
 public double DifficultyScale { get; set; } = 125;
 public double ScoreScale { get; set; } = 118;
 public string B30Style { get; set; } = "infalsus";
 public bool ShowOverflow { get; set; } = true;
 public bool ExportTimestamp { get; set; } = true;
}
public sealed class AppearanceB30Layout
{
 public Dictionary<string, AppearanceLayer> Layers { get; set; } = new();
 public AppearanceCanvas Canvas { get; set; } = new();
}
public sealed class AppearanceState
{
 /// <summary>
 /// The arc branch of UpgradeDefaultB30Layout writes these same geometry numbers by hand, so change
 /// both places together.
 /// </summary>
 public static AppearanceCanvas DefaultB30Canvas() =>
  new()
  {
   Width=1800,Height=3240,Columns=3,
   Gap=44,HeaderHeight=8,B30Style="arc",
   BackgroundStyle="infalsus",CardColor="#F1F3FF"
  };
 /// <summary>
 /// Builds a fresh dictionary on every call, so callers may mutate it freely. It has the same five
 /// keys that SupportedLayer accepts. For example, name sits at X 18, Y 17, size 72 for B30, but at
 /// X 4, Y 9, size 24 for the overlay. Delta is hidden with size 0 in B30.
 /// </summary>
 public static Dictionary<string, AppearanceLayer> DefaultLayers(bool b30) => new()
 {
  ["bg"] = new() { X = 50, Y = 50 },
  ["art"] = new AppearanceLayer { X = b30 ? 3 : 81, Y = b30 ? 6 : 0 },
  ["name"] = new() { X = b30 ? 18 : 4, Y = b30 ? 17 : 9, FontSize = b30 ? 72 : 24 },
  ["rating"] = new()
  {
   X = b30 ? 68 : 44,
   Y = 9,
   FontSize = b30 ? 48 : 38,
   Font = b30 ? "geometric" : "oxanium"
  },
  ["delta"] = new() { X = b30 ? 6 : 44, Y = b30 ? 70 : 69, FontSize = b30 ? 0 : 16, Color = "#9BFFD1", Visible = !b30, Font="oxanium" }
 };
 public string Mode { get; set; } = "overlay";
 public string Selected { get; set; } = "art";
 public bool B30Jackets { get; set; } = true;
 public string Accent { get; set; } = "#8979DC";
 public string Art { get; set; } = "mirinae";
 public string Bg { get; set; } = "gradient";
 public string Name { get; set; } = "Player";
 public string TitleLanguage { get; set; } = "ja";
 // Schema 1 had one system-language-selected B30 layout.  Keeping the revision
 // separates deliberate future empty layouts from this one historical upgrade.
 public int B30LayoutRevision { get; set; }
 public Dictionary<string, AppearanceB30Layout> B30Layouts { get; set; } = new();
 public Dictionary<string, AppearanceLayer> Overlay { get; set; } = DefaultLayers(false);
 public Dictionary<string, AppearanceLayer> B30 { get; set; } = DefaultLayers(true);
 public Dictionary<string, string?> ImageIds { get; set; } = new() { ["art"] = null, ["bg"] = null };
 /// <summary>
 /// Validate recreates a missing or null entry with these same per-mode defaults.
 /// </summary>
 public Dictionary<string, AppearanceCanvas> Canvas { get; set; } = new() { ["overlay"] = new AppearanceCanvas { Width = 420, Height = 88 }, ["b30"] = DefaultB30Canvas() };
 public bool Outline { get; set; } = false;

}
public sealed class AppearanceResource
{
 public string Id { get; set; } = null!;
 public string File { get; set; } = null!;
 public string OriginalFile { get; set; } = null!;
 public string Name { get; set; } = null!;
 public JsonElement? Crop { get; set; }
}
public sealed class AppearanceTheme
{
 public int Version { get; set; } = 1;
 public string Preset { get; set; } = "poster";
 public string ExportDirectory { get; set; } = "";
 public string InterfaceLanguage { get; set; } = "zh";
 public HotkeySettings Hotkeys { get; set; } = new();
 public AppearanceState State { get; set; } = new();
 public string PackBackgroundId { get; set; } = "";
 public string PackBackgroundTier { get; set; } = "static";
 public string PackBackgroundVariant { get; set; } = "base";
 public string SongTitleId { get; set; } = "";
 public string SongTitleTier { get; set; } = "gold";
 public Dictionary<string, AppearanceResource> Images { get; set; } = new();
 public Dictionary<string, AppearanceResource> Fonts { get; set; } = new();
}
public static class AppearanceStore
{
 /// <summary>
 /// Writes camelCase names but reads names case-insensitively, so hand-edited files with other
 /// casing still load.
 /// </summary>
 public static readonly JsonSerializerOptions JsonOptions = new()
 { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, WriteIndented = true };
 /// <summary>
 /// Save and Reload replace this reference with a fully validated theme. They never leave it
 /// half-updated.
 /// </summary>
 public static AppearanceTheme Current { get; private set; } = new();
 public static string? Root { get; private set; }
 public static string ThemePath => Path.Combine(Root!, "appearance", "theme.json");
 private static readonly object Gate = new();
 /// <summary>
 /// Incremented after every successful Save or Reload. Generation reads it with Volatile, outside
 /// the lock.
 /// </summary>
 private static int _generation;
 public static int Generation => Volatile.Read(ref _generation);
 /// <summary>
 /// Holds the theme file's UTC write time from the last save, load or failed poll. Poll compares
 /// against it.
 /// </summary>
 private static DateTime _lastWrite;
 /// <summary>
 /// Both values are taken under Gate, so the generation always matches the returned theme.
 /// </summary>
 public static (AppearanceTheme Theme, int Generation) Snapshot()
 { lock (Gate) return (Current, _generation); }

 /// <summary>
 /// Must run before anything that uses Root or ThemePath, because those dereference Root.
 /// </summary>
 public static void Initialize(string root)
 {
  Root = Path.GetFullPath(root);
  Directory.CreateDirectory(Path.Combine(Root, "appearance", "assets"));
  AppearanceConfigMigration.Apply();
  if (!File.Exists(ThemePath)) Save(new AppearanceTheme());
  else Reload();
 }
 /// <summary>
 /// Resolves a path relative to Root and accepts '/' separators. Blank input returns null, and a
 /// rooted path throws. A prefix check, with a trailing separator and ignoring case, rejects
 /// escapes: with Root C:\g\mod, "../x" resolves to C:\g\x, and "../mod2/x" resolves to
 /// C:\g\mod2\x; both fail the prefix C:\g\mod\.
 /// </summary>
 public static string SafePath(string relative)
 {
  if (string.IsNullOrWhiteSpace(relative)) return null!;
  if (Path.IsPathRooted(relative)) throw new InvalidDataException("资源路径必须位于当前模组配置目录");
  string full = Path.GetFullPath(Path.Combine(Root!, relative.Replace('/', Path.DirectorySeparatorChar)));
  string prefix = Root!.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
  if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("资源路径超出模组配置目录");
  return full;
 }
 /// <summary>
 /// Mutates the theme in place. It throws InvalidDataException on a wrong version, a null state,
 /// IDs over 128 characters, or resource paths outside Root. Because Save and Reload call it first,
 /// a throw leaves the file and Current unchanged.
 /// </summary>
 public static void Validate(AppearanceTheme theme)
 {
  if (theme is null || theme.Version != 1 || theme.State is null) throw new InvalidDataException("外观配置格式错误");
  theme.ExportDirectory = B30ExportFiles.NormalizeDirectory(theme.ExportDirectory);
  theme.InterfaceLanguage = theme.InterfaceLanguage is "ja" or "en" ? theme.InterfaceLanguage : "zh";
  theme.SongTitleId = (theme.SongTitleId ?? "").Trim();
  if (theme.SongTitleId.Length > 128) throw new InvalidDataException("称号歌曲 ID 过长");
  theme.SongTitleTier = theme.SongTitleTier == "rainbow" ? "rainbow" : "gold";
  theme.PackBackgroundId = (theme.PackBackgroundId ?? "").Trim();
  if (theme.PackBackgroundId.Length > 128) throw new InvalidDataException("Invalid pack background ID");
  theme.PackBackgroundTier = theme.PackBackgroundTier is "flow" or "prism" ? theme.PackBackgroundTier : "static";
  theme.PackBackgroundVariant = theme.PackBackgroundVariant == "complete" ? "complete" : "base";
  theme.Hotkeys ??= new();
  HotkeyBinding.Validate(theme.Hotkeys);
  // The upgrade runs before clamping, because its legacy detection matches exact raw values.
  var state=theme.State;UpgradeDefaultB30Layout(state);
  state.TitleLanguage = state.TitleLanguage == "en" ? "en" : "ja";
  if (!SupportedLayer(state.Selected)) state.Selected = "rating";
  // A blank name becomes "Player"; any other name is cut to at most 48 characters.
  state.Name = string.IsNullOrWhiteSpace(state.Name) ? "Player" : state.Name[..Math.Min(state.Name.Length, 48)];
  foreach (string mode in new[] { "overlay", "b30" })
  {
   var defaults = AppearanceState.DefaultLayers(mode == "b30");
   var layers = mode == "overlay" ? state.Overlay : state.B30;
   // A null layer set falls back to the defaults, and that set is written back into the state
   // after the loop.
   layers ??= defaults;
   RemoveUnsupportedLayers(layers);
   foreach (var key in defaults.Keys)
   {
    // Missing or null layers are refilled from the defaults after unsupported keys are removed, so
    // each mode ends with exactly five layers. Then non-finite values fall back before clamping: a
    // NaN X becomes 0, an infinite Scale becomes 100, and an X of 150 becomes 100.
    if (!layers.TryGetValue(key, out var layer) || layer is null) layers[key] = layer = defaults[key];
    layer.X = Math.Clamp(double.IsFinite(layer.X) ? layer.X : 0, 0, 100);
    layer.Y = Math.Clamp(double.IsFinite(layer.Y) ? layer.Y : 0, 0, 100);
    layer.Scale = Math.Clamp(double.IsFinite(layer.Scale) ? layer.Scale : 100, 10, 400);
    layer.Opacity = Math.Clamp(double.IsFinite(layer.Opacity) ? layer.Opacity : 100, 0, 100);
    layer.FontSize = Math.Clamp(double.IsFinite(layer.FontSize) ? layer.FontSize : 0, 0, 400);
   }
   if (mode == "overlay") state.Overlay = layers; else state.B30 = layers;
   state.Canvas ??= new();
   if (!state.Canvas.TryGetValue(mode, out var canvas) || canvas is null)
    state.Canvas[mode] = canvas = mode == "overlay"
     ? new AppearanceCanvas { Width = 420, Height = 88 }
     : AppearanceState.DefaultB30Canvas();
   // Overlay width is limited to 240–2000 and height to 80–700; B30 allows 800–4096 for both. For
   // example, a B30 width of 5000 becomes 4096.
   canvas.Width = Math.Clamp(canvas.Width, mode == "overlay" ? 240 : 800, mode == "overlay" ? 2000 : 4096);
   canvas.Height = Math.Clamp(canvas.Height, mode == "overlay" ? 80 : 800, mode == "overlay" ? 700 : 4096);
   canvas.PanelScale = Math.Clamp(canvas.PanelScale, 25, 200);
   canvas.TextScale = Math.Clamp(double.IsFinite(canvas.TextScale) ? canvas.TextScale : 100, 50, 200);
   canvas.Columns = Math.Clamp(canvas.Columns, 3, 6);
   canvas.Gap = Math.Clamp(canvas.Gap, 4, 60);
   canvas.CardScale = Math.Clamp(canvas.CardScale, 60, 140);
   canvas.JacketGlow = Math.Clamp(double.IsFinite(canvas.JacketGlow) ? canvas.JacketGlow : 70, 0, 100);
   // Unrecognized style strings fall back to the default value. The HeaderHeight minimum below
   // depends on this result, so keep this order.
   canvas.B30Style = canvas.B30Style == "arc" ? "arc" : "infalsus";
   // Arc allows a header down to 6, which fits the arc default of 8; infalsus needs at least 12.
   canvas.HeaderHeight = Math.Clamp(double.IsFinite(canvas.HeaderHeight) ? canvas.HeaderHeight : 17, canvas.B30Style == "arc" ? 6 : 12, 30);
   canvas.BackgroundStyle = canvas.BackgroundStyle == "infalsus" ? "infalsus" : "existing";
   canvas.OverlayStyle = canvas.OverlayStyle == "existing" ? "existing" : "infalsus";
   canvas.ArtistScale = Math.Clamp(double.IsFinite(canvas.ArtistScale) ? canvas.ArtistScale : 125, 75, 175);
   canvas.DifficultyScale = Math.Clamp(double.IsFinite(canvas.DifficultyScale) ? canvas.DifficultyScale : 125, 75, 175);
   canvas.ScoreScale = Math.Clamp(double.IsFinite(canvas.ScoreScale) ? canvas.ScoreScale : 118, 75, 160);
   canvas.ScreenX = Math.Clamp(canvas.ScreenX, -3000, 3000);
   canvas.ScreenY = Math.Clamp(canvas.ScreenY, -2000, 2000);
  }
  state.B30Layouts ??= new();
  // Stored B30 layouts only lose unsupported layer keys; their values are not clamped here.
  foreach (var custom in state.B30Layouts.Values) if (custom is not null) RemoveUnsupportedLayers(custom.Layers);
  theme.Images ??= new();
  theme.Fonts ??= new();
  // A built-in font is registered only if its file exists and the id is not already taken, so a
  // user entry with the same id wins.
  foreach ((string id, string name) in new[] { ("oxanium", "Oxanium"), ("orbitron", "Orbitron"), ("rajdhani", "Rajdhani") })
  {
   string file = $"appearance/builtin/fonts/{name}-Bold.ttf";
   if (!theme.Fonts.ContainsKey(id) && File.Exists(SafePath(file)))
    theme.Fonts[id] = new() { Id = id, File = file, Name = $"{name} · {(id == "oxanium" ? "切角数字（推荐）" : id == "orbitron" ? "几何数字" : "紧凑数字")}" };
  }
  // The return values are discarded. These calls only make Validate throw for image or font paths
  // outside Root.
  foreach (var image in theme.Images.Values) { SafePath(image.File); SafePath(image.OriginalFile); }
  foreach (var font in theme.Fonts.Values) SafePath(font.File);
 }
 static bool SupportedLayer(string key) =>
  key is "bg" or "art" or "name" or "rating" or "delta";
 private static void RemoveUnsupportedLayers(Dictionary<string, AppearanceLayer> layers)
 {
  if (layers is null) return;
  // Keys are copied to a list first, so removal does not happen while enumerating the dictionary's
  // own key collection.
  foreach (string key in new List<string>(layers.Keys)) if (!SupportedLayer(key)) layers.Remove(key);
 }
 /// <summary>
 /// A one-time upgrade gated by B30LayoutRevision. A layout counts as legacy only on exact schema-1
 /// defaults: infalsus style, 2270×1830, 5 columns, gap 18, header 17, and name, rating and art at
 /// fixed spots with scale 100. When it matches, a copy is kept under B30Layouts["infalsus"]. The
 /// active B30 then becomes a copy of a saved arc layout, or an arc layout derived from the legacy
 /// one. The revision is set to 1 either way, so other layouts are left alone and never rechecked.
 /// </summary>
 static void UpgradeDefaultB30Layout(AppearanceState state)
 {
  bool LegacyLayer(string key, double x, double y, double size) =>
   state.B30.TryGetValue(key, out var layer) && layer is not null && layer.X == x && layer.Y == y && layer.FontSize == size && layer.Scale == 100;
  // Deep-clones through a JSON round trip, so the stored and active layouts never share layer or
  // canvas objects.
  AppearanceB30Layout Copy(AppearanceB30Layout value) =>
   JsonSerializer.Deserialize<AppearanceB30Layout>(JsonSerializer.Serialize(value, JsonOptions), JsonOptions)!;
  if (state.B30LayoutRevision >= 1) return;
  state.B30Layouts ??= new();
  bool legacy = state.Canvas is not null && state.Canvas.TryGetValue("b30", out var canvas) && canvas is not null
   && canvas.B30Style == "infalsus" && canvas.Width == 2270 && canvas.Height == 1830 && canvas.Columns == 5 && canvas.Gap == 18 && canvas.HeaderHeight == 17
   && state.B30 is not null && LegacyLayer("name", 5, 17, 96) && LegacyLayer("rating", 49, 17, 128) && LegacyLayer("art", 82, 0, 0);
  if (legacy)
  {
   var previous = Copy(new AppearanceB30Layout { Layers = state.B30!, Canvas = state.Canvas!["b30"] });
   state.B30Layouts["infalsus"] = previous;
   // A saved arc layout is used only when both its canvas and its layers are present.
   if (state.B30Layouts.TryGetValue("arc", out var saved) && saved?.Canvas is not null && saved.Layers is not null)
   {
    var arc = Copy(saved);
    state.B30 = arc.Layers;
    state.Canvas["b30"] = arc.Canvas;
   }
   else
   {
    // The derived arc layout keeps the user's other settings, such as fonts, colors, opacity, the
    // bg layer and delta. It overwrites only the geometry, with arc defaults matching
    // DefaultB30Canvas and DefaultLayers(true). The card color changes only if it is still the old
    // default.
    var arc = Copy(previous);
    var arcCanvas = arc.Canvas;
    arcCanvas.Width = 1800;
    arcCanvas.Height = 3240;
    arcCanvas.Columns = 3;
    arcCanvas.Gap = 44;
    arcCanvas.HeaderHeight = 8;
    if (arcCanvas.CardColor == "#F1EDF9") arcCanvas.CardColor = "#F1F3FF";
    var art = arc.Layers["art"];
    art.X = 3;
    art.Y = 6;
    var name = arc.Layers["name"];
    name.X = 18;
    name.Y = 17;
    name.FontSize = 72;
    var rating = arc.Layers["rating"];
    rating.X = 68;
    rating.Y = 9;
    rating.FontSize = 48;
    state.B30 = arc.Layers;
    state.Canvas["b30"] = arcCanvas;
   }
   // Forces arc style in both branches, including a saved arc layout that stored another style.
   state.Canvas["b30"].B30Style = "arc";
  }
  state.B30LayoutRevision = 1;
 }
 /// <summary>
 /// Validates, writes a .tmp file, backs up the current file to .previous, and then moves the temp
 /// file over it. Current changes only after the file is written. Recording the new write time
 /// stops the next Poll from reloading this write.
 /// </summary>
 public static void Save(AppearanceTheme theme)
 { lock (Gate) { Validate(theme); string json = JsonSerializer.Serialize(theme, JsonOptions); string tmp = ThemePath + ".tmp"; File.WriteAllText(tmp, json); if (File.Exists(ThemePath)) File.Copy(ThemePath, ThemePath + ".previous", true); File.Move(tmp, ThemePath, true); Current = theme; _lastWrite = File.GetLastWriteTimeUtc(ThemePath); Interlocked.Increment(ref _generation); } }
 /// <summary>
 /// Any read, parse or validation failure propagates before Current changes. A file holding JSON
 /// null deserializes to null and is rejected by Validate.
 /// </summary>
 public static void Reload()
 { lock (Gate) { var t = JsonSerializer.Deserialize<AppearanceTheme>(File.ReadAllText(ThemePath), JsonOptions)!; Validate(t); Current = t; _lastWrite = File.GetLastWriteTimeUtc(ThemePath); Interlocked.Increment(ref _generation); } }
 /// <summary>
 /// Runs the cheap time check outside the lock. On failure it records the bad file's write time, so
 /// the same file is not retried on every poll until it changes again.
 /// </summary>
 public static void Poll()
 { if (File.Exists(ThemePath) && File.GetLastWriteTimeUtc(ThemePath) != _lastWrite) { try { Reload(); } catch (Exception ex) { Plugin.Logger.LogWarning($"[Appearance] 配置读取失败，沿用上一次有效样式: {ex.Message}"); _lastWrite = File.GetLastWriteTimeUtc(ThemePath); } } }
 /// <summary>
 /// The "art" target reads State.Art and any other target reads State.Bg. "gradient" gives null,
 /// and "custom" looks up theme.Images by target. Any other id maps to a jacket file, for example
 /// Art "mirinae" gives Root/jacket/mirinae.png. An id escaping Root makes SafePath throw.
 /// </summary>
 public static string? ImageFile(string target, AppearanceTheme theme)
 {
  string id = target == "art" ? theme.State.Art : theme.State.Bg;
  if (id == "gradient") return null;
  if (id == "custom")
  {
   if (!theme.Images.TryGetValue(target, out var custom)) return null;
   return SafePath(custom.File);
  }
  return SafePath($"jacket/{id}.png");
 }
}

/*
 * Renders streaming overlay frames, best-30 score sheets and completion tables with GDI+ through
 * P/Invoke, and either returns bitmap handles or writes image files. Overlay, B30 and completion
 * rendering each lock a RenderContext, install it for the calling thread through RenderScope, and
 * call Ready. Ready starts GDI+ once and empties that context's image, font and glyph caches when
 * the theme's resource key changes. Drawing helpers such as Fill, Polygon, Text and DrawImage find
 * their caches through Context, so they belong inside such a scope; outside one they use the
 * overlay context. Source images can be reduced to thumbnails in a disk cache named by a content
 * hash, then held in memory under a byte budget with least-recently-used eviction. Private font
 * files are registered with GDI under a reference count shared by every context.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace DorraVik;

public static class AppearanceRenderer
{
    /// <summary>
    /// Per-thread current context. Each thread sees only the scope it opened, so an export on one
    /// thread and an overlay render on another never swap caches; null means OverlayContext.
    /// </summary>
    [ThreadStatic] static RenderContext? _context;
    /// <summary>
    /// Guards _token so GdiplusStartup runs at most once, whether Ready or PreparePreviewImage
    /// reaches it first.
    /// </summary>
    static readonly object StartupGate = new();
    static readonly object FontRegistrationGate = new();
    /// <summary>
    /// Registration count per font file across all contexts. Keys ignore case, so two spellings of
    /// one path that differ only in case share a single count.
    /// </summary>
    static readonly Dictionary<string, int> FontRegistrations = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Memory budget for decoded thumbnails per context, counted as width × height × 4 bytes. A 768
    /// × 768 thumbnail costs 2,359,296 bytes, so three fit before the fourth forces an eviction.
    /// </summary>
    const int PreviewImageBudget = 8 * 1024 * 1024;
    /// <summary>
    /// Pixel format code passed to every bitmap creation and clone here, so frames, thumbnails and
    /// scratch scenes share one layout.
    /// </summary>
    const int PixelArgb = 2498570;
    /// <summary>
    /// Caps both the size of a single cached export PNG and the total held in Exports.
    /// </summary>
    const int ExportCacheBudget = 8 * 1024 * 1024;
    /// <summary>
    /// Serialises every read, write and trim of the thumbnail directories across threads. Monitor
    /// locks are reentrant, so PreviewImage can hold it while PreparePreviewImage takes it again.
    /// </summary>
    static readonly object PreviewDiskGate = new();
    /// <summary>
    /// Lock for the overlay context. It is also handed to OverlayContext as its Gate, so
    /// OverlayFrame and OverlayDeltaFrame lock the same object.
    /// </summary>
    static readonly object Gate = new();
    /// <summary>
    /// GDI+ startup token. Zero means startup has not yet succeeded.
    /// </summary>
    static nint _token;
    /// <summary>
    /// These four static collections belong to OverlayContext only. The export and preview contexts
    /// build their own through the parameterless RenderContext constructor.
    /// </summary>
    static readonly Dictionary<string, nint> Images = new(StringComparer.OrdinalIgnoreCase);
    static readonly Dictionary<string, (nint Family, nint Collection)> Families = new();
    static readonly Dictionary<nint, Dictionary<char, bool>> Glyphs = new();
    static readonly HashSet<string> PrivateGdiFonts = new(StringComparer.OrdinalIgnoreCase);
    static readonly RenderContext OverlayContext = new(Gate, Images, Families, Glyphs, PrivateGdiFonts);
    /// <summary>
    /// Export and preview rendering each get a separate lock and caches, so a preview can run while
    /// a full export runs on another thread. Preview = true sends every image through the thumbnail
    /// cache.
    /// </summary>
    static readonly RenderContext ExportContext = new();
    static readonly RenderContext PreviewContext = new() { Preview = true };
    /// <summary>
    /// Falls back to OverlayContext when no RenderScope is open on this thread.
    /// </summary>
    static RenderContext Context => _context ?? OverlayContext;
    /// <summary>
    /// Rendered export PNGs keyed only by the jackets flag, so at most two are held. Each entry's
    /// Key must match the full layout key before its bytes are reused.
    /// </summary>
    static readonly Dictionary<bool, CachedExport> Exports = new();
    /// <summary>
    /// The localised title feeds both the export cache key and the drawn card, so a change in title
    /// language invalidates a cached export.
    /// </summary>
    static string ChartTitle(string id, AppearanceTheme theme) => SongLocalization.Title(
        id,
        SongInfoCache.GetBaseName(id),
        SongInfoCache.GetName(id),
        theme.State.TitleLanguage);
    static string ChartArtist(string id, AppearanceTheme theme) => SongLocalization.Artist(
        id,
        SongInfoCache.GetBaseName(id),
        SongInfoCache.GetArtist(id),
        theme.State.TitleLanguage);
    /// <summary>
    /// Joins the store root, art and background selections and every image and font file into one
    /// string, such as root|art|bg|bg:file|… . When Ready sees a different key, cached handles may
    /// refer to files that are no longer selected, so it clears the context.
    /// </summary>
    static string ResourceKey(AppearanceTheme theme)
    {
        var value = new StringBuilder(AppearanceStore.Root).Append('|')
            .Append(theme.State.Art).Append('|').Append(theme.State.Bg);
        foreach (var item in theme.Images) value.Append('|')
            .Append(item.Key).Append(':').Append(item.Value.File);
        foreach (var item in theme.Fonts) value.Append('|')
            .Append(item.Key).Append(':').Append(item.Value.File);
        return value.ToString();
    }

    /// <summary>
    /// Releases every GDI+ handle the context holds: bitmaps, cloned font families and private
    /// collections. It also drops one font registration per file, then empties the caches. Ready
    /// passes clearPreviews = false for the preview context, keeping its thumbnails, which are
    /// keyed by file stamp and need no theme check.
    /// </summary>
    static void ClearContext(RenderContext context, bool clearPreviews = true)
    {
        foreach (var image in context.Images.Values) DisposeBitmap(image);
        context.Images.Clear();
        foreach (var family in context.Families.Values)
        {
            if (family.Family != nint.Zero) GdipDeleteFontFamily(family.Family);
            var collection = family.Collection;
            // The tuple field cannot be passed by ref, so it is copied to a local for the native
            // delete call.
            if (collection != nint.Zero) GdipDeletePrivateFontCollection(ref collection);
        }
        context.Families.Clear();
        context.Glyphs.Clear();
        // Each context registered each file once (see FontFamily), so one release per file here
        // keeps the shared count balanced. Another context that still uses the font keeps it
        // registered.
        foreach (var file in context.PrivateFonts) ReleasePrivateFont(file);
        context.PrivateFonts.Clear();
        if (clearPreviews) ClearPreviewImages(context);
    }

    /// <summary>
    /// Resets the byte total and OriginalSizes along with the bitmaps, so budget accounting starts
    /// again from zero.
    /// </summary>
    static void ClearPreviewImages(RenderContext context)
    {
        foreach (var entry in context.Previews.Values) DisposeBitmap(entry.Image);
        context.Previews.Clear();
        context.OriginalSizes.Clear();
        context.PreviewBytes = 0;
    }

    /// <summary>
    /// The key must be present, because the indexer throws otherwise. The handle leaves
    /// OriginalSizes before disposal, so a later bitmap that reuses the same handle value cannot
    /// pick up stale dimensions.
    /// </summary>
    static void RemovePreview(RenderContext context, string file)
    {
        var entry = context.Previews[file];
        context.Previews.Remove(file);
        context.OriginalSizes.Remove(entry.Image);
        context.PreviewBytes -= entry.Bytes;
        DisposeBitmap(entry.Image);
    }

    /// <summary>
    /// Only the first registration of a file calls GDI; later calls only raise the count. When GDI
    /// returns zero, nothing is recorded, so the next call retries, and ReleasePrivateFont finds no
    /// entry and does nothing.
    /// </summary>
    static void RegisterPrivateFont(string file)
    {
        lock (FontRegistrationGate)
        {
            if (FontRegistrations.TryGetValue(file, out var count))
            {
                FontRegistrations[file] = count + 1;
                return;
            }
            // The same flag value is passed to the removal call in ReleasePrivateFont, so the
            // registration and removal match.
            if (AddFontResourceExW(file, 0x10, nint.Zero) > 0) FontRegistrations[file] = 1;
        }
    }

    static void ReleasePrivateFont(string file)
    {
        lock (FontRegistrationGate)
        {
            if (!FontRegistrations.TryGetValue(file, out var count)) return;
            // Only the last release, with the count falling from 1, removes the font from GDI.
            if (count > 1) FontRegistrations[file] = count - 1;
            else
            {
                FontRegistrations.Remove(file);
                RemoveFontResourceExW(file, 0x10, nint.Zero);
            }
        }
    }
    /// <summary>
    /// Returns a thumbnail bitmap that the context cache owns, so callers must not dispose it. A
    /// positive limit comes from SourceImageLimit and selects the completion-thumbnail directory.
    /// Zero takes the size from PreviewLimit. A cached entry is reused only when both the file's
    /// write time and the limit match; otherwise it is evicted and rebuilt.
    /// </summary>
    static nint PreviewImage(string file, int limit = 0)
    {
        var completionThumbnail = limit > 0;
        if (limit == 0) limit = PreviewLimit(file);
        var context = Context;
        var stamp = File.GetLastWriteTimeUtc(file).Ticks;
        if (context.Previews.TryGetValue(file, out var entry))
        {
            if (entry.Stamp == stamp && entry.Limit == limit)
            {
                // Each hit takes a new, higher counter value. The eviction loop below removes the
                // entry with the lowest value, which gives least-recently-used order.
                entry.Used = ++context.UseCounter;
                return entry.Image;
            }
            RemovePreview(context, file);
        }
        // Separate directories mean the 256-pixel completion thumbnails and the path-sized
        // thumbnails are trimmed independently and cannot evict each other on disk.
        var cacheDirectory = Path.Combine(AppearanceStore.Root, "appearance", "cache",
            completionThumbnail ? "completion-thumbnails" : "thumbnails");
        PreviewFile? preview;
        nint image;
        // Loaded under the disk gate, so another thread's trim cannot delete the thumbnail between
        // finding it and reading it.
        lock (PreviewDiskGate)
        {
            preview = PreparePreviewImage(file, cacheDirectory, limit);
            // A missing or unreadable source returns zero. An unreadable cached PNG also yields
            // zero from LoadPreviewBitmap below.
            if (preview == null) return nint.Zero;
            image = LoadPreviewBitmap(preview.File);
        }
        if (image == nint.Zero) return nint.Zero;
        try
        {
            GdipGetImageWidth(image, out var width);
            GdipGetImageHeight(image, out var height);
            // The unsigned product is computed in a checked context, so an overflow throws instead
            // of wrapping to a small value. A 160 × 160 thumbnail gives 102,400 bytes.
            var bytes = checked((int)(width * height * 4));
            // Evicts least-recently-used entries until the new image fits or the cache is empty.
            // An image larger than the whole budget empties the cache and is still stored.
            while (context.PreviewBytes + bytes > PreviewImageBudget && context.Previews.Count > 0)
            {
                string? oldest = null;
                var used = long.MaxValue;
                foreach (var item in context.Previews)
                    if (item.Value.Used < used)
                    {
                        used = item.Value.Used;
                        oldest = item.Key;
                    }
                RemovePreview(context, oldest!);
            }
            context.Previews[file] = new PreviewImageEntry
            {
                Image = image,
                Stamp = stamp,
                Used = ++context.UseCounter,
                Bytes = bytes,
                Limit = limit
            };
            // Records the source's full dimensions, not the thumbnail's, so DrawImage can scale
            // crop rectangles from source pixels back down to thumbnail pixels.
            context.OriginalSizes[image] = (preview.Width, preview.Height);
            context.PreviewBytes += bytes;
            var result = image;
            // Zeroing the local hands ownership to the cache: the finally disposes only when an
            // exception leaves the bitmap unstored.
            image = nint.Zero;
            return result;
        }
        finally
        {
            DisposeBitmap(image);
        }
    }
    static nint LoadPreviewBitmap(string file)
    {
        // A decoder handle may reserve its source file on some
        // Windows/GDI+ combinations. Clone only the small pixel area,
        // then close it so the source image remains replaceable.
        if (GdipCreateBitmapFromFile(file, out var source) != 0) return nint.Zero;
        try
        {
            GdipGetImageWidth(source, out var width);
            GdipGetImageHeight(source, out var height);
            // The clone copies the full decoded area. If it fails, Check throws, and the finally
            // still frees the decoder handle.
            Check(GdipCloneBitmapAreaI(0, 0, (int)width, (int)height, PixelArgb, source, out var clone), "preview detach");
            return clone;
        }
        finally
        {
            DisposeBitmap(source);
        }
    }
    /// <summary>
    /// A path with a jacket directory segment gets a 160-pixel longest edge; every other path gets
    /// 768.
    /// </summary>
    static int PreviewLimit(string file) =>
        file.IndexOf($"{Path.DirectorySeparatorChar}jacket{Path.DirectorySeparatorChar}",
            StringComparison.OrdinalIgnoreCase) >= 0 ? 160 : 768;

    /// <summary>
    /// Builds or reuses a scaled PNG whose name is the SHA-256 hex of path, write ticks, length,
    /// limit and a trailing constant, so any change to the source or limit produces a new name. Old
    /// files are left for TrimPreviewFiles. The JSON beside the PNG records the source's original
    /// width and height. Returns null when the source is missing or GDI+ cannot load it.
    /// </summary>
    static PreviewFile? PreparePreviewImage(string file, string directory, int limit)
    {
        var source = new FileInfo(file);
        if (!source.Exists) return null;
        var fingerprint = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(
            $"{file}|{source.LastWriteTimeUtc.Ticks}|{source.Length}|{limit}|1"))).ToLowerInvariant();
        var output = Path.Combine(directory, $"b30-{fingerprint}.png");
        var meta = output + ".json";
        lock (PreviewDiskGate)
        {
            // Reuse needs both files and positive stored dimensions. Malformed JSON is swallowed
            // and the thumbnail is regenerated; other I/O exceptions propagate to the caller.
            if (File.Exists(output) && File.Exists(meta))
                try
                {
                    var existing = System.Text.Json.JsonSerializer.Deserialize<PreviewFile>(File.ReadAllText(meta))!;
                    if (existing.Width > 0 && existing.Height > 0)
                    {
                        // The returned path is always the computed output name, whatever the JSON
                        // holds.
                        existing.File = output;
                        return existing;
                    }
                }
                catch (System.Text.Json.JsonException) { }
            Directory.CreateDirectory(directory);
            // GDI+ may not be started yet, because PreparePreviewCache calls this without going
            // through Ready.
            lock (StartupGate)
            {
                if (_token == nint.Zero)
                {
                    StartupInput startup = new() { Version = 1 };
                    Check(GdiplusStartup(out _token, ref startup, nint.Zero), "GDI+ startup");
                }
            }
            if (GdipCreateBitmapFromFile(file, out var bitmap) != 0) return null;
            nint scaled = nint.Zero;
            try
            {
                GdipGetImageWidth(bitmap, out var width);
                GdipGetImageHeight(bitmap, out var height);
                // Never enlarges the image. A 1200 × 800 source with limit 768 gives scale 0.64
                // and a 768 × 512 thumbnail. A 100 × 50 source with limit 160 keeps scale 1.
                // Math.Max(1, …) keeps extreme aspect ratios from rounding a side to zero.
                var scale = Math.Min(1d, limit / (double)Math.Max(width, height));
                var scaledWidth = Math.Max(1, (int)Math.Round(width * scale));
                var scaledHeight = Math.Max(1, (int)Math.Round(height * scale));
                scaled = Bitmap(scaledWidth, scaledHeight, out var graphics);
                try { Check(GdipDrawImageRectI(graphics, bitmap, 0, 0, scaledWidth, scaledHeight), "preview image"); }
                finally { GdipDeleteGraphics(graphics); }
                // The save goes to a temporary name and is then moved over the output, so a
                // concurrent reader never opens a half-written PNG. The JSON is written only
                // afterwards, and reuse requires it, so a PNG left without JSON is regenerated.
                var temporary = output + ".tmp";
                var png = Png;
                Check(GdipSaveImageToFile(scaled, temporary, ref png, nint.Zero), "preview cache");
                File.Move(temporary, output, true);
                PreviewFile result = new()
                {
                    File = output,
                    Width = width,
                    Height = height
                };
                File.WriteAllText(meta, System.Text.Json.JsonSerializer.Serialize(result));
                // The directory is trimmed after every new write, while the disk gate is still
                // held.
                TrimPreviewFiles(directory);
                return result;
            }
            finally
            {
                DisposeBitmap(scaled);
                DisposeBitmap(bitmap);
            }
        }
    }

    /// <summary>
    /// Counts only b30-*.png files, not their JSON, against a 16 MiB ceiling, and deletes the
    /// oldest by write time until the total fits. The length check of 72 is "b30-" (4) plus 64 hex
    /// characters plus ".png" (4), so only hash-named thumbnails are removed. A file that cannot be
    /// deleted is skipped without lowering the total.
    /// </summary>
    static void TrimPreviewFiles(string directory)
    {
        const long maximum = 16L * 1024 * 1024;
        var files = new List<FileInfo>();
        long size = 0;
        foreach (var info in Directory.GetFiles(directory, "b30-*.png").Select(file => new FileInfo(file)))
        {
            files.Add(info);
            size += info.Length;
        }
        files.Sort((a, b) => a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc));
        foreach (var image in files)
        {
            if (size <= maximum) return;
            if (image.Name.Length != 72) continue;
            try
            {
                var imageSize = image.Length;
                image.Delete();
                size -= imageSize;
                var meta = image.FullName + ".json";
                if (File.Exists(meta)) File.Delete(meta);
            }
            catch (IOException) { }
        }
    }

    /// <summary>
    /// Builds thumbnails ahead of time for every PNG directly inside jacket and appearance/builtin,
    /// plus every image resource named in theme.json that resolves inside root. Returns how many
    /// files yielded a thumbnail, counting reused ones. It writes under the given root's thumbnail
    /// directory, which is the directory PreviewImage uses for path-sized thumbnails only when the
    /// root matches AppearanceStore.Root.
    /// </summary>
    public static int PreparePreviewCache(string root)
    {
        root = Path.GetFullPath(root);
        var cacheDirectory = Path.Combine(root, "appearance", "cache", "thumbnails");
        var images = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var folder in new[] { "jacket", "appearance/builtin" })
        {
            var directory = Path.Combine(root, folder);
            // GetFiles without a search option reads only the top level, so subfolders are not
            // scanned.
            if (Directory.Exists(directory)) foreach (var file in Directory.GetFiles(directory, "*.png")) images.Add(file);
        }

        var themeFile = Path.Combine(root, "appearance", "theme.json");
        if (File.Exists(themeFile))
            foreach (var resource in System.Text.Json.JsonSerializer
                .Deserialize<AppearanceTheme>(File.ReadAllText(themeFile), AppearanceStore.JsonOptions)!.Images.Values)
            {
                // GetFullPath resolves ".." before the prefix test. With root C:\a, the resource
                // ..\b.png becomes C:\b.png and is rejected.
                var file = Path.GetFullPath(Path.Combine(root, resource.File));
                if (file.StartsWith(root + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase) && File.Exists(file))
                    images.Add(file);
            }

        var generated = 0;
        foreach (var file in images)
            if (PreparePreviewImage(file, cacheDirectory, PreviewLimit(file)) != null) generated++;
        return generated;
    }

    /// <summary>
    /// Renders through the preview context into a file. The width is clamped to 400–1200, the
    /// theme's own jacket setting is used, and the timestamp is the current time.
    /// </summary>
    public static bool PreviewB30(string file, string name, double rating, List<ChartRating> charts,
        AppearanceTheme theme, int maximumWidth = 1000) =>
        SaveB30(file, name, rating, charts, theme.State.B30Jackets,
            DateTimeOffset.Now, theme, Math.Clamp(maximumWidth, 400, 1200));

    /// <summary>
    /// Starts GDI+ if needed, then checks whether the current context still matches this theme. A
    /// matching store generation with the same theme instance returns at once. Otherwise only a
    /// changed resource key clears cached handles, and the export context also empties Exports. The
    /// generation and theme are recorded either way, so the next call with the same theme returns
    /// early.
    /// </summary>
    static void Ready(AppearanceTheme theme)
    {
        lock (StartupGate)
        {
            if (_token == nint.Zero)
            {
                StartupInput startup = new() { Version = 1 };
                Check(GdiplusStartup(out _token, ref startup, nint.Zero), "GDI+ startup");
            }
        }
        var context = Context;
        if (context.Generation == AppearanceStore.Generation && ReferenceEquals(context.Theme, theme)) return;
        var key = ResourceKey(theme);
        if (context.Resources != key)
        {
            // The preview context keeps its thumbnails, and the overlay and export contexts drop
            // theirs.
            ClearContext(context, !context.Preview);
            if (context == ExportContext) Exports.Clear();
            context.Resources = key;
        }
        context.Generation = AppearanceStore.Generation;
        context.Theme = theme;
    }
    /// <summary>
    /// Zero is the only success status. Any other status becomes an exception naming the operation
    /// and the numeric code.
    /// </summary>
    static void Check(int status, string operation)
    {
        if (status != 0) throw new InvalidOperationException($"{operation} failed: {status}");
    }
    public static void DisposeBitmap(nint image) { if (image != nint.Zero) GdipDisposeImage(image); }
    /// <summary>
    /// Parses hex digits after any leading '#', keeps the low 24 bits, and puts the alpha fraction,
    /// scaled and clamped to 0–255, in the top byte. For "#A8D6E4" at alpha 0.035, 255 × 0.035 =
    /// 8.925 truncates to 8, giving 0x08A8D6E4. Null, empty or unparsable input returns fallback
    /// unchanged, ignoring alpha.
    /// </summary>
    static int Color(string? hex, double alpha = 1, int fallback = unchecked((int)0xFFF1EDF9))
    {
        if (string.IsNullOrEmpty(hex)) return fallback;
        return int.TryParse(hex.TrimStart('#'), NumberStyles.HexNumber, null, out var value)
            ? (Math.Clamp((int)(255 * alpha), 0, 255) << 24) | (value & 0xFFFFFF) : fallback;
    }
    /// <summary>
    /// Each call creates and releases its own brush, and Stroke and Lines do the same with a pen,
    /// so no GDI+ object outlives the call.
    /// </summary>
    static void Fill(nint g, Rect r, int color)
    {
        GdipCreateSolidFill(color, out var brush);
        try { GdipFillRectangle(g, brush, r.X, r.Y, r.W, r.H); }
        finally { GdipDeleteBrush(brush); }
    }
    static void Stroke(nint g, Rect r, int color, float width)
    {
        GdipCreatePen1(color, width, 2, out var pen);
        try { GdipDrawRectangle(g, pen, r.X, r.Y, r.W, r.H); }
        finally { GdipDeletePen(pen); }
    }
    /// <summary>
    /// A positive stroke width outlines the polygon; zero, the default, fills it.
    /// </summary>
    static void Polygon(nint g, Point[] points, int color, float stroke = 0)
    {
        GdipCreatePath(0, out var path);
        try
        {
            GdipAddPathPolygon(path, points, points.Length);
            if (stroke > 0)
            {
                GdipCreatePen1(color, stroke, 2, out var pen);
                try { GdipDrawPath(g, pen, path); }
                finally { GdipDeletePen(pen); }
            }
            else
            {
                GdipCreateSolidFill(color, out var brush);
                try { GdipFillPath(g, brush, path); }
                finally { GdipDeleteBrush(brush); }
            }
        }
        finally { GdipDeletePath(path); }
    }
    static void Lines(nint g, int color, float width, params Point[] points)
    {
        GdipCreatePen1(color, width, 2, out var pen);
        try { GdipDrawLines(g, pen, points, points.Length); }
        finally { GdipDeletePen(pen); }
    }
    /// <summary>
    /// The corner cut is the smallest of 12, w/20 and h/7. At 420 × 88 it is 12; at 200 × 40 it is
    /// 5.71. The outline has a shallower top-right cut (0.65 of cut), a full bottom-right cut, a
    /// square bottom-left corner and a cut top-left. Inset pulls the edges inward so a stroke stays
    /// inside the bitmap.
    /// </summary>
    static Point[] HudShape(int w, int h, float inset = 0)
    {
        var cut = Math.Min(12, Math.Min(w / 20f, h / 7f));
        return [new Point(cut, inset), new Point(w - cut * 0.65f - inset, inset),
            new Point(w - inset, cut * 0.65f), new Point(w - inset, h - cut),
            new Point(w - cut, h - inset), new Point(inset, h - inset), new Point(inset, cut)];
    }
    /// <summary>
    /// The clip stays in force on the graphics after the temporary path is deleted.
    /// </summary>
    static void HudClip(nint g, int w, int h)
    {
        GdipCreatePath(0, out var path);
        var outer = HudShape(w, h);
        try { GdipAddPathPolygon(path, outer, outer.Length); GdipSetClipPath(g, path, 0); }
        finally { GdipDeletePath(path); }
    }
    /// <summary>
    /// A hidden background layer draws nothing. A user background image goes through the generic
    /// Background path. Otherwise a gradient and angular shapes are drawn, laid out on a 420 × 88
    /// design: at 840 × 176 the scale is 2, so every offset doubles.
    /// </summary>
    static void HudBackground(nint g, AppearanceTheme theme, int w, int h)
    {
        var layers = theme.State.Overlay;
        if (!layers["bg"].Visible) return;
        // A user photo intentionally replaces the synthetic INFALSUS scene.
        if (AppearanceStore.ImageFile("bg", theme) != null)
        {
            Background(g, theme, layers, w, h);
            return;
        }

        var opacity = layers["bg"].Opacity / 100.0;
        Rect full = new(0, 0, w, h);
        GdipCreateLineBrushFromRect(ref full, Color("#192932", opacity), Color("#101923", opacity), 0, 0, out var brush);
        try { GdipFillRectangle(g, brush, 0, 0, w, h); }
        finally { GdipDeleteBrush(brush); }

        // Taking the smaller ratio keeps shapes in proportion when the frame's aspect differs from
        // 420:88.
        var scale = Math.Min(w / 420f, h / 88f);
        var cut = 12 * scale;
        // Two quiet angular sashes, matching the reference HUD asset without
        // adding another editable layer to Custom Image Studio.
        Polygon(g, [new Point(46 * scale, 0), new Point(115 * scale, 0), new Point(40 * scale, h), new Point(0, h), new Point(0, 53 * scale)],
            Color("#A8D6E4", opacity * 0.035), 0);
        Polygon(g, [new Point(190 * scale, 0), new Point(228 * scale, 0), new Point(153 * scale, h), new Point(115 * scale, h)],
            Color("#000711", opacity * 0.15), 0);
        Polygon(g, [new Point(0, cut + 2 * scale), new Point(7 * scale, 5 * scale), new Point(7 * scale, 35 * scale), new Point(0, 42 * scale)],
            Color("#95EDF7", opacity * 0.55), 0);

        var art = layers["art"];
        if (art.Visible)
        {
            // Layer X is a percentage of width, so art.X = 60 on a 420-pixel frame puts artLeft at
            // 252.
            var artLeft = (float)(w * art.X / 100);
            Polygon(g, [new Point(artLeft - 11 * scale, 0), new Point(w, 0), new Point(w, h), new Point(artLeft - 43 * scale, h)],
                Color(theme.State.Accent, opacity * 0.11), 0);
            GdipSaveGraphics(g, out var diamondState);
            // Clipping to the region right of the art edge keeps the grid lines behind the art
            // only.
            GdipSetClipRect(g, Math.Max(0, artLeft - 27 * scale), 0, w, h, 1);
            try
            {
                // A step of at least 6 pixels keeps the grid from turning into a solid fill on
                // small frames.
                var step = Math.Max(6f, 10 * scale);
                for (var x = artLeft - 27 * scale; x < w; x += step)
                    Lines(g, Color("#8CD8EB", opacity * .045), .65f, new Point(x, 0), new Point(x, h));
                for (var y = step; y < h; y += step)
                    Lines(g, Color("#8CD8EB", opacity * .045), .65f, new Point(artLeft - 27 * scale, y), new Point(w, y));
            }
            finally { GdipRestoreGraphics(g, diamondState); }
        }

        var name = layers["name"];
        var rating = layers["rating"];
        // The divider is drawn only when both blocks are visible and the rating starts more than
        // 25 percentage points to the right of the name.
        if (name.Visible && rating.Visible && rating.X - name.X > 25)
        {
            // Reference divider states that the player block does not claim the
            // score column. Its horizontal position remains editable.
            var divider = (float)(w * rating.X / 100) - 10 * scale;
            Lines(g, Color("#B3DCE6", opacity * .18), .7f, new Point(divider, 14 * scale), new Point(divider, h - 16 * scale));
            Fill(g, new(divider - 1, 14 * scale, 2, 3 * scale), Color("#A2DFEB", opacity * .6));
        }
    }
    /// <summary>
    /// Draws the outline, corner brackets and accent rule over the finished header. The line weight
    /// is at least 1 pixel, so the frame stays visible on small overlays.
    /// </summary>
    static void HudFrame(nint g, AppearanceTheme theme, int w, int h)
    {
        var scale = Math.Min(w / 420f, h / 88f);
        var weight = Math.Max(1f, .9f * scale);
        Polygon(g, HudShape(w, h, 1), Color("#95CCDA", .3), weight);
        Lines(g, Color("#9AEAF5", .78), weight, new(2, 32 * scale), new(2, 13 * scale), new(13 * scale, 2), new(43 * scale, 2));
        Lines(g, Color("#8ACDD9", .5), weight, new(21 * scale, h - 2), new(2, h - 2), new(2, h - 20 * scale));
        Lines(g, Color("#B5F2F7", .85), weight, new(w - 24 * scale, 2), new(w - 9 * scale, 2), new(w - 2, 9 * scale), new(w - 2, 26 * scale));
        Lines(g, Color("#96DBE7", .75), weight, new(w - 2, h - 26 * scale), new(w - 2, h - 13 * scale),
            new(w - 13 * scale, h - 2), new(w - 33 * scale, h - 2));
        Lines(g, Color("#75D8EB", .6), Math.Max(1, scale), new(51 * scale, 1), new(w * .7f, 1));
        Lines(g, Color(theme.State.Accent, .85), Math.Max(1, scale), new(w * .7f, 1), new(w - 25 * scale, 1));
        for (var index = 0; index < 3; index++)
            Fill(g, new(17 * scale + index * 7 * scale, h - 7 * scale, 4 * scale, 1.3f * scale), Color("#9CD8E4", .45 - index * .1));
        var art = theme.State.Overlay["art"];
        // The art-edge accents appear only when the art starts right of the middle.
        if (art.Visible && art.X > 50)
        {
            var artLeft = (float)(w * art.X / 100);
            Lines(g, Color("#C0EFF8", .3), weight, new(artLeft - 11 * scale, 2), new(artLeft - 17 * scale, 16 * scale));
            Lines(g, Color(theme.State.Accent, .7), weight, new(artLeft - 33 * scale, h - 14 * scale), new(artLeft - 39 * scale, h - 2), new(artLeft - 22 * scale, h - 2));
        }
    }
    /// <summary>
    /// Draws the difficulty-coloured frame and optional glow around a jacket, then packs grade and
    /// clear badges into the bottom-right corner, right to left. With a 180-pixel jacket, scale is
    /// 1: a three-letter grade takes 58, a clear badge 38 and the gap 3, so the clear badge starts
    /// at X + 180 − 3 − 58 − 38 − 3 = X + 78. With includeGrade false, the clear mark is drawn
    /// wider in the style from ArcClearMark.
    /// </summary>
    static void JacketBadges(nint g, Rect jacket, ChartRating chart, AppearanceCanvas canvas,
        AppearanceTheme theme, bool includeGrade = true)
    {
        var clear = canvas.JacketClearStates ? ChartBadge.Clear(chart) : "";
        var clearColor = ChartBadge.ClearColor(chart);
        var scale = Math.Clamp(jacket.W / 180f, .55f, 2.8f);
        var inset = 3 * scale;
        var difficulty = ChartBadge.DifficultyColor(chart.Difficulty);
        Rect frame = new(jacket.X + 1, jacket.Y + 1, jacket.W - 2, jacket.H - 2);
        if (canvas.JacketGlow > 0)
        {
            var glow = canvas.JacketGlow / 100;
            foreach (var pass in new[] { (14f, .05), (10f, .08), (6f, .14), (3f, .5) })
                Stroke(g, frame, Color(difficulty, pass.Item2 * glow), pass.Item1 * scale);
        }
        Stroke(g, frame, Color(difficulty, .95), 1.5f * scale);
        // This returns only when no grade will be drawn and there is no clear state. With grades
        // on and an empty clear, drawing continues to the grade badge.
        if (!canvas.JacketGrades || !includeGrade)
            if (clear.Length == 0) return;

        var wideBadge = !includeGrade;
        var height = (wideBadge ? 40 : 27) * scale;
        var gradeWidth = canvas.JacketGrades && includeGrade ? ((ChartBadge.Grade(chart.Score).Length == 3 ? 58 : 47) * scale) : 0f;
        var clearWidth = clear.Length > 0 ? (wideBadge ? 64 : 38) * scale : 0f;
        var gap = gradeWidth > 0 && clearWidth > 0 ? 3 * scale : 0f;
        var left = jacket.X + jacket.W - inset - gradeWidth - clearWidth - gap;
        var y = jacket.Y + jacket.H - inset - height;
        if (clearWidth > 0)
        {
            Rect clearBadge = new(left, y, clearWidth, height);
            if (wideBadge) ArcClearMark(g, clearBadge, clear, scale * 1.15f, theme);
            else
            {
                Fill(g, clearBadge, Color("#191223", .94));
                Stroke(g, clearBadge, Color(clearColor, .85), scale);
                Text(g, clear, clearBadge, 16 * scale, "geometric", Color(clearColor), theme,
                    true, false, false, false, true, false, false, true, true);
            }
            left += clearWidth + gap;
        }
        if (gradeWidth > 0)
        {
            Fill(g, new(left, y, gradeWidth, height), Color("#101421", .94));
            Fill(g, new(left, y + height - 2 * scale, gradeWidth, 2 * scale), Color(ChartBadge.GradeColor(chart.Score), .8));
            Text(g, ChartBadge.Grade(chart.Score), new(left + 6 * scale, y + 2 * scale, gradeWidth - 7 * scale, height - 2 * scale), 18 * scale,
                "geometric", Color(ChartBadge.GradeColor(chart.Score)), theme, true, false, false, false, false, false, false, false, false);
        }
    }

    /// <summary>
    /// Returns zero for a null, empty or missing path. In the preview context, or with a
    /// SourceImageLimit, the thumbnail cache owns the result. Otherwise retain = true stores the
    /// handle, including a zero from a failed load, which is not retried until the context clears;
    /// retain = false makes the caller the owner through owned.
    /// </summary>
    static nint Image(string? file, bool retain, out bool owned)
    {
        owned = false;
        if (string.IsNullOrEmpty(file) || !File.Exists(file)) return nint.Zero;
        if (Context.Preview || Context.SourceImageLimit > 0) return PreviewImage(file, Context.SourceImageLimit);
        var cache = Context.Images;
        if (cache.TryGetValue(file, out var existing)) return existing;
        if (GdipCreateBitmapFromFile(file, out var image) != 0) image = nint.Zero;
        if (retain) cache[file] = image;
        else owned = image != nint.Zero;
        return image;
    }
    /// <summary>
    /// Resolves a family for a font key and caches the result by key, even when it is a fallback. A
    /// theme font file, or the bundled file for the medal key, is loaded into a private collection
    /// and its first family cloned. When no family comes out, a chain of system family names is
    /// tried, ending with a final default.
    /// </summary>
    static nint FontFamily(string key, AppearanceTheme theme)
    {
        key ??= "geometric";
        var cache = Context.Families;
        if (cache.TryGetValue(key, out var existing)) return existing.Family;
        nint family = nint.Zero;
        nint collection = nint.Zero;
        var file = theme.Fonts.TryGetValue(key, out var resource) ? AppearanceStore.SafePath(resource.File) : null;
        // The medal glyph is not a reliable system font, so always prefer the
        // explicit bundled asset over a stale persisted custom override.
        if (key == "completion-medal")
            file = AppearanceStore.SafePath("appearance/builtin/fonts/DorraVikCompletionSeal.ttf");
        if (file is not null && File.Exists(file) && GdipNewPrivateFontCollection(out collection) == 0
            && GdipPrivateAddFontFile(collection, file) == 0)
        {
            var familyList = new nint[1];
            // The clone lets the family handle be deleted separately from the collection;
            // ClearContext deletes both.
            if (GdipGetFontCollectionFamilyList(collection, 1, familyList, out var found) == 0 && found > 0)
                GdipCloneFontFamily(familyList[0], out family);
            // HashSet.Add returns false when this context already holds the file, so each context
            // registers it with GDI only once.
            if (Context.PrivateFonts.Add(file)) RegisterPrivateFont(file);
        }
        if (family == nint.Zero)
        {
            // A collection that yielded no family is deleted at once, so only useful collections
            // stay cached.
            if (collection != nint.Zero) { GdipDeletePrivateFontCollection(ref collection); collection = nint.Zero; }
            GdipCreateFontFamilyFromName(key == "completion-medal" ? "Yu Mincho"
                : key == "chinese" ? "Microsoft YaHei UI"
                : key == "japanese" ? "Yu Gothic UI"
                : key == "symbols" ? "Segoe UI Symbol"
                : key == "serif" ? "Georgia" : key == "mono" ? "Consolas" : "Bahnschrift", nint.Zero, out family);
            if (family == nint.Zero && key == "japanese")
                GdipCreateFontFamilyFromName("Meiryo", nint.Zero, out family);
            if (family == nint.Zero && key == "japanese")
                GdipCreateFontFamilyFromName("Microsoft YaHei", nint.Zero, out family);
            if (family == nint.Zero && key == "chinese")
                GdipCreateFontFamilyFromName("Microsoft YaHei", nint.Zero, out family);
            if (family == nint.Zero) GdipCreateFontFamilyFromName("Segoe UI", nint.Zero, out family);
        }
        cache[key] = (family, collection);
        return family;
    }

    /// <summary>
    /// Reports whether a family maps every non-whitespace, non-control character of the text.
    /// Unseen characters are measured once through GDI with a 16-pixel font of that family's name
    /// and cached per family. A failure to create the device context or font returns false without
    /// caching anything. Text with no printable characters returns true.
    /// </summary>
    static bool Supports(nint family, string text)
    {
        if (family == nint.Zero) return false;
        var familyGlyphs = Context.Glyphs;
        if (!familyGlyphs.TryGetValue(family, out var cache)) familyGlyphs[family] = cache = [];
        StringBuilder? missing = null;
        HashSet<char>? seen = null;
        foreach (var character in text)
            if (!char.IsWhiteSpace(character) && !char.IsControl(character)
                && !cache.ContainsKey(character) && (seen ??= []).Add(character))
                (missing ??= new StringBuilder()).Append(character);
        if (missing is not null)
        {
            var value = missing.ToString();
            // Typographic apostrophes and line separators regularly appear in
            // iFast/Maimai titles. Never infer coverage from an unmeasured font.
            StringBuilder nameBuffer = new(32);
            // The family's name is read into a 32-character buffer and passed to CreateFontW, so
            // GDI measures the same face that GDI+ draws with.
            GdipGetFamilyName(family, nameBuffer, 0);
            var hdc = CreateCompatibleDC(nint.Zero);
            var font = CreateFontW(-16, 0, 0, 0, 400, 0, 0, 0, 1, 0, 0, 0, 0, nameBuffer.ToString());
            if (hdc == nint.Zero || font == nint.Zero)
            {
                if (font != nint.Zero) DeleteObject(font);
                if (hdc != nint.Zero) DeleteDC(hdc);
                return false;
            }
            var previousFont = SelectObject(hdc, font);
            var glyphs = new ushort[value.Length];
            try
            {
                // A character counts as supported only when the call did not return uint.MaxValue
                // and its glyph index is not 0xFFFF.
                var measured = GetGlyphIndicesW(hdc, value, value.Length, glyphs, 1);
                for (var index = 0; index < value.Length; index++)
                    cache[value[index]] = measured != uint.MaxValue && glyphs[index] != 0xFFFF;
            }
            finally
            {
                SelectObject(hdc, previousFont);
                DeleteObject(font);
                DeleteDC(hdc);
            }
        }
        foreach (var character in text)
            if (!char.IsWhiteSpace(character) && !char.IsControl(character)
                && (!cache.TryGetValue(character, out var supported) || !supported)) return false;
        return true;
    }

    /// <summary>
    /// Draws one text block and returns the line height used to place whatever follows: size × 1.3,
    /// a measured height after fitting, or zero when nothing was drawn. The font falls back to the
    /// japanese and then the symbols family when glyphs are missing, and bold falls back to
    /// regular. Fitting shrinks the size until the text fits. inkCenter centres the glyph outlines
    /// themselves, and glow or outline add offset passes under the final string.
    /// </summary>
    static float Text(nint g, string text, Rect rect, float size, string font, int color,
        AppearanceTheme theme, bool bold = false, bool wrap = false, bool fit = false,
        bool glow = false, bool center = false, bool outline = false,
        bool bottom = false, bool middle = false, bool inkCenter = false)
    {
        if (rect.W <= 0 || rect.H <= 0 || string.IsNullOrEmpty(text)) return 0;
        var family = FontFamily(font, theme);
        if (family == nint.Zero) return 0;
        if (!Supports(family, text))
            family = Supports(FontFamily("japanese", theme), text)
                ? FontFamily("japanese", theme) : FontFamily("symbols", theme);
        // Sizes below 8 are raised to 8. If the bold font cannot be created, a regular one is
        // tried before giving up.
        if (GdipCreateFont(family, MathF.Max(8, size), bold ? 1 : 0, 2, out var gdipFont) != 0)
            GdipCreateFont(family, MathF.Max(8, size), 0, 2, out gdipFont);
        if (gdipFont == nint.Zero) return 0;
        GdipCreateSolidFill(color, out var brush);
        GdipCreateStringFormat(wrap ? 0 : 0x1000, 0, out var format);
        // Without wrapping, drawString otherwise makes PLAYER look like an
        // ordinary long title with "…". Overlong names normally occur when a
        // user adds arbitrary right-hand artwork; truncation remains safe.
        GdipSetStringFormatTrimming(format, 3);
        if (center) GdipSetStringFormatAlign(format, 1);
        if (bottom) GdipSetStringFormatLineAlign(format, 2);
        else if (middle) GdipSetStringFormatLineAlign(format, 1);
        // A 20-pixel size reports 26 unless fitting measures a different height.
        var lineHeightValue = size * 1.3f;
        if (wrap || fit)
        {
            // This branch deliberately uses an effectively infinite measuring
            // box for fit-only text and the real clipping box for wrapped text.
            var measure = wrap ? rect : new Rect(0, 0, 1000000, 1000000);
            // Measures at the current size and, if the text does not fit, rebuilds the font half a
            // pixel smaller, stopping at 9. Starting from 19: 19, 18.5, 18 and so on until it
            // fits. A fit needs every character placed, the bounds inside rect, and at most 2
            // lines when wrapping or 1 otherwise. The final measurement sets the returned height
            // from whichever font the loop ended on.
            for (var s = size; s > 9; s -= .5f)
            {
                GdipMeasureString(g, text, -1, gdipFont, ref measure, format, out var bounds, out var fitted, out var lines);
                if (fitted >= text.Length && bounds.H <= rect.H && bounds.W <= rect.W && lines <= (wrap ? 2 : 1)) break;
                GdipDeleteFont(gdipFont);
                if (GdipCreateFont(family, MathF.Max(9, s - .5f), bold ? 1 : 0, 2, out gdipFont) != 0)
                    GdipCreateFont(family, MathF.Max(9, s - .5f), 0, 2, out gdipFont);
            }
            GdipMeasureString(g, text, -1, gdipFont, ref measure, format, out var final, out _, out _);
            lineHeightValue = final.H;
        }
        try
        {
            if (inkCenter)
            {
                // Use glyph outlines rather than string-format centring.
                // Japanese kana sit substantially below the Latin cap band;
                // measuring the visible path gives a true optical middle
                // while preserving a lineHeight-based block for name/rating.
                GdipCreatePath(0, out var path);
                try
                {
                    GdipGetFontSize(gdipFont, out var pathSize);
                    GdipGetFontStyle(gdipFont, out var pathStyle);
                    // The path uses the font's actual size and style after fitting. If building
                    // the path or reading its bounds fails, or the ink is empty, drawing falls
                    // through to the ordinary string path below.
                    if (GdipAddPathString(path, text, -1, family, pathStyle, pathSize, ref rect, format) == 0
                        && GdipGetPathWorldBounds(path, out var ink, nint.Zero, nint.Zero) == 0
                        && ink.W > 0 && ink.H > 0)
                    {
                        // Moves the ink box's centre onto the rect's centre. Ink spanning y 10–30
                        // in a rect 0–60 gives dy = 30 − 20 = 10.
                        var dx = rect.X + rect.W / 2 - (ink.X + ink.W / 2);
                        var dy = rect.Y + rect.H / 2 - (ink.Y + ink.H / 2);
                        GdipCreateMatrix2(1, 0, 0, 1, dx, dy, out var shift);
                        try { GdipTransformPath(path, shift); }
                        finally { GdipDeleteMatrix(shift); }
                        if (glow)
                        {
                            // Keeps the colour and scales its alpha to 14 %: an opaque colour's
                            // 255 becomes 35.
                            GdipCreatePen1(color & 0xFFFFFF
                                | ((int)(((uint)(color >>> 24)) * .14) << 24),
                                Math.Clamp(pathSize * .09f, 1.2f, 2.4f), 2, out var outlinePen);
                            try { GdipDrawPath(g, outlinePen, path); }
                            finally { GdipDeletePen(outlinePen); }
                        }
                        GdipFillPath(g, brush, path);
                        // This return bypasses the glow and outline passes below, so ink-centred
                        // text gets only the thin path outline.
                        return lineHeightValue;
                    }
                }
                finally { GdipDeletePath(path); }
            }
            // GDI+ hints are not deterministic for short latin strings on top
            // of mixed artwork. A subtle black multi-pass gives the same
            // standalone readability as an image editor outline layer.
            if (glow || outline)
            {
                // An outline is black at 65 % of the text's alpha; a glow is the text colour at 14
                // %.
                GdipCreateSolidFill(outline
                    ? ((int)(((uint)(color >>> 24)) * .65)) << 24
                    : (color & 0xFFFFFF) | ((int)(((uint)(color >>> 24)) * .14) << 24), out var outlineBrush);
                try
                {
                    // At size 20, an outline offset is clamp(0.7, 1, 2) = 1 pixel and a glow
                    // offset is clamp(0.9, 0.6, 1.2) = 0.9.
                    var width = outline ? Math.Clamp(size * .035f, 1f, 2f) : Math.Clamp(size * .045f, 0.6f, 1.2f);
                    foreach (var offset in new Point[] { new(-width, 0), new(width, 0), new(0, -width), new(0, width) })
                    {
                        Rect shifted = new(rect.X + offset.X, rect.Y + offset.Y, rect.W, rect.H);
                        GdipDrawString(g, text, -1, gdipFont, ref shifted, format, outlineBrush);
                    }
                }
                finally { GdipDeleteBrush(outlineBrush); }
            }
            GdipDrawString(g, text, -1, gdipFont, ref rect, format, brush);
        }
        finally
        {
            GdipDeleteStringFormat(format);
            GdipDeleteBrush(brush);
            GdipDeleteFont(gdipFont);
        }
        return lineHeightValue;
    }
    /// <summary>
    /// Crops the source to the destination's aspect ratio unless contain letterboxes the
    /// destination instead. Focus shifts the crop: 0 keeps the left or top edge, 100 the right or
    /// bottom. For a 1000 × 500 source in a 200 × 200 box, the crop becomes 500 × 500, and focusX
    /// 50 starts it at x = 250. Mirror swaps the parallelogram's x corners; opacity is applied
    /// through the colour matrix.
    /// </summary>
    static void DrawImage(nint g, string? file, Rect dest, double opacity = 100,
        bool mirror = false, double focusX = 50, double focusY = 50, bool contain = false,
        bool retain = true)
    {
        if (dest.W <= 0 || dest.H <= 0) return;
        var image = Image(file, retain, out var owned);
        if (image == nint.Zero) return;
        try
        {
            GdipGetImageWidth(image, out var width);
            GdipGetImageHeight(image, out var height);
            // Cached thumbnails are smaller than the original. Rescale source
            // rectangles so existing crop, placement and focus semantics are
            // preserved without using higher-memory dynamic preview sizes.
            float sourceX = 1, sourceY = 1;
            // For a thumbnail, the crop is worked out in the original image's pixels and then
            // multiplied back down. A 1600 × 1200 original cached at 768 × 576 gives factors of
            // 0.48.
            if ((Context.Preview || Context.SourceImageLimit > 0)
                && Context.OriginalSizes.TryGetValue(image, out var original))
            {
                sourceX = width / (float)original.Width;
                sourceY = height / (float)original.Height;
                width = original.Width;
                height = original.Height;
            }
            float sw = width, sh = height;
            var destRatio = dest.W / dest.H;
            if (contain)
            {
                var ratio = Math.Min(dest.W / sw, dest.H / sh);
                var visibleW = sw * ratio;
                var visibleH = sh * ratio;
                dest = new Rect(dest.X + (dest.W - visibleW) / 2, dest.Y + (dest.H - visibleH) / 2, visibleW, visibleH);
            }
            else if (sw / sh > destRatio) sw = sh * destRatio;
            else sh = sw / destRatio;
            // focus 50,50 intentionally keeps the v0.11 centered crop.
            var sourceLeft = (width - sw) * (float)(focusX / 100);
            var sourceTop = (height - sh) * (float)(focusY / 100);
            // GDI+ takes three corners: upper-left, upper-right and lower-left. Swapping the first
            // two flips the image horizontally.
            Point[] parallelogram = mirror
                ? [new(dest.X + dest.W, dest.Y), new(dest.X, dest.Y), new(dest.X + dest.W, dest.Y + dest.H)]
                : [new(dest.X, dest.Y), new(dest.X + dest.W, dest.Y), new(dest.X, dest.Y + dest.H)];
            GdipCreateImageAttributes(out var attributes);
            // An identity matrix except for the alpha diagonal entry: opacity 100 gives 1, 40
            // gives 0.4.
            Matrix matrix = new()
            {
                M00 = 1,
                M11 = 1,
                M22 = 1,
                M33 = (float)(opacity / 100),
                M44 = 1
            };
            GdipSetImageAttributesColorMatrix(attributes, 1, 1, ref matrix, nint.Zero, 0);
            try
            {
                GdipDrawImagePointsRect(g, image, parallelogram, 3, sourceLeft * sourceX, sourceTop * sourceY,
                    sw * sourceX, sh * sourceY, 2, attributes, nint.Zero, nint.Zero);
            }
            finally { GdipDisposeImageAttributes(attributes); }
        }
        finally { if (owned) GdipDisposeImage(image); }
    }
    /// <summary>
    /// Adds four quarter arcs clockwise from the top-left and closes the figure. OverlayFrame
    /// passes a radius of at most 16 and at most an eighth of the height.
    /// </summary>
    static void RoundedClip(nint g, int w, int h, float r)
    {
        GdipCreatePath(0, out var path);
        var d = r * 2;
        GdipAddPathArc(path, 0, 0, d, d, 180, 90);
        GdipAddPathArc(path, w - d, 0, d, d, 270, 90);
        GdipAddPathArc(path, w - d, h - d, d, d, 0, 90);
        GdipAddPathArc(path, 0, h - d, d, d, 90, 90);
        GdipClosePathFigure(path);
        GdipSetClipPath(g, path, 0);
        GdipDeletePath(path);
    }
    /// <summary>
    /// The caller owns both handles and must delete the graphics before disposing the bitmap. When
    /// the graphics cannot be created, the bitmap is freed before Check throws. The surface starts
    /// fully transparent.
    /// </summary>
    static nint Bitmap(int w, int h, out nint g)
    {
        Check(GdipCreateBitmapFromScan0(w, h, 0, PixelArgb, nint.Zero, out var image), "bitmap");
        var status = GdipGetImageGraphicsContext(image, out g);
        if (status != 0) { DisposeBitmap(image); Check(status, "graphics"); }
        GdipSetSmoothingMode(g, 4);
        GdipSetInterpolationMode(g, 7);
        GdipSetTextRenderingHint(g, 4);
        GdipGraphicsClear(g, 0);
        return image;
    }
    /// <summary>
    /// Draws one of three backgrounds: a built-in layered scene for B30 layers when the canvas
    /// names that background style, a user image, or an accent gradient. Only non-B30 layers keep
    /// the user image cached (participatesInMotion), because overlay frames are redrawn repeatedly.
    /// </summary>
    static void Background(nint g, AppearanceTheme theme, Dictionary<string, AppearanceLayer> layers, int w, int h)
    {
        var bg = layers["bg"];
        if (!bg.Visible) return;
        var participatesInMotion = !ReferenceEquals(layers, theme.State.B30);
        Rect full = new(0, 0, w, h);
        if (ReferenceEquals(layers, theme.State.B30) && theme.State.Canvas["b30"].BackgroundStyle == "infalsus")
        {
            Fill(g, full, Color("#101822", bg.Opacity / 100));
            DrawImage(g, AppearanceStore.SafePath("appearance/builtin/b30-scene.png"),
                full, bg.Opacity, false, 50, 50, false, false);
            Fill(g, full, Color("#0D1520", bg.Opacity / 100 * .22));
            DrawImage(g, AppearanceStore.SafePath("appearance/builtin/b30-grid.png"),
                full, bg.Opacity * .13, false, 50, 50, false, false);
            var hexHeight = (float)(h * theme.State.Canvas["b30"].HeaderHeight / 100.0);
            DrawImage(g, AppearanceStore.SafePath("appearance/builtin/b30-triangles.png"),
                new Rect(w * .02f, 0, w * .96f, hexHeight), bg.Opacity * .25, false, 50, 50, false, false);
            return;
        }
        var file = AppearanceStore.ImageFile("bg", theme);
        if (file != null)
        {
            // At Scale 100 the image covers the full canvas. At Scale 50 with X 100, left = w ×
            // 0.5 × 1, which puts the half-size image against the right edge.
            var scale = bg.Scale / 100.0;
            DrawImage(g, file, new Rect(
                (float)(w * (1 - scale) * bg.X / 100), (float)(h * (1 - scale) * bg.Y / 100),
                (float)(w * scale), (float)(h * scale)), bg.Opacity, false, bg.X, bg.Y, false,
                participatesInMotion);
            return;
        }
        GdipCreateLineBrushFromRect(ref full, Color("#242337", bg.Opacity / 100), Color(theme.State.Accent, bg.Opacity / 100), 0, 0, out var brush);
        try { GdipFillRectangle(g, brush, 0, 0, w, h); }
        finally { GdipDeleteBrush(brush); }
    }
    /// <summary>
    /// Clips to the header band, then draws the art, the overlay frame for the HUD overlay style,
    /// and the name and rating blocks. Overlay headers finish with the animated delta.
    /// </summary>
    static void Header(nint g, AppearanceTheme theme, Dictionary<string, AppearanceLayer> layers, int w, int h,
        string name, string rating, string delta, bool b30, double deltaAge = 1)
    {
        GdipSaveGraphics(g, out var graphicsState);
        GdipSetClipRect(g, 0, 0, w, h, 1);
        try
        {
            var compact = theme.Preset == "compact";
            var art = layers["art"];
            if (art.Visible)
            {
                // B30 art may overlay the player/rating row; the width cap
                // limits its horizontal reach without disabling deliberately
                // tall preset-specific composition.
                var maximumArtFraction = b30
                    ? Math.Min(compact ? 0.25 : 0.32, Math.Max(.08, 1 - art.X / 100.0))
                    : Math.Min(0.46, Math.Max(.08, 1 - art.X / 100.0));
                DrawImage(g, AppearanceStore.ImageFile("art", theme), new Rect(
                    (float)(w * art.X / 100), (float)(h * art.Y / 100),
                    (float)(w * maximumArtFraction * art.Scale / 100),
                    (float)(h * art.Scale / 100)), art.Opacity, art.Mirror, 50, 50, true,
                    !b30);
            }
            if (!b30 && theme.State.Canvas["overlay"].OverlayStyle == "infalsus") HudFrame(g, theme, w, h);
            foreach (var (key, label, value, baseSize) in new[] { ("name", "PLAYER", name, 24f), ("rating", "POTENTIAL", rating, compact ? 31f : 42f) })
            {
                var layer = layers[key];
                if (!layer.Visible) continue;
                var x = (float)(w * layer.X / 100);
                var y = (float)(h * layer.Y / 100);
                var scaleBase = h / (b30 ? 155f : 170f);
                var panel = theme.State.Canvas[b30 ? "b30" : "overlay"];
                var textScale = b30 ? 1 : (float)(panel.TextScale / 100.0);
                // Keep the widely readable v0.11 defaults for Overlay.
                // Text density is now a panel-level control rather than a
                // compatibility effect extracted from each skin's declared size.
                var labelSize = b30 ? 11 * scaleBase : (panel.PreserveFontSize ? 9 : 11 * scaleBase) * textScale;
                // Width is limited to the remaining space and to 72 % of the canvas, then narrowed
                // by any visible block to the right that sits close enough vertically. On a
                // 1000-pixel overlay with name at 10 and rating at 50, this gives min(900, 720) =
                // 720, then (50 − 10) × 10 − 8 = 392.
                var maxWidth = Math.Min(w - x, w * .72f);
                var size = b30 ? (float)((layer.FontSize > 0 ? layer.FontSize : baseSize * scaleBase) * layer.Scale / 100)
                    : OverlayFontSize(theme, key, h);
                // Divider is user-positionable; never let fitting overlap a
                // visibly higher-x player/rating block.
                foreach (var other in layers)
                {
                    // Background, art and delta layers never limit the width. A block counts only
                    // when it lies to the right and less than one value size plus two label sizes
                    // away vertically.
                    if (other.Key is "bg" or "art" or "delta" || other.Key == key || !other.Value.Visible || other.Value.X <= layer.X
                        || Math.Abs(other.Value.Y - layer.Y) * h / 100.0 >= size + labelSize * 2) continue;
                    maxWidth = Math.Min(maxWidth, (float)((other.Value.X - layer.X) * w / 100.0) - (b30 ? 24 : 8));
                }
                // PLAYER is deliberately anchored to the value's top edge in both
                // presets.
                Text(g, label, new Rect(x, y, maxWidth, labelSize * 1.5f), labelSize, "geometric",
                    Color(layer.Color, layer.Opacity / 100 * .7), theme);
                // The value sits 1.35 label sizes below the label. Passing b30 as the fit argument
                // means only B30 values shrink to fit.
                Text(g, value, new Rect(x, y + labelSize * 1.35f, maxWidth, Math.Max(0, h - y - labelSize * 1.35f)), size,
                    layer.Font, Color(layer.Color, layer.Opacity / 100), theme, true, false, b30);
            }
            if (!b30) OverlayDelta(g, theme, layers, w, h, delta, deltaAge);
        }
        finally { GdipRestoreGraphics(g, graphicsState); }
    }
    /// <summary>
    /// Draws nothing for an empty delta, a missing or hidden delta layer, or a faded phase. The
    /// phase from the delta's age supplies the vertical offset and the opacity. A delta starting
    /// with a hyphen or a minus sign is tinted red instead of using the layer colour.
    /// </summary>
    static void OverlayDelta(nint g, AppearanceTheme theme, Dictionary<string, AppearanceLayer> layers,
        int w, int h, string delta, double deltaAge)
    {
        if (string.IsNullOrEmpty(delta) || !layers.TryGetValue("delta", out var layer) || !layer.Visible) return;
        var phase = RatingDeltaEffect.Phase(deltaAge);
        var size = OverlayFontSize(theme, "delta", h);
        var x = (float)(w * layer.X / 100);
        var y = (float)(h * layer.Y / 100 + phase.OffsetY);
        var opacity = phase.Opacity * layer.Opacity / 100;
        if (opacity <= 0) return;
        var color = delta.StartsWith("-") || delta.StartsWith("−") ? "#FF9898" : layer.Color;
        // Retain the last digit inside the overlay. An inset keeps the glow
        // off the right edge while the animation is moving.
        var width = w - x - 4;
        Text(g, delta, new Rect(x, y, Math.Max(0, width), Math.Max(0, h - y)), size,
            layer.Font, Color(color, opacity), theme,
            true, false, false, true);
    }

    /// <summary>
    /// Clones the already-rendered background and draws only the delta on the copy, using the same
    /// clip as OverlayFrame, so an animation frame avoids a full redraw. The caller owns the
    /// returned bitmap, and the background is not changed. w and h must fit inside the background,
    /// otherwise the clone fails and Check throws.
    /// </summary>
    internal static nint OverlayDeltaFrame(nint background, AppearanceTheme theme, int w, int h,
        string delta, double age)
    {
        lock (Gate)
        {
            using var scope = new RenderScope(OverlayContext);
            Ready(theme);
            Check(GdipCloneBitmapAreaI(0, 0, w, h, PixelArgb, background, out var frame), "overlay base clone");
            var graphics = nint.Zero;
            var returned = false;
            try
            {
                Check(GdipGetImageGraphicsContext(frame, out graphics), "overlay delta graphics");
                GdipSetSmoothingMode(graphics, 4);
                GdipSetInterpolationMode(graphics, 7);
                GdipSetTextRenderingHint(graphics, 4);
                if (theme.State.Canvas["overlay"].OverlayStyle == "infalsus") HudClip(graphics, w, h);
                else RoundedClip(graphics, w, h, Math.Min(16, h / 8f));
                OverlayDelta(graphics, theme, theme.State.Overlay, w, h, delta, age);
                returned = true;
                return frame;
            }
            finally
            {
                if (graphics != nint.Zero) GdipDeleteGraphics(graphics);
                if (!returned) DisposeBitmap(frame);
            }
        }
    }
    /// <summary>
    /// Applies PanelScale as a percentage: a 420 × 88 canvas at 150 gives 630 × 132.
    /// </summary>
    public static (int Width, int Height) OverlayDimensions(AppearanceTheme theme)
    {
        var canvas = theme.State.Canvas["overlay"];
        return ((int)Math.Round(canvas.Width * canvas.PanelScale / 100),
            (int)Math.Round(canvas.Height * canvas.PanelScale / 100));
    }
    /// <summary>
    /// Nominal sizes are 38 for rating, 24 for name, 16 for delta and 18 for anything else, unless
    /// the layer sets its own. Without PreserveFontSize, the size grows with height / 88, then
    /// layer Scale and canvas TextScale apply as percentages. A default rating at height 132 and
    /// 100 % scales gives 38 × 1.5 = 57.
    /// </summary>
    public static float OverlayFontSize(AppearanceTheme theme, string key, int height)
    {
        var layer = theme.State.Overlay[key];
        var canvas = theme.State.Canvas["overlay"];
        var nominal = key == "rating" ? 38 : key == "name" ? 24 : key == "delta" ? 16 : 18;
        var basis = layer.FontSize > 0 ? layer.FontSize : nominal;
        if (!canvas.PreserveFontSize) basis *= height / 88.0;
        return (float)(basis * layer.Scale / 100 * canvas.TextScale / 100);
    }
    public static nint Overlay(string name, string rating, string delta, int requestedWidth = 0, int requestedHeight = 0,
        double deltaAge = 1)
        => OverlayFrame(AppearanceStore.Current, name, rating, delta, requestedWidth, requestedHeight, deltaAge);
    /// <summary>
    /// A requested size replaces the default only when both sides are positive. Returns a bitmap
    /// the caller must dispose. Any exception during drawing frees it, and the graphics is deleted
    /// either way.
    /// </summary>
    public static nint OverlayFrame(AppearanceTheme theme, string name, string rating, string delta,
        int requestedWidth = 0, int requestedHeight = 0, double deltaAge = 1)
    {
        lock (Gate)
        {
            using var scope = new RenderScope(OverlayContext);
            Ready(theme);
            var defaults = OverlayDimensions(theme);
        int w = defaults.Width, h = defaults.Height;
        if (requestedWidth > 0 && requestedHeight > 0) { w = requestedWidth; h = requestedHeight; }
        nint g, image;
        image = Bitmap(w, h, out g);
        var returned = false;
        try
        {
            if (theme.State.Canvas["overlay"].OverlayStyle == "infalsus")
            {
                HudClip(g, w, h);
                HudBackground(g, theme, w, h);
            }
            else
            {
                RoundedClip(g, w, h, Math.Min(16, h / 8f));
                Background(g, theme, theme.State.Overlay, w, h);
            }
            Header(g, theme, theme.State.Overlay, w, h, name, rating, delta, false, deltaAge);
            returned = true;
            return image;
        }
        finally
        {
            GdipDeleteGraphics(g);
            if (!returned) DisposeBitmap(image);
        }
        }
    }
    /// <summary>
    /// Returns false when encoding fails. The bitmap is disposed in either case.
    /// </summary>
    public static bool SaveOverlay(string file, string name, string rating, string delta = "", double deltaAge = 1)
    {
        var image = Overlay(name, rating, delta, deltaAge: deltaAge);
        var png = Png;
        try { return GdipSaveImageToFile(image, file, ref png, nint.Zero) == 0; }
        finally { DisposeBitmap(image); }
    }
    public static bool ExportB30(string file, string name, double rating, List<ChartRating> charts, bool jackets,
        DateTimeOffset? generatedAt = null) =>
        SaveB30(file, name, rating, charts, jackets, generatedAt, AppearanceStore.Current, 0);

    internal static bool ExportB30Snapshot(string file, string name, double rating, List<ChartRating> charts,
        bool jackets, DateTimeOffset time, AppearanceTheme theme) =>
        SaveB30(file, name, rating, charts, jackets, time, theme, 0);

    /// <summary>
    /// Renders the B30 sheet into a file, using the preview context when previewWidth is positive.
    /// A JSON key captures every input that affects the pixels. A full export whose key matches a
    /// cached PNG for the same jackets flag just writes those bytes, returning false on I/O or
    /// access errors. Previews keep the export layout and scale the whole drawing down through the
    /// world transform.
    /// </summary>
    static bool SaveB30(string file, string name, double rating, List<ChartRating> charts, bool jackets,
        DateTimeOffset? generatedAt, AppearanceTheme theme, int previewWidth)
    {
        var target = previewWidth > 0 ? PreviewContext : ExportContext;
        lock (target.Gate)
        {
            using var renderScope = new RenderScope(target);
        Ready(theme);
        var canvas = theme.State.Canvas["b30"];
        var w = canvas.Width;
        var contentHeight = canvas.Height;
        var header = (float)(contentHeight * canvas.HeaderHeight / 100.0);
        var timestamp = generatedAt ?? DateTimeOffset.Now;
        var footer = B30FooterHeight(canvas);
        // The Arc footer is a centred timestamp overlaid on the lower card
        // padding, so it does not need to create a persisted card inset.
        var exportCount = canvas.B30Style == "arc" && canvas.ShowOverflow ? 39 : 30;
        // The time enters the key only when a timestamp is exported, so without one, repeated
        // exports of unchanged data are served from the cache.
        var key = System.Text.Json.JsonSerializer.Serialize(new
        {
            canvas, b30 = theme.State.B30, preset = theme.Preset, art = theme.State.Art, background = theme.State.Bg,
            accent = theme.State.Accent, title = theme.State.TitleLanguage, theme.Images, theme.Fonts, name, rating = rating.ToString("F4"),
            time = canvas.ExportTimestamp ? B30Timestamp(timestamp) : null,
            count = charts.Count, charts = charts.Take(exportCount).Select(c => new
                { song = c.SongId, difficulty = c.Difficulty, score = c.Score, c.Constant, c.PaceValue, c.Rating,
                    c.IsFC, c.IsPM, title = ChartTitle(c.SongId, theme), artist = ChartArtist(c.SongId, theme),
                    baseName = SongInfoCache.GetBaseName(c.SongId) })
        });
        if (previewWidth == 0 && Exports.TryGetValue(jackets, out var cached) && cached.Key == key)
        {
            try { File.WriteAllBytes(file, cached.Png); return true; }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
        // A 1800-pixel canvas with 2400 content and a 61-pixel footer, previewed at 1000 wide,
        // gives a height of round(2461 × 1000 / 1800) = 1367.
        var imageWidth = previewWidth > 0 ? Math.Min(w, previewWidth) : w;
        var imageHeight = previewWidth > 0
            ? (int)Math.Round((contentHeight + footer) * (double)imageWidth / w)
            : contentHeight + footer;
        nint g, image;
        image = Bitmap(imageWidth, imageHeight, out g);
        try
        {
            if (previewWidth > 0)
            {
                // Keep the normal export layout and text metrics unchanged;
                // only scale it into the requested preview surface.
                Check(GdipScaleWorldTransform(g, (float)imageWidth / w,
                    (float)imageHeight / (contentHeight + footer), 0), "preview scale");
            }
            if (canvas.B30Style == "arc") ArcB30(g, theme, w, contentHeight + footer, name, rating, charts, jackets);
            else
            {
            Background(g, theme, theme.State.B30, w, contentHeight);
            Header(g, theme, theme.State.B30, w, (int)header, name, rating.ToString("F3"), "", true);
            int columns = canvas.Columns;
            // Three columns give 10 rows; four give 8, with two cards in the last row.
            int rows = (int)Math.Ceiling(30.0 / columns);
            float margin = w * 0.018f;
            float gap = canvas.Gap, cardW = (w - 2 * margin - (columns - 1) * gap) / columns;
            float cardH = (contentHeight - header - margin - (rows - 1) * gap) / rows;
            var cardScale = (float)(canvas.CardScale / 100.0);
            // Card text and placeholders scale from a 360 × 260 design card.
            var unit = Math.Min(cardW / 360f, cardH / 260f) * cardScale;
            // There are always 30 slots. Slots with no chart get a placeholder showing only the
            // rank.
            for (var i = 0; i < 30; i++)
            {
                var x = margin + i % columns * (cardW + gap);
                var y = header + i / columns * (cardH + gap);
                Fill(g, new Rect(x, y, cardW, cardH), Color("#111B29", .92));
                if (i >= charts.Count)
                {
                    Text(g, $"#{i + 1}  —", new Rect(x + 12, y + 12, cardW - 24, cardH - 24), 22 * unit, canvas.CardFont, Color("#A6B0C8"), theme);
                    continue;
                }
                var chart = charts[i];
                var title = ChartTitle(chart.SongId, theme);
                var artist = ChartArtist(chart.SongId, theme);
                var inset = cardW * 0.025f;
                // Exceptionally wide custom B30 cards are native constrained;
                // jacket Tall must not exceed the available square card body.
                var jacketSize = jackets ? Math.Min(cardW * .46f, cardH - inset * 2) : 0;
                var textLeft = x + inset + (jackets ? jacketSize + inset : 0);
                var textW = x + cardW - inset - textLeft;
                if (jackets)
                {
                    var jacketRect = new Rect(x + inset, y + (cardH - jacketSize) / 2, jacketSize, jacketSize);
                    DrawImage(g, AppearanceStore.SafePath($"jacket/{SongInfoCache.GetBaseName(chart.SongId)}.png"), jacketRect,
                        contain: true, retain: false);
                    GdipSaveGraphics(g, out var clipState);
                    GdipSetClipRect(g, x, y, cardW, cardH, 1);
                    try { JacketBadges(g, jacketRect, chart, canvas, theme); }
                    finally { GdipRestoreGraphics(g, clipState); }
                }
                // Card text scales from a 170 × 210 text area, so a narrow text column shrinks all
                // the lines together.
                var textUnit = Math.Min(textW / 170f, (cardH - inset * 2) / 210f) * cardScale;
                Text(g, $"#{i + 1}   {chart.Rating:F3}", new Rect(textLeft, y + inset, textW, 30 * textUnit), 20 * textUnit,
                    canvas.CardFont, Color("#FFFFFF"), theme, true);
                var titleY = y + inset + 34 * textUnit;
                Text(g, title, new Rect(textLeft, titleY, textW, 48 * textUnit), 19 * textUnit, canvas.CardFont,
                    Color(canvas.CardColor), theme, true, true);
                var difficultyY = y + cardH - inset - 78 * textUnit;
                var scoreY = y + cardH - inset - 49 * textUnit;
                var diveY = y + cardH - inset - 16 * textUnit;
                var artistY = titleY + 48 * textUnit;
                Text(g, artist, new Rect(textLeft, artistY, textW, Math.Max(0, difficultyY - artistY - 3 * textUnit)),
                    12 * textUnit * (float)(canvas.ArtistScale / 100), canvas.CardFont, Color("#BBC6DC"), theme, false, true);
                // Any difficulty other than the three named ones is labelled MIN.
                var difficulty = chart.Difficulty == "Forbidden" ? "FBD" : chart.Difficulty == "Ultimate" ? "ULT" : chart.Difficulty == "Evolved" ? "EVO" : "MIN";
                // With jackets, the grade and clear state are drawn as badges on the jacket;
                // without them, they are appended to the difficulty line as text.
                var badges = jackets ? "" : (canvas.JacketGrades ? "  " + ChartBadge.Grade(chart.Score) : "")
                    + (canvas.JacketClearStates ? "  " + ChartBadge.Clear(chart) : "");
                Text(g, $"{difficulty} {chart.Constant.ToString(CultureInfo.InvariantCulture)}{badges}",
                    new Rect(textLeft, difficultyY, textW, 26 * textUnit), 14 * textUnit * (float)(canvas.DifficultyScale / 100),
                    canvas.CardFont, Color(ChartBadge.DifficultyColor(chart.Difficulty)), theme, true, false, true);
                Text(g, chart.Score.ToString("N0"), new Rect(textLeft, scoreY, textW, 30 * textUnit),
                    20 * textUnit * (float)(canvas.ScoreScale / 100), canvas.CardFont, Color(canvas.CardColor), theme, true, false, true);
                // The section format prints +3, -2 or 0.
                Text(g, $"DIVE {chart.PaceValue:+0;-0;0}", new Rect(textLeft, diveY, textW, 16 * textUnit), 11 * textUnit,
                    canvas.CardFont, Color("#AAB4CD"), theme);
            }
            }
            if (footer > 0) B30Footer(g, theme, w, contentHeight, footer, timestamp, canvas.B30Style == "arc");
            var png = Png;
            var saved = GdipSaveImageToFile(image, file, ref png, nint.Zero) == 0;
            // The old entry for this flag is removed first, so a failed save or an oversize file
            // leaves nothing stale. When adding the new bytes would pass the budget, all entries
            // are dropped: 5 MiB held plus 4 MiB new clears first.
            if (previewWidth == 0) Exports.Remove(jackets);
            if (previewWidth == 0 && saved && new FileInfo(file).Length <= ExportCacheBudget)
            {
                var bytes = File.ReadAllBytes(file);
                if (Exports.Values.Sum(e => e.Png.Length) + bytes.Length > ExportCacheBudget) Exports.Clear();
                Exports[jackets] = new CachedExport { Key = key, Png = bytes };
            }
            return saved;
        }
        finally { GdipDeleteGraphics(g); DisposeBitmap(image); }
        }
    }
    /// <summary>
    /// The footer is 3.4 % of the width, clamped to 32–120, or zero without a timestamp. A width of
    /// 1800 gives 61.
    /// </summary>
    public static int B30FooterHeight(AppearanceCanvas canvas) =>
        canvas.ExportTimestamp ? (int)Math.Clamp(Math.Round(canvas.Width * .034), 32, 120) : 0;
    /// <summary>
    /// Formats year/month/day, 24-hour time, the word UTC and the offset, always with invariant
    /// digits and separators.
    /// </summary>
    public static string B30Timestamp(DateTimeOffset time) =>
        time.ToString("yyyy/MM/dd HH:mm:ss 'UTC'zzz", CultureInfo.InvariantCulture);

    /// <summary>
    /// The non-arc layout gets an opaque band. In the arc layout only a rule is drawn, so the card
    /// fill below shows through. Text is 1.5 % of the width, clamped to 12–42.
    /// </summary>
    static void B30Footer(nint g, AppearanceTheme theme, int w, int contentHeight, int footer,
        DateTimeOffset time, bool arc = false)
    {
        var margin = w * .03f;
        if (!arc) Fill(g, new Rect(0, contentHeight, w, footer), Color("#101923"));
        Lines(g, Color("#CED5E7", arc ? .65 : .25), Math.Max(.8f, w / 1800f),
            new(margin, contentHeight), new(w - margin, contentHeight));
        var label = $"DorraVik @ {B30Timestamp(time)}";
        // Let the lower-card fill show through while still hard-clamping text
        // inside the exported surface at very small widths.
        Text(g, label, new Rect(margin, contentHeight + footer * .22f, w - margin * 2, footer * .72f),
            Math.Clamp(w * .015f, 12, 42), "geometric", Color("#F5F2FC"),
            theme, true, false, true, false, true, true);
    }
    /// <summary>
    /// The caller owns the returned path and must delete it. A radius larger than half a side makes
    /// the arcs overlap.
    /// </summary>
    static nint RoundPath(Rect r, float radius)
    {
        GdipCreatePath(0, out var path);
        float diameter = radius * 2;
        GdipAddPathArc(path, r.X, r.Y, diameter, diameter, 180, 90);
        GdipAddPathArc(path, r.X + r.W - diameter, r.Y, diameter, diameter, 270, 90);
        GdipAddPathArc(path, r.X + r.W - diameter, r.Y + r.H - diameter, diameter, diameter, 0, 90);
        GdipAddPathArc(path, r.X, r.Y + r.H - diameter, diameter, diameter, 90, 90);
        GdipClosePathFigure(path);
        return path;
    }
    static void RoundPanel(nint g, Rect r, float radius, int fill, int border, float width)
    {
        var path = RoundPath(r, radius);
        GdipCreateSolidFill(fill, out var brush);
        GdipCreatePen1(border, width, 2, out var pen);
        try { GdipFillPath(g, brush, path); GdipDrawPath(g, pen, path); }
        finally { GdipDeleteBrush(brush); GdipDeletePen(pen); GdipDeletePath(path); }
    }
    /// <summary>
    /// Uses the theme background only when the B30 background style is "existing", otherwise the
    /// built-in scene. The scene is drawn into a scratch bitmap 64 pixels wide and stretched over
    /// the whole canvas, which reduces it to soft colour fields. A 1800 × 2400 canvas gives a
    /// scratch height of ceil(2400 × 64 / 1800) = 86, never below 32.
    /// </summary>
    static void ArcBackground(nint g, AppearanceTheme theme, int w, int h)
    {
        var layer = theme.State.B30["bg"];
        if (!layer.Visible) return;
        Fill(g, new Rect(0, 0, w, h), Color("#101923", layer.Opacity / 100));
        // Existing means custom only in Arc mode; retuned INFALSUS is default.
        var file = theme.State.Canvas["b30"].BackgroundStyle == "existing"
            ? AppearanceStore.ImageFile("bg", theme) : null;
        file ??= AppearanceStore.SafePath("appearance/builtin/b30-scene.png");
        // iFast/autoview's ground+hex scene and diamond pattern are the face's
        // primary identity, not decorative overlays. The existing background
        // remains optional and only supplies a user palette variant.
        const int sceneWidth = 64;
        var sceneHeight = Math.Max(32, (int)Math.Ceiling((double)h * sceneWidth / w));
        var scene = Bitmap(sceneWidth, sceneHeight, out var sceneGraphics);
        try
        {
            var scale = layer.Scale / 100.0;
            // Uses the same scale and position rule as Background, but at full opacity. The
            // layer's opacity is applied once, when the scratch bitmap is stretched.
            DrawImage(sceneGraphics, file, new Rect(
                (float)(sceneWidth * (1 - scale) * layer.X / 100),
                (float)(sceneHeight * (1 - scale) * layer.Y / 100),
                (float)(sceneWidth * scale), (float)(sceneHeight * scale)),
                100, layer.Mirror, layer.X, layer.Y, retain: false);
            // The multiplier calibrates the iFast reference silhouette rather
            // than making a user-selected opacity percentage simulate darkness.
            Point[] quad = [new(0, 0), new(w, 0), new(0, h)];
            GdipCreateImageAttributes(out var attributes);
            Matrix matrix = new()
            {
                M00 = 1, M11 = 1, M22 = 1,
                M33 = (float)(layer.Opacity / 100 * 0.92), M44 = 1
            };
            try
            {
                GdipSetImageAttributesColorMatrix(attributes, 1, 1, ref matrix, nint.Zero, 0);
                GdipDrawImagePointsRect(g, scene, quad, 3, 0, 0, sceneWidth, sceneHeight,
                    2, attributes, nint.Zero, nint.Zero);
            }
            finally { GdipDisposeImageAttributes(attributes); }
        }
        finally { GdipDeleteGraphics(sceneGraphics); DisposeBitmap(scene); }
        // Grid and triangle textures, then a translucent gradient wash, go over the scene in that
        // order; each is tied to the layer opacity.
        DrawImage(g, AppearanceStore.SafePath("appearance/builtin/b30-grid.png"),
            new Rect(0, 0, w, h), layer.Opacity * .08, retain: false);
        DrawImage(g, AppearanceStore.SafePath("appearance/builtin/b30-triangles.png"),
            new Rect(w * .02f, 0, w * .96f, h * .15f), layer.Opacity * .18, retain: false);
        Rect panel = new(0, 0, w, h);
        GdipCreateLineBrushFromRect(ref panel, Color("#0A1521", layer.Opacity / 100 * .2),
            Color("#142032", layer.Opacity / 100 * .32), 1, 0, out var brush);
        try { GdipFillRectangle(g, brush, 0, 0, w, h); }
        finally { GdipDeleteBrush(brush); }
    }
    /// <summary>
    /// Lays out the arc header: art clipped to a diamond with the rating badge beneath it, the name
    /// block, and two rating lines. Sizes scale with w / 1800; at 1800 wide, default art is 12 % of
    /// the width, or 216 pixels.
    /// </summary>
    static void ArcProfile(nint g, AppearanceTheme theme, int w, int header, string name, double rating, List<ChartRating> charts)
    {
        var layers = theme.State.B30;
        var art = layers["art"];
        var scale = w / 1800f;
        if (art.Visible)
        {
            var left = (float)(w * art.X / 100);
            var top = (float)(header * art.Y / 100);
            var size = (float)(w * 0.12 * art.Scale / 100);
            // Clip the profile art to a diamond.
            Point[] polygon = [new(left + size / 2, top), new(left + size, top + size / 2),
                new(left + size / 2, top + size), new(left, top + size / 2)];
            GdipSaveGraphics(g, out var state);
            GdipCreatePath(0, out var path);
            try
            {
                GdipAddPathPolygon(path, polygon, 4);
                // The clip is set inside a saved graphics state and restored afterwards, so later
                // drawing is not limited to the diamond.
                GdipSetClipPath(g, path, 1);
                DrawImage(g, AppearanceStore.ImageFile("art", theme), new Rect(left, top, size, size),
                    art.Opacity, art.Mirror, retain: false);
            }
            finally { GdipRestoreGraphics(g, state); GdipDeletePath(path); }
            Polygon(g, polygon, Color("#FFFFFF", .75), 1.5f * scale);
            var badge = new Rect(left + size * 0.38f, top + size * .76f, size * .78f, 43 * scale);
            RoundPanel(g, badge, 8 * scale, Color("#9964B8", .88), Color("#EDC9FF", .7), scale);
            Text(g, rating.ToString("F3", CultureInfo.InvariantCulture), badge, 30 * scale,
                "oxanium", Color("#FFFFFF"), theme, true, false, true, false, true, false, false, false, false);
        }
        var nameLayer = layers["name"];
        var ratingLayer = layers["rating"];
        if (nameLayer.Visible)
        {
            var x = (float)(w * nameLayer.X / 100);
            var y = (float)(header * nameLayer.Y / 100);
            // Reference art starts just right of center; use the larger insets
            // when its opacity intentionally extends behind the player block.
            var maximumNameWidth = Math.Max(0, w - x - 24 * scale);
            // The name stops 24 units short of a visible rating block to its right.
            if (ratingLayer.Visible && ratingLayer.X > nameLayer.X)
                maximumNameWidth = Math.Min(maximumNameWidth, (float)(w * (ratingLayer.X - nameLayer.X) / 100) - 24 * scale);
            var size = (float)((nameLayer.FontSize > 0 ? nameLayer.FontSize : 72 * scale) * nameLayer.Scale / 100);
            // v0.11 did not fit names internally. The B30 Arc limits below are
            // retained consistently for Center, Type and Horizontal behaviour.
            Text(g, "PLAYER", new Rect(x, y, maximumNameWidth, 30 * scale), 22 * scale, "geometric",
                Color(nameLayer.Color, nameLayer.Opacity / 100), theme, true, false, false, false, false, true, false, false, false);
            Text(g, name, new Rect(x, y + 31 * scale, maximumNameWidth, Math.Max(0, header - y - 31 * scale)), size,
                nameLayer.Font, Color(nameLayer.Color, nameLayer.Opacity / 100), theme, true, false, true, false, false, true, false, false, false);
        }
        if (ratingLayer.Visible)
        {
            var x = (float)(w * ratingLayer.X / 100);
            var y = (float)(header * ratingLayer.Y / 100);
            var maximumRatingWidth = Math.Max(0, w - x - 36 * scale);
            var size = (float)((ratingLayer.FontSize > 0 ? ratingLayer.FontSize : 48 * scale) * ratingLayer.Scale / 100);
            var lineHeight = size * 1.42f;
            // Averages the first 30 ratings. For an empty list, one default-constructed
            // ChartRating is averaged instead of throwing.
            var best = charts.Take(30).DefaultIfEmpty(new()).Average(c => c.Rating);
            // Calibrate the Arc rating block to its reference footprint.
            // v0.11's 72px default overlaps both surrounding rules.
            foreach (var value in new[] { $"PTT : {rating.ToString("F4", CultureInfo.InvariantCulture)}",
                $"B30 Avg : {best.ToString("F4", CultureInfo.InvariantCulture)}" })
            {
                Text(g, value, new Rect(x, y, maximumRatingWidth, lineHeight), size, ratingLayer.Font,
                    Color(ratingLayer.Color, ratingLayer.Opacity / 100), theme, false, false, true, false, false, true, false, false, false);
                // Each line advances by 1.42 × size, so the two lines stack without overlapping.
                y += lineHeight;
            }
        }
    }
    /// <summary>
    /// Rules run from 3 % to 29 % and from 71 % to 97 % of the width, and the centred title fills
    /// the 42 % between them at 57 % of the band height.
    /// </summary>
    static void ArcSection(nint g, AppearanceTheme theme, int w, float y, float height, string title)
    {
        var scale = w / 1800f;
        // Calibrate to the supplied reference's sparse lines and centred title.
        var midpoint = y + height * .5f;
        Lines(g, Color("#FFFFFF", .6), 1.2f * scale, new(w * .03f, midpoint), new(w * .29f, midpoint));
        Lines(g, Color("#FFFFFF", .6), 1.2f * scale, new(w * .71f, midpoint), new(w * .97f, midpoint));
        Text(g, title, new Rect(w * .29f, y + height * .1f, w * .42f, height * .88f), height * .57f,
            "oxanium", Color("#AEECF5"), theme, true, false, true, false, true, true, false, false, false);
    }
    // Port the browser renderer's cut-corner silhouette and diamond card marks.
    // Keep the panel fill fixed; accent/rarity edge strokes follow settings.
    static void InfCardPanel(nint g, Rect r, float unit, string difficulty)
    {
        // A seven-point outline with cut top-left, top-right and bottom-right corners, scaled by
        // unit. The fill and stroke use fixed colours; only the top-right part of the upper rule
        // takes the difficulty colour.
        Point[] outline = [new(r.X + 10 * unit, r.Y), new(r.X + r.W - 8 * unit, r.Y), new(r.X + r.W, r.Y + 8 * unit),
            new(r.X + r.W, r.Y + r.H - 10 * unit), new(r.X + r.W - 10 * unit, r.Y + r.H), new(r.X, r.Y + r.H),
            new(r.X, r.Y + 10 * unit)];
        Polygon(g, outline, Color("#182731", .96), 0);
        Polygon(g, outline, Color("#92D5E2", .36), 1.1f * unit);
        Polygon(g, [new(r.X + 10 * unit, r.Y + 1), new(r.X + 43 * unit, r.Y + 1), new(r.X + 12 * unit, r.Y + 32 * unit),
            new(r.X + 1, r.Y + 32 * unit), new(r.X + 1, r.Y + 11 * unit)], Color("#86DFEB", .22), 0);
        Lines(g, Color("#8FE5ED", .85), 1.8f * unit, new(r.X + 14 * unit, r.Y + unit), new(r.X + r.W * .66f, r.Y + unit));
        Lines(g, Color(difficulty, .8), 1.8f * unit, new(r.X + r.W * .66f, r.Y + unit), new(r.X + r.W - 10 * unit, r.Y + unit));
        Lines(g, Color("#9AEAF2", .78), unit, new(r.X + r.W - 2 * unit, r.Y + r.H - 28 * unit),
            new(r.X + r.W - 2 * unit, r.Y + r.H - 12 * unit), new(r.X + r.W - 12 * unit, r.Y + r.H - 2 * unit),
            new(r.X + r.W - 28 * unit, r.Y + r.H - 2 * unit));
    }
    /// <summary>
    /// PD gets a pink scheme and every other clear state violet. Three widening translucent strokes
    /// form the glow, then the rounded panel and ink-centred text go on top.
    /// </summary>
    static void ArcClearMark(nint g, Rect badge, string clear, float unit, AppearanceTheme theme)
    {
        var colour = clear == "PD" ? "#FF8DD7" : "#BFA3FF";
        foreach (var glow in new[] { (10f, .07), (6f, .14), (3f, .35) })
            Stroke(g, new(badge.X + 1, badge.Y + 1, badge.W - 2, badge.H - 2), Color(colour, glow.Item2), glow.Item1 * unit);
        RoundPanel(g, badge, 4 * unit, Color(clear == "PD" ? "#4B1E45" : "#382956", .98), Color(colour), 1.8f * unit);
        Text(g, clear, badge, 23 * unit, "oxanium", Color("#FFF6FE"), theme,
            true, false, true, true, true, false, false, true, true);
    }
    /// <summary>
    /// Draws one arc card, with sizes taken from a 550-wide design (unit = card.W / 550). A null
    /// chart draws a rank placeholder. Otherwise the jacket takes at most 29 % of the width, and
    /// the text column shows the rating row, rank box, title, artist, score, grade, DIVE and clear
    /// mark. Title and artist stack using the height Text returns.
    /// </summary>
    static void ArcCard(nint g, AppearanceTheme theme, Rect card, ChartRating? chart, int rank, bool jackets)
    {
        var canvas = theme.State.Canvas["b30"];
        var unit = card.W / 550f;
        var cardScale = (float)(canvas.CardScale / 100.0);
        var inset = 8 * unit;
        var difficulty = chart is null ? "#ACA2B7" : ChartBadge.DifficultyColor(chart.Difficulty);
        InfCardPanel(g, card, unit, difficulty);
        if (chart is null)
        {
            Text(g, $"#{rank}  —", new Rect(card.X + inset, card.Y + inset, card.W - inset * 2, card.H - inset * 2), 25 * unit, canvas.CardFont,
                Color("#B3C5D9"), theme);
            return;
        }
        var jacketSize = jackets ? Math.Min(card.H - inset * 2, card.W * .29f) : 0;
        var textLeft = card.X + inset + (jackets ? jacketSize + 8 * unit : 0);
        var textW = card.X + card.W - inset - textLeft;
        if (jackets)
        {
            Rect jacket = new(card.X + inset, card.Y + (card.H - jacketSize) / 2, jacketSize, jacketSize);
            GdipSaveGraphics(g, out var jacketState);
            var jacketClip = RoundPath(jacket, 5 * unit);
            try
            {
                GdipSetClipPath(g, jacketClip, 1);
                DrawImage(g, AppearanceStore.SafePath($"jacket/{SongInfoCache.GetBaseName(chart.SongId)}.png"), jacket,
                    contain: true, retain: false);
            }
            finally { GdipRestoreGraphics(g, jacketState); GdipDeletePath(jacketClip); }
            JacketBadges(g, jacket, chart, canvas, theme, includeGrade: false);
        }
        var rankW = 48 * unit, rowH = 25 * unit;
        var textUnit = unit * cardScale;
        Fill(g, new Rect(textLeft, card.Y + inset, textW - rankW, rowH), Color(difficulty, .3));
        // Rank 1 gets a gold box with dark text; other ranks get a dark box with light text.
        Fill(g, new Rect(card.X + card.W - inset - rankW, card.Y + inset, rankW, rowH), Color(rank == 1 ? "#E8C54D" : "#324551"));
        var difficultyCode = chart.Difficulty == "Forbidden" ? "FBD" : chart.Difficulty == "Ultimate" ? "ULT" : chart.Difficulty == "Evolved" ? "EVO" : "MIN";
        // autoview's reference result row supplies roughly ten px of
        // same-size separation; keep it in Horizontal mode too.
        Text(g, $"{chart.Rating.ToString("F4", CultureInfo.InvariantCulture)}  {difficultyCode} [{chart.Constant.ToString("0.0", CultureInfo.InvariantCulture)}]",
            new Rect(textLeft + 4 * unit, card.Y + inset + 3 * unit, textW - rankW - 6 * unit, rowH), 17 * textUnit * (float)(canvas.DifficultyScale / 125),
            canvas.CardFont, Color("#FFFFFF"), theme, true, false, true, false, false, false, true, false, false);
        Text(g, $"#{rank}", new Rect(card.X + card.W - inset - rankW, card.Y + inset + 3 * unit, rankW, rowH), 17 * textUnit,
            canvas.CardFont, Color(rank == 1 ? "#25313A" : "#E5F3FA"), theme, true, false, true, false, true, false, true, false, false);
        var titleY = card.Y + inset + rowH + 3 * unit;
        // Leave room for measured three-line CJK/artist wrapping; never let it
        // pass into score/DIVE.
        var scoreY = card.Y + card.H - inset - 62 * unit;
        var grade = ChartBadge.Grade(chart.Score);
        var diveY = card.Y + card.H - inset - 20 * unit;
        // Aspect-preserving cap for long CJK/Latin metadata and THREE-word
        // Horizontal names: same-size, with only the top edge moving upward.
        var titleMax = Math.Min(40 * unit, Math.Max(18 * unit, scoreY - titleY - 28 * unit));
        var titleUsed = Text(g, ChartTitle(chart.SongId, theme), new Rect(textLeft, titleY, textW, titleMax), 29 * textUnit, canvas.CardFont,
            Color(canvas.CardColor), theme, true, false, true, false, false, false, false, false, false);
        // The artist starts just below whatever height the title actually used, so a one-line
        // title leaves more room for the artist.
        var artistY = titleY + titleUsed + unit;
        Text(g, ChartArtist(chart.SongId, theme), new Rect(textLeft, artistY, textW, Math.Max(0, scoreY - artistY - 2 * unit)),
            15 * textUnit * (float)(canvas.ArtistScale / 100), canvas.CardFont, Color("#B5C9DA"), theme, false, false, true, false, false, false, false, false, false);
        // Space for the grade is reserved only when grades are shown, so the score can use the
        // full width otherwise.
        var gradeReserve = canvas.JacketGrades ? 76 * unit : 0;
        Text(g, chart.Score.ToString("N0", CultureInfo.InvariantCulture), new Rect(textLeft, scoreY, textW - gradeReserve, 43 * unit),
            32 * textUnit * (float)(canvas.ScoreScale / 100), canvas.CardFont, Color(canvas.CardColor), theme, false, false, true, false, false, false, false, false, false);
        if (canvas.JacketGrades)
            Text(g, grade, new Rect(card.X + card.W - inset - gradeReserve, scoreY, gradeReserve, 43 * unit), 31 * textUnit,
                "oxanium", Color(grade == "EX+" ? "#C1AEFF" : grade == "EX" ? "#A2E1F0" : "#D8B6E8"),
                theme, true, false, true, true, true, false, false, false, false);
        Text(g, $"DIVE {chart.PaceValue.ToString("+0;-0;0", CultureInfo.InvariantCulture)}", new Rect(textLeft, diveY, textW, 23 * unit), 16 * textUnit, canvas.CardFont,
            Color("#9DCADA"), theme, true, false, false, false, false, false, false, false, false);
        var clear = canvas.JacketClearStates ? ChartBadge.Clear(chart) : "";
        if (clear.Length > 0)
            ArcClearMark(g, new(card.X + card.W - inset - 65 * unit, card.Y + card.H - inset - 30 * unit, 65 * unit, 30 * unit), clear, unit, theme);
    }
    /// <summary>
    /// Lays out the arc sheet: a background over the full height including the footer, the profile
    /// header, a BEST 30 section of 30 cards, and an optional overflow section. Overflow needs
    /// ShowOverflow and more than 30 charts, and shows at most 9 more. With 3 columns and 35
    /// charts: 10 main rows plus ceil(5 / 3) = 2 overflow rows.
    /// </summary>
    static void ArcB30(nint g, AppearanceTheme theme, int w, int fullHeight, string name, double rating, List<ChartRating> charts, bool jackets)
    {
        var canvas = theme.State.Canvas["b30"];
        var contentHeight = canvas.Height;
        var unit = w / 1800f;
        var margin = w * .03f;
        var gap = canvas.Gap;
        var header = contentHeight * (float)(canvas.HeaderHeight / 100.0);
        var sectionHeight = 84 * unit;
        var columns = canvas.Columns;
        bool overflow = canvas.ShowOverflow && charts.Count > 30;
        int mainRows = (int)Math.Ceiling(30.0 / columns);
        int overflowRows = overflow ? (int)Math.Ceiling((double)Math.Min(9, charts.Count - 30) / columns) : 0;
        int rows = mainRows + overflowRows;
        float cardW = (w - 2 * margin - (columns - 1) * gap) / columns;
        // Card height divides what remains after the header, the section bands, the margin and the
        // gaps the grid draws: one fewer than the rows in each section.
        float cardH = (contentHeight - header - sectionHeight * (overflow ? 2 : 1) - margin - gap * Math.Max(0, rows - (overflow ? 2 : 1))) / rows;
        ArcBackground(g, theme, w, fullHeight);
        ArcProfile(g, theme, w, (int)header, name, rating, charts);
        ArcSection(g, theme, w, header, sectionHeight, "BEST 30");
        float y = header + sectionHeight;
        // Missing charts are passed as null so every slot is still drawn as a placeholder.
        for (int i = 0; i < 30; i++)
            ArcCard(g, theme, new Rect(margin + i % columns * (cardW + gap), y + i / columns * (cardH + gap), cardW, cardH),
                i < charts.Count ? charts[i] : null, i + 1, jackets);
        if (overflow)
        {
            // The second section starts directly after the last main row's bottom edge, without an
            // extra gap.
            var secondY = y + mainRows * cardH + (mainRows - 1) * gap;
            ArcSection(g, theme, w, secondY, sectionHeight, "OVER FLOW");
            secondY += sectionHeight;
            // Do not force an empty second grid row for 31-36 charts; consume
            // exactly the rows supplied by the in-game OVERFLOW data.
            for (int i = 30; i < Math.Min(39, charts.Count); i++)
            {
                var j = i - 30;
                ArcCard(g, theme, new Rect(margin + j % columns * (cardW + gap), secondY + j / columns * (cardH + gap), cardW, cardH), charts[i], i + 1, jackets);
            }
        }
    }
    /// <summary>
    /// Draws corner brackets, then the medal glyph as a path. The glyph is laid out at a fixed
    /// size, measured, then scaled and centred to fill the slot. If building or measuring the path
    /// fails, only the brackets remain. Three glow strokes go under a gradient fill.
    /// </summary>
    static void DrawCompletionMedal(nint g, AppearanceTheme theme, CompletionMedal medal, Rect rect, float unit)
    {
        float inset = 8 * unit;
        Lines(g, Color(medal.Color, .75), 1.4f * unit, new(rect.X + inset, rect.Y + 21 * unit), new(rect.X + inset, rect.Y + inset), new(rect.X + 28 * unit, rect.Y + inset));
        Lines(g, Color("#A7F3FF", .7), 1.4f * unit, new(rect.X + rect.W - 28 * unit, rect.Y + rect.H - inset), new(rect.X + rect.W - inset, rect.Y + rect.H - inset), new(rect.X + rect.W - inset, rect.Y + rect.H - 21 * unit));
        var family = FontFamily("completion-medal", theme);
        // Falls back to the japanese family when the medal font lacks the glyph.
        if (!Supports(family, medal.Glyph)) family = FontFamily("japanese", theme);
        GdipCreatePath(0, out var path);
        GdipCreateStringFormat(0x1000, 0, out var format);
        try
        {
            Rect baseline = new(0, 0, 500 * unit, 500 * unit);
            if (GdipAddPathString(path, medal.Glyph, -1, family, 0, 76 * unit, ref baseline, format) != 0
                || GdipGetPathWorldBounds(path, out var baselineInk, nint.Zero, nint.Zero) != 0 || baselineInk.W <= 0 || baselineInk.H <= 0) return;
            // Emphasize the original seal character by filling the fixed slot
            // rather than multiplying the previously compact default by 3x.
            var scale = Math.Min((rect.W - 21 * unit) / baselineInk.W, (rect.H - 15 * unit) / baselineInk.H);
            var tx = rect.X + rect.W / 2 - scale * (baselineInk.X + baselineInk.W / 2);
            var ty = rect.Y + rect.H / 2 - scale * (baselineInk.Y + baselineInk.H / 2);
            GdipCreateMatrix2(scale, 0, 0, scale, tx, ty, out var matrix);
            try { GdipTransformPath(path, matrix); }
            finally { GdipDeleteMatrix(matrix); }
            foreach (var pass in new[] { (10f, .06), (6f, .13), (2.4f, .35) })
            {
                GdipCreatePen1(Color(medal.Color, pass.Item2), pass.Item1 * unit, 2, out var pen);
                try { GdipDrawPath(g, pen, path); }
                finally { GdipDeletePen(pen); }
            }
            Rect gradient = rect;
            GdipCreateLineBrushFromRect(ref gradient, Color("#FFFFFF"), Color(medal.Color), 1, 0, out var brush);
            try
            {
                // GDI+ expects increasing normalized gradient positions.
                GdipSetLinePresetBlend(brush, [Color("#FFFFFF"), Color(medal.Color),
                    Color("#F3FCFF"), Color(medal.Color)], [0, .38f, .62f, 1], 4);
                GdipFillPath(g, brush, path);
            }
            finally { GdipDeleteBrush(brush); }
        }
        finally { GdipDeleteStringFormat(format); GdipDeletePath(path); }
    }
    /// <summary>
    /// Without a medal, the title is centred in a fixed band. With one, the size shrinks in
    /// half-unit steps from 43 until the one-line width fits beside the medal; the title and medal
    /// are then centred as a group. If no size fits, the loop ends at 11.5 units with the full
    /// available width, and Text's own fitting shrinks further.
    /// </summary>
    static void CompletionTitle(nint g, AppearanceTheme theme, CompletionView view, int width, float unit, string localeFont)
    {
        Rect title = new(78 * unit, 235 * unit, width - 156 * unit, 65 * unit);
        if (view.Medal is null)
        {
            Text(g, view.Title, title, 43 * unit, localeFont, Color("#AEECF5"), theme,
                true, false, true, false, true, false, false, true, true);
            return;
        }
        // Keep the medal slot and its gap proportional to the design width.
        float medalSize = 84 * unit, medalGap = 13 * unit;
        // At unit 1 on an 1800-wide table, the band is 1644 wide and the title may use 1644 − 84 −
        // 13 = 1547.
        float availableTitleW = title.W - medalSize - medalGap;
        // Re-measure from the largest type size down instead of assuming the
        // same 43px measurement is reused at every candidate scale.
        var titleFamily = FontFamily(localeFont, theme);
        float titleW = availableTitleW, titleSize = 43 * unit;
        var titleFormat = nint.Zero;
        GdipCreateStringFormat(0x1000, 0, out titleFormat);
        try
        {
            for (; titleSize >= 12 * unit; titleSize -= .5f * unit)
            {
                if (GdipCreateFont(titleFamily, titleSize, 1, 2, out var candidate) != 0)
                    GdipCreateFont(titleFamily, titleSize, 0, 2, out candidate);
                if (candidate == nint.Zero) break;
                try
                {
                    Rect candidateRect = new(0, 0, 1000000, 1000000);
                    GdipMeasureString(g, view.Title, -1, candidate, ref candidateRect, titleFormat,
                        out var measured, out var fitted, out _);
                    if (fitted >= view.Title.Length && measured.W + 4 * unit <= availableTitleW)
                    {
                        titleW = measured.W + 4 * unit;
                        break;
                    }
                }
                finally { GdipDeleteFont(candidate); }
            }
        }
        finally { GdipDeleteStringFormat(titleFormat); }
        var groupLeft = (width - titleW - medalGap - medalSize) / 2;
        Text(g, view.Title, new Rect(groupLeft, title.Y, titleW, title.H), titleSize, localeFont,
            Color("#AEECF5"), theme, true, false, true, false, true, false, false, true, true);
        DrawCompletionMedal(g, theme, view.Medal, new Rect(groupLeft + titleW + medalGap,
            226 * unit, medalSize, medalSize), unit);
    }
    /// <summary>
    /// A PM outranks FC, and FC outranks a plain clear, so each row gets exactly one status colour.
    /// </summary>
    static string CompletionColor(CompletionChart row)
    {
        return row.IsPM ? "#FF8DD7" : row.IsFC ? "#B699FF" : row.IsClear ? "#9CE8EB" : "#ACBACA";
    }
    /// <summary>
    /// Draws one completion card with the jacket as a square of the card height minus insets. In
    /// the export context, jackets load through 256-pixel completion thumbnails instead of full
    /// images. The previous limit is restored in the finally, even on error. Unplayed charts get a
    /// dimmed jacket with a difficulty outline; played charts get clear badges only.
    /// </summary>
    static void CompletionCard(nint g, AppearanceTheme theme, Rect card, CompletionChart row)
    {
        var canvas = theme.State.Canvas["b30"];
        var unit = card.W / 550f;
        var inset = 9 * unit;
        var difficultyColor = ChartBadge.DifficultyColor(row.Difficulty);
        var clearColor = CompletionColor(row);
        InfCardPanel(g, card, unit, difficultyColor);
        var cover = card.H - inset * 2;
        var textLeft = card.X + inset + cover + 10 * unit;
        var textW = card.X + card.W - inset - textLeft;
        Rect jacket = new(card.X + inset, card.Y + inset, cover, cover);
        GdipSaveGraphics(g, out var jacketState);
        var jacketClip = RoundPath(jacket, 5 * unit);
        var previous = Context.SourceImageLimit;
        try
        {
            if (!Context.Preview) Context.SourceImageLimit = 256;
            GdipSetClipPath(g, jacketClip, 1);
            DrawImage(g, AppearanceStore.SafePath($"jacket/{row.BaseName}.png"), jacket,
                row.Played ? 100 : 48, contain: true, retain: false);
        }
        finally { Context.SourceImageLimit = previous; GdipRestoreGraphics(g, jacketState); GdipDeletePath(jacketClip); }
        if (row.Played)
            JacketBadges(g, jacket, row.Chart!, new AppearanceCanvas
            {
                JacketGrades = false, JacketClearStates = true, JacketGlow = canvas.JacketGlow
            }, theme, includeGrade: false);
        else Stroke(g, jacket, Color(difficultyColor, .55), 2 * unit);

        var difficulty = row.Difficulty == "Forbidden" ? "FBD" : row.Difficulty == "Ultimate" ? "ULT" : row.Difficulty == "Evolved" ? "EVO" : "MIN";
        var rowH = 26 * unit, statusW = 88 * unit;
        Fill(g, new Rect(textLeft, card.Y + inset, textW - statusW, rowH), Color(difficultyColor, .32));
        Fill(g, new Rect(textLeft + textW - statusW, card.Y + inset, statusW, rowH), Color(clearColor, .2));
        Text(g, $"{difficulty} [{CompletionRecords.FormatConstant(row.Constant)}]", new Rect(textLeft + 4 * unit,
            card.Y + inset + 2 * unit, textW - statusW - 6 * unit, rowH), 18 * unit, canvas.CardFont,
            Color("#FFFFFF"), theme, true, false, true, false, false, false, true);
        // Status text uses the card font only for played, cleared rows; other states use the
        // locale's CJK family.
        Text(g, row.Status, new Rect(textLeft + textW - statusW, card.Y + inset + 2 * unit, statusW, rowH),
            16 * unit, row.Played && row.IsClear ? canvas.CardFont : theme.InterfaceLanguage == "ja" ? "japanese" : "chinese",
            Color(clearColor), theme, true, false, true, false, true, false, true);
        var titleY = card.Y + inset + rowH + 4 * unit, contentBottom = card.Y + card.H - inset;
        // Leave enough height for measured three-line CJK/Latin wrapping.
        var scoreY = contentBottom - 66 * unit;
        // Cap rather than only steal from the album artist band; this keeps
        // any reasonable localized three-line title inside its card body.
        var titleH = Math.Min(42 * unit, Math.Max(22 * unit, scoreY - titleY - 26 * unit));
        var titleUsed = Text(g, row.Title, new Rect(textLeft, titleY, textW, titleH), 28 * unit,
            canvas.CardFont, Color(row.Played ? "#F1F3FF" : "#ADC2CE"), theme, true, false, true, false, false, false, false, false, false);
        var artistY = titleY + titleUsed + unit;
        Text(g, row.Artist, new Rect(textLeft, artistY, textW, Math.Max(0, scoreY - artistY - 2 * unit)),
            15 * unit, canvas.CardFont, Color("#ADC2CE"), theme,
            false, false, true, false, false, false, false, false, false);
        var scoreReserve = row.Played ? 76 * unit : 0;
        // Unplayed rows show their status text in the score slot, in the locale font and a muted
        // colour.
        Text(g, row.Played ? row.Score!.Value.ToString("N0", CultureInfo.InvariantCulture) : row.Status,
            new Rect(textLeft, scoreY, textW - scoreReserve, 42 * unit), row.Played ? 32 * unit : 25 * unit,
            row.Played ? "oxanium" : theme.InterfaceLanguage == "ja" ? "japanese" : "chinese", Color(row.Played ? "#F1F3FF" : "#879DAA"),
            theme, false, false, true, false, false, false, false, false, false);
        // The grade shares the scoreY baseline; DIVE+PTT occupies its own row
        // and never contacts the grade.
        if (row.Played)
        {
            Text(g, row.Grade!, new Rect(textLeft + textW - scoreReserve, scoreY, scoreReserve, 42 * unit), 29 * unit,
                "oxanium", Color(row.Grade == "EX+" ? "#D0B8FF" : "#A2E1F0"), theme,
                true, false, true, true, true, false, false, false, false);
            Text(g, $"DIVE {row.Dive!.Value.ToString("+0;-0;0", CultureInfo.InvariantCulture)}  ·  PTT {row.Rating!.Value.ToString("F4", CultureInfo.InvariantCulture)}",
                new Rect(textLeft, card.Y + card.H - inset - 20 * unit, textW, 21 * unit), 14 * unit,
                canvas.CardFont, Color("#9DCADA"), theme, false, false, true, false);
        }
    }
    static void CompletionHeader(nint g, AppearanceTheme theme, CompletionView view, int width)
    {
        // Keep the album and overall sides visually balanced with the original
        // 1800px INFALSUS reference rather than scaling the whole panel up.
        var scale = width / 1800f;
        var left = 54 * scale;
        var album = 38 * scale;
        var albumSize = 154 * scale;
        Point[] diamond = [new(left + albumSize / 2, album), new(left + albumSize, album + albumSize / 2),
            new(left + albumSize / 2, album + albumSize), new(left, album + albumSize / 2)];
        GdipSaveGraphics(g, out var albumState);
        var albumClip = nint.Zero;
        try
        {
            GdipCreatePath(0, out albumClip);
            GdipAddPathPolygon(albumClip, diamond, 4);
            GdipSetClipPath(g, albumClip, 1);
            DrawImage(g, AppearanceStore.ImageFile("art", theme), new Rect(left, album, albumSize, albumSize), retain: false);
        }
        finally { GdipRestoreGraphics(g, albumState); if (albumClip != nint.Zero) GdipDeletePath(albumClip); }
        Polygon(g, diamond, Color("#B5E9F3", .7), 1.5f * scale);
        Text(g, "PLAYER", new Rect(250 * scale, 50 * scale, 850 * scale, 34 * scale), 22 * scale, "geometric", Color("#B6D6E0"), theme, true);
        Text(g, view.PlayerName, new Rect(250 * scale, 86 * scale, 850 * scale, 100 * scale), 62 * scale, theme.State.B30["name"].Font, Color("#FFFFFF"), theme, true, false, true);
        Text(g, "POTENTIAL", new Rect(width - 380 * scale, 50 * scale, 325 * scale, 34 * scale), 22 * scale, "geometric", Color("#B6D6E0"), theme, true);
        Text(g, view.RatingDisplay, new Rect(width - 380 * scale, 86 * scale, 325 * scale, 100 * scale), 68 * scale, "oxanium", Color("#FFFFFF"), theme, true, false, true);
        var localeFont = view.Language == "ja" ? "japanese" : "chinese";
        Rect titlePanel = new(54 * scale, 224 * scale, width - 108 * scale, 88 * scale);
        if (!string.IsNullOrEmpty(view.PackArtwork))
            DrawImage(g, AppearanceStore.SafePath(view.PackArtwork!), titlePanel, retain: false);
        Fill(g, titlePanel, Color("#101D29", .7));
        Lines(g, Color("#AEECF5", .75), 2 * scale,
            new(titlePanel.X, titlePanel.Y), new(titlePanel.X, titlePanel.Y + titlePanel.H));
        CompletionTitle(g, theme, view, width, scale, localeFont);
        var c = view.Counts;
        (string Name, int Count, string Color)[] counts =
        [
            ("Clear", c.Clear, "#9CE8EB"), ("EX", c.EX, "#A2E1F0"),
            ("EX+", c.EXPlus, "#D0B8FF"), ("FL", c.FL, "#B699FF"), ("PD", c.PD, "#FF8DD7")
        ];
        var chipLeft = 54 * scale;
        var chipGap = 18 * scale;
        // Five chips with four gaps share the inner width: (1800 − 108 − 72) / 5 = 324 at scale 1.
        var chipW = (width - 2 * chipLeft - 4 * chipGap) / 5;
        for (var index = 0; index < counts.Length; index++)
        {
            Rect rect = new(chipLeft + index * (chipW + chipGap), 330 * scale, chipW, 94 * scale);
            InfCardPanel(g, rect, scale, counts[index].Color);
            Text(g, counts[index].Name, new Rect(rect.X, rect.Y + 7 * scale, rect.W, 30 * scale), 22 * scale,
                "oxanium", Color(counts[index].Color), theme, true, false, true, false, true);
            Text(g, $"{counts[index].Count} / {c.Total}", new Rect(rect.X, rect.Y + 38 * scale, rect.W, 46 * scale),
                34 * scale, "oxanium", Color("#F1F3FF"), theme, true, false, true, false, true);
        }
        // Label picks one of its two strings according to the view's language.
        Text(g, CompletionRecords.Label(view.Language, "累计达成  ·  已游玩 ", "累積達成  ·  プレイ済み ") + $"{c.Played} / {c.Total}"
            + CompletionRecords.Label(view.Language, "  ·  EX 含 EX+，FL 含 PD", "  ·  EX は EX+、FL は PD を含む"),
            new Rect(54 * scale, 438 * scale, width - 108 * scale, 30 * scale), 20 * scale, localeFont, Color("#B6C9D7"), theme,
            false, false, true, false, true);
    }
    /// <summary>
    /// Renders the completion table at a fixed 1800-pixel design: three 544-pixel columns, where 54
    /// + 3 × 544 + 2 × 30 = 1746, which also ends the footer rule. Ten charts give 4 rows and a
    /// height of max(820, 490 + 4 × 214 + 100) = 1446. A preview is drawn 1000 pixels wide through
    /// the world transform. An export clears its thumbnails afterwards.
    /// </summary>
    public static bool CompletionTable(string file, CompletionView view, AppearanceTheme theme, bool preview,
        DateTimeOffset? generatedAt = null)
    {
        var target = preview ? PreviewContext : ExportContext;
        lock (target.Gate)
        {
            using var renderScope = new RenderScope(target);
            Ready(theme);
            const int width = 1800, margin = 54, gap = 30, cardW = 544, cardH = 184;
            // Adding 2 before the integer division rounds up, giving one row per three charts or
            // part of three.
            var rows = (view.Charts.Count + 2) / 3;
            var height = Math.Max(820, 490 + rows * (cardH + gap) + 100);
            // Preview uses a live renderer-level downscale so the glass, hex
            // scene and diamond fill stay continuous instead of leaving the
            // browser to blur a scaled PNG.
            var previewScale = preview ? 1000.0 / width : 1;
            nint g, image;
            image = Bitmap((int)Math.Round(width * previewScale), (int)Math.Round(height * previewScale), out g);
            try
            {
                if (preview)
                    Check(GdipScaleWorldTransform(g, (float)previewScale, (float)previewScale, 0), "completion preview scale");
                ArcBackground(g, theme, width, height);
                CompletionHeader(g, theme, view, width);
                for (var index = 0; index < view.Charts.Count; index++)
                {
                    var column = index % 3;
                    var row = index / 3;
                    CompletionCard(g, theme, new Rect(margin + column * (cardW + gap), 490 + row * (cardH + gap), cardW, cardH), view.Charts[index]);
                }
                // With no charts, a localised notice fills the space where the first row would be.
                if (view.Charts.Count == 0)
                    Text(g, CompletionRecords.Label(view.Language, "没有符合筛选的谱面", "条件に一致する譜面がありません"), new Rect(54, 525, 1692, 160), 48,
                        view.Language == "ja" ? "japanese" : "chinese", Color("#ACC6D4"), theme, true, false, true, false, true);
                var footerY = height - 64;
                Lines(g, Color("#C6D7DF", .35), 1.2f, new(54, footerY), new(1746, footerY));
                Text(g, $"DorraVik @ {B30Timestamp(generatedAt ?? DateTimeOffset.Now)}", new Rect(54, footerY + 17, 1692, 36), 23,
                    "chinese", Color("#D2DFE8"), theme, true, false, true, false, true);
                var png = Png;
                return GdipSaveImageToFile(image, file, ref png, nint.Zero) == 0;
            }
            finally
            {
                GdipDeleteGraphics(g);
                DisposeBitmap(image);
                // Frees the thumbnails the export context loaded for the cards, instead of leaving
                // them held until the next theme change.
                if (!preview) ClearPreviewImages(target);
            }
        }
    }

    /// <summary>
    /// Installs a context for the current thread and restores the previous one on Dispose, so
    /// nested scopes unwind in order. It must be disposed on the thread that created it, because
    /// the slot is thread-static.
    /// </summary>
    readonly struct RenderScope : IDisposable
    {
        readonly RenderContext? previous;
        public RenderScope(RenderContext value)
        {
            previous = _context;
            _context = value;
        }
        public void Dispose() => _context = previous;
    }

    /// <summary>
    /// Holds one rendering target's lock, handle caches, thumbnail cache and last-seen theme state.
    /// Ready and ClearContext keep these consistent with the active theme.
    /// </summary>
    sealed class RenderContext(object gate, Dictionary<string, nint> images,
        Dictionary<string, (nint, nint)> families, Dictionary<nint, Dictionary<char, bool>> glyphs, HashSet<string> fonts)
    {
        /// <summary>
        /// The first Ready call never returns early, because Theme starts null and a non-null theme
        /// never matches it.
        /// </summary>
        public int Generation = -1;
        public readonly object Gate = gate;
        public readonly Dictionary<string, nint> Images = images;
        public readonly Dictionary<string, (nint Family, nint Collection)> Families = families;
        public readonly Dictionary<nint, Dictionary<char, bool>> Glyphs = glyphs;
        public readonly HashSet<string> PrivateFonts = fonts;
        public readonly Dictionary<string, PreviewImageEntry> Previews = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a thumbnail handle to its source's full size, for DrawImage's crop scaling.
        /// </summary>
        public readonly Dictionary<nint, (uint Width, uint Height)> OriginalSizes = [];
        /// <summary>
        /// Sum of Bytes over all entries in Previews, checked against PreviewImageBudget.
        /// </summary>
        public int PreviewBytes;
        /// <summary>
        /// Rising counter stamped on each thumbnail use; the lowest value is evicted first.
        /// </summary>
        public long UseCounter;
        public string Resources = "";
        public AppearanceTheme? Theme;
        public bool Preview;
        /// <summary>
        /// A nonzero value routes Image through thumbnails of that size even outside the preview
        /// context; CompletionCard sets it only for the duration of a draw.
        /// </summary>
        public int SourceImageLimit;
        public RenderContext() : this(new object(),
            new Dictionary<string, nint>(StringComparer.OrdinalIgnoreCase), new Dictionary<string, (nint, nint)>(),
            new Dictionary<nint, Dictionary<char, bool>>(), new HashSet<string>(StringComparer.OrdinalIgnoreCase)) { }
    }
    /// <summary>
    /// Stamp holds the source's write-time ticks and Limit the thumbnail size; a cached entry is
    /// reused only when both match.
    /// </summary>
    sealed class PreviewImageEntry
    {
        public nint Image;
        public long Stamp;
        public long Used;
        public int Bytes;
        public int Limit;
    }
    /// <summary>
    /// Serialised beside each thumbnail. Width and Height hold the source's size, not the
    /// thumbnail's, and File is rewritten on every read.
    /// </summary>
    sealed class PreviewFile
    {
        public string File { get; set; } = "";
        public uint Width { get; set; }
        public uint Height { get; set; }
    }

    /// <summary>
    /// Instances go by reference to native calls that read four consecutive floats, so the field
    /// order X, Y, W, H must stay as declared.
    /// </summary>
    struct Rect(float x, float y, float w, float h)
    {
        public float X = x, Y = y, W = w, H = h;
    }
    sealed class CachedExport
    {
        public string Key = "";
        public byte[] Png = [];
    }

    /// <summary>
    /// Passed as arrays to native calls that read pairs of floats, so the field order must stay X,
    /// Y.
    /// </summary>
    struct Point(float x, float y)
    {
        public float X = x, Y = y;
    }

    /// <summary>
    /// Twenty-five floats in row order, passed by reference as a colour matrix. DrawImage and
    /// ArcBackground change only M33 from identity, to set opacity.
    /// </summary>
    struct Matrix
    {
        public float M00, M01, M02, M03, M04;
        public float M10, M11, M12, M13, M14;
        public float M20, M21, M22, M23, M24;
        public float M30, M31, M32, M33, M34;
        public float M40, M41, M42, M43, M44;
    }

    /// <summary>
    /// Only Version is set before startup; the other fields stay zero.
    /// </summary>
    struct StartupInput
    {
        public uint Version;
        public nint Callback;
        public int SuppressThread;
        public int SuppressCodecs;
    }

    /// <summary>
    /// Every GDI+ import returns a status code; zero means success, as Check expects.
    /// </summary>
    [DllImport("gdiplus.dll")] static extern int GdipScaleWorldTransform(nint graphics, float sx, float sy, int order);
    [DllImport("gdiplus.dll")] static extern int GdipDrawImageRectI(nint graphics, nint image, int x, int y, int width, int height);
    [DllImport("gdiplus.dll")] static extern int GdipCloneBitmapAreaI(int x, int y, int width, int height,
        int format, nint source, out nint clone);
    [DllImport("gdiplus.dll")] static extern int GdiplusStartup(out nint token, ref StartupInput input, nint output);
    [DllImport("gdiplus.dll")] static extern int GdipCreateBitmapFromScan0(int w, int h, int stride, int format, nint data, out nint bitmap);
    [DllImport("gdiplus.dll", CharSet = CharSet.Unicode)] static extern int GdipCreateBitmapFromFile(string file, out nint bitmap);
    [DllImport("gdiplus.dll")] static extern int GdipDisposeImage(nint image);
    [DllImport("gdiplus.dll")] static extern int GdipGetImageGraphicsContext(nint image, out nint graphics);
    [DllImport("gdiplus.dll")] static extern int GdipDeleteGraphics(nint graphics);
    [DllImport("gdiplus.dll")] static extern int GdipGetImageWidth(nint image, out uint w);
    [DllImport("gdiplus.dll")] static extern int GdipGetImageHeight(nint image, out uint h);
    [DllImport("gdiplus.dll")] static extern int GdipGraphicsClear(nint g, int color);
    [DllImport("gdiplus.dll")] static extern int GdipSetSmoothingMode(nint g, int mode);
    [DllImport("gdiplus.dll")] static extern int GdipSetInterpolationMode(nint g, int mode);
    [DllImport("gdiplus.dll")] static extern int GdipSetTextRenderingHint(nint g, int mode);
    [DllImport("gdiplus.dll")] static extern int GdipCreateSolidFill(int color, out nint brush);
    [DllImport("gdiplus.dll")] static extern int GdipFillRectangle(nint g, nint brush, float x, float y, float w, float h);
    [DllImport("gdiplus.dll")] static extern int GdipDeleteBrush(nint brush);
    [DllImport("gdiplus.dll")] static extern int GdipCreatePen1(int color, float width, int unit, out nint pen);
    [DllImport("gdiplus.dll")] static extern int GdipDrawRectangle(nint g, nint pen, float x, float y, float w, float h);
    [DllImport("gdiplus.dll")] static extern int GdipDeletePen(nint pen);
    [DllImport("gdiplus.dll")] static extern int GdipCreateLineBrushFromRect(ref Rect rect, int c1, int c2, int mode, int wrap, out nint brush);
    [DllImport("gdiplus.dll")] static extern int GdipCreatePath(int fill, out nint path);
    [DllImport("gdiplus.dll")] static extern int GdipAddPathPolygon(nint path, [In] Point[] points, int count);
    [DllImport("gdiplus.dll")] static extern int GdipFillPath(nint g, nint brush, nint path);
    [DllImport("gdiplus.dll")] static extern int GdipDrawPath(nint g, nint pen, nint path);
    [DllImport("gdiplus.dll")] static extern int GdipDrawLines(nint g, nint pen, [In] Point[] points, int count);
    [DllImport("gdiplus.dll")] static extern int GdipAddPathArc(nint path, float x, float y, float w, float h, float start, float sweep);
    [DllImport("gdiplus.dll")] static extern int GdipClosePathFigure(nint path);
    [DllImport("gdiplus.dll")] static extern int GdipSetClipPath(nint g, nint path, int mode);
    [DllImport("gdiplus.dll")] static extern int GdipDeletePath(nint path);
    [DllImport("gdiplus.dll")] static extern int GdipSaveGraphics(nint graphics, out uint state);
    [DllImport("gdiplus.dll")] static extern int GdipRestoreGraphics(nint graphics, uint state);
    [DllImport("gdiplus.dll")] static extern int GdipSetClipRect(nint graphics, float x, float y, float w, float h, int mode);
    [DllImport("gdiplus.dll")] static extern int GdipCreateImageAttributes(out nint attributes);
    [DllImport("gdiplus.dll")] static extern int GdipDisposeImageAttributes(nint attributes);
    [DllImport("gdiplus.dll")] static extern int GdipSetImageAttributesColorMatrix(nint attributes, int type, int enable, ref Matrix matrix,
        nint gray, int flags);
    [DllImport("gdiplus.dll")] static extern int GdipDrawImagePointsRect(nint g, nint image, [In] Point[] points, int count,
        float sx, float sy, float sw, float sh, int unit, nint attr, nint callback, nint callbackData);
    [DllImport("gdiplus.dll", CharSet = CharSet.Unicode)] static extern int GdipCreateFontFamilyFromName(
        string name, nint collection, out nint family);
    [DllImport("gdiplus.dll", CharSet = CharSet.Unicode)] static extern int GdipGetFamilyName(
        nint family, StringBuilder name, int language);
    [DllImport("gdiplus.dll")] static extern int GdipCloneFontFamily(nint family, out nint clone);
    [DllImport("gdiplus.dll")] static extern int GdipDeleteFontFamily(nint family);
    [DllImport("gdiplus.dll")] static extern int GdipNewPrivateFontCollection(out nint collection);
    [DllImport("gdiplus.dll", CharSet = CharSet.Unicode)] static extern int GdipPrivateAddFontFile(
        nint collection, string file);
    [DllImport("gdiplus.dll")] static extern int GdipGetFontCollectionFamilyList(
        nint collection, int count, [Out] nint[] families, out int found);
    [DllImport("gdiplus.dll")] static extern int GdipDeletePrivateFontCollection(ref nint collection);
    [DllImport("gdiplus.dll")] static extern int GdipCreateFont(nint family, float size, int style, int unit, out nint font);
    [DllImport("gdiplus.dll")] static extern int GdipDeleteFont(nint font);
    [DllImport("gdiplus.dll")] static extern int GdipGetFontSize(nint font, out float size);
    [DllImport("gdiplus.dll")] static extern int GdipGetFontStyle(nint font, out int style);
    [DllImport("gdiplus.dll", CharSet = CharSet.Unicode)] static extern int GdipAddPathString(
        nint path, string text, int length, nint family, int style, float size, ref Rect layout, nint format);
    [DllImport("gdiplus.dll")] static extern int GdipGetPathWorldBounds(nint path, out Rect bounds, nint matrix, nint pen);
    [DllImport("gdiplus.dll")] static extern int GdipCreateMatrix2(float m11, float m12, float m21, float m22, float dx, float dy, out nint matrix);
    [DllImport("gdiplus.dll")] static extern int GdipTransformPath(nint path, nint matrix);
    [DllImport("gdiplus.dll")] static extern int GdipDeleteMatrix(nint matrix);
    [DllImport("gdiplus.dll")] static extern int GdipCreateStringFormat(int flags, int language, out nint format);
    [DllImport("gdiplus.dll")] static extern int GdipSetStringFormatTrimming(nint format, int trimming);
    [DllImport("gdiplus.dll")] static extern int GdipSetStringFormatAlign(nint format, int alignment);
    [DllImport("gdiplus.dll")] static extern int GdipSetStringFormatLineAlign(nint format, int alignment);
    [DllImport("gdiplus.dll")] static extern int GdipDeleteStringFormat(nint format);
    [DllImport("gdiplus.dll", CharSet = CharSet.Unicode)] static extern int GdipDrawString(nint g, string text,
        int length, nint font, ref Rect rect, nint format, nint brush);
    [DllImport("gdiplus.dll", CharSet = CharSet.Unicode)] static extern int GdipMeasureString(nint g, string text,
        int length, nint font, ref Rect rect, nint format, out Rect bounds, out int fitted, out int lines);
    [DllImport("gdiplus.dll", CharSet = CharSet.Unicode)] static extern int GdipSaveImageToFile(nint image, string file,
        ref Guid encoder, nint parameters);
    /// <summary>
    /// GDI font registration and glyph lookup. Supports uses these to measure coverage with the
    /// same face name that GDI+ draws.
    /// </summary>
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    static extern int AddFontResourceExW(string file, uint flags, nint reserved);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    static extern bool RemoveFontResourceExW(string file, uint flags, nint reserved);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    static extern nint CreateFontW(int height, int width, int escapement, int orientation,
        int weight, uint italic, uint underline, uint strikeout, uint charset, uint outPrecision,
        uint clipPrecision, uint quality, uint pitch, string face);
    [DllImport("gdi32.dll")] static extern nint CreateCompatibleDC(nint dc);
    [DllImport("gdi32.dll")] static extern nint SelectObject(nint dc, nint obj);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(nint obj);
    [DllImport("gdi32.dll")] static extern bool DeleteDC(nint dc);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)] static extern uint GetGlyphIndicesW(nint dc,
        string text, int count, [Out] ushort[] glyphs, uint flags);
    [DllImport("gdiplus.dll")] static extern int GdipSetLinePresetBlend(nint brush, [In] int[] colors,
        [In] float[] positions, int count);
    /// <summary>
    /// Encoder identifier passed to every image save in this class.
    /// </summary>
    static readonly Guid Png = new("557cf406-1a04-11d3-9a73-0000f81ef32e");
}

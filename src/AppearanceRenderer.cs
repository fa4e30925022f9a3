/*
 * Renders the overlay panel, the Best 30 score sheet (plain or arc style) and the completion table
 * to bitmaps or PNG files by calling GDI+ and GDI directly. Every render locks one of three
 * contexts' gates, makes that context current for the thread through RenderScope, and calls Ready.
 * Ready starts GDI+ once and drops cached bitmaps, font families and glyph coverage when the
 * theme's resource files change. Drawing helpers such as Text, DrawImage and FontFamily read the
 * current context instead of taking it as a parameter, so outside a scope they fall back to the
 * overlay context. The overlay loads full-size images, while previews and capped completion
 * jackets use thumbnails cached as decoded bitmaps under an LRU byte budget and as resized PNGs on
 * disk; full B30 exports also keep their PNG bytes under a JSON key of their inputs, so an
 * unchanged export is copied instead of redrawn.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace DorraVik;

/// <summary>
/// All state is static, so every caller in the process shares the GDI+ session, the three render
/// contexts and the export cache; thread safety rests on the gates below, not on instances.
/// </summary>
public static class AppearanceRenderer
{
    /// <summary>
    /// Byte budget for decoded thumbnails held by one context, counted as width × height × 4.
    /// PreviewImage evicts least-recently-used entries until a new one fits; a 768×432 thumbnail
    /// costs 1,327,104 bytes, so about six of them fit in 8 MiB.
    /// </summary>
    private const int PreviewImageBudget = 8 * 1024 * 1024;
    /// <summary>
    /// Pixel format passed to every bitmap created by Bitmap and to both clone calls, so base
    /// frames, their copies and thumbnails all share one layout.
    /// </summary>
    private const int PixelArgb = 0x0026200A;
    /// <summary>
    /// Cap on the PNG bytes kept in Exports. A saved file larger than this is never cached, and
    /// adding one that would push the combined total past it empties the cache first.
    /// </summary>
    private const int ExportCacheBudget = 8 * 1024 * 1024;
    /// <summary>
    /// Serializes the one-time GdiplusStartup in Ready and PreparePreviewImage, so two threads
    /// cannot both see a zero token and start GDI+ twice.
    /// </summary>
    private static readonly object StartupGate = new();
    /// <summary>
    /// Guards FontRegistrations, which every context shares; each count has to change together with
    /// its gdi32 add or remove call.
    /// </summary>
    private static readonly object FontRegistrationGate = new();
    /// <summary>
    /// Per-file count of contexts holding a registration, compared case-insensitively like Windows
    /// paths. A file is listed only after its add call succeeded and only while at least one holder
    /// remains.
    /// </summary>
    private static readonly Dictionary<string, int> FontRegistrations =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Serializes everything that touches the on-disk thumbnail folders: the lookup, resize and
    /// write in PreparePreviewImage, the load in PreviewImage and the trim. Monitor locks are
    /// reentrant, so PreviewImage can hold this gate while PreparePreviewImage takes it again.
    /// </summary>
    private static readonly object PreviewDiskGate = new();
    /// <summary>
    /// Lock for the overlay context. The dictionaries below are the same objects OverlayContext
    /// holds, so any access to them has to happen under this gate.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Overlay bitmaps by file path. A failed load is stored as zero as well, so that path is not
    /// retried until ClearContext empties the map.
    /// </summary>
    private static readonly Dictionary<string, nint> Images = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per font key, the family handle and, for font files, the private collection it came from;
    /// ClearContext frees both together.
    /// </summary>
    private static readonly Dictionary<string, (nint Family, nint Collection)> Families = new();
    /// <summary>
    /// Glyph coverage per family handle, filled lazily by Supports. It is cleared with the families
    /// because those handles stop being valid.
    /// </summary>
    private static readonly Dictionary<nint, Dictionary<char, bool>> Glyphs = new();
    /// <summary>
    /// Font files this context has counted in FontRegistrations, so each context registers and
    /// releases a given file at most once.
    /// </summary>
    private static readonly HashSet<string> PrivateGdiFonts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Used for live overlay frames, and also as the fallback whenever no RenderScope is active on
    /// the thread.
    /// </summary>
    private static readonly RenderContext OverlayContext = new(Gate, Images, Families, Glyphs, PrivateGdiFonts);
    /// <summary>
    /// Full-size B30 and completion exports. It has its own gate, so an export never waits on
    /// overlay frames.
    /// </summary>
    private static readonly RenderContext ExportContext = new();
    /// <summary>
    /// Downscaled editor previews. The Preview flag sends every image load through the thumbnail
    /// cache and makes Ready keep those thumbnails when resources change.
    /// </summary>
    private static readonly RenderContext PreviewContext =
        new() { Preview = true };
    /// <summary>
    /// Current context for this thread only, set and restored by RenderScope. It is null outside
    /// any scope, and Context then returns the overlay context.
    /// </summary>
    [ThreadStatic] private static RenderContext? _context;
    /// <summary>
    /// GDI+ startup token. Zero means GDI+ has not been started, and the token is only written
    /// under StartupGate.
    /// </summary>
    private static nint _token;
    /// <summary>
    /// Last full export for each jackets setting, so at most two PNGs are held. Ready clears it
    /// when the export context's resources change.
    /// </summary>
    private static readonly Dictionary<bool, CachedExport> Exports = new();
    /// <summary>
    /// Encoder id passed to every GdipSaveImageToFile call. Callers first copy it into a local,
    /// because a static readonly field cannot be passed by ref.
    /// </summary>
    private static readonly Guid Png = new("557cf406-1a04-11d3-9a73-0000f81ef32e");

    /// <summary>
    /// Bundles the caches and state of one rendering target. Its members are used only while its
    /// Gate is held, and the helpers reach it through Context rather than through a parameter.
    /// </summary>
    private sealed class RenderContext(
        object gate,
        Dictionary<string, nint> images,
        Dictionary<string, (nint Family, nint Collection)> families,
        Dictionary<nint, Dictionary<char, bool>> glyphs,
        HashSet<string> fonts)
    {
        /// <summary>
        /// The lock that public entry points take before opening a RenderScope on this context.
        /// </summary>
        public readonly object Gate = gate;
        public readonly Dictionary<string, nint> Images = images;
        public readonly Dictionary<string, (nint Family, nint Collection)> Families = families;
        public readonly Dictionary<nint, Dictionary<char, bool>> Glyphs = glyphs;
        public readonly HashSet<string> PrivateFonts = fonts;
        /// <summary>
        /// Thumbnail bitmaps by source path, used when Preview is set or SourceImageLimit is
        /// positive. The entries own their bitmaps.
        /// </summary>
        public readonly Dictionary<string, PreviewImageEntry> Previews = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Full pixel size of the source behind each thumbnail handle. DrawImage uses it to keep
        /// its crop and frame math in original pixels and rescale only the final source rectangle.
        /// </summary>
        public readonly Dictionary<nint, (uint Width, uint Height)> OriginalSizes = new();
        /// <summary>
        /// Sum of Bytes over Previews. PreviewImage, RemovePreview and ClearPreviewImages keep it
        /// in step with the map.
        /// </summary>
        public int PreviewBytes;
        /// <summary>
        /// Counter stamped into Used on every hit or insert; the smallest Used marks the least
        /// recently used thumbnail.
        /// </summary>
        public long UseCounter;
        /// <summary>
        /// Store generation this context was last prepared for. Theme also starts null, so for a
        /// non-null theme the first Ready never takes the fast path.
        /// </summary>
        public int Generation = -1;
        /// <summary>
        /// Last key from ResourceKey; when a new key differs, cached images and fonts are dropped.
        /// </summary>
        public string? Resources;
        public AppearanceTheme? Theme;
        /// <summary>
        /// Set only on PreviewContext. It routes every image load through the thumbnail cache and
        /// keeps thumbnails when resources change.
        /// </summary>
        public bool Preview;
        /// <summary>
        /// Per-call cap on thumbnail size. CompletionCard raises it to 256 around one jacket draw
        /// and restores it afterward; zero means no cap outside preview.
        /// </summary>
        public int SourceImageLimit;

        /// <summary>
        /// Gives the export and preview contexts their own gate and collections, unlike the overlay
        /// context, which shares the class-level ones.
        /// </summary>
        public RenderContext()
            : this(new object(), new Dictionary<string, nint>(StringComparer.OrdinalIgnoreCase),
                new Dictionary<string, (nint Family, nint Collection)>(),
                new Dictionary<nint, Dictionary<char, bool>>(),
                new HashSet<string>(StringComparer.OrdinalIgnoreCase))
        {
        }
    }

    /// <summary>
    /// Swaps the thread's current context for the life of a using block and then puts the previous
    /// one back. Scopes therefore nest, and a thrown exception still restores the earlier context.
    /// </summary>
    private readonly struct RenderScope : IDisposable
    {
        private readonly RenderContext? previous;

        public RenderScope(RenderContext value)
        {
            previous = _context;
            _context = value;
        }

        public void Dispose() => _context = previous;
    }

    /// <summary>
    /// Falls back to OverlayContext, so helpers called outside any scope use the overlay caches;
    /// such calls need Gate to be held.
    /// </summary>
    private static RenderContext Context => _context ?? OverlayContext;

    /// <summary>
    /// Every gdiplus import returns a status in which zero means success. Check turns a nonzero
    /// status into an exception, and calls not wrapped in Check ignore their status.
    /// </summary>
    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdipScaleWorldTransform(nint graphics, float sx, float sy, int order);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdipDrawImageRectI(nint graphics, nint image, int x, int y, int width, int height);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdipCloneBitmapAreaI(int x, int y, int width, int height, int format,
        nint source, out nint clone);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdiplusStartup(out nint token, ref StartupInput input, nint output);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdipCreateBitmapFromScan0(
        int w, int h, int stride, int format, nint data, out nint bitmap);

    [DllImport("gdiplus.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int GdipCreateBitmapFromFile(string file, out nint bitmap);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdipDisposeImage(nint image);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdipGetImageGraphicsContext(nint image, out nint graphics);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdipDeleteGraphics(nint graphics);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdipGetImageWidth(nint image, out uint w);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdipGetImageHeight(nint image, out uint h);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdipGraphicsClear(nint g, int color);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdipSetSmoothingMode(nint g, int mode);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdipSetInterpolationMode(nint g, int mode);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdipSetTextRenderingHint(nint g, int mode);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdipCreateSolidFill(int color, out nint brush);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdipFillRectangle(
        nint g, nint brush, float x, float y, float w, float h);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdipDeleteBrush(nint brush);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdipCreatePen1(int color, float width, int unit, out nint pen);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdipDrawRectangle(
        nint g, nint pen, float x, float y, float w, float h);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdipDeletePen(nint pen);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdipCreateLineBrushFromRect(
        ref Rect rect, int c1, int c2, int mode, int wrap, out nint brush);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdipCreatePath(int fill, out nint path);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdipAddPathPolygon(
        nint path, [In] Point[] points, int count);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdipFillPath(nint g, nint brush, nint path);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdipDrawPath(nint g, nint pen, nint path);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdipDrawLines(nint g, nint pen, [In] Point[] points, int count);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdipAddPathArc(
        nint path, float x, float y, float w, float h, float start, float sweep);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdipClosePathFigure(nint path);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdipSetClipPath(nint g, nint path, int mode);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdipDeletePath(nint path);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdipSaveGraphics(nint graphics, out uint state);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdipRestoreGraphics(nint graphics, uint state);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdipSetClipRect(
        nint graphics, float x, float y, float w, float h, int mode);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdipCreateImageAttributes(out nint attributes);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdipDisposeImageAttributes(nint attributes);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdipSetImageAttributesColorMatrix(
        nint attributes, int type, int enable, ref Matrix matrix, nint gray, int flags);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdipDrawImagePointsRect(
        nint g, nint image, [In] Point[] points, int count,
        float sx, float sy, float sw, float sh, int unit, nint attr,
        nint callback, nint callbackData);

    [DllImport("gdiplus.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int GdipCreateFontFamilyFromName(
        string name, nint collection, out nint family);

    [DllImport("gdiplus.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int GdipGetFamilyName(nint family, StringBuilder name, int language);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdipCloneFontFamily(nint family, out nint clone);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdipDeleteFontFamily(nint family);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdipNewPrivateFontCollection(out nint collection);

    [DllImport("gdiplus.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int GdipPrivateAddFontFile(nint collection, string file);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdipGetFontCollectionFamilyList(
        nint collection, int count, [Out] nint[] families, out int found);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdipDeletePrivateFontCollection(ref nint collection);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdipCreateFont(nint family, float size, int style, int unit, out nint font);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdipDeleteFont(nint font);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdipGetFontSize(nint font, out float size);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdipGetFontStyle(nint font, out int style);

    [DllImport("gdiplus.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int GdipAddPathString(
        nint path, string text, int length, nint family, int style, float size,
        ref Rect layout, nint format);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdipGetPathWorldBounds(
        nint path, out Rect bounds, nint matrix, nint pen);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdipCreateMatrix2(
        float m11, float m12, float m21, float m22, float dx, float dy, out nint matrix);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdipTransformPath(nint path, nint matrix);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdipDeleteMatrix(nint matrix);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdipCreateStringFormat(int flags, int language, out nint format);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdipSetStringFormatTrimming(nint format, int trimming);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdipSetStringFormatAlign(nint format, int alignment);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdipSetStringFormatLineAlign(nint format, int alignment);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdipDeleteStringFormat(nint format);

    [DllImport("gdiplus.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int GdipDrawString(
        nint g, string text, int length, nint font, ref Rect rect, nint format, nint brush);

    [DllImport("gdiplus.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int GdipMeasureString(
        nint g, string text, int length, nint font, ref Rect rect, nint format,
        out Rect bounds, out int fitted, out int lines);

    [DllImport("gdiplus.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int GdipSaveImageToFile(nint image, string file, ref Guid encoder, nint parameters);

    /// <summary>
    /// gdi32 imports used outside GDI+: registering font files with the process, and the
    /// glyph-index lookup behind Supports.
    /// </summary>
    [DllImport("gdi32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int AddFontResourceExW(string file, uint flags, nint reserved);

    [DllImport("gdi32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern bool RemoveFontResourceExW(string file, uint flags, nint reserved);

    [DllImport("gdi32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern nint CreateFontW(int height, int width, int escapement,
        int orientation, int weight, uint italic, uint underline, uint strikeout,
        uint charset, uint outPrecision, uint clipPrecision, uint quality,
        uint pitch, string face);

    [DllImport("gdi32.dll", ExactSpelling = true)]
    private static extern nint CreateCompatibleDC(nint dc);

    [DllImport("gdi32.dll", ExactSpelling = true)]
    private static extern nint SelectObject(nint dc, nint obj);

    [DllImport("gdi32.dll", ExactSpelling = true)]
    private static extern bool DeleteObject(nint obj);

    [DllImport("gdi32.dll", ExactSpelling = true)]
    private static extern bool DeleteDC(nint dc);

    [DllImport("gdi32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern uint GetGlyphIndicesW(
        nint dc, string text, int count, [Out] ushort[] glyphs, uint flags);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    private static extern int GdipSetLinePresetBlend(
        nint brush, [In] int[] colors, [In] float[] positions, int count);

    /// <summary>
    /// Localized chart title built from the song cache's base name and name in the theme's title
    /// language. It is used for drawing and in the export cache key, so a language change
    /// invalidates cached PNGs.
    /// </summary>
    private static string ChartTitle(string id, AppearanceTheme theme) =>
        SongLocalization.Title(id, SongInfoCache.GetBaseName(id), SongInfoCache.GetName(id),
            theme.State.TitleLanguage);

    /// <summary>
    /// Artist counterpart of ChartTitle, with the same language source, also included in the export
    /// cache key.
    /// </summary>
    private static string ChartArtist(string id, AppearanceTheme theme) =>
        SongLocalization.Artist(id, SongInfoCache.GetBaseName(id), SongInfoCache.GetArtist(id),
            theme.State.TitleLanguage);

    /// <summary>
    /// Builds a string from everything that decides which image and font files this context loads:
    /// store root, the art and bg selections, and each image and font key with its file. Ready
    /// clears caches only when this string differs from the last one; swapping the bg file changes
    /// one segment and forces a reload.
    /// </summary>
    private static string ResourceKey(AppearanceTheme theme)
    {
        var key = new StringBuilder(AppearanceStore.Root)
            .Append('|').Append(theme.State.Art).Append('|').Append(theme.State.Bg);
        foreach (var item in theme.Images)
            key.Append('|').Append(item.Key).Append(':').Append(item.Value.File);
        foreach (var item in theme.Fonts)
            key.Append('|').Append(item.Key).Append(':').Append(item.Value.File);
        return key.ToString();
    }

    /// <summary>
    /// Frees every cached GDI+ object in a context and releases its font registrations. Clearing
    /// previews is optional because PreviewContext keeps thumbnails, which are keyed by file and
    /// write time rather than by theme.
    /// </summary>
    private static void ClearContext(RenderContext context, bool clearPreviews = true)
    {
        foreach (var image in context.Images.Values) DisposeBitmap(image);
        context.Images.Clear();
        foreach (var family in context.Families.Values)
        {
            // The family is a clone, so it is deleted separately from the collection it came from.
            if (family.Family != nint.Zero) GdipDeleteFontFamily(family.Family);
            // Copied to a local because the delete call takes the collection by ref.
            var collection = family.Collection;
            if (collection != nint.Zero) GdipDeletePrivateFontCollection(ref collection);
        }
        context.Families.Clear();
        context.Glyphs.Clear();
        // Only lowers the shared counts; a font still counted by another context stays registered.
        foreach (var font in context.PrivateFonts)
            ReleasePrivateFont(font);
        context.PrivateFonts.Clear();
        if (clearPreviews) ClearPreviewImages(context);
    }

    /// <summary>
    /// Disposes all thumbnails and resets the byte total to zero, which keeps Previews,
    /// OriginalSizes and PreviewBytes consistent.
    /// </summary>
    private static void ClearPreviewImages(RenderContext context)
    {
        foreach (var cached in context.Previews.Values)
            DisposeBitmap(cached.Image);
        context.Previews.Clear();
        context.OriginalSizes.Clear();
        context.PreviewBytes = 0;
    }

    /// <summary>
    /// Precondition: file must be in Previews, since the indexer throws otherwise. It removes the
    /// entry, its original size and its byte share before freeing the bitmap.
    /// </summary>
    private static void RemovePreview(RenderContext context, string file)
    {
        var cached = context.Previews[file];
        context.Previews.Remove(file);
        context.OriginalSizes.Remove(cached.Image);
        context.PreviewBytes -= cached.Bytes;
        DisposeBitmap(cached.Image);
    }

    /// <summary>
    /// One in-memory thumbnail. Stamp (the source's write time in ticks) and Limit are both checked
    /// on lookup; Used is the LRU stamp and Bytes is its share of PreviewBytes.
    /// </summary>
    private sealed class PreviewImageEntry
    {
        public nint Image;
        public long Stamp;
        public long Used;
        public int Bytes;
        public int Limit;
    }

    // Windows keeps private font files loaded only while GDI objects
    // exist. Reference-count registration so a replacement context
    // cannot remove fonts owned by the other context.
    private static void RegisterPrivateFont(string file)
    {
        lock (FontRegistrationGate)
        {
            // Already registered by another context, so only the count grows and no second gdi32
            // call is made.
            if (FontRegistrations.TryGetValue(file, out var count)) {
                FontRegistrations[file] = count + 1;
                return;
            }
            // A failed add leaves no entry, so a later ReleasePrivateFont finds nothing and does
            // nothing. FontFamily still records the file in PrivateFonts.
            if (AddFontResourceExW(file, 0x10, nint.Zero) <= 0) return;
            FontRegistrations[file] = 1;
        }
    }

    /// <summary>
    /// Mirror of RegisterPrivateFont. It drops one count and removes the font from the process only
    /// when the last holder releases it; files that were never registered are ignored.
    /// </summary>
    private static void ReleasePrivateFont(string file)
    {
        lock (FontRegistrationGate)
        {
            if (!FontRegistrations.TryGetValue(file, out var count)) return;
            if (count > 1) {
                FontRegistrations[file] = count - 1;
                return;
            }
            FontRegistrations.Remove(file);
            RemoveFontResourceExW(file, 0x10, nint.Zero);
        }
    }

    /// <summary>
    /// Returns a context-owned thumbnail bitmap for file, or zero when the source is missing or
    /// cannot be read; callers must not dispose it. A limit of 0 takes the size from PreviewLimit,
    /// while a positive limit marks a completion thumbnail.
    /// </summary>
    private static nint PreviewImage(string file, int limit = 0)
    {
        // Only an explicit limit, which comes from CompletionCard through SourceImageLimit,
        // selects the completion-thumbnails folder. The two folders are then trimmed to their own
        // 16 MiB caps independently.
        var completionThumbnail = limit > 0;
        if (limit == 0) limit = PreviewLimit(file);
        var context = Context;
        // Write time is the freshness stamp, so an edited source gets a new stamp and replaces the
        // cached entry.
        var stamp = File.GetLastWriteTimeUtc(file).Ticks;
        // A hit needs both the same write time and the same limit. The same jacket drawn first at
        // 160 and then at 256 is loaded again rather than reused.
        if (context.Previews.TryGetValue(file, out var existing))
        {
            if (existing.Stamp == stamp && existing.Limit == limit)
            {
                existing.Used = ++context.UseCounter;
                return existing.Image;
            }
            // The stale entry is dropped and its bitmap disposed before a new one is stored under
            // the same key.
            RemovePreview(context, file);
        }
        var cacheDirectory = Path.Combine(AppearanceStore.Root, "appearance", "cache",
            completionThumbnail ? "completion-thumbnails" : "thumbnails");
        PreviewFile? prepared;
        nint image;
        // Loaded under the disk gate, so another thread's trim cannot delete the thumbnail between
        // finding it and reading it.
        lock (PreviewDiskGate)
        {
            prepared = PreparePreviewImage(file, cacheDirectory, limit);
            // Null when the source has disappeared or GDI+ cannot decode it.
            if (prepared is null) return nint.Zero;
            image = LoadPreviewBitmap(prepared.File);
        }
        if (image == nint.Zero) return nint.Zero;
        try
        {
            GdipGetImageWidth(image, out var width);
            GdipGetImageHeight(image, out var height);
            // Cost of the loaded thumbnail at four bytes per pixel. The checked cast makes an
            // oversized image throw instead of wrapping, and the finally then frees it.
            var bytes = checked((int)(width * height * 4));
            // Evicts least-recently-used thumbnails until the new one fits. If the cache empties
            // first the new image is kept anyway, so one image larger than the budget can still be
            // cached on its own.
            while (context.PreviewBytes + bytes > PreviewImageBudget && context.Previews.Count > 0)
            {
                string? victim = null;
                var oldest = long.MaxValue;
                foreach (var item in context.Previews)
                    if (item.Value.Used < oldest) {
                        oldest = item.Value.Used;
                        victim = item.Key;
                    }
                RemovePreview(context, victim!);
            }
            context.Previews[file] = new PreviewImageEntry
            {
                Image = image,
                Stamp = stamp,
                Used = ++context.UseCounter,
                Bytes = bytes,
                Limit = limit
            };
            // Records the source's full size from the metadata, not the thumbnail's, so DrawImage
            // can map crop coordinates back to original pixels.
            context.OriginalSizes[image] = (prepared.Width, prepared.Height);
            context.PreviewBytes += bytes;
            // Ownership passes to the cache: zeroing the local turns the finally's dispose into a
            // no-op on success.
            var cachedImage = image;
            image = nint.Zero;
            return cachedImage;
        }
        finally { DisposeBitmap(image); }
    }

    // This keeps the source's own color and alpha exactly, while the
    // expensive GDI+ resize is cached on disk for later processes.
    private static nint LoadPreviewBitmap(string file)
    {
        // A bitmap loaded from a file can keep that file open for its whole life. The clone below
        // is a separate bitmap, so the file-backed source is disposed at once and the thumbnail
        // file is not held afterward.
        if (GdipCreateBitmapFromFile(file, out var source) != 0)
            return nint.Zero;
        try
        {
            GdipGetImageWidth(source, out var width);
            GdipGetImageHeight(source, out var height);
            // Clones the whole area in the shared pixel format. A failed clone throws, and the
            // finally still disposes the source.
            Check(GdipCloneBitmapAreaI(0, 0, (int)width, (int)height,
                PixelArgb, source, out var clone), "preview detach");
            return clone;
        }
        finally { DisposeBitmap(source); }
    }

    /// <summary>
    /// Longest side of an in-memory thumbnail: 160 for paths containing a jacket folder segment,
    /// and 768 for everything else.
    /// </summary>
    private static int PreviewLimit(string file)
    {
        var jacket = Path.DirectorySeparatorChar + "jacket" + Path.DirectorySeparatorChar;
        return file.IndexOf(jacket, StringComparison.OrdinalIgnoreCase) >= 0 ? 160 : 768;
    }

    /// <summary>
    /// Thumbnail path plus the source's original pixel size, serialized as the .json sidecar next
    /// to each cached PNG.
    /// </summary>
    private sealed class PreviewFile
    {
        public string File { get; set; } = "";
        public uint Width { get; set; }
        public uint Height { get; set; }
    }

    /// <summary>
    /// One cached export: the JSON key it was rendered from and the exact PNG bytes.
    /// </summary>
    private sealed class CachedExport
    {
        public string Key = "";
        public byte[] Png = Array.Empty<byte>();
    }

    /// <summary>
    /// Finds or builds the disk thumbnail for file at limit and returns its path together with the
    /// source's original size; returns null when the source is missing or cannot be decoded. The
    /// file name hashes the path, write ticks, length, limit and a trailing constant, so any change
    /// to the source or the limit yields a new file instead of a stale hit.
    /// </summary>
    private static PreviewFile? PreparePreviewImage(string file, string directory, int limit)
    {
        var source = new FileInfo(file);
        if (!source.Exists) return null;
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            file + "|" + source.LastWriteTimeUtc.Ticks + "|" + source.Length + "|" + limit + "|1")))
            .ToLowerInvariant();
        // Names are b30- plus 64 hex digits plus .png, 72 characters in all, which is how
        // TrimPreviewFiles recognizes its own files.
        var thumbnail = Path.Combine(directory, "b30-" + key + ".png");
        var metadata = thumbnail + ".json";
        lock (PreviewDiskGate)
        {
            // A hit needs both files and positive sizes in the sidecar. A malformed sidecar is
            // caught, and the thumbnail is then rebuilt.
            if (File.Exists(thumbnail) && File.Exists(metadata))
            {
                try
                {
                    var cached = JsonSerializer.Deserialize<PreviewFile>(File.ReadAllText(metadata));
                    if (cached?.Width > 0 && cached.Height > 0) {
                        cached.File = thumbnail;
                        return cached;
                    }
                }
                catch (JsonException) { }
            }
            Directory.CreateDirectory(directory);
            // This path can run from PreparePreviewCache before any render has called Ready, so it
            // starts GDI+ itself under the same gate.
            lock (StartupGate)
            {
                if (_token == nint.Zero)
                {
                    var input = new StartupInput { Version = 1 };
                    Check(GdiplusStartup(out _token, ref input, nint.Zero), "GDI+ startup");
                }
            }
            if (GdipCreateBitmapFromFile(file, out var image) != 0)
                return null;
            var scaled = nint.Zero;
            try
            {
                GdipGetImageWidth(image, out var width);
                GdipGetImageHeight(image, out var height);
                // The scale never exceeds 1, so small sources are copied at native size. A
                // 1920×1080 source at limit 768 gives 0.4 and a 768×432 thumbnail, while a 120×120
                // source stays 120×120.
                var scale = Math.Min(1.0, (double)limit / Math.Max(width, height));
                // Rounding can reach zero for extreme aspect ratios, so each side is kept at least
                // 1; a 4000×2 source at limit 160 would round its height from 0.08 to 0, and it
                // becomes 1.
                var newWidth = Math.Max(1, (int)Math.Round(width * scale));
                var newHeight = Math.Max(1, (int)Math.Round(height * scale));
                scaled = Bitmap(newWidth, newHeight, out var g);
                try { Check(GdipDrawImageRectI(g, image, 0, 0, newWidth, newHeight), "preview image"); }
                finally { GdipDeleteGraphics(g); }
                // The PNG is written under a temporary name and then moved over the final one, so
                // a reader never sees a half-written PNG under the cached name.
                var temporary = thumbnail + ".tmp";
                var png = Png;
                Check(GdipSaveImageToFile(scaled, temporary, ref png, nint.Zero), "preview cache");
                File.Move(temporary, thumbnail, true);
                // Width and Height here are the source's own size, which PreviewImage stores in
                // OriginalSizes.
                var result = new PreviewFile { File = thumbnail, Width = width, Height = height };
                // The sidecar is written after the PNG is in place. The cache check requires both
                // files, so a missing sidecar means a rebuild.
                File.WriteAllText(metadata, JsonSerializer.Serialize(result));
                // Trims after every new thumbnail. Files are deleted oldest first, so the one just
                // written is the last candidate.
                TrimPreviewFiles(directory);
                return result;
            }
            finally { DisposeBitmap(scaled); DisposeBitmap(image); }
        }
    }

    /// <summary>
    /// Keeps one thumbnail folder at or under 16 MiB of PNGs by deleting the oldest files by write
    /// time together with their sidecars. Sidecar sizes are not counted toward the total.
    /// </summary>
    private static void TrimPreviewFiles(string directory)
    {
        var files = new List<FileInfo>();
        long total = 0;
        foreach (var path in Directory.GetFiles(directory, "b30-*.png"))
        {
            var info = new FileInfo(path);
            files.Add(info);
            total += info.Length;
        }
        files.Sort((a, b) => a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc));
        foreach (var info in files)
        {
            // Stops as soon as the running total fits; with 18 MiB of files and a 3 MiB oldest
            // file, only that one is removed.
            if (total <= 16 * 1024 * 1024) return;
            // Skips names that are not exactly 72 characters, so other files matching the pattern
            // are never deleted but still count toward the total.
            if (info.Name.Length != 64 + 8) continue;
            try
            {
                // The size is subtracted only after a successful delete. A file held by another
                // process throws IOException and keeps its share of the total.
                var length = info.Length;
                info.Delete();
                total -= length;
                var metadata = info.FullName + ".json";
                if (File.Exists(metadata)) File.Delete(metadata);
            }
            catch (IOException) { }
        }
    }

    /// <summary>
    /// Warms the disk thumbnail cache under root for jacket and built-in PNGs plus the theme's
    /// images, and returns how many thumbnails were found or built. It uses the same thumbnails
    /// folder layout and PreviewLimit sizes that PreviewImage uses under the store root.
    /// </summary>
    public static int PreparePreviewCache(string root)
    {
        // Made a full path first, so the containment check below compares like with like.
        root = Path.GetFullPath(root);
        var directory = Path.Combine(root, "appearance", "cache", "thumbnails");
        var sources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Only the top level of each folder is scanned, and the set drops duplicate paths
        // case-insensitively.
        foreach (var directoryName in new[] { "jacket", "appearance/builtin" })
        {
            var path = Path.Combine(root, directoryName);
            if (Directory.Exists(path))
                foreach (var file in Directory.GetFiles(path, "*.png"))
                    sources.Add(file);
        }
        var themePath = Path.Combine(root, "appearance", "theme.json");
        if (File.Exists(themePath))
        {
            var theme = JsonSerializer.Deserialize<AppearanceTheme>(
                File.ReadAllText(themePath), AppearanceStore.JsonOptions)!;
            foreach (var resource in theme.Images.Values)
            {
                // Theme image paths are resolved against root and kept only if they land inside it
                // and exist; a path that climbs above root with .. is skipped.
                var file = Path.GetFullPath(Path.Combine(root, resource.File));
                if (file.StartsWith(root + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase) && File.Exists(file))
                    sources.Add(file);
            }
        }
        var loaded = 0;
        foreach (var file in sources)
            if (PreparePreviewImage(file, directory, PreviewLimit(file)) != null) loaded++;
        return loaded;
    }

    /// <summary>
    /// Editor preview of the B30 sheet. Jackets follow the theme's own setting, the time is now,
    /// and the width is clamped to 400–1200 before SaveB30 scales down, so 2000 becomes 1200.
    /// </summary>
    public static bool PreviewB30(string file, string name, double rating,
        List<ChartRating> charts, AppearanceTheme theme, int maximumWidth = 1000) =>
        SaveB30(file, name, rating, charts, theme.State.B30Jackets, DateTimeOffset.Now, theme,
            Math.Clamp(maximumWidth, 400, 1200));

    /// <summary>
    /// Prepares the current context for theme. It starts GDI+ once, then returns at once when both
    /// the store generation and the theme instance are unchanged, or else compares resource keys.
    /// Callers hold the context's gate inside an active RenderScope.
    /// </summary>
    private static void Ready(AppearanceTheme theme) {
        lock (StartupGate) {
            if (_token == nint.Zero) {
                var input = new StartupInput { Version = 1 };
                Check(GdiplusStartup(out _token, ref input, nint.Zero), "GDI+ startup");
            }
        }
        var context = Context;
        // The fast path needs the very same theme object, so an equal but newly deserialized theme
        // still goes through the key comparison.
        if (context.Generation == AppearanceStore.Generation && ReferenceEquals(context.Theme, theme))
            return;
        var resources = ResourceKey(theme);
        // Only a change in the files in use clears the caches. A colour or layout edit updates
        // Generation and Theme but keeps loaded bitmaps and fonts.
        if (context.Resources != resources) {
            // PreviewContext keeps its thumbnails because they are keyed by file and write time,
            // not by theme.
            ClearContext(context, !context.Preview);
            // Cached export PNGs are dropped together with the export context's caches when its
            // resource files change.
            if (context == ExportContext) Exports.Clear();
            context.Resources = resources;
        }
        context.Generation = AppearanceStore.Generation;
        context.Theme = theme;
    }

    /// <summary>
    /// Turns a nonzero GDI+ status into an InvalidOperationException that names the operation and
    /// the status code.
    /// </summary>
    private static void Check(int status, string operation) {
        if (status != 0) throw new InvalidOperationException(operation + " failed: " + status);
    }

    /// <summary>
    /// Safe on zero, so cleanup paths can call it on handles that were never created or were
    /// already handed off.
    /// </summary>
    public static void DisposeBitmap(nint image) {
        if (image != nint.Zero) GdipDisposeImage(image);
    }

    /// <summary>
    /// Parses #RRGGBB into a packed ARGB int, taking alpha from a 0–1 factor clamped to 0–255; any
    /// higher byte in the parsed value is dropped. "#FF8800" at 0.5 gives alpha (int)127.5 = 127,
    /// so 0x7FFF8800. Null, empty or unparseable input returns fallback unchanged and ignores
    /// alpha.
    /// </summary>
    private static int Color(string? hex, double alpha = 1, int fallback = unchecked((int)0xFFF1EDF9)) {
        if (string.IsNullOrEmpty(hex)) return fallback;
        if (int.TryParse(hex.TrimStart('#'), NumberStyles.HexNumber, null, out var value))
            return (Math.Clamp((int)(255 * alpha), 0, 255) << 24) | (value & 0xFFFFFF);
        return fallback;
    }

    /// <summary>
    /// Each fill creates and deletes its own brush, so no GDI+ object outlives the call.
    /// </summary>
    private static void Fill(nint g, Rect r, int color) {
        GdipCreateSolidFill(color, out var brush);
        try { GdipFillRectangle(g, brush, r.X, r.Y, r.W, r.H); }
        finally { GdipDeleteBrush(brush); }
    }

    /// <summary>
    /// Outlines r with a fresh pen of the given width. The pen is centred on the edge, so a wide
    /// stroke spreads both inside and outside r.
    /// </summary>
    private static void Stroke(nint g, Rect r, int color, float width) {
        GdipCreatePen1(color, width, 2, out var pen);
        try { GdipDrawRectangle(g, pen, r.X, r.Y, r.W, r.H); }
        finally { GdipDeletePen(pen); }
    }

    // stroke 0 fills; otherwise outline with that pen width.
    private static void Polygon(nint g, Point[] points, int color, float stroke = 0)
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

    /// <summary>
    /// Draws one connected polyline through the points in order, not separate segments; two points
    /// give a single line.
    /// </summary>
    private static void Lines(nint g, int color, float width, params Point[] points)
    {
        GdipCreatePen1(color, width, 2, out var pen);
        try { GdipDrawLines(g, pen, points, points.Length); }
        finally { GdipDeletePen(pen); }
    }

    /// <summary>
    /// Seven-point outline of the HUD panel. The top-left and bottom-right corners are cut by cut,
    /// the top-right by 0.65 × cut, and the bottom-left stays square; inset pulls every edge in for
    /// a stroke drawn on the border.
    /// </summary>
    private static Point[] HudShape(int w, int h, float inset = 0)
    {
        // Cut grows with the panel so small presets stay shaped.
        var cut = Math.Min(12, Math.Min(w / 20f, h / 7f));
        // The default 420×88 panel gets cut = min(12, 21, 12.6) = 12, while a 200×40 panel gets
        // 40/7 ≈ 5.7.
        return
        [
            new(cut, inset), new(w - cut * 0.65f - inset, inset), new(w - inset, cut * 0.65f),
            new(w - inset, h - cut), new(w - cut, h - inset), new(inset, h - inset),
            new(inset, cut)
        ];
    }

    /// <summary>
    /// Sets g's clip to the unshifted HUD outline for every later draw. OverlayBaseFrame and
    /// OverlayDeltaFrame both call it before painting.
    /// </summary>
    private static void HudClip(nint g, int w, int h)
    {
        GdipCreatePath(0, out var path);
        var points = HudShape(w, h);
        try { GdipAddPathPolygon(path, points, points.Length); GdipSetClipPath(g, path, 0); }
        finally { GdipDeletePath(path); }
    }

    /// <summary>
    /// Paints the infalsus HUD backdrop. A user bg image goes through Background; otherwise it
    /// draws a gradient with faint slanted bands, a grid behind the art layer and a divider between
    /// name and rating. Geometry is authored for 420×88 and scaled by the smaller axis ratio, so an
    /// 840×88 panel keeps scale 1.
    /// </summary>
    private static void HudBackground(nint g, AppearanceTheme theme, int w, int h)
    {
        var layers = theme.State.Overlay;
        var bgLayer = layers["bg"];
        if (!bgLayer.Visible) return;
        if (AppearanceStore.ImageFile("bg", theme) != null)
        {
            Background(g, theme, layers, w, h);
            return;
        }
        // Layer opacity runs from 0 to 100 and becomes the alpha multiplier for every element
        // below.
        var alpha = bgLayer.Opacity / 100.0;
        var rect = new Rect(0, 0, w, h);
        GdipCreateLineBrushFromRect(ref rect, Color("#192932", alpha), Color("#101923", alpha), 0, 0, out var brush);
        try { GdipFillRectangle(g, brush, 0, 0, w, h); }
        finally { GdipDeleteBrush(brush); }
        var scale = Math.Min(w / 420f, h / 88f);
        var radius = 12 * scale;
        Polygon(g, [new(46 * scale, 0), new(115 * scale, 0), new(40 * scale, h), new(0, h),
            new(0, 53 * scale)], Color("#A8D6E4", alpha * 0.035), 0);
        Polygon(g, [new(190 * scale, 0), new(228 * scale, 0), new(153 * scale, h),
            new(115 * scale, h)], Color("#000711", alpha * 0.15), 0);
        Polygon(g, [new(0, radius + 2 * scale), new(7 * scale, 5 * scale), new(7 * scale, 35 * scale),
            new(0, 42 * scale)], Color("#95EDF7", alpha * 0.55), 0);
        var artLayer = layers["art"];
        if (artLayer.Visible)
        {
            // Art layer X is a percentage of width; 70 on a 420 px panel puts the tinted band's
            // edge near x = 294.
            var artX = (float)(w * artLayer.X / 100.0);
            Polygon(g, [new(artX - 11 * scale, 0), new(w, 0), new(w, h),
                new(artX - 43 * scale, h)], Color(theme.State.Accent, alpha * 0.11), 0);
            GdipSaveGraphics(g, out var state);
            // The grid is clipped to start just left of the art band, and the saved state restores
            // the earlier HUD clip afterward.
            GdipSetClipRect(g, Math.Max(0, artX - 27 * scale), 0, w, h, 1);
            try
            {
                // Grid pitch never drops below 6 px, so small panels do not fill in with lines.
                var pitch = Math.Max(6f, 10 * scale);
                for (var x = artX - 27 * scale; x < w; x += pitch)
                    Lines(g, Color("#8CD8EB", alpha * 0.045), 0.65f, new Point(x, 0), new Point(x, h));
                for (var y = pitch; y < h; y += pitch)
                    Lines(g, Color("#8CD8EB", alpha * 0.045), 0.65f, new Point(artX - 27 * scale, y), new Point(w, y));
            }
            finally { GdipRestoreGraphics(g, state); }
        }
        var nameLayer = layers["name"];
        var ratingLayer = layers["rating"];
        // The divider needs both layers visible and rating more than 25 percentage points to the
        // right of name; closer layouts skip it.
        if (nameLayer.Visible && ratingLayer.Visible && ratingLayer.X - nameLayer.X > 25)
        {
            var divider = (float)(w * ratingLayer.X / 100.0) - 10 * scale;
            Lines(g, Color("#B3DCE6", alpha * 0.18), 0.7f, new Point(divider, 14 * scale), new Point(divider, h - 16 * scale));
            Fill(g, new Rect(divider - 1, 14 * scale, 2, 3 * scale), Color("#A2DFEB", alpha * 0.6));
        }
    }

    /// <summary>
    /// Draws the HUD edge: a faint full outline one pixel in, bright corner brackets, a top rail
    /// that switches to the accent colour at 70 % of the width, three small ticks and, when the art
    /// sits past the middle, two accent slashes beside it. Strokes never go below 1 px.
    /// </summary>
    private static void HudFrame(nint g, AppearanceTheme theme, int w, int h)
    {
        var scale = Math.Min(w / 420f, h / 88f);
        var stroke = Math.Max(1, 0.9f * scale);
        var outline = HudShape(w, h, 1);
        // Continuous halo + cyan bevel, like the game's own panels.
        Polygon(g, outline, Color("#95CCDA", 0.30), stroke);
        Lines(g, Color("#9AEAF5", 0.78), stroke, new Point(2, 32 * scale), new Point(2, 13 * scale),
            new Point(13 * scale, 2), new Point(43 * scale, 2));
        Lines(g, Color("#8ACDD9", 0.50), stroke, new Point(21 * scale, h - 2), new Point(2, h - 2),
            new Point(2, h - 20 * scale));
        Lines(g, Color("#B5F2F7", 0.85), stroke, new Point(w - 24 * scale, 2), new Point(w - 9 * scale, 2),
            new Point(w - 2, 9 * scale), new Point(w - 2, 26 * scale));
        Lines(g, Color("#96DBE7", 0.75), stroke, new Point(w - 2, h - 26 * scale), new Point(w - 2, h - 13 * scale),
            new Point(w - 13 * scale, h - 2), new Point(w - 33 * scale, h - 2));
        Lines(g, Color("#75D8EB", 0.60), Math.Max(1, scale),
            new Point(51 * scale, 1), new Point(w * 0.7f, 1));
        Lines(g, Color(theme.State.Accent, 0.85), Math.Max(1, scale),
            new Point(w * 0.7f, 1), new Point(w - 25 * scale, 1));
        // The ticks fade by 0.1 alpha each, from 0.45 down to 0.25.
        for (var i = 0; i < 3; i++)
            Fill(g, new Rect(17 * scale + i * 7 * scale, h - 7 * scale, 4 * scale, 1.3f * scale),
                Color("#9CD8E4", 0.45 - i * 0.1));
        var art = theme.State.Overlay["art"];
        if (art.Visible && art.X > 50)
        {
            var x = (float)(w * art.X / 100.0);
            Lines(g, Color("#C0EFF8", 0.30), stroke, new Point(x - 11 * scale, 2), new Point(x - 17 * scale, 16 * scale));
            Lines(g, Color(theme.State.Accent, 0.70), stroke, new Point(x - 33 * scale, h - 14 * scale),
                new Point(x - 39 * scale, h - 2), new Point(x - 22 * scale, h - 2));
        }
    }

    /// <summary>
    /// Draws a difficulty-coloured frame around a jacket and places the clear and grade badges at
    /// its bottom-right, laid out left to right from a computed start. With includeGrade false (arc
    /// cards), the grade is omitted and a larger clear mark is drawn by ArcClearMark.
    /// </summary>
    private static void JacketBadges(
        nint g, Rect jacket, ChartRating chart,
        AppearanceCanvas canvas, AppearanceTheme theme, bool includeGrade = true)
    {
        // An empty string means no clear badge, whether the canvas hides clear states or
        // ChartBadge returns nothing.
        var clear = canvas.JacketClearStates ? ChartBadge.Clear(chart) : "";
        var clearColor = ChartBadge.ClearColor(chart);
        // Keep physical marks legible after a customized/smaller cover;
        // text still uses its own capped render size.
        var unit = Math.Clamp(jacket.W / 180f, 0.55f, 2.8f);
        var edgeInset = 3 * unit;
        var baseColor = ChartBadge.DifficultyColor(chart.Difficulty);
        var outline = new Rect(jacket.X + 1, jacket.Y + 1, jacket.W - 2, jacket.H - 2);
        // The glow is four nested strokes, widest and faintest first, scaled by the JacketGlow
        // percentage; at 50 the strongest stroke has alpha 0.25.
        if (canvas.JacketGlow > 0)
        {
            var glow = canvas.JacketGlow / 100.0;
            foreach (var (Width, Alpha) in new[] {
                (14f, 0.05), (10f, 0.08), (6f, 0.14), (3f, 0.50) })
                Stroke(g, outline, Color(baseColor, Alpha * glow), Width * unit);
        }
        Stroke(g, outline, Color(baseColor, 0.95), 1.5f * unit);
        // Nothing more is drawn when the grade is hidden or excluded and there is no clear badge.
        if ((!canvas.JacketGrades || !includeGrade) && clear.Length == 0) return;
        var wideBadge = !includeGrade;
        var badgeHeight = (wideBadge ? 40 : 27) * unit;
        // Three-letter grades such as EX+ get a wider box than two-letter ones: 58 units against
        // 47.
        var gradeWidth = canvas.JacketGrades && includeGrade
            ? (ChartBadge.Grade(chart.Score).Length == 3 ? 58 : 47) * unit : 0;
        var clearWidth = clear.Length > 0 ? (wideBadge ? 64 : 38) * unit : 0;
        var gap = gradeWidth > 0 && clearWidth > 0 ? 3 * unit : 0;
        // Start x of the badge row, chosen so the combined width ends edgeInset from the jacket's
        // right edge. With unit 1 and both badges, the row starts 3 + 47 + 38 + 3 = 91 px left of
        // that edge.
        var right = jacket.X + jacket.W - edgeInset - gradeWidth - clearWidth - gap;
        var badgeY = jacket.Y + jacket.H - edgeInset - badgeHeight;
        if (clearWidth > 0)
        {
            var rect = new Rect(right, badgeY, clearWidth, badgeHeight);
            if (wideBadge)
            {
                ArcClearMark(g, rect, clear, unit * 1.15f, theme);
            }
            else
            {
                Fill(g, rect, Color("#191223", 0.94));
                Stroke(g, rect, Color(clearColor, 0.85), unit);
                Text(g, clear, rect, 16 * unit, "geometric", Color(clearColor),
                    theme, true, center: true, middle: true, inkCenter: true);
            }
            // Moves past the clear badge and the gap, so the grade badge sits to its right.
            right += clearWidth + gap;
        }
        if (gradeWidth <= 0) return;
        var grade = new Rect(right, badgeY, gradeWidth, badgeHeight);
        Fill(g, grade, Color("#101421", 0.94));
        Fill(g, new Rect(right, badgeY + badgeHeight - 2 * unit, gradeWidth, 2 * unit),
            Color(ChartBadge.GradeColor(chart.Score), 0.8));
        Text(g, ChartBadge.Grade(chart.Score), new Rect(right + 6 * unit, badgeY + 2 * unit,
                gradeWidth - 7 * unit, badgeHeight - 2 * unit), 18 * unit, "geometric",
            Color(ChartBadge.GradeColor(chart.Score)), theme, true);
    }

    // Loads a bitmap, cached per context when retained; preview
    // contexts and capped contexts use downscaled copies instead.
    private static nint Image(string file, bool retain, out bool owned)
    {
        owned = false;
        if (string.IsNullOrEmpty(file)) return nint.Zero;
        if (!File.Exists(file)) return nint.Zero;
        // Preview and capped contexts never touch Images. PreviewImage returns a bitmap owned by
        // the thumbnail cache, so owned stays false.
        if (Context.Preview || Context.SourceImageLimit > 0) return PreviewImage(file, Context.SourceImageLimit);
        var images = Context.Images;
        // A cached handle may be zero, left by an earlier failed load.
        if (images.TryGetValue(file, out var image)) return image;
        if (GdipCreateBitmapFromFile(file, out image) != 0) image = nint.Zero;
        // With retain, the handle lives as long as the context. Otherwise owned becomes true and
        // the caller must dispose the bitmap, as DrawImage does.
        if (retain) images[file] = image;
        else owned = image != nint.Zero;
        return image;
    }

    // Resolve a font key once per render context. Custom bytes use a
    // private collection, so GDI+ never silently substitutes the
    // default for a font file that is available.
    private static nint FontFamily(string? key, AppearanceTheme theme)
    {
        // A null key means the default geometric key.
        key ??= "geometric";
        var families = Context.Families;
        // The cache also holds fallbacks, so a missing font resolves to the same substitute every
        // time without repeating the lookup.
        if (families.TryGetValue(key, out var cached)) return cached.Family;
        var family = nint.Zero;
        var collection = nint.Zero;
        // The completion-medal key uses a bundled font file regardless of the theme's font map.
        var builtinFile = key == "completion-medal"
            ? AppearanceStore.SafePath("appearance/builtin/fonts/DorraVikCompletionSeal.ttf")
            : null;
        var file = builtinFile ??
            (theme.Fonts.TryGetValue(key, out var resource)
                ? AppearanceStore.SafePath(resource.File) : null);
        // Short-circuiting keeps the collection at zero when there is no file. If the collection
        // was created but adding the file failed, it is deleted below.
        if (file != null && File.Exists(file)
            && GdipNewPrivateFontCollection(out collection) == 0
            && GdipPrivateAddFontFile(collection, file) == 0)
        {
            var available = new nint[1];
            // Only the first family in the file is used.
            if (GdipGetFontCollectionFamilyList(collection, 1, available, out var found) == 0
                && found > 0) GdipCloneFontFamily(available[0], out family);
            // The file is registered even when no family came out of the collection; ClearContext
            // releases it later.
            if (Context.PrivateFonts.Add(file)) RegisterPrivateFont(file);
        }
        // Every failure above ends here. The key maps to a system family name, and unknown keys
        // such as geometric or oxanium get the default family.
        if (family == nint.Zero)
        {
            // A collection without a usable family is deleted, so the cache never pairs a zero
            // family with a live collection.
            if (collection != nint.Zero) {
                GdipDeletePrivateFontCollection(ref collection);
                collection = nint.Zero;
            }
            GdipCreateFontFamilyFromName(key switch
            {
                "completion-medal" => "Yu Mincho",
                "chinese" => "Microsoft YaHei UI",
                "japanese" => "Yu Gothic UI",
                "symbols" => "Segoe UI Symbol",
                "serif" => "Georgia",
                "mono" => "Consolas",
                _ => "Bahnschrift"
            }, nint.Zero, out family);
            // Fallbacks keep text visible when a preferred family is absent.
            if (family == nint.Zero && key == "japanese")
                GdipCreateFontFamilyFromName("Meiryo", nint.Zero, out family);
            if (family == nint.Zero && key == "japanese")
                GdipCreateFontFamilyFromName("Microsoft YaHei", nint.Zero, out family);
            if (family == nint.Zero && key == "chinese")
                GdipCreateFontFamilyFromName("Microsoft YaHei", nint.Zero, out family);
            // Last resort for any key. If even this fails, the cached family is zero and Text
            // draws nothing for this key.
            if (family == nint.Zero)
                GdipCreateFontFamilyFromName("Segoe UI", nint.Zero, out family);
        }
        // Cached even when zero, so a failed lookup is not repeated in this context.
        families[key] = (family, collection);
        return family;
    }

    // Checks glyph coverage through GDI; results are cached per family
    // so each character is tested only once.
    private static bool Supports(nint family, string text)
    {
        // A missing family supports nothing, which sends Text to its fallback families.
        if (family == nint.Zero) return false;
        var glyphs = Context.Glyphs;
        if (!glyphs.TryGetValue(family, out var known))
            glyphs[family] = known = new Dictionary<char, bool>();
        StringBuilder? missing = null;
        HashSet<char>? queued = null;
        foreach (var character in text)
        {
            // Whitespace and control characters are never tested and never count against support.
            if (char.IsWhiteSpace(character) || char.IsControl(character)) continue;
            if (known.ContainsKey(character)) continue;
            missing ??= new StringBuilder();
            queued ??= new HashSet<char>();
            // Collects each unknown character once, in first-seen order, so a single GDI call
            // covers the whole batch.
            if (queued.Add(character)) missing.Append(character);
        }
        if (missing != null)
        {
            var sample = missing.ToString();
            var familyName = new StringBuilder(32);
            // GDI selects fonts by face name, so the GDI+ family is mapped back to its name. A
            // private-collection font is visible to GDI only through the process registration done
            // in FontFamily.
            GdipGetFamilyName(family, familyName, 0);
            var hdc = CreateCompatibleDC(nint.Zero);
            // A 16-unit regular-weight font is enough, since only glyph indices are read and not
            // metrics.
            var font = CreateFontW(-16, 0, 0, 0, 400, 0, 0, 0, 1, 0, 0, 0, 0,
                familyName.ToString());
            // If either GDI object cannot be made, the text is reported unsupported without
            // caching anything, so the next call tries again.
            if (hdc == nint.Zero || font == nint.Zero)
            {
                if (font != nint.Zero) DeleteObject(font);
                if (hdc != nint.Zero) DeleteDC(hdc);
                return false;
            }
            var old = SelectObject(hdc, font);
            var indices = new ushort[sample.Length];
            try
            {
                // Do not ask GetGlyphIndices for the replacement
                // glyph; its absence is the signal being tested.
                const uint noReplacement = 1;
                var ok = GetGlyphIndicesW(hdc, sample, sample.Length, indices, noReplacement);
                // A failed call marks every sampled character unsupported; otherwise each
                // character's own index decides. Either way the results are cached for the family.
                for (var i = 0; i < sample.Length; i++) known[sample[i]] = ok != uint.MaxValue && indices[i] != 0xFFFF;
            }
            finally
            {
                SelectObject(hdc, old);
                DeleteObject(font);
                DeleteDC(hdc);
            }
        }
        // The final answer covers every non-whitespace character, using cached and newly tested
        // entries alike.
        foreach (var character in text)
            if (!char.IsWhiteSpace(character) && !char.IsControl(character)
                && (!known.TryGetValue(character, out var supported) || !supported))
                return false;
        return true;
    }

    /// <summary>
    /// Draws text in rect and returns the height it used: size × 1.3 by default, the measured box
    /// height when wrap or fit ran, and 0 when nothing was drawn. gradient swaps in a gradient
    /// brush, inkCenter draws the glyph outlines as a path centred by their real bounds, and glow
    /// or outline draw four offset copies under the main text.
    /// </summary>
    private static float Text(
        nint g, string text, Rect rect, float size, string? font,
        int color, AppearanceTheme theme, bool bold = false,
        bool wrap = false, bool fit = false, bool glow = false,
        bool center = false, bool outline = false, bool bottom = false,
        bool middle = false, bool inkCenter = false, int[]? gradient = null)
    {
        // Empty text or a degenerate rect draws nothing and reports zero height.
        if (rect.W <= 0 || rect.H <= 0 || string.IsNullOrEmpty(text)) return 0;
        var family = FontFamily(font, theme);
        if (family == nint.Zero) return 0;
        // When the chosen family lacks a glyph, japanese is tried next and symbols last; symbols
        // is used even if it also lacks some glyphs.
        if (!Supports(family, text))
        {
            var fallback = FontFamily("japanese", theme);
            family = Supports(fallback, text) ? fallback : FontFamily("symbols", theme);
        }
        // Font size never goes below 8. Some families have no bold face, so a failed bold request
        // is retried as regular.
        if (GdipCreateFont(family, Math.Max(8, size), bold ? 1 : 0, 2, out var nativeFont) != 0)
            GdipCreateFont(family, Math.Max(8, size), 0, 2, out nativeFont);
        if (nativeFont == nint.Zero) return 0;
        GdipCreateSolidFill(color, out var brush);
        GdipCreateStringFormat(wrap ? 0 : 0x00001000, 0, out var format);
        GdipSetStringFormatTrimming(format, 3);
        // center aligns horizontally, and bottom wins over middle when both are set.
        if (center) GdipSetStringFormatAlign(format, 1);
        if (bottom) GdipSetStringFormatLineAlign(format, 2);
        else if (middle) GdipSetStringFormatLineAlign(format, 1);
        // Default height for the caller's layout; the shrink path below replaces it with a
        // measured value.
        var height = size * 1.3f;
        if (wrap || fit)
        {
            // fit measures against an unbounded rect so that wrapping cannot hide overflow, while
            // wrap measures inside rect itself to count its lines.
            var measureRect = wrap ? rect : new Rect(0, 0, 1000000, 1000000);
            // Shrink in half-point steps until the text fits in one
            // line (two when wrapping).
            for (var measured = size; measured > 9; measured -= 0.5f)
            {
                GdipMeasureString(g, text, -1, nativeFont, ref measureRect, format,
                    out var box, out var fitted, out var lines);
                // A size is accepted only when every character fits, the box fits rect and the
                // line count is within the limit. Text at size 20 that overflows tries 19.5, 19
                // and so on, stopping at 9 even if it still overflows, after which trimming cuts
                // the text.
                if (fitted >= text.Length && box.H <= rect.H && box.W <= rect.W
                    && lines <= (wrap ? 2 : 1)) break;
                GdipDeleteFont(nativeFont);
                if (GdipCreateFont(family, Math.Max(9, measured - 0.5f), bold ? 1 : 0, 2, out nativeFont) != 0)
                    GdipCreateFont(family, Math.Max(9, measured - 0.5f), 0, 2, out nativeFont);
            }
            // Measured again with the final font, so the returned height matches what is drawn.
            GdipMeasureString(g, text, -1, nativeFont, ref measureRect, format,
                out var finalBox, out _, out _);
            height = finalBox.H;
        }
        try
        {
            if (gradient is { Length: >= 2 })
            {
                // Span the gradient over the measured text width,
                // aligned the same way as the text itself.
                var full = new Rect(0, 0, 1000000, 1000000);
                GdipMeasureString(g, text, -1, nativeFont, ref full, format,
                    out var wide, out _, out _);
                // The gradient spans the measured text width, capped to rect and at least 1 px. 80
                // px of ink in a centred 200 px rect spans x + 60 to x + 140.
                var inkWidth = Math.Min(rect.W, Math.Max(1, wide.W));
                var gradientRect = new Rect(
                    center ? rect.X + (rect.W - inkWidth) / 2 : rect.X,
                    rect.Y, inkWidth, rect.H);
                // Stops are evenly spaced; five colours sit at 0, 0.25, 0.5, 0.75 and 1.
                var positions = new float[gradient.Length];
                for (var i = 0; i < positions.Length; i++)
                    positions[i] = (float)i / (gradient.Length - 1);
                if (GdipCreateLineBrushFromRect(ref gradientRect,
                        gradient[0], gradient[^1], 0, 0, out var gradientBrush) == 0)
                {
                    GdipSetLinePresetBlend(gradientBrush, gradient, positions, gradient.Length);
                    // The solid brush is replaced only if the gradient brush was created, and the
                    // finally frees whichever brush is current.
                    GdipDeleteBrush(brush);
                    brush = gradientBrush;
                }
            }
            if (inkCenter)
            {
                GdipCreatePath(0, out var path);
                try
                {
                    // Path text uses the real font's size and style, which the shrink loop may
                    // have reduced.
                    GdipGetFontSize(nativeFont, out var fontSize);
                    GdipGetFontStyle(nativeFont, out var fontStyle);
                    if (GdipAddPathString(path, text, -1, family, fontStyle, fontSize,
                            ref rect, format) == 0
                        && GdipGetPathWorldBounds(path, out var bounds,
                            nint.Zero, nint.Zero) == 0
                        && bounds.W > 0 && bounds.H > 0)
                    {
                        // Center the glyph outlines' actual bounds in the rectangle.
                        var dx = rect.X + rect.W / 2 - bounds.X - bounds.W / 2;
                        var dy = rect.Y + rect.H / 2 - bounds.Y - bounds.H / 2;
                        GdipCreateMatrix2(1, 0, 0, 1, dx, dy, out var matrix);
                        try { GdipTransformPath(path, matrix); }
                        finally { GdipDeleteMatrix(matrix); }
                        if (glow)
                        {
                            // The glow pen keeps the RGB and takes 14 % of the alpha, so 255
                            // becomes 35. Its width is 9 % of the font size, held between 1.2 and
                            // 2.4.
                            GdipCreatePen1(
                                (color & 0x00FFFFFF) | (((int)((uint)color >>> 24) * 14 / 100) << 24),
                                Math.Clamp(fontSize * 0.09f, 1.2f, 2.4f), 2, out var glowPen);
                            try { GdipDrawPath(g, glowPen, path); }
                            finally { GdipDeletePen(glowPen); }
                        }
                        GdipFillPath(g, brush, path);
                        // inkCenter returns here after filling the path, and the finally still
                        // frees format, brush and font. If the path or its bounds fail, drawing
                        // falls through to the normal string path.
                        return height;
                    }
                }
                finally { GdipDeletePath(path); }
            }
            // Four copies are drawn under the main text, shifted left, right, up and down by
            // delta. outline uses 65 % alpha and a 1–2 px shift, glow uses 14 % and 0.6–1.2 px;
            // size 40 gives an outline shift of 1.4.
            if (glow || outline)
            {
                GdipCreateSolidFill(
                    outline
                        ? ((color & 0x00FFFFFF) | (((int)((uint)color >>> 24) * 65 / 100) << 24))
                        : ((color & 0x00FFFFFF) | (((int)((uint)color >>> 24) * 14 / 100) << 24)),
                    out var glowBrush);
                try
                {
                    var delta = outline
                        ? Math.Clamp(size * 0.035f, 1f, 2f)
                        : Math.Clamp(size * 0.045f, 0.6f, 1.2f);
                    for (var i = 0; i < 4; i++)
                    {
                        var offset = i < 2
                            ? new Point(i == 0 ? -delta : delta, 0)
                            : new Point(0, i == 2 ? -delta : delta);
                        var shifted = new Rect(rect.X + offset.X, rect.Y + offset.Y, rect.W, rect.H);
                        GdipDrawString(g, text, -1, nativeFont, ref shifted, format, glowBrush);
                    }
                }
                finally { GdipDeleteBrush(glowBrush); }
            }
            GdipDrawString(g, text, -1, nativeFont, ref rect, format, brush);
        }
        finally
        {
            GdipDeleteStringFormat(format); GdipDeleteBrush(brush); GdipDeleteFont(nativeFont);
        }
        return height;
    }

    /// <summary>
    /// Draws file into dest with an opacity of 0–100 applied through a colour matrix. Without
    /// contain, the source is cropped to dest's aspect and placed by focus percentages; with
    /// contain, the whole source or frame is letterboxed inside dest. A pack frame first narrows
    /// the source to a sub-rectangle given in percentages and replaces the focus.
    /// </summary>
    private static void DrawImage(
        nint g, string file, Rect dest, double opacity = 100,
        bool mirror = false, double focusX = 50, double focusY = 50,
        // contain fits the whole frame inside dest; otherwise the
        // source is cropped to the slot's aspect around the focus.
        bool contain = false, bool retain = true,
        PackArtworkFrame? frame = null)
    {
        if (dest.W <= 0 || dest.H <= 0) return;
        // owned is true only for a full-size load that was not retained, and the outer finally
        // disposes it.
        var image = Image(file, retain, out var owned);
        if (image == nint.Zero) return;
        try
        {
            GdipGetImageWidth(image, out var nativeWidth); GdipGetImageHeight(image, out var nativeHeight);
            var drawScale = 1f; var drawScaleY = 1f;
            // For thumbnails, the sizes are replaced by the original's and drawScale records the
            // shrink, so all the math below runs in original pixels and is converted back only in
            // the draw call. A 768-wide thumbnail of a 1920-wide source gives drawScale 0.4.
            if ((Context.Preview || Context.SourceImageLimit > 0) && Context.OriginalSizes.TryGetValue(image, out var original))
            {
                drawScale = nativeWidth / (float)original.Width;
                drawScaleY = nativeHeight / (float)original.Height;
                nativeWidth = original.Width;
                nativeHeight = original.Height;
            }
            // The editor packs may choose a smaller native frame. It is
            // applied before contain/crop, so no extra scale is baked in.
            var frameX = frame == null ? 0 : (float)(nativeWidth * frame.X / 100.0);
            var frameY = frame == null ? 0 : (float)(nativeHeight * frame.Y / 100.0);
            var frameWidth = frame == null ? nativeWidth : (float)(nativeWidth * frame.Width / 100.0);
            var frameHeight = frame == null ? nativeHeight : (float)(nativeHeight * frame.Height / 100.0);
            if (frame != null) { focusX = frame.FocusX; focusY = frame.FocusY; }
            var width = frameWidth; var height = frameHeight;
            var slotRatio = dest.W / dest.H;
            if (contain)
            {
                // Uniform fit, then centred: a 1000×500 source in a 200×200 slot fits at 0.2 to
                // 200×100 and is placed 50 px down.
                var fit = Math.Min(dest.W / width, dest.H / height);
                var fittedWidth = width * fit; var fittedHeight = height * fit;
                dest = new Rect(dest.X + (dest.W - fittedWidth) / 2,
                    dest.Y + (dest.H - fittedHeight) / 2, fittedWidth, fittedHeight);
            }
            // Changing idle aspect must keep the selected source
            // focus, rather than silently crop from the corners.
            else if (width / height > slotRatio) width = height * slotRatio;
            else height = width / slotRatio;
            // Leftover source width or height is split according to focus. A 1000×500 source in a
            // square slot crops to 500×500; focusX 50 starts the crop at 250, and focusX 0 at the
            // left edge.
            var x = frameX + (frameWidth - width) * (float)(focusX / 100.0);
            var y = frameY + (frameHeight - height) * (float)(focusY / 100.0);
            // Destination is given as upper-left, upper-right and lower-left points. Mirroring
            // swaps left and right, which flips the image horizontally.
            var destination = mirror
                ? new[] { new Point(dest.X + dest.W, dest.Y), new Point(dest.X, dest.Y),
                    new Point(dest.X + dest.W, dest.Y + dest.H) }
                : new[] { new Point(dest.X, dest.Y), new Point(dest.X + dest.W, dest.Y),
                    new Point(dest.X, dest.Y + dest.H) };
            GdipCreateImageAttributes(out var attributes);
            // Identity colour matrix except M33, which scales alpha by opacity/100; an opacity of
            // 40 draws at 40 % of the source's alpha.
            var matrix = new Matrix
            {
                M00 = 1, M11 = 1, M22 = 1, M33 = (float)(opacity / 100.0), M44 = 1
            };
            GdipSetImageAttributesColorMatrix(attributes, 1, 1, ref matrix, nint.Zero, 0);
            try
            {
                // Explicit source rectangle samples the crop directly,
                // so no Clamp wrap/edge addressing path is needed.
                GdipDrawImagePointsRect(g, image, destination, 3,
                    x * drawScale, y * drawScaleY, width * drawScale, height * drawScaleY,
                    2, attributes, nint.Zero, nint.Zero);
            }
            finally { GdipDisposeImageAttributes(attributes); }
        }
        finally { if (owned) GdipDisposeImage(image); }
    }

    /// <summary>
    /// Clips to a w×h rectangle with four quarter-circle corners of radius r. Callers pass min(16,
    /// h/8), which is 11 for an 88 px panel.
    /// </summary>
    private static void RoundedClip(nint g, int w, int h, float r) {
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
    /// Creates a transparent w×h bitmap and its graphics with the quality settings used throughout
    /// this code. The caller owns both and must delete the graphics before disposing the image; if
    /// graphics creation fails, the bitmap is disposed before the exception.
    /// </summary>
    private static nint Bitmap(int w, int h, out nint g) {
        Check(GdipCreateBitmapFromScan0(w, h, 0, PixelArgb, nint.Zero, out var image), "bitmap");
        var graphicsStatus = GdipGetImageGraphicsContext(image, out g);
        if (graphicsStatus != 0) { DisposeBitmap(image); Check(graphicsStatus, "graphics"); }
        GdipSetSmoothingMode(g, 4);
        GdipSetInterpolationMode(g, 7);
        GdipSetTextRenderingHint(g, 4);
        GdipGraphicsClear(g, 0);
        return image;
    }

    /// <summary>
    /// Paints a layer set's background. The B30 infalsus style stacks a dark fill, the built-in
    /// scene, a tint, the grid and the header triangles. Otherwise it draws a user bg image placed
    /// by scale and position, or an accent gradient when there is none.
    /// </summary>
    private static void Background(nint g, AppearanceTheme theme, Dictionary<string, AppearanceLayer> layers, int w, int h) {
        var bgLayer = layers["bg"];
        if (!bgLayer.Visible) return;
        // Only non-B30 layer sets keep the bg bitmap cached; the B30 sheet loads it fresh each
        // time.
        var participatesInMotion = !ReferenceEquals(layers, theme.State.B30);
        var rect = new Rect(0, 0, w, h);
        if (ReferenceEquals(layers, theme.State.B30) && theme.State.Canvas["b30"].BackgroundStyle == "infalsus") {
            Fill(g, rect, Color("#101822", bgLayer.Opacity / 100));
            DrawImage(g, AppearanceStore.SafePath("appearance/builtin/b30-scene.png"), rect, bgLayer.Opacity, retain: false);
            Fill(g, rect, Color("#0D1520", (bgLayer.Opacity / 100) * 0.22));
            DrawImage(g, AppearanceStore.SafePath("appearance/builtin/b30-grid.png"), rect, bgLayer.Opacity * 0.13, retain: false);
            // Triangles cover only the header band, whose height is a percentage of the sheet; 18
            // on a 2400 px sheet gives 432 px.
            var height = (float)(h * theme.State.Canvas["b30"].HeaderHeight / 100.0);
            DrawImage(g, AppearanceStore.SafePath("appearance/builtin/b30-triangles.png"), new Rect(w * 0.02f, 0, w * 0.96f, height), bgLayer.Opacity * 0.25, retain: false);
            return;
        }
        var bg = AppearanceStore.ImageFile("bg", theme);
        if (bg != null) {
            // Scale above 100 enlarges the image past the frame, and X/Y choose how much of it
            // spills left or up. Scale 1.2 with X 50 on a 400 px frame puts the image at x = -40,
            // 480 px wide and centred.
            var scale = bgLayer.Scale / 100.0;
            DrawImage(g, bg, new Rect((float)(w * (1 - scale) * bgLayer.X / 100.0),
                (float)(h * (1 - scale) * bgLayer.Y / 100.0), (float)(w * scale), (float)(h * scale)),
                bgLayer.Opacity, false, bgLayer.X, bgLayer.Y, retain: participatesInMotion);
            return;
        }
        GdipCreateLineBrushFromRect(ref rect, Color("#242337", bgLayer.Opacity / 100),
            Color(theme.State.Accent, bgLayer.Opacity / 100), 0, 0, out var brush);
        try { GdipFillRectangle(g, brush, 0, 0, w, h); } finally { GdipDeleteBrush(brush); }
    }

    /// <summary>
    /// Draws the art layer, the label and value text for name and rating and, on the overlay, the
    /// infalsus HUD frame and the rating delta, all inside a clip to the w×h band that is restored
    /// afterward. Returns where the title plate went so callers can animate its shine, or null when
    /// none was drawn.
    /// </summary>
    private static SongTitlePlacement? Header(
        nint g, AppearanceTheme theme, Dictionary<string, AppearanceLayer> layers, int w, int h,
        string name, string rating, string delta, bool b30,
        double deltaAge = 1, SongTitleBadge? songTitle = null) {
        // Everything in the header is clipped to its own band.
        SongTitlePlacement? titlePlacement = null;
        GdipSaveGraphics(g, out var state);
        GdipSetClipRect(g, 0, 0, w, h, 1);
        try {
        var compact = theme.Preset == "compact";
        var artLayer = layers["art"];
        if (artLayer.Visible) {
            // The art box is at most the room to the right of its X and never under 8 % of the
            // width. It is capped at 25 % (compact) or 32 % on B30, and at 46 % on the overlay; X
            // 80 on the overlay gives 20 %.
            var maxArtShare = b30
                ? Math.Min(compact ? 0.25 : 0.32, Math.Max(0.08, 1 - artLayer.X / 100.0))
                : Math.Min(0.46, Math.Max(0.08, 1 - artLayer.X / 100.0));
            DrawImage(g, AppearanceStore.ImageFile("art", theme), new Rect(
                (float)(w * artLayer.X / 100.0), (float)(h * artLayer.Y / 100.0),
                (float)(w * maxArtShare * artLayer.Scale / 100.0),
                (float)(h * artLayer.Scale / 100.0)), artLayer.Opacity, artLayer.Mirror,
                contain: true, retain: !b30);
        }
        if (!b30 && theme.State.Canvas["overlay"].OverlayStyle == "infalsus")
            HudFrame(g, theme, w, h);
        foreach (var item in new[] {
            ("name", "PLAYER", name, 24f), ("rating", "POTENTIAL", rating, compact ? 31 : 42f)
        })
        {
            var layer = layers[item.Item1];
            if (!layer.Visible) continue;
            var x = (float)(w * layer.X / 100.0);
            var y = (float)(h * layer.Y / 100.0);
            // The label unit follows the band height, measured against a 155 px (B30) or 170 px
            // (overlay) reference.
            var unit = h / (b30 ? 155f : 170f);
            // The overlay's label size follows its text scale; B30
            // labels depend on the header height only.
            var textScale = b30
                ? 1f : (float)(theme.State.Canvas["overlay"].TextScale / 100.0);
            var labelSize = b30 ? 11 * unit
                : (theme.State.Canvas["overlay"].PreserveFontSize ? 9 : 11 * unit) * textScale;
            const float cardAbsoluteMaximum = 0.72f;
            // Text width is capped at 72 % of the panel and by the space left before the right
            // edge.
            var width = Math.Min(w - x, w * cardAbsoluteMaximum);
            // B30 uses the layer's own font size, or the default size times unit, scaled by the
            // layer. The overlay uses OverlayFontSize.
            var nominalSize = b30
                ? (float)((layer.FontSize > 0 ? layer.FontSize : item.Item4 * unit) * layer.Scale / 100.0)
                : OverlayFontSize(theme, item.Item1, h);
            // Stop before another text layer on the same row.
            foreach (var other in layers)
                if (other.Key != "bg" && other.Key != "art" && other.Key != "delta" && other.Key != item.Item1 &&
                    other.Value.Visible && other.Value.X > layer.X &&
                    Math.Abs(other.Value.Y - layer.Y) * h / 100.0 < nominalSize + labelSize * 2)
                    width = Math.Min(width, (float)((other.Value.X - layer.X) * w / 100.0) - (b30 ? 24 : 8));
            // The label sits above the value at 70 % of the layer opacity; the value starts 1.35
            // label heights lower.
            Text(g, item.Item2, new Rect(x, y, width, labelSize * 1.5f), labelSize, "geometric",
                Color(layer.Color, layer.Opacity / 100 * 0.70), theme);
            var panelBounds = new Rect(x, y + labelSize * 1.35f, width, Math.Max(0, h - y - labelSize * 1.35f));
            // Only the name row can carry a title plate. Fitting and the still shine follow b30,
            // and outline is off.
            if (item.Item1 == "name")
                titlePlacement = ProfileName(g, theme, name, panelBounds, nominalSize, layer, songTitle, b30, false, b30);
            else
                Text(g, item.Item3, panelBounds,
                    nominalSize, layer.Font, Color(layer.Color, layer.Opacity / 100), theme,
                    true, false, b30);
        }
        // The delta is drawn only on the overlay, inside this same clip.
        if (!b30) OverlayDelta(g, theme, layers, w, h, delta, deltaAge);
        return titlePlacement;
        }
        finally
        {
            GdipRestoreGraphics(g, state);
        }
    }

    /// <summary>
    /// Draws the signed rating change at the delta layer, animated by age through
    /// RatingDeltaEffect's vertical offset and opacity. Nothing is drawn for an empty delta, a
    /// hidden layer or a fully faded phase.
    /// </summary>
    private static void OverlayDelta(nint g, AppearanceTheme theme,
        Dictionary<string, AppearanceLayer> layers, int w, int h,
        string delta, double deltaAge)
    {
        if (string.IsNullOrEmpty(delta) ||
            !layers.TryGetValue("delta", out var layer) || !layer.Visible) return;
        var phase = RatingDeltaEffect.Phase(deltaAge);
        var fontSize = OverlayFontSize(theme, "delta", h);
        var x = (float)(w * layer.X / 100.0);
        var y = (float)(h * layer.Y / 100.0 + phase.OffsetY);
        var opacity = phase.Opacity * layer.Opacity / 100;
        if (opacity <= 0) return;
        // Negative deltas, written with either an ASCII hyphen or a Unicode minus, switch to a red
        // tone; all others use the layer colour.
        var deltaColor = delta.StartsWith("-") || delta.StartsWith("−") ? "#FF9898" : layer.Color;
        var itemWidth = w - x - 4;
        Text(g, delta, new Rect(x, y, Math.Max(0, itemWidth), Math.Max(0, h - y)), fontSize,
            layer.Font, Color(deltaColor, opacity), theme, bold: true, glow: true);
    }

    // Draws the animated delta, title shine and pack motion over a
    // copy of a prerendered base frame.
    internal static nint OverlayDeltaFrame(nint background, AppearanceTheme theme,
        int w, int h, string delta, double age,
        SongTitlePlacement? title = null, double titleAge = 0,
        PackBackgroundBadge? packBackground = null, nint foreground = default,
        double backgroundAge = 0)
    {
        // Shares the overlay gate and caches with OverlayBaseFrame, which produces the background
        // passed in here.
        lock (Gate)
        {
            using var _ = new RenderScope(OverlayContext);
            Ready(theme);
            // Work on a copy so the base frame stays reusable.
            Check(GdipCloneBitmapAreaI(0, 0, w, h, PixelArgb, background, out var owned),
                "overlay base clone");
            nint g = nint.Zero;
            var transferred = false;
            try
            {
                Check(GdipGetImageGraphicsContext(owned, out g), "overlay delta graphics");
                GdipSetSmoothingMode(g, 4);
                GdipSetInterpolationMode(g, 7);
                GdipSetTextRenderingHint(g, 4);
                // The clip is rebuilt because the new graphics object on the cloned bitmap starts
                // without one.
                if (theme.State.Canvas["overlay"].OverlayStyle == "infalsus") HudClip(g, w, h);
                else RoundedClip(g, w, h, Math.Min(16, h / 8f));
                // When a foreground is given, the pack motion is drawn over the base and the
                // foreground is composited on top, so the sweep passes between the two layers.
                if (foreground != nint.Zero)
                {
                    var layer = theme.State.Overlay["bg"];
                    if (layer.Visible)
                        PackBackgroundMotion(g, packBackground, w, h,
                            layer.Opacity / 100, backgroundAge);
                    GdipDrawImageRectI(g, foreground, 0, 0, w, h);
                }
                OverlayDelta(g, theme, theme.State.Overlay, w, h, delta, age);
                SongTitleShine(g, title, titleAge);
                // Ownership passes to the caller. An exception before this point leaves
                // transferred false, and the clone is disposed.
                transferred = true;
                return owned;
            }
            finally
            {
                if (g != nint.Zero) GdipDeleteGraphics(g);
                if (!transferred) DisposeBitmap(owned);
            }
        }
    }

    /// <summary>
    /// Panel size scaled by PanelScale percent; 420×88 at 150 gives 630×132.
    /// </summary>
    public static (int Width, int Height) OverlayDimensions(AppearanceTheme theme)
    {
        var panel = theme.State.Canvas["overlay"];
        return (
            (int)Math.Round(panel.Width * panel.PanelScale / 100.0),
            (int)Math.Round(panel.Height * panel.PanelScale / 100.0));
    }

    // Sizes are nominal for the default 88px panel height and scale
    // with the panel unless font sizes are preserved; the user's text
    // scale is applied afterward.
    public static float OverlayFontSize(AppearanceTheme theme, string key, int height)
    {
        var layer = theme.State.Overlay[key];
        var canvas = theme.State.Canvas["overlay"];
        var nominal = key == "rating" ? 38 :
            key == "name" ? 24 :
            key == "delta" ? 16 :
            18;
        var size = layer.FontSize > 0 ? layer.FontSize : nominal;
        // Rating at a 176 px height, with scale and text scale both 100, gives 38 × 2 = 76; with
        // PreserveFontSize it stays 38.
        if (!canvas.PreserveFontSize) size *= height / 88.0;
        return (float)(size * layer.Scale / 100 * canvas.TextScale / 100);
    }

    /// <summary>
    /// Renders with the current store theme; the caller owns the returned bitmap.
    /// </summary>
    public static nint Overlay(string name, string rating, string delta,
        int requestedWidth = 0, int requestedHeight = 0, double deltaAge = 1)
        => OverlayFrame(AppearanceStore.Current,
            name, rating, delta, requestedWidth, requestedHeight, deltaAge);

    public static nint OverlayFrame(AppearanceTheme theme,
        string name, string rating, string delta,
        int requestedWidth = 0, int requestedHeight = 0, double deltaAge = 1,
        SongTitleBadge? songTitle = null)
        => OverlayBaseFrame(theme, name, rating, delta, requestedWidth,
            requestedHeight, deltaAge, songTitle, out _);

    /// <summary>
    /// Renders the overlay base frame and reports where any title plate landed. component 0 paints
    /// background and header with a frozen motion frame, 1 paints only the background without that
    /// frame, and 2 paints only the header on a transparent bitmap. An explicit size overrides the
    /// theme only when both width and height are positive.
    /// </summary>
    internal static nint OverlayBaseFrame(AppearanceTheme theme,
        string name, string rating, string delta,
        int requestedWidth, int requestedHeight, double deltaAge,
        SongTitleBadge? songTitle, out SongTitlePlacement? titlePlacement,
        PackBackgroundBadge? packBackground = null, int component = 0) {
        titlePlacement = null;
        // Gate and scope are taken before Ready, so cache clearing cannot interleave with a
        // concurrent delta frame.
        lock (Gate) { using var _ = new RenderScope(OverlayContext);
        Ready(theme);
        var dimensions = OverlayDimensions(theme);
        var width = dimensions.Width;
        var height = dimensions.Height;
        if (requestedWidth > 0 && requestedHeight > 0) {
            width = requestedWidth;
            height = requestedHeight;
        }
        var image = Bitmap(width, height, out var g);
        var transferred = false;
        try {
            if (theme.State.Canvas["overlay"].OverlayStyle == "infalsus") HudClip(g, width, height);
            else RoundedClip(g, width, height, Math.Min(16, height / 8f));
            // A pack passed in by the caller wins over the equipped one; an empty Tier means no
            // pack.
            var equippedPack = packBackground ?? PackBackgrounds.Equipped(theme);
            if (component != 2) {
                // A pack replaces the HUD or plain background; component 0 also bakes in one still
                // frame of the pack's motion.
                if (equippedPack.Tier.Length > 0)
                    PackBackgroundPaint(g, theme, equippedPack, width, height, false, component == 0);
                else if (theme.State.Canvas["overlay"].OverlayStyle == "infalsus")
                    HudBackground(g, theme, width, height);
                else
                    Background(g, theme, theme.State.Overlay, width, height);
            }
            if (component != 1)
                titlePlacement = Header(g, theme, theme.State.Overlay, width, height,
                    name, rating, delta, false, deltaAge,
                    songTitle ?? SongTitles.Equipped(theme));
            transferred = true;
            return image;
        }
        finally { GdipDeleteGraphics(g); if (!transferred) DisposeBitmap(image); } } }

    /// <summary>
    /// Renders the current overlay and saves it as PNG. It returns false when saving fails, and the
    /// bitmap is freed either way.
    /// </summary>
    public static bool SaveOverlay(string file, string name, string rating, string delta = "",
        double deltaAge = 1) {
        var image = Overlay(name, rating, delta, deltaAge: deltaAge);
        try {
            var encoder = Png;
            return GdipSaveImageToFile(image, file, ref encoder, nint.Zero) == 0;
        } finally { DisposeBitmap(image); }
    }

    /// <summary>
    /// Full-size export with the current theme; previewWidth 0 selects the export context and its
    /// PNG cache.
    /// </summary>
    public static bool ExportB30(string file, string name, double rating,
        List<ChartRating> charts, bool jackets,
        DateTimeOffset? generatedAt = null)
        => SaveB30(file, name, rating, charts, jackets, generatedAt,
            AppearanceStore.Current, 0);

    internal static bool ExportB30Snapshot(string file, string name, double rating,
        List<ChartRating> charts, bool jackets, DateTimeOffset time, AppearanceTheme theme)
        => SaveB30(file, name, rating, charts, jackets, time, theme, 0);

    /// <summary>
    /// Draws the B30 sheet into file and returns whether the PNG was saved. previewWidth 0 renders
    /// at full size in ExportContext with the cached-PNG shortcut; a positive width renders a
    /// scaled-down copy in PreviewContext.
    /// </summary>
    private static bool SaveB30(string file, string name, double rating,
        List<ChartRating> charts, bool jackets, DateTimeOffset? generatedAt,
        AppearanceTheme theme, int previewWidth)
    {
        var context = previewWidth > 0 ? PreviewContext : ExportContext;
        // Each context's own gate serializes its renders. The static Exports map is touched only
        // on the export path, under the export gate.
        lock (context.Gate) { using var _ = new RenderScope(context);
        Ready(theme);
        var canvas = theme.State.Canvas["b30"];
        var width = canvas.Width;
        var contentHeight = canvas.Height;
        var header = (float)(contentHeight * canvas.HeaderHeight / 100.0);
        var time = generatedAt ?? DateTimeOffset.Now;
        var footerHeight = B30FooterHeight(canvas);
        // Arc style with overflow shows up to 39 charts, otherwise 30; only those charts feed the
        // cache key.
        var visibleCharts = canvas.B30Style == "arc" && canvas.ShowOverflow ? 39 : 30;
        var songTitle = SongTitles.Equipped(theme);
        var packBackground = PackBackgrounds.Equipped(theme);
        // The cache key is a JSON snapshot of the visible inputs, including localized titles and
        // artists, with the timestamp text only when it is printed, so a change to any of these
        // gives a new key.
        var cacheKey = JsonSerializer.Serialize(new {
            songTitle,
            packBackground,
            canvas,
            b30 = theme.State.B30,
            theme.Preset, theme.State.Art, theme.State.Bg,
            theme.State.Accent, theme.State.TitleLanguage, theme.Images, theme.Fonts,
            name, rating = rating.ToString("F4"),
            timestamp = canvas.ExportTimestamp ? B30Timestamp(time) : null,
            charts.Count,
            charts = charts.Take(visibleCharts).Select(c => new {
                c.SongId, c.Difficulty, c.Score, c.Constant, c.PaceValue, c.Rating,
                c.IsFC, c.IsPM, Title = ChartTitle(c.SongId, theme),
                Artist = ChartArtist(c.SongId, theme), BaseName = SongInfoCache.GetBaseName(c.SongId) }).ToList()
        });
        // The shortcut copies the cached bytes to the new file; write errors report false instead
        // of throwing.
        if (previewWidth == 0 && Exports.TryGetValue(jackets, out var cached) &&
            cached.Key == cacheKey) {
            try {
                File.WriteAllBytes(file, cached.Png);
                return true;
            } catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
        // A 1800-wide sheet of 2400 + 61 px previewed at 1000 becomes 1000 × 1367. The world
        // transform then scales all drawing by the same ratio, so the layout code stays in native
        // units.
        var outputWidth = previewWidth > 0 ? Math.Min(width, previewWidth) : width;
        var outputHeight = previewWidth > 0
            ? (int)Math.Round((double)(contentHeight + footerHeight) * outputWidth / width)
            : contentHeight + footerHeight;
        var image = Bitmap(outputWidth, outputHeight, out var g);
        try {
        if (previewWidth > 0)
            Check(GdipScaleWorldTransform(g, (float)outputWidth / width,
                (float)outputHeight / (contentHeight + footerHeight), 0), "preview scale");
        if (canvas.B30Style == "arc") {
            // Arc draws its own background across the full height, footer included, so its footer
            // skips the solid fill.
            ArcB30(g, theme, width, contentHeight + footerHeight, name, rating, charts, jackets, songTitle);
            if (footerHeight > 0) B30Footer(g, theme, width, contentHeight, footerHeight, time, true);
        } else {
        Background(g, theme, theme.State.B30, width, contentHeight);
        // Pack art covers only the header band here.
        PackBackgroundPaint(g, theme, packBackground, width, (int)header, true);
        Header(g, theme, theme.State.B30, width, (int)header, name,
            rating.ToString("F3"), "", true, songTitle: songTitle);
        var columns = canvas.Columns;
        // The 30 cards are laid out in rows of columns: 3 columns give 10 rows, and 4 give 8 rows
        // with the last row two cards short.
        var rows = (int)Math.Ceiling(30.0 / columns);
        var margin = width * 0.018f;
        var gap = canvas.Gap;
        var cardWidth = (width - margin * 2 - (columns - 1) * gap) / columns;
        // Card height is what remains below the header after one margin and the row gaps, shared
        // equally by all rows.
        var cardHeight = (contentHeight - header - margin - (rows - 1) * gap) / rows;
        var scale = (float)(canvas.CardScale / 100.0);
        // Card unit measured against a 360×260 reference, multiplied by the card scale.
        var unit = Math.Min(cardWidth / 360f, cardHeight / 260f) * scale;
        for (var i = 0; i < 30; i++) {
            var x = margin + (i % columns) * (cardWidth + gap);
            var y = header + (i / columns) * (cardHeight + gap);
            Fill(g, new Rect(x, y, cardWidth, cardHeight), Color("#111B29", 0.92));
            // Missing charts leave a numbered placeholder, so the grid always shows 30 cards.
            if (i >= charts.Count) {
                Text(g, "#" + (i + 1) + "  —", new Rect(x + 12, y + 12, cardWidth - 24, cardHeight - 24),
                    22 * unit, canvas.CardFont, Color("#A6B0C8"), theme);
                continue;
            }
            var c = charts[i];
            var chartTitle = ChartTitle(c.SongId, theme);
            var chartArtist = ChartArtist(c.SongId, theme);
            var pad = cardWidth * 0.025f;
            // The jacket is square: 46 % of the card width or the card's inner height, whichever
            // is smaller.
            var art = jackets ? Math.Min(cardWidth * 0.46f, cardHeight - pad * 2) : 0;
            var textX = x + pad + (jackets ? art + pad : 0);
            var textWidth = x + cardWidth - pad - textX;
            if (jackets)
            {
                var jacketBox = new Rect(x + pad, y + (cardHeight - art) / 2, art, art);
                var jacket = AppearanceStore.SafePath("jacket/" + SongInfoCache.GetBaseName(c.SongId) + ".png");
                // Jackets are not kept in the context cache.
                DrawImage(g, jacket, jacketBox, contain: true, retain: false);
                GdipSaveGraphics(g, out var state);
                GdipSetClipRect(g, x, y, cardWidth, cardHeight, 1);
                try { JacketBadges(g, jacketBox, c, canvas, theme); }
                finally { GdipRestoreGraphics(g, state); }
            }
            // Text sizes follow a 170×210 reference for the text column width and the inner card
            // height.
            var rankSize = Math.Min(textWidth / 170f, (cardHeight - pad * 2) / 210f) * scale;
            Text(g, "#" + (i + 1) + "   " + c.Rating.ToString("F3"), new Rect(textX, y + pad,
                textWidth, 30 * rankSize), 20 * rankSize, canvas.CardFont, Color("#FFFFFF"), theme, true);
            var titleY = y + pad + 34 * rankSize;
            Text(g, chartTitle, new Rect(textX, titleY, textWidth, 48 * rankSize),
                19 * rankSize, canvas.CardFont, Color(canvas.CardColor), theme, true, wrap: true);
            var diveY = y + cardHeight - pad - 78 * rankSize;
            var scoreY = y + cardHeight - pad - 49 * rankSize;
            var ratingY = y + cardHeight - pad - 16 * rankSize;
            var artistY = titleY + 48 * rankSize;
            Text(g, chartArtist, new Rect(textX, artistY, textWidth, Math.Max(0, diveY - artistY - 3 * rankSize)),
                12 * rankSize * (float)(canvas.ArtistScale / 100.0), canvas.CardFont, Color("#BBC6DC"), theme, wrap: true);
            // Forbidden, Ultimate and Evolved abbreviate to FBD, ULT and EVO; any other value
            // shows MIN.
            var difficultyName = c.Difficulty == "Forbidden" ? "FBD" : c.Difficulty == "Ultimate" ? "ULT" : c.Difficulty == "Evolved" ? "EVO" : "MIN";
            // Without jackets, the grade and clear are appended to the difficulty line instead of
            // being drawn as badges.
            var badges = jackets ? "" :
                (canvas.JacketGrades ? "  " + ChartBadge.Grade(c.Score) : "") +
                (canvas.JacketClearStates ? "  " + ChartBadge.Clear(c) : "");
            Text(g, difficultyName + " " + c.Constant.ToString(System.Globalization.CultureInfo.InvariantCulture) + badges,
                new Rect(textX, diveY, textWidth, 26 * rankSize),
                14 * rankSize * (float)(canvas.DifficultyScale / 100.0), canvas.CardFont,
                Color(ChartBadge.DifficultyColor(c.Difficulty)), theme, true, fit: true);
            Text(g, c.Score.ToString("N0"), new Rect(textX, scoreY, textWidth, 30 * rankSize),
                20 * rankSize * (float)(canvas.ScoreScale / 100.0), canvas.CardFont, Color(canvas.CardColor), theme, true, fit: true);
            // The format +0;-0;0 turns 3 into +3, -2 into -2 and 0 into 0.
            Text(g, "DIVE " + c.PaceValue.ToString("+0;-0;0"),
                new Rect(textX, ratingY, textWidth, 16 * rankSize), 11 * rankSize,
                canvas.CardFont, Color("#AAB4CD"), theme);
        }
        if (footerHeight > 0) B30Footer(g, theme, width, contentHeight, footerHeight, time);
        }
        var saveEncoder = Png;
        var ok = GdipSaveImageToFile(image, file, ref saveEncoder, nint.Zero) == 0;
        // The old entry is dropped before the save result is checked, so a failed or oversized
        // save leaves no stale PNG for this jackets setting.
        if (previewWidth == 0) Exports.Remove(jackets);
        // Only full exports within the budget are read back and cached. If the combined total
        // would pass 8 MiB, the other entry is dropped first.
        if (previewWidth == 0 && ok && new FileInfo(file).Length <= ExportCacheBudget)
        {
            var bytes = File.ReadAllBytes(file);
            if (Exports.Values.Sum(e => e.Png.Length) + bytes.Length > ExportCacheBudget)
                Exports.Clear();
            Exports[jackets] = new CachedExport { Key = cacheKey, Png = bytes };
        }
        return ok;
        } finally { GdipDeleteGraphics(g); DisposeBitmap(image); } } }

    /// <summary>
    /// Footer height is 3.4 % of the width, held within 32–120 px, when a timestamp is exported,
    /// and 0 otherwise; a width of 1800 gives round(61.2) = 61.
    /// </summary>
    public static int B30FooterHeight(AppearanceCanvas canvas)
        => canvas.ExportTimestamp
            ? (int)Math.Clamp(Math.Round(canvas.Width * 0.034), 32, 120) : 0;

    /// <summary>
    /// Invariant-culture time with a literal UTC label followed by the signed offset, so the text
    /// does not depend on the machine's culture.
    /// </summary>
    public static string B30Timestamp(DateTimeOffset time)
        => time.ToString("yyyy/MM/dd HH:mm:ss 'UTC'zzz", CultureInfo.InvariantCulture);

    /// <summary>
    /// Draws the timestamp strip below contentHeight: a separator line inset 3 % on each side, then
    /// centred outlined text sized at 1.5 % of the width within 12–42. With arc, the solid fill is
    /// skipped and the line is brighter.
    /// </summary>
    private static void B30Footer(
        nint g, AppearanceTheme theme, int w, int contentHeight, int footer,
        DateTimeOffset time, bool arc = false)
    {
        var margin = w * 0.03f;
        if (!arc) Fill(g, new Rect(0, contentHeight, w, footer), Color("#101923"));
        Lines(g, Color("#CED5E7", arc ? 0.65 : 0.25), Math.Max(0.8f, w / 1800f),
            new Point(margin, contentHeight), new Point(w - margin, contentHeight));
        var text = "DorraVik @ " + B30Timestamp(time);
        var textWidth = w - margin * 2;
        Text(g, text, new Rect(margin, contentHeight + footer * 0.22f, textWidth,
                footer * 0.72f), Math.Clamp(w * 0.015f, 12, 42),
            "geometric", Color("#F5F2FC"), theme, true, fit: true, center: true, outline: true);
    }

    /// <summary>
    /// Builds a closed rounded-rectangle path from four 90° arcs of the given radius. The caller
    /// owns the path and must delete it.
    /// </summary>
    private static nint RoundPath(Rect r, float radius)
    {
        GdipCreatePath(0, out var path);
        var diameter = radius * 2;
        GdipAddPathArc(path, r.X, r.Y, diameter, diameter, 180, 90);
        GdipAddPathArc(path, r.X + r.W - diameter, r.Y, diameter, diameter, 270, 90);
        GdipAddPathArc(path, r.X + r.W - diameter, r.Y + r.H - diameter, diameter, diameter, 0, 90);
        GdipAddPathArc(path, r.X, r.Y + r.H - diameter, diameter, diameter, 90, 90);
        GdipClosePathFigure(path);
        return path;
    }

    /// <summary>
    /// Fills and outlines the same rounded path, with the border drawn over the fill.
    /// </summary>
    private static void RoundPanel(
        nint g, Rect r, float radius, int fill, int border, float width)
    {
        var path = RoundPath(r, radius);
        GdipCreateSolidFill(fill, out var brush);
        GdipCreatePen1(border, width, 2, out var pen);
        try { GdipFillPath(g, brush, path); GdipDrawPath(g, pen, path); }
        finally { GdipDeleteBrush(brush); GdipDeletePen(pen); GdipDeletePath(path); }
    }

    /// <summary>
    /// Arc-style backdrop: a dark base, the bg image or built-in scene, a faint grid and triangles,
    /// and finally a vertical darkening gradient.
    /// </summary>
    private static void ArcBackground(nint g, AppearanceTheme theme, int w, int h)
    {
        var bg = theme.State.B30["bg"];
        if (!bg.Visible) return;
        Fill(g, new Rect(0, 0, w, h), Color("#101923", bg.Opacity / 100));
        // A user bg is used only when the style is existing; any other style, or a missing bg
        // file, uses the built-in scene.
        var image = theme.State.Canvas["b30"].BackgroundStyle == "existing"
            ? AppearanceStore.ImageFile("bg", theme) : null;
        image ??= AppearanceStore.SafePath("appearance/builtin/b30-scene.png");
        // Render the backdrop into a small surface with its own scale,
        // mirror and focus, then stretch it over the whole image.
        const int sourceWidth = 64;
        // The surface is 64 px wide with the sheet's aspect and at least 32 px tall; 1800×2461
        // gives ceil(87.5) = 88.
        var sourceHeight = Math.Max(32,
            (int)Math.Ceiling(h * sourceWidth / (double)w));
        var surface = Bitmap(sourceWidth, sourceHeight, out var surfaceGraphics);
        try {
            var scale = bg.Scale / 100.0;
            // Placed on the small surface the same way Background places a bg image, with scale,
            // position, mirror and focus.
            DrawImage(surfaceGraphics, image, new Rect(
                (float)(sourceWidth * (1 - scale) * bg.X / 100.0),
                (float)(sourceHeight * (1 - scale) * bg.Y / 100.0),
                (float)(sourceWidth * scale), (float)(sourceHeight * scale)),
                100, bg.Mirror, bg.X, bg.Y, retain: false);
            var destination = new[] {
                new Point(0, 0), new Point(w, 0), new Point(0, h) };
            GdipCreateImageAttributes(out var attributes);
            var matrix = new Matrix { M00 = 1, M11 = 1, M22 = 1,
                M33 = (float)(bg.Opacity / 100.0 * 0.92), M44 = 1 };
            try {
                GdipSetImageAttributesColorMatrix(attributes, 1, 1, ref matrix,
                    nint.Zero, 0);
                // Omit the optional WrapMode flags and supply the
                // whole source. No Clamp address edge can remain.
                GdipDrawImagePointsRect(g, surface, destination, 3,
                    0, 0, sourceWidth, sourceHeight, 2, attributes, nint.Zero, nint.Zero);
            } finally { GdipDisposeImageAttributes(attributes); }
        } finally { GdipDeleteGraphics(surfaceGraphics); DisposeBitmap(surface); }
        DrawImage(g, AppearanceStore.SafePath("appearance/builtin/b30-grid.png"), new Rect(0, 0, w, h),
            bg.Opacity * 0.08, retain: false);
        DrawImage(g, AppearanceStore.SafePath("appearance/builtin/b30-triangles.png"), new Rect(w * 0.02f, 0, w * 0.96f, h * 0.15f),
            bg.Opacity * 0.18, retain: false);
        // A light vertical darkening keeps text legible over the scene.
        var rect = new Rect(0, 0, w, h);
        GdipCreateLineBrushFromRect(ref rect, Color("#0A1521", bg.Opacity / 100 * 0.2),
            Color("#142032", bg.Opacity / 100 * 0.32), 1, 0, out var brush);
        try { GdipFillRectangle(g, brush, 0, 0, w, h); }
        finally { GdipDeleteBrush(brush); }
    }

    /// <summary>
    /// Draws the arc header: a diamond avatar with a rating plate, the PLAYER label with the name
    /// and title plate, and two stat lines for potential and the Best 30 average. All sizes scale
    /// with width / 1800.
    /// </summary>
    private static void ArcProfile(
        nint g, AppearanceTheme theme, int w, int header,
        string name, double rating, List<ChartRating> charts,
        SongTitleBadge? songTitle)
    {
        var layers = theme.State.B30;
        var artLayer = layers["art"];
        var scale = w / 1800f;
        if (artLayer.Visible)
        {
            var x = (float)(w * artLayer.X / 100.0);
            var y = (float)(header * artLayer.Y / 100.0);
            var size = (float)(w * 0.12 * artLayer.Scale / 100.0);
            // Prism content keeps its own proportions; the diamond is
            // the track slot and may crop the center, never stretch it.
            var points = new[] { new Point(x + size / 2, y), new Point(x + size, y + size / 2), new Point(x + size / 2, y + size), new Point(x, y + size / 2) };
            GdipSaveGraphics(g, out var state);
            GdipCreatePath(0, out var path);
            try
            {
                GdipAddPathPolygon(path, points, 4);
                GdipSetClipPath(g, path, 1);
                DrawImage(g, AppearanceStore.ImageFile("art", theme), new Rect(x, y, size, size),
                    artLayer.Opacity, artLayer.Mirror, retain: false);
            }
            finally { GdipRestoreGraphics(g, state); GdipDeletePath(path); }
            Polygon(g, points, Color("#FFFFFF", 0.75), 1.5f * scale);
            // The rating plate overlaps the lower right of the diamond.
            var ratingBox = new Rect(x + size * 0.38f, y + size * 0.76f, size * 0.78f, 43 * scale);
            RoundPanel(g, ratingBox, 8 * scale, Color("#9964B8", 0.88), Color("#EDC9FF", 0.7), scale);
            Text(g, rating.ToString("F3", System.Globalization.CultureInfo.InvariantCulture),
                ratingBox, 30 * scale, "oxanium", Color("#FFFFFF"), theme, true, fit: true, center: true);
        }
        var nameLayer = layers["name"];
        var ratingLayerForName = layers["rating"];
        if (nameLayer.Visible)
        {
            var x = (float)(w * nameLayer.X / 100.0);
            var y = (float)(header * nameLayer.Y / 100.0);
            // Stop before the rating layer when it sits to the right.
            var width = Math.Max(0, w - x - 24 * scale);
            if (ratingLayerForName.Visible && ratingLayerForName.X > nameLayer.X)
                width = Math.Min(width, (float)(w * (ratingLayerForName.X - nameLayer.X) / 100.0) - 24 * scale);
            var size = (float)((nameLayer.FontSize > 0 ? nameLayer.FontSize : 72 * scale) * nameLayer.Scale / 100.0);
            Text(g, "PLAYER", new Rect(x, y, width, 30 * scale), 22 * scale, "geometric",
                Color(nameLayer.Color, nameLayer.Opacity / 100), theme, true, outline: true);
            // The name is fitted and outlined, and its title plate gets a still shine frame.
            ProfileName(g, theme, name, new Rect(x, y + 31 * scale, width,
                Math.Max(0, header - y - 31 * scale)), size, nameLayer, songTitle, true,
                true, true);
        }
        var ratingLayer = layers["rating"];
        if (ratingLayer.Visible)
        {
            var x = (float)(w * ratingLayer.X / 100.0);
            var y = (float)(header * ratingLayer.Y / 100.0);
            var width = Math.Max(0, w - x - 36 * scale);
            var size = (float)((ratingLayer.FontSize > 0 ? ratingLayer.FontSize : 48 * scale) * ratingLayer.Scale / 100.0);
            // Each line gets 1.42 × size of height, so the second line starts just below the
            // first.
            const float inkScale = 1.42f;
            var lineHeight = size * inkScale;
            // One default chart stands in for an empty list, because Average throws on an empty
            // sequence.
            var best30Average = charts.Take(30).DefaultIfEmpty(new ChartRating())
                .Average(c => c.Rating);
            foreach (var line in new[] {
                "PTT : " + rating.ToString("F4",
                    System.Globalization.CultureInfo.InvariantCulture),
                "B30 Avg : " + best30Average.ToString("F4",
                    System.Globalization.CultureInfo.InvariantCulture) })
            {
                Text(g, line, new Rect(x, y, width, lineHeight), size,
                    ratingLayer.Font, Color(ratingLayer.Color, ratingLayer.Opacity / 100), theme,
                    fit: true, outline: true);
                y += lineHeight;
            }
        }
    }

    /// <summary>
    /// Section bar: two rules at 3–29 % and 71–97 % of the width, with the title centred in the 42
    /// % gap at 57 % of the bar height.
    /// </summary>
    private static void ArcSection(nint g, AppearanceTheme theme, int w, float y, float height, string title)
    {
        var scale = w / 1800f;
        var center = y + height * 0.5f;
        Lines(g, Color("#FFFFFF", 0.6), 1.2f * scale, new Point(w * 0.03f, center), new Point(w * 0.29f, center));
        Lines(g, Color("#FFFFFF", 0.6), 1.2f * scale, new Point(w * 0.71f, center), new Point(w * 0.97f, center));
        var titleRect = new Rect(w * 0.29f, y + height * 0.10f, w * 0.42f, height * 0.88f);
        Text(g, title, titleRect, height * 0.57f, "oxanium", Color("#AEECF5"), theme, true,
            fit: true, center: true, outline: true);
    }

    /// <summary>
    /// Card frame: a dark body with cut corners, a faint edge, a tinted top-left facet, a top rail
    /// whose last third is in the accent colour, and a bottom-right bracket. unit scales every
    /// offset.
    /// </summary>
    private static void InfCardPanel(nint g, Rect r, float unit, string accentColor)
    {
        var outer = new[] {
            new Point(r.X + 10 * unit, r.Y), new Point(r.X + r.W - 8 * unit, r.Y),
            new Point(r.X + r.W, r.Y + 8 * unit), new Point(r.X + r.W, r.Y + r.H - 10 * unit),
            new Point(r.X + r.W - 10 * unit, r.Y + r.H), new Point(r.X, r.Y + r.H),
            new Point(r.X, r.Y + 10 * unit) };
        Polygon(g, outer, Color("#182731", 0.96));
        Polygon(g, outer, Color("#92D5E2", 0.36), 1.1f * unit);
        Polygon(g, [new(r.X + 10 * unit, r.Y + 1), new(r.X + 43 * unit, r.Y + 1),
            new(r.X + 12 * unit, r.Y + 32 * unit), new(r.X + 1, r.Y + 32 * unit),
            new(r.X + 1, r.Y + 11 * unit)], Color("#86DFEB", 0.22));
        Lines(g, Color("#8FE5ED", 0.85), 1.8f * unit,
            new Point(r.X + 14 * unit, r.Y + unit), new Point(r.X + r.W * 0.66f, r.Y + unit));
        Lines(g, Color(accentColor, 0.8), 1.8f * unit,
            new Point(r.X + r.W * 0.66f, r.Y + unit), new Point(r.X + r.W - 10 * unit, r.Y + unit));
        Lines(g, Color("#9AEAF2", 0.78), unit, new Point(r.X + r.W - 2 * unit, r.Y + r.H - 28 * unit),
            new Point(r.X + r.W - 2 * unit, r.Y + r.H - 12 * unit),
            new Point(r.X + r.W - 12 * unit, r.Y + r.H - 2 * unit),
            new Point(r.X + r.W - 28 * unit, r.Y + r.H - 2 * unit));
    }

    private static void ArcClearMark(nint g, Rect badge, string clear, float unit, AppearanceTheme theme)
    {
        // Soft glow strokes, a rounded panel and the centered clear label.
        var color = clear == "PD" ? "#FF8DD7" : "#BFA3FF";
        // Three glow strokes, going from wide and faint to narrow and strong, with the panel drawn
        // over them.
        for (var i = 0; i < 3; i++)
        {
            var alpha = i == 0 ? 0.07 : i == 1 ? 0.14 : 0.35;
            var width = i == 0 ? 10f : i == 1 ? 6f : 3f;
            Stroke(g, new Rect(badge.X + 1, badge.Y + 1, badge.W - 2, badge.H - 2),
                Color(color, alpha), width * unit);
        }
        RoundPanel(g, badge, 4 * unit, Color(clear == "PD" ? "#4B1E45" : "#382956", 0.98),
            Color(color), 1.8f * unit);
        Text(g, clear, badge, 23 * unit, "oxanium", Color("#FFF6FE"), theme, true,
            fit: true, glow: true, center: true, middle: true, inkCenter: true);
    }

    /// <summary>
    /// Draws one arc card. For a chart: the frame, the jacket clipped to rounded corners with its
    /// badge, a tinted header row with rating, difficulty and rank, title and artist, the score
    /// with an optional grade, the dive value and a clear mark. A null chart draws a numbered
    /// placeholder. Sizes use a 550 px card width as reference.
    /// </summary>
    private static void ArcCard(nint g, AppearanceTheme theme, Rect card, ChartRating? chart, int rank, bool jackets)
    {
        var canvas = theme.State.Canvas["b30"];
        var unit = card.W / 550f;
        var scale = (float)(canvas.CardScale / 100.0);
        var pad = 8 * unit;
        var difficultyColor = chart is null ? "#ACA2B7" : ChartBadge.DifficultyColor(chart.Difficulty);
        InfCardPanel(g, card, unit, difficultyColor);
        if (chart is null) {
            Text(g, "#" + rank + "  —", new Rect(card.X + pad, card.Y + pad, card.W - pad * 2, card.H - pad * 2),
                25 * unit, canvas.CardFont, Color("#B3C5D9"), theme);
            return;
        }
        // The jacket is square: the inner height or 29 % of the card width, whichever is smaller.
        var art = jackets ? Math.Min(card.H - pad * 2, card.W * 0.29f) : 0;
        var x = card.X + pad + (jackets ? art + 8 * unit : 0);
        var textWidth = card.X + card.W - pad - x;
        if (jackets)
        {
            var jacketBox = new Rect(card.X + pad, card.Y + (card.H - art) / 2, art, art);
            GdipSaveGraphics(g, out var state);
            var path = RoundPath(jacketBox, 5 * unit);
            try { GdipSetClipPath(g, path, 1); DrawImage(g,
                AppearanceStore.SafePath("jacket/" + SongInfoCache.GetBaseName(chart.SongId) + ".png"), jacketBox,
                contain: true, retain: false); }
            finally { GdipRestoreGraphics(g, state); GdipDeletePath(path); }
            JacketBadges(g, jacketBox, chart, canvas, theme, false);
        }
        var rankSize = 25 * unit;
        var rankWidth = 48 * unit;
        Fill(g, new Rect(x, card.Y + pad, textWidth - rankWidth, rankSize), Color(difficultyColor, 0.30));
        // Rank 1 gets a gold tab with dark text; the others get a slate tab with light text.
        Fill(g, new Rect(card.X + card.W - pad - rankWidth, card.Y + pad,
            rankWidth, rankSize), Color(rank == 1 ? "#E8C54D" : "#324551"));
        var difficultyName = chart.Difficulty == "Forbidden" ? "FBD"
            : chart.Difficulty == "Ultimate" ? "ULT" : chart.Difficulty == "Evolved" ? "EVO" : "MIN";
        // DifficultyScale is read against 125 here rather than 100, so 125 means 1×.
        Text(g, chart.Rating.ToString("F4", System.Globalization.CultureInfo.InvariantCulture) + "  " +
            difficultyName + " [" + chart.Constant.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "]",
            new Rect(x + 4 * unit, card.Y + pad + 3 * unit, textWidth - rankWidth - 6 * unit, rankSize),
            17 * unit * scale * (float)(canvas.DifficultyScale / 125.0), canvas.CardFont, Color("#FFFFFF"), theme, true, fit: true, bottom: true);
        Text(g, "#" + rank.ToString(), new Rect(card.X + card.W - pad - rankWidth, card.Y + pad + 3 * unit,
            rankWidth, rankSize), 17 * unit * scale, canvas.CardFont, Color(rank == 1 ? "#25313A" : "#E5F3FA"), theme, true, fit: true, center: true, bottom: true);
        var titleY = card.Y + pad + rankSize + 3 * unit;
        var y = card.Y + card.H - pad - 62 * unit;
        var scoreY = card.Y + card.H - pad - 20 * unit;
        // Title height ranges from 18 to 40 units and shrinks to leave about 28 units above the
        // score row.
        var titleHeight = Math.Min(40 * unit, Math.Max(18 * unit, y - titleY - 28 * unit));
        var titleHeightUsed = Text(g, ChartTitle(chart.SongId, theme),
            new Rect(x, titleY, textWidth, titleHeight),
            29 * unit * scale, canvas.CardFont, Color(canvas.CardColor), theme, true, fit: true);
        // The artist line starts just below the height Text actually used for the title.
        var artistY = titleY + titleHeightUsed + unit;
        Text(g, ChartArtist(chart.SongId, theme), new Rect(x, artistY,
            textWidth, Math.Max(0, y - artistY - 2 * unit)), 15 * unit * scale *
                (float)(canvas.ArtistScale / 100.0), canvas.CardFont, Color("#B5C9DA"), theme, fit: true);
        var gradeWidth = canvas.JacketGrades ? 76 * unit : 0;
        Text(g, chart.Score.ToString("N0", System.Globalization.CultureInfo.InvariantCulture),
            new Rect(x, y, textWidth - gradeWidth, 43 * unit), 32 * unit * scale *
            (float)(canvas.ScoreScale / 100.0), canvas.CardFont,
            Color(canvas.CardColor), theme, fit: true);
        if (canvas.JacketGrades)
        {
            var grade = ChartBadge.Grade(chart.Score);
            // EX+ is violet, EX is cyan, and any other grade is pink.
            var gradeColor = grade == "EX+" ? "#C1AEFF" : grade == "EX" ? "#A2E1F0" : "#D8B6E8";
            Text(g, grade, new Rect(card.X + card.W - pad - gradeWidth, y, gradeWidth, 43 * unit),
                31 * unit * scale, "oxanium", Color(gradeColor), theme, true, fit: true, glow: true,
                center: true);
        }
        Text(g, "DIVE " + chart.PaceValue.ToString("+0;-0;0",
            System.Globalization.CultureInfo.InvariantCulture), new Rect(x, scoreY,
            textWidth, 23 * unit), 16 * unit * scale, canvas.CardFont, Color("#9DCADA"), theme, true);
        var clear = canvas.JacketClearStates ? ChartBadge.Clear(chart) : "";
        if (clear.Length > 0)
            ArcClearMark(g, new Rect(card.X + card.W - pad - 65 * unit, card.Y + card.H - pad - 30 * unit,
                65 * unit, 30 * unit), clear, unit, theme);
    }

    /// <summary>
    /// Lays out the arc sheet: background, pack art in the header, profile, a BEST 30 section and
    /// 30 cards. When overflow is enabled and there are more than 30 charts, an OVER FLOW section
    /// with up to 9 more cards follows.
    /// </summary>
    private static void ArcB30(
        nint g, AppearanceTheme theme, int w, int fullHeight,
        string name, double rating, List<ChartRating> charts, bool jackets,
        SongTitleBadge? songTitle)
    {
        var canvas = theme.State.Canvas["b30"];
        var height = canvas.Height;
        var scale = w / 1800f;
        var margin = w * 0.03f;
        var gap = canvas.Gap;
        var header = height * (float)(canvas.HeaderHeight / 100.0);
        var sectionHeight = 84 * scale;
        var columns = canvas.Columns;
        var overflow = canvas.ShowOverflow && charts.Count > 30;
        var primaryRows = (int)Math.Ceiling(30.0 / columns);
        // 35 charts in 3 columns give 5 extra cards and ceil(5/3) = 2 overflow rows.
        var overflowRows = overflow ? (int)Math.Ceiling((double)Math.Min(9, charts.Count - 30) / columns) : 0;
        var totalRows = primaryRows + overflowRows;
        var cardWidth = (w - margin * 2 - (columns - 1) * gap) / columns;
        // Card height is what remains after the header, the section bars, the margin and the gaps
        // between rows in each section, shared by all rows.
        var cardHeight = (height - header - sectionHeight * (overflow ? 2 : 1) -
            margin - gap * Math.Max(0, totalRows - (overflow ? 2 : 1))) / totalRows;
        // The background covers fullHeight, footer included, while the card layout uses only
        // height.
        ArcBackground(g, theme, w, fullHeight);
        PackBackgroundPaint(g, theme, PackBackgrounds.Equipped(theme), w, (int)header, true);
        ArcProfile(g, theme, w, (int)header, name, rating, charts, songTitle);
        ArcSection(g, theme, w, header, sectionHeight, "BEST 30");
        var y = header + sectionHeight;
        for (var i = 0; i < 30; i++)
            ArcCard(g, theme, new Rect(margin + i % columns * (cardWidth + gap),
                y + i / columns * (cardHeight + gap), cardWidth, cardHeight), i < charts.Count ? charts[i] : null, i + 1, jackets);
        if (overflow)
        {
            // The overflow section starts right after the last primary row, with no trailing gap.
            var overflowY = y + primaryRows * cardHeight + (primaryRows - 1) * gap;
            ArcSection(g, theme, w, overflowY, sectionHeight, "OVER FLOW");
            overflowY += sectionHeight;
            for (var i = 30; i < Math.Min(39, charts.Count); i++)
            {
                var overflowIndex = i - 30;
                ArcCard(g, theme, new Rect(margin + overflowIndex % columns * (cardWidth + gap),
                    overflowY + overflowIndex / columns * (cardHeight + gap), cardWidth, cardHeight), charts[i], i + 1, jackets);
            }
        }
    }

    /// <summary>
    /// Draws the completion seal: two corner brackets, then the medal glyph as a path scaled to fit
    /// the box, three glow outlines and a white-to-colour gradient fill. The bundled seal font is
    /// used when it has the glyph, and the japanese fallback otherwise.
    /// </summary>
    private static void DrawCompletionMedal(
        nint g, AppearanceTheme theme, CompletionMedal medal, Rect rect, float u)
    {
        // Corner brackets frame the seal.
        var inset = 8 * u;
        Lines(g, Color(medal.Color, 0.75), 1.4f * u,
            new Point(rect.X + inset, rect.Y + 21 * u), new Point(rect.X + inset, rect.Y + inset),
            new Point(rect.X + 28 * u, rect.Y + inset));
        Lines(g, Color("#A7F3FF", 0.7), 1.4f * u,
            new Point(rect.X + rect.W - 28 * u, rect.Y + rect.H - inset),
            new Point(rect.X + rect.W - inset, rect.Y + rect.H - inset),
            new Point(rect.X + rect.W - inset, rect.Y + rect.H - 21 * u));
        var family = FontFamily("completion-medal", theme);
        if (!Supports(family, medal.Glyph)) family = FontFamily("japanese", theme);
        GdipCreatePath(0, out var path);
        GdipCreateStringFormat(0x00001000, 0, out var format);
        try
        {
            var slot = new Rect(0, 0, 500 * u, 500 * u);
            // The glyph is laid out at a large size in a 500-unit slot only to get its outline. A
            // failed layout or empty bounds skips the seal but keeps the brackets.
            if (GdipAddPathString(path, medal.Glyph, -1, family, 0, 76 * u, ref slot, format) != 0
                || GdipGetPathWorldBounds(path, out var bounds, nint.Zero, nint.Zero) != 0
                || bounds.W <= 0 || bounds.H <= 0)
                return;
            // Uniform scale that fits the glyph's ink into the box minus margins, followed by a
            // shift that moves the ink centre onto the box centre. An 84-unit box with 40 units of
            // ink height, when height is the limit, gives (84 − 15) / 40 ≈ 1.7.
            var fit = Math.Min((rect.W - 21 * u) / bounds.W, (rect.H - 15 * u) / bounds.H);
            var dx = rect.X + rect.W / 2 - fit * (bounds.X + bounds.W / 2);
            var dy = rect.Y + rect.H / 2 - fit * (bounds.Y + bounds.H / 2);
            GdipCreateMatrix2(fit, 0, 0, fit, dx, dy, out var matrix);
            try { GdipTransformPath(path, matrix); }
            finally { GdipDeleteMatrix(matrix); }
            foreach (var (width, alpha) in new[] { (10f, 0.06), (6f, 0.13), (2.4f, 0.35) })
            {
                GdipCreatePen1(Color(medal.Color, alpha), width * u, 2, out var pen);
                try { GdipDrawPath(g, pen, path); }
                finally { GdipDeletePen(pen); }
            }
            var ink = rect;
            GdipCreateLineBrushFromRect(ref ink,
                Color("#FFFFFF"), Color(medal.Color), 1, 0, out var brush);
            try
            {
                // Strong near-white is the highlight; the accent
                // remains the primary fill and meets last at the tail.
                GdipSetLinePresetBlend(brush,
                    [Color("#FFFFFF"), Color(medal.Color), Color("#F3FCFF"), Color(medal.Color)],
                    [0f, 0.38f, 0.62f, 1f], 4);
                GdipFillPath(g, brush, path);
            }
            finally { GdipDeleteBrush(brush); }
        }
        finally { GdipDeleteStringFormat(format); GdipDeletePath(path); }
    }

    private static void CompletionTitle(
        nint g, AppearanceTheme theme, CompletionView view, int width, float u,
        string localeFont)
    {
        var title = new Rect(78 * u, 235 * u, width - 156 * u, 65 * u);
        if (view.Medal is null)
        {
            Text(g, view.Title, title, 43 * u, localeFont, Color("#AEECF5"), theme,
                true, false, true, middle: true);
            return;
        }
        var medal = 84 * u;
        var gap = 13 * u;
        var maxWidth = title.W - medal - gap;
        var size = 43 * u;
        var textWidth = maxWidth;
        var family = FontFamily(localeFont, theme);
        GdipCreateStringFormat(0x00001000, 0, out var format);
        try
        {
            // Shrink as the drawing path does for one line and use the
            // measured width plus a small margin as the text slot.
            for (; size >= 12 * u; size -= 0.5f * u)
            {
                // The same bold-then-regular fallback that Text uses.
                if (GdipCreateFont(family, size, 1, 2, out var measureFont) != 0)
                    GdipCreateFont(family, size, 0, 2, out measureFont);
                // If no font can be created, the full width and the current size are kept.
                if (measureFont == nint.Zero) break;
                try
                {
                    var full = new Rect(0, 0, 1_000_000, 1_000_000);
                    GdipMeasureString(g, view.Title, -1, measureFont, ref full, format,
                        out var ink, out var fitted, out _);
                    // The first size whose single line fits with 4 units to spare sets both the
                    // font size and the slot width.
                    if (fitted >= view.Title.Length && ink.W + 4 * u <= maxWidth)
                    {
                        textWidth = ink.W + 4 * u;
                        break;
                    }
                }
                finally { GdipDeleteFont(measureFont); }
            }
        }
        finally { GdipDeleteStringFormat(format); }
        // Title plus 13px gap plus 84px seal is centered as one row.
        // The text slot, not its ink, owns the fixed gap.
        var groupX = (width - textWidth - gap - medal) / 2;
        // With u 1 and width 1800, a 600-unit text slot starts at (1800 − 600 − 13 − 84) / 2 =
        // 551.5.
        Text(g, view.Title, new Rect(groupX, title.Y, textWidth, title.H), size,
            localeFont, Color("#AEECF5"), theme, true, false, true,
            inkCenter: true);
        DrawCompletionMedal(g, theme, view.Medal, new Rect(
            groupX + textWidth + gap, 226 * u, medal, medal), u);
    }

    /// <summary>
    /// Priority order is PM, then FC, then clear; anything else gets grey.
    /// </summary>
    private static string CompletionColor(CompletionChart row)
    {
        if (row.IsPM) return "#FF8DD7";
        if (row.IsFC) return "#B699FF";
        if (row.IsClear) return "#9CE8EB";
        return "#ACBACA";
    }

    /// <summary>
    /// Draws one completion card at a 550-unit width reference: the frame, a rounded jacket faded
    /// to 48 % when unplayed, a difficulty and status header, title and artist, then the score with
    /// grade, dive and potential for played charts, or the status text otherwise.
    /// </summary>
    private static void CompletionCard(
        nint g, AppearanceTheme theme, Rect card, CompletionChart row)
    {
        var canvas = theme.State.Canvas["b30"];
        var unit = card.W / 550f;
        var pad = 9 * unit;
        var difficultyColor = ChartBadge.DifficultyColor(row.Difficulty);
        var clearColor = CompletionColor(row);
        InfCardPanel(g, card, unit, difficultyColor);
        var box = card.H - pad * 2;
        var x = card.X + pad + box + 10 * unit;
        var textW = card.X + card.W - pad - x;
        var jacket = new Rect(card.X + pad, card.Y + pad, box, box);
        // Clip the jacket to rounded corners; outside previews the
        // source is capped to a small cached thumbnail.
        GdipSaveGraphics(g, out var state);
        var path = RoundPath(jacket, 5 * unit);
        // The previous limit is saved so the finally restores it even if drawing throws.
        var sourceLimit = Context.SourceImageLimit;
        try
        {
            // Outside previews, jackets are capped to 256 px thumbnails, which also sends them to
            // the completion folder. In preview, PreviewContext already loads them as 160 px
            // jacket thumbnails.
            if (!Context.Preview) Context.SourceImageLimit = 256;
            GdipSetClipPath(g, path, 1);
            DrawImage(g, AppearanceStore.SafePath("jacket/" + row.BaseName + ".png"), jacket, row.Played ? 100 : 48,
                contain: true, retain: false);
        }
        finally { Context.SourceImageLimit = sourceLimit; GdipRestoreGraphics(g, state); GdipDeletePath(path); }
        // Played charts get a clear badge only, using the card's glow setting; unplayed ones get a
        // plain difficulty-coloured border.
        if (row.Played)
            JacketBadges(g, jacket, row.Chart, new AppearanceCanvas
            {
                JacketGrades = false, JacketClearStates = true,
                JacketGlow = canvas.JacketGlow
            }, theme, false);
        else
            Stroke(g, jacket, Color(difficultyColor, 0.55), 2 * unit);
        var difficulty = row.Difficulty switch
        {
            "Forbidden" => "FBD",
            "Ultimate" => "ULT",
            "Evolved" => "EVO",
            _ => "MIN"
        };
        var labelH = 26 * unit;
        var labelW = 88 * unit;
        Fill(g, new Rect(x, card.Y + pad, textW - labelW, labelH), Color(difficultyColor, 0.32));
        Fill(g, new Rect(x + textW - labelW, card.Y + pad, labelW, labelH), Color(clearColor, 0.20));
        Text(g, difficulty + " [" + CompletionRecords.FormatConstant(row.Constant) + "]",
            new Rect(x + 4 * unit, card.Y + pad + 2 * unit, textW - labelW - 6 * unit, labelH), 18 * unit,
            canvas.CardFont, Color("#FFFFFF"), theme, true, fit: true, bottom: true);
        // The locale font is japanese for ja and chinese otherwise. Status text uses it unless the
        // chart is played and cleared.
        var localeFont = theme.InterfaceLanguage == "ja" ? "japanese" : "chinese";
        Text(g, row.Status, new Rect(x + textW - labelW, card.Y + pad + 2 * unit, labelW, labelH),
            16 * unit, row.Played && row.IsClear ? canvas.CardFont : localeFont,
            Color(clearColor), theme, true, fit: true, center: true, bottom: true);
        var titleY = card.Y + pad + labelH + 4 * unit;
        var y = card.Y + card.H - pad - 66 * unit;
        var titleHeight = Math.Min(42 * unit, Math.Max(22 * unit, y - titleY - 26 * unit));
        var titleUsed = Text(g, row.Title, new Rect(x, titleY, textW, titleHeight), 28 * unit,
            canvas.CardFont, Color(row.Played ? "#F1F3FF" : "#ADC2CE"), theme, true, fit: true);
        var artistY = titleY + titleUsed + unit;
        Text(g, row.Artist, new Rect(x, artistY, textW, Math.Max(0, y - artistY - 2 * unit)),
            15 * unit, canvas.CardFont, Color("#ADC2CE"), theme, fit: true);
        var gradeWidth = row.Played ? 76 * unit : 0;
        // Score, Dive and Rating are read only for played rows; unplayed rows show their status in
        // the score slot.
        Text(g, row.Played ? row.Score!.Value.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) : row.Status, new Rect(x, y,
            textW - gradeWidth, 42 * unit), row.Played ? 32 * unit : 25 * unit,
            row.Played ? "oxanium" : localeFont,
            Color(row.Played ? "#F1F3FF" : "#879DAA"), theme, fit: true);
        if (row.Played)
            Text(g, row.Grade, new Rect(x + textW - gradeWidth, y, gradeWidth, 42 * unit), 29 * unit,
                "oxanium", Color(row.Grade == "EX+" ? "#D0B8FF" : "#A2E1F0"), theme, true, fit: true, glow: true, center: true);
        if (row.Played)
            Text(g, "DIVE " + row.Dive!.Value.ToString("+0;-0;0", System.Globalization.CultureInfo.InvariantCulture) + "  ·  PTT " +
                row.Rating!.Value.ToString("F4", System.Globalization.CultureInfo.InvariantCulture),
                new Rect(x, card.Y + card.H - pad - 20 * unit, textW, 21 * unit), 14 * unit,
                canvas.CardFont, Color("#9DCADA"), theme, false, fit: true);
    }

    /// <summary>
    /// Completion header: diamond avatar, player name and potential, the pack strip with title and
    /// seal, five count boxes and a summary line. unit is width / 1800, so at 1800 every number
    /// below is in pixels.
    /// </summary>
    private static void CompletionHeader(
        nint g, AppearanceTheme theme, CompletionView view, int width)
    {
        var unit = width / 1800f;
        var artSize = 154 * unit;
        var artX = 54 * unit;
        var artY = 38 * unit;
        var points = new[] {
            new Point(artX + artSize / 2, artY), new Point(artX + artSize, artY + artSize / 2),
            new Point(artX + artSize / 2, artY + artSize), new Point(artX, artY + artSize / 2) };
        GdipSaveGraphics(g, out var state);
        GdipCreatePath(0, out var path);
        try
        {
            GdipAddPathPolygon(path, points, 4);
            GdipSetClipPath(g, path, 1);
            DrawImage(g, AppearanceStore.ImageFile("art", theme), new Rect(artX, artY, artSize, artSize),
                retain: false);
        }
        finally { GdipRestoreGraphics(g, state); GdipDeletePath(path); }
        Polygon(g, points, Color("#B5E9F3", 0.7), 1.5f * unit);
        var playerX = 250 * unit;
        Text(g, "PLAYER", new Rect(playerX, 50 * unit, 850 * unit, 34 * unit), 22 * unit,
            "geometric", Color("#B6D6E0"), theme, true);
        Text(g, view.PlayerName, new Rect(playerX, 86 * unit, 850 * unit, 100 * unit),
            62 * unit, theme.State.B30["name"].Font, Color("#FFFFFF"), theme, true, fit: true);
        Text(g, "POTENTIAL", new Rect(width - 380 * unit, 50 * unit, 325 * unit, 34 * unit), 22 * unit,
            "geometric", Color("#B6D6E0"), theme, true);
        Text(g, view.RatingDisplay, new Rect(width - 380 * unit, 86 * unit, 325 * unit, 100 * unit),
            68 * unit, "oxanium", Color("#FFFFFF"), theme, true, fit: true);

        var localeFont = view.Language == "ja" ? "japanese" : "chinese";
        var strip = new Rect(54 * unit, 224 * unit, width - 108 * unit, 88 * unit);
        if (!string.IsNullOrEmpty(view.PackArtwork))
            DrawImage(g, AppearanceStore.SafePath(view.PackArtwork), strip, retain: false);
        Fill(g, strip, Color("#101D29", 0.7));
        Lines(g, Color("#AEECF5", 0.75), 2 * unit, new Point(strip.X, strip.Y),
            new Point(strip.X, strip.Y + strip.H));
        CompletionTitle(g, theme, view, width, unit, localeFont);

        var counts = view.Counts;
        var stats = new[] {
            ("Clear", counts.Clear, "#9CE8EB"),
            ("EX", counts.EX, "#A2E1F0"),
            ("EX+", counts.EXPlus, "#D0B8FF"),
            ("FL", counts.FL, "#B699FF"),
            ("PD", counts.PD, "#FF8DD7")
        };
        var statMargin = 54 * unit;
        var statGap = 18 * unit;
        // Five boxes with four gaps between them; at 1800 each box is (1800 − 108 − 72) / 5 = 324
        // wide.
        var statWidth = (width - statMargin * 2 - statGap * 4) / 5;
        for (var i = 0; i < stats.Length; i++)
        {
            var (name, value, color) = stats[i];
            var box = new Rect(statMargin + i * (statWidth + statGap), 330 * unit, statWidth, 94 * unit);
            InfCardPanel(g, box, unit, color);
            Text(g, name, new Rect(box.X, box.Y + 7 * unit, box.W, 30 * unit), 22 * unit, "oxanium",
                Color(color), theme, true, fit: true, center: true);
            Text(g, value + " / " + counts.Total, new Rect(box.X, box.Y + 38 * unit, box.W, 46 * unit),
                34 * unit, "oxanium", Color("#F1F3FF"), theme, true, fit: true, center: true);
        }
        Text(g, CompletionRecords.Label(view.Language,
                "累计达成  ·  已游玩 ", "累積達成  ·  プレイ済み ", "Cumulative achievements  ·  Played ") + counts.Played + " / " + counts.Total +
                CompletionRecords.Label(view.Language, "  ·  EX 含 EX+，FL 含 PD",
                    "  ·  EX は EX+、FL は PD を含む", "  ·  EX includes EX+; FL includes PD"),
            new Rect(54 * unit, 438 * unit, width - 108 * unit, 30 * unit), 20 * unit, localeFont,
            Color("#B6C9D7"), theme, false, fit: true, center: true);
    }

    // Preview renders at a reduced width; saving uses the full width.
    public static bool CompletionTable(
        string file, CompletionView view, AppearanceTheme theme, bool preview,
        DateTimeOffset? generatedAt = null)
    {
        // Preview renders in PreviewContext at 1000 px wide, and export renders in ExportContext
        // at 1800. For exports the finally drops that context's thumbnails, including the 256 px
        // jackets CompletionCard loaded.
        var context = preview ? PreviewContext : ExportContext;
        lock (context.Gate) { using var _ = new RenderScope(context);
        Ready(theme);
        const int nativeWidth = 1800;
        // Three cards per row, rounded up. Height is at least 820, else 490 for the header, 214
        // per row and 100 for the footer; 7 charts give 3 rows and a height of 1232.
        var rows = (view.Charts.Count + 2) / 3;
        var nativeHeight = Math.Max(820, 490 + rows * 214 + 100);
        // In preview, the world transform scales the native 1800-unit drawing down by 1000/1800.
        var scale = preview ? 1000.0 / nativeWidth : 1;
        var image = Bitmap((int)Math.Round(nativeWidth * scale), (int)Math.Round(nativeHeight * scale), out var g);
        try {
            if (preview) Check(GdipScaleWorldTransform(g, (float)scale, (float)scale,
                0), "completion preview scale");
            ArcBackground(g, theme, nativeWidth, nativeHeight);
            CompletionHeader(g, theme, view, nativeWidth);
            for (var i = 0; i < view.Charts.Count; i++)
            {
                var column = i % 3;
                var row = i / 3;
                // Cards are 544×184 on a 574×214 pitch, starting at (54, 490).
                CompletionCard(g, theme, new Rect(54f + column * 574f, 490f + row * 214f, 544f, 184f),
                    view.Charts[i]);
            }
            if (view.Charts.Count == 0)
                Text(g, CompletionRecords.Label(view.Language, "没有符合筛选的谱面",
                        "条件に一致する譜面がありません", "No matching charts"),
                    new Rect(54f, 525f, nativeWidth - 108f, 160f), 48f,
                    view.Language == "ja" ? "japanese" : "chinese", Color("#ACC6D4"),
                    theme, true, fit: true, center: true);
            var divider = nativeHeight - 64f;
            Lines(g, Color("#C6D7DF", 0.35), 1.2f, new Point(54f, divider),
                new Point(nativeWidth - 54f, divider));
            Text(g, "DorraVik @ " + B30Timestamp(generatedAt ?? DateTimeOffset.Now),
                new Rect(54f, divider + 17f, nativeWidth - 108f, 36f), 23f,
                "chinese", Color("#D2DFE8"), theme, true, fit: true, center: true);
            var encoder = Png;
            return GdipSaveImageToFile(image, file, ref encoder, nint.Zero) == 0;
        } finally { GdipDeleteGraphics(g); DisposeBitmap(image); if (!preview) ClearPreviewImages(context); } } }

    // Picks the wider free band beside the overlay's art layer.
    internal static (float Left, float Width) PackArtworkArea(
        AppearanceTheme theme, int w, int h, bool b30)
    {
        // B30 always gets the full width.
        if (b30) return (0, w);
        var layer = (b30 ? theme.State.B30 : theme.State.Overlay)["art"];
        if (!layer.Visible || layer.Opacity <= 0) return (0, w);
        var arc = b30 && theme.State.Canvas["b30"].B30Style == "arc";
        var compact = theme.Preset == "compact";
        var x = (float)(w * layer.X / 100.0);
        var y = (float)(h * layer.Y / 100.0);
        var width = arc ? (float)(w * 0.12 * layer.Scale / 100.0) :
            (float)(w * (b30
                ? Math.Min(compact ? 0.25 : 0.32, Math.Max(0.08, 1 - layer.X / 100.0))
                : Math.Min(0.46, Math.Max(0.08, 1 - layer.X / 100.0))) * layer.Scale / 100.0);
        var height = arc ? width : (float)(h * layer.Scale / 100.0);
        // An art box that lies entirely off the panel leaves the full width free.
        if (x >= w || x + width <= 0 || y >= h || y + height <= 0) return (0, w);
        var left = Math.Clamp(x, 0, w);
        var right = Math.Clamp(x + width, 0, w);
        // Picks the wider of the bands to the left and right of the art box. On a 420 px panel
        // with art from 300 to 420, the left band (0, 300) wins; a tie goes to the left.
        return left >= w - right ? (0, left) : (right, w - right);
    }

    /// <summary>
    /// Gradient stops for the gold title plate; the first and last are equal, so the outer ring
    /// ends on the colour it starts with.
    /// </summary>
    private static readonly string[] GoldTitleColors =
        { "#C98B32", "#FFF2B2", "#EABF60", "#FFF5C7", "#C98B32" };
    /// <summary>
    /// Gradient stops for the rainbow plate, used in place of the gold ones when the tier is
    /// rainbow.
    /// </summary>
    private static readonly string[] RainbowTitleColors =
        { "#FF9CBF", "#FFD88D", "#B3F3B5", "#8EE7FF", "#BCA8FF", "#FFA8E3" };

    // Limit the effect to the panel's own background art. Normal
    // packs keep the base background's visibility/opacity setting.
    private static void PackBackgroundPaint(nint g, AppearanceTheme theme,
        PackBackgroundBadge? badge, int w, int h, bool b30,
        bool frozen = true) {
        var layer = (b30 ? theme.State.B30 : theme.State.Overlay)["bg"];
        // No pack, or a hidden or fully transparent bg layer, leaves the underlying background
        // untouched.
        if (badge == null || badge.Tier.Length == 0 || !layer.Visible ||
            layer.Opacity <= 0) return;
        var rect = new Rect(0, 0, w, h);
        GdipSaveGraphics(g, out var state);
        try {
            GdipSetClipRect(g, 0, 0, w, h, 1);
            // Dark base under the artwork at the layer opacity.
            Fill(g, rect, Color("#101923", layer.Opacity / 100.0));
            // Keep the pack artwork in the band beside the art layer.
            var artArea = PackArtworkArea(theme, w, h, b30);
            // The artwork is cropped, not contained, into the free band using the pack's frame and
            // focus. The overlay retains the bitmap, while B30 loads it fresh.
            DrawImage(g, AppearanceStore.SafePath(badge.Artwork),
                new Rect(artArea.Left, 0, artArea.Width, h), layer.Opacity,
                contain: false, retain: !b30, frame: badge.Frame);
            // Veil the artwork so the panel text stays readable.
            var alpha = layer.Opacity / 100.0;
            // The veil fades from 66 % to 30 % of the layer opacity across the panel.
            GdipCreateLineBrushFromRect(ref rect, Color("#071321", alpha * 0.66),
                Color("#071321", alpha * 0.30), 0, 0, out var veil);
            try { GdipFillRectangle(g, veil, 0, 0, w, h); }
            finally { GdipDeleteBrush(veil); }
            // Still renders include one fixed frame of the motion.
            if (frozen && badge.Animated)
                PackBackgroundMotion(g, badge, w, h, alpha, 2.4);
        } finally { GdipRestoreGraphics(g, state); }
    }

    // Sweeps repeat every four seconds; the prism tier adds a color
    // rail and twinkles.
    private static void PackBackgroundMotion(
        nint g, PackBackgroundBadge? badge, int w, int h, double opacity,
        double age)
    {
        if (badge == null || !badge.Animated || opacity <= 0) return;
        var prism = badge.Tier == "prism";
        GdipSaveGraphics(g, out var state);
        try {
            GdipSetClipRect(g, 0, 0, w, h, 1);
            // Two sweeps, or three for prism, each offset 1.3 s along the cycle.
            for (var i = 0; i < (prism ? 3 : 2); i++) {
                var width = w * (prism ? 0.48f : 0.24f);
                // Position travels from two widths left of the panel to past the right edge every
                // 4 s. With w 420, width 100.8 and i 0, age 0 gives x = −201.6 and age 2 gives 0.5
                // × 722.4 − 201.6 = 159.6.
                var x = (float)((age + i * 1.3) % 4.0 / 4.0 * (w + width * 3)
                    - width * 2);
                var bar = new Rect(x, 0, width, h);
                var color = prism ? (i == 0 ? "#96EAFF" : i == 1 ? "#FF9CD9" : "#E2CCFF")
                    : "#A2C8FF";
                GdipCreateLineBrushFromRect(ref bar, 0, 0, 0, 0, out var brush);
                // Transparent at both edges and coloured in the middle, so each bar is a soft
                // band.
                GdipSetLinePresetBlend(brush, [0, Color(color,
                    opacity * (prism ? 0.42 : 0.24)), 0], [0, 0.5f, 1], 3);
                GdipCreatePath(0, out var path);
                try {
                    // The bar is offset 0.4 × h right at the top and 0.4 × h left at the bottom,
                    // so it leans right going up.
                    GdipAddPathPolygon(path, [new Point(x + h * 0.4f, 0),
                        new Point(x + width + h * 0.4f, 0),
                        new Point(x + width - h * 0.4f, h),
                        new Point(x - h * 0.4f, h)], 4);
                    GdipFillPath(g, brush, path);
                } finally {
                    GdipDeleteBrush(brush); GdipDeletePath(path);
                }
            }
            if (prism) {
                var rail = new Rect(0, h * 0.93f, w, h * 0.07f);
                GdipCreateLineBrushFromRect(ref rail, 0, 0, 0, 0, out var brush);
                var palette = new[] { "#FF7BAC", "#FFC273", "#C8FF96", "#78EFFF",
                    "#9EA4FF", "#EB96FF" };
                var colors = new int[7];
                var positions = new float[7];
                // The rail moves one palette step every 1/1.5 s: index picks the starting colour
                // and mix blends each stop toward the next one. Age 1 gives phase 1.5, index 1 and
                // mix 0.5.
                var phase = age * 1.5;
                var index = (int)phase % palette.Length;
                var mix = (float)(phase - Math.Floor(phase));
                for (var i = 0; i < 7; i++) {
                    var a = Color(palette[(i + index) % palette.Length]);
                    var b = Color(palette[(i + index + 1) % palette.Length]);
                    // Alpha is opacity × 160, and each RGB channel is interpolated on its own.
                    colors[i] = (int)(opacity * 160) << 24 |
                        ((int)(((a >> 16) & 255) * (1 - mix) + ((b >> 16) & 255) * mix) << 16) |
                        ((int)(((a >> 8) & 255) * (1 - mix) + ((b >> 8) & 255) * mix) << 8) |
                        (int)((a & 255) * (1 - mix) + (b & 255) * mix);
                    positions[i] = i / 6f;
                }
                GdipSetLinePresetBlend(brush, colors, positions, 7);
                GdipFillRectangle(g, brush, rail.X, rail.Y, rail.W, rail.H);
                GdipDeleteBrush(brush);
            }
            if (prism) {
                var scale = h / 88f;
                for (var i = 0; i < 7; i++) {
                    // Each twinkle follows the fourth power of a sine clipped at zero, so it is
                    // bright for a short part of each 2 s period and dark for the rest; the phase
                    // offsets keep the seven out of step.
                    var pulse = Math.Pow(Math.Max(0,
                        Math.Sin(age * Math.PI + i * 2.1)), 4);
                    var x = w * (0.08f + i * 0.14f);
                    var y = h * (0.18f + (i % 3) * 0.29f);
                    // Arms grow from 1.2 to 4.4 scale units at a full pulse.
                    var arm = (float)((1.2 + 3.2 * pulse) * scale);
                    var color = Color(i % 2 == 0 ? "#EAFBFF" : "#FFC5E9",
                        opacity * pulse * 0.75);
                    Lines(g, color, Math.Max(0.7f, scale * 0.65f),
                        new Point(x - arm, y), new Point(x + arm, y));
                    Lines(g, color, Math.Max(0.7f, scale * 0.65f),
                        new Point(x, y - arm), new Point(x, y + arm));
                }
            }
        }
        finally { GdipRestoreGraphics(g, state); }
    }

    // Draws the player name, with the equipped title plate below it.
    private static SongTitlePlacement? ProfileName(nint g, AppearanceTheme theme, string name,
        Rect bounds, float size, AppearanceLayer layer, SongTitleBadge? badge,
        bool fit, bool outline, bool stillImage = false)
    {
        // Without a title badge, the name alone fills the bounds and no placement is reported.
        if (badge == null || badge.Tier.Length == 0) {
            Text(g, name, bounds, size, layer.Font, Color(layer.Color, layer.Opacity / 100), theme,
                true, fit: fit, outline: outline);
            return null;
        }
        // Plate height is at most 36 % of the bounds and at most 80 % of the font size.
        var ribbonHeight = Math.Min(bounds.H * 0.36f, size * 0.8f);
        var gap = Math.Max(2, size * 0.12f);
        // Too small for a legible plate, so the name is fitted alone and no placement is returned.
        if (ribbonHeight < 9 || bounds.W < 12) {
            Text(g, name, bounds, size, layer.Font, Color(layer.Color, layer.Opacity / 100), theme, true, fit: true,
                outline: outline);
            return null;
        }
        var textHeight = Math.Max(0, bounds.H - ribbonHeight - gap);
        var used = Text(g, name, new Rect(bounds.X, bounds.Y, bounds.W, textHeight), size,
            layer.Font, Color(layer.Color, layer.Opacity / 100), theme, true, fit: true,
            outline: outline);
        // The plate sits just under the name's used height, or under the text area when the name
        // used more; a 30 px name in a 50 px area puts it at 30 + gap.
        var plate = new Rect(bounds.X, bounds.Y + Math.Min(textHeight, used) + gap,
            bounds.W, ribbonHeight);
        SongTitlePlate(g, theme, badge, plate, layer.Font, layer.Opacity / 100);
        var placement = new SongTitlePlacement(
            plate.X, plate.Y, plate.W, plate.H, layer.Opacity / 100, badge.Tier);
        // Still images bake in the shine at age 2; animated frames redraw it through
        // OverlayDeltaFrame.
        if (stillImage) SongTitleShine(g, placement, 2);
        return placement;
    }

    /// <summary>
    /// Draws the title plate: a gradient ring built from the tier's stops, a dark inner panel with
    /// three-stop shading, two thin highlight rails inset by lugInset, and the badge text filled
    /// with the same gradient.
    /// </summary>
    private static void SongTitlePlate(nint g, AppearanceTheme theme, SongTitleBadge badge,
        Rect bounds, string font, double opacity)
    {
        if (bounds.W <= 0 || bounds.H <= 0 || badge.Tier.Length == 0) return;
        var stops = badge.Tier == "rainbow" ? RainbowTitleColors : GoldTitleColors;
        var colors = new int[stops.Length];
        for (var i = 0; i < colors.Length; i++)
            colors[i] = Color(stops[i], opacity);
        var border = Math.Max(0.6f, bounds.H * 0.035f);
        var lugInset = bounds.H * 0.22f;
        var outer = RoundPath(bounds, Math.Max(2, bounds.H * 0.13f));
        GdipCreateLineBrushFromRect(ref bounds, colors[0], colors[^1], 0, 0, out var outerBrush);
        var positions = new float[colors.Length];
        for (var i = 0; i < positions.Length; i++)
            positions[i] = i / (float)(positions.Length - 1);
        GdipSetLinePresetBlend(outerBrush, colors, positions, colors.Length);
        try { GdipFillPath(g, outerBrush, outer); }
        finally { GdipDeleteBrush(outerBrush); GdipDeletePath(outer); }

        // The inner panel is inset on every side by the border width, which is 3.5 % of the height
        // but at least 0.6.
        var inner = new Rect(bounds.X + border, bounds.Y + border,
            bounds.W - border * 2, bounds.H - border * 2);
        var fill = RoundPath(inner, Math.Max(1, bounds.H * 0.1f));
        GdipCreateLineBrushFromRect(ref inner, 0, 0, 1, 0, out var innerBrush);
        var innerColors = badge.Tier == "rainbow"
            ? new[] { "#47334F", "#142D3D", "#292A44" }
            : new[] { "#715333", "#211C23", "#4C3924" };
        GdipSetLinePresetBlend(innerBrush,
            [Color(innerColors[0], opacity), Color(innerColors[1], opacity), Color(innerColors[2], opacity)],
            [0, 0.52f, 1], 3);
        try { GdipFillPath(g, innerBrush, fill); }
        finally { GdipDeleteBrush(innerBrush); GdipDeletePath(fill); }
        Lines(g, Color(stops[1], opacity * 0.65), border,
            new Point(bounds.X + lugInset, bounds.Y + border * 2),
            new Point(bounds.X + bounds.W - lugInset, bounds.Y + border * 2));
        Lines(g, Color(stops[^1], opacity * 0.45), border,
            new Point(bounds.X + lugInset, bounds.Y + bounds.H - border * 2),
            new Point(bounds.X + bounds.W - lugInset, bounds.Y + bounds.H - border * 2));
        Text(g, badge.Text, new Rect(bounds.X + lugInset, bounds.Y,
            bounds.W - lugInset * 2, bounds.H), bounds.H * 0.68f, font, colors[1],
            theme, true, fit: true, center: true, middle: true, inkCenter: true,
            gradient: colors);
    }

    // "Once every 2.5 seconds" in the game's title badge render.
    private static void SongTitleShine(nint g, SongTitlePlacement? p, double age)
    {
        if (p == null || p.Opacity <= 0) return;
        var rect = new Rect(p.X, p.Y, p.Width, p.Height);
        var rainbow = p.Tier == "rainbow";
        GdipSaveGraphics(g, out var state);
        var clip = RoundPath(rect, Math.Max(2, p.Height * 0.13f));
        try {
            GdipSetClipPath(g, clip, 1);
            // Rainbow's in-game shader adds a second lighter sweep.
            for (var sweep = 0; sweep < (rainbow ? 2 : 1); sweep++) {
                // Gold repeats every 2.5 s; rainbow repeats every 3 s, with its second sweep 1.5 s
                // behind the first.
                var cycle = rainbow ? 3d : 2.5;
                var phase = ((age + sweep * 1.5) % cycle) / cycle;
                var width = p.Width * (rainbow ? 0.32f : 0.28f);
                // Same travel as the pack sweep, from two widths left of the plate to past its
                // right edge.
                var x = p.X + (float)phase * (p.Width + width * 3) - width * 2;
                var bar = new Rect(x, p.Y, width, p.Height);
                var color = Color(rainbow
                    ? sweep == 0 ? "#80EDFF" : "#FFACEC" : "#FFF0B5",
                    p.Opacity * (rainbow ? 0.20 : 0.29));
                GdipCreateLineBrushFromRect(ref bar, 0, 0, 0, 0, out var brush);
                int[] colors = [0, color, 0];
                GdipSetLinePresetBlend(brush, colors, [0, 0.5f, 1], 3);
                GdipCreatePath(0, out var path);
                try {
                    GdipAddPathPolygon(path, [new Point(x + p.Height * 0.5f, p.Y),
                        new Point(x + width + p.Height * 0.5f, p.Y),
                        new Point(x + width - p.Height * 0.5f,
                            p.Y + p.Height),
                        new Point(x - p.Height * 0.5f, p.Y + p.Height)], 4);
                    GdipFillPath(g, brush, path);
                } finally { GdipDeletePath(path); GdipDeleteBrush(brush); }
            }
        } finally {
            GdipRestoreGraphics(g, state);
            GdipDeletePath(clip);
        }
    }

    /// <summary>
    /// Where a title plate was drawn, in panel pixels, with its opacity and tier, so animation
    /// frames can redraw only the shine.
    /// </summary>
    internal sealed record SongTitlePlacement(float X, float Y, float Width, float Height,
        double Opacity, string Tier);

    /// <summary>
    /// Field order X, Y, W, H matches the float rectangle that GDI+ reads and writes through the
    /// ref and out parameters.
    /// </summary>
    private struct Rect { public float X, Y, W, H; public Rect(float x, float y, float w, float h) { X = x; Y = y; W = w; H = h; } }
    /// <summary>
    /// Two floats, laid out like a GDI+ float point for array marshalling.
    /// </summary>
    private struct Point { public float X, Y; public Point(float x, float y) { X = x; Y = y; } }
    /// <summary>
    /// 5×5 colour matrix in the row-major order GDI+ expects; M33 is the alpha scale that carries
    /// opacity.
    /// </summary>
    private struct Matrix
    {
        public float M00, M01, M02, M03, M04;
        public float M10, M11, M12, M13, M14;
        public float M20, M21, M22, M23, M24;
        public float M30, M31, M32, M33, M34;
        public float M40, M41, M42, M43, M44;
    }
    /// <summary>
    /// Startup input in the field order GdiplusStartup reads. Only Version is set, and the other
    /// fields stay zero.
    /// </summary>
    private struct StartupInput { public uint Version; public nint Callback; public int SuppressThread; public int SuppressCodecs; }
}

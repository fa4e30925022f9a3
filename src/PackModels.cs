/*
 * Loads song pack definitions from song-packs.json under AppearanceStore.Root, validates them and
 * caches the list. All re-reads the file only when the root, the file's last write time or its
 * length changes, so callers share one list instance between reloads. Find picks a single pack
 * from that list.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace DorraVik
{
    /// <summary>
    /// A crop rectangle and focus point on a 0–100 scale of the image, plus a positive aspect
    /// ratio.
    /// </summary>
    public sealed record PackArtworkFrame(
        double X, double Y, double Width, double Height,
        double FocusX, double FocusY, double Aspect)
    {
        /// <summary>
        /// Rejects NaN and infinities, then requires the rectangle to fit inside the image: X=20
        /// with Width=90 reaches 110 and fails.
        /// </summary>
        internal bool Valid => double.IsFinite(X) && double.IsFinite(Y)
            && double.IsFinite(Width) && double.IsFinite(Height)
            && double.IsFinite(FocusX) && double.IsFinite(FocusY)
            && double.IsFinite(Aspect)
            && X >= 0 && Y >= 0 && Width > 0 && Height > 0
            && X + Width <= 100 && Y + Height <= 100
            && FocusX >= 0 && FocusX <= 100 && FocusY >= 0 && FocusY <= 100
            && Aspect > 0;
    }

    public sealed class SongPack
    {
        public string Id { get; set; }
        public string Slug { get; set; }
        public Dictionary<string, string> Names { get; set; } = new();
        public List<string> SongIds { get; set; } = new();
        public string Artwork { get; set; }
        public string CompletedArtwork { get; set; }
        public string BackgroundArtwork { get; set; }
        public PackArtworkFrame BackgroundFrame { get; set; }
        public PackArtworkFrame CompletedFrame { get; set; }

        /// <summary>
        /// Falls back to the first stored name, then to Id when Names is empty.
        /// </summary>
        public string Name(string language) =>
            Names.TryGetValue(language, out var name) ? name
                : Names.Values.FirstOrDefault() ?? Id;
    }

    public static class SongPacks
    {
        private sealed class Data { public List<SongPack> Packs { get; set; } = new(); }
        private static readonly object Gate = new();
        private static string _root;
        private static long _stamp;
        private static long _length;
        private static List<SongPack> _packs;

        public static List<SongPack> All()
        {
            lock (Gate)
            {
                var root = AppearanceStore.Root;
                var file = new FileInfo(Path.Combine(root, "song-packs.json"));
                // A missing file is recorded as stamp and length 0, so an empty list stays cached
                // until the file appears.
                if (_packs != null && _root == root
                    && _stamp == (file.Exists ? file.LastWriteTimeUtc.Ticks : 0)
                    && _length == (file.Exists ? file.Length : 0)) return _packs;
                var packs = file.Exists
                    ? JsonSerializer.Deserialize<Data>(
                        File.ReadAllText(file.FullName), AppearanceStore.JsonOptions).Packs
                    : new Data().Packs;
                var seen = new HashSet<string>();
                foreach (var pack in packs)
                {
                    // An empty Id is rejected with the same error as a duplicate.
                    if (string.IsNullOrEmpty(pack.Id) || !seen.Add(pack.Id))
                        throw new InvalidDataException("曲包资料包含重复编号");
                    // Artwork is checked even when empty, while the optional images are checked
                    // only when set.
                    AppearanceStore.SafePath(pack.Artwork);
                    if (!string.IsNullOrEmpty(pack.CompletedArtwork))
                        AppearanceStore.SafePath(pack.CompletedArtwork);
                    if (!string.IsNullOrEmpty(pack.BackgroundArtwork))
                        AppearanceStore.SafePath(pack.BackgroundArtwork);
                    // A null frame passes, since null?.Valid == false is false.
                    if (pack.BackgroundFrame?.Valid == false
                        || pack.CompletedFrame?.Valid == false)
                        throw new InvalidDataException("Invalid pack artwork framing");
                }
                // The cache fields change only after every pack passes, so a throwing load keeps
                // the previous cache and the next call reads the file again.
                _root = root;
                _stamp = file.Exists ? file.LastWriteTimeUtc.Ticks : 0;
                _length = file.Exists ? file.Length : 0;
                return _packs = packs;
            }
        }

        public static SongPack Find(string id)
        {
            // Null, empty or "all" mean no pack filter, while an unknown id throws instead of
            // returning null.
            if (string.IsNullOrEmpty(id) || id == "all") return null;
            return All().FirstOrDefault(p => p.Id == id)
                ?? throw new InvalidDataException("找不到所选曲包，请重新选择");
        }
    }
}

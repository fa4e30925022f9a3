/*
 * Tracks which songs have perfect-dive lamps and turns them, together with archive-held titles,
 * into equippable gold or rainbow song titles. Publish replaces the per-song difficulty mask map
 * in one atomic swap, and readers take one reference and work from it. Every check also requires
 * the song to be known in the current story snapshot. Equipped memoizes its last badge behind a
 * lock, and Collection builds the full list from chart constants, lamps and archive titles.
 */
using System.Text.Json;
using DorraVik.Core;

namespace DorraVik;

static class SongTitles
{
    /// <summary>
    /// The cached fields are the key for the last Equipped result; the null initial theme reference
    /// makes the first call miss.
    /// </summary>
    static AppearanceTheme? _cachedTheme;
    static Dictionary<string, int>? _cachedLamps;
    static StoryProgress.Snapshot? _cachedStory;
    static string? _cachedId;
    static string? _cachedTier;
    static string? _cachedLanguage;
    /// <summary>
    /// Replaced whole by Publish and never mutated afterwards.
    /// </summary>
    static Dictionary<string, int> _lamps = new(StringComparer.Ordinal);
    static readonly object Gate = new();
    static SongTitleBadge _cachedBadge = SongTitleBadge.None;
    static long _cachedArchiveRevision = -1;

    /// <summary>
    /// Difficulty bits are Minimal 1, Evolved 2, Ultimate 4 and Forbidden 8; anything else gives 0.
    /// </summary>
    internal static int Bit(string difficulty) => difficulty switch { "Minimal" => 1, "Evolved" => 2, "Ultimate" => 4, "Forbidden" => 8, _ => 0 };
    /// <summary>
    /// Gold needs the lower three bits and rainbow needs all four; mask 11 (Minimal, Evolved,
    /// Forbidden) earns neither, and other tier names never unlock.
    /// </summary>
    internal static bool Unlocked(int mask, string tier) => tier == "gold" ? (mask & 7) == 7 : tier == "rainbow" && (mask & 15) == 15;
    internal static void Publish(IEnumerable<ChartBest> scores)
    {
        var lamps = new Dictionary<string, int>(StringComparer.Ordinal);
        // Because bits are ORed together, duplicate charts for the same song are harmless.
        foreach (var score in scores) if (score.PerfectDive) { lamps.TryGetValue(score.Chart.SongId, out var mask); lamps[score.Chart.SongId] = mask | Bit(score.Chart.Difficulty); }
        Volatile.Write(ref _lamps, lamps);
    }
    internal static IEnumerable<(string SongId, string Tier)> Earned()
    { foreach (var lamp in Volatile.Read(ref _lamps)) if (StoryProgress.Known(lamp.Key)) { if (Unlocked(lamp.Value, "gold")) yield return (lamp.Key, "gold"); if (Unlocked(lamp.Value, "rainbow")) yield return (lamp.Key, "rainbow"); } }

    internal static string Title(string id, AppearanceTheme theme) =>
        SongLocalization.Title(id, SongInfoCache.GetBaseName(id), SongInfoCache.GetName(id), theme.State.TitleLanguage);
    /// <summary>
    /// An archive-held title counts even without a matching lamp.
    /// </summary>
    internal static bool CanEquip(string id, string tier) => !string.IsNullOrEmpty(id) && StoryProgress.Known(id) && (CollectibleArchive.HasTitle(id, tier) || Volatile.Read(ref _lamps).TryGetValue(id, out var mask) && Unlocked(mask, tier));
    internal static SongTitleBadge Equipped(AppearanceTheme theme)
    {
        if (string.IsNullOrEmpty(theme.SongTitleId)) return SongTitleBadge.None;
        // These inputs are read before the lock, so the cache comparison and the result use the
        // same references.
        var lamps = Volatile.Read(ref _lamps);
        var story = StoryProgress.Current;
        var archiveRevision = CollectibleArchive.Revision;
        lock (Gate) {
            // Story snapshots keep the same reference while their contents stay unchanged, so hits
            // survive repeated story publishes.
            if (archiveRevision == _cachedArchiveRevision && ReferenceEquals(story, _cachedStory) && ReferenceEquals(theme, _cachedTheme) && ReferenceEquals(lamps, _cachedLamps)
                && theme.SongTitleId == _cachedId && theme.SongTitleTier == _cachedTier && theme.State.TitleLanguage == _cachedLanguage)
                return _cachedBadge;
            _cachedTheme = theme; _cachedLamps = lamps; _cachedStory = story; _cachedArchiveRevision = archiveRevision;
            _cachedId = theme.SongTitleId; _cachedTier = theme.SongTitleTier; _cachedLanguage = theme.State.TitleLanguage;
            // A null story snapshot yields no badge.
            return _cachedBadge = story?.Known(theme.SongTitleId) == true && (CollectibleArchive.HasTitle(theme.SongTitleId, theme.SongTitleTier)
                || lamps.TryGetValue(theme.SongTitleId, out var mask) && Unlocked(mask, theme.SongTitleTier))
                ? new SongTitleBadge(theme.SongTitleId, Title(theme.SongTitleId, theme), theme.SongTitleTier) : SongTitleBadge.None;
        }
    }
    internal static List<SongTitleItem> Collection(AppearanceTheme theme)
    {
        var lamps = Volatile.Read(ref _lamps);
        var union = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var key in RatingRepository.Constants.Keys) {
            // Constant keys split at the last bar into song id and difficulty; keys with no bar or
            // an empty id are skipped.
            var split = key.LastIndexOf('|');
            if (split >= 1) {
                var id = key[..split]; union.TryGetValue(id, out var existing);
                union[id] = existing | Bit(key[(split + 1)..]);
            }
        }
        foreach (var row in lamps) { union.TryGetValue(row.Key, out var existing); union[row.Key] = existing | row.Value; }
        foreach (var title in CollectibleArchive.Titles)
        { union.TryGetValue(title.SongId, out var existing); union[title.SongId] = existing | (title.Tier == "rainbow" ? 15 : 7); }
        var items = new List<SongTitleItem>();
        foreach (var row in union) if (row.Value != 0 && StoryProgress.Known(row.Key)) {
                lamps.TryGetValue(row.Key, out var actual);
                var text = Title(row.Key, theme);
                // Each item carries the real lamp mask as well as the merged mask.
                items.Add(new SongTitleItem(row.Key, text, "gold", Unlocked(actual, "gold") || CollectibleArchive.HasTitle(row.Key, "gold"), actual, row.Value));
                if ((row.Value & 8) != 0) items.Add(new SongTitleItem(row.Key, text, "rainbow", Unlocked(actual, "rainbow") || CollectibleArchive.HasTitle(row.Key, "rainbow"), actual, row.Value));
            }
        return items.OrderBy(x => x.Text, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.SongId, StringComparer.Ordinal)
            .ThenBy(x => x.Tier).ToList();
    }
}

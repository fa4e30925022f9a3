/*
 * Turns published chart bests and rating constants into per-pack score progress, then decides
 * which background tiers each pack has unlocked. Publish swaps in a new score dictionary, and
 * Progresses rebuilds its cached per-pack totals under Gate only when the score, constants or root
 * snapshot has changed. Earned, Collection and CanEquip filter those totals by story visibility
 * and the allowed variants. Equipped also caches its last badge, reusing it while the archive
 * revision, story, theme, progress list and theme fields all match.
 */
namespace DorraVik
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using DorraVik.Core;

    /// <summary>
    /// One row per visible pack, allowed variant and tier: ScoreTotal is the capped score sum,
    /// MaxScore is Total × 100,000,000 and Required is the percentage from Threshold.
    /// </summary>
    public sealed record PackBackgroundItem(
        string PackId, string Name, string Tier, string Artwork, int Total, ulong ScoreTotal,
        ulong MaxScore, int PerfectDive, double Required, bool Unlocked, string Variant);

    /// <summary>
    /// The equipped pack background as the renderer draws it. The flow and prism tiers move.
    /// </summary>
    public sealed record PackBackgroundBadge(
        string PackId, string Name, string Tier, string Artwork, string Variant, PackArtworkFrame? Frame)
    {
        /// <summary>
        /// Returned by Equipped when nothing is equipped or the chosen background is not allowed.
        /// </summary>
        public static readonly PackBackgroundBadge None = new("", "", "", "", "", null);
        public bool Animated => Tier is "flow" or "prism";
    }

    internal static class PackBackgrounds
    {
        /// <summary>
        /// Score sums capped bests over the pack's eligible charts, PerfectDive counts those charts
        /// with a perfect dive, and Total counts every eligible chart, played or not.
        /// </summary>
        private sealed record Progress(SongPack Pack, ulong Score, int PerfectDive, int Total);
        /// <summary>
        /// Keys are "songId|difficulty". Publish replaces the whole dictionary rather than editing
        /// it, so readers can work from a snapshot without the lock.
        /// </summary>
        private static Dictionary<string, ChartBest> _scores = new(StringComparer.Ordinal);
        private static readonly object Gate = new();
        private static List<Progress> _progress = [];
        /// <summary>
        /// The inputs _progress was last built from, compared by reference (or by string equality
        /// for the root).
        /// </summary>
        private static Dictionary<string, ChartBest>? _source;
        private static IReadOnlyDictionary<string, double>? _constants;
        private static string? _root;
        private static StoryProgress.Snapshot? _story;
        private static AppearanceTheme? _theme;
        /// <summary>
        /// Cache keys for Equipped's last result in _badge.
        /// </summary>
        private static List<Progress>? _badgeProgress;
        private static long _archiveRevision = -1;
        private static string? _id, _tier, _language, _variant;
        private static PackBackgroundBadge _badge = PackBackgroundBadge.None;

        /// <summary>
        /// The displayed percentage; it matches Unlocked because each chart is worth at most
        /// 100,000,000. For example, 4 charts need 396,000,000 for static.
        /// </summary>
        internal static double Threshold(string tier) => tier switch
        {
            "static" => 99,
            "flow" => 99.5,
            "prism" => 100,
            _ => 0
        };
        /// <summary>
        /// Total must be positive, so a pack with no eligible charts never unlocks. Prism ignores
        /// score and needs every eligible chart perfect-dived. Unknown tiers are never unlocked.
        /// </summary>
        internal static bool Unlocked(ulong score, int pd, int total, string tier) =>
            total > 0 && tier switch
            {
                "static" => score >= (ulong)total * 99_000_000,
                "flow" => score >= (ulong)total * 99_500_000,
                "prism" => pd == total,
                _ => false
            };
        internal static void Publish(IEnumerable<ChartBest> charts)
        {
            var scores = new Dictionary<string, ChartBest>(StringComparer.Ordinal);
            // A later entry with the same song and difficulty overwrites an earlier one.
            foreach (var best in charts) scores[best.Chart.SongId + "|" + best.Chart.Difficulty] = best;
            // The dictionary is fully built before Volatile.Write publishes it to readers in
            // Progresses.
            Volatile.Write(ref _scores, scores);
        }
        private static List<Progress> Progresses()
        {
            var scores = Volatile.Read(ref _scores);
            var constants = RatingRepository.Constants;
            var root = AppearanceStore.Root;
            lock (Gate)
            {
                // On a cache hit the same list instance is returned, which is what Equipped's
                // reference check relies on.
                if (ReferenceEquals(scores, _source) && ReferenceEquals(constants, _constants) && root == _root) return _progress;
                List<Progress> values = [];
                foreach (var pack in SongPacks.All())
                {
                    HashSet<string> ids = new(pack.SongIds, StringComparer.Ordinal);
                    int eligible = 0, perfect = 0; ulong score = 0;
                    foreach (var item in constants)
                    {
                        // Only charts with a finite, positive rating constant count toward a pack.
                        if (!double.IsFinite(item.Value) || item.Value <= 0) continue;
                        // The key splits at its last '|'; cut < 1 drops keys with no '|' or an
                        // empty song id. For example, "abc|Evolved" gives cut 3, id "abc" and
                        // difficulty "Evolved".
                        int cut = item.Key.LastIndexOf('|');
                        if (cut < 1 || !ids.Contains(item.Key[..cut])) continue;
                        string difficulty = item.Key[(cut + 1)..];
                        if (difficulty is not ("Minimal" or "Evolved" or "Ultimate")) continue;
                        // Counted even without a best, so unplayed charts raise the required
                        // total.
                        eligible++;
                        if (scores.TryGetValue(item.Key, out var best))
                        {
                            // Capping each chart at 100,000,000 keeps any single chart from
                            // counting for more than its share of MaxScore.
                            score += Math.Min(best.Score, 100_000_000);
                            if (best.PerfectDive) perfect++;
                        }
                    }
                    values.Add(new Progress(pack, score, perfect, eligible));
                }
                // Records the snapshot that was read before taking the lock, so a concurrent
                // Publish triggers a rebuild on the next call.
                _source = scores; _constants = constants; _root = root;
                return _progress = values;
            }
        }
        /// <summary>
        /// Without a story snapshot every pack is hidden; otherwise at least one of its songs must
        /// be known.
        /// </summary>
        private static bool Visible(SongPack pack, StoryProgress.Snapshot? story) =>
            story is not null && pack.SongIds.Any(story.Known);
        /// <summary>
        /// Base is always allowed, while complete needs completed artwork and the pack completed in
        /// the story.
        /// </summary>
        private static bool VariantAllowed(SongPack pack, string variant, StoryProgress.Snapshot? story) =>
            variant == "base" ||
            (variant == "complete" && !string.IsNullOrEmpty(pack.CompletedArtwork) && (story?.Completed(pack.Id) ?? false));
        /// <summary>
        /// Within this class, complete reaches here only after VariantAllowed has confirmed
        /// CompletedArtwork is non-empty.
        /// </summary>
        private static string Artwork(SongPack pack, string variant) => variant == "complete"
            ? pack.CompletedArtwork!
            : pack.BackgroundArtwork ?? pack.Artwork;
        internal static PackBackgroundBadge Badge(SongPack pack, string tier, string variant, string language) => new(
            pack.Id, pack.Name(language), tier, Artwork(pack, variant), variant,
            variant == "complete" ? pack.CompletedFrame : pack.BackgroundFrame);
        /// <summary>
        /// Yields only tiers earned by score, not archive unlocks, in the order static, flow,
        /// prism, so there are up to three per pack.
        /// </summary>
        internal static IEnumerable<(string Pack,string Tier)> Earned()
        {
            var story = StoryProgress.Current;
            foreach (var item in Progresses()) if (Visible(item.Pack,story))
            {
                if (Unlocked(item.Score,item.PerfectDive,item.Total,"static")) yield return (item.Pack.Id,"static");
                if (Unlocked(item.Score,item.PerfectDive,item.Total,"flow")) yield return (item.Pack.Id,"flow");
                if (Unlocked(item.Score,item.PerfectDive,item.Total,"prism")) yield return (item.Pack.Id,"prism");
            }
        }
        /// <summary>
        /// Lists all three tiers, locked ones included, for each allowed variant of each visible
        /// pack; a tier counts as unlocked by score or by the collectible archive.
        /// </summary>
        internal static List<PackBackgroundItem> Collection(AppearanceTheme theme)
        {
            var story = StoryProgress.Current;
            return [
                .. from item in Progresses()
                where Visible(item.Pack, story)
                from variant in new[] { "base", "complete" }
                where VariantAllowed(item.Pack, variant, story)
                from tier in new[] { "static", "flow", "prism" }
                select new PackBackgroundItem(item.Pack.Id, item.Pack.Name(theme.InterfaceLanguage), tier,
                    Artwork(item.Pack, variant), item.Total, item.Score, (ulong)item.Total * 100_000_000,
                    item.PerfectDive, Threshold(tier),
                    Unlocked(item.Score, item.PerfectDive, item.Total, tier) ||
                        CollectibleArchive.HasBackground(item.Pack.Id, tier),
                    variant)
            ];
        }
        internal static bool CanEquip(string id, string tier, string variant = "base")
        {
            var story = StoryProgress.Current;
            return Progresses().Any(item =>
                item.Pack.Id == id && Visible(item.Pack, story) && VariantAllowed(item.Pack, variant, story) &&
                (Unlocked(item.Score, item.PerfectDive, item.Total, tier) ||
                    CollectibleArchive.HasBackground(item.Pack.Id, tier)));
        }
        internal static PackBackgroundBadge Equipped(AppearanceTheme theme)
        {
            // An empty id returns before any progress is computed.
            if (string.IsNullOrEmpty(theme.PackBackgroundId)) return PackBackgroundBadge.None;
            // Progress and story are fetched before Gate is taken.
            var progress = Progresses(); var story = StoryProgress.Current;
            long archive = CollectibleArchive.Revision;
            lock (Gate)
            {
                // The progress list is compared by reference, and it changes only when Progresses
                // rebuilds.
                if (archive == _archiveRevision && ReferenceEquals(story, _story) && ReferenceEquals(theme, _theme) && progress == _badgeProgress &&
                    _id == theme.PackBackgroundId && _tier == theme.PackBackgroundTier &&
                    _variant == theme.PackBackgroundVariant &&
                    _language == theme.InterfaceLanguage) return _badge;
                (_theme, _badgeProgress, _story, _archiveRevision, _id, _tier, _variant, _language) = (theme, progress, story, archive,
                    theme.PackBackgroundId, theme.PackBackgroundTier, theme.PackBackgroundVariant,
                    theme.InterfaceLanguage);
                var current = progress.FirstOrDefault(item => item.Pack.Id == _id);
                // Uses the same conditions as CanEquip; if any one fails, None is cached and
                // returned.
                return _badge = current is not null && Visible(current.Pack, story) &&
                    VariantAllowed(current.Pack, _variant, story) &&
                    (Unlocked(current.Score, current.PerfectDive, current.Total, _tier) ||
                        CollectibleArchive.HasBackground(current.Pack.Id, _tier))
                    ? Badge(current.Pack, _tier, _variant, _language)
                    : PackBackgroundBadge.None;
            }
        }
    }
}

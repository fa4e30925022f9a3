/*
 * Builds a completion table for one level, pack and difficulty from a local constant table and the
 * player's scores, and picks PNG export names for it. Create normalizes the level and difficulty
 * selectors and loads the cached constant entries through Entries. It filters those entries by
 * difficulty and pack, derives the selectable levels, then joins each entry with the player's best
 * score for that song and difficulty. The resulting rows feed the counts, and the counts decide
 * the medal through MedalFor. The constant-table cache is static state shared by all callers and
 * guarded by one lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace DorraVik;

/// <summary>
/// One result on one chart. Create also builds zero-score instances for unplayed charts, so every
/// table row carries one.
/// </summary>
public sealed class ChartRating
{
    public string SongId, Difficulty;
    public ulong Score;
    public int PaceValue;
    public double Constant, Rating;
    public bool IsClear, IsFC, IsPM;
}

/// <summary>
/// Tallies over the rows of one view. MedalFor compares each status count with Total.
/// </summary>
public sealed class CompletionCounts
{
    public int Total { get; set; }
    public int Played { get; set; }
    public int Clear { get; set; }
    public int EX { get; set; }
    public int EXPlus { get; set; }
    public int FL { get; set; }
    public int PD { get; set; }
}

public sealed class CompletionMedal
{
    public string Glyph { get; set; }
    public string Status { get; set; }
    public string Color { get; set; }
}

public sealed class CompletionLevel
{
    public string Level { get; set; }
    public string Label { get; set; }
    public bool IsAggregate { get; set; }
    public int Total { get; set; }
}

public sealed class CompletionPack
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string? Artwork { get; set; }
    public int Total { get; set; }
}

/// <summary>
/// One table row. Score, Dive and Rating stay null when no score matched the chart.
/// </summary>
public sealed class CompletionChart
{
    public string SongId { get; set; }
    public string Difficulty { get; set; }
    public string BaseName { get; set; }
    public string Title { get; set; }
    public string Artist { get; set; }
    public double Constant { get; set; }
    public bool Played { get; set; }
    public ulong? Score { get; set; }
    public int? Dive { get; set; }
    public double? Rating { get; set; }
    public bool IsClear { get; set; }
    public bool IsFC { get; set; }
    public bool IsPM { get; set; }
    public string Grade { get; set; }
    public string Status { get; set; }
    /// <summary>
    /// Kept out of JSON output, so the row serializes without the nested ChartRating.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public ChartRating? Chart { get; set; }
}

public sealed class CompletionView
{
    public string Level { get; set; }
    public string Difficulty { get; set; } = "all";
    public string PackId { get; set; }
    public string PackName { get; set; }
    public string? PackArtwork { get; set; }
    public string Language { get; set; }
    public string Title { get; set; }
    public string PlayerName { get; set; }
    public string RatingDisplay { get; set; }
    public CompletionCounts Counts { get; set; }
    public CompletionMedal? Medal { get; set; }
    public List<CompletionLevel> Levels { get; set; }
    public List<CompletionPack> Packs { get; set; }
    public List<CompletionChart> Charts { get; set; }
}

public static class CompletionRecords
{
    /// <summary>
    /// Serializes access to the cache fields below, so concurrent callers never read a half-updated
    /// cache.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// Returns the display badge for full PD/FL/EX+ completion.
    /// </summary>
    public static CompletionMedal? MedalFor(CompletionCounts? counts)
    {
        // Without the Total check, an empty view would satisfy every equality below as 0 == 0.
        if (counts == null || counts.Total <= 0)
            return null;
        // Checked from strictest down. Row IsFC is also set for PM charts, so a full PD view also
        // has FL == Total, and PD must win first.
        if (counts.PD == counts.Total)
            return new CompletionMedal { Glyph = "神", Status = "PD", Color = "#FF8DD7" };
        if (counts.FL == counts.Total)
            return new CompletionMedal { Glyph = "極", Status = "FL", Color = "#B699FF" };
        if (counts.EXPlus == counts.Total)
            return new CompletionMedal { Glyph = "将", Status = "EX+", Color = "#D0B8FF" };
        return null;
    }

    /// <summary>
    /// Returns "all", a whole level such as "7" or "12", or a one-decimal constant. "12" stays a
    /// whole-number selector, "12.0" stays an exact constant, and "15" becomes "15.0" because level
    /// &lt; 15 fails.
    /// </summary>
    public static string NormalizeLevel(string? value)
    {
        if (value == "all")
            return value;
        // Null fails TryParse, and AllowDecimalPoint refuses signs, spaces and exponents. "12.34"
        // fails the tenths test because 123.4 is not whole, and "9.5" fails the last test because
        // fractions are only allowed from 10 up.
        if (!double.TryParse(value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var level)
            || double.IsNaN(level) || double.IsInfinity(level) || level < 1 || level > 15
            || Math.Abs(level * 10 - Math.Round(level * 10)) > 0.00000001
            || level < 10 && Math.Abs(level - Math.Round(level)) > 0.00000001)
        {
            throw new InvalidDataException("请选择 1～14 的整数等级，或 10.0～15.0 的定数（间隔 0.1）");
        }

        // Ordinary levels form their own 1-14 band. Constants include one decimal place.
        return level < 10 || level < 15 && value!.IndexOf('.') < 0
            ? level.ToString("0", CultureInfo.InvariantCulture)
            : level.ToString("0.0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Produces the same text as NormalizeLevel, so grouping keys equal selector strings. For
    /// example, 7 gives "7", 10 gives "10.0" and 12.3 gives "12.3". A fractional value below 10,
    /// such as 8.5, gives "8.5".
    /// </summary>
    public static string FormatConstant(double value)
    {
        return value.ToString(
            value < 10 && value == Math.Round(value) ? "0" : "0.0",
            CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces. Null, empty and "all" map to "all", and any
    /// unknown value throws.
    /// </summary>
    public static string NormalizeDifficulty(string? value)
    {
        return value?.Trim().ToUpperInvariant() switch
        {
            "ALL" or null or "" => "all",
            "MIN" or "MINIMAL" => "MIN",
            "EVO" or "EVOLVED" => "EVO",
            "ULT" or "ULTIMATE" => "ULT",
            "FBD" or "FORBIDDEN" => "FBD",
            _ => throw new InvalidDataException("请选择全部难度、MIN、EVO、ULT 或 FBD"),
        };
    }

    /// <summary>
    /// Maps a short code to the spelled-out name stored in the constant table. "all" yields null,
    /// which Create treats as no difficulty filter.
    /// </summary>
    private static string? DifficultyFlag(string difficulty)
    {
        return difficulty == "MIN" ? "Minimal"
            : difficulty == "EVO" ? "Evolved"
            : difficulty == "ULT" ? "Ultimate"
            : difficulty == "FBD" ? "Forbidden"
            : null;
    }
    /// <summary>
    /// "12" is an aggregate selector, while "12.0", "7" and "all" are not.
    /// </summary>
    private static bool Aggregate(string level)
    {
        // Whole-number selectors 10-14 cover every constant within that band.
        return level != "all" && level.IndexOf('.') < 0 && int.TryParse(level, out var whole)
            && whole >= 10 && whole <= 14;
    }

    // Cached constant table, reloaded when the file changes.
    private static string? _root; private static long _stamp; private static long _length;
    /// <summary>
    /// Stays null until the first successful load.
    /// </summary>
    private static List<(string Id, string Diff, double Constant)>? _entries;
    /// <summary>
    /// Reuses the cached list only when the root, last-write ticks and length all match the current
    /// file; any difference triggers a full re-read. Callers share the returned list instance.
    /// </summary>
    private static List<(string Id, string Diff, double Constant)> Entries()
    {
        lock (Gate)
        {
            string root = AppearanceStore.Root;
            var file = new FileInfo(Path.Combine(root, "const.json"));
            if (!file.Exists)
                throw new FileNotFoundException("尚未找到定数表，请等待游戏成绩读取完成", file.FullName);
            if (_entries != null && _root == root && _stamp == file.LastWriteTimeUtc.Ticks && _length == file.Length)
                return _entries;
            var source = JsonSerializer.Deserialize<Dictionary<string, double>>(File.ReadAllText(file.FullName));
            var entries = new List<(string, string, double)>();
            // Keys have the form "songId|Difficulty". For example, "abc|Minimal": 8.0 becomes
            // ("abc", "Minimal", 8.0). Wrong key shapes, non-finite or non-positive constants, and
            // unknown difficulties are skipped without error.
            foreach (var pair in source!)
            {
                var parts = pair.Key.Split('|');
                if (parts.Length != 2 || !double.IsFinite(pair.Value) || pair.Value <= 0
                    || parts[1] is not ("Minimal" or "Evolved" or "Ultimate" or "Forbidden"))
                    continue;
                entries.Add((parts[0], parts[1], pair.Value));
            }
            // Runs only after parsing succeeds, so an exception while reading or deserializing
            // leaves the earlier cache intact.
            _root = root; _stamp = file.LastWriteTimeUtc.Ticks; _length = file.Length;
            return _entries = entries;
        }
    }

    /// <summary>
    /// "ja" selects the Japanese text and any other language selects Chinese. The four-argument
    /// overload checks "en" first.
    /// </summary>
    public static string Label(string language, string zh, string ja) => language == "ja" ? ja : zh;
    public static string Label(string language, string zh, string ja, string en) => language == "en" ? en : Label(language, zh, ja);

    /// <summary>
    /// Builds the completion view from the local constant table. A level that is not
    /// available for the current filters falls back to all levels.
    /// </summary>
    public static CompletionView Create(
        string? selected,
        List<ChartRating>? scores,
        AppearanceTheme theme,
        string name,
        double rating,
        string? selectedPack = "",
        string? selectedDifficulty = "all")
    {
        string language = theme.InterfaceLanguage;
        // An invalid level or difficulty throws here, before the constant file is touched.
        string level = NormalizeLevel(selected);
        string difficultyScope = NormalizeDifficulty(selectedDifficulty);
        string? difficultyFlag = DifficultyFlag(difficultyScope);
        var entries = Entries();
        // A null pack disables the pack filter below.
        var pack = SongPacks.Find(selectedPack);
        // Kept separate from the pack-filtered list because the pack totals below count across
        // every pack at this difficulty.
        var difficultyEntries = entries
            .Where(e => difficultyFlag == null || e.Diff == difficultyFlag)
            .ToList();
        var membership = pack == null ? null : new HashSet<string>(pack.SongIds);
        var filtered = difficultyEntries.Where(e => membership == null || membership.Contains(e.Id)).ToList();
        // Exact levels cover constants up to 15 that are 10 or above, or whole numbers. Grouping
        // by FormatConstant gives 12.3 the key "12.3".
        var levels = filtered
            .Where(e => e.Constant <= 15 && (e.Constant >= 10 || e.Constant == Math.Round(e.Constant)))
            .GroupBy(e => FormatConstant(e.Constant))
            .Select(g => new CompletionLevel { Level = g.Key, Label = g.Key, Total = g.Count() })
            .ToList();

        // Adds aggregate bands over [band, band+1). For example, constants 12.0, 12.5 and 12.9
        // give a "12" entry with Total 3. A constant of 15.0 falls into no band.
        for (int band = 10; band <= 14; band++)
        {
            int total = filtered.Count(e => e.Constant >= band && e.Constant < band + 1);
            if (total > 0)
            {
                string label = band.ToString(CultureInfo.InvariantCulture);
                levels.Add(new CompletionLevel { Level = label, Label = label + Label(language, "（全部）", "（すべて）"), IsAggregate = true, Total = total });
            }
        }
        // Aggregate "12" and exact "12.0" parse to the same number, so ThenBy places the aggregate
        // first.
        levels = levels.OrderBy(l => double.Parse(l.Level, CultureInfo.InvariantCulture)).ThenBy(l => l.IsAggregate ? 0 : 1).ToList();
        // Inserted after sorting because "all" would not parse as a number.
        levels.Insert(0, new CompletionLevel { Level = "all", Label = Label(language, "全部等级", "全レベル"), Total = filtered.Count });

        // A selector with no charts under the current filters is absent from the list, so the view
        // falls back to "all".
        if (!levels.Any(l => l.Level == level))
            level = "all";
        double number = level == "all" ? 0 : double.Parse(level, CultureInfo.InvariantCulture);
        bool aggregate = Aggregate(level);
        // Keeps the highest score per song and difficulty. Because the comparison is strict, the
        // first of two equal scores is kept.
        var best = new Dictionary<string, ChartRating>();
        if (scores != null)
            foreach (var score in scores)
            {
                string key = score.SongId + "|" + score.Difficulty;
                if (!best.TryGetValue(key, out var old) || score.Score > old.Score)
                    best[key] = score;
            }

        var charts = new List<CompletionChart>();
        // Exact levels match within a small tolerance to absorb floating-point error, and
        // aggregates take the half-open band.
        foreach (var entry in filtered.Where(e => level == "all"
                     || (aggregate ? e.Constant >= number && e.Constant < number + 1 : Math.Abs(e.Constant - number) < 0.00000001)))
        {
            // Leaves score null for an unplayed chart, so the ChartRating below gets zeros and
            // false flags.
            best.TryGetValue(entry.Id + "|" + entry.Diff, out var score);
            var chart = new ChartRating
            {
                SongId = entry.Id, Difficulty = entry.Diff, Constant = entry.Constant,
                Score = score?.Score ?? 0, PaceValue = score?.PaceValue ?? 0, Rating = score?.Rating ?? 0,
                IsClear = score?.IsClear == true, IsFC = score?.IsFC == true, IsPM = score?.IsPM == true,
            };
            // Requires a score plus any flag, so an FC or PM result counts as cleared even when
            // IsClear is false.
            bool cleared = score != null && (chart.IsClear || chart.IsFC || chart.IsPM);
            string baseName = SongInfoCache.GetBaseName(entry.Id);
            // Unplayed rows get a dash as grade. Status is chosen in the order PD, FL, CLEAR, then
            // not cleared.
            charts.Add(new CompletionChart
            {
                SongId = entry.Id, Difficulty = entry.Diff, Constant = entry.Constant, BaseName = baseName,
                Title = SongLocalization.Title(entry.Id, baseName, SongInfoCache.GetName(entry.Id), theme.State.TitleLanguage),
                Artist = SongLocalization.Artist(entry.Id, baseName, SongInfoCache.GetArtist(entry.Id), theme.State.TitleLanguage), Played = score != null,
                Score = score?.Score, Dive = score?.PaceValue, Rating = score?.Rating,
                IsClear = cleared, IsFC = chart.IsFC || chart.IsPM, IsPM = chart.IsPM,
                Grade = score == null ? "—" : ChartBadge.Grade(chart.Score),
                Status = score == null ? Label(language, "未游玩", "未プレイ") : chart.IsPM ? "PD" : chart.IsFC ? "FL" : cleared ? "CLEAR" : Label(language, "未通关", "未クリア"),
                Chart = chart
            });
        }
        // All and aggregated levels sort by constant descending; then by title and difficulty.
        charts = charts
            .OrderByDescending(c => level == "all" || aggregate ? c.Constant : 0)
            .ThenBy(c => c.Title, StringComparer.OrdinalIgnoreCase)
            .ThenBy(c => c.Difficulty)
            .ToList();

        // Score is nullable, and comparisons with null are false, so unplayed rows never count as
        // EX or EX+. The thresholds match ChartBadge.Grade.
        var counts = new CompletionCounts
        {
            Total = charts.Count,
            Played = charts.Count(c => c.Played),
            Clear = charts.Count(c => c.IsClear),
            EX = charts.Count(c => c.Score >= 98000000ul),
            EXPlus = charts.Count(c => c.Score >= 99000000ul),
            FL = charts.Count(c => c.IsFC),
            PD = charts.Count(c => c.IsPM),
        };
        string packName = pack?.Name(language) ?? Label(language, "全部曲包", "全パック");
        // Aggregates and levels below 10 use level wording, while exact constants from 10 up use
        // constant wording. Aggregates also get the "all" suffix.
        string levelName = level == "all" ? Label(language, "全部等级", "全レベル")
            : (aggregate || number < 10 ? Label(language, "等级 ", "レベル ")
                : Label(language, "定数 ", "定数 ")) + level + (aggregate ? Label(language, "（全部）", "（すべて）") : "");
        // Pack totals respect the difficulty filter but ignore the selected pack and level.
        var packs = SongPacks.All()
            .Select(p => new CompletionPack
            {
                Id = p.Id,
                Name = p.Name(language),
                Artwork = p.Artwork,
                Total = difficultyEntries.Count(e => p.SongIds.Contains(e.Id)),
            })
            .ToList();
        // The empty Id stands for all packs, matching the PackId used when no pack is chosen.
        packs.Insert(0, new CompletionPack { Id = "", Name = Label(language, "全部曲包", "全パック"), Total = difficultyEntries.Count });
        // The difficulty segment of the title appears only when a specific difficulty is selected.
        return new CompletionView
        {
            Level = level,
            PackId = pack?.Id ?? "",
            Difficulty = difficultyScope,
            PackName = packName,
            PackArtwork = pack?.Artwork,
            Language = language,
            Title = packName + " · " + (difficultyScope == "all" ? "" : difficultyScope + " · ") + levelName + " · " + Label(language, "完成表", "達成表"),
            PlayerName = name,
            RatingDisplay = RatingDeltaEffect.FormatRating(rating),
            Counts = counts,
            Medal = MedalFor(counts),
            Levels = levels,
            Packs = packs,
            Charts = charts
        };
    }

    /// <summary>
    /// Returns a timestamp-free exact constant name; an existing file receives the next numeric suffix.
    /// </summary>
    public static string NewExportPath(string level, string directory)
    {
        // The level is validated first, so an invalid level throws instead of naming a file.
        return NewPath(NormalizeLevel(level) + "完成表", directory);
    }

    /// <summary>
    /// The pack name is included when a pack is chosen, or when neither difficulty nor level
    /// narrows the view. For example, no pack with EVO at level "12" gives "EVO_12" followed by the
    /// table label. Characters invalid in file names become underscores.
    /// </summary>
    public static string NewExportPath(CompletionView view, string directory)
    {
        var parts = new List<string>();
        string difficulty = NormalizeDifficulty(view.Difficulty);
        if (view.PackId.Length > 0
            || view.Level == "all" && difficulty == "all")
            parts.Add(view.PackName);
        if (difficulty != "all")
            parts.Add(difficulty);
        if (view.Level != "all")
            parts.Add(view.Level);
        string file = string.Join("_", parts) + Label(view.Language, "完成表", "達成表");
        foreach (char c in Path.GetInvalidFileNameChars())
            file = file.Replace(c, '_');
        return NewPath(file, directory);
    }

    /// <summary>
    /// Tries stem.png, then stem_2.png, stem_3.png and so on, and returns the first name not on
    /// disk. No file is created, so two calls made before either write can return the same path.
    /// </summary>
    private static string NewPath(string stem, string directory)
    {
        for (int i = 1; ; i++)
        {
            var candidate = Path.Combine(
                directory,
                stem + (i == 1 ? "" : "_" + i.ToString(CultureInfo.InvariantCulture)) + ".png"
            );
            if (!File.Exists(candidate))
                return candidate;
        }
    }
}

/*
 * Checks the rating rules in RatingPolicy and ScoreLedger, and the running plug-in's output files,
 * published ratings and delta announcements as the save changes. SaveRatings works out the
 * expected ratings straight from the save JSON, with constants from each song's charts and the
 * best evaluated play per chart, so host results are compared with RatingPolicy applied directly.
 * Tests that alter shared state, such as the published ratings, the save file or the snapshot
 * file, put it back before they end.
 */
using System.Text.Json;
using DorraVik.Core;
using Xunit;

namespace DorraVik.Tests;

public class ScoreTests
{
    private static ChartId Chart(string song, string difficulty) => new(song, difficulty);

    /// <summary>The best rating of each chart of the sample save, worked out from the save itself.</summary>
    private static double[] SaveRatings()
    {
        using var save = JsonDocument.Parse(File.ReadAllText(Host.SavePath));
        // A chart key joins the song id's JSON text with the chart name, so id 1 with chart
        // Ultimate gives "1|Ultimate", the same form the plays are grouped by.
        var constants = save.RootElement.GetProperty("songs").EnumerateArray()
            .SelectMany(song => song.GetProperty("charts").EnumerateObject()
                .Select(chart => (Key: song.GetProperty("id") + "|" + chart.Name, Value: chart.Value.GetDouble())))
            .ToDictionary(item => item.Key, item => item.Value);
        return save.RootElement.GetProperty("plays").EnumerateArray()
            .GroupBy(play => play.GetProperty("song") + "|" + play.GetProperty("difficulty").GetString())
            .Select(plays => plays.Max(play => RatingPolicy.Evaluate(constants[plays.Key], play.GetProperty("score").GetUInt64(), play.GetProperty("pace").GetInt32())))
            .ToArray();
    }

    [Fact]
    public void GameResultsBecomeScoreFilesWithPolicyRating()
    {
        Host.Start();
        var expected = RatingPolicy.Summarize(SaveRatings()).Potential;
        // The test waits until the plug-in's rating matches the expectation to 1e-9 and Flush
        // reports its writes finished within 5 seconds.
        Host.Until(() => Math.Abs(Plugin.PlayerRating - expected) < 1e-9 && RatingRepository.Flush(5000));
        using var snapshot = JsonDocument.Parse(File.ReadAllText(Path.Combine(Host.Root, "scores-data.json")));
        Assert.Equal(expected, snapshot.RootElement.GetProperty("rating").GetDouble(), 9);
        var lines = File.ReadAllLines(Path.Combine(Host.Root, "b30.txt"));
        // b30.txt holds exactly 30 lines, so the sample save must rate at least 30 charts.
        Assert.Equal(30, lines.Length);
        var ratings = lines.Select(line => double.Parse(line.Split(" | ")[3], System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        // The fourth " | " field holds the rating rounded to six places, listed highest first.
        Assert.Equal(SaveRatings().OrderByDescending(r => r).Take(30).Select(r => Math.Round(r, 6)), ratings);
    }

    [Fact]
    public void EvaluateFollowsScoreBandsAndDive()
    {
        // For constant 10 the bands are 90M gives 8, 95M gives 10, 98M gives 11.3, 99M gives 12.5
        // and 100M gives 13.6.
        Assert.Equal(8, RatingPolicy.Evaluate(10, 90_000_000, 0), 9);
        Assert.Equal(10, RatingPolicy.Evaluate(10, 95_000_000, 0), 9);
        Assert.Equal(11.3, RatingPolicy.Evaluate(10, 98_000_000, 0), 9);
        Assert.Equal(12.5, RatingPolicy.Evaluate(10, 99_000_000, 0), 9);
        Assert.Equal(13.6, RatingPolicy.Evaluate(10, 100_000_000, 0), 9);
        // A pace of 5 adds 0.05, and a pace of -3 scales the rating by 0.95.
        Assert.Equal(13.65, RatingPolicy.Evaluate(10, 100_000_000, 5), 9);
        Assert.Equal(13.6 * 0.95, RatingPolicy.Evaluate(10, 100_000_000, -3), 9);
        Assert.Throws<ArgumentOutOfRangeException>(() => RatingPolicy.Evaluate(double.NaN, 1, 0));
    }

    [Fact]
    public void SummarizeWeighsTopPlaysAndKeepsThirty()
    {
        var ratings = Enumerable.Range(1, 32).Select(i => (double)i).ToArray();
        var top = ratings.OrderByDescending(r => r).Take(30).ToArray();
        // The best rating weighs 4, the next five weigh 2 and the other 24 weigh 1, for 38 in all;
        // with 1 to 32 this gives 766 / 38 and ignores 1 and 2.
        var weighted = top[0] * 4 + top.Skip(1).Take(5).Sum() * 2 + top.Skip(6).Sum();
        var summary = RatingPolicy.Summarize(ratings);
        Assert.Equal(weighted / 38, summary.Potential, 9);
        Assert.Equal(top.Average(), summary.Best30Average, 9);
        Assert.Equal(30, summary.Count);
        // Empty input gives all zeros rather than dividing by zero.
        Assert.Equal(new RatingSummary(0, 0, 0), RatingPolicy.Summarize([]));
    }

    [Fact]
    public void LedgerKeepsBestScoreWithItsDiveAndAnyFlags()
    {
        var ledger = new ScoreLedger();
        ledger.Observe(new PlayRecord(Chart("1", "Ultimate"), 99_000_000, 4, true, false, false));
        ledger.Observe(new PlayRecord(Chart("1", "Ultimate"), 98_000_000, 9, true, true, false));
        ledger.Observe(new PlayRecord(Chart("2", "Minimal"), 90_000_000, 0, false, false, false));
        ledger.Observe(new PlayRecord(Chart("3", "Minimal"), 99_500_000, 0, true, true, true));
        var best = ledger.Bests.Single(b => b.Chart == Chart("1", "Ultimate"));
        // The best score 99M keeps its own dive 4, not the later play's 9, while FullLink is true
        // because any play of the chart set it.
        Assert.Equal((99_000_000UL, 4, true, true, false), (best.Score, best.Dive, best.Clear, best.FullLink, best.PerfectDive));
        Assert.Equal(3, ledger.Count);
        // Chart 2 has no constant and is left out, and the rest are ordered by rating, highest
        // first.
        var rated = ledger.Rate(new Dictionary<string, double> { ["1|Ultimate"] = 9, ["3|Minimal"] = 10 });
        Assert.Equal(["3|Minimal", "1|Ultimate"], rated.Select(r => r.Best.Chart.StorageKey));
        Assert.Equal(RatingPolicy.Evaluate(9, 99_000_000, 4), rated[1].Rating);
    }

    [Fact]
    public void PublishedLedgerGivesSummarizedRatingInRatingOrder()
    {
        Host.Start();
        var before = (Plugin.PlayerRating, Plugin.ChartRatings);
        var ledger = new ScoreLedger();
        ledger.Observe(new PlayRecord(Chart("3", "Ultimate"), 99_200_000, 2, true, true, false));
        ledger.Observe(new PlayRecord(Chart("4", "Evolved"), 100_000_000, 0, true, true, true));
        ledger.Observe(new PlayRecord(Chart("5", "Minimal"), 95_000_000, 1, true, false, false));
        // Publishing replaces the plug-in's player rating and chart list with this ledger's
        // results.
        RatingRepository.PublishGame(ledger, false, false);
        var constants = RatingRepository.Constants;
        var expected = new[]
        {
            RatingPolicy.Evaluate(constants["3|Ultimate"], 99_200_000, 2),
            RatingPolicy.Evaluate(constants["4|Evolved"], 100_000_000, 0),
            RatingPolicy.Evaluate(constants["5|Minimal"], 95_000_000, 1),
        };
        Assert.Equal(RatingPolicy.Summarize(expected).Potential, Plugin.PlayerRating, 9);
        Assert.Equal(expected.OrderByDescending(r => r), Plugin.ChartRatings.Select(c => c.Rating));
        (Plugin.PlayerRating, Plugin.ChartRatings) = before;
    }

    [Fact]
    public void AppendedPlaysAnnounceDeltaOnlyAtResultsAndShrinkRebuilds()
    {
        Host.Start();
        // The snapshot count is recorded first, so the wait below needs a write caused by the
        // edit.
        var written = RatingRepository.WrittenSnapshots;
        // A better play read at song select moves the rating without announcing it.
        using (new SaveEdit(plays => plays.Add(SaveEdit.Play(6, "Ultimate", 99_300_000))))
        {
            Host.Until(() => RatingRepository.WrittenSnapshots > written);
            Assert.False(Plugin.HasRatingDelta);
            Host.Game.Scene("results");
            var rating = Plugin.PlayerRating;
            written = RatingRepository.WrittenSnapshots;
            // The inner edit starts from the outer edited save, so chart 6 appears twice; the
            // edits are undone inner first, then outer.
            using (new SaveEdit(plays => { plays.Add(SaveEdit.Play(6, "Ultimate", 99_300_000)); plays.Add(SaveEdit.Play(7, "Ultimate", 99_900_000, "fl")); }))
            {
                Host.Until(() => Plugin.HasRatingDelta);
                // The announced text is FormatChange of the rating from before the edit and the
                // new rating.
                Assert.Equal(RatingDeltaEffect.FormatChange(rating, Plugin.PlayerRating), Plugin.RatingDeltaText);
                Host.Game.Scene("select");
                // Going back to song select clears the delta.
                Host.Until(() => !Plugin.HasRatingDelta);
            }
        }
        // The save is back to fewer plays: the history is read again from the start.
        Host.Until(() => Math.Abs(Plugin.PlayerRating - RatingPolicy.Summarize(SaveRatings()).Potential) < 1e-9);
    }

    [Fact]
    public void FailedSnapshotSaveIsRetried()
    {
        Host.Start();
        var file = Path.Combine(Host.Root, "scores-data.json");
        // Pending writes are flushed first so that none recreates the file after it is deleted.
        RatingRepository.Flush(5000);
        File.Delete(file);
        // A directory at the snapshot's path makes the write fail.
        Directory.CreateDirectory(file);
        try
        {
            RatingRepository.QueueSave(RatingRepository.Serialize(Plugin.ChartRatings, "Player", Plugin.PlayerRating));
            RatingRepository.Flush(10000);
            Assert.NotNull(RatingRepository.LastSaveError);
        }
        finally { Directory.Delete(file); }
        // Once the directory is gone the save is retried without being queued again, which writes
        // the file and clears LastSaveError.
        Host.Until(() => RatingRepository.LastSaveError == null && File.Exists(file));
    }
}

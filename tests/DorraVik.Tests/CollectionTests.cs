/*
 * These tests check that plays read from the game's result history are kept per chart, paged and
 * graded over HTTP, and that earned song titles and pack backgrounds are archived, equipped and
 * refused when locked. They also check that the collectibles archive recovers from its .bak copy
 * and that the history ledger drops repeats. The Host tests start the plug-in against the stub
 * game, poll with Host.Until until files or state appear, and then query the HTTP API through the
 * Json helper. The other tests call the static rule classes and the ledger directly.
 */
using System.Net;
using System.Text.Json;
using DorraVik.Core;
using ifapp.Game.Data;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Xunit;

namespace DorraVik.Tests;

public class CollectionTests
{
    /// <summary>
    /// Asserts the expected status, using the response text as the failure message, and returns the
    /// parsed body; Clone detaches the element from its JsonDocument so it stays usable after
    /// return.
    /// </summary>
    private static JsonElement Json(HttpMethod method, string path, string? body = null, HttpStatusCode status = HttpStatusCode.OK)
    {
        using var response = Host.Send(method, path, body);
        var text = Host.Text(response);
        Assert.True(status == response.StatusCode, text);
        return JsonDocument.Parse(text).RootElement.Clone();
    }

    [Fact]
    public void PlayHistoryIsKeptPerChartAndPaged()
    {
        Host.Start();
        // Waits until story progress knows song 3 and play-history.json has been written, so the
        // queries below see the recorded plays rather than an empty history.
        Host.Until(() => StoryProgress.Known("3") && File.Exists(Path.Combine(Host.Root, "play-history.json")));
        var view = Json(HttpMethod.Get, "/api/play-history?songId=3&difficulty=Ultimate&offset=0");
        Assert.Equal(2, view.GetProperty("total").GetInt32());
        // Of the two plays on chart 3/Ultimate, the best scores 96,500,000, and the server grades
        // that AA.
        Assert.Equal(96_500_000UL, view.GetProperty("best").GetProperty("play").GetProperty("score").GetUInt64());
        Assert.Equal("AA", view.GetProperty("best").GetProperty("grade").GetString());
        // An offset far past the two entries is answered with offset 0 rather than an empty page
        // beyond the end.
        Assert.Equal(0, Json(HttpMethod.Get, "/api/play-history?songId=3&difficulty=Ultimate&offset=999").GetProperty("offset").GetInt32());
        // A song with no plays is a 400 with an error text, not an empty 200 view.
        var unknown = Json(HttpMethod.Get, "/api/play-history?songId=99&difficulty=Ultimate", status: HttpStatusCode.BadRequest);
        Assert.Equal("该曲目暂无可用记录", unknown.GetProperty("error").GetString());
        // The best plays are also saved to play-best.json, which must list song 3.
        using var saved = JsonDocument.Parse(File.ReadAllText(Path.Combine(Host.Root, "play-best.json")));
        Assert.Contains(saved.RootElement.GetProperty("plays").EnumerateArray(), p => p.GetProperty("songId").GetString() == "3");

        // A play read while the game's buffer still lags behind its length is kept once the buffer
        // is ready, even when another play has been appended in between.
        using (new SaveEdit(plays => plays.Add(SaveEdit.Play(3, "Ultimate", 90_000_000))))
        {
            // While the 90,000,000 play is being added, RawBuffer is swapped for an empty array,
            // so Length counts more entries than the buffer holds until the real buffer is put
            // back.
            var history = Host.Game.Manager.Results!.history!;
            // The setter is private, so the buffer is swapped through reflection.
            var rawBuffer = typeof(GameResultHistory).GetProperty(nameof(GameResultHistory.RawBuffer))!;
            var ready = rawBuffer.GetValue(history);
            rawBuffer.SetValue(history, new Il2CppStructArray<GameResultV4>(0));
            // Host.Until polls here only to hold the lagging state for about 600 ms before the
            // buffer is restored.
            var lagUntil = Environment.TickCount64 + 600;
            Host.Until(() => Environment.TickCount64 > lagUntil);
            rawBuffer.SetValue(history, ready);
            // Four plays are expected: the two seeded ones, the 90,000,000 play read during the
            // lag and the 91,000,000 play appended after it.
            using (new SaveEdit(plays => plays.Add(SaveEdit.Play(3, "Ultimate", 91_000_000))))
                Host.Until(() => Json(HttpMethod.Get, "/api/play-history?songId=3&difficulty=Ultimate&offset=0").GetProperty("total").GetInt32() == 4);
        }
    }

    [Fact]
    public void EarnedTitlesAndBackgroundsAreArchivedAndEquipped()
    {
        Host.Start();
        // Pack 1 holds songs 1 and 2, and pack 2 holds song 3; both name the same jacket as
        // artwork.
        File.WriteAllText(Path.Combine(Host.Root, "song-packs.json"),
            """{"packs":[{"id":"1","names":{"zh":"一"},"songIds":["1","2"],"artwork":"jacket/mirinae.png"},{"id":"2","songIds":["3"],"artwork":"jacket/mirinae.png"}]}""");
        Host.Until(() => StoryProgress.Known("1"));
        // New scores alone archive what they earn.
        RatingRepository.PublishGame(RatingRepository.ReadCache(File.ReadAllText(Path.Combine(Host.Root, "scores-data.json"))), false, false);
        // Publishing the cached scores alone must archive song 1's gold title and pack 1's static
        // background.
        Assert.True(CollectibleArchive.HasTitle("1", "gold") && CollectibleArchive.HasBackground("1", "static"));
        var backgrounds = Json(HttpMethod.Get, "/api/pack-backgrounds").GetProperty("packBackgrounds").EnumerateArray().ToArray();
        // The listing marks pack 1's static tier unlocked and pack 2 locked.
        Assert.Contains(backgrounds, b => b.GetProperty("packId").GetString() == "1" && b.GetProperty("tier").GetString() == "static" && b.GetProperty("unlocked").GetBoolean());
        Assert.Contains(backgrounds, b => b.GetProperty("packId").GetString() == "2" && !b.GetProperty("unlocked").GetBoolean());

        // Json asserts 200, so equipping the unlocked title and background must succeed.
        Json(HttpMethod.Post, "/api/song-title", """{"songId":"1","tier":"gold"}""");
        Json(HttpMethod.Post, "/api/pack-background", """{"packId":"1","tier":"static","variant":"base"}""");
        // Song 3 has no archived gold title, so equipping it is refused with 400.
        var refused = Json(HttpMethod.Post, "/api/song-title", """{"songId":"3","tier":"gold"}""", HttpStatusCode.BadRequest);
        Assert.Equal("该称号尚未解锁", refused.GetProperty("error").GetString());
        // Pack 2's background is locked, so this must also be a 400.
        Json(HttpMethod.Post, "/api/pack-background", """{"packId":"2","tier":"static"}""", HttpStatusCode.BadRequest);
        var state = Json(HttpMethod.Get, "/api/state");
        Assert.Equal("gold", state.GetProperty("songTitle").GetProperty("tier").GetString());
        Assert.Equal("1", state.GetProperty("packBackground").GetProperty("packId").GetString());

        // The archive is written to disk before collectibles.json is read.
        CollectibleArchive.Flush(5000);
        Assert.Contains("\"songId\": \"1\"", File.ReadAllText(Path.Combine(Host.Root, "collectibles.json")));
        // Posting an empty id unequips, and the equipped title then reads as SongTitleBadge.None.
        Json(HttpMethod.Post, "/api/song-title", """{"songId":""}""");
        Json(HttpMethod.Post, "/api/pack-background", """{"packId":""}""");
        Assert.Equal(SongTitleBadge.None, SongTitles.Equipped(AppearanceStore.Current));
    }

    [Fact]
    public void TitleMasksAndBackgroundThresholds()
    {
        // As these cases show, gold needs all three mask bits in 7, rainbow needs all four bits in
        // 15, and 3 | 8 = 11 lacks the 4 bit, so gold stays locked.
        Assert.True(SongTitles.Unlocked(7, "gold"));
        Assert.False(SongTitles.Unlocked(7, "rainbow"));
        Assert.True(SongTitles.Unlocked(15, "rainbow"));
        Assert.False(SongTitles.Unlocked(3 | 8, "gold"));
        // Static opens at exactly 990,000,000 in the first argument (one less fails), and flow
        // needs more than 994,999,999.
        Assert.True(PackBackgrounds.Unlocked(990_000_000, 0, 10, "static"));
        Assert.False(PackBackgrounds.Unlocked(989_999_999, 0, 10, "static"));
        Assert.False(PackBackgrounds.Unlocked(994_999_999, 0, 10, "flow"));
        // Prism opens when the second argument equals the third (10 of 10), but 0 of 0 does not
        // count.
        Assert.True(PackBackgrounds.Unlocked(0, 10, 10, "prism"));
        Assert.False(PackBackgrounds.Unlocked(0, 0, 0, "prism"));
    }

    [Fact]
    public void ArchiveFallsBackToItsBackup()
    {
        Host.Start();
        // Flush writes collectibles.json so its contents can be copied to the .bak file before the
        // main file is corrupted.
        CollectibleArchive.Flush(5000);
        var file = Path.Combine(Host.Root, "collectibles.json");
        File.WriteAllText(file + ".bak", File.ReadAllText(file));
        File.WriteAllText(file, "{ broken");
        // Re-reading with a broken main file must fall back to the backup, which still holds song
        // 1's gold title.
        CollectibleArchive.Initialize();
        Assert.True(CollectibleArchive.HasTitle("1", "gold"));
        // A successful flush rewrites the main file, so it is valid again and contains the titles
        // section.
        Assert.True(CollectibleArchive.Flush(5000));
        Assert.Contains("\"titles\"", File.ReadAllText(file));
    }

    [Fact]
    public void HistoryDropsExactRepeatsAndPrefersFewerErrorsOnTies()
    {
        var ledger = new PlayHistoryLedger();
        PlayJudgements Errors(int n) => new(100, n, 0, 0, 0, 0, 0);
        // DetailedPlay with a timestamp of 10, a score of 99,000,000 and three tap errors.
        var first = new DetailedPlay("1", "Minimal", 99_000_000, 0, true, false, false, 10, 100, Errors(3), default, default, default);
        ledger.Observe(first);
        // An exact copy is dropped, while a later timestamp with two errors and another at
        // 98,000,000 are each kept, leaving three entries.
        ledger.Observe(first with { });
        ledger.Observe(first with { Timestamp = 11, Tap = Errors(2) });
        ledger.Observe(first with { Timestamp = 12, Score = 98_000_000 });
        var chart = ledger.Snapshot()[new ChartId("1", "Minimal")];
        Assert.Equal(3, chart.Count);
        // The best is the timestamp-11 play: it ties on score with the first play and has 2 tap
        // errors against 3.
        Assert.Equal(11UL, chart.Best!.Timestamp);
    }
}

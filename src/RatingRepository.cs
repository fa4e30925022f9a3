/*
 * Holds the chart constants loaded from const.json, turns a score ledger into the published player
 * rating, and saves the result as JSON and text snapshots. Initialize loads the constants and
 * republishes a cached snapshot without saving it again. PublishGame rates the ledger against the
 * current constants, updates the shared player fields under Gate and queues a save. One background
 * writer at a time keeps only the newest queued JSON, waits for presentation to be idle, and
 * writes each file by moving a temp file over it. RetrySave re-queues the last snapshot after a
 * failure, and Flush waits a bounded time for the writer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using DorraVik.Core;

namespace DorraVik;

static class RatingRepository
{
    /// <summary>
    /// Guards the Plugin rating fields that PublishGame replaces together.
    /// </summary>
    internal static readonly object Gate = new();
    /// <summary>
    /// Always replaced as a whole and never changed afterwards, so a reader of Constants keeps a
    /// consistent dictionary.
    /// </summary>
    private static Dictionary<string, double> _constants = new(StringComparer.Ordinal);
    /// <summary>
    /// The newest JSON not yet taken by the writer; a later QueueSave overwrites it, so
    /// intermediate snapshots are skipped.
    /// </summary>
    private static string _pendingJson;
    private static readonly object DiskGate = new();
    /// <summary>
    /// True while a thread-pool work item owns writing; this stops a second writer from starting.
    /// </summary>
    private static bool _writerActive;
    /// <summary>
    /// Write time, in ticks, of const.json as last loaded or written; an unchanged time skips the
    /// reload.
    /// </summary>
    private static long _constantsStamp;
    /// <summary>
    /// Environment.TickCount64 value before which RetrySave does nothing.
    /// </summary>
    private static long _nextRetry;
    /// <summary>
    /// The last queued snapshot, kept after writing so a failed save can be queued again.
    /// </summary>
    private static string _lastJson;

    internal static IReadOnlyDictionary<string, double> Constants => _constants;
    /// <summary>
    /// Incremented each time the constants dictionary is replaced.
    /// </summary>
    internal static int ConstantRevision { get; private set; }
    internal static string LastSaveError { get; private set; }
    internal static long WrittenSnapshots { get; private set; }

    internal static void Initialize()
    {
        ReloadConstants();
        string file = Path.Combine(AppearanceStore.Root, "scores-data.json");
        // Without a snapshot file, nothing is published here.
        if (!File.Exists(file)) return;
        try
        {
            // Constants load first, so the cached bests are rated with them.
            ScoreLedger cached = ReadCache(ReadSnapshotText(file));
            // Neither announced nor persisted: no rating change is reported, and the cache is not
            // rewritten from itself.
            PublishGame(cached, false, false);
            Plugin.Logger.LogInfo("[Scores] 已恢复本地成绩快照，等待游戏存档校验");
        }
        catch (Exception ex)
        {
            // A valid but not-yet-loaded game save must not be destroyed by a bad cache.
            Plugin.Logger.LogWarning("[Scores] 保留无法读取的快照，等待游戏成绩：" + ex.Message);
        }
    }

    internal static ScoreLedger ReadCache(string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        ScoreLedger ledger = new();
        // Any version other than 1 throws, and Initialize then leaves the file as it is.
        if (document.RootElement.GetProperty("version").GetInt32() != 1)
            throw new InvalidDataException("不支持的成绩快照版本");
        foreach (JsonElement item in document.RootElement.GetProperty("charts").EnumerateArray())
            ledger.Observe(new PlayRecord(new ChartId(item.GetProperty("songId").ToString(), item.GetProperty("difficulty").GetString()),
                item.GetProperty("score").GetUInt64(), item.GetProperty("dive").GetInt32(),
                JsonFlag(item, "isClear"), JsonFlag(item, "isFC"), JsonFlag(item, "isPM")));
        // A flag counts only when it is present and literally true; a missing flag, false or any
        // other kind counts as false.
        bool JsonFlag(JsonElement element, string name) => element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.True;
        return ledger;
    }

    internal static string ReadSnapshotText(string file)
    {
        using FileStream stream = new(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using StreamReader reader = new(stream);
        return reader.ReadToEnd();
    }

    internal static bool ReloadConstants()
    {
        FileInfo file = new(Path.Combine(AppearanceStore.Root, "const.json"));
        // Returns false when the file is absent or its write time equals the stamp, so a repeated
        // call costs only a file check.
        if (!file.Exists || file.LastWriteTimeUtc.Ticks == _constantsStamp) return false;
        Dictionary<string, double> source = JsonSerializer.Deserialize<Dictionary<string, double>>(File.ReadAllText(file.FullName));
        Dictionary<string, double> values = new(StringComparer.Ordinal);
        foreach (KeyValuePair<string, double> item in source)
            if (double.IsFinite(item.Value) && item.Value > 0 && item.Key.Contains('|')) values[item.Key] = item.Value;
        _constants = values;
        _constantsStamp = file.LastWriteTimeUtc.Ticks;
        ConstantRevision++;
        return true;
    }

    /// <summary>Keeps newly exposed charts rateable without overwriting the reviewed catalogue.</summary>
    internal static void AddMissingConstants(IEnumerable<(ChartId Chart, int Constant)> charts)
    {
        // Works on a copy; TryAdd never replaces a constant that is already present.
        Dictionary<string, double> values = new(_constants, StringComparer.Ordinal);
        foreach ((ChartId chart, int constant) in charts)
            if (chart.IsValid && constant > 0) values.TryAdd(chart.StorageKey, constant);
        // No new keys means there is nothing to write.
        if (values.Count == _constants.Count) return;

        string file = Path.Combine(AppearanceStore.Root, "const.json");
        AtomicWrite(file, JsonSerializer.Serialize(values, AppearanceStore.JsonOptions));
        _constants = values;
        // Stamping with the file's new write time keeps ReloadConstants from reading back what was
        // just written.
        _constantsStamp = File.GetLastWriteTimeUtc(file).Ticks;
        ConstantRevision++;
    }

    internal static void PublishGame(ScoreLedger ledger, bool announce, bool persist = true)
    {
        // Charts without a constant are left out of rated, and so out of the summary and the
        // snapshot.
        RatedChart[] rated = ledger.Rate(_constants);
        // Titles and pack backgrounds are earned from the same bests the rating uses.
        SongTitles.Publish(ledger.Bests);
        PackBackgrounds.Publish(ledger.Bests);
        CollectibleArchive.Reconcile();
        List<ChartRating> best = rated.Select(chart => new ChartRating
        {
            SongId = chart.Best.Chart.SongId,
            Difficulty = chart.Best.Chart.Difficulty,
            Score = chart.Best.Score,
            PaceValue = chart.Best.Dive,
            Constant = chart.Constant,
            Rating = chart.Rating,
            IsClear = chart.Best.Clear,
            IsFC = chart.Best.FullLink,
            IsPM = chart.Best.PerfectDive,
        }).ToList();
        RatingSummary summary = RatingPolicy.Summarize(rated.Select(chart => chart.Rating));
        string name = AppearanceStore.Current.State.Name;
        lock (Gate)
        {
            // The change is measured from the previous rating before it is overwritten below, and
            // only once a first rating exists, so the first publish reports no change.
            if (announce && Plugin.FirstRatingReady) Plugin.SetRatingDelta(Plugin.PlayerRating, summary.Potential);
            Plugin.PlayerName = name;
            Plugin.PlayerRating = summary.Potential;
            Plugin.ChartRatings = best;
            Plugin.FirstRatingReady = true;
        }
        // The rated order, highest rating first, is kept in the snapshot and in the text files.
        if (persist) QueueSave(Serialize(best, name, summary.Potential));
    }

    internal static string Serialize(List<ChartRating> charts, string name, double rating)
    {
        // dive is the JSON name for PaceValue; the other names come from the property names under
        // JsonOptions.
        var payload = new
        {
            version = 1,
            updatedAt = DateTimeOffset.Now,
            name,
            rating,
            charts = charts.Select(chart => new
            {
                chart.SongId,
                chart.Difficulty,
                chart.Score,
                chart.Constant,
                dive = chart.PaceValue,
                chart.Rating,
                chart.IsClear,
                chart.IsFC,
                chart.IsPM,
                grade = ChartBadge.Grade(chart.Score),
                clear = ChartBadge.Clear(chart),
            }),
        };
        return JsonSerializer.Serialize(payload, AppearanceStore.JsonOptions);
    }

    /// <summary>
    /// After a failed save, the last snapshot is queued again at most once every 5000 ms.
    /// </summary>
    internal static void RetrySave()
    {
        // Runs only while the last save has failed.
        if (LastSaveError == null || Environment.TickCount64 < _nextRetry) return;
        _nextRetry = Environment.TickCount64 + 5000;
        lock (DiskGate) if (_lastJson != null) QueueSave(_lastJson);
    }

    internal static void QueueSave(string json)
    {
        lock (DiskGate)
        {
            // _lastJson outlives the write, so RetrySave can resend it.
            _lastJson = json;
            _pendingJson = json;
            // A running writer picks up _pendingJson on its next pass, so no second worker starts.
            if (_writerActive) return;
            _writerActive = true;
            ThreadPool.QueueUserWorkItem(_ => WritePending());
        }
    }

    private static void WritePending()
    {
        for (;;)
        {
            // Each write first waits for presentation to be idle, then takes the pending JSON.
            PresentationState.WaitForIdle();
            string json;
            lock (DiskGate)
            {
                json = _pendingJson;
                _pendingJson = null;
                // The writer ends only after finding nothing pending under the lock. A racing
                // QueueSave either sets _pendingJson before this check or sees _writerActive false
                // and starts a new worker.
                if (json == null)
                {
                    _writerActive = false;
                    // Wakes any Flush callers waiting on DiskGate.
                    Monitor.PulseAll(DiskGate);
                    return;
                }
            }
            try
            {
                AtomicWrite(Path.Combine(AppearanceStore.Root, "scores-data.json"), json);
                using JsonDocument document = JsonDocument.Parse(json);
                // Each line reads songId | difficulty | score | rating, with the rating to six
                // decimals; a rating of 10.1234567 is written as 10.123457.
                string[] lines = document.RootElement.GetProperty("charts").EnumerateArray()
                    .Select(chart => chart.GetProperty("songId").GetString() + " | " + chart.GetProperty("difficulty").GetString() +
                        " | " + chart.GetProperty("score").GetUInt64().ToString(System.Globalization.CultureInfo.InvariantCulture) +
                        " | " + chart.GetProperty("rating").GetDouble().ToString("F6", System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                AtomicWrite(Path.Combine(AppearanceStore.Root, "scores.txt"), string.Join(Environment.NewLine, lines));
                // Charts are already in rating order, so the first 30 lines are the thirty
                // highest.
                AtomicWrite(Path.Combine(AppearanceStore.Root, "b30.txt"), string.Join(Environment.NewLine, lines.Take(30)));
                LastSaveError = null;
                WrittenSnapshots++;
            }
            catch (Exception ex)
            {
                // The loop keeps running after a failure, so a newer pending snapshot is still
                // written; RetrySave re-queues the failed one.
                LastSaveError = ex.Message;
                Plugin.Logger.LogWarning("[Scores] 成绩快照保存失败：" + ex.Message);
            }
        }
    }

    /// <summary>Bounded exit boundary; if the disk stalls, do not make process shutdown wait forever.</summary>
    internal static bool Flush(int milliseconds)
    {
        long deadline = Environment.TickCount64 + milliseconds;
        lock (DiskGate)
        {
            while (_writerActive)
            {
                // Recomputed on each pass, because Monitor.Wait can wake early on PulseAll.
                int remaining = (int)Math.Max(0, deadline - Environment.TickCount64);
                if (remaining == 0) return false;
                // Monitor.Wait releases DiskGate, so the writer can finish and pulse.
                Monitor.Wait(DiskGate, remaining);
            }
            // True only when the writer is idle and the last write succeeded.
            return LastSaveError == null;
        }
    }

    internal static void AtomicWrite(string destination, string content)
    {
        // A unique temp name beside the destination keeps the move within one folder and keeps
        // concurrent writers from sharing a temp file.
        string temp = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // The finally removes the temp file if writing or moving failed; after a successful move
        // the temp file no longer exists.
        try
        {
            File.WriteAllText(temp, content);
            for (int attempt = 0; ; attempt++)
            {
                // The destination is overwritten. An IOException, or an access error while the
                // destination exists, is retried after 5, 10, 20, 40, 80, 160, 200 and 200 ms,
                // nine tries in all, before the exception escapes.
                try { File.Move(temp, destination, true); return; }
                catch (IOException) when (attempt < 8) { Thread.Sleep(Math.Min(200, 5 << attempt)); }
                catch (UnauthorizedAccessException) when (attempt < 8 && File.Exists(destination))
                { Thread.Sleep(Math.Min(200, 5 << attempt)); }
            }
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}

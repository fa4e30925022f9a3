/*
 * Holds the set of unlocked song titles and pack backgrounds as a snapshot that readers take
 * without locking. Changes are made by building a new snapshot under Gate. Initialize loads
 * collectibles.json and falls back to the .bak copy. If both fail, it stops all saving so the
 * unreadable file is kept. Reconcile only adds newly earned grants and never removes any. Saves
 * run on one thread-pool worker that always writes the latest snapshot, main file first and backup
 * second. RetrySave resubmits after a failure, and Flush waits for the worker to finish.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace DorraVik;

internal static class CollectibleArchive
{
    /// <summary>
    /// Guards _pending, _lastRequested and _writing, and the publishing of new snapshots. It is
    /// also the monitor Flush waits on.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Set to false when neither file can be read. QueueSave then drops every save so the
    /// unreadable archive is not replaced.
    /// </summary>
    private static bool _writable = true;
    private sealed record TitleGrant(string SongId, string Tier);
    private sealed record BackgroundGrant(string PackId, string Tier);
    private sealed record Snapshot(HashSet<(string Song, string Tier)> Titles, HashSet<(string Pack, string Tier)> Backgrounds);
    /// <summary>
    /// Swapped whole and not changed by this class after publication. Readers using Volatile.Read
    /// therefore see a matched pair of sets.
    /// </summary>
    private static Snapshot _current = new(new(), new());
    private sealed record PendingSave(Snapshot Data, string Root);
    /// <summary>
    /// _pending is the next job for the worker and is cleared when taken. _lastRequested keeps the
    /// latest snapshot so RetrySave can resubmit it after a failed write.
    /// </summary>
    private static PendingSave? _pending, _lastRequested;
    private static bool _writing;
    /// <summary>
    /// _revision goes up on every published snapshot. _nextRetry is a TickCount64 deadline for
    /// RetrySave.
    /// </summary>
    private static long _revision, _nextRetry;
    internal static long Revision => Interlocked.Read(ref _revision);
    internal static string? LastSaveError { get; private set; }
    internal static bool HasTitle(string id, string tier) => Volatile.Read(ref _current).Titles.Contains((id, tier));
    internal static bool HasBackground(string id, string tier) => Volatile.Read(ref _current).Backgrounds.Contains((id, tier));
    internal static IEnumerable<(string SongId, string Tier)> Titles => Volatile.Read(ref _current).Titles;

    /// <summary>
    /// Throws on a missing property, a version other than 1, a blank id or a tier outside the
    /// allowed names. Any throw makes Initialize try the backup. Duplicate entries collapse in the
    /// sets.
    /// </summary>
    private static Snapshot Read(string path)
    {
        using var document = JsonDocument.Parse(RatingRepository.ReadSnapshotText(path));
        var root = document.RootElement;
        if (root.GetProperty("version").GetInt32() != 1)
            throw new InvalidDataException("Unsupported collectible archive version");
        var titles = new HashSet<(string, string)>();
        var backgrounds = new HashSet<(string, string)>();
        foreach (var item in root.GetProperty("titles").EnumerateArray())
        {
            var grant = JsonSerializer.Deserialize<TitleGrant>(item, AppearanceStore.JsonOptions);
            if (grant is null || string.IsNullOrWhiteSpace(grant.SongId)
                || grant.Tier is not ("gold" or "rainbow"))
                throw new InvalidDataException("Invalid title grant");
            titles.Add((grant.SongId, grant.Tier));
        }
        foreach (var item in root.GetProperty("backgrounds").EnumerateArray())
        {
            var grant = JsonSerializer.Deserialize<BackgroundGrant>(item, AppearanceStore.JsonOptions);
            if (grant is null || string.IsNullOrWhiteSpace(grant.PackId)
                || grant.Tier is not ("static" or "flow" or "prism"))
                throw new InvalidDataException("Invalid background grant");
            backgrounds.Add((grant.PackId, grant.Tier));
        }
        return new Snapshot(titles, backgrounds);
    }

    internal static void Initialize()
    {
        // Waits up to 5 s for an earlier writer. If the writer is still running, this throws
        // instead of resetting state under it. A false result caused only by a save error
        // continues, because the writer is idle.
        if (!Flush(5_000))
        {
            lock (Gate)
                if (_writing) throw new IOException("Collectible writer is still active");
        }
        _writable = true;
        LastSaveError = null;
        _pending = _lastRequested = null;
        _nextRetry = 0;
        string path = Path.Combine(AppearanceStore.Root, "collectibles.json");
        var snapshot = new Snapshot(new(), new());
        bool restored = false;
        // When neither file exists, this starts empty and writes nothing until something is
        // earned.
        if (File.Exists(path) || File.Exists(path + ".bak"))
        {
            try { snapshot = Read(path); }
            catch (System.Exception ex)
            {
                try
                {
                    snapshot = Read(path + ".bak");
                    restored = true;
                    Plugin.Logger.LogWarning("[Collections] 已从备份恢复收藏品解锁记录");
                }
                catch
                {
                    _writable = false;
                    // Only the main file's error is kept, not the backup's.
                    LastSaveError = ex.Message;
                    Plugin.Logger.LogWarning($"[Collections] 保留无法读取的收藏品档案：{ex.Message}");
                }
            }
        }
        Volatile.Write(ref _current, snapshot);
        Interlocked.Increment(ref _revision);
        // Rewrites both files from the backup so the damaged main file is repaired.
        if (restored) QueueSave(snapshot);
    }

    private static System.DateTime _nextWarning;
    internal static void Reconcile()
    {
        try { ReconcileCore(); }
        catch (System.Exception ex)
        {
            // Limits the warning to one per 30 seconds; other failures in between are silently
            // dropped.
            if (System.DateTime.UtcNow < _nextWarning) return;
            _nextWarning = System.DateTime.UtcNow.AddSeconds(30);
            Plugin.Logger.LogWarning($"[Collections] 等待收藏品资料：{ex.Message}");
        }
    }

    private static void ReconcileCore()
    {
        // Does nothing during gameplay or before story progress exists.
        if (PresentationState.Gameplay || StoryProgress.Current is null) return;
        var nowTitles = SongTitles.Earned().ToArray();
        var nowBackgrounds = PackBackgrounds.Earned().ToArray();
        Snapshot? next = null;
        lock (Gate)
        {
            var old = Volatile.Read(ref _current);
            foreach (var item in nowTitles)
            {
                if (old.Titles.Contains(item)) continue;
                // Copy on write: a copy is made only at the first new grant. If nothing is new,
                // next stays null and nothing is published or saved. For example, with 3 stored
                // titles and the same 3 earned, this returns; with one more earned, a copy with 4
                // titles is published.
                next ??= new Snapshot(new(old.Titles), new(old.Backgrounds));
                next.Titles.Add(item);
            }
            foreach (var item in nowBackgrounds)
            {
                if (old.Backgrounds.Contains(item)) continue;
                next ??= new Snapshot(new(old.Titles), new(old.Backgrounds));
                next.Backgrounds.Add(item);
            }
            if (next is null) return;
            Volatile.Write(ref _current, next);
            Interlocked.Increment(ref _revision);
        }
        QueueSave(next);
    }

    private static void QueueSave(Snapshot snapshot)
    {
        lock (Gate)
        {
            if (!_writable) return;
            // Replaces any queued job, so the worker writes only the newest snapshot. The root
            // folder is captured at queue time.
            _pending = _lastRequested = new(snapshot, AppearanceStore.Root);
            // A running worker will pick this job up on its next loop.
            if (_writing) return;
            _writing = true;
            ThreadPool.QueueUserWorkItem(_ => WritePending());
        }
    }

    private static void WritePending()
    {
        while (true)
        {
            // Writing waits until presentation is idle, before taking a job and again before each
            // file.
            PresentationState.WaitForIdle();
            PendingSave? job;
            lock (Gate)
            {
                job = _pending;
                _pending = null;
                if (job is null)
                {
                    // Clearing _writing and pulsing under the lock wakes Flush waiters.
                    _writing = false;
                    Monitor.PulseAll(Gate);
                    break;
                }
            }
            try
            {
                // Ordinal sorting makes the same set always produce the same text.
                string text = JsonSerializer.Serialize(new
                {
                    version = 1,
                    titles = job.Data.Titles.OrderBy(x => x.Song, StringComparer.Ordinal).ThenBy(x => x.Tier, StringComparer.Ordinal)
                        .Select(x => new TitleGrant(x.Song, x.Tier)),
                    backgrounds = job.Data.Backgrounds.OrderBy(x => x.Pack, StringComparer.Ordinal).ThenBy(x => x.Tier, StringComparer.Ordinal)
                        .Select(x => new BackgroundGrant(x.Pack, x.Tier))
                }, AppearanceStore.JsonOptions);
                string file = Path.Combine(job.Root, "collectibles.json");
                PresentationState.WaitForIdle();
                // The main file is written before the backup. If the backup write fails, the main
                // file already holds the new data and LastSaveError is set.
                RatingRepository.AtomicWrite(file, text);
                PresentationState.WaitForIdle();
                RatingRepository.AtomicWrite(file + ".bak", text);
                LastSaveError = null;
            }
            catch (System.Exception ex)
            {
                // A failure does not end the loop; a newer pending job is still tried.
                LastSaveError = ex.Message;
                Plugin.Logger.LogWarning($"[Collections] 收藏品解锁记录保存失败：{ex.Message}");
            }
        }
    }

    internal static void RetrySave()
    {
        // Acts only after a failed save, and at most once per 5 seconds.
        if (!_writable || LastSaveError is null || System.Environment.TickCount64 < _nextRetry) return;
        _nextRetry = System.Environment.TickCount64 + 5_000;
        lock (Gate)
        {
            // Skips when a worker is already running, since that worker will set LastSaveError
            // again.
            if (_writing || _lastRequested is null) return;
            _pending = _lastRequested;
            _writing = true;
            ThreadPool.QueueUserWorkItem(_ => WritePending());
        }
    }

    internal static bool Flush(int milliseconds)
    {
        long deadline = System.Environment.TickCount64 + milliseconds;
        lock (Gate)
        {
            // Monitor.Wait releases Gate so the worker can clear _writing. The remaining time is
            // worked out again on each wake: with 5000 ms and a wake after 3200 ms, it waits 1800
            // ms more.
            while (_writing)
            {
                int wait = (int)System.Math.Max(0, deadline - System.Environment.TickCount64);
                if (wait == 0) return false;
                Monitor.Wait(Gate, wait);
            }
            // True only when the worker is idle and the last save succeeded or none failed.
            return LastSaveError is null;
        }
    }
}

using BepInEx;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime.Injection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Diagnostics;
using UnityEngine.SceneManagement;
using System;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Linq;
using System.Threading;
using System.Drawing;
using System.Reflection;
using System.Collections;
using UnityEngine.UI;
using System.IO;
using System.Diagnostics;
using System.IO.Compression;
using TMPro;
using ifapp.Game.Data;
using ifapp.Game.Scenes;
using Manager = _K._NH;
using ifapp.Game.Common;
using Color = UnityEngine.Color;
using File = System.IO.File;
using DorraVik.Core;
using FileMode = System.IO.FileMode;
using Process = System.Diagnostics.Process;

namespace DorraVik;

static class RatingRepository
{
    internal static readonly object Gate = new();
    private static Dictionary<string, double> _constants = new(StringComparer.Ordinal);
    private static string _pendingJson;
    private static readonly object DiskGate = new();
    private static bool _writerActive;
    private static long _constantsStamp;

    internal static IReadOnlyDictionary<string, double> Constants => _constants;
    internal static int ConstantRevision { get; private set; }
    internal static string LastSaveError { get; private set; }
    internal static long WrittenSnapshots { get; private set; }

    internal static void Initialize()
    {
        ReloadConstants();
        string file = Path.Combine(AppearanceStore.Root, "scores-data.json");
        if (!File.Exists(file)) return;
        try
        {
            ScoreLedger cached = ReadCache(ReadSnapshotText(file));
            // A restored cache is published without announcing a delta and without writing it back
            // to disk.
            Publish(cached, false, false);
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
        if (document.RootElement.GetProperty("version").GetInt32() != 1)
            throw new InvalidDataException("不支持的成绩快照版本");
        foreach (JsonElement item in document.RootElement.GetProperty("charts").EnumerateArray())
            ledger.Observe(new PlayRecord(new ChartId(item.GetProperty("songId").ToString(), item.GetProperty("difficulty").GetString()),
                item.GetProperty("score").GetUInt64(), item.GetProperty("dive").GetInt32(),
                JsonFlag(item, "isClear"), JsonFlag(item, "isFC"), JsonFlag(item, "isPM")));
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
        // Unchanged write time means no reload. The stamp also stops a file this class just wrote
        // from being read back as new.
        if (!file.Exists || file.LastWriteTimeUtc.Ticks == _constantsStamp) return false;
        Dictionary<string, double> source = JsonSerializer.Deserialize<Dictionary<string, double>>(File.ReadAllText(file.FullName));
        Dictionary<string, double> values = new(StringComparer.Ordinal);
        foreach (KeyValuePair<string, double> item in source)
            if (double.IsFinite(item.Value) && item.Value > 0 && item.Key.Contains('|')) values[item.Key] = item.Value;
        // The dictionary is replaced, never mutated, so readers holding the old reference keep a
        // consistent map.
        _constants = values;
        _constantsStamp = file.LastWriteTimeUtc.Ticks;
        ConstantRevision++;
        return true;
    }

    /// <summary>Keeps newly exposed charts rateable without overwriting the reviewed catalogue.</summary>
    internal static void AddMissingConstants(IEnumerable<(ChartId Chart, int Constant)> charts)
    {
        // The copy is filled with TryAdd, so existing constants always win; only absent charts get
        // the game's own rating.
        Dictionary<string, double> values = new(_constants, StringComparer.Ordinal);
        foreach ((ChartId chart, int constant) in charts)
            if (chart.IsValid && constant > 0) values.TryAdd(chart.StorageKey, constant);
        // Nothing new was added, so the file on disk is left untouched.
        if (values.Count == _constants.Count) return;

        string file = Path.Combine(AppearanceStore.Root, "const.json");
        AtomicWrite(file, JsonSerializer.Serialize(values, AppearanceStore.JsonOptions));
        _constants = values;
        // Record the stamp of our own write so the next ReloadConstants poll does not reload it.
        _constantsStamp = File.GetLastWriteTimeUtc(file).Ticks;
        ConstantRevision++;
    }

    internal static void Publish(ScoreLedger ledger, bool announce, bool persist = true)
    {
        RatedChart[] rated = ledger.Rate(_constants);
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
            // A delta needs a prior rating, so the very first publish never reports one.
            if (announce && Plugin.FirstRatingReady) Plugin.SetRatingDelta(Plugin.PlayerRating, summary.Potential);
            Plugin.PlayerName = name;
            Plugin.PlayerRating = summary.Potential;
            Plugin.ChartRatings = best;
            Plugin.FirstRatingReady = true;
        }
        if (persist) QueueSave(Serialize(best, name, summary.Potential));
    }

    internal static string Serialize(List<ChartRating> charts, string name, double rating)
    {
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

    internal static void QueueSave(string json)
    {
        lock (DiskGate)
        {
            // Only the newest snapshot matters; a pending older one is overwritten, never queued.
            _pendingJson = json;
            // At most one writer runs. It drains _pendingJson until empty, so a new value set here
            // is still written.
            if (_writerActive) return;
            _writerActive = true;
            ThreadPool.QueueUserWorkItem(_ => WritePending());
        }
    }

    private static void WritePending()
    {
        for (;;)
        {
            // Disk work waits until the game is idle, so saves never run during gameplay.
            PresentationState.WaitForIdle();
            string json;
            lock (DiskGate)
            {
                json = _pendingJson;
                _pendingJson = null;
                if (json == null)
                {
                    // Cleared inside the same lock that QueueSave checks, so a snapshot queued
                    // after this point starts a fresh writer.
                    _writerActive = false;
                    // Wakes any Flush waiting for the writer to finish.
                    Monitor.PulseAll(DiskGate);
                    return;
                }
            }
            try
            {
                AtomicWrite(Path.Combine(AppearanceStore.Root, "scores-data.json"), json);
                using JsonDocument document = JsonDocument.Parse(json);
                string[] lines = document.RootElement.GetProperty("charts").EnumerateArray()
                    .Select(chart => chart.GetProperty("songId").GetString() + " | " + chart.GetProperty("difficulty").GetString() +
                        " | " + chart.GetProperty("score").GetUInt64().ToString(System.Globalization.CultureInfo.InvariantCulture) +
                        " | " + chart.GetProperty("rating").GetDouble().ToString("F6", System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                AtomicWrite(Path.Combine(AppearanceStore.Root, "scores.txt"), string.Join(Environment.NewLine, lines));
                // Lines keep the order of the charts array, so b30 holds the first 30 of that
                // order.
                AtomicWrite(Path.Combine(AppearanceStore.Root, "b30.txt"), string.Join(Environment.NewLine, lines.Take(30)));
                LastSaveError = null;
                WrittenSnapshots++;
            }
            catch (Exception ex)
            {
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
                // Clamped at zero so an expired deadline returns false instead of passing a
                // negative timeout to Wait.
                int remaining = (int)Math.Max(0, deadline - Environment.TickCount64);
                if (remaining == 0) return false;
                Monitor.Wait(DiskGate, remaining);
            }
            // True only if the writer drained and its last write succeeded.
            return LastSaveError == null;
        }
    }

    internal static void AtomicWrite(string destination, string content)
    {
        // A unique temp name lets concurrent writes to the same destination never share a temp
        // file.
        string temp = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, content);
            for (int attempt = 0; ; attempt++)
            {
                // Retried up to 8 times with backoff 5, 10, 20, 40, 80, 160, 200, 200 ms, covering
                // brief locks held by readers. Access-denied is retried only when the destination
                // already exists.
                try { File.Move(temp, destination, true); return; }
                catch (IOException) when (attempt < 8) { Thread.Sleep(Math.Min(200, 5 << attempt)); }
                catch (UnauthorizedAccessException) when (attempt < 8 && File.Exists(destination))
                { Thread.Sleep(Math.Min(200, 5 << attempt)); }
            }
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}

public sealed class RatingRuntime : MonoBehaviour
{
    private ScoreLedger _ledger = new();
    private readonly HotkeyTracker _keys = new();
    private readonly Dictionary<ushort, string> _songIds = new();
    private int _constantRevision = -1;
    private GameResultsV4 _source;
    private long _sourceVersion = long.MinValue;
    private int _cursor, _count;
    private long _nextPoll, _nextConfig;
    private long _nextLocate, _nextScene;
    private int _sceneStamp, _locateRetries;
    private bool _scanning, _confirmed, _catalogLoaded;
    private bool _wasPlaying;
    private ResultsScene _results;
    private SongSelectScene _selection;
    private DateTime _nextWarning;
    private static readonly Func<int, bool> KeyDown = key => (GetAsyncKeyState(key) & 0x8000) != 0;
    private static readonly uint ProcessId = (uint)Environment.ProcessId;

    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    public RatingRuntime(nint pointer) : base(pointer) { }

    public void Update()
    {
        long now = Environment.TickCount64;
        try
        {
            if (now >= _nextScene)
            {
                _nextScene = now + 100;
                ObserveScenes(now);
            }
            int keys = _keys.Update(AppearanceStore.Current.Hotkeys, allowRepeats: true, KeyDown);
            if (keys != 0)
            {
                // Hotkeys come from a global key state, so they are ignored unless this process
                // owns the foreground window.
                GetWindowThreadProcessId(GetForegroundWindow(), out uint foregroundProcess);
                if (foregroundProcess != ProcessId) keys = 0;
            }
            if ((keys & 1) != 0) AppearanceHost.OpenEditor();
            if ((keys & 2) != 0) Plugin.OverlayManuallyHidden = !Plugin.OverlayManuallyHidden;
            if ((keys & 4) != 0) Plugin.QueueExport();
            // During play nothing else runs; polling resumes immediately once play ends.
            if (PresentationState.Gameplay)
            {
                _wasPlaying = true;
                return;
            }
            if (_wasPlaying)
            {
                _wasPlaying = false;
                _nextPoll = 0;
                _nextConfig = 0;
            }
            if (now >= _nextConfig)
            {
                _nextConfig = now + 1000;
                AppearanceStore.Poll();
                // Republish with new constants only after the game data has been checked and while
                // no scan is mid-way, so a half-read ledger is never published.
                if (RatingRepository.ReloadConstants() && _confirmed && !_scanning)
                    RatingRepository.Publish(_ledger, false);
            }
            if (_scanning) ReadChunk();
            else if (now >= _nextPoll) { _nextPoll = now + 250; BeginRead(); }
        }
        catch (Exception ex)
        {
            // Any failure drops the current scan and forces a full re-read after a one second
            // pause. Warnings are limited to one every 10 seconds.
            _scanning = false;
            _sourceVersion = long.MinValue;
            _nextPoll = now + 1000;
            if (DateTime.UtcNow >= _nextWarning)
            {
                _nextWarning = DateTime.UtcNow.AddSeconds(10);
                Plugin.Logger.LogWarning("[Runtime] 等待游戏数据：" + ex.GetType().Name + ": " + ex.Message);
            }
        }
    }

    [HideFromIl2Cpp]
    private void ObserveScenes(long now)
    {
        GameScene game = GameScene._xn;
        bool gameplay = game != null && game.isActiveAndEnabled;
        bool results = _results != null && _results.isActiveAndEnabled || gameplay && game._lN == GameScene._nB.Result;
        // Gameplay that is not showing results needs no scene search, so the costlier lookups are
        // skipped.
        if (gameplay && !results)
        {
            PresentationState.Observe(true, false, false);
            return;
        }
        if (now >= _nextLocate)
        {
            _nextLocate = now + 250;
            // A cheap hash of loaded scene handles and states. When it changes, cached scene
            // references are dropped and up to 4 lookups are retried over the next polls.
            int stamp = 17;
            for (int index = 0; index < SceneManager.sceneCount; index++)
            {
                var scene = SceneManager.GetSceneAt(index);
                stamp = stamp * 31 + (int)scene.handle * 2 + (scene.isLoaded ? 1 : 0);
            }
            if (stamp != _sceneStamp) { _sceneStamp = stamp; _results = null; _selection = null; _locateRetries = 4; }
            if (_locateRetries > 0)
            {
                _locateRetries--;
                if (_results == null) _results = FindObjectOfType<ResultsScene>(true);
                if (_selection == null) _selection = FindObjectOfType<SongSelectScene>(true);
            }
        }
        // Recomputed because the lookup above may have just found the results scene.
        results = _results != null && _results.isActiveAndEnabled || gameplay && game._lN == GameScene._nB.Result;
        PresentationState.Observe(gameplay, results,
            _selection != null && _selection.isActiveAndEnabled);
    }

    [HideFromIl2Cpp]
    private void BeginRead()
    {
        Manager manager = Manager._CEb;
        if (manager == null) return;
        GameResultsV4 source = manager._vNA();
        if (source == null) return;

        // Catalogue constants are merged only once per session, after song data first becomes
        // available.
        if (!_catalogLoaded)
        {
            SongData data = manager._VNA()?._oLA();
            if (data != null)
            {
                List<(ChartId Chart, int Constant)> charts = new();
                var songs = data.allSongInfo;
                if (songs != null)
                    for (int song = 0; song < songs.Length; song++)
                        if (songs[song] is { } info && info.ChartInfos is { } infos)
                        {
                            string songId = info.Id.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                            for (int chart = 0; chart < infos.Length; chart++)
                                if (infos[chart] is { Available: true } chartInfo)
                                    charts.Add((new ChartId(songId, chartInfo.Difficulty.ToString()), chartInfo.Rating));
                        }
                RatingRepository.AddMissingConstants(charts);
                _catalogLoaded = true;
            }
        }

        long version = source.GetUpdateId();
        int count = source.history?.Length ?? 0;
        bool replaced = _source == null || _source.Pointer != source.Pointer;
        // Nothing changed since the last pass: same source object, same update id, same history
        // length and same constants revision, so skip the rescan.
        if (!replaced && version == _sourceVersion && count == _count && _constantRevision == RatingRepository.ConstantRevision)
            return;
        // A new source, a shorter history, or a changed update id at the same length means earlier
        // entries may differ, so the ledger is rebuilt from zero. Only pure growth resumes from
        // the previous count.
        bool rollback = replaced || count < _count || (count == _count && version != _sourceVersion);
        _source = source;
        _sourceVersion = version;
        if (rollback)
        {
            _ledger = new();
            _cursor = 0;
        }
        else _cursor = _count;
        _count = count;
        _scanning = true;

        // Highscores are observed in full on every read. The ledger keeps a best per chart, so
        // seeing them again each pass costs nothing in correctness.
        var high = source.highscores;
        if (high != null)
            foreach (var pair in high) Observe(pair.Value);
        ReadChunk();
    }

    [HideFromIl2Cpp]
    private void ReadChunk()
    {
        var history = _source.history;
        if (history == null) { FinishRead(); return; }
        var buffer = history.RawBuffer;
        // The cursor never runs past the count taken in BeginRead, even if history grows mid-scan;
        // new entries are picked up by the next poll.
        int declared = Math.Min(_count, history.Length);
        // Throwing lands in Update's catch, which resets the scan and the source version so the
        // next attempt starts from scratch.
        if (buffer == null || buffer.Length < declared)
            throw new InvalidOperationException("游戏历史缓冲区尚未准备完成");
        long budget = Stopwatch.GetTimestamp();
        // At most 512 records per frame, and the loop also stops after about 2 ms, so long
        // histories are spread over many frames. Example: 3000 entries take at least 6 frames.
        int limit = Math.Min(declared, _cursor + 512);
        while (_cursor < limit)
        {
            Observe(buffer[_cursor++]);
            if ((Stopwatch.GetTimestamp() - budget) * 1000.0 / Stopwatch.Frequency >= 2) break;
        }
        if (_cursor >= declared) FinishRead();
    }

    [HideFromIl2Cpp]
    private void Observe(GameResultV4 value)
    {
        if (!_songIds.TryGetValue(value.SongId.Value, out string songId))
            _songIds[value.SongId.Value] = songId = value.SongId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);

        string difficulty = value.Difficulty switch
        {
            ChartDifficultyFlag.Minimal => "Minimal",
            ChartDifficultyFlag.Evolved => "Evolved",
            ChartDifficultyFlag.Ultimate => "Ultimate",
            ChartDifficultyFlag.Forbidden => "Forbidden",
            _ => "",
        };

        _ledger.Observe(new PlayRecord(new ChartId(songId, difficulty), value.PlayerScore,
            value.CalculatedPaceValue, value.Lamp == GameResultLamp.FullCombo || (int)value.CalculatedResultClear >= 2,
            (int)value.CalculatedResultClear >= 3, value.CalculatedResultClear == GameResultClear.PURE));
    }

    [HideFromIl2Cpp]
    private void FinishRead()
    {
        _scanning = false;
        _constantRevision = RatingRepository.ConstantRevision;
        // The rating change is announced only after the first full check, and only on the results
        // screen. The cached snapshot and the first scan stay silent.
        RatingRepository.Publish(_ledger, _confirmed && PresentationState.AtResults);
        if (!_confirmed)
            Plugin.Logger.LogInfo("[Scores] 游戏成绩已校验：" + _ledger.Count + " 张谱面，PTT " +
                Plugin.PlayerRating.ToString("F6", System.Globalization.CultureInfo.InvariantCulture));
        _confirmed = true;
    }

    /// <summary>
    /// The flush is bounded at 1.5 s so a stalled disk cannot hold up quitting.
    /// </summary>
    public void OnApplicationQuit() { PresentationState.Shutdown(); DesktopOverlay.Stop(); AppearanceHost.Stop(); RatingRepository.Flush(1500); }
    public void OnDestroy() { PresentationState.Shutdown(); DesktopOverlay.Stop(); }
}

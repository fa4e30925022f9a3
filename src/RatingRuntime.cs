/*
 * A MonoBehaviour that runs every frame tracks which game screen is showing, handles global
 * hotkeys, and reads the game's result history into a score ledger and a detailed play-history
 * ledger, which it publishes to RatingRepository and PlayHistoryStore. Work is throttled by
 * tick-count deadlines: scenes every 100 ms, config every second, history polls every 250 ms and
 * story unlocks every 5 s. History reading pauses entirely during gameplay. A scan is spread
 * across frames: BeginRead chooses between a full rebuild and resuming from the last count,
 * ReadChunk consumes bounded slices, and FinishRead publishes the result. SongInfoCache and
 * SongLocalization turn song ids into display titles, artists and base names from JSON files under
 * AppearanceStore.Root.
 */
using DorraVik.Core;
using Il2CppInterop.Runtime.Attributes;
using UnityEngine;
using UnityEngine.SceneManagement;
using ifapp.Game;
using ifapp.Game.Data;
using ifapp.Game.Scenes;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace DorraVik;

public sealed class RatingRuntime : MonoBehaviour
{
    /// <summary>
    /// GetAsyncKeyState sets the high bit (0x8000) while the key is held down, so this tests only
    /// the current state and ignores the low bit.
    /// </summary>
    private static readonly Func<int, bool> KeyDown = key => (GetAsyncKeyState(key) & 0x8000) != 0;
    /// <summary>
    /// Cached once so that hotkey presses can be compared with the process that owns the foreground
    /// window.
    /// </summary>
    private static readonly uint ProcessId = (uint)Environment.ProcessId;
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
    private ScoreLedger _ledger = new();
    private PlayHistoryLedger _playHistory = new();
    private GameResultsV4? _source;
    /// <summary>
    /// _cursor is the next history index to read, and _count is the history length captured when
    /// the scan started.
    /// </summary>
    private int _cursor;
    private int _count;
    private long _nextPoll;
    private long _nextConfig;
    private long _nextLocate;
    private long _nextScene;
    private int _sceneStamp;
    private int _locateRetries;
    private int _constantRevision = -1;
    /// <summary>
    /// long.MinValue is a sentinel meaning "no completed read", which forces BeginRead into a full
    /// rebuild.
    /// </summary>
    private long _sourceVersion = long.MinValue;
    private bool _scanning;
    /// <summary>
    /// Set after the first completed scan. Until then, publishes are never flagged as happening at
    /// results and the verification log line is written.
    /// </summary>
    private bool _confirmed;
    private bool _catalogLoaded;
    private bool _wasPlaying;
    private ResultsScene? _results;
    private SongSelectScene? _selection;
    private DateTime _nextWarning;
    private readonly HotkeyTracker _keys = new();
    /// <summary>
    /// Memoizes the invariant-culture string for each numeric song id, so long histories don't
    /// allocate a string per entry.
    /// </summary>
    private readonly Dictionary<ushort, string> _songIds = [];
    private long _nextStory;
    private DateTime _nextStoryWarning;

    public RatingRuntime(IntPtr pointer) : base(pointer) { }

    public void Update()
    {
        // Milliseconds since startup. Every _next* deadline except the DateTime warning throttles
        // uses this clock.
        var now = Environment.TickCount64;
        try
        {
            if (now >= _nextScene)
            {
                _nextScene = now + 100;
                ObserveScenes(now);
            }
            // keyPressed is a bitmask: 1 opens the editor, 2 toggles the overlay, and 4 queues an
            // export.
            var keyPressed = _keys.Update(AppearanceStore.Current.Hotkeys, true, KeyDown);
            if (keyPressed != 0)
            {
                // Presses are discarded unless this game's process owns the foreground window, so
                // keys typed into other applications do nothing.
                GetWindowThreadProcessId(GetForegroundWindow(), out var foregroundProcessId);
                if (foregroundProcessId != ProcessId) keyPressed = 0;
            }
            if ((keyPressed & 1) != 0) AppearanceHost.OpenEditor();
            if ((keyPressed & 2) != 0) Plugin.OverlayManuallyHidden = !Plugin.OverlayManuallyHidden;
            if ((keyPressed & 4) != 0) Plugin.QueueExport();
            // While a chart is being played, this returns before config, story and history work
            // run. Scene observation and hotkeys still run. An unfinished scan keeps _scanning set
            // and resumes after play.
            if (PresentationState.Gameplay)
            {
                _wasPlaying = true;
                return;
            }
            if (_wasPlaying)
            {
                _wasPlaying = false;
                // Zeroing the deadlines makes story, config and history polling all run on the
                // first frame after play ends, so a new result is picked up at once.
                _nextPoll = _nextConfig = _nextStory = 0;
            }
            ReadStoryProgress(now);

            if (now >= _nextConfig)
            {
                _nextConfig = now + 1000;
                AppearanceStore.Poll();
                // Republishes only when constants changed and a completed ledger exists.
                // Publishing mid-scan would expose partial totals.
                if (RatingRepository.ReloadConstants() && _confirmed && !_scanning)
                    RatingRepository.PublishGame(_ledger, false);
            }
            // While a scan is in progress, each frame reads one more chunk, and no new poll starts
            // until FinishRead clears _scanning.
            if (_scanning)
                ReadChunk();
            else if (now >= _nextPoll)
            {
                _nextPoll = now + 250;
                BeginRead();
            }
        }
        catch (Exception ex)
        {
            // The sentinel version makes the next BeginRead skip its early return and rebuild the
            // ledgers from scratch.
            _scanning = false;
            _sourceVersion = long.MinValue;
            _nextPoll = now + 1000;
            if (DateTime.UtcNow >= _nextWarning)
            {
                _nextWarning = DateTime.UtcNow.AddSeconds(10);
                Plugin.Logger.LogWarning($"[Runtime] 等待游戏数据：{ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Decides whether gameplay, results or song select is showing and reports it to
    /// PresentationState. Results counts as showing when a located ResultsScene is active, or when
    /// the active GameScene's state field equals the compared value. Pure gameplay returns early,
    /// before the costlier object search.
    /// </summary>
    [HideFromIl2Cpp]
    private void ObserveScenes(long now)
    {
        var game = GameScene._xn;
        var inGame = game != null && game.isActiveAndEnabled;
        bool results = _results != null && _results.isActiveAndEnabled || inGame && game._lN == GameScene._nB._zfB;
        if (inGame && !results)
        {
            PresentationState.Observe(true, false, false);
            return;
        }
        if (now >= _nextLocate)
        {
            _nextLocate = now + 250;
            // Hashes each scene's handle and loaded flag. For example, one loaded scene with
            // handle 5 gives 17*31 + 10 + 1 = 538. A changed stamp drops the cached scene objects
            // and allows four searches, one per 250 ms.
            var stamp = 17;
            for (var i = 0; i < SceneManager.sceneCount; i++)
            {
                var scene = SceneManager.GetSceneAt(i);
                stamp = stamp * 31 + scene.handle * 2 + (scene.isLoaded ? 1 : 0);
            }
            if (stamp != _sceneStamp) { _sceneStamp = stamp; _results = null; _selection = null; _locateRetries = 4; }
            // FindObjectOfType with true also finds inactive objects. Limiting the retries bounds
            // the search cost when a scene contains neither type.
            if (_locateRetries > 0)
            {
                _locateRetries--;
                if (_results == null) _results = FindObjectOfType<ResultsScene>(true);
                if (_selection == null) _selection = FindObjectOfType<SongSelectScene>(true);
            }
        }
        // Recomputed because _results may have been found just above.
        results = _results != null && _results.isActiveAndEnabled || inGame && game._lN == GameScene._nB._zfB;
        PresentationState.Observe(inGame, results, _selection != null && _selection.isActiveAndEnabled);
    }

    /// <summary>
    /// Starts a history scan, or returns when nothing changed. It first retries pending saves. Once
    /// song data is available, it seeds chart constants from every available chart, and it keeps
    /// retrying each poll until that data exists.
    /// </summary>
    [HideFromIl2Cpp]
    private void BeginRead()
    {
        PlayHistoryStore.RetrySave();
        RatingRepository.RetrySave();
        CollectibleArchive.RetrySave();
        var database = _K._NH._CEb;
        if (database is null) return;
        var source = database._vNA();
        if (source is null) return;
        if (!_catalogLoaded)
        {
            var songData = database._VNA()?._oLA();
            if (songData != null)
            {
                var constants = new List<(ChartId, int)>();
                if (songData.allSongInfo is { } songs)
                {
                    for (var i = 0; i < songs.Length; i++)
                    {
                        var song = songs[i];
                        if (song?.ChartInfos is not { } charts) continue;
                        var songId = song.Id.Value.ToString(CultureInfo.InvariantCulture);
                        for (var j = 0; j < charts.Length; j++)
                            if (charts[j] is { Available: true } chart)
                                constants.Add((new ChartId(songId, chart.Difficulty.ToString()), chart.Rating));
                    }
                }
                RatingRepository.AddMissingConstants(constants);
                _catalogLoaded = true;
            }
        }
        var version = source.GetUpdateId();
        var count = source.history?.Length ?? 0;
        var replaced = _source is null || _source.Pointer != source.Pointer;
        // With the same source, update id, length and constant revision, there is nothing to read.
        // A revision change alone still rescans, so totals are republished against the new
        // constants.
        if (!replaced && version == _sourceVersion && count == _count && _constantRevision == RatingRepository.ConstantRevision) return;
        // A full rebuild happens when the source object changed, after a failed scan, when history
        // shrank, or when the length is unchanged but the update id moved, meaning entries were
        // rewritten in place. Otherwise history is treated as append-only and reading resumes at
        // the previous count.
        bool reset = replaced || _sourceVersion == long.MinValue || count < _count || count == _count && version != _sourceVersion;
        _source = source;
        _sourceVersion = version;
        // An append scan keeps the existing ledgers and starts at the old count. For example, a
        // length change from 100 to 103 resumes at index 100 and reads three entries. With equal
        // counts it reads none but still publishes.
        if (reset) { _ledger = new ScoreLedger(); _playHistory = new PlayHistoryLedger(); _cursor = 0; }
        else _cursor = _count;
        _count = count;
        _scanning = true;
        // Highscores feed only the score ledger (detailed is false), so they never enter play
        // history. They are observed on every scan, including append scans.
        if (source.highscores is { } highscores)
            foreach (var item in highscores)
                Observe(item.Value, false);
        // The first chunk is read in the same frame that starts the scan.
        ReadChunk();
    }

    /// <summary>
    /// Reads at most 512 entries, stopping early once about 2 ms have elapsed, so long histories
    /// span several frames. For example, 1200 entries take at least three frames: 512, 512 and 176.
    /// A short raw buffer throws, and Update's catch then clears _scanning and forces a rebuild.
    /// </summary>
    [HideFromIl2Cpp]
    private void ReadChunk()
    {
        // With no history, the scan finishes right away and publishes what the highscores
        // supplied.
        if (_source?.history is not { } history) { FinishRead(); return; }
        var raw = history.RawBuffer;
        // Capping at the live length keeps the loop inside the array if history shrank after the
        // scan began.
        var visible = Math.Min(_count, history.Length);
        if (raw is null || raw.Length < visible) throw new InvalidOperationException("游戏历史缓冲区尚未准备完成");
        var started = Stopwatch.GetTimestamp();
        var end = Math.Min(visible, _cursor + 512);
        while (_cursor < end)
        {
            Observe(raw[_cursor++]);
            if ((Stopwatch.GetTimestamp() - started) * 1000d / Stopwatch.Frequency >= 2) break;
        }
        if (_cursor >= visible) FinishRead();
    }

    /// <summary>
    /// Builds one ChartId from the cached song id string and a difficulty name. Unknown difficulty
    /// flags give an empty name. Both ledgers receive the same three flags computed from Lamp and
    /// ordered comparisons of CalculatedResultClear, so they agree.
    /// </summary>
    [HideFromIl2Cpp]
    private void Observe(GameResultV4 value, bool detailed = true)
    {
        if (!_songIds.TryGetValue(value.SongId.Value, out var songId))
            _songIds[value.SongId.Value] = songId = value.SongId.Value.ToString(CultureInfo.InvariantCulture);
        var difficulty = value.Difficulty switch
        {
            ChartDifficultyFlag._dOA => "Minimal",
            ChartDifficultyFlag._cOA => "Evolved",
            ChartDifficultyFlag._pOA => "Ultimate",
            ChartDifficultyFlag._8OA => "Forbidden",
            _ => "",
        };
        if (detailed)
        {
            _playHistory.Observe(new DetailedPlay(
                songId, difficulty, value.PlayerScore,
                value.CalculatedPaceValue,
                value.Lamp == GameResultLamp._7QA || value.CalculatedResultClear >= GameResultClear._eQA,
                value.CalculatedResultClear >= GameResultClear._fQA,
                value.CalculatedResultClear == GameResultClear._gQA,
                value.SecondsSinceEpochUtc,
                (int)value.MaxCombo,
                Judgements(value.TapCounts),
                Judgements(value.HoldCounts),
                Judgements(value.SkyAreaCounts),
                Judgements(value.FlickCounts)));
        }
        _ledger.Observe(new PlayRecord(new ChartId(songId, difficulty), value.PlayerScore, value.CalculatedPaceValue,
            value.Lamp == GameResultLamp._7QA || value.CalculatedResultClear >= GameResultClear._eQA,
            value.CalculatedResultClear >= GameResultClear._fQA,
            value.CalculatedResultClear == GameResultClear._gQA));
    }

    [HideFromIl2Cpp]
    private static PlayJudgements Judgements(JudgementTypeCount value) => new(
        value.Shiny, value.PerfectEarly, value.PerfectLate,
        value.NearEarly, value.NearLate, value.Miss, value.None);

    /// <summary>
    /// Records the constant revision this ledger was built with, so BeginRead's skip test can
    /// detect later constant changes. The results flag sent to PublishGame is true only after the
    /// first completed scan and while results are showing.
    /// </summary>
    [HideFromIl2Cpp]
    private void FinishRead()
    {
        _scanning = false;
        _constantRevision = RatingRepository.ConstantRevision;
        RatingRepository.PublishGame(_ledger, _confirmed && PresentationState.AtResults);
        PlayHistoryStore.Publish(_playHistory);
        if (!_confirmed)
            Plugin.Logger.LogInfo($"[Scores] 游戏成绩已校验：{_ledger.Count} 张谱面，PTT {Plugin.PlayerRating.ToString("F6", CultureInfo.InvariantCulture)}");
        _confirmed = true;
    }

    /// <summary>
    /// On quit, stops the presentation and flushes all three stores, passing 1500 to each Flush.
    /// OnDestroy only stops the presentation and flushes nothing.
    /// </summary>
    public void OnApplicationQuit() { PresentationState.Shutdown(); DesktopOverlay.Stop(); AppearanceHost.Stop(); RatingRepository.Flush(1500); PlayHistoryStore.Flush(1500); CollectibleArchive.Flush(1500); }
    public void OnDestroy() { PresentationState.Shutdown(); DesktopOverlay.Stop(); }

    /// <summary>
    /// Every 5 s, gathers the released song ids and the unlocked pack ids and publishes them to
    /// StoryProgress. CollectibleArchive is reconciled only when Publish replaced the Current
    /// instance. Failures reset progress and warn at most every 30 s, separately from Update's
    /// handler.
    /// </summary>
    [HideFromIl2Cpp]
    private void ReadStoryProgress(long now)
    {
        if (now < _nextStory) return;
        _nextStory = now + 5000;
        try
        {
            var database = _K._NH._CEb;
            var packData = database?._VNA()?._PLA();
            if (packData?.PackInfo is null) { StoryProgress.Reset(); return; }
            var released = new Il2CppSystem.Collections.Generic.List<SongId>();
            database!._ToA(released.Cast<Il2CppSystem.Collections.Generic.ICollection<SongId>>(), ChartDifficultyFlag._dOA);
            var songIds = new List<string>(released.Count);
            for (var i = 0; i < released.Count; i++) songIds.Add(released[i].Value.ToString(CultureInfo.InvariantCulture));
            var packIds = new List<string>();
            var packs = packData.PackInfo;
            // index is passed by ref and reused across iterations. A pack counts only when the
            // lookup succeeds, index is non-negative and the database check passes.
            int index = 0;
            for (var i = 0; i < packs.Length; i++)
            {
                if (packs[i] is null) continue;
                var id = packs[i].Id;
                if (packData._WkA(ref id, ref index) && index >= 0 && database._bOA(index))
                    packIds.Add(id.Value.ToString(CultureInfo.InvariantCulture));
            }
            var before = StoryProgress.Current;
            StoryProgress.Publish(songIds, packIds);
            if (!ReferenceEquals(before, StoryProgress.Current)) CollectibleArchive.Reconcile();
        }
        catch (Exception ex)
        {
            StoryProgress.Reset();
            if (DateTime.UtcNow >= _nextStoryWarning)
            {
                _nextStoryWarning = DateTime.UtcNow.AddSeconds(30);
                Plugin.Logger.LogWarning($"[Collections] 等待剧情解锁状态：{ex.GetType().Name}");
            }
        }
    }
}

/// <summary>
/// Maps song ids to title, artist and base name from catalog.json, letting SongLocalization
/// override each value with a localized entry when one exists.
/// </summary>
public static class SongInfoCache
{
    private sealed record Song(string Title, string Artist, string BaseName);
    private static Dictionary<string, Song> _songs = new(StringComparer.Ordinal);

    /// <summary>
    /// A missing file keeps the current map. Parsing fills a new dictionary that replaces _songs
    /// only after every entry succeeds, so a malformed file throws and leaves the old map.
    /// Duplicate ids keep the last entry.
    /// </summary>
    public static void LoadCatalog()
    {
        var path = Path.Combine(AppearanceStore.Root, "catalog.json");
        if (!File.Exists(path)) return;
        using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
        var songs = new Dictionary<string, Song>(StringComparer.Ordinal);
        foreach (var item in document.RootElement.GetProperty("songs").EnumerateArray())
            songs[item.GetProperty("id").ToString()] = new(
                item.GetProperty("title").GetString()!,
                item.GetProperty("artist").GetString()!,
                item.GetProperty("base_name").GetString()!);
        _songs = songs;
    }

    /// <summary>
    /// For an id found in neither file, for example "42", the base name and title are "42" and the
    /// artist is empty. GetName and GetArtist look up the localized base name first.
    /// </summary>
    public static string GetBaseName(string id) => SongLocalization.BaseName(id, _songs.TryGetValue(id, out var song) ? song.BaseName : id);
    public static string GetName(string id) => SongLocalization.Title(id, GetBaseName(id), _songs.TryGetValue(id, out var song) ? song.Title : id);
    public static string GetArtist(string id) => SongLocalization.Artist(id, GetBaseName(id), _songs.TryGetValue(id, out var song) ? song.Artist : "");
}

/// <summary>
/// Lazily loads song-localization.json and reloads it whenever AppearanceStore.Root changes.
/// Entries are indexed by id and, ignoring case, by base name.
/// </summary>
public static class SongLocalization
{
    private static readonly Dictionary<string, Entry> ById = [];
    private static readonly Dictionary<string, Entry> ByBase = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object Gate = new();
    private static string? _root;

    private sealed class Entry
    {
        public Dictionary<string, string> Titles { get; set; } = [];
        public Dictionary<string, string> Artists { get; set; } = [];
        public string? Id { get; set; }
        public string? Base_Name { get; set; }
    }

    private static void EnsureLoaded()
    {
        var root = AppearanceStore.Root;
        // The unlocked check skips the lock once loaded, and it is repeated under the lock. _root
        // is set even when the file is missing or fails to parse, so nothing is retried until the
        // root changes.
        if (string.IsNullOrEmpty(root) || _root == root) return;
        lock (Gate)
        {
            if (_root == root) return;
            ById.Clear(); ByBase.Clear();
            try
            {
                var path = Path.Combine(root, "song-localization.json");
                if (File.Exists(path))
                {
                    using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
                    foreach (var item in document.RootElement.GetProperty("songs").EnumerateArray())
                    {
                        var entry = System.Text.Json.JsonSerializer.Deserialize<Entry>(item.GetRawText(), AppearanceStore.JsonOptions);
                        // Entries without an id or base name are skipped, and duplicates overwrite
                        // earlier ones.
                        if (string.IsNullOrEmpty(entry?.Id) || string.IsNullOrEmpty(entry.Base_Name)) continue;
                        ById[entry.Id] = entry;
                        ByBase[entry.Base_Name] = entry;
                    }
                    Plugin.Logger.LogInfo($"[Titles] 载入 {ById.Count} 首官方多语言曲名");
                }
            }
            catch (Exception ex) { Plugin.Logger.LogWarning($"[Titles] 曲名资料读取失败: {ex.Message}"); }
            _root = root;
        }
    }

    private static Entry? Find(string? id, string? baseName)
    {
        EnsureLoaded();
        return id != null && ById.TryGetValue(id, out var entry) ? entry
            : baseName != null && ByBase.TryGetValue(baseName, out entry) ? entry : null;
    }

    private static string Localized(Dictionary<string, string>? values, string fallback, string? selectedLanguage = null)
    {
        // Any language other than "en" selects "ja". A missing or empty localized value returns
        // the fallback.
        var language = (selectedLanguage ?? AppearanceStore.Current.State.TitleLanguage) == "en" ? "en" : "ja";
        return values is not null && values.TryGetValue(language, out var value) && !string.IsNullOrEmpty(value) ? value : fallback;
    }
    public static string Title(string? id, string? baseName, string fallback) => Localized(Find(id, baseName)?.Titles, fallback);
    public static string Artist(string? id, string? baseName, string fallback) => Localized(Find(id, baseName)?.Artists, fallback);
    public static string Title(string? id, string? baseName, string fallback, string? language) => Localized(Find(id, baseName)?.Titles, fallback, language);
    public static string Artist(string? id, string? baseName, string fallback, string? language) => Localized(Find(id, baseName)?.Artists, fallback, language);
    public static string BaseName(string id, string fallback) => Find(id, null)?.Base_Name ?? fallback;
}

/*
 * Runs inside the game each frame and spaces its work out with tick-count deadlines: scene checks
 * every 100 ms, config and constant reloads every second, and history polls every 250 ms. It reads
 * the game's score history into a ScoreLedger in small, time-limited chunks across frames, taking
 * the high-score table first. When a scan finishes, it publishes the ledger through
 * RatingRepository. Hotkeys work only while this process owns the foreground window. Reading stops
 * during gameplay, and any exception cancels the scan and forces a full rebuild on the next poll.
 */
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

public sealed class RatingRuntime : MonoBehaviour
{
    /// <summary>
    /// BeginRead replaces this whole object on a reset, which is why the field is not readonly.
    /// </summary>
    private ScoreLedger _ledger = new();
    private readonly HotkeyTracker _keys = new();
    /// <summary>
    /// Caches the text form of each raw song id, so replaying the same songs does not build the
    /// string again.
    /// </summary>
    private readonly Dictionary<ushort, string> _songIds = new();
    /// <summary>
    /// Holds the repository constant revision from the last finished scan; when they differ,
    /// BeginRead rescans.
    /// </summary>
    private int _constantRevision = -1;
    private GameResultsV4 _source;
    /// <summary>
    /// long.MinValue means there is no valid version yet, either at startup or after an exception,
    /// and it makes BeginRead rebuild from zero.
    /// </summary>
    private long _sourceVersion = long.MinValue;
    /// <summary>
    /// _cursor is the next history index to read. _count is the history length taken when the scan
    /// began; later entries wait for the next poll.
    /// </summary>
    private int _cursor, _count;
    private long _nextPoll, _nextConfig;
    private long _nextLocate, _nextScene;
    private int _sceneStamp, _locateRetries;
    /// <summary>
    /// _confirmed turns true after the first finished scan. Before that, constant reloads do not
    /// republish and results are not flagged.
    /// </summary>
    private bool _scanning, _confirmed, _catalogLoaded;
    private bool _wasPlaying;
    private ResultsScene _results;
    private SongSelectScene _selection;
    private DateTime _nextWarning;
    /// <summary>
    /// Bit 0x8000 of GetAsyncKeyState is set while the key is held down.
    /// </summary>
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
            // The result is a bitmask: 1 opens the editor, 2 toggles the overlay, and 4 queues an
            // export.
            int keyPressed = _keys.Update(AppearanceStore.Current.Hotkeys, allowRepeats: true, KeyDown);
            if (keyPressed != 0)
            {
                // Presses made while another application is in front are cleared here, so they do
                // nothing.
                GetWindowThreadProcessId(GetForegroundWindow(), out uint foregroundProcess);
                if (foregroundProcess != ProcessId) keyPressed = 0;
            }
            if ((keyPressed & 1) != 0) AppearanceHost.OpenEditor();
            if ((keyPressed & 2) != 0) Plugin.OverlayManuallyHidden = !Plugin.OverlayManuallyHidden;
            if ((keyPressed & 4) != 0) Plugin.QueueExport();
            // Returning here skips all polling and scanning while gameplay is shown.
            if (PresentationState.Gameplay)
            {
                _wasPlaying = true;
                return;
            }
            if (_wasPlaying)
            {
                _wasPlaying = false;
                // Setting both deadlines to zero makes the config check and the history poll run
                // on the first frame after gameplay.
                _nextPoll = 0;
                _nextConfig = 0;
            }
            if (now >= _nextConfig)
            {
                _nextConfig = now + 1000;
                AppearanceStore.Poll();
                // The ledger is republished only when it is complete; a ledger that is still being
                // scanned would be partial.
                if (RatingRepository.ReloadConstants() && _confirmed && !_scanning)
                    RatingRepository.Publish(_ledger, false);
            }
            // A running scan goes on every frame, whatever the poll deadline.
            if (_scanning) ReadChunk();
            else if (now >= _nextPoll) { _nextPoll = now + 250; BeginRead(); }
        }
        catch (Exception ex)
        {
            // Clearing the version forces the next BeginRead to reset the ledger, and the poll
            // waits one second.
            _scanning = false;
            _sourceVersion = long.MinValue;
            _nextPoll = now + 1000;
            // Warnings are limited to one every ten seconds.
            if (DateTime.UtcNow >= _nextWarning)
            {
                _nextWarning = DateTime.UtcNow.AddSeconds(10);
                Plugin.Logger.LogWarning("[Runtime] 等待游戏数据：" + ex.GetType().Name + ": " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Works out whether gameplay, results or song selection is shown, and passes this to
    /// PresentationState. The scene searches are costly, so the method caches their results.
    /// </summary>
    [HideFromIl2Cpp]
    private void ObserveScenes(long now)
    {
        GameScene game = GameScene._xn;
        bool gameplay = game != null && game.isActiveAndEnabled;
        bool results = _results != null && _results.isActiveAndEnabled || gameplay && game._lN == GameScene._nB.Result;
        // During gameplay that is not showing results, the method returns early and skips the
        // scene lookups.
        if (gameplay && !results)
        {
            PresentationState.Observe(true, false, false);
            return;
        }
        if (now >= _nextLocate)
        {
            _nextLocate = now + 250;
            // Hashes the handle and loaded flag of each scene. For example, one loaded scene with
            // handle 5 gives 17*31 + 10 + 1 = 538.
            int stamp = 17;
            for (int index = 0; index < SceneManager.sceneCount; index++)
            {
                var scene = SceneManager.GetSceneAt(index);
                stamp = stamp * 31 + scene.handle * 2 + (scene.isLoaded ? 1 : 0);
            }
            // A changed stamp clears both cached scenes and allows four lookups, 250 ms apart,
            // because objects may appear after a scene loads.
            if (stamp != _sceneStamp) { _sceneStamp = stamp; _results = null; _selection = null; _locateRetries = 4; }
            if (_locateRetries > 0)
            {
                _locateRetries--;
                // Passing true lets the search find inactive objects too.
                if (_results == null) _results = FindObjectOfType<ResultsScene>(true);
                if (_selection == null) _selection = FindObjectOfType<SongSelectScene>(true);
            }
        }
        // Computed again because _results may have just been found.
        results = _results != null && _results.isActiveAndEnabled || gameplay && game._lN == GameScene._nB.Result;
        PresentationState.Observe(gameplay, results,
            _selection != null && _selection.isActiveAndEnabled);
    }

    /// <summary>
    /// Starts a scan when the source object, its update id, its history length or the constant
    /// revision has changed. It resumes from the old count only when the history has grown.
    /// </summary>
    [HideFromIl2Cpp]
    private void BeginRead()
    {
        Manager manager = Manager._CEb;
        if (manager == null) return;
        GameResultsV4 source = manager._vNA();
        if (source == null) return;

        // The catalog loads once, and only after song data exists. Each available chart adds its
        // Rating as a missing constant.
        if (!_catalogLoaded)
        {
            SongData data = manager._VNA()?._oLA();
            if (data != null)
            {
                List<(ChartId Chart, int Constant)> charts = new();
                var songs = data.allSongInfo;
                if (songs != null)
                    for (int i = 0; i < songs.Length; i++)
                        if (songs[i] is { } info && info.ChartInfos is { } infos)
                        {
                            string songId = info.Id.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                            for (int j = 0; j < infos.Length; j++)
                                if (infos[j] is { Available: true } chartInfo)
                                    charts.Add((new ChartId(songId, chartInfo.Difficulty.ToString()), chartInfo.Rating));
                        }
                RatingRepository.AddMissingConstants(charts);
                _catalogLoaded = true;
            }
        }

        long version = source.GetUpdateId();
        int count = source.history?.Length ?? 0;
        bool replaced = _source == null || _source.Pointer != source.Pointer;
        // If nothing has changed since the last scan, there is nothing to do.
        if (!replaced && version == _sourceVersion && count == _count && _constantRevision == RatingRepository.ConstantRevision)
            return;
        // A new source, a failed scan, a shorter history, or a changed update id at the same length
        // means earlier entries may differ or were never read, so the ledger is rebuilt from zero.
        // Only pure growth resumes from the previous count.
        bool reset = replaced || _sourceVersion == long.MinValue || count < _count || (count == _count && version != _sourceVersion);
        _source = source;
        _sourceVersion = version;
        if (reset)
        {
            _ledger = new();
            _cursor = 0;
        }
        else _cursor = _count;
        // The length is fixed here, so entries added during the scan are read by a later poll.
        _count = count;
        _scanning = true;

        // The whole high-score table is read on every scan, before any history.
        var high = source.highscores;
        if (high != null)
            foreach (var pair in high) Observe(pair.Value);
        // The first chunk is read in the same frame.
        ReadChunk();
    }

    /// <summary>
    /// Reads at most 512 entries or 2 ms of work per call, whichever comes first. For example,
    /// cursor 1000 with 1800 declared gives a limit of 1512.
    /// </summary>
    [HideFromIl2Cpp]
    private void ReadChunk()
    {
        var history = _source.history;
        if (history == null) { FinishRead(); return; }
        var buffer = history.RawBuffer;
        // Taking the smaller of the two stops the loop from going past a history that shrank
        // during the scan.
        int declared = Math.Min(_count, history.Length);
        // The exception reaches Update's catch, which cancels the scan and forces a rebuild.
        if (buffer == null || buffer.Length < declared)
            throw new InvalidOperationException("游戏历史缓冲区尚未准备完成");
        long started = Stopwatch.GetTimestamp();
        int limit = Math.Min(declared, _cursor + 512);
        while (_cursor < limit)
        {
            Observe(buffer[_cursor++]);
            // The time check comes after each entry, so every frame reads at least one entry.
            if ((Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency >= 2) break;
        }
        if (_cursor >= declared) FinishRead();
    }

    /// <summary>
    /// Turns a game result into a PlayRecord. A difficulty the switch does not know becomes an
    /// empty string.
    /// </summary>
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
        // Saving the revision stops BeginRead from scanning again for constants that were already
        // applied.
        _constantRevision = RatingRepository.ConstantRevision;
        // The second argument is true only after the first confirmation, and only while results
        // are shown.
        RatingRepository.Publish(_ledger, _confirmed && PresentationState.AtResults);
        // Logs only when the first scan finishes.
        if (!_confirmed)
            Plugin.Logger.LogInfo("[Scores] 游戏成绩已校验：" + _ledger.Count + " 张谱面，PTT " +
                Plugin.PlayerRating.ToString("F6", System.Globalization.CultureInfo.InvariantCulture));
        _confirmed = true;
    }

    /// <summary>
    /// On quit, the editor host is stopped too, and 1500 is passed to RatingRepository.Flush.
    /// </summary>
    public void OnApplicationQuit() { PresentationState.Shutdown(); DesktopOverlay.Stop(); AppearanceHost.Stop(); RatingRepository.Flush(1500); }
    /// <summary>
    /// Unlike quit, this neither stops AppearanceHost nor flushes the repository.
    /// </summary>
    public void OnDestroy() { PresentationState.Shutdown(); DesktopOverlay.Stop(); }
}

/*
 * Builds a game manager's catalogue, unlock sets and play history from a JSON save file, and
 * switches which game screens are active. Reload must run before the manager's results are read.
 * It can run again at any time, and it passes only plays beyond those already recorded to Record,
 * unless the save shrank. Scene sets the screen enable flags, the play component's mode and the
 * loaded scene indices together in one call.
 */
using System.Text.Json;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.SceneManagement;
using _K;
using ifapp.Game;
using ifapp.Game.Data;
using ifapp.Game.Scenes;

namespace DorraVik.Example;

/// <summary>
/// The game's part: fills the game stand-in from save.json and switches its screens.
/// </summary>
public sealed class HostGame
{
    private readonly string _savePath;
    /// <summary>
    /// Number of plays from the save already passed to Results.Record; Reload uses it to skip those
    /// plays on the next read.
    /// </summary>
    private int _recordedPlays;
    private readonly SongSelectScene _select = new();
    /// <summary>
    /// Starts disabled; Scene sets this flag again on every call.
    /// </summary>
    private readonly ResultsScene _results = new() { enabled = false };
    private readonly GameScene _play = new();

    public HostGame(string savePath)
    {
        _savePath = savePath;
        // Manager's initializer runs before this constructor body, so the instance assigned here
        // is the same one that Reload later fills.
        _NH._CEb = Manager;
    }

    public _NH Manager { get; } = new();

    /// <summary>Reads save.json again. New plays are appended to the history as the game does;
    /// a save with fewer plays than before replaces the results object.</summary>
    public void Reload()
    {
        using var document = JsonDocument.Parse(File.ReadAllText(_savePath));
        var root = document.RootElement;
        // Each song needs "id" and a "charts" object whose property names are difficulty enum
        // names and whose values are ratings. An unknown name makes Enum.Parse throw, and the
        // reload stops before the manager changes.
        var songs = root.GetProperty("songs").EnumerateArray().Select(song => new SongInfo
        {
            Id = new SongId(song.GetProperty("id").GetUInt16()),
            ChartInfos = new Il2CppReferenceArray<ChartInfo>(song.GetProperty("charts").EnumerateObject()
                .Select(chart => new ChartInfo
                {
                    Available = true, Difficulty = Enum.Parse<ChartDifficulty>(chart.Name), Rating = chart.Value.GetInt32()
                }).ToArray())
        }).ToArray();
        // A missing "packs" gives an empty pack list.
        var packs = root.TryGetProperty("packs", out var packList)
            ? packList.EnumerateArray().Select(pack => new PackInfo { Id = new PackId(pack.GetInt32()) }).ToArray()
            : Array.Empty<PackInfo>();
        Manager.Catalog = new GameCatalog
        {
            Songs = new SongData { allSongInfo = new Il2CppReferenceArray<SongInfo>(songs) },
            Packs = new PackData { PackInfo = new Il2CppReferenceArray<PackInfo>(packs) }
        };
        Manager.ReleasedSongs = root.TryGetProperty("released", out var released)
            ? released.EnumerateArray().Select(id => id.GetUInt16()).ToHashSet()
            : new HashSet<ushort>();
        // Stores positions in the packs array, not pack ids: with packs [10, 20] and
        // completedPacks [20] the set is {1}.
        Manager.CompletedPacks = root.TryGetProperty("completedPacks", out var completed)
            ? completed.EnumerateArray().Select(id => Array.FindIndex(packs, pack => pack.Id.Value == id.GetInt32())).ToHashSet()
            : new HashSet<int>();
        var plays = root.GetProperty("plays").EnumerateArray().Select(Play).ToList();
        // A first load, or a save with fewer plays than recorded, starts a fresh results object.
        // Otherwise the first _recordedPlays plays count as recorded: with 3 recorded and 5 in the
        // save, only the last two are recorded.
        if (Manager.Results is null || plays.Count < _recordedPlays) { Manager.Results = new GameResultsV4(); _recordedPlays = 0; }
        foreach (var play in plays.Skip(_recordedPlays)) Manager.Results.Record(play);
        _recordedPlays = plays.Count;
    }

    private static GameResultV4 Play(JsonElement play)
    {
        // A play without "clear" counts as a normal clear, and one without "tap" gets seven zero
        // counts.
        var clear = play.TryGetProperty("clear", out var value) ? value.GetString() : "clear";
        var tap = play.TryGetProperty("tap", out var counts) ? counts.EnumerateArray().Select(c => c.GetInt32()).ToArray() : new int[7];
        return new GameResultV4
        {
            SongId = new SongId(play.GetProperty("song").GetUInt16()),
            Difficulty = (ChartDifficultyFlag)(1 << (int)Enum.Parse<ChartDifficulty>(play.GetProperty("difficulty").GetString()!)),
            PlayerScore = play.GetProperty("score").GetUInt64(),
            CalculatedPaceValue = play.TryGetProperty("pace", out var pace) ? pace.GetInt32() : 0,
            CalculatedResultClear = clear switch
            {
                "pd" => GameResultClear._gQA, "fl" => GameResultClear._fQA, "clear" => GameResultClear._eQA, _ => GameResultClear.Failed
            },
            Lamp = clear is "fl" or "pd" ? GameResultLamp._7QA : GameResultLamp.None,
            SecondsSinceEpochUtc = play.TryGetProperty("time", out var time) ? time.GetUInt64() : 0,
            MaxCombo = play.TryGetProperty("combo", out var combo) ? combo.GetUInt32() : 0,
            TapCounts = new JudgementTypeCount
            {
                Shiny = tap[0], PerfectEarly = tap[1], PerfectLate = tap[2], NearEarly = tap[3], NearLate = tap[4], Miss = tap[5], None = tap[6]
            },
        };
    }

    /// <summary>Switches the game's screen: song select, play, or the results after a play.</summary>
    public void Scene(string name)
    {
        // Any name other than select, play or results disables both screens and loads the same
        // scene set as results.
        _select.enabled = name == "select";
        _results.enabled = name == "results";
        _play._lN = name == "results" ? GameScene._nB._zfB : GameScene._nB.Play;
        GameScene._xn = name is "play" or "results" ? _play : null;
        // Scene indices loaded: select {1}, play {2}, results {2, 3}.
        SceneManager.SetLoaded(name == "select" ? new[] { 1 } : name == "play" ? new[] { 2 } : new[] { 2, 3 });
    }
}

// Stand-in for the game's own classes that DorraVik reads (namespaces ifapp.Game*, class _K._NH),
// with the game's obfuscated member names kept exactly as the plug-in calls them. It holds plain data
// that the host fills; it is not the game.
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using ifapp.Game;
using ifapp.Game.Data;

namespace ifapp.Game
{
    public struct SongId { public ushort Value; public SongId(ushort value) => Value = value; }

    /// <summary>Difficulty bits as a result records them: _dOA Minimal, _cOA Evolved, _pOA Ultimate, _8OA Forbidden.</summary>
    [Flags]
    public enum ChartDifficultyFlag { _dOA = 1, _cOA = 2, _pOA = 4, _8OA = 8 }

    /// <summary>The difficulty a song's chart list names (its ToString is the plain name).</summary>
    public enum ChartDifficulty { Minimal, Evolved, Ultimate, Forbidden }
}

namespace ifapp.Game.Data
{
    /// <summary>_7QA is the full-combo lamp.</summary>
    public enum GameResultLamp { None, _7QA }

    /// <summary>Ordered: _eQA cleared, _fQA full link, _gQA perfect dive.</summary>
    public enum GameResultClear { Failed, Played, _eQA, _fQA, _gQA }

    public struct JudgementTypeCount
    {
        public int Shiny, PerfectEarly, PerfectLate, NearEarly, NearLate, Miss, None;
    }

    public struct GameResultV4
    {
        public SongId SongId;
        public ChartDifficultyFlag Difficulty;
        public ulong PlayerScore;
        public int CalculatedPaceValue;
        public GameResultLamp Lamp;
        public GameResultClear CalculatedResultClear;
        public ulong SecondsSinceEpochUtc;
        public uint MaxCombo;
        public JudgementTypeCount TapCounts, HoldCounts, SkyAreaCounts, FlickCounts;
    }

    /// <summary>A growable list: Length entries are valid in RawBuffer, which may be longer.</summary>
    public sealed class GameResultHistory : Il2CppObjectBase
    {
        public GameResultHistory() : base(IntPtr.Zero) { }
        public int Length { get; private set; }
        public Il2CppStructArray<GameResultV4>? RawBuffer { get; private set; } = new(0);
        public void Add(GameResultV4 result)
        {
            if (RawBuffer!.Length == Length)
            {
                var grown = new Il2CppStructArray<GameResultV4>(Math.Max(16, Length * 2));
                for (var i = 0; i < Length; i++) grown[i] = RawBuffer[i];
                RawBuffer = grown;
            }
            RawBuffer[Length++] = result;
        }
    }

    public sealed class GameResultsV4 : Il2CppObjectBase
    {
        private long _updateId;
        public GameResultsV4() : base(IntPtr.Zero) { }
        public GameResultHistory? history = new();
        /// <summary>The best result per chart, keyed by song id and difficulty bit.</summary>
        public Dictionary<int, GameResultV4>? highscores = new();
        public long GetUpdateId() => Interlocked.Read(ref _updateId);
        /// <summary>Records a play as the game does: appended to history, kept as highscore when better.</summary>
        public void Record(GameResultV4 result)
        {
            history!.Add(result);
            var key = result.SongId.Value << 4 | (int)result.Difficulty;
            if (!highscores!.TryGetValue(key, out var best) || result.PlayerScore > best.PlayerScore) highscores[key] = result;
            Interlocked.Increment(ref _updateId);
        }
    }

    public sealed class ChartInfo : Il2CppObjectBase
    {
        public ChartInfo() : base(IntPtr.Zero) { }
        public bool Available { get; set; }
        public ChartDifficulty Difficulty { get; set; }
        public int Rating { get; set; }
    }

    public sealed class SongInfo : Il2CppObjectBase
    {
        public SongInfo() : base(IntPtr.Zero) { }
        public SongId Id { get; set; }
        public Il2CppReferenceArray<ChartInfo>? ChartInfos { get; set; }
    }

    public sealed class SongData : Il2CppObjectBase
    {
        public SongData() : base(IntPtr.Zero) { }
        public Il2CppReferenceArray<SongInfo>? allSongInfo;
    }

    public struct PackId { public int Value; public PackId(int value) => Value = value; }

    public sealed class PackInfo : Il2CppObjectBase
    {
        public PackInfo() : base(IntPtr.Zero) { }
        public PackId Id;
    }

    public sealed class PackData : Il2CppObjectBase
    {
        public PackData() : base(IntPtr.Zero) { }
        public Il2CppReferenceArray<PackInfo>? PackInfo;

        /// <summary>Finds a pack's index, searching on from the index given and wrapping around.</summary>
        public bool _WkA(ref PackId id, ref int index)
        {
            var packs = PackInfo;
            var count = packs?.Length ?? 0;
            var start = index >= 0 && index < count ? index : 0;
            for (var step = 0; step < count; step++)
            {
                var at = (start + step) % count;
                if (packs![at]?.Id.Value == id.Value) { index = at; return true; }
            }
            index = -1;
            return false;
        }
    }

    /// <summary>The game's static data: songs with their charts, and packs.</summary>
    public sealed class GameCatalog : Il2CppObjectBase
    {
        public GameCatalog() : base(IntPtr.Zero) { }
        public SongData? Songs;
        public PackData? Packs;
        public SongData? _oLA() => Songs;
        public PackData? _PLA() => Packs;
    }
}

namespace ifapp.Game.Scenes
{
    public sealed class GameScene : MonoBehaviour
    {
        public enum _nB { Play, _zfB }
        public GameScene() : base(IntPtr.Zero) { }
        /// <summary>The running play scene, or null outside play.</summary>
        public static GameScene? _xn;
        public _nB _lN;
    }

    public sealed class ResultsScene : MonoBehaviour { public ResultsScene() : base(IntPtr.Zero) { } }
    public sealed class SongSelectScene : MonoBehaviour { public SongSelectScene() : base(IntPtr.Zero) { } }
}

namespace _K
{
    /// <summary>The game's data manager: results, catalog and story progress.</summary>
    public sealed class _NH : Il2CppObjectBase
    {
        public _NH() : base(IntPtr.Zero) { }
        public static _NH? _CEb;
        public GameResultsV4? Results;
        public GameCatalog? Catalog;
        /// <summary>Songs the story has released, and the indexes (into PackInfo) of completed packs.</summary>
        public HashSet<ushort> ReleasedSongs = new();
        public HashSet<int> CompletedPacks = new();

        public GameResultsV4? _vNA() => Results;
        public GameCatalog? _VNA() => Catalog;
        public bool _bOA(int packIndex) => CompletedPacks.Contains(packIndex);

        /// <summary>Adds the released songs that have an available chart of the given difficulty.</summary>
        public void _ToA(Il2CppSystem.Collections.Generic.ICollection<SongId> target, ChartDifficultyFlag difficulty)
        {
            foreach (var song in Catalog?.Songs?.allSongInfo ?? Enumerable.Empty<SongInfo>())
                if (ReleasedSongs.Contains(song.Id.Value) && song.ChartInfos != null &&
                    song.ChartInfos.Any(chart => chart.Available && (1 << (int)chart.Difficulty & (int)difficulty) != 0))
                    target.Add(song.Id);
        }
    }
}

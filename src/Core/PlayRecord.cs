/*
 * Names a chart by song and difficulty and records one play's results.
 */
namespace DorraVik.Core;

public readonly record struct ChartId(string SongId, string Difficulty) {
    public string StorageKey => SongId + "|" + Difficulty;
    /// <summary>
    /// Whitespace-only song ids fail, and the difficulty must exactly match one of four names.
    /// </summary>
    public bool IsValid => !string.IsNullOrWhiteSpace(SongId) && Difficulty is "Minimal" or "Evolved" or "Ultimate" or "Forbidden";
}

public readonly record struct PlayRecord(ChartId Chart, ulong Score, int Dive, bool Clear, bool FullLink, bool PerfectDive);

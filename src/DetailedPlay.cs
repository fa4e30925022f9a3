/*
 * Records one play of a chart with judgement counts per note kind; the chart key and combined
 * judgements are derived, not serialized.
 */
using System.Text.Json.Serialization;
using DorraVik.Core;

namespace DorraVik;

public sealed record DetailedPlay(string SongId, string Difficulty,
    ulong Score, int Dive,
    bool Clear, bool FullLink, bool PerfectDive,
    ulong Timestamp,
    int MaxCombo, PlayJudgements Tap, PlayJudgements Hold, PlayJudgements Sky, PlayJudgements Flick)
{
    [JsonIgnore] public ChartId Chart => new(SongId, Difficulty);
    /// <summary>
    /// Recomputed on every access by adding all four note kinds with PlayJudgements' + operator.
    /// </summary>
    [JsonIgnore] public PlayJudgements Judgements => Tap + Hold + Sky + Flick;
}

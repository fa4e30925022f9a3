using System.Collections.Generic;
using DorraVik.Core;

namespace DorraVik;

/// <summary>
/// Immutable singly linked play node. The list owns only the (shared, immutable)
/// <see cref="DetailedPlay"/>, so older snapshots can keep referencing prefixes of the list
/// after it has grown past them.
/// </summary>
internal sealed record PlayHistoryNode(DetailedPlay Play, PlayHistoryNode? Next);

internal sealed record PlayHistoryChart(PlayHistoryNode Head, int Count, DetailedPlay? Best);

/// <summary>
/// De-duplicating play ledger. The logical order is newest submitted play to
/// oldest submitted play. Exact duplicates (equal in every field) are rejected
/// so repeated submissions cannot inflate the history.
/// </summary>
internal sealed class PlayHistoryLedger
{
    private readonly Dictionary<ChartId, HashSet<DetailedPlay>> _seen = new();
    private readonly Dictionary<ChartId, PlayHistoryChart> _charts = new();

    internal long Revision { get; private set; }

    internal void Observe(DetailedPlay? play)
    {
        if (play == null) return;
        // Skips plays with no score, timestamp or judgements at all.
        if (!play.Chart.IsValid ||
            (play.Score == 0 && play.Timestamp == 0 && play.Judgements.Total == 0))
            return;
        if (!_seen.TryGetValue(play.Chart, out var chartPlays))
            _seen[play.Chart] = chartPlays = new HashSet<DetailedPlay>();
        // Record equality rejects exact repeats before the history, count or Revision change.
        if (!chartPlays.Add(play)) return;

        _charts.TryGetValue(play.Chart, out var existing);
        var best = existing?.Best;
        if (IsBetter(play, best)) best = play;
        // Prepending keeps newest first, and earlier snapshots still hold the replaced chart
        // record.
        _charts[play.Chart] = new PlayHistoryChart(
            new PlayHistoryNode(play, existing?.Head),
            (existing?.Count ?? 0) + 1, best);
        Revision++;
    }

    internal static bool IsBetter(DetailedPlay candidate, DetailedPlay? old)
    {
        if (old != null)
        {
            // We intentionally trust score over the persisted Clear flag.
            if (candidate.Score < old.Score) return false;
            // On equal scores the candidate wins only with strictly fewer errors and both having
            // judgements, e.g. 2 errors beats 3.
            if (candidate.Score == old.Score &&
                (candidate.Judgements.Total <= 0 || old.Judgements.Total <= 0 ||
                 candidate.Judgements.Errors >= old.Judgements.Errors))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Copies only the map; chart records are immutable, so later plays never alter a snapshot.
    /// </summary>
    internal Dictionary<ChartId, PlayHistoryChart> Snapshot() => new(_charts);
}

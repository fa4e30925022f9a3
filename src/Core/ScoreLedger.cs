namespace DorraVik.Core;

/// <summary>
/// The best play of one chart: the highest score with the dive of that play. The clear flags are
/// true if any play of the chart had them.
/// </summary>
public readonly record struct ChartBest(ChartId Chart, ulong Score, int Dive, bool Clear, bool FullLink, bool PerfectDive);

public readonly record struct RatedChart(ChartBest Best, double Constant, double Rating);

/// <summary>
/// Keeps one best per chart from every play it observes.
/// </summary>
public sealed class ScoreLedger {
    private readonly Dictionary<ChartId, ChartBest> _best = new();

    public int Count => _best.Count;
    public IEnumerable<ChartBest> Bests => _best.Values;

    public void Observe(PlayRecord play) {
        if (!_best.TryGetValue(play.Chart, out var best)) {
            _best[play.Chart] = new ChartBest(play.Chart, play.Score, play.Dive, play.Clear, play.FullLink, play.PerfectDive);
            return;
        }
        // An equal score keeps the better dive of the two.
        bool better = play.Score > best.Score || play.Score == best.Score && play.Dive > best.Dive;
        _best[play.Chart] = new ChartBest(play.Chart,
            better ? play.Score : best.Score, better ? play.Dive : best.Dive,
            best.Clear || play.Clear, best.FullLink || play.FullLink, best.PerfectDive || play.PerfectDive);
    }

    /// <summary>
    /// Rates every chart whose storage key has a constant, highest rating first; equal ratings keep
    /// storage key order.
    /// </summary>
    public RatedChart[] Rate(IReadOnlyDictionary<string, double> constants) =>
        _best.Values
            .Where(best => constants.ContainsKey(best.Chart.StorageKey))
            .Select(best => {
                double constant = constants[best.Chart.StorageKey];
                return new RatedChart(best, constant, RatingPolicy.Evaluate(constant, best.Score, best.Dive));
            })
            .OrderByDescending(chart => chart.Rating)
            .ThenBy(chart => chart.Best.Chart.StorageKey, StringComparer.Ordinal)
            .ToArray();
}

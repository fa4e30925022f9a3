using DorraVik.Core;
using Xunit;

namespace DorraVik.Tests;

public class ScoreTests
{
    [Fact]
    public void PublishedLedgerGivesSummarizedRatingInRatingOrder()
    {
        Host.Start();
        var ledger = new ScoreLedger();
        ledger.Observe(new PlayRecord(new ChartId("3", "Ultimate"), 99_200_000, 2, true, true, false));
        ledger.Observe(new PlayRecord(new ChartId("3", "Ultimate"), 98_000_000, 5, true, false, false));
        ledger.Observe(new PlayRecord(new ChartId("4", "Evolved"), 100_000_000, 0, true, true, true));
        ledger.Observe(new PlayRecord(new ChartId("5", "Minimal"), 95_000_000, 1, true, false, false));
        RatingRepository.PublishGame(ledger, false, false);
        var constants = RatingRepository.Constants;
        var expected = new[]
        {
            RatingPolicy.Evaluate(constants["3|Ultimate"], 99_200_000, 2),
            RatingPolicy.Evaluate(constants["4|Evolved"], 100_000_000, 0),
            RatingPolicy.Evaluate(constants["5|Minimal"], 95_000_000, 1),
        };
        Assert.Equal(RatingPolicy.Summarize(expected).Potential, Plugin.PlayerRating, 9);
        Assert.Equal(expected.OrderByDescending(r => r), Plugin.ChartRatings.Select(c => c.Rating));
    }
}

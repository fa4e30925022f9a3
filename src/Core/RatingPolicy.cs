/*
 * Turns a chart constant, a score and a dive into one rating, and condenses many ratings into a
 * weighted best-30 summary.
 */
namespace DorraVik.Core;

public static class RatingPolicy {
    public static double Evaluate(double constant, ulong score, int dive) {
        if (!double.IsFinite(constant) || constant < 0) throw new ArgumentOutOfRangeException(nameof(constant));
        double offset;
        // The offset runs from -2 at 90M up to 1.2 at 98M and is then piecewise; for example,
        // 99.5M gives 1.6+0.3*0.25=1.675, and the bonuses below raise it to 2.575.
        if (score <= 90_000_000) offset = -2.0;
        else if (score < 98_000_000) offset = (score - 95_000_000.0) / 2_500_000.0;
        else if (score < 99_000_000) offset = 1.2 + .4 * ((score - 98_000_000UL) / 1_000_000.0);
        else if (score < 100_000_000) {
            double second = (score - 99_000_000UL) / 1_000_000.0;
            offset = 1.6 + .3 * second * second;
        } else offset = 1.9;
        // The bonuses stack, so any score of 100M or more gets 1.9+0.1+0.8+0.8=3.6.
        if (score >= 98_000_000) offset += .1;
        if (score >= 99_000_000) offset += .8;
        if (score >= 100_000_000) offset += .8;
        double positive = constant + offset;
        if (dive >= 0) return positive + dive / 100.0;
        // A negative dive costs a floored triangular penalty: dive -3 gives floor(-6/1.2)=-5,
        // which is a 0.95 multiplier, and the multiplier never drops below 0.1.
        double counter = Math.Floor(-((-(double)dive * (-(double)dive + 1) / 2) / 1.2));
        return positive * Math.Max(.1, 1 + counter / 100);
    }

    public static RatingSummary Summarize(IEnumerable<double> ratings) {
        if (ratings == null) throw new ArgumentNullException(nameof(ratings));
        double[] values = ratings.Select(value => {
            if (!double.IsFinite(value)) throw new ArgumentException("Rating must be finite", nameof(ratings));
            return value;
        }).OrderByDescending(value => value).Take(30).ToArray();
        if (values.Length == 0) return new RatingSummary(0, 0, 0);
        double weighted = 0, all = 0; int weight = 0;
        for (int i = 0; i < values.Length; i++) {
            // The weights are 4, then 2 for the next five, then 1; a full 30 sums to a weight of
            // 38.
            int w = i == 0 ? 4 : i < 6 ? 2 : 1;
            weighted += values[i] * w; weight += w; all += values[i];
        }
        return new RatingSummary(weighted / weight, all / values.Length, values.Length);
    }
}

public readonly record struct RatingSummary(double Potential, double Best30Average, int Count);

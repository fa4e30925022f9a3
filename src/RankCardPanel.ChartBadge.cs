/*
 * Turns a score and a chart's flags into short badge text and hex color strings for display. Score
 * thresholds are tested from highest down, so the first match wins, and the PM flag takes
 * precedence over the FC flag.
 */
namespace DorraVik;

public static class ChartBadge
{
    public static string Grade(ulong score)
    {
        // For example, 98,500,000 fails the 99,000,000 test and passes the 98,000,000 test, so it
        // returns "EX".
        return score >= 99000000ul ? "EX+"
            : score >= 98000000ul ? "EX"
            : score >= 95000000ul ? "AA"
            : score >= 90000000ul ? "A"
            : score >= 85000000ul ? "B"
            : score >= 80000000ul ? "C"
            : "D";
    }
    public static string Clear(ChartRating chart)
    {
        return chart.IsPM ? "PD" : chart.IsFC ? "FL" : "";
    }
    public static string ClearColor(ChartRating chart)
    {
        return chart.IsPM ? "#FF8DD7" : "#B699FF";
    }
    public static string GradeColor(ulong score)
    {
        return score >= 99000000ul ? "#FFE3AB"
            : score >= 98000000ul ? "#C3D5FF"
            : "#D4E6F2";
    }
    public static string DifficultyColor(string difficulty)
    {
        return difficulty switch { "Minimal" => "#12BDFF", "Evolved" => "#17DBE5", "Ultimate" => "#9A7AE6", "Forbidden" => "#FF4D5D", _ => "#AAB4CD" };
    }
}

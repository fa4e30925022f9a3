/*
 * Maps a chart's score and clear flags to short badge labels and hex colour strings.
 */
namespace DorraVik;

public static class ChartBadge
{
    /// <summary>
    /// Checked from the top down. For example, 97,500,000 fails the 98M and 99M checks and returns
    /// "AA".
    /// </summary>
    public static string Grade(ulong score) => score >= 99000000 ? "EX+" : score >= 98000000 ? "EX" :
        score >= 95000000 ? "AA" : score >= 90000000 ? "A" : score >= 85000000 ? "B" : score >= 80000000 ? "C" : "D";
    /// <summary>
    /// IsPM is tested first, so a chart with both flags shows PD.
    /// </summary>
    public static string Clear(ChartRating chart) => chart.IsPM ? "PD" : chart.IsFC ? "FL" : "";
    public static string? ClearColor(ChartRating chart) => chart.IsPM ? "#FF8DD7" : chart.IsFC ? "#B699FF" : null;
    public static string GradeColor(ulong score) => score >= 99000000 ? "#FFE3AB" : score >= 98000000 ? "#C3D5FF" : "#D4E6F2";
    public static string DifficultyColor(string? difficulty) => difficulty switch
    {
        "Minimal" => "#12BDFF", "Evolved" => "#17DBE5", "Ultimate" => "#9A7AE6", "Forbidden" => "#FF4D5D", _ => "#AAB4CD"
    };
}

/*
 * Mutable result of one chart, read by ChartBadge to pick badges.
 */
namespace DorraVik;

public sealed class ChartRating
{
    public string? SongId;
    public string? Difficulty;
    public ulong Score;
    public int PaceValue;
    public double Constant;
    public double Rating;
    public bool IsClear;
    public bool IsFC;
    public bool IsPM;
}

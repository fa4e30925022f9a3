/*
 * Immutable records for song title badges and title list entries, where None is a badge with blank
 * fields.
 */
namespace DorraVik
{
    public sealed record SongTitleBadge(string SongId, string Text, string Tier)
    {
        public static readonly SongTitleBadge None = new("", "", "");
    }

    public sealed record SongTitleItem(
        string SongId,
        string Text,
        string Tier,
        bool Unlocked,
        int PerfectMask,
        int AvailableMask);
}

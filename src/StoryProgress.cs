/*
 * Publish builds a fresh snapshot and swaps it in only when its contents differ, and readers fetch
 * the current reference without locking.
 */
namespace DorraVik;

/// <summary>Atomic snapshot of the save's known and completed songs, shared by the title collection.</summary>
static class StoryProgress
{
    static Snapshot? _current;
    internal static Snapshot? Current => Volatile.Read(ref _current);
    /// <summary>
    /// With no snapshot published, or after Reset, every id counts as unknown.
    /// </summary>
    internal static bool Known(string? id) => Current?.Known(id) == true;
    internal static void Reset() => Volatile.Write(ref _current, null);
    internal static void Publish(IEnumerable<string> songs, IEnumerable<string> completed)
    {
        var next = new Snapshot(songs, completed);
        // Keeping the old reference when the contents are equal lets reference-based caches such
        // as SongTitles.Equipped keep hitting.
        if (!next.Same(Current)) Volatile.Write(ref _current, next);
    }
    internal sealed class Snapshot
    {
        readonly HashSet<string> _songs; readonly HashSet<string> _completed;
        internal Snapshot(IEnumerable<string> songs, IEnumerable<string> completed)
        { _songs = new HashSet<string>(songs, StringComparer.Ordinal); _completed = new HashSet<string>(completed, StringComparer.Ordinal); }
        internal bool Known(string id) => _songs.Contains(id);
        internal bool Completed(string id) => _completed.Contains(id);
        /// <summary>
        /// A null other is never the same, so the first publish always writes.
        /// </summary>
        internal bool Same(Snapshot? other) => other != null && _songs.SetEquals(other._songs) && _completed.SetEquals(other._completed);
    }
}

/*
 * Settable data holders for completion statistics: category counts, a medal's glyph, status and
 * colour, and a level entry with a label and total.
 */
namespace DorraVik;

public sealed class CompletionCounts
{
    public int Total { get; set; }
    public int Played { get; set; }
    public int Clear { get; set; }
    public int EX { get; set; }
    public int EXPlus { get; set; }
    public int FL { get; set; }
    public int PD { get; set; }
}

public sealed class CompletionMedal
{
    public string? Glyph { get; set; }
    public string? Status { get; set; }
    public string? Color { get; set; }
}

public sealed class CompletionLevel
{
    public string? Level { get; set; }
    public string? Label { get; set; }
    public bool IsAggregate { get; set; }
    public int Total { get; set; }
}

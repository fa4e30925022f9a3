/*
 * Per-play counts of each judgement kind, which can be summed field by field.
 */
namespace DorraVik;

public readonly record struct PlayJudgements(int BigE, int EarlyE, int LateE, int EarlyNear, int LateNear, int Break, int Unjudged)
{
    /// <summary>
    /// Errors excludes BigE and Unjudged; both totals are derived values and are left out of JSON.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public int Errors => EarlyE + LateE + EarlyNear + LateNear + Break;
    [System.Text.Json.Serialization.JsonIgnore] public int Total => BigE + EarlyE + LateE + EarlyNear + LateNear + Break + Unjudged;
    /// <summary>
    /// Adds each of the seven counts pairwise.
    /// </summary>
    public static PlayJudgements operator +(PlayJudgements a, PlayJudgements b) => new(a.BigE + b.BigE, a.EarlyE + b.EarlyE, a.LateE + b.LateE, a.EarlyNear + b.EarlyNear, a.LateNear + b.LateNear, a.Break + b.Break, a.Unjudged + b.Unjudged);
}

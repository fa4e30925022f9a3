/*
 * Tracks the game's screen state in three bits: 1 for results, 2 for the overlay being shown, and
 * 4 for gameplay. Observe computes the bits from each poll, resets Idle while gameplay is active
 * so that WaitForIdle blocks background work, and raises Changed when the bits change.
 * RatingDeltaEffect turns the age of a rating change into an opacity and vertical offset.
 */
using System;
using System.Globalization;
using System.Threading;

namespace DorraVik;

internal static class PresentationState
{
    private static readonly ManualResetEventSlim Idle=new(true);
    private static int _bits;
    private static long _lastResultTick;
    internal static event Action? Changed;
    internal static bool Gameplay=>(Volatile.Read(ref _bits)&4)!=0;
    internal static void WaitForIdle()
    {
        while(Gameplay)Idle.Wait();
    }
    internal static void Shutdown()
    {
        // Clears every bit and releases all waiters.
        Volatile.Write(ref _bits,0);
        Idle.Set();
        Changed?.Invoke();
    }
    internal static bool AtResults=>(Volatile.Read(ref _bits)&1)!=0;
    internal static bool ShowOverlay=>(Volatile.Read(ref _bits)&2)!=0;
    internal static long Session{get;private set;}
    internal static void Observe(bool playing,bool results,bool selecting)
    {
        var wasResults=AtResults;
        var now=Environment.TickCount64;
        if(results)_lastResultTick=now;
        // Debounces leaving results: if nothing else is reported within 750 ms of the last results
        // poll, the change is ignored, so results at 1000 and a blank poll at 1500 keep results
        // showing.
        if(wasResults&&!results&&!playing&&!selecting&&now-_lastResultTick<750)return;
        if(wasResults&&!results)Plugin.ClearRatingDelta();
        // Session counts each entry into and exit from results.
        if(wasResults!=results)Session++;
        // For example, playing together with results gives 1|2 = 3 and no gameplay bit.
        var next=(results?1:0)|((results||(selecting&&!playing))?2:0)|(playing&&!results?4:0);
        var old=Interlocked.Exchange(ref _bits,next);
        if((next&4)!=0)Idle.Reset();else Idle.Set();
        if(old!=next)Changed?.Invoke();
    }
}

public readonly struct RatingDeltaPhase
{
    public readonly double Opacity,OffsetY;public readonly int Key;
    /// <summary>
    /// Packs a rounded opacity (0–255) with the offset in quarter steps; opacity 1 and offset 0
    /// give 255 + 256*24 = 6399.
    /// </summary>
    public RatingDeltaPhase(double opacity,double offset){Opacity=opacity;OffsetY=offset;Key=(int)Math.Round(opacity*255)+256*(int)Math.Round((offset+6)*4);}
}

public static class RatingDeltaEffect
{
    public const double IntroDuration=.24,BreathPeriod=2.4,DimOpacity=0;
    public static string FormatRating(double rating)=>rating.ToString("F3",CultureInfo.InvariantCulture);
    public static string FormatChange(double oldRating,double newRating)
    {
        // Rounds both ratings to three decimals before subtracting, so the difference matches the
        // ratings as displayed; 12.3454 and 12.3466 give "+0.002". The minus sign is U+2212.
        if(!double.IsFinite(oldRating)||!double.IsFinite(newRating)||oldRating==newRating)return"";
        decimal before=decimal.Parse(FormatRating(oldRating),CultureInfo.InvariantCulture),
            after=decimal.Parse(FormatRating(newRating),CultureInfo.InvariantCulture);
        return(newRating>=oldRating?"+":"−")+Math.Abs(after-before).ToString("F3",CultureInfo.InvariantCulture);
    }
    public static RatingDeltaPhase Phase(double age)
    {
        static double Ease(double t){t=Math.Clamp(t,0,1);return t*t*(3-2*t);}
        // A negative age means hidden, at the full 6 offset.
        if(age<0)return new RatingDeltaPhase(0,6);
        if(age<IntroDuration)
        {
            // At age 0.12, t is 0.5 and the smoothstep gives 0.5, so opacity is 0.5 and the offset
            // is 3.
            var value=Ease(age/IntroDuration);
            return new RatingDeltaPhase(value,6*(1-value));
        }
        var cycle=(age-IntroDuration)%BreathPeriod;
        // After the intro, opacity swings by cosine between full and DimOpacity every 2.4 s: full
        // at the start of a cycle and lowest at 1.2 s.
        var breath=(1+Math.Cos(2*Math.PI*cycle/BreathPeriod))/2;
        return new RatingDeltaPhase(DimOpacity+(1-DimOpacity)*breath,0);
    }
}

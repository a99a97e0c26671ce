using QuaneTo.Core.Online;

namespace QuaneTo.Core.Studio;

/// <summary>
/// Where the attention goes in a piece that listens to the world. A piece with a night and a
/// twelve-hour cycle has twenty-four instruments moving at once, and no instrument is more
/// interesting than any other — so most of the time there is none. The spotlight turns the
/// problem around: once every few bars one instrument SPEAKS BY ITSELF — the moon, then the
/// greenhouse gases, then the sunrise — over the same backup the composer wrote for that
/// input, which is exactly what a silent link plays. Everything else keeps evolving under
/// it: listening to the world when there is time to listen, and making music from
/// the piece.
/// </summary>
public sealed record SpotlightNow(string Input, double From, double To, double Value, double T, int Index, int Count);

public static class Spotlight
{
    /// <summary>The number of bars each input leads when the piece does not say otherwise.</summary>
    public const int DefaultBars = 8;

    /// <summary>The fraction of a stretch spent GLIDING rather than sitting: the piece has to
    /// be unmistakably AT the new number before the spotlight moves on, which is what an
    /// instrument that "speaks by itself" means, and also why hand-offs never jump.</summary>
    public const double Glide = 0.7;

    /// <summary>The inputs that can take the lead: the DATA ones. The seasons and the place are
    /// slow CONTEXT — you would wait half a year to hear one of them, which stops being a hand-
    /// off and becomes a record the piece is stuck playing.</summary>
    public static List<string> Inputs(Piece piece, Func<string, InputInfo?> info) =>
        Influences.For(piece)
                  .Where(l => l.Kind == InfluenceKind.Data)
                  .Select(l => l.Input)
                  .Distinct()
                  .Where(i => info(i) is { Baseline: not null, Min: not null, Max: not null }) // invented noise has no range to glide across
                  .ToList();

    /// <summary>Who is speaking at this bar — or null when the spotlight is off or nobody can speak.
    /// It is a PURE FUNCTION of the bar and the piece, which is the whole point: the desktop asks it
    /// from its 5 Hz tick, a phone asks it from its own clock halfway across the planet, and they
    /// cannot disagree about who had the floor.</summary>
    public static SpotlightNow? At(Piece piece, double bars, Func<string, InputInfo?> info, Func<string, double?> real)
    {
        var s = piece.Spotlight;
        if (s is not { On: true }) return null;
        var inputs = Inputs(piece, info);
        if (inputs.Count == 0) return null;
        // Bars below 2 are raised to 2, so a stretch is never shorter than two bars and there is
        // no division by zero.
        var every = Math.Max(2, piece.Spotlight?.Bars ?? DefaultBars);
        // Negative bar counts count as bar zero, so the stretch number is never negative and the
        // modulo below never gives a negative index.
        var number = (long)Math.Floor(Math.Max(0, bars) / every);
        var index = (int)(number % inputs.Count);          // round the list, in the same order every lap
        var input = inputs[index];
        // The lead still goes to this input when its live value is missing, but nobody speaks: the
        // caller gets null rather than a glide towards nothing.
        if (info(input) is not { Baseline: not null } i0 || real(input) is not { } to) return null;
        var from = i0.Baseline!.Value;
        // With the default eight bars the glide takes 5.6 bars. At bar 2.8 of a stretch t is 0.5,
        // and from bar 5.6 to the hand-off t holds at 1, so the value sits at the real number.
        var t = Math.Clamp((bars - number * every) / (every * Glide), 0, 1);
        // Smoothstep: 0 and 1 at the ends with zero slope there, and 0.5 at t = 0.5.
        var e = t * t * (3 - 2 * t);                        // slow out, slow back in — there is no jump into the spotlight and none out of it
        return new SpotlightNow(input, from, to, from + (to - from) * e, t, index, inputs.Count);
    }

    /// <summary>The same thing as a move ON THE PIECE — every control that is listening steps
    /// to where the spotlight fell, through the ControlMixer's one shared override set, which
    /// is how the telephone hears it instead of fighting it. Off, nobody overrides and nothing
    /// has changed.</summary>
    public static SpotlightNow? Apply(Piece piece, ControlMixer mixer, double bars,
        Func<string, InputInfo?> info, Func<string, double?> real)
    {
        var now = At(piece, bars, info, real);
        // Overrides are cleared on every call, so when the spotlight is off or At returns null,
        // the mixer is left with no override at all.
        mixer.ClearOverrides();
        if (now is not null && info(now.Input) is { } i)
        {
            var e = now.T * now.T * (3 - 2 * now.T);                      // the same easing the number used
            // The ease is applied between the scaled ends rather than by scaling the eased number.
            // A nonlinear Scale would therefore land between the scaled ends, not on
            // Scale(now.Value).
            var sc = i.Scale(now.From) + (i.Scale(now.To) - i.Scale(now.From)) * e;
            mixer.Override(now.Input, (int)Math.Round(sc));
        }
        return now;
    }
}

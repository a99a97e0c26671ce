namespace QuaneTo.Core.Studio;

/// <summary>
/// What each drum piece is *for*: kicks, snares, hi-hats, percussion and toms, by the
/// drum note's pitch. <see cref="Plays"/> tells which parts sound at an energy level:
/// level 1 and below the kick alone; 2 adds the hi-hats; 3 the hi-hats and the
/// percussion; 4 the hi-hats and the snare; above that everything.
/// </summary>
public static class DrumParts
{
    /// <summary>
    /// The order of parts shown and iterated. Of only ever returns one of these names.
    /// </summary>
    public static readonly string[] All = ["kick", "snare", "hihat", "perc", "toms"];

    /// <summary>
    /// Any pitch not listed counts as percussion, including every pitch outside the drum range.
    /// </summary>
    public static string Of(int pitch)
    {
        return pitch switch
        {
            35 or 36 => "kick",
            37 or 38 or 40 => "snare",
            42 or 44 or 46 or 51 or 53 or 59 => "hihat",
            41 or 43 or 45 or 47 or 48 or 49 or 50 or 52 or 55 or 57 => "toms",
            _ => "perc",
        };
    }

    /// <summary>
    /// Levels are cumulative, except at 3 and 4. Level 3 adds perc without snare, and 4 adds snare
    /// but drops perc. Toms sound only at level 5 and above.
    /// </summary>
    public static bool Plays(int level, string part)
    {
        return level switch
        {
            <= 1 => part == "kick",
            2 => part == "kick" || part == "hihat",
            3 => part == "kick" || part == "hihat" || part == "perc",
            4 => part == "kick" || part == "hihat" || part == "snare",
            _ => true,
        };
    }

    /// <summary>
    /// An unknown part is returned as it is, so the label is never empty.
    /// </summary>
    public static string Label(string part)
    {
        return part switch
        {
            "kick" => "Kick",
            "snare" => "Snare",
            "hihat" => "Hi-hat",
            "perc" => "Percussion",
            "toms" => "Toms",
            _ => part,
        };
    }

    /// <summary>“melody/1” belongs to “melody”.</summary>
    public static string TrackOf(string id)
    {
        // A slash at index 0 does not count as a separator, so "/x" stays whole.
        int slash = id.IndexOf('/');
        return slash > 0 ? id.Substring(0, slash) : id;
    }
}

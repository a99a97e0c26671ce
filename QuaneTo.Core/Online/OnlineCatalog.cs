/*
 * Lists the online sources the app knows and maps an input name such as "Quakes.Mag" to the source
 * whose Prefix is the text before its first dot. Info holds one shared instance of each source for
 * lookups, while Create returns new instances on every call.
 */
namespace QuaneTo.Core.Online;

public static class OnlineCatalog
{
    public static OnlineSource[] Create() =>
    [
        new WeatherSource(), new SkySource(), new AirSource(), new SeaSource(),
        new PlanesSource(), new BikesSource(), new PowerSource(), new SpaceSource(),
        new QuakesSource(), new IssSource(), new PlatesSource(),
        new CarbonSource(), new WarmingSource(), new IceSource(), new ClockSource(),
        new GridSource(), new PulseSource(), new MoveSource()
    ];

    public static readonly OnlineSource[] Info = Create();
    public static readonly string[] Groups = ["Nature", "Movement", "Energy", "Science", "Climate"];
    /// <summary>
    /// Every source's inputs, in catalog order; Info is declared above, so it is already set when
    /// this runs.
    /// </summary>
    public static readonly string[] Inputs = [.. Info.SelectMany(s => s.Inputs.Select(i => i.Input))];
    public static OnlineSource? SourceOf(string input)
    {
        if (string.IsNullOrEmpty(input)) return null;
        var dot = input.IndexOf('.');
        // No dot, or a dot at index 0, gives null, so "Quakes" and ".Mag" have no source.
        if (dot <= 0) return null;
        var prefix = input[..dot];
        return Info.FirstOrDefault(s => s.Prefix == prefix);
    }
    /// <summary>
    /// Needs both a known prefix and an exact listed input: "Quakes.Foo" finds a source but is not
    /// online.
    /// </summary>
    public static bool IsOnline(string input)
        => SourceOf(input) is { } source && source.Inputs.Any(i => i.Input == input);
    /// <summary>
    /// Unknown inputs label and describe as themselves.
    /// </summary>
    public static string Label(string input) => SourceOf(input)?.Inputs.FirstOrDefault(i => i.Input == input)?.Label ?? input;
    public static string Describe(string input)
    {
        var source = SourceOf(input);
        return source is null ? input : $"{source.Name} · {source.Coverage} · new data {source.EveryText}";
    }
}

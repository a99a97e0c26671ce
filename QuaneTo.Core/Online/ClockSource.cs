using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace QuaneTo.Core.Online;

/// The Climate Clock: how long until 1.5 °C is past, what share of the world's
/// power is renewable, and what the carbon clock's own newsfeed says.
/// One request, the whole clock.
public sealed class ClockSource : OnlineSource
{
    private const string Url = "https://api.climateclock.world/v2/clock.json";

    public override string Prefix => "Clock";
    public override string Name => "Climate Clock";
    public override string Group => "Climate";
    public override string Provider => "Climate Clock";
    public override bool UsesPlace => false;
    public override TimeSpan FetchEvery => TimeSpan.FromHours(1);   // "the good news is updated every hour"
    public override string WhyThisOften => "the good news is updated every hour";

    /// <summary>now() — settable, because a test cannot wait a year for the deadline to pass.</summary>
    public Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;

    /// <summary>What came back: the deadline, the renewable share with its rate of change, both turned
    /// into numbers against "now" when read, and the newsfeed.</summary>
    public Clock? Current { get; private set; }

    public override bool HasData => Current != null;

    /// <summary>Until when the news input stays on after a new headline lands.</summary>
    private DateTime _newsHitUntil = DateTime.MinValue;

    public sealed record Headline(DateTime At, string Title, string Source, string Link);

    public sealed record Clock(
        DateTime Deadline,
        double RenewablesAt0, DateTime RenewablesFrom, double RenewablesPerSecond,
        List<Headline> News);

    public static Clock Parse(string json)
    {
        var data = System.Text.Json.JsonDocument.Parse(json).RootElement.GetProperty("data").GetProperty("modules");

        // A missing deadline or renewables module throws here, and Current keeps its earlier
        // value.
        var deadline = Time(data.GetProperty("carbon_deadline_1"), "timestamp");
        var share = data.GetProperty("renewables_1");

        var news = new List<Headline>();
        // The newsfeed is optional; without it the clock still loads with an empty list.
        if (data.TryGetProperty("newsfeed_1", out var feed) && feed.TryGetProperty("newsfeed", out var items))
            foreach (var item in items.EnumerateArray())
            {
                static string S(System.Text.Json.JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString()!.Trim() : "";
                var title = S(item, "headline");
                // An entry without a headline or a readable date is dropped, not reported with a
                // guessed time.
                if (title == "" || !DateTime.TryParse(S(item, "date"), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal, out var at))
                    continue;
                news.Add(new Headline(at, title, S(item, "source"), S(item, "link")));
            }

        return new Clock(
            deadline,
            D(share, "initial"), Time(share, "timestamp"), D(share, "rate"),
            news.OrderBy(x => x.At).ToList());
    }

    public void Load(string json)
    {
        var before = Current;
        Current = Parse(json);
        if (before == null) return;
        // Only headlines dated after the newest one already held count as new, since News is
        // sorted by date. On the first load nothing is reported, so a restart does not replay the
        // whole feed.
        var seen = before.News.Count > 0 ? before.News[^1].At : DateTime.MinValue;
        foreach (var h in Current.News.Where(h => h.At > seen))
        {
            Report(new SourceEvent(h.At, "news", h.Title + (h.Source != "" ? " (" + h.Source + ")" : ""), "Clock.News", h.Link == "" ? null : h.Link));
            // Each new headline pushes the pulse end to four seconds from now, so a burst of
            // headlines gives one pulse, not one each.
            _newsHitUntil = Now() + TimeSpan.FromSeconds(4);
        }
    }

    private static DateTime Time(System.Text.Json.JsonElement e, string n)
        => DateTime.Parse(e.GetProperty(n).GetString()!, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal);

    public override async Task FetchAsync(System.Net.Http.HttpClient http, GeoPlace p, CancellationToken ct)
        => Load(await GetTextAsync(http, Url, ct));

    public override Reading? Read(string input)
    {
        if (Current is not { } c) return null;
        var now = Now();
        return input switch
        {
            "Clock.Deadline" => new(Math.Max(0, (c.Deadline - now).TotalDays / 365.25), now),   // years left
            "Clock.Renewables" => new(c.RenewablesAt0 + c.RenewablesPerSecond * (now - c.RenewablesFrom).TotalSeconds, now),
            "Clock.News" => new(now < _newsHitUntil ? 1 : 0, now),
            _ => null,
        };
    }

    public override int[] Values() => [
        Inputs[0].Scale(Read("Clock.Deadline")!.Value),
        Inputs[1].Scale(Read("Clock.Renewables")!.Value),
        Now() < _newsHitUntil ? 127 : 0,
    ];

    public override InputInfo[] Inputs { get; } =
    [
        Labels.Of("Clock.Deadline")[0] with { Unit = "years", Min = 0, Max = 10, Decimals = 2, Baseline = 10 },
        // The Climate Clock's own goal is 100 %, shown as a reference.
        Labels.Of("Clock.Renewables")[0] with { Unit = "%", Min = 0, Max = 30, Decimals = 2, Baseline = 100, References = [new Reference("Goal", 100)] },
        Labels.Of("Clock.News")[0],
    ];

    public override IEnumerable<string> Lines()
    {
        if (Current is not { } c) yield break;
        yield return Inputs[0].Format(Read("Clock.Deadline")!.Value) + " left for 1.5 °C · renewables "
            + Inputs[1].Format(Read("Clock.Renewables")!.Value);
        if (c.News.Count > 0) yield return "news: " + c.News[^1].Title;
    }
}

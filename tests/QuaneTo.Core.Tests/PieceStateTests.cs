/*
 * Tests PieceState: participants joining, leaving and updating, with the people count and
 * engagement that follow; a timeline capped at MaxEvents and kept in time order; and a JSON round
 * trip that rejects foreign or malformed input.
 */
using QuaneTo.Core.Studio;
using Xunit;

namespace QuaneTo.Core.Tests;

public class PieceStateTests
{
    /// <summary>
    /// A fixed UTC instant makes every expected timestamp exact.
    /// </summary>
    static readonly DateTime T0 = new(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void JoinLeaveUpdate_CountPeopleAndEngagement()
    {
        var s = new PieceState();
        s.Join(new Participant("a", "Ann", "lead", T0, 1), T0);
        // Going by the expected counts, an activity of 0.49 is not active while 0.5 and 1 are, so
        // two of the three are active.
        s.Join(new Participant("b", "Bo", "crowd", T0.AddSeconds(1), 0.49), T0);
        s.Join(new Participant("c", "Cy", "crowd", T0.AddSeconds(2), 0.5), T0.AddSeconds(2));
        // The people value is stamped with the time of the latest join.
        Assert.Equal((T0.AddSeconds(2), 3.0), s.Get(PieceState.PeopleKey));
        var e = s.Engagement();
        Assert.Equal((3, 2), (e.Playing, e.Active));
        Assert.Equal([new RoleEngagement("crowd", 2, 1), new RoleEngagement("lead", 1, 1)], e.Roles);
        s.Leave("b", T0.AddSeconds(3));
        s.Leave("b", T0.AddSeconds(4));                            // unknown now: nothing happens
        s.Update(new Participant("zz", "Z", "lead", T0));          // unknown: ignored
        // Dropping this participant to 0 leaves one active of two playing.
        s.Update(new Participant("c", "Cy", "crowd", T0.AddSeconds(2), 0));
        Assert.Equal((2.0, 2, 1), (s.Last(PieceState.PeopleKey)!.Value, s.Engagement().Playing, s.Engagement().Active));
        Assert.Equal(["Ann joined as lead", "Bo joined as crowd", "Cy joined as crowd", "Bo left"], s.Events.Select(x => x.Title));
        Assert.Equal(["a", "c"], s.People.Select(p => p.Id));
    }

    [Fact]
    public void Add_KeepsTheNewestTwentyByTime()
    {
        var s = new PieceState();
        // From 25 events a minute apart, only the newest 20 (n5…n24) are kept.
        for (int i = 0; i < 25; i++) s.Add(new TimelineEvent(T0.AddMinutes(i), TimelineEvent.News, "n" + i));
        s.Add(new TimelineEvent(T0.AddMinutes(-1), TimelineEvent.News, "old"));   // replayed, older than all kept
        Assert.Equal(PieceState.MaxEvents, s.Events.Count);
        Assert.Equal(("n5", "n24"), (s.Events[0].Title, s.Events[^1].Title));
        // At 5.5 minutes it is newer than n5, so n5 is dropped as oldest and "mid" becomes first,
        // ahead of n6.
        s.Add(new TimelineEvent(T0.AddMinutes(5.5), TimelineEvent.Goal, "mid"));
        Assert.Equal(("mid", "n6"), (s.Events[0].Title, s.Events[1].Title));
    }

    [Fact]
    public void ToJsonFromJson_RoundTrips()
    {
        var s = new PieceState();
        s.Set(PieceState.InputKey("Weather.Wind"), 3.141592, T0);
        s.Join(new Participant("a", "Ann", "lead", T0, 0.7, Drives: "verse"), T0);
        s.Add(new TimelineEvent(T0, TimelineEvent.Change, "wind", Input: "Weather.Wind"));
        var back = PieceState.FromJson(s.ToJson())!;
        // The value comes back rounded to four decimals.
        Assert.Equal((T0, 3.1416), back.Get("in:Weather.Wind"));
        Assert.Equal(s.ToJson(), back.ToJson());                 // events, people and values all came back
        Assert.Null(PieceState.FromJson("""{"format":"other","version":1}"""));
        Assert.Null(PieceState.FromJson("not json"));
        // Only the two-element entry is read back; the three-element one is dropped.
        var partial = PieceState.FromJson("""{"format":"quaneto-state","values":{"x":[1,2,3],"y":[0,5]}}""")!;
        Assert.Equal(["y"], partial.Keys);
    }
}

/*
 * Exercises the control layer. ControlMixer gathers per-player sensor values and room-wide online
 * values into one raw value from 0 to 127 per control, and Value maps that raw value into the
 * control's range. RoleCasting, Spotlight, Influences and InfluenceTracker build on the mixer and
 * on the piece's controls. The tests feed values with SetSensor and SetOnline, steer them with
 * Solo, Mute, Override and Manual, and read the results with Raw, Value and Choice. Where time
 * matters, the mixer's Now is pointed at a local variable so the test moves the clock itself.
 */
using QuaneTo.Core.Online;
using QuaneTo.Core.Studio;
using Xunit;

namespace QuaneTo.Core.Tests;

public class ControlTests
{
    static readonly Scene S = new() { Id = "s" };

    [Fact]
    public void Mixer_AveragesPlayersUnderSoloMuteOverrideAndManual()
    {
        var m = new ControlMixer();
        var c = new Control { Target = "density", Input = "Gyro.Pitch", Range = [0, 1] };
        m.SetSensor("a", "Gyro.Pitch", 100); m.SetSensor("b", "Gyro.Pitch", 27);
        // (100 + 27) / 2 = 63.5 gives 64, and Range [0, 1] maps raw 64 to 64/127; the last
        // argument, 96, is the bar length the timing tests below rely on.
        Assert.Equal(64 / 127.0, m.Value(S, c, 0, 96));    // 63.5 rounds to even
        m.Solo("a/Gyro.Pitch", true);
        // A solo written "player/input" leaves only player a's 100.
        Assert.Equal(100, m.Raw(S, c, 0));
        m.Solo("a/Gyro.Pitch", false);
        m.Mute("Gyro.Pitch", true); m.Override("Gyro.Pitch", 10);
        Assert.Equal(1, m.Value(S, c, 0, 96));             // mute beats every source; density rests at its top
        m.Mute("Gyro.Pitch", false);
        // With the mute lifted, the override of 10 replaces the two players' average.
        Assert.Equal(10, m.Raw(S, c, 0));
        m.Manual("Gyro.Pitch", 200);
        Assert.Equal(127, m.Raw(S, c, 0));                 // manual outranks override, clamped
        var pick = new Control { Target = "scale", Input = "Gyro.Pitch", Choices = ["a", "b", "c", "d"] };
        // Choice spreads the raw value over the four choices: 127 picks the last, and a new mixer
        // with no input gives the first.
        Assert.Equal(("d", "a"), (m.Choice(S, pick, 0, 96), new ControlMixer().Choice(S, pick, 0, 96)));
        // a room-wide value is silenced by another input's solo, as every other source is
        var here = new Control { Target = "density", Input = "Game.Here", Range = [0, 1] };
        // An empty player name marks the value as room-wide.
        m.SetOnline("", "Game.Here", 80);
        m.Solo("Gyro.Pitch", true);
        Assert.Null(m.Raw(S, here, 0));
    }

    [Fact]
    public void Mixer_ManyRulesRolesOnlineLatchAndSmooth()
    {
        double now = 0;
        // Now reads the local now, so the "moved lately" window in ActiveCount can be stepped by
        // hand.
        var m = new ControlMixer { Now = () => now };
        m.SetSensor("a", "Touch.X", 10); m.SetSensor("b", "Touch.X", 90); m.SetSensor("c", "Touch.X", 50);
        m.SetRole("a", "crowd"); m.SetRole("b", "lead"); m.SetRole("c", "*");
        int? Raw(ManyRule many, string? role = null, long bar = 0) =>
            m.Raw(S, new Control { Target = "velocity", Input = "Touch.X", Many = many, Role = role }, bar);
        // Of 10, 90 and 50, Highest gives 90 and Lowest gives 10; Turns at bar 4 lands on b's 90.
        Assert.Equal((90, 10, 90), (Raw(ManyRule.Highest), Raw(ManyRule.Lowest), Raw(ManyRule.Turns, bar: 4)));
        // Role "crowd" leaves out b, the lead, so a's 10 and c's 50 average to 30.
        Assert.Equal(30, Raw(ManyRule.Average, "crowd"));     // a, and c who plays every role
        now = 10;
        m.SetSensor("a", "Touch.X", 11);
        // 127 × 1/3 = 42.3, shown as 42: only a changed at time 10, while b and c were last set at
        // time 0.
        Assert.Equal(42, Raw(ManyRule.ActiveCount));          // 1 of 3 moved lately
        // an internet input never falls back to players
        var wind = new Control { Target = "tempo", Input = "Weather.Wind", Range = [60, 180] };
        m.SetSensor("a", "Weather.Wind", 100);
        // A player's Weather.Wind sensor is ignored, so Raw stays null until SetOnline supplies
        // the room value.
        Assert.Null(m.Raw(S, wind, 0));
        m.SetOnline("", "Weather.Wind", 90);
        Assert.Equal(90, m.Raw(S, wind, 0));
        var bar = new Control { Target = "velocity", Input = "Touch.Y", Range = [0, 127], When = ControlTiming.Bar };
        m.SetSensor("a", "Touch.Y", 10);
        Assert.Equal(10, m.Value(S, bar, 0, 96));
        m.SetSensor("a", "Touch.Y", 100);
        // When = Bar: the 10 read at tick 0 holds at tick 50, and the new 100 shows only at tick
        // 96, the next bar.
        Assert.Equal((10.0, 100.0), (m.Value(S, bar, 50, 96), m.Value(S, bar, 96, 96)));   // held to the bar
        var smooth = new Control { Target = "velocity", Input = "Touch.Y", Range = [0, 127], Smooth = 1 };
        Assert.Equal(100, m.Value(S, smooth, 0, 96));
        m.SetSensor("a", "Touch.Y", 0);
        // The first reading jumps straight to 100; after the input drops to 0, the value 24 ticks
        // later is 100·e⁻¹, so with Smooth = 1 the time constant is 24 of the 96 ticks.
        Assert.Equal(100 * Math.Exp(-1), m.Value(S, smooth, 24, 96)!.Value, 6);
    }

    [Fact]
    public void RoleCasting_DrawsTheShortestRoleAndRebalances()
    {
        var p = DemoPiece.Create();
        var rng = new Random(1);
        // Random(1) makes the draws repeat. With nobody cast the draw is "player"; once one player
        // holds it, "crowd" is the shorter role.
        Assert.Equal("player", RoleCasting.Draw(p, new Dictionary<string, string>(), rng));
        Assert.Equal("crowd", RoleCasting.Draw(p, new Dictionary<string, string> { ["x"] = "player" }, rng));
        // A piece with no roles draws null.
        Assert.Null(RoleCasting.Draw(new Piece(), new Dictionary<string, string>(), rng));
        var now = new Dictionary<string, string> { ["x"] = "player", ["y"] = "player" };
        // Two players both in "player": exactly one is moved to "crowd".
        var move = Assert.Single(RoleCasting.Rebalance(p, now, rng));
        Assert.Equal(("crowd", "player"), (move.Role, now[move.Who]));   // the caller's map is left alone
        // One player in each role is already balanced, so there are no moves.
        Assert.Empty(RoleCasting.Rebalance(p, new Dictionary<string, string> { ["x"] = "player", ["y"] = "crowd" }, rng));
    }

    static Piece DataPiece(bool on = true) => new()
    {
        Spotlight = new SpotlightSettings { On = on },
        Controls = [new() { Target = "tempo", Input = "Weather.Wind" }, new() { Target = "density", Input = "Weather.Temp" },
                    new() { Target = "velocity", Input = "Gyro.Pitch" }],
    };

    /// <summary>
    /// Every input reports the range 0..20 with baseline 5, so a new lead starts at 5.
    /// </summary>
    static InputInfo? Info(string i) => new(i, i) { Min = 0, Max = 20, Baseline = 5 };

    [Fact]
    public void Spotlight_HandsTheLeadRoundTheDataInputsAndGlides()
    {
        var p = DataPiece();
        SpotlightNow? At(double bars) => Spotlight.At(p, bars, Info, _ => 15);
        // Count 2: only the two Weather controls take the lead and the gyro control is left out;
        // at bar 0 the lead is Wind at its baseline of 5.
        Assert.Equal(("Weather.Wind", 2, 5.0), (At(0)!.Input, At(0)!.Count, At(0)!.Value));
        // The lead glides from baseline 5 to the live 15: at 2.8 bars, half of 5.6, smoothstep is
        // 0.5, giving 10.
        Assert.Equal((10.0, 15.0), (Math.Round(At(2.8)!.Value, 6), At(6)!.Value));   // smoothstep over 5.6 bars
        // The lead passes to Temp by bar 8 and back to Wind by bar 16.
        Assert.Equal(("Weather.Temp", "Weather.Wind"), (At(8)!.Input, At(16)!.Input));
        // With no live value for any input there is no spotlight.
        Assert.Null(Spotlight.At(p, 0, Info, _ => null));
        var (m, into) = (new ControlMixer(), new Dictionary<string, int>());
        Spotlight.Apply(p, m, 6, Info, _ => 15);
        m.InputsNow(into);
        // 15 on 0..20 is 0.75, and 0.75 × 127 = 95.25, which gives 95.
        Assert.Equal(95, into["Weather.Wind"]);                 // 15 of 0..20 on 0..127
        // With the spotlight off, Apply returns null and the next InputsNow read finds no
        // override.
        Assert.Null(Spotlight.Apply(DataPiece(false), m, 6, Info, _ => 15));
        m.InputsNow(into);
        Assert.Empty(into);                                      // off: nobody overrides
    }

    [Fact]
    public void Influences_AndTracker()
    {
        var list = Influences.For(DemoPiece.Create());
        Assert.Equal(6, list.Count);                             // fixed controls left out
        // Tempo is fed by data and density by people, with no role set.
        Assert.Equal((InfluenceKind.Data, InfluenceKind.People, (string?)null), (list.Single(i => i.Target == "tempo").Kind,
            list.Single(i => i.Target == "density").Kind, list.Single(i => i.Target == "density").Role));
        // A Series input counts as Date and Game.Here as Room.
        Assert.Equal((InfluenceKind.Date, InfluenceKind.Room), (Influences.KindOf("Series.co2"), Influences.KindOf("Game.Here")));
        // The result lists velocity once and then weird; the repeated pair, the pair with an empty
        // input and the "nothing" target add no entries.
        Assert.Equal(["velocity", "weird"], Influences.ForPatch([("Gyro.Roll", "velocity"), ("Gyro.Roll", "velocity"), ("", "velocity"),
            ("Mic.Level", "nothing"), ("Mic.Level", "weird")]).Select(r => r.Target));
        var p = new Piece { Controls = [new Control { Target = "velocity", Input = "Key.A", Range = [0, 127] }] };
        var m = new ControlMixer { Now = () => 0 };
        var tracker = new InfluenceTracker();
        var t0 = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        m.SetSensor("p1", "Key.A", 10);
        var first = tracker.Update(p, m, 0, t0).Single();       // the first value does not pulse
        Assert.Equal((0.0, 10 / 127.0, "p1"), (first.Pulse, first.Level, first.Contributors.Single()));
        m.SetSensor("p1", "Key.A", 20);
        // A change from 10 to 20 pulses at full strength, 1.
        Assert.Equal(1, tracker.Update(p, m, 0, t0).Single().Pulse);
        // After 0.6 s the same pulse has fallen to 0.5.
        Assert.Equal(0.5, tracker.Update(p, m, 0, t0.AddSeconds(0.6)).Single().Pulse, 6);
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuaneTo.Core.Engine;
using QuaneTo.Core.Model;
using QuaneTo.Core.Online;

namespace QuaneTo.Core.Studio;

/// <summary>How a performance moves through the scenes: straight through, or as themes chosen live.</summary>
public enum PieceForm { Linear, Themes }

/// <summary>
/// A piece: tracks of written notes, the scenes that cut it into parts, the roles people play,
/// the controls that let them (and the world) steer it. Ticks are 24 per quarter. Read from the
/// room's JSON (camelCase names, enums by name or number).
/// </summary>
public sealed class Piece
{
    public string Name { get; set; } = "";
    public string Composer { get; set; } = "";
    public string Key { get; set; } = "C";
    public string Scale { get; set; } = "Major";
    public double Bpm { get; set; } = 120;
    public int BeatsPerBar { get; set; } = 4;
    /// <summary>The patch every scene and role patch is copied from.</summary>
    public PatchBundle Base { get; set; } = new();
    public List<Track> Tracks { get; set; } = new();
    public List<Role> Roles { get; set; } = new();
    public List<CastingStep> Casting { get; set; } = new();
    /// <summary>Controls for the whole piece; each scene adds its own.</summary>
    public List<Control> Controls { get; set; } = new();
    public List<Scene> Scenes { get; set; } = new();
    public Performance Performance { get; set; } = new();
    /// <summary>Whether the measured meanings reshape the written music.</summary>
    public bool Meanings { get; set; }
    public PieceForm Form { get; set; }
    public int? ThemeBars { get; set; }
    public SpotlightSettings? Spotlight { get; set; }
    public List<DataSeries> Series { get; set; } = new();
    public List<PieceEvent> Events { get; set; } = new();

    public int TicksPerBar => BeatsPerBar * 24;

    /// <summary>Bars up to the end of the last scene or the last note, whichever is later.</summary>
    public int Bars
    {
        get
        {
            long end = 0;
            foreach (var t in Tracks) foreach (var n in t.Notes) end = Math.Max(end, n.Tick + n.Len);
            var bars = (int)((end + TicksPerBar - 1) / TicksPerBar);
            foreach (var s in Scenes) bars = Math.Max(bars, s.From + s.Bars);
            return bars;
        }
    }

    private Scene? _whole;
    /// <summary>The scene that owns the piece-level controls: one instance, so what is latched for
    /// them stays put.</summary>
    [JsonIgnore]
    public Scene WholePiece
    {
        get
        {
            _whole ??= new Scene { Id = "", Name = Name };
            _whole.Controls = Controls;
            return _whole;
        }
    }

    /// <summary>The scene the first cue plays, else the one at bar 0.</summary>
    [JsonIgnore]
    public Scene? HomeScene =>
        (Performance.Order.Count > 0 ? Scenes.FirstOrDefault(s => s.Id == Performance.Order[0].Scene) : null) ?? SceneAt(0);

    public Scene? SceneAt(int bar)
    {
        foreach (var s in Scenes)
            if (bar >= s.From && bar < s.From + s.Bars) return s;
        return null;
    }

    public Track? TrackById(string? id)
    {
        if (id is null) return null;
        foreach (var t in Tracks) if (t.Id == id) return t;
        return null;
    }

    public Role? RoleById(string id) => Roles.FirstOrDefault(r => r.Id == id);

    public DataSeries? SeriesById(string id) => Series.FirstOrDefault(s => s.Id == id);

    /// <summary>The controls reaching a scene: the piece's (owned by <see cref="WholePiece"/>), then the scene's own.</summary>
    public IEnumerable<(Scene Owner, Control Control)> ControlsIn(Scene s)
    {
        var whole = WholePiece;
        foreach (var c in Controls) yield return (whole, c);
        if (s == whole) yield break;
        foreach (var c in s.Controls) yield return (s, c);
    }

    /// <summary>One role per player: the casting step for the most players not above the count, its
    /// roles first, then its overflow role for everyone else. Without casting, the roles in order.</summary>
    public IReadOnlyList<string> RolesFor(int players)
    {
        var step = Casting.Where(c => c.Players <= players).OrderBy(c => c.Players).LastOrDefault();
        if (step is null) return Casting.Count > 0 ? [] : Roles.Select(r => r.Id).Take(players).ToList();
        var roles = step.Roles.Take(players).ToList();
        if (step.Overflow is { } more) while (roles.Count < players) roles.Add(more);
        return roles;
    }

    private static readonly JsonSerializerOptions Opts = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        AllowTrailingCommas = true,
    };

    /// <summary>The piece in a room's <c>pieceJson</c>, or null when it can't be read.</summary>
    public static Piece? FromJson(string json)
    {
        try { return JsonSerializer.Deserialize<Piece>(json, Opts); }
        catch (JsonException) { return null; }
    }
}

/// <summary>The order scenes are performed in.</summary>
public sealed class Performance
{
    public List<Cue> Order { get; set; } = new();
}

public sealed class Cue
{
    public string Scene { get; set; } = "";
}

/// <summary>From this many players on, these roles; anyone more takes <see cref="Overflow"/>.</summary>
public sealed class CastingStep
{
    public int Players { get; set; }
    public List<string> Roles { get; set; } = new();
    public string? Overflow { get; set; }
}

/// <summary>A stream of numbers the piece carries with it, read as input "Series.&lt;id&gt;".</summary>
public sealed class DataSeries
{
    public string Id { get; set; } = "";
    [JsonIgnore] public string Input => "Series." + Id;
    public string Name { get; set; } = "";
    public string Unit { get; set; } = "";
    public double? Min { get; set; }
    public double? Max { get; set; }
    public double? Baseline { get; set; }
    public List<SeriesPoint> Points { get; set; } = new();
    public List<Reference>? References { get; set; }
}

public sealed class SeriesPoint
{
    public double Value { get; set; }
}

/// <summary>Something that happens at a set time; its inputs are "Event.&lt;id&gt;.&lt;what&gt;".</summary>
public sealed class PieceEvent
{
    public string Id { get; set; } = "";
    public DateTime Start { get; set; }
    public string Title { get; set; } = "";
    public string InputFor(string what) => $"Event.{Id}.{what}";
}

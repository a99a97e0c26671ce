using System.Collections.Generic;

namespace QuaneTo.Core.Studio;

/// <summary>
/// A stretch of bars of the piece with its own harmony, tempo, tracks on or off, controls and
/// open voices. A scene's first phrase is its core: the theme as written.
/// </summary>
public sealed class Scene
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Color { get; set; } = "";
    public int From { get; set; }
    public int Bars { get; set; } = 8;
    public double? Bpm { get; set; }
    public string? Key { get; set; }
    public string? Scale { get; set; }
    /// <summary>One chord a bar, cycled over the scene.</summary>
    public List<string>? Chords { get; set; }
    /// <summary>Per track id, whether it plays here; a track not listed plays.</summary>
    public Dictionary<string, SceneTrack> Tracks { get; set; } = new();
    public List<Control> Controls { get; set; } = new();
    public List<OpenVoice> OpenVoices { get; set; } = new();
    /// <summary>The input that calls this scene up in a themes performance.</summary>
    public SceneCall? Call { get; set; }

    public string? ChordAt(int barInScene) =>
        Chords is { Count: > 0 } c ? c[((barInScene % c.Count) + c.Count) % c.Count] : null;

    /// <summary>The first phrase states the theme, so meanings leave its melody and chords as written.</summary>
    public bool InCore(int barInScene) => barInScene >= 0 && barInScene < PieceSequencer.PhraseBars;

    public bool Plays(string trackId) => !Tracks.TryGetValue(trackId, out var t) || t.On;
}

public sealed class SceneTrack
{
    public bool On { get; set; } = true;
}

/// <summary>A scene is called while <see cref="Input"/> is at or above <see cref="Above"/> (0..127).</summary>
public sealed class SceneCall
{
    public string Input { get; set; } = "";
    public int Above { get; set; } = 64;
}

/// <summary>A track handed to a role's phones to play live in a scene; its written part rests.</summary>
public sealed class OpenVoice
{
    public string Track { get; set; } = "";
    public string Role { get; set; } = "";
    public string? Input { get; set; }
    public List<int>? Pads { get; set; }
}

using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using QuaneTo.Core.Online;

namespace QuaneTo.Core.Studio;

/// <summary>Whether a target takes a number from a range or one of a list of words.</summary>
public enum ControlKind { Range, Choice }

/// <summary>When a control takes a new value: live while its input moves, or once a bar or a beat.</summary>
public enum ControlTiming { WhileHolding, Bar, Beat }

/// <summary>How the values of several players become one; Average is the default.</summary>
public enum ManyRule { Average, Highest, Lowest, Random, Turns, Split, ActiveCount, HostPicks }

/// <summary>How several controls driving one number combine; Average is the default.</summary>
public enum CombineRule { Average, Sum, Highest, Lowest }

/// <summary>Where an input comes from; Keyboard is anything not known to come from elsewhere.</summary>
public enum InputSource { Keyboard, Phones, Internet, Data, Room }

/// <summary>
/// Points an input at a target (of one track, or of all): a number across <see cref="Range"/>
/// or a word from <see cref="Choices"/>. Without an input it is fixed: the composer's
/// <see cref="Value"/> or <see cref="Choice"/>.
/// </summary>
public sealed class Control
{
    public string Target { get; set; } = "";
    public string? Track { get; set; }
    public string? Role { get; set; }
    public string? Input { get; set; }
    public string? Choice { get; set; }
    public double[]? Range { get; set; }
    /// <summary>Time constant of the glide to a new value, in beats; 0 or less glides not at all.</summary>
    public double Smooth { get; set; }
    public List<string>? Choices { get; set; }
    public double? Value { get; set; }
    public ControlTiming When { get; set; }
    public ManyRule Many { get; set; }
    public CombineRule Combine { get; set; }
    /// <summary>The place an online input is read for; null reads the room's own.</summary>
    public GeoPlace? Place { get; set; }

    [JsonIgnore] public bool IsFixed => string.IsNullOrEmpty(Input);
    /// <summary>"track/target", or the target alone for the whole piece.</summary>
    [JsonIgnore] public string PropertyKey => Track != null ? Track + "/" + Target : Target;
    [JsonIgnore] public InputSource Source => Sensors.SourceOf(Input);

    /// <summary>A 0..127 input value across the range; null without one.</summary>
    public double? ValueFor(int raw) =>
        Range is [var lo, var hi] ? lo + (hi - lo) * Math.Clamp(raw, 0, 127) / 127.0 : null;

    /// <summary>The choice a 0..127 input value falls on, the list cut into equal parts.</summary>
    public string? ChoiceFor(int raw) =>
        Choices is { Count: > 0 } c ? c[Math.Clamp(raw, 0, 127) * c.Count / 128] : null;
}

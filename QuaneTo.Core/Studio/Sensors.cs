using System.Collections.Generic;
using System.Linq;
using QuaneTo.Core.Engine;
using QuaneTo.Core.Online;

namespace QuaneTo.Core.Studio;

/// <summary>Where an input comes from, by its name.</summary>
public static class Sensors
{
    /// <summary>Game signals are the room's, "Series."/"Event." inputs the piece's own data, the
    /// online catalog's the internet's, device sensors the phones'; anything else the keyboard.</summary>
    public static InputSource SourceOf(string? input)
    {
        if (string.IsNullOrEmpty(input)) return InputSource.Keyboard;
        if (GameInputs.Find(input) is not null) return InputSource.Room;
        if (input.StartsWith("Series.") || input.StartsWith("Event.")) return InputSource.Data;
        if (OnlineCatalog.IsOnline(input)) return InputSource.Internet;
        return PatchSensors.ForInput(input) is { } s && !PatchSensors.IsOnline(s) ? InputSource.Phones : InputSource.Keyboard;
    }
}

/// <summary>Every input name known: the phones' sensors, the online catalog's and the game's.</summary>
public static class Inputs
{
    public static readonly IReadOnlyCollection<string> All = new HashSet<string>(
        QuaneToEngine.Slots.Values.SelectMany(s => s.Select(x => x.Input))
            .Concat(Enumerable.Range(1, 5).Select(i => $"Color {i}"))
            .Concat(OnlineCatalog.Inputs).Concat(GameInputs.Inputs));
}

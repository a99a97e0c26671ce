namespace QuaneTo.Core.Studio;

using System.Text.Json.Serialization;

/// <summary>A spotlight every so many bars, which can be switched off.</summary>
public sealed class SpotlightSettings
{
    /// <summary>
    /// The initial values apply when a key is missing from the JSON.
    /// </summary>
    [JsonPropertyName("on")]
    public bool On { get; set; } = true;
    /// <summary>Bars between spotlights.</summary>
    [JsonPropertyName("bars")]
    public int Bars { get; set; } = 8;
}

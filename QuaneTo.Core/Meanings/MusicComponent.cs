using System;
using System.Linq;
using System.Text.Json.Serialization;

namespace QuaneTo.Core.Meanings
{
    /// <summary>
    /// The ladder of ONE road: a staircase of simpler Music into a richer one -
    /// or, in registry/music_components.json, the three roads themselves (a
    /// one-step ladder reaching Music). Track-type applicability and
    /// the Meaning-per-parameter mapping are per ladder step.
    /// </summary>
    public sealed record MusicComponent(
        [property: JsonPropertyName("id")]       string Id,
        [property: JsonPropertyName("category")] string Category,
        [property: JsonPropertyName("label")]    string Label,
        [property: JsonPropertyName("steps")]    string Steps,
        [property: JsonPropertyName("level")]    string Level,
        [property: JsonPropertyName("tracks")]   string[] Tracks,
        [property: JsonPropertyName("meanings")] (string Parameter, int V, double Weight)[] Meanings,
        [property: JsonPropertyName("engine")]   string[] Engine,
        [property: JsonPropertyName("note")]     string Note)
    {
        /// <summary>
        /// A "*" entry anywhere in Tracks makes the step apply to every track type. Tracks must not
        /// be null, or this throws.
        /// </summary>
        public bool AllTracks => Tracks.Contains("*");

        /// <summary>
        /// Matching is exact and case-sensitive. With ["drums"], "drums" matches but "Drums" and
        /// null do not. With ["*"], even null matches.
        /// </summary>
        public bool AppliesTo(string trackType) =>
            AllTracks || (trackType != null && Tracks.Contains(trackType));
    }
}

using System.Text.Json.Serialization;

namespace QuaneTo.Core.Meanings
{
    /// <summary>
    /// One named dimension of meaning, with the words for its two ends.
    /// </summary>
    public sealed record Meaning(
        [property: JsonPropertyName("id")]    string Id,
        [property: JsonPropertyName("label")] string Label,
        [property: JsonPropertyName("low")]   string Low,
        [property: JsonPropertyName("high")]  string High);
}

using System.Text.Json.Serialization;

namespace QuaneTo.Core.Meanings
{
    /// <summary>
    /// One named Meaning arriving at one bounded slot of the form (MODEL.md
    /// §6.2) - the normative shape from meaning_shapes.json.
    /// </summary>
    public sealed record MeaningLink(
        [property: JsonPropertyName("meaning")] string Meaning,
        [property: JsonPropertyName("index")]   int Index,
        [property: JsonPropertyName("weight")]  double Weight,
        [property: JsonPropertyName("shape")]   MeaningShape Shape);
}

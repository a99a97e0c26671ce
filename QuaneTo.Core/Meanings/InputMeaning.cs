using System.Text.Json.Serialization;

namespace QuaneTo.Core.Meanings
{
    /// <summary>
    /// Interpreted Unity input - the meaning transform (MODEL.md §6.2).
    /// </summary>
    public sealed record InputMeaning(
        [property: JsonPropertyName("input")]  string Input,
        [property: JsonPropertyName("shape")]  MeaningShape Shape,
        [property: JsonPropertyName("links")]  MeaningLink[] Links,
        [property: JsonPropertyName("event")]  string Event,
        [property: JsonPropertyName("direct")] string Direct,
        [property: JsonPropertyName("note")]   string Note);
}

using System.Text.Json.Serialization;

namespace QuaneTo.Core.Meanings
{
    /// <summary>
    /// A stackable sound-source kind and how it builds - "layers" as substance
    /// (MODEL.md §8.4). From instrumentation/layer_types.json.
    /// </summary>
    public sealed record LayerType(
        [property: JsonPropertyName("id")]    string Id,
        [property: JsonPropertyName("label")] string Label,
        [property: JsonPropertyName("from")]  string From,
        [property: JsonPropertyName("builds")] string Builds);
}

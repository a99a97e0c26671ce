using System.Text.Json.Serialization;

namespace QuaneTo.Core.Meanings
{
    /// <summary>
    /// The shape a Meaning carries (MODEL.md §6.2) - the nine normative shapes
    /// of instrumentation/meaning_shapes.json, then the four input shapes of
    /// sensor-meanings.json (Lin, Center, Cos, Sin).
    /// </summary>
    public enum MeaningShape
    {
        /// <summary>
        /// Declaration order fixes the underlying numbers, Trigger = 0 through Continuous = 8.
        /// Reordering or inserting members changes any value stored or sent as a number.
        /// </summary>
        [JsonPropertyName("trigger")] Trigger,
        [JsonPropertyName("gate")] Gate,
        [JsonPropertyName("level")] Level,
        [JsonPropertyName("value")] Value,
        [JsonPropertyName("select")] Select,
        [JsonPropertyName("axis")] Axis,
        [JsonPropertyName("toggle")] Toggle,
        [JsonPropertyName("sweep")] Sweep,
        [JsonPropertyName("continuous")] Continuous,
        [JsonPropertyName("lin")] Lin,
        [JsonPropertyName("center")] Center,
        [JsonPropertyName("cos")] Cos,
        [JsonPropertyName("sin")] Sin
    }
}

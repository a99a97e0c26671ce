/*
 * Defines patch data shapes. PatchMeta carries extra patch details, and its JSON keys are fixed by
 * attributes. PatchSummary is an immutable listing entry whose sensors map to labels through
 * PatchSensors.Label.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using QuaneTo.Core.Model;

namespace QuaneTo.Core.Engine;

public sealed class PatchMeta
{
    [JsonPropertyName("published")] public bool Published { get; set; }
    [JsonPropertyName("communityId")] public int CommunityId { get; set; }
    [JsonPropertyName("communityPublic")] public bool CommunityPublic { get; set; }
    [JsonPropertyName("favorite")] public bool Favorite { get; set; }
    /// <summary>
    /// A new object, or JSON that lacks these keys, leaves these strings empty rather than null.
    /// </summary>
    [JsonPropertyName("description")] public string Description { get; set; } = "";
    [JsonPropertyName("author")] public string Author { get; set; } = "";
    [JsonPropertyName("icon")] public string Icon { get; set; } = "";
    [JsonPropertyName("source")] public string Source { get; set; } = "";
}

public sealed record PatchSummary(int Id, string Name, string Description, string Author, string Icon,
                                  bool Published, IReadOnlyList<SensorType> Sensors)
{
    /// <summary>
    /// The labels are computed again on each enumeration, not stored.
    /// </summary>
    public IEnumerable<string> SensorLabels => Sensors.Select(PatchSensors.Label);
}

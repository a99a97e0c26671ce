namespace QuaneTo.Core.Studio;

/// <summary>
/// One outside force acting on the piece: where it comes from, what it writes, and the glyphs
/// that draw its source and its target.
/// </summary>
public sealed record Influence(
    string Key,
    InfluenceKind Kind,
    string Input,
    string? Role,
    string Target,
    string? Track,
    ManyRule Many,
    string SourceGlyph,
    string TargetGlyph)
{
    /// <summary>The target, qualified by its track when it has one.</summary>
    public string Property => Track != null ? Track + "/" + Target : Target;
}

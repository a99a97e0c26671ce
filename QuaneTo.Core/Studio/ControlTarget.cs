namespace QuaneTo.Core.Studio;

/// <summary>Something a control can be pointed at.</summary>
public sealed record ControlTarget(string Name, string Group, string Label, ControlKind Kind,
    double Min = 0, double Max = 1, string? Output = null);

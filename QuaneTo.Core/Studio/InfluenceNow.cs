using System;
using System.Collections.Generic;

namespace QuaneTo.Core.Studio;

/// <summary>
/// One thing an <see cref="Influence"/> is making the music do, right now: where its control
/// is, what that means, when it last changed, and which players are playing it.
/// </summary>
public sealed record InfluenceNow(
    // the control's key: property, input and role
    string Key,
    double Level,                  // 0..1
    double? Value,
    string? Choice,
    DateTime ChangedAt,            // when this control changed — the wall clock, never the bar clock
    double Pulse,                  // 0..1 — how recently
    IReadOnlyList<string> Contributors);

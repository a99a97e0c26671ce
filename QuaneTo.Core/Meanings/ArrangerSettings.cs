/*
 * Bundles the arranger's numeric limits, base names and named weighted-tag profiles into one
 * immutable record.
 */
using System.Collections.Generic;

namespace QuaneTo.Core.Meanings;

/// <summary>
/// Only MinGain and DrumHysteresis may be omitted.
/// </summary>
public sealed record ArrangerSettings(
	int MaxChanges, int MaxChangesAtTheme, int MinLayers, int MaxLayers,
	int MinRoundsIn, int MinRoundsOut, double Fatigue, int FadeBars,
	string[] Base, IReadOnlyDictionary<string, (int Tag, double Weight)[]> Profiles,
	double MinGain = 0.15, double DrumHysteresis = 0.08);

/*
 * Fetches the EU public power series as JSON, turns its parallel per-type arrays into one point
 * per timestamp, and serves those points as percentages of load. FetchAsync or Load replace the
 * shared point list, and Read, History, Values and Lines all read from it, so nothing is reported
 * until a parse has yielded a point.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace QuaneTo.Core.Online;

/// <summary>
/// EU grid mix from Energy-Charts: share of renewables in the European
/// grid, plus the wind/solar/fossil split. No key, no sign-up.
/// </summary>
public sealed class GridSource : OnlineSource
{
	private const string Url = "https://api.energy-charts.info/public_power?country=eu";

	public override string Prefix => "Grid";
	public override string Name => "Electricity in Europe";
	public override string Group => "Climate";
	public override string Provider => "Energy-Charts (Fraunhofer ISE)";
	public override bool UsesPlace => false;
	public override string Coverage => "Europe (EU)";
	public override System.TimeSpan FetchEvery => System.TimeSpan.FromMinutes(15);
	public override string WhyThisOften => "new values every 15 min to an hour, a few hours late";
	public override bool HasData => _points.Count > 0;

	public override InputInfo[] Inputs { get; } =
	{
		Labels.Of("Grid.Renewables")[0] with { Unit = "%", Min = 0, Max = 100, Decimals = 0, Baseline = 100 },
		Labels.Of("Grid.Wind")[0] with { Unit = "%", Min = 0, Max = 60, Decimals = 0 },
		Labels.Of("Grid.Solar")[0] with { Unit = "%", Min = 0, Max = 60, Decimals = 0 },
		Labels.Of("Grid.Fossil")[0] with { Unit = "%", Min = 0, Max = 100, Decimals = 0, Baseline = 0 },
	};

	/// <summary>One timestamp: the country's power by kind in MW.</summary>
	public sealed record Point(
		System.DateTime At, double Renewables, double Wind, double Solar, double Fossil);

	private List<Point> _points = new();

	/// <summary>Pure: the API's column layout into one point per timestamp.</summary>
	public static List<Point> Parse(string json)
	{
		using var doc = JsonDocument.Parse(json);
		var root = doc.RootElement;
		long[] times = root.GetProperty("unix_seconds").EnumerateArray()
			.Select(t => t.GetInt64()).ToArray();

		var types = new Dictionary<string, double?[]>();
		foreach (var t in root.GetProperty("production_types").EnumerateArray())
		{
			// A null name is stored under the empty key, a repeated name overwrites the earlier
			// array, and any non-number entry becomes null.
			types[t.GetProperty("name").GetString() ?? ""] =
				t.GetProperty("data").EnumerateArray()
					.Select(v => v.ValueKind == JsonValueKind.Number ? v.GetDouble() : (double?)null)
					.ToArray();
		}

		// Yields null for a missing type or for an index past that type's array, so data arrays
		// shorter than the time axis are tolerated.
		double? V(string name, int i) =>
			types.TryGetValue(name, out var a) && i < a.Length ? a[i] : null;

		var points = new List<Point>();
		for (int i = 0; i < times.Length; i++)
		{
			// Skipping non-positive load also keeps the divisions below from dividing by zero.
			if (V("Load", i) is not { } load || load <= 0) continue;
			if (V("Renewable share of load", i) is not { } share)
				continue; // no grid data this quarter-hour

			double wind = (V("Wind onshore", i) ?? 0) + (V("Wind offshore", i) ?? 0);
			double solar = V("Solar", i) ?? 0;
			// Sums every type whose name starts with "Fossil", clamping each to zero first: 30000
			// and -200 MW give 30000.
			double fossil = types.Keys.Where(k => k.StartsWith("Fossil"))
				.Sum(k => System.Math.Max(0, V(k, i) ?? 0));

			// Renewables keeps the API's own share; the others are computed, so 20000 MW of wind
			// at a load of 100000 MW gives 20 %.
			points.Add(new Point(
				System.DateTimeOffset.FromUnixTimeSeconds(times[i]).UtcDateTime,
				share,
				100d * wind / load,
				100d * System.Math.Max(0, solar) / load,
				100d * fossil / load));
		}
		return points;
	}

	public void Load(string json) => _points = Parse(json);

	public override async Task FetchAsync(HttpClient http, GeoPlace p, CancellationToken ct)
	{
		var points = Parse(await GetTextAsync(http, Url, ct));
		// An empty parse keeps the earlier points and only throws when there were none to keep.
		if (points.Count > 0) _points = points;
		else if (_points.Count == 0) throw new System.FormatException("no values from Energy-Charts yet");
	}

	/// <summary>
	/// Any unmatched name falls through to Fossil, so callers check Info first.
	/// </summary>
	private static double Pick(Point p, string input) => input switch
	{
		"Grid.Renewables" => p.Renewables,
		"Grid.Wind" => p.Wind,
		"Grid.Solar" => p.Solar,
		_ => p.Fossil,
	};

	public override Reading? Read(string input)
	{
		if (_points.Count == 0 || Info(input) == null) return null;
		// The last parsed point is taken as the current reading and its timestamp.
		return new Reading(Pick(_points[^1], input), _points[^1].At);
	}

	public override IReadOnlyList<(System.DateTime, double)> History(string input)
	{
		if (Info(input) == null) return System.Array.Empty<(System.DateTime, double)>();
		var list = new List<(System.DateTime, double)>();
		list.AddRange(_points.Select(p => (p.At, Pick(p, input))));
		return list.AsReadOnly();
	}

	/// <summary>
	/// Inputs that have no reading are reported as 0.
	/// </summary>
	public override int[] Values() => Inputs.Select(i =>
		Read(i.Input) is { } r ? i.Scale(r.Value) : 0).ToArray();

	public override IEnumerable<string> Lines()
	{
		if (_points.Count == 0)
			yield break;
		var p = _points[^1];
		yield return $"EU electricity: renewables {p.Renewables:0} % (wind {p.Wind:0} %, sun {p.Solar:0} %), fossil {p.Fossil:0} % at {p.At:HH:mm} UTC";
	}
}

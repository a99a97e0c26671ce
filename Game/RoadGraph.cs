/*
 * Wraps one shared StreetGraph for Unity code, turning Vector3 world points into its 2D points
 * from x and z, and turning results back at a chosen or zero height. Tiles' street lines go in
 * through Set, Remove and Clear, keyed by a tile pair; snapping, nearby-segment queries and
 * routing all read that same graph afterwards.
 */
using System;
using System.Collections.Generic;
using TelroRix.Shared.Geo;
using TelroRix.Shared.Mvt;
using TelroRix.Shared.World;
using UnityEngine;

public static class RoadGraph {
	public static readonly StreetGraph Graph = new StreetGraph();
	public static int Version { get { return Graph.Version; } }

	/// <summary>
	/// Height is dropped, so (3, 7, 5) becomes P(3, 5).
	/// </summary>
	static StreetGraph.P P(Vector3 v) { return new StreetGraph.P(v.x, v.z); }
	static Vector3 V(StreetGraph.P p, float y) { return new Vector3(p.X, y, p.Y); }

	public static List<StreetGraph.P[]> LinesFromTile(Dictionary<string, MvtLayer> layers, LocalFrame frame, int z, int x, int y) {
		return StreetGraph.LinesFromTile(layers, frame, z, x, y);
	}

	public static void Set(ValueTuple<int, int> tile, List<StreetGraph.P[]> lines) { Graph.Set(tile, lines); }
	public static void Remove(ValueTuple<int, int> tile) { Graph.Remove(tile); }
	public static void Clear() { Graph.Clear(); }

	/// <summary>Snap a world point onto the nearest street (XZ). false if the graph is empty/far.</summary>
	public static bool SnapToStreet(Vector3 p, float maxDist, out Vector3 q) { Vector3 along; return SnapToStreet(p, maxDist, out q, out along); }
	public static bool SnapToStreet(Vector3 p, float maxDist, out Vector3 q, out Vector3 along) {
		bool has = Graph.Snap(P(p), maxDist, out var s, out var t);
		// With no street found, q is p unchanged, keeping its height.
		q = has ? V(s, p.y) : p;
		along = has ? new Vector3(t.X, 0, t.Y) : Vector3.zero;     // XZ tangent of the segment
		return has;
	}

	// allocation-free on the hot path (caller owns + reuses `into`)
	static readonly List<ValueTuple<StreetGraph.P, StreetGraph.P>> _segs = new List<ValueTuple<StreetGraph.P, StreetGraph.P>>();
	public static int SegmentsNear(Vector3 p, float r, List<ValueTuple<Vector3, Vector3>> into, int max = 400) {
		into?.Clear();
		// A null into sends a null list, so only the count comes back; otherwise endpoints are
		// copied from _segs at height 0.
		int n = Graph.SegmentsNear(P(p), r, into != null ? _segs : null, max);
		if (into != null) foreach (var s in _segs) into.Add(new ValueTuple<Vector3, Vector3>(V(s.Item1, 0), V(s.Item2, 0)));
		return n;
	}

	public static List<Vector3> Route(Vector3 a, Vector3 b, float y) {
		var r = Graph.Route(P(a), P(b));
		// A null route from the graph is returned as null, not as an empty list.
		if (r == null) return null;
		var o = new List<Vector3>(r.Count);
		foreach (var p in r) o.Add(V(p, y));
		return o;
	}
}

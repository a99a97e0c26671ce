using System;
using System.Collections.Generic;
using System.Linq;
using TelroRix.Shared.Geo;
using TelroRix.Shared.Mvt;
using Newtonsoft.Json.Linq;

namespace TelroRix.Shared.World
{
    /// <summary>
    /// One drivable network, built ONLY from the road lines downloaded around the player.
    ///
    /// Lines are kept per tile in local metres of a <see cref="LocalFrame"/>. A node graph over them
    /// (endpoints snapped together, long segments subdivided) is rebuilt lazily on the first route
    /// request after a tile changed, and routes are found with an A* search bounded by a detour limit.
    /// </summary>
    public sealed class StreetGraph
    {
        /// <summary>Endpoints closer than this are the same node (2.5 m).</summary>
        public const float SnapDist = 2.5f;
        /// <summary>How far a stop may be from the road network and still be snapped onto it (m).</summary>
        public const float MaxSnapToRoad = 90f;
        /// <summary>A route may be at most this factor of the straight-line distance, plus 200 m.</summary>
        public const float MaxDetour = 3.5f;
        /// <summary>Cell size of the grid that indexes the graph nodes (m).</summary>
        private const float Cell = 8f;

        /// <summary>
        /// A plain 2D point or vector in local metres (X east, Y north); the operators do not
        /// allocate beyond the returned struct.
        /// </summary>
        public struct P
        {
            public float X, Y;

            public P(float x, float y) { X = x; Y = y; }

            public static P operator +(P a, P b) => new P(a.X + b.X, a.Y + b.Y);
            public static P operator -(P a, P b) => new P(a.X - b.X, a.Y - b.Y);
            public static P operator *(P a, float k) => new P(a.X * k, a.Y * k);

            /// <summary>
            /// Squared length, used for distance comparisons so no square root is taken.
            /// </summary>
            public float Sqr => X * X + Y * Y;
            public float Len => (float)Math.Sqrt(X * X + Y * Y);
            public static float Dist(P a, P b) => (a - b).Len;
            public static float Dot(P a, P b) => a.X * b.X + a.Y * b.Y;

            public static P Lerp(P a, P b, float t) => new P(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
        }

        /// <summary>
        /// Lines per tile key, so a tile can be replaced or removed without touching the others.
        /// </summary>
        readonly Dictionary<(int x, int y), List<P[]>> _tiles = new Dictionary<(int, int), List<P[]>>();
        readonly List<P> _nodes = new List<P>();
        readonly List<List<int>> _edges = new List<List<int>>();
        /// <summary>
        /// Spatial index from a packed cell key to the ids of the nodes whose position falls in
        /// that cell.
        /// </summary>
        readonly Dictionary<long, List<int>> _grid = new Dictionary<long, List<int>>();
        /// <summary>
        /// Set by every tile change; the node graph is only rebuilt inside Route when this is true.
        /// </summary>
        bool _dirty;
        /// <summary>
        /// Incremented on every tile change so callers can cache results per topology.
        /// </summary>
        public int Version { get; private set; }

        /// <summary>Flatten one MVT tile's roads to world-metre polylines. Modes that are not drivable
        /// (<c>rail</c>, <c>transit</c>, <c>ferry</c>, <c>aerialway</c>), motorways and tunnels are kept
        /// out of the graph.</summary>
        public static List<P[]> LinesFromTile(Dictionary<string, MvtLayer> layers, LocalFrame frame, int z, int x, int y)
        {
            var result = new List<P[]>();
            // Returns an empty list rather than null when the layer is absent, so Set still
            // records the tile.
            if (layers == null || !layers.TryGetValue("transportation", out var layer)) return result;

            foreach (var f in layer.Features)
            {
                if (f.Type != MvtGeomType.LineString) continue;
                string cls = f.GetString("class");
                // Motorways are skipped with the non-drivable modes, so a route never uses them.
                if (cls == "rail" || cls == "transit" || cls == "ferry" || cls == "aerialway" || cls == "motorway") continue;
                if (f.GetString("brunnel") == "tunnel") continue;

                foreach (var ring in f.Rings)
                {
                    // A single point cannot form a segment.
                    if (ring.Count < 2) continue;
                    var line = new P[ring.Count];
                    for (int i = 0; i < ring.Count; i++)
                    {
                        var (east, north) = frame.TilePointToLocal(z, x, y, ring[i].X, ring[i].Y, layer.Extent);
                        line[i] = new P((float)east, (float)north);
                    }
                    result.Add(line);
                }
            }
            return result;
        }

        public void Set((int, int) tile, List<P[]> lines)
        {
            // A null list is ignored, leaving any earlier lines for the tile in place.
            if (lines == null) return;
            _tiles[tile] = lines;
            _dirty = true;
            Version++;
        }

        public void Remove((int, int) tile)
        {
            // Only an actual removal marks the graph dirty and bumps the version.
            if (!_tiles.Remove(tile)) return;
            _dirty = true;
            Version++;
        }

        public void Clear()
        {
            _tiles.Clear();
            _dirty = true;
            Version++;
        }

        public IEnumerable<P[]> Lines
        {
            get
            {
                foreach (var lines in _tiles.Values)
                    foreach (var line in lines)
                        yield return line;
            }
        }

        /// <summary>
        /// Packs the cell x into the high 32 bits and y into the low 32; masking y keeps a negative
        /// y from setting the high bits. Example: (1, -1) gives 0x1_FFFFFFFF.
        /// </summary>
        static long Key(int cx, int cy) => ((long)cx << 32) ^ (cy & 0xFFFFFFFFL);

        static int Floor(float v) => (int)Math.Floor(v);

        /// <summary>The node within <see cref="SnapDist"/> of a point, or a new node there.</summary>
        int NodeAt(P p)
        {
            // Searching the 3x3 cells around the point is enough because Cell (8 m) exceeds
            // SnapDist (2.5 m).
            int cx = Floor(p.X / Cell), cy = Floor(p.Y / Cell);
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                {
                    if (!_grid.TryGetValue(Key(cx + dx, cy + dy), out var cell)) continue;
                    foreach (int k in cell)
                        if ((_nodes[k] - p).Sqr < SnapDist * SnapDist) return k;
                }

            int id = _nodes.Count;
            _nodes.Add(p);
            _edges.Add(new List<int>(3));
            long key = Key(cx, cy);
            if (!_grid.TryGetValue(key, out var list)) _grid[key] = list = new List<int>(2);
            list.Add(id);
            return id;
        }

        void Link(int a, int b)
        {
            // Self-loops and duplicate edges are dropped, so a segment shorter than SnapDist adds
            // no edge.
            if (a == b || _edges[a].Contains(b)) return;
            _edges[a].Add(b);
            _edges[b].Add(a);
        }

        /// <summary>Rebuild the node graph from all tile lines; segments are cut into steps of at most 25 m.</summary>
        void Rebuild()
        {
            _dirty = false;
            _nodes.Clear();
            _edges.Clear();
            _grid.Clear();
            foreach (var lines in _tiles.Values)
                foreach (var line in lines)
                {
                    // Endpoints shared between lines, including across tiles, snap to one node,
                    // which connects the network.
                    int prev = NodeAt(line[0]);
                    for (int i = 1; i < line.Length; i++)
                    {
                        P a = line[i - 1], b = line[i];
                        // Example: a 60 m segment gives ceil(2.4) = 3 steps of 20 m; a zero-length
                        // one still gives 1 step.
                        int steps = Math.Max(1, (int)Math.Ceiling(P.Dist(a, b) / 25f));
                        for (int s = 1; s <= steps; s++)
                        {
                            int node = NodeAt(P.Lerp(a, b, (float)s / steps));
                            Link(prev, node);
                            prev = node;
                        }
                    }
                }
        }

        /// <summary>The closest connected node within maxDist, or -1.</summary>
        int Nearest(P p, float maxDist)
        {
            int best = -1;
            float bestSqr = maxDist * maxDist;
            // Example: maxDist 90 with Cell 8 scans 12 cells each way from the point's cell.
            int reach = (int)Math.Ceiling(maxDist / Cell);
            int cx = Floor(p.X / Cell), cy = Floor(p.Y / Cell);
            for (int dx = -reach; dx <= reach; dx++)
                for (int dy = -reach; dy <= reach; dy++)
                {
                    if (!_grid.TryGetValue(Key(cx + dx, cy + dy), out var cell)) continue;
                    foreach (int k in cell)
                    {
                        // Nodes without edges are skipped because a route cannot start or end on
                        // them.
                        if (_edges[k].Count == 0) continue;
                        float d = (_nodes[k] - p).Sqr;
                        if (d < bestSqr) { bestSqr = d; best = k; }
                    }
                }
            return best;
        }

        /// <summary>Project a point onto the closest road segment within maxDist. <paramref name="along"/>
        /// is the unit direction of that segment.</summary>
        public bool Snap(P p, float maxDist, out P q, out P along)
        {
            q = p;
            along = default(P);
            float best = maxDist * maxDist;
            bool found = false;
            foreach (var lines in _tiles.Values)
                foreach (var line in lines)
                    for (int i = 1; i < line.Length; i++)
                    {
                        P a = line[i - 1], b = line[i];
                        // Bounding-box rejection before the projection; a segment farther than
                        // maxDist on either axis cannot win.
                        if (p.X < Math.Min(a.X, b.X) - maxDist || p.X > Math.Max(a.X, b.X) + maxDist ||
                            p.Y < Math.Min(a.Y, b.Y) - maxDist || p.Y > Math.Max(a.Y, b.Y) + maxDist) continue;
                        P d = b - a;
                        float len2 = d.Sqr;
                        // t is clamped to the segment; degenerate segments under 1 cm long project
                        // onto their start point.
                        float t = len2 > 1e-4f ? Math.Max(0f, Math.Min(1f, P.Dot(p - a, d) / len2)) : 0f;
                        P proj = a + d * t;
                        float dd = (proj - p).Sqr;
                        if (dd < best)
                        {
                            best = dd;
                            q = proj;
                            found = true;
                            along = len2 > 1e-4f ? d * (1f / (float)Math.Sqrt(len2)) : default(P);
                        }
                    }
            return found;
        }

        /// <summary>Count the road segments of at least 8 m whose midpoint lies within r, copying up to
        /// <paramref name="max"/> of them into <paramref name="into"/>.</summary>
        public int SegmentsNear(P p, float r, List<(P, P)> into, int max = 400)
        {
            into?.Clear();
            int count = 0;
            float r2 = r * r;
            foreach (var lines in _tiles.Values)
                foreach (var line in lines)
                    for (int i = 1; i < line.Length; i++)
                    {
                        P a = line[i - 1], b = line[i];
                        // 64 is 8 m squared, so segments shorter than 8 m are not counted.
                        if ((b - a).Sqr < 64f) continue;
                        if (((a + b) * 0.5f - p).Sqr > r2) continue;
                        count++;
                        if (into != null && into.Count < max) into.Add((a, b));
                    }
            return count;
        }

        /// <summary>The shortest road route from a to b, or null when the points are too close, not near
        /// a road, or not connected within the detour limit.</summary>
        public List<P> Route(P a, P b)
        {
            // Lazy rebuild: any number of tile changes cost one rebuild on the next route request.
            if (_dirty) Rebuild();
            if (_nodes.Count == 0) return null;
            float straight = P.Dist(a, b);
            // Stops under 15 m apart get no route.
            if (straight < 15f) return null;
            int start = Nearest(a, MaxSnapToRoad);
            int goal = Nearest(b, MaxSnapToRoad);
            // Both ends snapping to the same node would give an empty path, so null is returned
            // instead.
            if (start < 0 || goal < 0 || start == goal) return null;

            var cost = new Dictionary<int, float> { [start] = 0f };
            var cameFrom = new Dictionary<int, int>();
            var closed = new HashSet<int>();
            // Open set is a binary min-heap keyed on cost plus straight-line distance to the goal,
            // which never overestimates road distance.
            var open = new List<(float, int)> { (P.Dist(_nodes[start], _nodes[goal]), start) };
            // Example: 1000 m apart gives a limit of 3700 m of road.
            float limit = straight * MaxDetour + 200f;
            int expanded = 0;

            // The expansion cap bounds the work on large graphs; when it is hit the goal may be
            // unreached and null is returned.
            while (open.Count > 0 && expanded < 60000)
            {
                int cur = Pop(open).Item2;
                // Nodes can be pushed more than once; stale heap entries are skipped here instead
                // of being updated in place.
                if (closed.Contains(cur)) continue;
                if (cur == goal) break;
                closed.Add(cur);
                expanded++;
                float g = cost[cur];
                foreach (int next in _edges[cur])
                {
                    if (closed.Contains(next)) continue;
                    float ng = g + P.Dist(_nodes[cur], _nodes[next]);
                    if (ng > limit) continue;
                    if (cost.TryGetValue(next, out float old) && old <= ng) continue;
                    cost[next] = ng;
                    cameFrom[next] = cur;
                    Push(open, (ng + P.Dist(_nodes[next], _nodes[goal]), next));
                }
            }

            if (!cameFrom.ContainsKey(goal)) return null;

            // The path is built goal to start, with the exact query points added at both ends,
            // then reversed.
            var path = new List<P> { b };
            for (int u = goal; ; u = cameFrom[u])
            {
                path.Add(_nodes[u]);
                // Stops at the start node, which has no cameFrom entry.
                if (u == start || !cameFrom.ContainsKey(u)) break;
            }
            path.Add(a);
            path.Reverse();
            return Simplify(path);
        }

        /// <summary><see cref="Route"/> between two geographic points, returned as (lat, lon).</summary>
        public List<(double, double)> RouteLatLon(LocalFrame frame, double lat1, double lon1, double lat2, double lon2)
        {
            var (x1, y1) = frame.ToLocal(lat1, lon1);
            var (x2, y2) = frame.ToLocal(lat2, lon2);
            var route = Route(new P((float)x1, (float)y1), new P((float)x2, (float)y2));
            if (route == null) return null;
            var result = new List<(double, double)>(route.Count);
            foreach (var p in route) result.Add(frame.ToLatLon(p.X, p.Y));
            return result;
        }

        /// <summary>Drop points that are closer than 0.5 m to the last kept one or turn by 4° or less.</summary>
        static List<P> Simplify(List<P> p)
        {
            if (p.Count < 3) return p;
            var result = new List<P> { p[0] };
            for (int i = 1; i < p.Count - 1; i++)
            {
                P last = result[result.Count - 1];
                P cur = p[i];
                P next = p[i + 1];
                P into = cur - last;
                P outOf = next - cur;
                // 0.25 is 0.5 m squared.
                if (into.Sqr < 0.25f) continue;
                if (Angle(into, outOf) > 4f) result.Add(cur);
            }
            result.Add(p[p.Count - 1]);
            return result;
        }

        /// <summary>Angle between two vectors in degrees.</summary>
        static float Angle(P u, P v)
        {
            // Product of squared lengths, so one square root gives |u||v|.
            float len = (float)Math.Sqrt(u.Sqr * v.Sqr);
            if (len < 1e-6f) return 0f;
            // The cosine is clamped to [-1, 1] because float rounding can push it slightly out and
            // Acos would return NaN.
            return (float)(Math.Acos(Math.Max(-1f, Math.Min(1f, P.Dot(u, v) / len))) * 180.0 / Math.PI);
        }

        static void Push(List<(float, int)> heap, (float, int) item)
        {
            heap.Add(item);
            int i = heap.Count - 1;
            while (i > 0)
            {
                int parent = (i - 1) / 2;
                if (heap[parent].Item1 <= heap[i].Item1) break;
                (heap[parent], heap[i]) = (heap[i], heap[parent]);
                i = parent;
            }
        }

        static (float, int) Pop(List<(float, int)> heap)
        {
            var top = heap[0];
            heap[0] = heap[heap.Count - 1];
            heap.RemoveAt(heap.Count - 1);
            int i = 0;
            while (true)
            {
                int left = 2 * i + 1, right = left + 1, smallest = i;
                if (left < heap.Count && heap[left].Item1 < heap[smallest].Item1) smallest = left;
                if (right < heap.Count && heap[right].Item1 < heap[smallest].Item1) smallest = right;
                if (smallest == i) break;
                (heap[smallest], heap[i]) = (heap[i], heap[smallest]);
                i = smallest;
            }
            return top;
        }
    }
}

using System;
using System.Collections.Generic;

namespace TelroRix.Shared.World
{
    // Footprint polygon (outer ring + optional holes).
    public sealed class OsmBuilding
    {
        public long Id;
        public bool IsPart;
        // Outer ring first, then zero or more inner rings (holes)
        public readonly List<List<(double x, double y)>> Rings = new List<List<(double x, double y)>>();
        public readonly Dictionary<string, string> Tags = new Dictionary<string, string>();

        /// <summary>
        /// Returns null when the tag is absent, never an empty string.
        /// </summary>
        public string Get(string k) => Tags.TryGetValue(k, out var v) ? v : null;

        /// <summary>
        /// Averages the outer ring's vertices only, so holes are ignored and a repeated closing
        /// vertex is counted twice. Example: square (0,0),(2,0),(2,2),(0,2) gives (1,1).
        /// </summary>
        public (double x, double y) Centroid()
        {
            double sx = 0, sy = 0;
            // Rings must hold at least one ring, or indexing throws; an empty outer ring divides
            // by zero and yields NaN.
            foreach (var p in Rings[0]) { sx += p.x; sy += p.y; }
            return (sx / Rings[0].Count, sy / Rings[0].Count);
        }
    }

    // Declarative description of one building's skeleton.
    public sealed class BuildingSpec
    {
        public double MinHeight;         // base elevation  (m)
        public double Eaves;             // wall top        (m)
        public double RoofHeight;        // pitch rise      (m)
        public RoofShape Shape;
        public bool ShapeTagged;
        public bool HeightTagged;
        public bool RoofHeightTagged;
        public bool Across;
        public double? Direction;
        public BuildingKind Kind;

        public Era? Era;
        public int? Year;

        public int Wall = -1;            // scheme indices; -1 = keep default
        public int Roof = -1;
    }
}

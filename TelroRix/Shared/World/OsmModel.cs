using System;
using System.Collections.Generic;

namespace TelroRix.Shared.World
{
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

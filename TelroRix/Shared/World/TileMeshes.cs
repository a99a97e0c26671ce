/*
 * Holds a tile's generated output: MeshData accumulates vertices and triangles as flat float and
 * int lists, FacadeSign records a placed text sign, and TileMeshes groups one tile's meshes by
 * material slot together with signs, points, counters and the tile's footprint in local metres.
 */
using System.Collections.Generic;
using TelroRix.Shared.Geo;
using TelroRix.Shared.Mvt;
using Newtonsoft.Json.Linq;

namespace TelroRix.Shared.World
{
    /// <summary>
    /// A mesh kept as flat lists: positions, normals and UVs per vertex, and triangle indices.
    /// </summary>
    public sealed class MeshData
    {
        /// <summary>
        /// Each vertex adds three position floats, three normal floats and two UV floats. The
        /// vertex index is therefore Positions.Count / 3 and indexes all three lists.
        /// </summary>
        public readonly List<float> Positions = new List<float>();   // x y z
        public readonly List<float> Normals = new List<float>();
        public readonly List<float> Uvs = new List<float>();
        public readonly List<int> Triangles = new List<int>();

        public int VertexCount { get { return Positions.Count / 3; } }

        /// <summary>
        /// Returns the new vertex's index, so it can be passed straight to AddTriangle.
        /// </summary>
        public int AddVertex(double x, double y, double z, double nx, double ny, double nz, double u, double v)
        {
            Positions.Add((float)x); Positions.Add((float)y); Positions.Add((float)z);
            Normals.Add((float)nx); Normals.Add((float)ny); Normals.Add((float)nz);
            Uvs.Add((float)u); Uvs.Add((float)v);
            return VertexCount - 1;
        }

        /// <summary>Add a triangle whose winding is oriented by the supplied normal.</summary>
        public void AddTriangle(int a, int b, int c, double nx, double ny, double nz)
        {
            double ax = Positions[a * 3], ay = Positions[a * 3 + 1], az = Positions[a * 3 + 2];
            double abX = Positions[b * 3] - ax, abY = Positions[b * 3 + 1] - ay, abZ = Positions[b * 3 + 2] - az;
            double acX = Positions[c * 3] - ax, acY = Positions[c * 3 + 1] - ay, acZ = Positions[c * 3 + 2] - az;
            // g is the cross product AB × AC. For a=(0,0,0), b=(1,0,0), c=(0,1,0) it is (0,0,1).
            double gx = abY * acZ - abZ * acY, gy = abZ * acX - abX * acZ, gz = abX * acY - abY * acX;
            // Keeps a,b,c when the geometric normal agrees with the supplied one; otherwise it
            // stores a,c,b. With supplied (0,0,-1), the example above becomes a,c,b. A degenerate
            // triangle gives a dot of 0 and keeps a,b,c.
            if (gx * nx + gy * ny + gz * nz >= 0) { Triangles.Add(a); Triangles.Add(b); Triangles.Add(c); }
            else { Triangles.Add(a); Triangles.Add(c); Triangles.Add(b); }
        }
    }

    /// <summary>
    /// A text sign placed on a building facade.
    /// </summary>
    public sealed class FacadeSign
    {
        public double E, N, Y, Yaw, MaxWidth;
        public SignKind Kind;
        public string Text, Sub;
        /// <summary>Set when <see cref="Text"/> is a company's registered name.</summary>
        public string RegisterUri;
    }

    public sealed class TileMeshes
    {
        public int Z, X, Y;
        /// <summary>
        /// Wall indexes 7..15 index Walls, which has WallVariants = 16 slots. ChurchWall shares
        /// slot 7 with GenericWalls.
        /// </summary>
        public const int GenericWalls = 7;
        public const int ChurchWall = GenericWalls;
        public const int IndustrialWall = GenericWalls + 1;
        public const int FaluWall = GenericWalls + 2;
        public const int BrickWall = GenericWalls + 3;
        public const int ConcreteWall = GenericWalls + 4, WoodWall = GenericWalls + 5;
        public const int FaluWood = GenericWalls + 6, YellowWood = GenericWalls + 7, WhiteWood = GenericWalls + 8;
        /// <summary>
        /// The last three wall slots, 13..15, are the wood ones, starting at FirstWoodWall.
        /// </summary>
        public const int FirstWoodWall = FaluWood;
        public const int WallVariants = GenericWalls + 9;
        /// <summary>
        /// Roof indexes 0..6 index Roofs, which has RoofVariants = 7 slots.
        /// </summary>
        public const int CopperRoof = 0, TinRoof = 1, TileRoof = 2, TurquoiseRoof = 3,
            DarkRoof = 4, BrownRoof = 5, LightRoof = 6, RoofVariants = 7;

        /// <summary>
        /// Every slot is filled with an empty MeshData, so callers can add geometry without null
        /// checks.
        /// </summary>
        static MeshData[] NewArray(int n) { var a = new MeshData[n]; for (int i = 0; i < n; i++) a[i] = new MeshData(); return a; }
        public readonly MeshData[] Walls = NewArray(WallVariants), Roofs = NewArray(RoofVariants);
        public readonly MeshData Water = new MeshData();
        public readonly MeshData Green = new MeshData();
        public readonly MeshData Roads = new MeshData();
        public readonly MeshData Asphalt = new MeshData();
        public readonly MeshData Paths = new MeshData();
        public readonly MeshData BridgeAsphalt = new MeshData();
        public readonly MeshData BridgeCobble = new MeshData();
        public readonly MeshData BridgeStone = new MeshData();
        public readonly MeshData FenceWood = new MeshData();
        public readonly MeshData FenceMetal = new MeshData();
        public readonly MeshData Hedges = new MeshData();
        public readonly MeshData StoneWalls = new MeshData();
        public readonly System.Collections.Generic.List<FacadeSign> Signs =
            new System.Collections.Generic.List<FacadeSign>();
        public List<OsmNode> AddressNodes = new List<OsmNode>();
        public readonly List<(double e, double n, string kind)> HistoricPoints = new List<(double e, double n, string kind)>();

        public uint BuildingExtent = 4096;
        public readonly int[] KindCounts = new int[6];
        public BuildingContext Context;
        public int OsmBuildings;
        public int BuildingCount;
        public int RegisterMatches;
        public int GateCount;
        public bool HasOsmStreets;
        public int Bridges, Barriers, Ruins;

        public double MinEast, MaxEast, MinNorth, MaxNorth;   // metres, tile footprint

        /// <summary>
        /// WallColours has 16 entries, matching WallVariants, and RoofColours has 7, matching
        /// RoofVariants.
        /// </summary>
        public static readonly string[] WallColours = { "D9A441", "E6C98A", "B85C42", "D99273", "EADFC8", "B9AE98", "A8D8D3", "F1EEE6", "8C9194", "8E2B21", "A0523D", "CFCFCB", "5B4334", "8A2A20", "E0BE68", "EEEAE0" };
        public static readonly string[] RoofColours = { "4F9A92", "5B5F66", "8E3F30", "68C4BE", "34373B", "6E4A38", "A3A6A8" };
    }
}

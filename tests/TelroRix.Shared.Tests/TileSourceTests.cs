/*
 * Checks Pmtiles, the reader for PMTiles version 3 archives, against archives assembled in memory
 * by Varint, Dir, Gzip and Archive. The tests cover header checks, tile ids along the Hilbert
 * curve, and locating tiles through root and leaf directories. Locate returns a Step: Tile with an
 * absolute offset and length, NeedLeaf with the leaf directory to fetch, or Missing. After a
 * NeedLeaf the caller hands the fetched bytes to AddLeaf and locates again. OpenFreeMap's TileJSON
 * template parsing, URL filling and nearest-first tile lists are checked at the end.
 */
using System.IO.Compression;
using TelroRix.Shared.Geo;
using TelroRix.Shared.World;
using Xunit;

namespace TelroRix.Shared.Tests;

public class TileSourceTests
{
    /// <summary>
    /// Section offsets written into every header; expected tile offsets are DataAt plus the entry's
    /// offset, and leaf directories are found at LeafAt plus theirs.
    /// </summary>
    const ulong LeafAt = 5000, DataAt = 10000;

    /// <summary>
    /// Seven bits per byte, low bits first, with the high bit set on every byte but the last: 300
    /// becomes 0xAC 0x02.
    /// </summary>
    static void Varint(List<byte> b, ulong v) { for (; v >= 0x80; v >>= 7) b.Add((byte)(v | 0x80)); b.Add((byte)v); }

    /// <summary>A PMTiles directory; an entry right after the previous one is stored as offset 0.</summary>
    static byte[] Dir(params (ulong Id, uint Run, uint Len, ulong Off)[] e)
    {
        var b = new List<byte>();
        Varint(b, (ulong)e.Length);
        // Ids are stored as the difference from the previous entry's id.
        for (int i = 0; i < e.Length; i++) Varint(b, e[i].Id - (i > 0 ? e[i - 1].Id : 0));
        foreach (var x in e) Varint(b, x.Run);
        foreach (var x in e) Varint(b, x.Len);
        for (int i = 0; i < e.Length; i++)
            Varint(b, i > 0 && e[i].Off == e[i - 1].Off + e[i - 1].Len ? 0 : e[i].Off + 1);
        return b.ToArray();
    }

    static byte[] Gzip(byte[] data)
    {
        using var ms = new MemoryStream();
        using (var gz = new GZipStream(ms, CompressionLevel.Fastest, true)) gz.Write(data);
        return ms.ToArray();
    }

    static byte[] Archive(byte[] root, byte internalCompression = 1, byte tileCompression = 1, ulong rootLength = 0)
    {
        // A 127-byte header followed at once by the root directory, whose offset 127 is written at
        // byte 8.
        var h = new byte[127 + root.Length];
        "PMTiles"u8.CopyTo(h);
        h[7] = 3;
        BitConverter.TryWriteBytes(h.AsSpan(8), 127UL);
        // A nonzero rootLength lets a test claim more root bytes than the archive holds.
        BitConverter.TryWriteBytes(h.AsSpan(16), rootLength > 0 ? rootLength : (ulong)root.Length);
        BitConverter.TryWriteBytes(h.AsSpan(40), LeafAt);
        BitConverter.TryWriteBytes(h.AsSpan(56), DataAt);
        // Byte 97 sets directory compression, byte 98 tile compression, and byte 101 the maximum
        // zoom, which the reader reports as MaxZoom.
        h[97] = internalCompression; h[98] = tileCompression; h[101] = 14;
        root.CopyTo(h, 127);
        return h;
    }

    // ids: z0 = 0; z1 (0,0)=1 (0,1)=2 (1,1)=3 (1,0)=4; z2 (0,0)=5 (1,0)=6 (1,1)=7 (0,1)=8
    static readonly byte[] Leaf = Dir((6, 1, 20, 1000), (8, 1, 30, 1020));
    /// <summary>
    /// The root holds tile 0 at offset 0, a run of two tiles (ids 1 and 2) sharing 50 bytes at 100,
    /// and a run-0 entry at id 5 that points to the leaf directory for ids from 5 on.
    /// </summary>
    static Pmtiles Sample() => new(Archive(Dir((0, 1, 100, 0), (1, 2, 50, 100), (5, 0, (uint)Leaf.Length, 0))));

    /// <summary>
    /// Packs Locate's result and both out values into one tuple so each case is a single assertion.
    /// </summary>
    static (Pmtiles.Step, ulong, ulong) Locate(Pmtiles p, int z, int x, int y) => (p.Locate(z, x, y, out var o, out var l), o, l);

    [Fact]
    public void LocatesTilesThroughRootAndLeafDirectories()
    {
        var p = Sample();
        Assert.Equal((14, DataAt, LeafAt), (p.MaxZoom, p.DataOffset, p.LeafOffset));
        Assert.Equal((Pmtiles.Step.Tile, DataAt, 100UL), Locate(p, 0, 0, 0));
        // a run covers the ids after its first one; the contiguous offset follows the previous entry
        Assert.Equal((Pmtiles.Step.Tile, DataAt + 100, 50UL), Locate(p, 1, 0, 0));
        Assert.Equal((Pmtiles.Step.Tile, DataAt + 100, 50UL), Locate(p, 1, 0, 1));
        // Id 3 lies past the run that covers ids 1 and 2.
        Assert.Equal(Pmtiles.Step.Missing, Locate(p, 1, 1, 1).Item1);

        // Id 6 falls under the root's leaf entry, so the reader asks for the leaf at LeafAt with
        // the leaf's full length before it can answer.
        Assert.Equal((Pmtiles.Step.NeedLeaf, LeafAt, (ulong)Leaf.Length), Locate(p, 2, 1, 0));
        p.AddLeaf(LeafAt, Gzip(Leaf)); // gzip recognised by its signature though the header says none
        Assert.Equal((Pmtiles.Step.Tile, DataAt + 1000, 20UL), Locate(p, 2, 1, 0));
        Assert.Equal((Pmtiles.Step.Tile, DataAt + 1020, 30UL), Locate(p, 2, 0, 1));
        Assert.Equal(Pmtiles.Step.Missing, Locate(p, 2, 1, 1).Item1); // past the run of id 6
        Assert.Equal(Pmtiles.Step.Missing, Locate(p, 2, 0, 0).Item1); // below the leaf's first id
    }

    [Fact]
    public void TileIdFollowsTheHilbertCurve()
    {
        Assert.Equal(new ulong[] { 0, 1, 2, 3, 4, 5, 84 },
            new[] { (0, 0, 0), (1, 0, 0), (1, 0, 1), (1, 1, 1), (1, 1, 0), (2, 0, 0), (3, 7, 0) }.Select(t => Pmtiles.TileId(t.Item1, t.Item2, t.Item3)));
        // A fixed deep-zoom value as a regression check.
        Assert.Equal(19078479UL, Pmtiles.TileId(12, 3423, 1763));
    }

    [Fact]
    public void LeafCyclesEndAsMissing()
    {
        var p = Sample();
        // The replacement leaf's only entry is a run-0 pointer back to its own offset, so
        // following it would never end.
        p.AddLeaf(LeafAt, Dir((5, 0, 9, 0))); // the leaf names itself again
        Assert.Equal(Pmtiles.Step.Missing, Locate(p, 2, 0, 0).Item1);
    }

    [Fact]
    public void CompressionFollowsTheHeaderOrTheGzipSignature()
    {
        byte[] tile = [1, 2, 3, 4], gz = Gzip(tile);
        // Here both the root directory and the tiles are declared gzip, and the gzipped root must
        // still yield the tile entry.
        var zipped = new Pmtiles(Archive(Gzip(Dir((0, 1, 4, 0))), internalCompression: 2, tileCompression: 2));
        Assert.Equal((Pmtiles.Step.Tile, DataAt, 4UL), Locate(zipped, 0, 0, 0));
        Assert.Equal(tile, zipped.Decompress(gz));
        var plain = Sample();
        // An ungzipped tile in an archive declaring no compression comes back as the same array
        // instance, not a copy.
        Assert.Same(tile, plain.Decompress(tile));
        Assert.Equal(tile, plain.Decompress(gz));
    }

    [Fact]
    public void RejectsWhatIsNotAV3Archive()
    {
        var good = Archive(Dir((0, 1, 4, 0)));
        var wrongMagic = (byte[])good.Clone(); wrongMagic[0] = (byte)'X';
        var v2 = (byte[])good.Clone(); v2[7] = 2;
        // Rejected in turn: a truncated header, wrong magic, version 2, a root length beyond the
        // archive, and a directory too short for its entry count.
        foreach (var bad in new[] { good[..100], wrongMagic, v2, Archive(Dir((0, 1, 4, 0)), rootLength: 4096),
                     Archive([50, 1, 1, 1]) }) // 50 entries announced in four bytes
            Assert.Throws<InvalidDataException>(() => new Pmtiles(bad));
    }

    [Fact]
    public void OpenFreeMapTemplatesAndTileUrls()
    {
        // The template is the first entry of the TileJSON "tiles" array, with {z}, {x} and {y}
        // filled in by TileUrl.
        var tpl = OpenFreeMap.TemplateFromTileJson("{\"tiles\":[\"http://127.0.0.1:8080/t/{z}/{x}/{y}.pbf\"]}");
        Assert.Equal("http://127.0.0.1:8080/t/14/9014/4818.pbf", OpenFreeMap.TileUrl(tpl, 14, 9014, 4818));
        // Null, empty, non-JSON, an empty array and an empty template all give FallbackTemplate.
        foreach (var bad in new[] { null, "", "not json", "{\"tiles\":[]}", "{\"tiles\":[\"\"]}" })
            Assert.Equal(OpenFreeMap.FallbackTemplate, OpenFreeMap.TemplateFromTileJson(bad));
        // A null template also falls back, and the URL still ends with the z/x/y path.
        Assert.EndsWith("/1/0/1.pbf", OpenFreeMap.TileUrl(null, 1, 0, 1));
    }

    [Fact]
    public void TilesAroundComeNearestFirst()
    {
        var (lat, lon) = WebMercator.TileToLatLon(14, 9014, 4818, 0.5, 0.5);
        // From the tile's middle, 100 m stays well inside its own tile, so the list holds only
        // that tile.
        Assert.Equal(new[] { (9014, 4818) }, OpenFreeMap.TilesAround(lat, lon, 100));
        // a z14 tile is about 1.25 km wide here, so 1 km each way reaches all eight neighbours
        var around = OpenFreeMap.TilesAround(lat, lon, 1000);
        Assert.Equal(9, around.Count);
        Assert.Equal((9014, 4818), around[0]);
        // After the own tile come the four edge neighbours, one step away, then the four
        // diagonals, two steps away.
        Assert.All(around.Take(5).Skip(1), t => Assert.Equal(1, Math.Abs(t.X - 9014) + Math.Abs(t.Y - 4818)));
        Assert.All(around.Skip(5), t => Assert.Equal(2, Math.Abs(t.X - 9014) + Math.Abs(t.Y - 4818)));
    }
}

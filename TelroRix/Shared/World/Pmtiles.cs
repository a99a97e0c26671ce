using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace TelroRix.Shared.World;

/// <summary>
/// Läsare för PMTiles v3: huvud och rotkatalog ur filens början, bladkataloger
/// läggs till när de hämtats, och kakor slås upp via Hilbert-ordnat kakel-id.
/// </summary>
public sealed class Pmtiles
{
    public const int HeaderFetch = 16384;

    public struct Entry
    {
        public ulong TileId;
        public ulong Offset;
        public uint Length;
        public uint RunLength; // 0 betyder att posten pekar på en bladkatalog
    }

    public enum Step { Tile, NeedLeaf, Missing, Leaf = NeedLeaf, NotInFile = Missing }

    public ulong RootOffset;
    public ulong RootLength;
    public ulong LeafOffset;
    public ulong DataOffset;
    public byte InternalCompression;
    public byte TileCompression;
    public byte MinZoom;
    public byte MaxZoom;

    private readonly List<Entry> _root;
    private readonly Dictionary<ulong, List<Entry>> _leaves = new();

    public Pmtiles(byte[] start)
    {
        // 127 bytes is the fixed header length this reader needs; byte 7 holds the spec version,
        // which must be 3.
        if (start.Length < 127 || start[0] != 'P' || start[1] != 'M' || start[7] != 3)
        {
            throw new InvalidDataException("inte PMTiles v3");
        }
        RootOffset = U64(start, 8);
        RootLength = U64(start, 16);
        LeafOffset = U64(start, 40);
        DataOffset = U64(start, 56);
        InternalCompression = start[97];
        TileCompression = start[98];
        MinZoom = start[100];
        MaxZoom = start[101];
        // Written to avoid ulong overflow: RootOffset + RootLength could wrap, so the length is
        // compared with the remaining space instead.
        if (RootOffset > (ulong)start.Length || RootLength > (ulong)start.Length - RootOffset)
        {
            throw new InvalidDataException("rotkatalogen ryms inte i början");
        }
        var raw = new byte[RootLength];
        Array.Copy(start, (long)RootOffset, raw, 0, (long)RootLength);
        _root = ReadDirectory(raw);
    }

    /// <summary>
    /// Slår upp kakan: <see cref="Step.Tile"/> ger kakans absoluta position och längd,
    /// <see cref="Step.NeedLeaf"/> ger bladkatalogen som först måste hämtas och läggas
    /// till med <see cref="AddLeaf"/>.
    /// </summary>
    public Step Locate(int z, int x, int y, out ulong offset, out ulong length)
    {
        offset = default;
        length = default;
        ulong id = TileId(z, x, y);
        var entries = _root;
        // The depth limit stops a cycle of leaf directories from looping forever; deeper nesting
        // is reported as missing.
        for (int depth = 0; depth < 4; depth++)
        {
            Entry? hit = Find(entries, id);
            if (hit is not { } e)
            {
                return Step.Missing;
            }
            if (e.RunLength > 0)
            {
                offset = DataOffset + e.Offset;
                length = e.Length;
                return Step.Tile;
            }
            ulong loc = LeafOffset + e.Offset;
            // Leaves are cached by absolute file offset, the same key AddLeaf must be given with
            // the offset returned here.
            if (!_leaves.TryGetValue(loc, out entries!))
            {
                offset = loc;
                length = e.Length;
                return Step.NeedLeaf;
            }
        }
        return Step.Missing;
    }

    public void AddLeaf(ulong absoluteOffset, byte[] bytes) => _leaves[absoluteOffset] = ReadDirectory(bytes);

    /// <summary>
    /// Packar upp kakan om arkivet anger gzip eller om datan börjar med gzip-signaturen.
    /// </summary>
    public byte[] Decompress(byte[] tile)
    {
        bool gzipBytes = tile.Length > 2 && tile[0] == 0x1f && tile[1] == 0x8b;
        // Gzip is also detected by its 0x1f 0x8b signature, so gzipped tiles still decompress when
        // the header names another compression.
        return TileCompression == 2 || gzipBytes ? Gunzip(tile) : tile; // 2 = gzip
    }

    private List<Entry> ReadDirectory(byte[] raw)
    {
        bool gzip = InternalCompression == 2 || (raw.Length > 2 && raw[0] == 0x1f && raw[1] == 0x8b);
        byte[] b = gzip ? Gunzip(raw) : raw;
        int p = 0;
        ulong count = Varint(b, ref p);
        // varje post består av fyra varint om minst en byte vardera
        if (count > (ulong)(b.Length - p) / 4)
        {
            throw new InvalidDataException("katalogen har fler poster än den rymmer");
        }
        // The count check above prevents a huge capacity from a corrupt count; the count is
        // bounded by the buffer length, so the int cast cannot overflow.
        var entries = new List<Entry>((int)count);
        ulong last = 0;
        for (ulong i = 0; i < count; i++)
        {
            // Tile ids are stored as deltas, e.g. 5, 2, 3 decode to ids 5, 7, 10.
            last += Varint(b, ref p);
            entries.Add(new Entry { TileId = last });
        }
        for (int i = 0; i < (int)count; i++) { var e = entries[i]; e.RunLength = (uint)Varint(b, ref p); entries[i] = e; }
        for (int i = 0; i < (int)count; i++) { var e = entries[i]; e.Length = (uint)Varint(b, ref p); entries[i] = e; }
        for (int i = 0; i < (int)count; i++)
        {
            var e = entries[i];
            ulong pos = Varint(b, ref p);
            // A stored 0 after the first entry means "directly after the previous entry"; any
            // other value is offset plus one, e.g. 1 decodes to offset 0.
            e.Offset = i > 0 && pos == 0 ? entries[i - 1].Offset + entries[i - 1].Length : pos - 1;
            entries[i] = e;
        }
        return entries;
    }

    /// <summary>
    /// Binärsökning: exakt träff, annars närmaste post med <c>TileId</c> under id:t
    /// om den är en bladkatalog eller om id:t ligger inom dess körlängd.
    /// </summary>
    private static Entry? Find(List<Entry> entries, ulong id)
    {
        int lo = 0, hi = entries.Count - 1;
        while (lo <= hi)
        {
            int mid = (lo + hi) >> 1;
            if (id > entries[mid].TileId)
            {
                lo = mid + 1;
            }
            else if (id < entries[mid].TileId)
            {
                hi = mid - 1;
            }
            else
            {
                return entries[mid];
            }
        }
        // An id below the first entry has no covering entry.
        if (hi < 0)
        {
            return null;
        }
        Entry e = entries[hi];
        // A leaf entry spans all ids up to the next entry, so the nearest lower one is taken
        // without a range check.
        if (e.RunLength == 0)
        {
            return e;
        }
        // A run covers RunLength consecutive ids with the same data, e.g. TileId 10 and run 3
        // cover ids 10 to 12.
        return id - e.TileId < e.RunLength ? e : null;
    }

    /// <summary>
    /// Kakel-id enligt PMTiles: antalet kakor i lägre zoomnivåer plus kakans
    /// position längs Hilbert-kurvan i sin zoomnivå.
    /// </summary>
    public static ulong TileId(int z, int x, int y)
    {
        // Tiles in all lower zooms total (4^z - 1) / 3, e.g. z = 2 gives 1 + 4 = 5.
        ulong acc = (ulong)(((1L << z * 2) - 1) / 3);
        for (int d = z - 1; d >= 0; d--)
        {
            long rx = (1L << d) & x, ry = (1L << d) & y;
            acc += (ulong)((3 * rx ^ ry) << d);
            if (ry == 0)
            {
                if (rx != 0)
                {
                    // Quadrants are reflected and transposed while descending so the positions
                    // follow the Hilbert curve's orientation.
                    x = (int)(((1L << d) - 1) - x);
                    y = (int)(((1L << d) - 1) - y);
                }
                (x, y) = (y, x);
            }
        }
        return acc;
    }

    private static ulong Varint(byte[] b, ref int p)
    {
        ulong v = 0;
        int s = 0;
        while (true)
        {
            // Reading past the end throws IndexOutOfRangeException on truncated data; each byte
            // carries seven bits, least significant group first.
            byte c = b[p++];
            v |= (ulong)(c & 0x7f) << s;
            if ((c & 0x80) == 0)
            {
                return v;
            }
            s += 7;
        }
    }

    private static ulong U64(byte[] b, int o) => BitConverter.ToUInt64(b, o);

    public static byte[] Gunzip(byte[] data)
    {
        using var g = new GZipStream(new MemoryStream(data), CompressionMode.Decompress);
        using var o = new MemoryStream();
        g.CopyTo(o);
        return o.ToArray();
    }
}

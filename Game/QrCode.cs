/*
 * Encodes UTF-8 text as a QR symbol in byte mode at error-correction level M, using the smallest
 * version from 1 to 10 that holds it. Encode builds and pads the bit stream, and
 * AddEccAndInterleave appends Reed-Solomon codewords per block. DrawCodewords then lays the
 * codewords into the grid around the fixed patterns. Set marks each fixed module in _function, and
 * DrawCodewords and ApplyMask skip those modules, so the patterns must be drawn first. All eight
 * masks are scored with Penalty, and the lowest score wins.
 */
using System;
using System.Collections.Generic;

/// <summary>Minimal QR-kodare (byte-läge, EC-nivå M, version 1–10) utan UnityEngine-beroende.</summary>
public sealed class QrCode
{
    public readonly int Size;
    public readonly bool[,] Modules;   // [row, col], true = mörk
    readonly bool[,] _function;

    /// <summary>
    /// The side length grows by 4 per version: 21 at version 1 and 57 at version 10.
    /// </summary>
    QrCode(int version) { Size = version * 4 + 17; Modules = new bool[Size, Size]; _function = new bool[Size, Size]; }

    public static QrCode Encode(string text)
    {
        var data = System.Text.Encoding.UTF8.GetBytes(text);
        for (var ver = 1; ver <= 10; ver++)
        {
            var dataCapacityBits = DataCodewords(ver) * 8;
            // The byte count field is 8 bits wide for versions 1 to 9 and 16 bits for version 10.
            var countBits = ver <= 9 ? 8 : 16;
            // Version 1 holds 16 data codewords, or 128 bits, so 4 + 8 + 8n fits for up to 14
            // bytes. Text of 15 bytes moves on to version 2.
            if (4 + countBits + data.Length * 8 > dataCapacityBits) continue;
            var bits = new List<bool>();
            void Add(int val, int len) { for (var i = len - 1; i >= 0; i--) bits.Add((val >> i & 1) != 0); }
            Add(4, 4); Add(data.Length, countBits);
            foreach (var b in data) Add(b, 8);
            // Adds up to four zero terminator bits, or fewer when the capacity is almost full.
            Add(0, Math.Min(4, dataCapacityBits - bits.Count));
            Add(0, (8 - bits.Count % 8) % 8);
            // Fills the remaining bytes with 0xEC and 0x11 in turn, since the XOR in the step
            // flips pad between the two.
            for (var pad = 0xEC; bits.Count < dataCapacityBits; pad ^= 0xEC ^ 0x11) Add(pad, 8);
            var packed = new byte[bits.Count / 8];
            for (var i = 0; i < bits.Count; i++) if (bits[i]) packed[i >> 3] |= (byte)(1 << 7 - (i & 7));

            var qr = new QrCode(ver);
            qr.DrawFunctionPatterns(ver);
            qr.DrawCodewords(AddEccAndInterleave(packed, ver));
            var bestMask = 0; var bestPenalty = long.MaxValue;
            // Each mask is applied, given its format bits and scored, then applied again to undo
            // it. ApplyMask inverts the same modules each time. On a tie, the lower mask number is
            // kept.
            for (var mask = 0; mask < 8; mask++)
            {
                qr.ApplyMask(mask); qr.DrawFormat(mask);
                var p = qr.Penalty();
                if (p < bestPenalty) { bestPenalty = p; bestMask = mask; }
                qr.ApplyMask(mask); // xor—ångra
            }
            qr.ApplyMask(bestMask); qr.DrawFormat(bestMask);
            return qr;
        }
        throw new ArgumentException("För lång text för QR-koden");
    }

    // --- kapacitet (ISO/IEC 18004: EC-nivå M) ---
    static readonly int[] EccPerBlock = { -1, 10, 16, 26, 18, 24, 16, 18, 22, 22, 26 };
    static readonly int[] NumBlocks = { -1, 1, 1, 1, 2, 2, 4, 4, 4, 5, 5 };
    static int RawDataModules(int ver)
    {
        // Version 1 gives 208 modules. Version 2 gives 384, minus 25 for its alignment pattern,
        // leaving 359.
        var r = (16 * ver + 128) * ver + 64;
        if (ver >= 2) { var a = ver / 7 + 2; r -= (25 * a - 10) * a - 55; if (ver >= 7) r -= 36; }
        return r;
    }
    /// <summary>
    /// For version 2, 359 / 8 gives 44 codewords; minus 16 error-correction codewords, that leaves
    /// 28.
    /// </summary>
    static int DataCodewords(int ver) => RawDataModules(ver) / 8 - EccPerBlock[ver] * NumBlocks[ver];

    static int[] AlignmentPositions(int ver)
    {
        if (ver == 1) return Array.Empty<int>();
        // Version 2 gives n = 2, step 12 and positions 6 and 18. Version 7 gives n = 3, step 16
        // and positions 6, 22 and 38.
        var n = ver / 7 + 2;
        var size = ver * 4 + 17;
        var step = (ver * 4 + n * 2 + 1) / (n * 2 - 2) * 2;
        var pos = new int[n]; pos[0] = 6;
        for (int i = n - 1, p = size - 7; i >= 1; i--, p -= step) pos[i] = p;
        return pos;
    }

    /// <summary>
    /// Takes x and y but stores at [y, x], and marks the module as fixed.
    /// </summary>
    void Set(int x, int y, bool dark) { Modules[y, x] = dark; _function[y, x] = true; }

    void DrawFunctionPatterns(int ver)
    {
        // Draws the timing lines on row and column 6, dark at even indices. The finders later
        // overwrite their ends.
        for (var i = 0; i < Size; i++) { Set(6, i, i % 2 == 0); Set(i, 6, i % 2 == 0); }
        DrawFinder(3, 3); DrawFinder(Size - 4, 3); DrawFinder(3, Size - 4);
        var ap = AlignmentPositions(ver);
        for (var i = 0; i < ap.Length; i++)
            for (var j = 0; j < ap.Length; j++)
            {
                // Skips the three corners that would land on a finder pattern.
                if (i == 0 && j == 0 || i == 0 && j == ap.Length - 1 || i == ap.Length - 1 && j == 0) continue;
                for (var dy = -2; dy <= 2; dy++)
                    for (var dx = -2; dx <= 2; dx++)
                        Set(ap[i] + dx, ap[j] + dy, Math.Max(Math.Abs(dx), Math.Abs(dy)) != 1);
            }
        DrawFormat(0); // plats; omritas av valda masken
        if (ver >= 7)
        {
            // From version 7 up, the 6-bit version gets a 12-bit remainder, and the 18 bits go to
            // two mirrored 3x6 blocks beside the top-right and bottom-left finders.
            var rem = ver; for (var i = 0; i < 12; i++) rem = rem << 1 ^ (rem >> 11) * 0x1F25;
            var bits = ver << 12 | rem;
            for (var i = 0; i < 18; i++)
            {
                var dark = (bits >> i & 1) != 0;
                var a = Size - 11 + i % 3; var b = i / 3;
                Set(a, b, dark); Set(b, a, dark);
            }
        }
    }

    void DrawFinder(int cx, int cy)
    {
        for (var dy = -4; dy <= 4; dy++)
            for (var dx = -4; dx <= 4; dx++)
            {
                // Distances 0, 1 and 3 are dark; distance 2 is the light ring and 4 the light
                // separator. Cells outside the grid are dropped.
                var d = Math.Max(Math.Abs(dx), Math.Abs(dy));
                var x = cx + dx; var y = cy + dy;
                if (x < 0 || x >= Size || y < 0 || y >= Size) continue;
                Set(x, y, d != 2 && d != 4);
            }
    }

    /// <summary>EC-nivå M = bitar 00; omritar båda formatkopiorna.</summary>
    void DrawFormat(int mask)
    {
        const int ecc = 0b00;
        // Builds five bits: level bits 00 followed by the mask, so mask 5 gives 00101.
        var data = ecc << 3 | mask;
        var rem = data;
        for (var i = 0; i < 10; i++) rem = rem << 1 ^ (rem >> 9) * 0x537;
        var bits = (data << 10 | rem) ^ 0x5412;
        bool Bit(int i) => (bits >> i & 1) != 0;
        // The first copy wraps around the top-left finder and steps over the timing module in row
        // and column 6.
        for (var i = 0; i <= 5; i++) Set(8, i, Bit(i));
        Set(8, 7, Bit(6)); Set(8, 8, Bit(7)); Set(7, 8, Bit(8));
        for (var i = 9; i < 15; i++) Set(14 - i, 8, Bit(i));
        // The second copy is split: bits 0 to 7 go along row 8 at the right edge, and bits 8 to 14
        // go down column 8 at the bottom.
        for (var i = 0; i < 8; i++) Set(Size - 1 - i, 8, Bit(i));
        for (var i = 8; i < 15; i++) Set(8, Size - 15 + i, Bit(i));
        Set(8, Size - 8, true);
    }

    // --- Reed-Solomon över GF(256), polynom 0x11D ---

    static byte[] AddEccAndInterleave(byte[] data, int ver)
    {
        var numBlocks = NumBlocks[ver]; var blockEcc = EccPerBlock[ver];
        var rawCodewords = RawDataModules(ver) / 8;
        // Version 8 has 242 codewords in 4 blocks, and 242 % 4 = 2. That gives two short blocks of
        // 60 and two long blocks of 61, each with 22 error-correction bytes.
        var numShortBlocks = numBlocks - rawCodewords % numBlocks;
        var shortLen = rawCodewords / numBlocks;
        var rsDiv = RsDivisor(blockEcc);
        var blocks = new byte[numBlocks][];
        for (int i = 0, k = 0; i < numBlocks; i++)
        {
            var len = shortLen - blockEcc + (i < numShortBlocks ? 0 : 1);
            var dat = new byte[len];
            Array.Copy(data, k, dat, 0, len); k += len;
            var ecc = RsRemainder(dat, rsDiv);
            // Every block gets room for a long block. In a short block, the slot at shortLen -
            // blockEcc stays empty and is skipped when interleaving.
            var block = new byte[shortLen + 1];
            Array.Copy(dat, block, len);
            Array.Copy(ecc, 0, block, shortLen + 1 - blockEcc, blockEcc);
            blocks[i] = block;
        }
        var result = new List<byte>(rawCodewords);
        for (var i = 0; i < blocks[0].Length; i++)
            for (var j = 0; j < numBlocks; j++)
            {
                if (i == shortLen - blockEcc && j < numShortBlocks) continue;
                result.Add(blocks[j][i]);
            }
        return result.ToArray();
    }

    /// <summary>
    /// Builds the generator as the product of (x - 2^i) for i from 0 to degree - 1. The
    /// coefficients run from highest to lowest, with the leading 1 omitted.
    /// </summary>
    static byte[] RsDivisor(int degree)
    {
        var result = new byte[degree];
        result[degree - 1] = 1;
        var root = 1;
        for (var i = 0; i < degree; i++)
        {
            for (var j = 0; j < degree; j++)
            {
                result[j] = (byte)RsMul(result[j], root);
                if (j + 1 < degree) result[j] ^= result[j + 1];
            }
            root = RsMul(root, 0x02);
        }
        return result;
    }

    /// <summary>
    /// Does polynomial long division as a shift register. Each data byte feeds back through the
    /// divisor, and what remains after the last byte is the error-correction block.
    /// </summary>
    static byte[] RsRemainder(byte[] data, byte[] divisor)
    {
        var result = new byte[divisor.Length];
        foreach (var b in data)
        {
            var factor = b ^ result[0];
            Array.Copy(result, 1, result, 0, result.Length - 1);
            result[result.Length - 1] = 0;
            for (var i = 0; i < result.Length; i++) result[i] ^= (byte)RsMul(divisor[i], factor);
        }
        return result;
    }

    static int RsMul(int x, int y)
    {
        var z = 0;
        // Multiplies by shift-and-add, reducing by 0x11D when the high bit shifts out. RsMul(0x80,
        // 2) gives 0x100 ^ 0x11D = 0x1D.
        for (var i = 7; i >= 0; i--) { z = z << 1 ^ (z >> 7) * 0x11D; z ^= (y >> i & 1) * x; }
        return z & 0xFF;
    }

    void DrawCodewords(byte[] data)
    {
        var i = 0;
        // Walks column pairs from the right edge, right column before left. It goes upward in the
        // first pair and alternates direction after that.
        for (var right = Size - 1; right >= 1; right -= 2)
        {
            if (right == 6) right = 5; // tidspelskolumnen hoppas över
            for (var vert = 0; vert < Size; vert++)
                for (var j = 0; j < 2; j++)
                {
                    var x = right - j;
                    var up = ((right + 1) & 2) == 0;
                    var y = up ? Size - 1 - vert : vert;
                    // Skips fixed modules. Any modules left after the last data bit stay light.
                    if (_function[y, x] || i >= data.Length * 8) continue;
                    Modules[y, x] = (data[i >> 3] >> 7 - (i & 7) & 1) != 0;
                    i++;
                }
        }
    }

    void ApplyMask(int mask)
    {
        for (var y = 0; y < Size; y++)
            for (var x = 0; x < Size; x++)
            {
                if (_function[y, x]) continue;
                bool invert;
                switch (mask)
                {
                    case 0: invert = (x + y) % 2 == 0; break;
                    case 1: invert = y % 2 == 0; break;
                    case 2: invert = x % 3 == 0; break;
                    case 3: invert = (x + y) % 3 == 0; break;
                    case 4: invert = (x / 3 + y / 2) % 2 == 0; break;
                    case 5: invert = x * y % 2 + x * y % 3 == 0; break;
                    case 6: invert = (x * y % 2 + x * y % 3) % 2 == 0; break;
                    default: invert = ((x + y) % 2 + x * y % 3) % 2 == 0; break;
                }
                if (invert) Modules[y, x] = !Modules[y, x];
            }
    }

    long Penalty()
    {
        // Adds 3 for each run of five equal modules in a row or column, plus 1 for each extra
        // module in that run. Each 2x2 block of one colour adds 3, and each started 5 percent step
        // away from half dark adds 10.
        long result = 0;
        // 5+-streck
        for (var pass = 0; pass < 2; pass++)
            for (var a = 0; a < Size; a++)
            {
                var run = 1;
                for (var b = 1; b < Size; b++)
                {
                    var cur = pass == 0 ? Modules[a, b] : Modules[b, a];
                    var before = pass == 0 ? Modules[a, b - 1] : Modules[b - 1, a];
                    if (cur == before) { run++; if (run == 5) result += 3; else if (run > 5) result++; }
                    else run = 1;
                }
            }
        var darkCount = 0;
        for (var y = 0; y < Size; y++)
            for (var x = 0; x < Size; x++)
            {
                if (Modules[y, x]) darkCount++;
                if (x < Size - 1 && y < Size - 1
                    && Modules[y, x] == Modules[y, x + 1] && Modules[y, x] == Modules[y + 1, x] && Modules[y, x] == Modules[y + 1, x + 1])
                    result += 3; // 2x2-block
            }
        var total = Size * Size;
        // Version 1 has 441 modules. With 250 dark, |5000 - 4410| = 590, which rounds up to 2
        // steps and adds 20.
        result += (Math.Abs(darkCount * 20 - total * 10) + total - 1) / total * 10;
        return result;
    }
}

/*
 * Turns a PNG byte array into a flat RGBA buffer, four bytes per pixel, row by row. Decode walks
 * the chunk list, keeping the IHDR fields and joining every IDAT payload into one stream. It then
 * inflates that stream with zlib, undoes each row's filter, and widens greyscale or missing alpha
 * to RGBA, with Paeth serving the fourth filter type.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace QuaneTo.Core.Studio;

/// Just enough PNG decoding to read dominant colours: 8-bit greyscale,
/// greyscale with alpha, truecolour and truecolour with alpha, not
/// interlaced, at most 4096 pixels on a side. Anything else, or a
/// malformed file, gives null.
public static class PngPixels
{
    public static (byte[] rgba, int width, int height)? Decode(byte[] png)
    {
        try
        {
            // 33 bytes is the 8-byte signature plus a complete IHDR chunk: 12 bytes of length,
            // type and CRC around 13 bytes of data.
            if (png.Length < 33 || png[0] != 0x89 || png[1] != 0x50 || png[2] != 0x4E || png[3] != 0x47)
                return null;
            int pos = 8, width = 0, height = 0, bitDepth = 0, colorType = 0, interlace = 0;
            using var idat = new MemoryStream();
            while (pos + 8 <= png.Length)
            {
                int len = (png[pos] << 24) | (png[pos + 1] << 16) | (png[pos + 2] << 8) | png[pos + 3];
                var type = System.Text.Encoding.ASCII.GetString(png, pos + 4, 4);
                // A chunk spans 12 + len bytes, so a length that would run past the end of the
                // array gives null.
                if (len < 0 || len > png.Length - pos - 12) return null;
                if (type == "IHDR")
                {
                    if (len < 13) return null;
                    width = (png[pos + 8] << 24) | (png[pos + 9] << 16) | (png[pos + 10] << 8) | png[pos + 11];
                    height = (png[pos + 12] << 24) | (png[pos + 13] << 16) | (png[pos + 14] << 8) | png[pos + 15];
                    // Interlace sits at offset 12 of the IHDR data, after width, height, depth,
                    // colour type, compression and filter method.
                    bitDepth = png[pos + 16]; colorType = png[pos + 17]; interlace = png[pos + 20];
                }
                else if (type == "IDAT") idat.Write(png, pos + 8, len);
                else if (type == "IEND") break;
                pos += 12 + len;
            }
            int channels = colorType switch { 0 => 1, 2 => 3, 4 => 2, 6 => 4, _ => 0 };
            if (width <= 0 || height <= 0 || width > 4096 || height > 4096 || bitDepth != 8 || channels == 0 || interlace != 0)
                return null;
            idat.Position = 0;
            using var inflate = new ZLibStream(idat, CompressionMode.Decompress);
            int stride = width * channels;
            // Each row is preceded by one filter byte, so a 3-pixel RGBA row takes 13 raw bytes.
            var raw = new byte[height * (stride + 1)];
            int got = 0, n;
            while (got < raw.Length && (n = inflate.Read(raw, got, raw.Length - got)) > 0) got += n;
            if (got < raw.Length) return null;
            var pix = new byte[width * height * channels];
            for (int y = 0; y < height; y++)
            {
                int f = raw[y * (stride + 1)];
                int start = y * (stride + 1) + 1, o = y * stride;
                for (int x = 0; x < stride; x++)
                {
                    // Neighbours come from bytes already reconstructed. Left is the same channel
                    // one pixel back, and a neighbour outside the image counts as 0.
                    int left = x >= channels ? pix[o + x - channels] : 0;
                    int up = y > 0 ? pix[o - stride + x] : 0;
                    int upleft = x >= channels && y > 0 ? pix[o - stride + x - channels] : 0;
                    int b = raw[start + x];
                    // The byte cast wraps each sum modulo 256, as filter reconstruction needs.
                    // Type 0 and any unknown type copy the byte unchanged.
                    pix[o + x] = (byte)(f switch
                    {
                        1 => b + left, 2 => b + up, 3 => b + (left + up) / 2,
                        4 => b + Paeth(left, up, upleft), _ => b,
                    });
                }
            }
            var rgba = new byte[width * height * 4];
            for (int i = 0, p = 0; p < width * height; p++, i += channels)
            {
                var r = pix[i]; var g = channels >= 3 ? pix[i + 1] : r; var b = channels >= 3 ? pix[i + 2] : r;
                var a = channels == 4 ? pix[i + 3] : channels == 2 ? pix[i + 1] : (byte)255;
                rgba[p * 4] = r; rgba[p * 4 + 1] = g; rgba[p * 4 + 2] = b; rgba[p * 4 + 3] = a;
            }
            return (rgba, width, height);
        }
        catch (InvalidDataException) { return null; }
    }

    static int Paeth(int a, int b, int c)
    {
        // Picks the neighbour nearest a+b−c, with ties going to left, then up. For a=10, b=20,
        // c=15, p is 15, and c is returned.
        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }
}

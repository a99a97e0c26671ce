/*
 * Reads a whole WAV file into memory and walks its chunks from byte 12. It takes the format from
 * the fmt chunk and stops at the data chunk. Each frame's first one or two channels are then
 * converted to floats, with integer samples scaled to −1..1.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace QuaneTo.Core.Audio;

/// <summary>
/// Decodes RIFF/WAVE files: integer PCM of 8, 16, 24 or 32 bits and 32-bit float, mono or
/// stereo (files with more channels give their first two).
/// </summary>
public static class WavReader
{
    public static DecodedAudio Read(string path)
    {
        var b = File.ReadAllBytes(path);
        if (b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE")
            throw new InvalidDataException("not a WAV file");
        int format = 0, chans = 0, rate = 0, bits = 0, pos = 12;
        int dataAt = -1, dataLen = 0;
        while (pos + 8 <= b.Length)
        {
            string type = Encoding.ASCII.GetString(b, pos, 4);
            // The length is read as unsigned into a long, so a declared 0xFFFFFFFF length stays
            // positive.
            long len = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(pos + 4));
            int body = pos + 8;
            if (type == "fmt " && len >= 16)
            {
                format = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(body));
                chans = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(body + 2));
                rate = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(body + 4));
                bits = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(body + 14));
                // WAVE_FORMAT_EXTENSIBLE keeps the real format in the first two bytes of its GUID.
                if (format == 0xFFFE && len >= 26) format = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(body + 24));
            }
            else if (type == "data")
            {
                // A streamed file may declare more (or 0xFFFFFFFF) bytes than it holds.
                dataAt = body;
                dataLen = (int)Math.Min(len, b.Length - body);
                break;
            }
            // Odd-length chunks carry a pad byte, so the next header after a 5-byte chunk is 6
            // bytes on. The clamp ends the loop at the file's end.
            pos = (int)Math.Min(b.Length, body + len + (len & 1));
        }
        if (dataAt < 0 || chans < 1 || rate <= 0 || !(format == 1 && bits is 8 or 16 or 24 or 32 || format == 3 && bits == 32))
            throw new InvalidDataException($"unsupported WAV (format {format}, {bits} bit, {chans} ch)");

        // A trailing partial frame is dropped: 16-bit stereo has 4-byte frames, so 1001 data bytes
        // give 250 frames.
        int bytes = bits / 8, frame = bytes * chans, frames = dataLen / frame;
        var L = new float[frames];
        var R = chans > 1 ? new float[frames] : null;
        for (int i = 0; i < frames; i++)
        {
            int at = dataAt + i * frame;
            L[i] = Sample(b, at, bits, format);
            // The second channel sits right after the first in each frame, and any further
            // channels are skipped.
            if (R != null) R[i] = Sample(b, at + bytes, bits, format);
        }
        return new DecodedAudio(L, R, rate);
    }

    /// <summary>
    /// 8-bit samples are unsigned around 128. A 24-bit sample is placed in the top three bytes and
    /// shifted back down to carry its sign, so 0x800000 reads as −1.
    /// </summary>
    static float Sample(byte[] b, int at, int bits, int format) => bits switch
    {
        8 => (b[at] - 128) / 128f,
        16 => BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(at)) / 32768f,
        24 => ((b[at] << 8 | b[at + 1] << 16 | b[at + 2] << 24) >> 8) / 8388608f,
        _ => format == 3 ? BinaryPrimitives.ReadSingleLittleEndian(b.AsSpan(at))
                         : BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(at)) / 2147483648f,
    };
}

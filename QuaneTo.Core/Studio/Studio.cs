/*
 * Reads and writes Standard MIDI Files with tick-based timing, converting to and from an in-memory
 * model of tracks, notes, tempos, time and key signatures, and markers. Read parses the header and
 * then each MTrk chunk through ReadTrack. ReadTrack pairs note-ons with note-offs into MidiNote
 * values that carry lengths, and adds meta events to the MidiFileData that all tracks share. Read
 * then splits a multi-channel format 0 track by channel, drops tracks without notes and sorts the
 * metadata lists by tick. Write emits format 1: a first track holding the metadata, then one track
 * per MidiTrackData.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace QuaneTo.Core.Studio
{
	/// <summary>One MIDI track's worth of Standard MIDI File data.</summary>
	public sealed class MidiTrackData
	{
		public string Name { get; set; } = "";
		public List<MidiNote> Notes { get; } = new();

		/// <summary>
		/// First program change seen in the track. Later program changes in the same track are ignored.
		/// </summary>
		public int? Program { get; set; }

		/// <summary>Channel used by the most notes, or 0 for tracks without any.</summary>
		public int Channel {
			// Groups notes by channel and takes the key of the largest group, so 3 notes on
			// channel 2 and 1 on channel 9 give 2. Write sends the program change on this channel.
			get => Notes.Count == 0 ? 0 : PortableShims.MaxBy(Notes.GroupBy(n => n.Channel), g => g.Count())!.Key;
		}
	}

	/// <summary>A parsed Standard MIDI File: tick-based notes per track plus the usual metadata.</summary>
	public sealed class MidiFileData
	{
		/// <summary>
		/// Read replaces this with the header division, raised to at least 1.
		/// </summary>
		public int Ppq { get; set; } = 480;
		public List<MidiTrackData> Tracks { get; } = new();
		public List<(long Tick, double Bpm)> Tempos { get; } = new();
		public List<(long Tick, int Numerator, int Denominator)> TimeSignatures { get; } = new();
		/// <summary>
		/// Root is the signed sharps (positive) or flats (negative) count of the key signature
		/// event. Minor is true when the mode byte is 1.
		/// </summary>
		public List<(long Tick, int Root, bool Minor)> KeySignatures { get; } = new();
		public List<(long Tick, string Name)> Markers { get; } = new();
	}

	/// <summary>Standard MIDI File reader and writer for the shared editor.</summary>
	public static class MidiFile
	{
		public sealed class FormatException : Exception
		{
			public FormatException(string message) : base(message) { }
		}

		#region Reading

		public static MidiFileData Read(string path) => Read(File.ReadAllBytes(path));

		public static MidiFileData Read(byte[] data)
		{
			int pos = 0;

			// Checks that 8 bytes remain (id plus length) before reading the id, so the U32 that
			// follows stays in bounds. U32 and U16 read big-endian.
			string Chunk()
			{
				if (pos + 8 > data.Length) throw new FormatException("the file ends early");
				string c = Encoding.ASCII.GetString(data, pos, 4);
				pos += 4;
				return c;
			}
			int U32()
			{
				int v = (data[pos] << 24) | (data[pos + 1] << 16) | (data[pos + 2] << 8) | data[pos + 3];
				pos += 4;
				return v;
			}
			int U16()
			{
				int v = (data[pos] << 8) | data[pos + 1];
				pos += 2;
				return v;
			}

			// 14 bytes is the 8-byte chunk header plus the 6 header fields.
			if (data.Length < 14 || Chunk() != "MThd") throw new FormatException("not a MIDI file");
			int headerLen = U32();
			int headerEnd = pos + headerLen;
			int format = U16();
			int trackCount = U16();
			int division = U16();

			if (format > 1)
				throw new FormatException($"MIDI file format {format} isn't supported (only 0 and 1)");
			if ((division & 0x8000) != 0)
				throw new FormatException("SMPTE time isn't supported – export with bars and beats");

			var file = new MidiFileData { Ppq = Math.Max(1, division) };

			// Jumps to the recorded header end, so any header bytes beyond the three fields are
			// skipped.
			pos = headerEnd;
			// Stops early when fewer than 8 bytes remain, even if trackCount has not been reached.
			for (int t = 0; t < trackCount && pos + 8 <= data.Length; t++) {
				string cid = Chunk();
				int chunkLen = U32();
				// Clamped so a track whose declared length runs past the data reads only the bytes
				// present.
				int chunkEnd = Math.Min(data.Length, pos + chunkLen);
				// t-- keeps unknown chunks from counting toward trackCount.
				if (cid != "MTrk") { pos = chunkEnd; t--; continue; }		// Ignore unknown chunk types
				file.Tracks.Add(ReadTrack(data, pos, chunkEnd, file));
				pos = chunkEnd;
			}

			// Format 0 keeps everything in one track – spread it per channel when there's more than one.
			if (format == 0 && file.Tracks.Count == 1 && file.Tracks[0].Notes.GroupBy(n => n.Channel).Count() > 1) {
				var only = file.Tracks[0];
				file.Tracks.Clear();
				foreach (var g in only.Notes.GroupBy(n => n.Channel).OrderBy(g => g.Key)) {
					// A track named "Piano" holding channel 0 notes becomes "Piano ch 1"; an
					// unnamed channel 9 gives "ch 10". Notes keep their original channel.
					var nt = new MidiTrackData { Name = $"{(only.Name.Length > 0 ? only.Name + " " : "")}ch {g.Key + 1}" };
					nt.Notes.AddRange(g);
					file.Tracks.Add(nt);
				}
			}

			// Tempo-only tracks go too, because their metadata already lives in the file-level
			// lists.
			file.Tracks.RemoveAll(t => t.Notes.Count == 0);
			// Each track appends in its own order, so the merged lists need sorting.
			file.Tempos.Sort((a, b) => a.Tick.CompareTo(b.Tick));
			file.TimeSignatures.Sort((a, b) => a.Tick.CompareTo(b.Tick));
			file.KeySignatures.Sort((a, b) => a.Tick.CompareTo(b.Tick));
			file.Markers.Sort((a, b) => a.Tick.CompareTo(b.Tick));
			return file;
		}

		static MidiTrackData ReadTrack(byte[] d, int pos, int end, MidiFileData file)
		{
			var track = new MidiTrackData();
			// Key: channel+pitch, value: ticks and velocities of the notes still held down
			var open = new Dictionary<(int, int), Stack<(long Tick, int Vel)>>();
			long tick = 0;
			byte status = 0;

			// Reads a variable-length quantity of at most 4 bytes, 7 bits each, where a set high
			// bit means more follows: 0x81 0x00 gives 128.
			int Var()
			{
				int v = 0;
				for (int i = 0; i < 4 && pos < end; i++) {
					byte b = d[pos++];
					v = (v << 7) | (b & 0x7F);
					if ((b & 0x80) == 0) break;
				}
				return v;
			}
			void Off(int ch, int note)
			{
				// A note-off without a matching note-on is ignored. Lengths are at least 1 tick.
				if (!open.TryGetValue((ch, note), out var stack) || stack.Count == 0) return;
				var (on, vel) = stack.Pop();
				track.Notes.Add(new MidiNote(on, (int)Math.Max(1, tick - on), note, vel, ch));
			}

			while (pos < end) {
				tick += Var();
				if (pos >= end) break;
				int b = d[pos];
				// Only channel status bytes are kept for running status, so data bytes after a
				// meta or SysEx event reuse the last channel status.
				if (b >= 0x80) { pos++; if (b < 0xF0) status = (byte)b; }
				else {
					if (status == 0) throw new FormatException("running status without a status byte");
					b = status;
				}

				if (b == 0xFF) {							// Meta event
					int type = d[pos++];
					int len = Var();
					// A meta event longer than the chunk ends the track.
					if (pos + len > end) break;
					var text = d.AsSpan(pos, len);
					switch (type) {
						case 0x03:							// Track name
							if (track.Name.Length == 0) track.Name = Encoding.UTF8.GetString(text).Trim();
							break;
						case 0x06:							// Marker
						case 0x01 when IsSectionText(text):	// Text that looks like a section name
							file.Markers.Add((tick, Encoding.UTF8.GetString(text).Trim()));
							break;
						case 0x51 when len == 3:			// Tempo
							int us = (text[0] << 16) | (text[1] << 8) | text[2];
							// Microseconds per quarter to BPM: 500000 gives 120.
							if (us > 0) file.Tempos.Add((tick, Math.Round(60_000_000.0 / us, 2)));
							break;
						case 0x58 when len >= 2:			// Time signature
							// The denominator is stored as a power of two: byte 3 gives 8.
							file.TimeSignatures.Add((tick, text[0], 1 << text[1]));
							break;
						case 0x59 when len == 2:			// Key signature
							file.KeySignatures.Add((tick, (sbyte)text[0], text[1] == 1));
							break;
						case 0x2F:							// End of track
							// Together with the pos += len below, this puts pos at or past end, so
							// the loop exits.
							pos = end;
							break;
					}
					pos += len;
				} else if (b == 0xF0 || b == 0xF7) {		// SysEx
					int len = Var();
					pos += len;
				} else {
					int hi = b & 0xF0, ch = b & 0x0F;
					// Program change and channel pressure carry one data byte and the others two;
					// a truncated message ends the track.
					if (pos + (hi == 0xC0 || hi == 0xD0 ? 1 : 2) > end) break;
					switch (hi) {
						case 0x80: { int no = d[pos++]; pos++; Off(ch, no); break; }
						case 0x90: {
							int no = d[pos++], vel = d[pos++];
							// A note-on with velocity 0 counts as a note-off.
							if (vel == 0) { Off(ch, no); break; }
							if (!open.TryGetValue((ch, no), out var stack)) open[(ch, no)] = stack = new Stack<(long, int)>();
							stack.Push((tick, vel));
							break;
						}
						// Aftertouch, controllers and pitch bend are skipped.
						case 0xA0: case 0xB0: case 0xE0: pos += 2; break;
						case 0xC0:
							int pg = d[pos++];
							track.Program ??= pg;
							break;
						case 0xD0: pos += 1; break;
					}
				}
			}

			// Notes still held at the end of the track are closed at its last tick.
			foreach (var ((ch, no), stack) in open) while (stack.Count > 0) {
				var (on, vel) = stack.Pop();
				track.Notes.Add(new MidiNote(on, (int)Math.Max(1, tick - on), no, vel, ch));
			}
			track.Notes.Sort((a, b) => a.Tick != b.Tick ? a.Tick.CompareTo(b.Tick) : a.Pitch.CompareTo(b.Pitch));
			return track;
		}

		static bool IsSectionText(ReadOnlySpan<byte> s)
		{
			string t = Encoding.UTF8.GetString(s).Trim().ToLowerInvariant();
			// Matched after trimming and lowercasing.
			return t is "intro" or "verse" or "outro" or "stick" or "chorus" or "bridge"
				or "vers" or "refräng";
		}

		#endregion

		#region Writing

		public static byte[] Write(MidiFileData file)
		{
			using var ms = new MemoryStream();

			void bytes(int[] values) { foreach (var b in values) ms.WriteByte((byte)b); }
			void u32(int v) { bytes(new[] { (v >> 24) & 255, (v >> 16) & 255, (v >> 8) & 255, v & 255 }); }
			void u16(int v) { bytes(new[] { (v >> 8) & 255, v & 255 }); }

			// Format 1 – tempo and time signature live in a track of their own
			ms.Write("MThd"u8);
			u32(6);
			u16(1);
			// One track more than the model holds, for the metadata track written first.
			u16(file.Tracks.Count + 1);
			u16(file.Ppq);

			// Order ranks events that share a tick.
			var head = new List<(long Tick, int Order, byte[] Data)>();
			foreach (var (tick, bpm) in file.Tempos) {
				// BPM to microseconds: 120 gives 500000. Max(1, bpm) avoids dividing by zero.
				int us = (int)Math.Round(60_000_000.0 / Math.Max(1, bpm));
				head.Add((tick, 0, new byte[] { 0xFF, 0x51, 3, (byte)(us >> 16), (byte)(us >> 8), (byte)us }));
			}
			foreach (var (tick, n, denom) in file.TimeSignatures)
				head.Add((tick, 1, new byte[] { 0xFF, 0x58, 4, (byte)n, (byte)Math.Max(0, (int)PortableShims.Log2(denom)), 24, 8 }));
			foreach (var (tick, root, minor) in file.KeySignatures)
				head.Add((tick, 2, new byte[] { 0xFF, 0x59, 2, (byte)(sbyte)root, (byte)(minor ? 1 : 0) }));
			foreach (var (tick, text) in file.Markers)
				head.Add((tick, 3, Meta(0x06, text)));
			WriteTrack(ms, head);

			foreach (var track in file.Tracks) {
				var events = new List<(long Tick, int Order, byte[] Data)>();
				if (track.Name.Length > 0) events.Add((0, 0, Meta(0x03, track.Name)));
				if (track.Program is int pg)
					events.Add((0, 1, new byte[] { (byte)(0xC0 | track.Channel), (byte)pg }));
				foreach (var n in track.Notes) {
					// Velocity 0 would read back as a note-off.
					int vel = Math.Clamp(n.Velocity, 1, 127);
					events.Add((n.Tick, 3, new byte[] { (byte)(0x90 | n.Channel), (byte)n.Pitch, (byte)vel }));
					// Note-offs rank 2 and note-ons 3, so a note ending where the same pitch
					// starts again is closed before the new one opens.
					events.Add((n.Tick + n.Len, 2, new byte[] { (byte)(0x80 | n.Channel), (byte)n.Pitch, 0 }));
				}
				WriteTrack(ms, events);
			}

			return ms.ToArray();
		}

		/// <summary>
		/// Builds FF, type, length as a variable-length quantity, then the UTF-8 text.
		/// </summary>
		static byte[] Meta(int type, string text)
		{
			var b = Encoding.UTF8.GetBytes(text);
			using var ms = new MemoryStream();
			ms.WriteByte(0xFF);
			ms.WriteByte((byte)type);
			WriteVar(ms, b.Length);
			ms.Write(b);
			return ms.ToArray();
		}

		static void WriteTrack(MemoryStream ms, List<(long Tick, int Order, byte[] Data)> events)
		{
			using var body = new MemoryStream();
			long last = 0;
			// Events are sorted by tick and then Order, and each delta is measured from the
			// previous event.
			foreach (var e in events.OrderBy(e => e.Tick).ThenBy(e => e.Order)) {
				WriteVar(body, (int)(e.Tick - last));
				last = e.Tick;
				body.Write(e.Data);
			}
			WriteVar(body, 0);							// Delta time of the end-of-track event
			body.Write(new byte[] { 0xFF, 0x2F, 0x00 });

			ms.Write("MTrk"u8);
			// The body is assembled first because the chunk length must precede it.
			int len = (int)body.Length;
			ms.Write(new[] { (byte)(len >> 24), (byte)(len >> 16), (byte)(len >> 8), (byte)len });
			body.Position = 0;
			body.CopyTo(ms);
		}

		static void WriteVar(Stream s, int v)
		{
			// Fills the buffer from the back: the last byte has no continuation bit and the
			// earlier ones do, so 128 is written as 0x81 0x00. Four bytes hold values up to
			// 2^28-1.
			Span<byte> tmp = stackalloc byte[4];
			int n = 3;
			tmp[n] = (byte)(v & 0x7F);
			while ((v >>= 7) > 0) tmp[--n] = (byte)((v & 0x7F) | 0x80);
			s.Write(tmp[n..]);
		}

		#endregion
	}
}

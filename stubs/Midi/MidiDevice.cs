// Stands in for the platform's MIDI device layer (IMidiBackend): one output port, keeps every message sent, and plays input lines of hex bytes in.
using System.Diagnostics;
using System.Globalization;
using QuaneTo.Core.Midi;

namespace StubMidi;

public sealed class MidiDevice : IMidiBackend
{
    readonly List<byte[]> _sent = new();
    /// <summary>Every message sent, oldest first.</summary>
    public List<byte[]> Sent { get { lock (_sent) return _sent.ToList(); } }
    public void Clear() { lock (_sent) _sent.Clear(); }
    public IEnumerable<string> Outputs => new[] { "Stand-in Out" };
    public string SelectedOutput { get; set; } = "";
    public void Send(byte[] message) { lock (_sent) _sent.Add(message); }
    public void ConnectInput(string name, bool connect) { }
    public event Action<MidiInputEvent> Received = delegate { };

    /// <summary>Each line is one incoming message in hex bytes ("90 3C 7F", "F8"); missing data bytes are 0.</summary>
    public void Feed(TextReader lines)
    {
        for (string line; (line = lines.ReadLine()) != null;)
        {
            var b = line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(x => byte.Parse(x, NumberStyles.HexNumber)).ToArray();
            if (b.Length > 0) Received(new MidiInputEvent(b[0], b.ElementAtOrDefault(1), b.ElementAtOrDefault(2), Stopwatch.GetTimestamp()));
        }
    }
}

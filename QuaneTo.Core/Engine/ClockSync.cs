using System.Threading;

namespace QuaneTo.Core.Engine;

/// <summary>
/// The offset between this machine's Stopwatch clock and the room server's clock (both in ms),
/// smoothed over ping samples. The host feeds it and hands it to QuaneToEngine.FollowRoom.
/// </summary>
public sealed class ClockSync
{
    double _offset = double.NaN;   // server − local

    double Offset { get { double o = Volatile.Read(ref _offset); return double.IsNaN(o) ? 0 : o; } }

    public double ToServer(double localMs) => localMs + Offset;
    public double ToLocal(double serverMs) => serverMs - Offset;

    /// <summary>A ping sent at <paramref name="sentMs"/>, answered with the server's <paramref name="serverMs"/>,
    /// back at <paramref name="receivedMs"/>: the server read its clock half way.</summary>
    public void Sample(double sentMs, double serverMs, double receivedMs)
    {
        double off = serverMs - (sentMs + receivedMs) / 2, o = Volatile.Read(ref _offset);
        Volatile.Write(ref _offset, double.IsNaN(o) ? off : o + 0.1 * (off - o));
    }
}

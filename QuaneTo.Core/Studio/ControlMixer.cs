using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaneTo.Core.Studio;

/// <summary>
/// Mixes every player's live control values into the inputs our performance actually runs on.
/// </summary>
public sealed class ControlMixer
{
    public double ActiveSeconds { get; set; } = 2.0;
    public int RandomBars { get; set; } = 8;
    /// <summary>The clock in seconds; settable so time can be advanced by hand.</summary>
    public Func<double> Now { get; set; } = () => PortableShims.TickCount64 / 1000.0;

    private readonly Dictionary<string, Player> _players = new();
    private string[] _order = Array.Empty<string>();

    private readonly Dictionary<string, int> _manual = new();
    private readonly Dictionary<string, int> _override = new();
    private readonly Dictionary<string, double> _meaningManual = new();
    private readonly Dictionary<string, (long tick, int value)> _avg = new();
    private readonly HashSet<string> _solo = new();
    private readonly HashSet<string> _mute = new();
    private readonly Dictionary<(string placeKey, string input), int> _online = new();
    private readonly Dictionary<(Scene, Control), (long slot, double? number, string? label)> _latched = new();
    private readonly Dictionary<(Scene, Control), (long tick, double value)> _smoothed = new();
    private int[] _vals = new int[16];
    private double[] _changed = new double[16];
    private string[] _ids = new string[16];

    public void SetRole(string player, string role) { lock (_lock) Get(player).Role = role; }
    public void Remove(string player) { lock (_lock) { if (_players.Remove(player)) Reorder(); } }

    /// <summary>Who is here right now, sorted. A fresh copy, so the caller may read it outside the lock.</summary>
    public IReadOnlyList<string> Players { get { lock (_lock) return [.. PortableShims.Order(_players.Keys)]; } }

    /// <summary>The part this player has been cast as, or null for a player who is not here.</summary>
    public string RoleOf(string player) { lock (_lock) return _players.TryGetValue(player, out var p) ? p.Role : null; }

    /// <summary>Whether this player has changed any input within <see cref="ActiveSeconds"/>.</summary>
    public bool IsActive(string player)
    {
        lock (_lock)
        {
            if (!_players.TryGetValue(player, out var p)) return false;
            var now = Now();
            foreach (var (_, at) in p.Values.Values)
                if (now - at <= ActiveSeconds) return true;
            return false;
        }
    }

    /// <summary>Deal a piece's parts around the room, in the given order; players beyond the last part take the last part.</summary>
    public void Cast(Piece piece, IReadOnlyList<string> playersInOrder)
    {
        var roles = piece.RolesFor(playersInOrder.Count);
        lock (_lock)
            for (int i = 0; i < playersInOrder.Count; i++)
                Get(playersInOrder[i]).Role = i < roles.Count ? roles[i] : roles.LastOrDefault() ?? "";
    }

    /// <summary>Record a player's LIVE value for an input.</summary>
    public void SetSensor(string player, string input, int value)
    {
        lock (_lock)
        {
            var p = Get(player);
            // All player values are held in 0..127, so averages and the ActiveCount scale stay in
            // range.
            value = Math.Clamp(value, 0, 127);
            // The timestamp is refreshed only when the value actually changes, so repeating the
            // same value does not keep a player active.
            if (!p.Values.TryGetValue(input, out var existing) || existing.value != value)
                p.Values[input] = (value, Now());
        }
    }

    private Player Get(string id)
    {
        if (_players.TryGetValue(id, out var p)) return p;
        // Adding a player rebuilds the ordinal order, which keeps averaging and Turns the same on
        // every client.
        _players[id] = p = new Player();
        Reorder();
        return p;
    }

    private void Reorder()
    {
        // Ordinal comparison gives the same order whatever the culture, so every client indexes
        // players identically.
        _order = PortableShims.Order(_players.Keys, StringComparer.Ordinal).ToArray();
    }

    /// <summary>A value from an online source for one place; the empty place key is shared by the whole room.</summary>
    public void SetOnline(string placeKey, string input, int value)
    {
        lock (_lock) _online[(placeKey, input)] = Math.Clamp(value, 0, 127);
    }

    /// <summary>A SESSION-WIDE value for an input, or null to clear it.</summary>
    public void Override(string input, int? value)
    {
        lock (_lock) { if (value is { } v) _override[input] = Math.Clamp(v, 0, 127); else _override.Remove(input); }
    }

    public void ClearOverrides() { lock (_lock) _override.Clear(); }
    public void ClearOnline()    { lock (_lock) _online.Clear(); }

    /// <summary>Solo: while any name is soloed, ONLY soloed names are heard. Mute silences a name regardless.</summary>
    public void Solo(string sensor, bool on) { lock (_lock) { if (on) _solo.Add(sensor); else _solo.Remove(sensor); } }
    public void Mute(string sensor, bool on) { lock (_lock) { if (on) _mute.Add(sensor); else _mute.Remove(sensor); } }
    public bool IsMuted(string sensor) { lock (_lock) return _mute.Contains(sensor); }

    /// <summary>This client's OWN value for one input. Outranks every other source; null clears it.</summary>
    public void Manual(string input, int? value)
    {
        lock (_lock) { if (value is { } v) _manual[input] = Math.Clamp(v, 0, 127); else _manual.Remove(input); }
    }

    private readonly Dictionary<string, string> _assigned = new();

    /// <summary>Which player a host-picked control follows; a null player clears the assignment.</summary>
    public void Assign(string controlKey, string player)
    {
        lock (_lock) { if (player == null) _assigned.Remove(controlKey); else _assigned[controlKey] = player; }
    }

    public static string KeyOf(Scene scene, Control c) => scene.Id + "/" + c.Track + "/" + c.Target;

    /// <summary>Does this player's value count, given Solo/Mute? Mute silences a name regardless of Solo; with ANY
    /// name soloed every unsoloed name is silenced too. Both match the player's own sensor name AND the key
    /// `player/sensor`.</summary>
    private bool Audible(string player, string input) =>
        (_mute.Count == 0 || (!_mute.Contains(input) && !_mute.Contains(player + "/" + input)))
        && (_solo.Count == 0 || _solo.Contains(input) || _solo.Contains(player + "/" + input));

    private readonly object _lock = new();

    /// <summary>An explicitly chosen value for a meaning, clamped to -1..1, or null to clear it.</summary>
    public void ManualMeaning(string meaning, double? value)
    {
        lock (_lock)
        {
            if (value is { } v) _meaningManual[meaning] = Math.Clamp(v, -1, 1);
            else _meaningManual.Remove(meaning);
        }
    }

    public double? MeaningManual(string meaning)
    {
        lock (_lock) return _meaningManual.TryGetValue(meaning, out var v) ? v : null;
    }

    /// <summary>Fills <paramref name="into"/> with the current value of every input: the average over audible players,
    /// then room-wide online values, overrides and manual values, each outranking the one before.</summary>
    public void InputsNow(Dictionary<string, int> into)
    {
        lock (_lock)
        {
            into.Clear();
            _avg.Clear();
            foreach (var id in _order)                          // room order, so averaging is reproducible
            {
                var p = _players[id];
                foreach (var (input, (value, _)) in p.Values)
                    if (Audible(id, input))
                        _avg[input] = _avg.TryGetValue(input, out var a) ? (a.tick + value, a.value + 1) : ((long)value, 1);
            }
            // Rounding the mean uses banker's rounding, the same as in Raw.
            foreach (var (input, a) in _avg) into[input] = (int)Math.Round((double)a.tick / a.value);
            foreach (var ((placeKey, input), v) in _online)
                if (placeKey == "" && !_mute.Contains(input) && (_solo.Count == 0 || _solo.Contains(input)))
                    into[input] = v;
            foreach (var (input, v) in _override) if (!_mute.Contains(input)) into[input] = v;
            foreach (var (input, v) in _manual)   if (!_mute.Contains(input)) into[input] = v;
        }
    }

    /// <summary>What this control is choosing from, BEFORE smoothing and latching. Returns null when the CONTROL decides
    /// nothing in this bar.</summary>
    public int? Raw(Scene scene, Control c, long bar)
    {
        if (c.IsFixed) return null;

        lock (_lock)
        {
            string input = c.Input;

            // Precedence here runs manual, then override, then room-wide online, then players.
            // Mute still wins over all of them.
            if (_manual.TryGetValue(input, out var manual) && !_mute.Contains(input)) return manual;
            if (_override.TryGetValue(input, out var viaControl) && !_mute.Contains(input)) return viaControl;

            // Room-wide values are kept under the empty place key.
            if (c.Source == InputSource.Room && _online.TryGetValue(("", input), out var roomWide) && !_mute.Contains(input)
                && (_solo.Count == 0 || _solo.Contains(input)))
                return roomWide;

            // Internet and Data controls never fall back to player values. Under mute or solo they
            // decide nothing, and with no online value for their place they also return null.
            if (c.Source is InputSource.Internet or InputSource.Data)
                return _mute.Contains(input) || (_solo.Count > 0 && !_solo.Contains(input))
                     ? null : _online.TryGetValue((c.Place?.Key ?? "", input), out var shared) ? shared : null;

            // Each player's live value for this input, in room order → deterministic across clients.
            int count = 0;
            foreach (var id in _order)
            {
                var p = _players[id];
                // A control with no role hears everyone. A player with role "*" counts for every
                // role.
                if (c.Role != null && p.Role != c.Role && p.Role != "*") continue;   // only the part this control is drawn from
                if (!p.Values.TryGetValue(input, out var v) || !Audible(id, input)) continue;
                // The three scratch arrays grow together and by doubling, so the same index always
                // refers to the same player. They are reused across calls, which is only sound
                // while the lock is held.
                if (count == _vals.Length) { Array.Resize(ref _vals, count * 2); Array.Resize(ref _changed, count * 2); Array.Resize(ref _ids, count * 2); }
                _vals[count] = v.value; _changed[count] = v.at; _ids[count] = id; count++;
            }
            if (count == 0) return null;

            switch (c.Many)
            {
                case ManyRule.Highest:     { int m = _vals[0]; for (int i = 1; i < count; i++) m = Math.Max(m, _vals[i]); return m; }
                case ManyRule.Lowest:      { int m = _vals[0]; for (int i = 1; i < count; i++) m = Math.Min(m, _vals[i]); return m; }
                // Stable per control, advances every few bars.
                case ManyRule.Random:      return _vals[(int)(Hash(KeyOf(scene, c), bar / Math.Max(1, RandomBars)) % (uint)count)];
                // Whoever's turn it is changes every bar.
                case ManyRule.Turns:       return _vals[(int)(bar % count)];
                // Each control is handed a different value, in declaration order.
                case ManyRule.Split:
                {
                    // A fixed control makes no decision, so it takes no seat in the split either.
                    int rank = 0;
                    foreach (var other in scene.Controls)
                    {
                        if (ReferenceEquals(other, c)) break;
                        // The rank counts only earlier non-fixed controls with the same role. The
                        // second such control takes player 1, and ranks wrap modulo the
                        // contributor count.
                        if (!other.IsFixed && other.Role == c.Role) rank++;
                    }
                    return _vals[rank % count];
                }
                // The fraction of players who have moved recently, scaled to 0..127.
                case ManyRule.ActiveCount:
                {
                    double now = Now(); int active = 0;
                    for (int i = 0; i < count; i++) if (now - _changed[i] <= ActiveSeconds) active++;
                    // Integer division truncates. With 2 of 3 players active, the result is 2 *
                    // 127 / 3 = 84.
                    return active * 127 / count;
                }
                // The assigned player decides; without one, the first player does.
                case ManyRule.HostPicks:
                {
                    int who = 0;
                    if (_assigned.TryGetValue(KeyOf(scene, c), out var player))
                        for (int i = 0; i < count; i++) if (_ids[i] == player) { who = i; break; }
                    return _vals[who];
                }
                // The default rule is the rounded mean. Math.Round uses banker's rounding, so 63.5
                // becomes 64 and 62.5 becomes 62.
                default:                   { long sum = 0; for (int i = 0; i < count; i++) sum += _vals[i]; return (int)Math.Round((double)sum / count); }
            }
        }
    }

    /// <summary>What the control decides THIS MOMENT, after latching (so it holds until its slot arrives) and smoothing
    /// (a smoothed control moves gradually toward a new target).</summary>
    public double? Value(Scene scene, Control c, long tick, int ticksPerBar)
    {
        var key = (scene, c);
        var slot = Slot(c, tick, ticksPerBar);
        double? v;

        lock (_lock)
        {
            // Inside the same slot the latched number is reused, so a Bar or Beat control keeps
            // one value until the next bar or beat, whatever players do meanwhile.
            if (slot >= 0 && _latched.TryGetValue(key, out var l) && l.slot == slot) v = l.number;
            else
            {
                int? raw = Raw(scene, c, tick / ticksPerBar);
                v = raw is { } r ? c.ValueFor(r) : c.Value ?? Resting(c);
                // Controls with no timing have slot -1 and are never latched; they follow input
                // continuously.
                if (slot >= 0) _latched[key] = (slot, v, null);
            }

            // Nothing decided, or smoothing switched off.
            if (v == null || c.Smooth <= 0) return v;

            // A value that has never been smoothed starts where it is.
            if (!_smoothed.TryGetValue(key, out var s) || tick < s.tick) { _smoothed[key] = (tick, v.Value); return v; }

            // One-pole step toward the new value with time constant c.Smooth, measured in beats of 24 ticks.
            double bars = (tick - s.tick) / 24.0;
            // Exponential smoothing: after one time constant the value closes about 63% of the
            // gap. For example, going from 0 toward 100 with Smooth = 1 and 24 ticks elapsed gives
            // 100 * (1 - e^-1) ≈ 63.2. Elapsed time is in beats, even though the variable is named
            // bars.
            double y = s.value + (v.Value - s.value) * (1 - Math.Exp(-bars / c.Smooth));
            _smoothed[key] = (tick, y);
            return y;
        }
    }

    /// <summary>The smoothed value for this control if there is one, otherwise its latched number or label.</summary>
    public object? Heard(Scene scene, Control c)
    {
        var key = (scene, c);
        lock (_lock)
        {
            if (_smoothed.TryGetValue(key, out var s)) return s.value;
            if (_latched.TryGetValue(key, out var l)) return l.number ?? (object?)l.label;
            return null;
        }
    }

    /// <summary>Same question for a control that chooses a LABEL rather than a number.</summary>
    public string? Choice(Scene scene, Control c, long tick, int ticksPerBar)
    {
        var key = (scene, c);
        var slot = Slot(c, tick, ticksPerBar);
        lock (_lock)
        {
            // The latch is shared with Value. A number latched in this slot returns a null label
            // here, and a label latched here leaves the number null.
            if (slot >= 0 && _latched.TryGetValue(key, out var l) && l.slot == slot) return l.label;
            int? raw = Raw(scene, c, tick / ticksPerBar);
            string? v = raw is { } r ? c.ChoiceFor(r) : c.Choice ?? (c.Choices is { Count: > 0 } ch ? ch[0] : null);
            if (slot >= 0) _latched[key] = (slot, null, v);
            return v;
        }
    }

    /// <summary>Where a control SITS when nobody is contributing to it: the top of a density range, the bottom of a
    /// variation range, zero for an octave range that spans it, otherwise the middle of its range.</summary>
    public static double? Resting(Control c)
    {
        double a, b;
        if (c.Range is [var lo, var hi]) (a, b) = (lo, hi);
        else return null;
        // With a range such as [3, -2], Max and Min make the result independent of the order of
        // the ends. An octave range [-2, 3] rests at 0, and [1, 4] rests at 2.5.
        return c.Target == "density" ? Math.Max(a, b)
             : c.Target == "variation" ? Math.Min(a, b)
             : c.Target == "octave" && Math.Min(a, b) <= 0 && Math.Max(a, b) >= 0 ? 0
             : (a + b) / 2d;
    }

    /// <summary>Forget what has been latched and smoothed.</summary>
    public void Reset() { lock (_lock) { _latched.Clear(); _smoothed.Clear(); } }

    private static long Slot(Control c, long tick, int ticksPerBar) =>
        c.When == ControlTiming.Bar ? tick / ticksPerBar :
        c.When == ControlTiming.Beat ? tick / 24 : -1;    // 24 ticks per beat

    /// <summary>FNV-1a over the key and the current window, then a final mix: same notation → same answer, everywhere.</summary>
    internal static uint Hash(string s, long n)
    {
        uint h = 2166136261;
        foreach (var ch in s) { h = (h ^ ch) * 16777619; }
        // All eight bytes of the window are mixed in, lowest byte first, so the result is the same
        // on every platform.
        for (int i = 0; i < 8; i++) { h = (h ^ (byte)(n >> (i * 8))) * 16777619; }
        // The final xor-shift and multiply spread the low bits, because the result is reduced
        // modulo a small player count.
        h ^= h >> 15;
        h *= 739982445u;
        h ^= h >> 12;
        return h;
    }

    private sealed class Player
    {
        public string Role = "";
        public readonly Dictionary<string, (int value, double at)> Values = new();
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace QuaneTo.Core.Studio;

/// <summary>
/// Watches the live mix and remembers, per control, when what the control is at last changed,
/// so a recent change can be seen pulsing. Kept out of the renderer because it must outlive any
/// one drawing pass. Wrapped in a lock because the engine reads the mixer from its own thread.
///
/// The pulse is over what a control is at, and only moves when it goes from one value to
/// another; the first value seen for a control does not pulse.
/// </summary>
public sealed class InfluenceTracker
{
    private readonly object _lock = new();
    private readonly Dictionary<string, (string Chosen, DateTime ChangedAt)> _last = new();

    // per piece-control-key → (last value string, when it changed).
    public IReadOnlyList<InfluenceNow> Update(Piece piece, ControlMixer mixer, long bar, DateTime now,
        IReadOnlyDictionary<string, object?>? heard = null)
    {
        // A bar outside every scene falls back to the whole piece, so the controls are never read
        // from a null scene.
        var scene = piece.SceneAt((int)bar) ?? piece.WholePiece;
        var result = new List<InfluenceNow>();
        lock (_lock)
        {
        foreach (var (owner, c) in piece.ControlsIn(scene))
        {
            if (c.IsFixed) continue;   // as Influences.For
            // This has to match the key built in Influences.Of so tracker rows and influence
            // entries line up.
            var key = c.PropertyKey + "|" + c.Input + "|" + c.Role;
            int? raw = mixer.Raw(owner, c, bar);
            // what was heard for the property wins over what the mixer holds
            string? current = heard != null && heard.TryGetValue(c.PropertyKey, out var h)
                ? Convert.ToString(h, CultureInfo.InvariantCulture)
                : raw is { } v ? v.ToString() : null;
            // MinValue marks "never changed"; pulse reads it as zero.
            var changedAt = DateTime.MinValue;
            if (current != null)
            {
                // The first value is stored with MinValue so it does not pulse; only a later,
                // different value records now.
                if (!_last.TryGetValue(key, out var prev)) _last[key] = (current, DateTime.MinValue);
                else if (prev.Chosen != current) _last[key] = (current, now);
                changedAt = _last[key].ChangedAt;
            }
            // Pulse falls linearly from 1 to 0 over PulseSeconds: a change 0.6 s ago gives 1 - 0.6
            // / 1.2 = 0.5.
            var pulse = changedAt == DateTime.MinValue ? 0 : Math.Clamp(1.0 - (now - changedAt).TotalSeconds / Influences.PulseSeconds, 0, 1);

            // only a keyboard control is a play per player — any other control has no player contributions
            IReadOnlyList<string> contributors = Influences.KindOf(c.Input) != InfluenceKind.Keyboard
                ? Array.Empty<string>()
                : mixer.Players.Where(p => (c.Role == null || mixer.RoleOf(p) == c.Role) && mixer.IsActive(p)).ToList();
            // A heard value that is not a double is ignored here and the mixer's raw value is used
            // instead, though it still set the change string.
            double? value = heard != null && heard.TryGetValue(c.PropertyKey, out var anyV) && anyV is double d
                ? d : raw is { } r ? c.ValueFor(r) : null;
            string? choice = heard != null && heard.TryGetValue(c.PropertyKey, out var anyC) && anyC is string s
                ? s
                : raw is { } i ? c.ChoiceFor(i) : null;
            // Level always comes from the mixer's 0..127 raw value, even when something heard
            // overrides value and choice; with no raw value it is 0.
            result.Add(new InfluenceNow(key, raw is { } lvl ? lvl / 127.0 : 0, value, choice, changedAt, pulse, contributors));
        }
        return result;
        }
    }
}

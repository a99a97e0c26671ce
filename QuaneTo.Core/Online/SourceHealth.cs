using System;

namespace QuaneTo.Core.Online;

/// <summary>
/// Whether an online source is currently working.
/// Three failures in a row turn it to failing, so a single timeout does not flip it red.
/// A success clears it instantly.
/// </summary>
public sealed class SourceHealth
{
    public const int FailuresBeforeFailing = 3;

    public HealthState State { get; private set; }
    public int Failures { get; private set; }
    public string LastError { get; private set; }
    /// <summary>
    /// Since is when the current state began; it starts at construction while the state is
    /// Starting.
    /// </summary>
    public DateTime Since { get; private set; } = DateTime.UtcNow;
    public DateTime LastOk { get; private set; } = DateTime.MinValue;

    /// <summary>Returns true when the state CHANGED - the caller notifies once per transition.</summary>
    public bool Ok(DateTime now)
    {
        Failures = 0; LastError = null; LastOk = now;
        return Set(HealthState.Ok, now);
    }

    /// <summary>Three in a row turn the state to failing.</summary>
    public bool Failed(string error, DateTime now)
    {
        Failures++; LastError = error;
        // Uses the literal 3 rather than FailuresBeforeFailing; both must change together. Once
        // failing, later failures return false, so the caller is notified only once.
        return Failures >= 3 && Set(HealthState.Failing, now);
    }

    /// <summary>A working source with nothing new for three intervals plus a minute is late.</summary>
    public bool Check(TimeSpan every, DateTime now) =>
        State == HealthState.Ok && LastOk != DateTime.MinValue && now - LastOk > every * 3 + TimeSpan.FromMinutes(1)
        && Set(HealthState.Late, now);

    private bool Set(HealthState s, DateTime now)
        { if (s == State) return false; State = s; Since = now; return true; }

    public string Text(DateTime now, TimeZoneInfo zone = null)
    {
        var lastOk = LastOk == DateTime.MinValue ? "never" : SensorActivity.Ago((now - LastOk).TotalSeconds);
        return State switch
        {
            HealthState.Starting => Failures > 0 ? $"trying… ({Failures} failed: {LastError})" : "starting…",
            HealthState.Ok       => "works · fetched " + lastOk,
            HealthState.Late     => "late: nothing new since " + lastOk,
            _                    => $"not working since {At(Since, zone)} ({Failures} tries): {LastError}"
        };
    }
    /// <summary>
    /// Expects a UTC time; with no zone given, the device's local zone is used.
    /// </summary>
    static string At(DateTime utc, TimeZoneInfo zone = null) => TimeZoneInfo.ConvertTimeFromUtc(utc, zone ?? TimeZoneInfo.Local).ToString("HH:mm");
}

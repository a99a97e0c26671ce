namespace QuaneTo.Core.Engine;

/// <summary>Order matches ArpSettings.PatternNames.</summary>
public enum ArpPattern { Up, Down, UpDown, Random, AsPlayed }

/// <summary>Order matches DelaySettings.TypeNames.</summary>
public enum DelayType { Echo, Rise, Fall, Octave }

/// <summary>Order matches DelaySettings.TargetNames.</summary>
public enum DelayTarget { Notes, Drums, Both }

/// <summary>Internal ignores an external clock, External never starts the internal one, Idle lets a live external clock win.</summary>
public enum ClockMode { Internal, External, Idle }

/// <summary>Stopped is the default: TempoClock.IsRunning is Source != Stopped.</summary>
public enum ClockSourceState { Stopped, Internal, External }

/// <summary>Stored as a byte in ActivityEvent and the per-row state.</summary>
public enum ActivityKind : byte { Sensor, Midi, Queued, Filtered }

/// <summary>The beat generator's grooves; the names are offered as choices.</summary>
public enum BeatStyle { Eighths, Sixteenths, Offbeat, Halftime, Shuffle }

namespace QuaneTo.Core;

/// <summary>Severity of a log line; lines below <see cref="Log.MinLevel"/> are dropped.</summary>
public enum LogLevel { Debug, Info, Warn, Error }

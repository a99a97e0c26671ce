namespace QuaneTo.Core.Online;

/// <summary>Where a source stands: Starting until its first fetch, then Ok, Late (nothing new for
/// too long) or Failing (three failures in a row).</summary>
public enum HealthState { Starting, Ok, Late, Failing }

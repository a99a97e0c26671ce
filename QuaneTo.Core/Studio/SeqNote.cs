/*
 * Stores one sequenced note event as an immutable value.
 */
namespace QuaneTo.Core.Studio;

/// <summary>
/// Two notes with identical fields compare equal.
/// </summary>
public readonly record struct SeqNote(long Tick, string Track, int Channel, int Pitch, int Velocity, int Len);

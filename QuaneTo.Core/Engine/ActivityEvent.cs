/*
 * One record in the activity ring: timestamp, event kind, row and MIDI bytes.
 */
namespace QuaneTo.Core.Engine;
public readonly record struct ActivityEvent(long Ticks, ActivityKind Kind, sbyte Row, byte Status, byte Data1, byte Data2);

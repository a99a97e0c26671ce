/*
 * Pairs a sound name with weighted integer tags, shaped like the arranger's profile entries.
 */
namespace QuaneTo.Core.Meanings;

public sealed record BankSound(string Sound, (int Tag, double Weight)[] Tags);

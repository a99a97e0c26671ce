namespace QuaneTo.Core.Audio;

/// <summary>A sound that adds its stereo output into the caller's buffers.</summary>
public interface IAudioSource
{
    void Prepare(double sampleRate);
    unsafe void Render(float* left, float* right, int frames);
}

/// <summary>What the shared clock sounds like; Silent is the default.</summary>
public enum TempoSound { Silent, Click, Kick, Beat, Loop }

/// <summary>Oscillator shapes; any value past Sine plays noise.</summary>
public enum Waveform { Saw, Square, Triangle, Sine, Noise }

public enum DrumKind { Kick, Rim, Snare, Clap, ClosedHat, OpenHat, LowTom, MidTom, HighTom, Crash, Ride, Cowbell }

/// <summary>Decoded samples in -1..1; R is null for mono.</summary>
public sealed record DecodedAudio(float[] L, float[]? R, int Rate);

/// <summary>One sample of a set: plays Length frames, recorded at Rate, sounding note Root.</summary>
public sealed record SampleZone(float[] L, float[]? R, int Length, int Root, int Rate);

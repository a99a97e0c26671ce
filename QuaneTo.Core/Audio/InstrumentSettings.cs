namespace QuaneTo.Core.Audio;

/// <summary>
/// Per-part instrument configuration, so every channel can play a different,
/// independently tweakable sound.
/// </summary>
public sealed class InstrumentSettings
{
    /// <summary>MIDI channel (0-15) that addresses this instrument, or -1 for any channel.</summary>
    public int Channel { get; set; } = -1;

    /// <summary>
    /// Sound engine: "Sampler" or the name of one of <c>SynthPresets.All</c>.
    /// </summary>
    public string Preset { get; set; } = "";

    public double Volume { get; set; } = 0.7;
    public bool Enabled { get; set; } = false;

    // Oscillators
    public double Detune { get; set; } = 8;
    public Waveform Wave1 { get; set; }

    public Waveform Wave2 { get; set; }

    public int Osc2Semitones { get; set; } = 0;
    public double OscMix { get; set; } = 0.5;
    public double Noise { get; set; } = 0;           // 808-style noise layer
    public double Glide { get; set; }

    // Sample playback
    public string SampleSet { get; set; }
    public bool Loop { get; set; }
    public bool OneShot { get; set; }

    // Filter
    public double Cutoff { get; set; } = 2000;
    public double Resonance { get; set; } = 0.2;
    public double FilterEnv { get; set; } = 0.4;
    public double KeyTrack { get; set; } = 0.5;
    public double VelToFilter { get; set; } = 0.3;

    // Amplitude envelope
    public double VelToAmp { get; set; } = 0.7;
    public double Attack { get; set; } = 0.005;
    public double Decay { get; set; } = 0.3;
    public double Sustain { get; set; } = 0.7;
    public double Release { get; set; } = 0.35;

    // Filter envelope (only used when FilterEnv > 0)
    public double FilterAttack { get; set; } = 0.005;
    public double FilterDecay { get; set; } = 0.4;
    public double FilterSustain { get; set; } = 0.3;
    public double FilterRelease { get; set; } = 0.4;

    // LFO
    public double LfoRate { get; set; } = 5;
    public double Vibrato { get; set; } = 0.4;
    public double LfoToFilter { get; set; } = 0;

    // Echo
    public double EchoTime { get; set; } = 0.375;    // seconds
    public double EchoFeedback { get; set; } = 0.35;
    public double EchoMix { get; set; } = 0;

    // ── Sampler-only controls (Sampler preset) ──
    /// <summary>Stack N detuned copies (1 = off). UnisonSpread spreads the copies in cents.</summary>
    public int Unison { get; set; } = 1;
    public double UnisonSpread { get; set; } = 20;

    public double ReverbSize { get; set; } = 0.6;

    public int FilterMode { get; set; } = 0;

    public double FmAmount { get; set; } = 0;
    public double LfoToAmp { get; set; } = 0;
    public double LfoToPitch { get; set; } = 0;

    // Effects
    public double ChorusMix { get; set; } = 0;
    public double ReverbMix { get; set; } = 0;

    /// <summary>Copy everything except Enabled, Channel, SampleSet and Volume, writing in
    /// place (not whole-object swap) so engines holding a reference keep it current.</summary>
    public void ApplyPreset(InstrumentSettings p)
    {
        // These four fields are saved and restored around the reflective copy, so the track keeps
        // its own routing, samples and level.
        bool en = Enabled;
        var ch = Channel; var ss = SampleSet; var v = Volume;
        foreach (var pr in typeof(InstrumentSettings).GetProperties())
            if (pr.CanWrite) pr.SetValue(this, pr.GetValue(p));
        Enabled = en; Channel = ch; SampleSet = ss; Volume = v;
    }

    /// <summary>
    /// This is a shallow copy, which is enough only while all members are value types or strings.
    /// </summary>
    public InstrumentSettings Clone() => (InstrumentSettings)MemberwiseClone();

    public static InstrumentSettings DefaultSynth()
    {
        // Presets are cloned so that changing the default never alters the shared preset object.
        var p = SynthPresets.All[0].Clone();
        p.Enabled = false;
        return p;
    }

    /// <summary>
    /// The sampler default has the filter almost fully open with no envelope, so the samples play
    /// largely unfiltered.
    /// </summary>
    public static InstrumentSettings DefaultSampler() => new()
    {
        Preset = "Sampler",
        Cutoff = 18000, Resonance = 0.1,
        FilterEnv = 0, KeyTrack = 0, VelToFilter = 0.2,
        VelToAmp = 0.8,
        Attack = 0.002, Decay = 1.0, Sustain = 1.0, Release = 0.3,
        Vibrato = 0.3,
    };
}

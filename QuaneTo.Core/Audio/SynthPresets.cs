/*
 * Builds a fixed table of named instrument settings and looks them up by name. Each entry is made
 * by P, which creates an InstrumentSettings tagged with the name and then runs a lambda that
 * assigns only the fields that preset needs. Every field a lambda leaves alone keeps the value
 * InstrumentSettings starts with, so two entries can differ even in fields neither of them sets.
 * Find scans the table in array order and returns the first entry whose Preset matches.
 */
using System.Linq;
using System.Text.Json.Serialization;

namespace QuaneTo.Core.Audio
{
    /// <summary>Named starting points for the instrument engine.</summary>
    public static class SynthPresets
    {
        /// <summary>
        /// Keeps each entry to a name plus a block of assignments; the name is set before the
        /// lambda runs.
        /// </summary>
        private static InstrumentSettings P(string name, System.Action<InstrumentSettings> set)
        {
            var s = new InstrumentSettings { Preset = name };
            set(s);
            return s;
        }

        /// <summary>
        /// Built once, when the class is first used; this array order is the order Find searches.
        /// </summary>
        public static readonly InstrumentSettings[] All =
        {
            P("Soft Pad", s =>
            {
                // Both oscillators are saws separated only by Detune 14. LfoToFilter 0.4 modulates
                // the filter, and the echo sets time, mix and feedback.
                s.Wave1 = Waveform.Saw; s.Wave2 = Waveform.Saw; s.Detune = 14;
                s.Cutoff = 900; s.Resonance = 0.15; s.FilterEnv = 0.25;
                s.Attack = 0.6; s.Decay = 1.2; s.Sustain = 0.8; s.Release = 1.6;
                s.FilterAttack = 0.9; s.FilterDecay = 1.5; s.FilterSustain = 0.5;
                s.FilterRelease = 1.5; s.LfoRate = 0.3; s.LfoToFilter = 0.4;
                s.EchoMix = 0.25; s.EchoTime = 0.42; s.EchoFeedback = 0.4;
            }),
            P("Saw Lead", s =>
            {
                // The only entry with Vibrato 0.5, the highest in the table. FilterAttack is left
                // at its starting value.
                s.Wave1 = Waveform.Saw; s.Wave2 = Waveform.Square; s.Detune = 7;
                s.Cutoff = 1800; s.Resonance = 0.35; s.FilterEnv = 0.45;
                s.Attack = 0.004; s.Decay = 0.25; s.Sustain = 0.75; s.Release = 0.25;
                s.FilterDecay = 0.35; s.FilterSustain = 0.35;
                s.Glide = 0.04; s.Vibrato = 0.5; s.EchoMix = 0.18;
            }),
            P("Smooth Lead", s =>
            {
                // A lower OscMix, Resonance, Glide and Vibrato than Saw Lead, plus KeyTrack 0.3.
                s.Wave1 = Waveform.Triangle; s.Wave2 = Waveform.Saw; s.OscMix = 0.25;
                s.Detune = 6; s.Cutoff = 1500; s.Resonance = 0.08; s.FilterEnv = 0.2;
                s.KeyTrack = 0.3;
                s.Attack = 0.015; s.Decay = 0.4; s.Sustain = 0.7; s.Release = 0.45;
                s.FilterDecay = 0.5; s.FilterSustain = 0.5;
                s.Glide = 0.05; s.Vibrato = 0.25; s.EchoMix = 0.2;
            }),
            P("Pluck", s =>
            {
                // Osc2Semitones 12 puts the second oscillator an octave up. Sustain and
                // FilterSustain are 0 here, as in Glass Bell, FM Bell and Thin Pluck, and
                // VelToFilter 0.6 matches Brass.
                s.Wave1 = Waveform.Saw; s.Wave2 = Waveform.Square; s.Osc2Semitones = 12;
                s.OscMix = 0.3; s.Detune = 5; s.Cutoff = 500; s.Resonance = 0.3;
                s.FilterEnv = 0.7; s.Attack = 0.001; s.Decay = 0.35;
                s.Sustain = 0; s.Release = 0.3; s.FilterAttack = 0.001;
                s.FilterDecay = 0.18; s.FilterSustain = 0; s.FilterRelease = 0.2;
                s.VelToFilter = 0.6; s.EchoMix = 0.3; s.EchoTime = 0.3;
            }),
            P("Deep Bass", s =>
            {
                // Osc2Semitones -12 puts the second oscillator an octave down; Cutoff 300 is the
                // lowest in the table.
                s.Wave1 = Waveform.Saw; s.Wave2 = Waveform.Square;
                s.Osc2Semitones = -12; s.OscMix = 0.5; s.Detune = 4;
                s.Cutoff = 300; s.Resonance = 0.3; s.FilterEnv = 0.5; s.KeyTrack = 0.3;
                s.Attack = 0.002; s.Decay = 0.4; s.Sustain = 0.6; s.Release = 0.15;
                s.FilterDecay = 0.25; s.FilterSustain = 0.2; s.Vibrato = 0.2;
            }),
            P("Square Keys", s =>
            {
                // A square over a triangle an octave up, with only a light echo.
                s.Wave1 = Waveform.Square; s.Wave2 = Waveform.Triangle;
                s.Osc2Semitones = 12; s.OscMix = 0.4; s.Detune = 3;
                s.Cutoff = 2400; s.Resonance = 0.1; s.FilterEnv = 0.3;
                s.Attack = 0.003; s.Decay = 0.8; s.Sustain = 0.4; s.Release = 0.4;
                s.EchoMix = 0.12;
            }),
            P("Glass Bell", s =>
            {
                // Osc2Semitones 19 is an octave plus a fifth above the first sine. Resonance,
                // FilterEnv and KeyTrack are set to 0 explicitly, so defaults cannot leak into
                // them.
                s.Wave1 = Waveform.Sine; s.Wave2 = Waveform.Sine; s.Osc2Semitones = 19;
                s.OscMix = 0.35; s.Detune = 2; s.Cutoff = 9000; s.Resonance = 0;
                s.FilterEnv = 0; s.KeyTrack = 0; s.Attack = 0.001; s.Decay = 1.8;
                s.Sustain = 0; s.Release = 1.5; s.VelToAmp = 0.8;
                s.EchoMix = 0.3; s.EchoTime = 0.5; s.EchoFeedback = 0.45;
            }),
            P("Strings", s =>
            {
                // Detune 18 is the largest Detune of any entry.
                s.Wave1 = Waveform.Saw; s.Wave2 = Waveform.Saw; s.Detune = 18;
                s.Cutoff = 2600; s.Resonance = 0.05; s.FilterEnv = 0.1;
                s.Attack = 0.35; s.Decay = 0.5; s.Sustain = 0.9; s.Release = 0.8;
                s.Vibrato = 0.25; s.LfoRate = 5.5; s.EchoMix = 0.15;
            }),
            P("Wobble", s =>
            {
                // LfoToFilter 2.2 is far above every other entry's filter modulation, paired with
                // Resonance 0.6 and Cutoff 350.
                s.Wave1 = Waveform.Saw; s.Wave2 = Waveform.Square; s.Osc2Semitones = -12;
                s.Detune = 9; s.Cutoff = 350; s.Resonance = 0.6; s.FilterEnv = 0.15;
                s.Attack = 0.005; s.Decay = 0.3; s.Sustain = 0.9; s.Release = 0.2;
                s.LfoRate = 3; s.LfoToFilter = 2.2;
            }),
            P("Air Noise", s =>
            {
                // One of only two entries that set Noise; the other is Breathy Flute at 0.2.
                s.Wave1 = Waveform.Triangle; s.Wave2 = Waveform.Sine; s.OscMix = 0.5;
                s.Noise = 0.6; s.Cutoff = 1500; s.Resonance = 0.5; s.FilterEnv = 0.4;
                s.Attack = 0.2; s.Decay = 0.8; s.Sustain = 0.5; s.Release = 1.2;
                s.LfoRate = 0.5; s.LfoToFilter = 0.8;
                s.EchoMix = 0.35; s.EchoTime = 0.45; s.EchoFeedback = 0.5;
            }),
            P("Supersaw", s =>
            {
                // Unison 7 is the most voices of any entry, spread by UnisonSpread 28. Chorus and
                // reverb are set here instead of echo.
                s.Wave1 = Waveform.Saw; s.Wave2 = Waveform.Saw; s.Unison = 7;
                s.UnisonSpread = 28; s.Detune = 6; s.Cutoff = 5000; s.Resonance = 0.1;
                s.FilterEnv = 0.15; s.Attack = 0.01; s.Decay = 0.6; s.Sustain = 0.85;
                s.Release = 0.5; s.ChorusMix = 0.3; s.ReverbMix = 0.25; s.ReverbSize = 0.6;
            }),
            P("E-Piano", s =>
            {
                // E-Piano and FM Bell are the only entries that set FmAmount, and both set OscMix
                // to 0. Osc2Semitones is set to 0 explicitly here.
                s.Wave1 = Waveform.Sine; s.Wave2 = Waveform.Sine; s.OscMix = 0;
                s.FmAmount = 0.35; s.Osc2Semitones = 0; s.Detune = 3;
                s.Cutoff = 6000; s.Resonance = 0.05; s.FilterEnv = 0;
                s.KeyTrack = 0.3; s.Attack = 0.002; s.Decay = 1.6;
                s.Sustain = 0.2; s.Release = 0.4; s.VelToAmp = 0.8;
                s.LfoRate = 4.5; s.LfoToAmp = 0.15; s.ChorusMix = 0.2; s.ReverbMix = 0.15;
            }),
            P("FM Bell", s =>
            {
                // Same sine pair and interval as Glass Bell, but with FmAmount 0.5 and Decay 2.4,
                // the longest decay in the table.
                s.Wave1 = Waveform.Sine; s.Wave2 = Waveform.Sine; s.OscMix = 0;
                s.FmAmount = 0.5; s.Osc2Semitones = 19; s.Detune = 2;
                s.Cutoff = 9000; s.Resonance = 0.05; s.FilterEnv = 0;
                s.Attack = 0.002; s.Decay = 2.4; s.Sustain = 0; s.Release = 1.8;
                s.ReverbMix = 0.3; s.ReverbSize = 0.7;
            }),
            P("Hall Pad", s =>
            {
                // Attack 0.9 and Release 2.5 are the largest in the table, as are ReverbMix 0.45
                // and ReverbSize 0.9.
                s.Wave1 = Waveform.Saw; s.Wave2 = Waveform.Triangle; s.Unison = 3;
                s.UnisonSpread = 18; s.Detune = 10; s.Cutoff = 1400;
                s.Resonance = 0.12; s.FilterEnv = 0.2;
                s.Attack = 0.9; s.Decay = 1.5; s.Sustain = 0.8; s.Release = 2.5;
                s.LfoRate = 0.25; s.LfoToFilter = 0.3;
                s.ChorusMix = 0.35; s.ReverbMix = 0.45; s.ReverbSize = 0.9;
            }),
            P("Acid Bass", s =>
            {
                // Resonance 0.82 is the highest in the table, with a short filter decay down to
                // FilterSustain 0.05 and Glide 0.05.
                s.Wave1 = Waveform.Saw; s.Wave2 = Waveform.Square; s.OscMix = 0.2;
                s.Osc2Semitones = -12; s.Detune = 2;
                s.Cutoff = 350; s.Resonance = 0.82; s.FilterEnv = 0.7; s.KeyTrack = 0.3;
                s.FilterAttack = 0.001; s.FilterDecay = 0.18; s.FilterSustain = 0.05;
                s.Attack = 0.002; s.Decay = 0.25; s.Sustain = 0.6; s.Release = 0.08;
                s.Glide = 0.05;
            }),
            P("Breathy Flute", s =>
            {
                // KeyTrack 1 appears only here; FilterMode 2 is shared with Choir.
                s.Wave1 = Waveform.Triangle; s.Wave2 = Waveform.Sine; s.OscMix = 0.4;
                s.Noise = 0.2; s.FilterMode = 2; s.Cutoff = 420; s.Resonance = 0.15;
                s.FilterEnv = 0.15; s.KeyTrack = 1;
                s.Attack = 0.08; s.Decay = 0.3; s.Sustain = 0.8; s.Release = 0.25;
                s.LfoRate = 5; s.LfoToPitch = 0.08; s.ReverbMix = 0.25;
            }),
            P("Brass", s =>
            {
                // Three unison voices with VelToFilter 0.6 and FilterAttack 0.06.
                s.Wave1 = Waveform.Saw; s.Wave2 = Waveform.Saw; s.Unison = 3;
                s.UnisonSpread = 12; s.Detune = 6; s.Cutoff = 700; s.Resonance = 0.15;
                s.FilterEnv = 0.55; s.FilterAttack = 0.06; s.FilterDecay = 0.5;
                s.FilterSustain = 0.45; s.Attack = 0.04; s.Decay = 0.4; s.Sustain = 0.8;
                s.Release = 0.25; s.VelToFilter = 0.6; s.ReverbMix = 0.15;
            }),
            P("Choir", s =>
            {
                // Five unison voices and ChorusMix 0.5, the highest chorus amount in the table.
                s.Wave1 = Waveform.Saw; s.Wave2 = Waveform.Square; s.Unison = 5;
                s.UnisonSpread = 22; s.FilterMode = 2; s.Cutoff = 900;
                s.Resonance = 0.3; s.FilterEnv = 0.1; s.KeyTrack = 0.5;
                s.Attack = 0.5; s.Decay = 1.0; s.Sustain = 0.85; s.Release = 1.4;
                s.LfoRate = 4.5; s.LfoToPitch = 0.05;
                s.ChorusMix = 0.5; s.ReverbMix = 0.4; s.ReverbSize = 0.8;
            }),
            P("Organ", s =>
            {
                s.Wave1 = Waveform.Sine; s.Wave2 = Waveform.Square; s.Osc2Semitones = 12;
                s.OscMix = 0.3; s.Detune = 1; s.Cutoff = 4000; s.Resonance = 0.05;
                // Sustain 1 appears only here; LfoRate 6.5 is the fastest rate in the table and
                // drives LfoToAmp 0.25.
                s.FilterEnv = 0; s.Attack = 0.005; s.Decay = 0.1; s.Sustain = 1;
                s.Release = 0.06;
                s.LfoRate = 6.5; s.LfoToAmp = 0.25;
                s.ChorusMix = 0.4; s.ReverbMix = 0.2;
            }),
            P("Sub Bass", s =>
            {
                s.Wave1 = Waveform.Sine; s.Wave2 = Waveform.Triangle; s.OscMix = 0.15;
                // Detune and KeyTrack are set to 0 explicitly.
                s.Osc2Semitones = 12; s.Detune = 0; s.Cutoff = 900; s.Resonance = 0.05;
                s.FilterEnv = 0.1; s.KeyTrack = 0;
                s.Attack = 0.004; s.Decay = 0.3; s.Sustain = 0.9; s.Release = 0.12;
            }),
            P("Thin Pluck", s =>
            {
                // The only entry with FilterMode 1.
                s.Wave1 = Waveform.Square; s.Wave2 = Waveform.Saw; s.FilterMode = 1;
                s.Cutoff = 350; s.Resonance = 0.25; s.FilterEnv = 0.3;
                s.Attack = 0.001; s.Decay = 0.3; s.Sustain = 0; s.Release = 0.2;
                s.EchoMix = 0.25; s.EchoTime = 0.28; s.ReverbMix = 0.2;
            }),
        };

        /// <summary>
        /// Plain string equality, so case must match. An unknown or null name yields the type's
        /// default instead of throwing, and if two entries ever shared a name, the earlier one
        /// would win.
        /// </summary>
        public static InstrumentSettings Find(string name) =>
            All.FirstOrDefault(p => p.Preset == name);
    }
}

// Stands in for the Unity engine: audio as plain state; an AudioSource plays for its clip's length on the game clock, its object's audio filter called each frame.
namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
        /// <summary>
        /// The samples passed in are thrown away and true is returned; Unity's AudioClip.SetData
        /// writes them into the clip.
        /// </summary>
        public bool SetData(float[] data, int offsetSamples) => true;
    }

    public static class AudioSettings
    {
        /// <summary>
        /// This is fixed at 48000; in Unity it is the output device's actual mixing rate.
        /// </summary>
        public static int outputSampleRate => 48000;
    }

    public class AudioListener : Behaviour { }

    public class AudioSource : Behaviour
    {
        float startedAt, pausedAt = -1f;
        bool playing;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }

        float Elapsed => (pausedAt >= 0f ? pausedAt : Time.time) - startedAt;
        public bool isPlaying => playing && pausedAt < 0f && clip != null && (loop || Elapsed < clip.length) && isActiveAndEnabled;
        public float time => clip == null || clip.length <= 0f || !playing ? 0f : loop ? Elapsed % clip.length : Mathf.Min(Elapsed, clip.length);

        public void Play() { playing = true; pausedAt = -1f; startedAt = Time.time; }
        public void Stop() { playing = false; pausedAt = -1f; }
        public void Pause() { if (playing && pausedAt < 0f) pausedAt = Time.time; }
        public void UnPause() { if (pausedAt >= 0f) { startedAt += Time.time - pausedAt; pausedAt = -1f; } }
        // The audio callback, once a frame: while the source plays, OnAudioFilterRead on its object gets the frame's stereo samples.
        internal void Filter(float dt)
        {
            if (!playing || pausedAt >= 0f) return;
            foreach (var b in GetComponents<MonoBehaviour>())
            {
                var m = b.GetType().GetMethod("OnAudioFilterRead", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (m != null && b.isActiveAndEnabled) m.Invoke(b, new object[] { new float[(int)(dt * AudioSettings.outputSampleRate) * 2], 2 });
            }
        }
        /// <summary>
        /// Does nothing in this stub; Unity's PlayOneShot plays the clip over whatever the source
        /// is playing.
        /// </summary>
        public void PlayOneShot(AudioClip clip) { }
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }
}

using UnityEngine;

// Procedural ambient bed.
// No sample assets: everything is synthesised per buffer from cheap filtered
// noise plus timed bird tweets. Levels are slew-limited so moving between
// places cross-fades like weather does.
[RequireComponent(typeof(AudioSource))]
public class AmbientSound : MonoBehaviour
{
    public static AmbientSound Instance { get; private set; }

    // Targets, written on the main thread, eased toward in the audio-thread loop.
    volatile float _birds, _wind, _water, _city, _rain, _master;
    float _gBirds, _gWind, _gWater, _gCity, _gRain, _gMaster;
    int _rate = 48000;

    /// <summary>
    /// Fixed seed: the bird and noise pattern repeats identically from each launch.
    /// </summary>
    readonly System.Random _rnd = new System.Random(7);
    readonly Collider[] _hits = new Collider[64];
    float _nextCheck;

    // audio-thread state
    float _brown, _brown2, _lp, _lp2, _hp, _hpPrev, _wobble;
    double _t;
    // bird chirp
    int _chirpLeft, _chirpLen, _gap;
    double _chirpPhase;
    float _chirpF0, _chirpF1, _chirpAmp;

    public static AmbientSound Create()
    {
        var go = new GameObject("AmbientSound");
        var src = go.AddComponent<AudioSource>();
        src.playOnAwake = true; src.loop = true; src.spatialBlend = 0f; src.volume = 1f;
        var a = go.AddComponent<AmbientSound>();
        Instance = a;
        return a;
    }

    void Start()
    {
        _rate = AudioSettings.outputSampleRate;
        var src = GetComponent<AudioSource>();
        // A one-second silent looping clip keeps the source running so OnAudioFilterRead is
        // called; the sound itself comes from the filter.
        src.clip = AudioClip.Create("ambient", _rate, 1, _rate, false);
        src.Play();
    }

    // ---- main thread: read the world, set targets ----

    void Update()
    {
        // World queries run once a second; the audio thread smooths the steps between targets.
        if (Time.time < _nextCheck) return;
        _nextCheck = Time.time + 1f;
        var boot = GameBootstrap.Instance;
        if (boot == null || boot.Player == null) { _master = 0f; return; }
        bool on = MusicDirector.Enabled && !ObjectScene.Covering
                  && !(boot.TravelMap != null && boot.TravelMap.IsOpen);
        _master = on ? 0.55f : 0f;

        Vector3 pos = boot.Player.transform.position;
        float daylight = WorldWeather.Instance != null ? WorldWeather.Instance.Daylight : 1f;

        // Birds: green nearby + daylight, and seasonal — spring/summer only.
        int month = System.DateTime.Now.Month;
        bool season = month >= 4 && month <= 9;
        int trees = WorldDecor.TreesNear(pos, 45f);
        _birds = Mathf.Clamp01(trees / 14f) * daylight * (season ? 1f : 0.25f);

        // Water: strong when close, faint within a wider radius.
        bool nearLake = Physics.CheckSphere(pos, 35f, 1 << 27, QueryTriggerInteraction.Collide);
        // Only checked when no lake is within 35 m, so water is 0.8, 0.35 or 0.
        bool nearAny = !nearLake && Physics.CheckSphere(pos, 80f, 1 << 27, QueryTriggerInteraction.Collide);
        _water = nearLake ? 0.8f : (nearAny ? 0.35f : 0f);

        // City: built-up colliders near the player (walls/huts, not the ground).
        int nb = Physics.OverlapSphereNonAlloc(pos, 60f, _hits, 1 << 26, QueryTriggerInteraction.Ignore);
        _city = Mathf.Clamp01(nb / 24f) * Mathf.Lerp(0.45f, 1f, daylight);

        // Wind: weather plus a bit more when the camera is high above the player.
        var cam = Camera.main;
        // Maps camera height above the player from 30 m to 400 m onto 0..1.
        float outdoor = cam != null ? Mathf.InverseLerp(30f, 400f, cam.transform.position.y - pos.y) : 0f;
        float wind = WorldWeather.Instance != null ? WorldWeather.Instance.WindMs : 3f;
        _wind = Mathf.Clamp01(wind / 14f) * 0.8f + outdoor * 0.4f;
        _rain = WorldWeather.Instance != null ? WorldWeather.Instance.RainAmount : 0f;
    }

    // ---- audio thread: synthesise ----

    void OnAudioFilterRead(float[] data, int channels)
    {
        // _rate comes from Start; until then it stays 48000, so dt is one output sample.
        float dt = 1f / _rate;
        // ease toward targets, and only burn cycles while audible
        float k = 1f - Mathf.Exp(-dt * 1.5f);
        for (int i = 0; i < data.Length; i += channels)
        {
            // All six gains share one coefficient, so every layer fades with the same time
            // constant of about 0.67 s (1/1.5).
            _gMaster += (_master - _gMaster) * k;
            _gBirds += (_birds - _gBirds) * k;
            _gWind += (_wind - _gWind) * k;
            _gWater += (_water - _gWater) * k;
            _gCity += (_city - _gCity) * k;
            _gRain += (_rain - _gRain) * k;
            // Below this the output is written as silence and the noise state, _t and bird timing
            // freeze, so sounds resume where they stopped.
            if (_gMaster < 0.0005f) { for (int c = 0; c < channels; c++) data[i + c] = 0f; continue; }
            _t += dt;

            float w = (float)(_rnd.NextDouble() * 2 - 1);
            // The 0.998 leak pulls the random walk back toward zero so the brown noise cannot sit
            // pinned at the clamp.
            _brown = Mathf.Clamp(_brown + w * 0.02f, -1f, 1f) * 0.998f;
            _brown2 = Mathf.Clamp(_brown2 + w * 0.035f, -1f, 1f) * 0.995f;
            // slow organic gust envelope
            _wobble = 0.55f + 0.45f * Mathf.Sin((float)(_t * 0.23)) * Mathf.Sin((float)(_t * 0.07 + 1.3));
            float wind = _brown * 1.6f * _gWind * _wobble;
            // water = brown noise amplitude-modulated like waves
            float waveE = Mathf.Max(0f, Mathf.Sin((float)(_t * 1.7)) * Mathf.Sin((float)(_t * 0.6 + 0.5)));
            _lp += (_brown2 - _lp) * 0.08f;
            float water = _lp * 1.4f * _gWater * (0.35f + waveE);
            // city = heavier low-pass (distant traffic hiss)
            _lp2 += (_brown - _lp2) * 0.02f;
            float city = _lp2 * 2.2f * _gCity;
            // rain = high-passed hiss
            _hp = 0.92f * (_hp + w - _hpPrev);
            _hpPrev = w;
            float rain = _hp * 0.18f * _gRain;

            // birds: a short upward/downward chirp envelope now and then
            float birdSample = 0f;
            if (_chirpLeft > 0)
            {
                // p runs from 0 at the chirp start to just under 1 at its last sample, driving
                // both the glide and the sine envelope.
                float p = 1f - (float)_chirpLeft / _chirpLen;
                float f = Mathf.Lerp(_chirpF0, _chirpF1, p);
                // Phase is accumulated rather than computed as f*t so the frequency glide stays
                // continuous without clicks.
                _chirpPhase += 2.0 * System.Math.PI * f * dt;
                float env = Mathf.Sin(p * Mathf.PI);
                birdSample = (float)System.Math.Sin(_chirpPhase) * env * _chirpAmp * _gBirds;
                _chirpLeft--;
            }
            else if (--_gap <= 0 && _gBirds > 0.02f)
            {
                _chirpLen = (int)(_rate * (0.04 + _rnd.NextDouble() * 0.12));
                _chirpLeft = _chirpLen;
                _chirpF0 = 2200f + (float)_rnd.NextDouble() * 2600f;
                _chirpF1 = _chirpF0 * (0.7f + (float)_rnd.NextDouble() * 0.8f);
                _chirpAmp = 0.05f + (float)_rnd.NextDouble() * 0.07f;
                // a chirp is often followed quickly by another, forming a little phrase
                _gap = _rnd.NextDouble() < 0.7
                    ? (int)(_rate * (0.03 + _rnd.NextDouble() * 0.08))
                    : (int)(_rate * (0.6 + _rnd.NextDouble() * 3.0 / System.Math.Max(0.2, _gBirds)));
            }

            // The final 0.5 keeps the summed layers well under full scale before the 0.55 master.
            float s = (wind * 0.5f + water * 0.6f + city * 0.45f + rain + birdSample) * _gMaster * 0.5f;
            for (int c = 0; c < channels; c++) data[i + c] = s;
        }
    }
}

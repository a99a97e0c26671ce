/*
 * Builds the world's shared look during startup: every surface material, plus fog, trilight
 * ambient light, the sun, the skybox and a global post-processing volume. Setup loads the base
 * materials from Resources and generates seeded textures. Each texture's normal map is stored in a
 * lookup keyed by the albedo texture, and Lit uses that lookup to pick the normal-mapped shader.
 * The world surfaces are then recorded in parallel arrays, so MapStyle can swap them between their
 * world look and flat map colours, and WorldColor and SetWorldColor keep those remembered colours
 * in step with edits. The other factory methods clone base materials that Setup loads, so they
 * depend on it having run.
 */
using System;
using System.Collections.Generic;
using TelroRix.Shared;
using TelroRix.Shared.Figures;
using TelroRix.Shared.World;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

/// The world's material kit: procedural surface textures with normal maps,
/// URP lit/unlit materials, fog, sun, ambient light and post-processing.
public static class Look
{
    /// <summary>
    /// Fog and the camera's solid background both read this colour, so far geometry fades into the
    /// same tone that shows when no sky material loads.
    /// </summary>
    public static readonly Color Sky = new Color(0.8f, 0.84f, 0.86f);
    public static Color FogColor => Sky;

    /// <summary>
    /// Each of these is a single shared instance, so setting a property on it (as MapStyle and
    /// AnimateWater do) changes every renderer that uses it.
    /// </summary>
    public static Material Ground, Roads, Asphalt, Paths, Water, Green, ForestFloor, Field, Sand, Lawn, Paved;
    public static Material Bark, Needles, Leaves, Bush, BenchWood, Gravestone, LampPost, LampGlow, Flag;
    /// <summary>
    /// Built in Setup, parallel to TileMeshes.WallColours and RoofColours: entry i is made from
    /// colour i of those lists.
    /// </summary>
    public static Material[] Walls, Roofs;

    public static Material SkyMaterial { get; private set; }

    // base materials every surface material is cloned from
    static Material _lit, _litPlain, _unlit, _transparent, _particles;
    /// <summary>
    /// These are expression-bodied, so each read parses every hex string into a new array; Setup
    /// reads each one once into a local.
    /// </summary>
    static Color[] _facades => Hexes(TileMeshes.WallColours);
    static Color[] _roofs => Hexes(TileMeshes.RoofColours);
    static Color[] Hexes(string[] h) { var c = new Color[h.Length]; for (int i = 0; i < h.Length; i++) c[i] = Palette.Hex(h[i]); return c; }

    public static void Setup()
    {
        // Prefer baked material assets (their shader variants survive build
        // stripping); fall back to Shader.Find.
        _lit = Resources.Load<Material>("HH/Lit") ?? new Material(Shader.Find("Universal Render Pipeline/Lit"));
        // Each fallback points at a base already resolved above, so the order of these lines
        // matters: LitPlain falls back to Lit, UnlitTransparent to Unlit, and Particles to
        // UnlitTransparent.
        _litPlain = Resources.Load<Material>("HH/LitPlain") ?? _lit;
        _unlit = Resources.Load<Material>("HH/Unlit") ?? new Material(Shader.Find("Universal Render Pipeline/Unlit"));
        _transparent = Resources.Load<Material>("HH/UnlitTransparent") ?? _unlit;
        _particles = Resources.Load<Material>("HH/Particles") ?? _transparent;

        // Outline and LitNormal have no fallback and stay null when missing. Outline then returns
        // null, and Lit and WaterMaterial skip normal maps.
        _outline = Resources.Load<Material>("HH/Outline");
        _litNormal = Resources.Load<Material>("HH/LitNormal");
        var skyShader = Resources.Load<Material>("HH/Sky");
        // A copy is made so runtime changes to the sky don't write into the loaded asset;
        // RefreshEnvironment reads _Exposure and _AtmosphereThickness from this copy.
        SkyMaterial = skyShader != null ? new Material(skyShader) : null;
        // Generating a texture also registers its normal map in _normals, which must happen before
        // Lit receives that texture.
        var facade = FacadeTexture();
        var wood = WoodTexture();
        var walls = _facades;
        Walls = new Material[walls.Length];
        for (int i = 0; i < walls.Length; i++)
            Walls[i] = Lit(walls[i], Color.black, 0.12f, i >= 13 ? wood : facade, new Vector2(0.125f, 0.125f));
        var roofColours = _roofs;
        Roofs = new Material[roofColours.Length];
        for (int i = 0; i < roofColours.Length; i++)
            Roofs[i] = Lit(roofColours[i], Color.black, 0.25f);
        var paper = Palette.Hex("E0EFEF");
        // Each generator call gets its own seed, so Ground, Roads and Paved each have a distinct
        // cobble layout.
        Ground = Lit(Color.Lerp(new Color(0.8f, 0.76f, 0.70f), paper, 0.35f), Color.black, 0.15f, CobbleTexture(Color.Lerp(new Color(0.62f, 0.58f, 0.52f), Palette.Hex("8FB5B2"), 0.3f), 1), new Vector2(0.5f, 0.5f));
        Roads = Lit(Color.Lerp(new Color(0.70f, 0.66f, 0.62f), paper, 0.20f), Color.black, 0.2f, CobbleTexture(new Color(0.62f, 0.59f, 0.55f), 2), new Vector2(0.6f, 0.6f));
        Asphalt = Lit(new Color(0.40f, 0.41f, 0.43f), Color.black, 0.25f, SpeckleTexture(5), new Vector2(0.5f, 0.5f));
        Paths = Lit(Palette.Hex("CDBA94"), Color.black, 0.1f, SpeckleTexture(6), new Vector2(0.4f, 0.4f));
        // Water gets its own builder because it uses a finely scaled ripple normal map that
        // AnimateWater later scrolls.
        Water = WaterMaterial(Palette.Hex("316B80"));
        Green = Lit(Color.Lerp(Palette.Hex("86A97C"), Palette.Primary, 0.25f), Color.black, 0.05f);

        // One speckle texture, and so one normal map, is shared by the four ground covers below;
        // only their colours differ.
        var speckle = SpeckleTexture(3);
        ForestFloor = Lit(Palette.Hex("5E7A4E"), Color.black, 0.05f, speckle, new Vector2(0.25f, 0.25f));
        Field = Lit(Palette.Hex("C9C08A"), Color.black, 0.05f, speckle, new Vector2(0.25f, 0.25f));
        Sand = Lit(Palette.Hex("DCCB9E"), Color.black, 0.05f, speckle, new Vector2(0.25f, 0.25f));
        Lawn = Lit(Color.Lerp(Palette.Hex("8DAA72"), Palette.Primary, 0.12f), Color.black, 0.05f, speckle, new Vector2(0.25f, 0.25f));
        Paved = Lit(new Color(0.74f, 0.70f, 0.64f), Color.black, 0.15f, CobbleTexture(new Color(0.68f, 0.65f, 0.6f), 4), new Vector2(0.5f, 0.5f));
        Bark = Lit(Palette.Hex("6B4E36"), Color.black, 0.1f);
        Needles = Lit(Palette.Hex("3E6B4A"), Color.black, 0.1f);
        Leaves = Lit(Palette.Hex("6E9B4F"), Color.black, 0.12f);
        Bush = Lit(Palette.Hex("5F8A47"), Color.black, 0.10f);
        BenchWood = Lit(Palette.Hex("8A5A36"), Color.black, 0.20f);
        Gravestone = Lit(Palette.Hex("9A9A94"), Color.black, 0.25f);
        LampPost = Lit(Palette.Hex("2E3438"), Color.black, 0.5f);
        // This is the only material in Setup with non-black emission, so it is the only one built
        // from the emission-capable Lit base rather than LitPlain.
        LampGlow = Lit(Palette.Hex("FFF1C9"), Palette.Hex("FFD27A") * 0.6f, 0.6f);
        Flag = Lit(Palette.Primary, Color.black, 0.2f);

        // This must run after every world material above exists, since it snapshots their current
        // colours and textures as the world style.
        RememberWorldStyle();

        // Atmosphere
        RenderSettings.fog = true;
        // With exponential-squared fog the visible fraction of a surface is exp(-(density·d)²): at
        // d=500 that is exp(-1.21)≈0.30, and at the 1500 far clip it is about 0.00002.
        RenderSettings.fogMode = FogMode.ExponentialSquared;
        RenderSettings.fogDensity = 0.0022f;
        RenderSettings.fogColor = FogColor;
        // Trilight takes separate sky, horizon and ground colours; the darker, warmer ground
        // colour lights downward-facing surfaces.
        RenderSettings.ambientMode = AmbientMode.Trilight;
        RenderSettings.ambientSkyColor = new Color(0.62f, 0.66f, 0.72f);
        RenderSettings.ambientEquatorColor = new Color(0.58f, 0.55f, 0.50f);
        RenderSettings.ambientGroundColor = new Color(0.36f, 0.32f, 0.28f);
        RenderSettings.skybox = SkyMaterial;
        // With no sky material the reflection settings are left as they were.
        if (SkyMaterial != null)
        {
            RenderSettings.defaultReflectionMode = DefaultReflectionMode.Skybox;
            RenderSettings.reflectionIntensity = 1f;
        }

        // Reuses the first directional light already in the scene, if any, and overwrites its
        // settings below; otherwise a new one is created.
        Light sun = null;
        foreach (var l in UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
            if (l.type == LightType.Directional) { sun = l; break; }
        if (sun == null) sun = new GameObject("Sun").AddComponent<Light>();
        sun.type = LightType.Directional;
        sun.color = new Color(1f, 0.92f, 0.78f);
        sun.intensity = 1.35f;
        sun.shadows = LightShadows.Soft;
        sun.shadowStrength = 0.75f;
        sun.transform.rotation = Quaternion.Euler(42f, -55f, 0f);
        RenderSettings.sun = sun;
        // This runs after RenderSettings.sun is assigned because the change signature reads the
        // sun's direction and colour. The force flag bypasses the throttle, so the first bake
        // happens whenever a sky material exists.
        RefreshEnvironment(force: true);

        // Post-FX: soft bloom, warm vignette, lifted exposure with a touch of
        // contrast and saturation, ACES tonemapping.
        var fx = new GameObject("PostFX").AddComponent<Volume>();
        // The volume is global with a profile built in code, so it applies to any camera with
        // post-processing enabled, which SetupCamera turns on.
        fx.isGlobal = true;
        var profile = ScriptableObject.CreateInstance<VolumeProfile>();
        var bloom = profile.Add<Bloom>(true);
        bloom.intensity.Override(0.45f);       // keeps highlights from going flat
        // With a threshold of 1, only colours brighter than 1 bloom, such as Glow's multiplied
        // colours.
        bloom.threshold.Override(1.0f);
        bloom.scatter.Override(0.6f);
        var vig = profile.Add<Vignette>(true);
        vig.intensity.Override(0.16f);
        vig.smoothness.Override(0.5f);
        vig.color.Override(new Color(0.08f, 0.06f, 0.05f));
        var ca = profile.Add<ColorAdjustments>(true);
        // Post exposure is in stops, so 0.8 brightens by about 2^0.8≈1.74×. Contrast and
        // saturation use a -100..100 scale, so 8 and 4 are mild.
        ca.postExposure.Override(0.8f);        // lifts the mids
        ca.contrast.Override(8f);
        ca.saturation.Override(4f);
        ca.colorFilter.Override(new Color(1f, 0.985f, 0.95f));
        profile.Add<Tonemapping>(true).mode.Override(TonemappingMode.ACES);
        fx.profile = profile;
    }

    /// Static-bake the world's indirect light into the GI ambient probe, but
    /// only when it actually changes (time of day). Doing this every few
    /// seconds with dozens of live material changes is the lag driver.
    public static void RefreshEnvironment(bool force = false)
    {
        // Without a sky material there is nothing to bake, so the call does nothing, even when
        // forced.
        if (SkyMaterial == null) return;
        var sun = RenderSettings.sun;
        // Folds sky exposure, atmosphere thickness, sun height (forward.y) and the sun's blue into
        // one number. For example, exposure 1.3, thickness 1, forward.y -0.67 and blue 0.78 give
        // 1.3+0.5-0.67+0.39=1.52.
        float sig = SkyMaterial.GetFloat("_Exposure") + SkyMaterial.GetFloat("_AtmosphereThickness") * 0.5f
            + (sun != null ? sun.transform.forward.y + sun.color.b * 0.5f : 0f);
        // An unforced bake needs both a signature change of at least 0.04 and 5 unscaled seconds
        // since the last bake. _envAt starts at -99, so the time check never holds back the first
        // call.
        if (!force && (Mathf.Abs(sig - _envSig) < 0.04f || Time.unscaledTime - _envAt < 5f)) return;
        _envSig = sig; _envAt = Time.unscaledTime;
        DynamicGI.UpdateEnvironment();
    }

    /// Remember each unified surface's world colour + texture so a map mode
    /// can restyle this same large-polygon world as the editor canvas and
    /// back — no re-render, just a material property swap.
    static Material[] _styled;
    /// <summary>
    /// These are indexed like _styled: the world colour, the map colour and the world base texture
    /// for each material.
    /// </summary>
    static Color[] _worldColors, _mapColors;
    static Texture[] _worldMaps;
    static void RememberWorldStyle()
    {
        // List order pairs each material with its map colour. Lawn and Paved are not added, so
        // MapStyle leaves them unchanged.
        var mats = new List<Material> { Ground, Roads, Asphalt, Paths, Water, Green };
        var map = new List<Color> { Palette.Hex("E0EFEF"), Color.white, Color.white, Palette.Hex("F7F7F7"), Palette.Hex("316B80"), Palette.Hex("CBDFDA") };
        mats.Add(ForestFloor); map.Add(Palette.Hex("B9D6C4"));
        mats.Add(Field); map.Add(Palette.Hex("E7EBD6"));
        mats.Add(Sand); map.Add(Palette.Hex("EFE9D3"));
        // All roofs and walls share one map colour, so in map style buildings read as a single
        // tone.
        foreach (var r in Roofs) { mats.Add(r); map.Add(Palette.Hex("C9DEDD")); }
        foreach (var w in Walls) { mats.Add(w); map.Add(Palette.Hex("C9DEDD")); }
        _styled = mats.ToArray(); _mapColors = map.ToArray();
        _worldColors = new Color[_styled.Length]; _worldMaps = new Texture[_styled.Length];
        for (int i = 0; i < _styled.Length; i++)
        {
            // The colour and texture are read back from the finished materials, so the snapshot
            // holds exactly what Lit set.
            _worldColors[i] = _styled[i].GetColor("_BaseColor");
            _worldMaps[i] = _styled[i].GetTexture("_BaseMap");
        }
    }

    /// The world colour of a unified material — the colour to remember when
    /// the editor recolors it, so toggling the map style back doesn't stamp
    /// the last world-building colour onto it.
    public static Color WorldColor(Material m)
    {
        // A linear scan by reference. An unregistered material, such as one from Solid or
        // ClothMat, simply reports its current colour.
        if (_styled != null)
            for (int i = 0; i < _styled.Length; i++)
                if (_styled[i] == m) return _worldColors[i];
        return m.GetColor("_BaseColor");
    }

    /// Set a unified world material's colour, remembering it for the map style.
    public static void SetWorldColor(Material m, Color c)
    {
        // The scan updates every matching entry rather than stopping at the first. The new colour
        // is applied to the material at once, whether or not map style is showing.
        if (_styled != null)
            for (int i = 0; i < _styled.Length; i++)
                if (_styled[i] == m) _worldColors[i] = c;
        m.SetColor("_BaseColor", c);
    }

    /// <summary>
    /// Does nothing until Setup has run RememberWorldStyle. Only the base colour and base map are
    /// swapped; normal maps and smoothness stay, so the map style keeps the surface relief.
    /// </summary>
    public static void MapStyle(bool on)
    {
        if (_styled == null) return;
        for (int i = 0; i < _styled.Length; i++)
        {
            _styled[i].SetColor("_BaseColor", on ? _mapColors[i] : _worldColors[i]);
            // The white texture lets the flat map colour show without the albedo pattern
            // modulating it.
            _styled[i].SetTexture("_BaseMap", on ? Texture2D.whiteTexture : _worldMaps[i]);
        }
    }

    public static void SetupCamera(Camera cam)
    {
        // Without a sky material the clear colour is the fog colour, so the background matches
        // fogged geometry.
        cam.clearFlags = SkyMaterial != null ? CameraClearFlags.Skybox : CameraClearFlags.SolidColor;
        cam.backgroundColor = FogColor;
        // At 1500 the squared fog is already about 0.00002 visible, so geometry beyond the clip
        // would be hidden by fog anyway.
        cam.farClipPlane = 1500f;
        cam.nearClipPlane = 0.2f;
        var data = cam.GetUniversalAdditionalCameraData();
        // Post-processing has to be enabled per camera for the global PostFX volume to show; FXAA
        // is the anti-aliasing chosen.
        if (data != null) { data.renderPostProcessing = true; data.antialiasing = AntialiasingMode.FastApproximateAntialiasing; }
    }

    static Material _litNormal;

    /// Turn a grayscale height field into a wrapping tangent-space normal map.
    static Texture2D NormalFromHeight(float[] h, int size, float strength, string name)
    {
        // The texture is created linear (last argument) so the encoded vectors are not
        // gamma-converted. Its repeat wrap matches the wrapping neighbour lookups below.
        var t = new Texture2D(size, size, TextureFormat.RGBA32, true, true)
        { name = name + "N", wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear, anisoLevel = 4 };
        var px = new Color32[size * size];
        for (int y = 0; y < size; y++) for (int x = 0; x < size; x++)
        {
            // Central differences with wrap-around: at x=0 the left neighbour is x=size-1, so
            // opposite edges agree and tiles join without seams.
            float dx = h[y * size + (x + 1) % size] - h[y * size + (x - 1 + size) % size];
            float dy = h[((y + 1) % size) * size + x] - h[((y - 1 + size) % size) * size + x];
            // Slopes are negated and scaled by strength. A flat area gives (0,0,1), stored as
            // (127,127,255). For example, dx=0.1 at strength 2.5 gives (-0.25,0,1), which
            // normalizes to about (-0.243,0,0.970).
            var nv = new Vector3(-dx * strength, -dy * strength, 1f).normalized;
            px[y * size + x] = new Color32((byte)((nv.x * 0.5f + 0.5f) * 255), (byte)((nv.y * 0.5f + 0.5f) * 255), (byte)((nv.z * 0.5f + 0.5f) * 255), 255);
        }
        // Apply(true) rebuilds the mipmaps from the new pixels.
        t.SetPixels32(px); t.Apply(true);
        return t;
    }

    /// A lit material — soft so the candy colours have a ceramic glint.
    public static Material Lit(Color baseColor, Color emission, float smoothness,
        Texture baseMap = null, Vector2? tiling = null)
    {
        bool hasEmission = emission.maxColorComponent > 0.001f;
        Texture2D nrm = null;
        // A normal map is found only when baseMap is a texture that one of the generators here
        // registered in _normals and the normal-mapped base loaded.
        if (baseMap != null && _litNormal != null) _normals.TryGetValue(baseMap, out nrm);
        // The normal-mapped base wins even when emission is requested; otherwise emission selects
        // Lit and no emission selects LitPlain.
        var mat = new Material(nrm != null ? _litNormal : (hasEmission ? _lit : _litPlain));
        if (nrm != null)
        {
            mat.SetTexture("_BumpMap", nrm);
            mat.SetFloat("_BumpScale", 1f);
            mat.EnableKeyword("_NORMALMAP");
            // The bump map copies the base tiling so the relief lines up with the albedo pattern.
            if (tiling.HasValue) mat.SetTextureScale("_BumpMap", tiling.Value);
        }
        mat.SetColor("_BaseColor", baseColor);
        mat.SetFloat("_Smoothness", smoothness);
        mat.SetFloat("_Metallic", 0f);
        if (baseMap != null) mat.SetTexture("_BaseMap", baseMap);
        if (emission.maxColorComponent > 0.001f)
        {
            mat.EnableKeyword("_EMISSION");
            // The emission is drawn but not fed into global illumination.
            mat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            mat.SetColor("_EmissionColor", emission);
        }
        else
        {
            mat.DisableKeyword("_EMISSION");
            // Turning the keyword off and zeroing the colour stops a base material that carried
            // emission from glowing.
            mat.SetColor("_EmissionColor", Color.black);
        }
        // A null tiling leaves the scale inherited from the base material.
        if (tiling.HasValue) mat.SetTextureScale("_BaseMap", tiling.Value);
        return mat;
    }

    /// Water: a clean blue made with the same normal-mapped Lit shader as the
    /// other surfaces, so it catches the same directional + ambient light,
    /// plus a scrolling ripple normal map for directional glitter.
    static Texture2D _ripples;
    static Material WaterMaterial(Color c)
    {
        // Without the normal-mapped base there is no ripple map, and water becomes a very smooth
        // plain lit material.
        if (_litNormal == null) return Lit(c, Color.black, 0.92f);
        if (_ripples == null)
        {
            // The 128×128 height field is built once and cached in _ripples for any later call.
            var h = new float[128 * 128];
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    // u and v each cover one full period across the tile, and every term has
                    // whole-number frequencies in both, so the field wraps seamlessly. Heights
                    // stay within 0.5±0.51.
                    float u = x / 128f * Mathf.PI * 2, v = y / 128f * Mathf.PI * 2;
                    h[y * 128 + x] = 0.5f
                        + 0.14f * Mathf.Sin(u * 2 + v * 1f + 0.3f)
                        + 0.11f * Mathf.Sin(u * 3 - v * 5f + 1.3f)
                        + 0.08f * Mathf.Sin(u * 7 + v * 4f + 2.1f)
                        + 0.06f * Mathf.Sin(u * 1 - v * 9f + 0.4f)
                        + 0.05f * Mathf.Sin(u * 11 + v * 6f + 4.0f)
                        + 0.04f * Mathf.Sin(u * 5 + v * 13f + 2.7f)
                        + 0.03f * Mathf.Sin(u * 17 - v * 8f + 5.1f);
                }
            _ripples = NormalFromHeight(h, 128, 3f, "Water");
        }
        var m = new Material(_litNormal);
        // Fine tiling and a slow scroll so the waves wash gently rather than
        // sliding straight past.
        m.SetTexture("_BumpMap", _ripples);
        // This is only a starting value; AnimateWater overwrites the bump scale whenever it runs.
        m.SetFloat("_BumpScale", 0.25f);
        m.EnableKeyword("_NORMALMAP");
        // A scale of 0.02 repeats the ripples once every 50 UV units.
        m.SetTextureScale("_BumpMap", new Vector2(0.02f, 0.02f));
        m.SetColor("_BaseColor", c);
        m.SetFloat("_Smoothness", 0.92f);
        m.SetFloat("_Metallic", 0f);
        return m;
    }

    /// Scroll the wave map with the wind: the ripple streaks glide downwind
    /// and their glint strengthens in stronger weather. windFromDeg is the
    /// direction the wind comes FROM.
    public static void AnimateWater(float t, float windMs, float windFromDeg)
    {
        // Subtle on purpose: a billowing wavy sea reads as angry and melts the
        // water patches into one sheet — keep the surface calm and broken so
        // each water stroke reads as its own body.
        if (Water == null || !Water.HasProperty("_BumpMap")) return;
        // Wind is clamped to 1..14 m/s, so calm water still drifts. For example, windMs=6 gives
        // 0.0072 offset units per unit of t.
        float speed = Mathf.Clamp(windMs, 1f, 14f) * 0.0012f;
        // Adding 180° turns the from-direction into the downwind one: windFromDeg 0 gives
        // (0,0,-1), so the offset moves along -y.
        var to = Quaternion.Euler(0, windFromDeg + 180f, 0) * Vector3.forward;
        Water.SetTextureOffset("_BumpMap", new Vector2(to.x, to.z) * (t * speed));
        // The bump scale runs from 0.12 in calm air to 0.40 at 12 m/s and above, swaying ±0.03
        // with a period of about 9 units of t. For example, windMs=6 gives 0.26.
        Water.SetFloat("_BumpScale", 0.12f + Mathf.Clamp01(windMs / 12f) * 0.28f + Mathf.Sin(t * 0.7f) * 0.03f);
    }

    /// A flat-shaded solid colour (low polyness fits the household aesthetic).
    public static Material Solid(Color c, float smoothness = 0.3f, float metallic = 0f)
    {
        // Builds an untextured Lit material, then overrides the metallic value that Lit forced to
        // 0.
        var m = Lit(c, Color.black, smoothness);
        m.SetFloat("_Metallic", metallic);
        return m;
    }

    /// An unlit glowing colour (speech bubbles, beams, self glow).
    public static Material Glow(Color c, float intensity = 2f)
    {
        var m = new Material(_unlit);
        // Colour multiplies component-wise, so values can exceed 1, and alpha is scaled too. At
        // the default intensity of 2, any component above 0.5 crosses the bloom threshold of 1.
        m.SetColor("_BaseColor", c * intensity);
        return m;
    }

    /// Translucent, for mist and holograms.
    public static Material Transparent(Color c)
    {
        // Each call clones the transparent base, which is the opaque unlit base when its own asset
        // is missing.
        var m = new Material(_transparent);
        m.SetColor("_BaseColor", c);
        return m;
    }

    /// The cel-outline shell (back faces around a silhouette). Null if the
    /// shader asset isn't loaded.
    static Material _outline;
    public static Material Outline(Color c, float width)
    {
        if (_outline == null) return null;
        var m = new Material(_outline);
        // The outline shader uses _Color and _Width, not the URP _BaseColor names used elsewhere.
        m.SetColor("_Color", c);
        m.SetFloat("_Width", width);
        return m;
    }

    public static Material Particles(Color c)
    {
        // The particle base falls back through UnlitTransparent to Unlit when assets are missing.
        var m = new Material(_particles);
        m.SetColor("_BaseColor", c);
        return m;
    }

    /// A cloth material: the garment's procedural albedo + weave normal
    /// map, tiled to the garment. Colour stays multiplied on in real time —
    /// recolour for free.
    public static Material ClothMat(Color c, ClothKind kind, float smoothness = -1)
    {
        // Fetching the cloth texture first registers its normal map, which Lit needs to find. A
        // negative smoothness means the per-kind default is used.
        var tex = ClothTexture(kind);
        float tile = ClothKinds.Tiling(kind);
        float s = smoothness >= 0 ? smoothness : ClothKinds.Smoothness(kind);
        var m = Lit(c, Color.black, s, tex, new Vector2(tile, tile));
        // Lit set the bump scale to 1; here it is replaced with the per-kind value, but only when
        // the chosen base has that property.
        if (m.HasProperty("_BumpScale")) m.SetFloat("_BumpScale", ClothKinds.BumpScale(kind));
        return m;
    }

    /// <summary>
    /// The cloth cache holds one albedo per kind. _normals maps each generated albedo, by
    /// reference, to its normal map for Lit.
    /// </summary>
    static readonly Dictionary<ClothKind, Texture2D> _cloth = new Dictionary<ClothKind, Texture2D>();
    static readonly Dictionary<Texture, Texture2D> _normals = new Dictionary<Texture, Texture2D>();

    static Texture2D ClothTexture(ClothKind kind)
    {
        // The null check also catches a destroyed cached texture, which is then regenerated.
        if (_cloth.TryGetValue(kind, out var tex) && tex != null) return tex;
        var maps = ClothTextures.Get(kind);
        const int size = 128;
        // The albedo is created as sRGB while the normal map below is linear. Both expect 128×128
        // RGBA data from ClothTextures.
        var albedo = new Texture2D(size, size, TextureFormat.RGBA32, true)
        { wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear, anisoLevel = 4, name = "Cloth" + kind };
        albedo.SetPixels32(ToColors(maps.Albedo));
        albedo.Apply(true);
        var normal = new Texture2D(size, size, TextureFormat.RGBA32, true, true)
        { wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear, anisoLevel = 4, name = "Cloth" + kind + "N" };
        normal.SetPixels32(ToColors(maps.Normal));
        normal.Apply(true);
        // The normal is registered before returning so that ClothMat's Lit call pairs it with this
        // albedo.
        _normals[albedo] = normal;
        return _cloth[kind] = albedo;
    }

    static Color32[] ToColors(byte[] rgba)
    {
        // Four bytes make one pixel; integer division drops any trailing bytes that don't complete
        // a pixel.
        var c = new Color32[rgba.Length / 4];
        for (int i = 0; i < c.Length; i++)
            c[i] = new Color32(rgba[i * 4], rgba[i * 4 + 1], rgba[i * 4 + 2], rgba[i * 4 + 3]);
        return c;
    }

    /// A wood-grain map: light vertical planks with a darker groove on each
    /// plank's left edge, tinted inset panels on most tiles, plus a normal map
    /// so the grain catches the sun. Tint it any hue; the pattern stays.
    static Texture2D WoodTexture()
    {
        const int size = 256;
        var t = new Texture2D(size, size, TextureFormat.RGBA32, true)
        { wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear, anisoLevel = 8, name = "Wood" };
        var px = new Color32[size * size];
        var h = new float[size * size];
        // A fixed seed makes the same texture every run; every draw below consumes this one
        // sequence.
        var rng = new System.Random(1890);
        for (int i = 0; i < px.Length; i++)
        {
            int x = i % size, y = i / size;
            // Planks are 5 pixels wide, and the plank index shifts the noise so neighbouring
            // planks differ. The groove column is darkened to 86% and given height 0.9, against
            // about 0.5 elsewhere.
            int plank = x / 5;
            float v = 0.92f + 0.05f * Mathf.PerlinNoise(x * 0.9f + plank * 7.3f, y * 0.04f) + (float)rng.NextDouble() * 0.03f;
            bool groove = x % 5 == 0;
            float c = groove ? v * 0.86f : v;
            px[i] = new Color(c, c, c);
            h[i] = groove ? 0.9f : 0.5f + (v - 0.95f);
        }
        for (int row = 0; row < 8; row++)
            for (int col = 0; col < 8; col++)
            {
                // The grid is 8×8 cells of 32 pixels, and each cell skips its panel with
                // probability 0.12. Both the skip and hue draws consume the seeded sequence, so
                // reordering them shifts every panel.
                if (rng.NextDouble() < 0.12) continue;
                float hue = 0.16f + (float)rng.NextDouble() * 0.12f;
                var ring = new Color(hue * 0.8f, hue * 0.9f, hue * 1.05f);
                int x0 = col * 32, y0 = row * 32;
                for (int dy = 6; dy < 27; dy++)
                    for (int dx = 9; dx < 23; dx++)
                    {
                        // The panel spans dx 9..22 and dy 6..26 with a two-pixel border, crossed
                        // by a bead at columns 15–16 and rows 16–17.
                        bool border = dx < 11 || dx > 20 || dy < 8 || dy > 24;
                        bool bead = dx == 15 || dx == 16 || dy == 16 || dy == 17;
                        // The tint brightens from 1 at dy 8 to 1.35 at dy 26, and dips to about
                        // 0.96 at dy 6.
                        var colr = ring * (1f + (dy - 8) / 18f * 0.35f); colr.a = 1f;
                        px[(y0 + dy) * size + x0 + dx] = border || bead ? new Color(0.97f, 0.96f, 0.93f) : colr;
                        // The border is raised to 0.95, the bead to 0.7, and the panel face is
                        // recessed to 0.05.
                        h[(y0 + dy) * size + x0 + dx] = border ? 0.95f : (bead ? 0.7f : 0.05f);
                    }
                // A full-height light sill row at dy 27, one pixel wider than the panel on each
                // side.
                for (int dx = 8; dx < 24; dx++)
                {
                    px[(y0 + 27) * size + x0 + dx] = new Color(0.97f, 0.96f, 0.93f);
                    h[(y0 + 27) * size + x0 + dx] = 1f;
                }
            }
        t.SetPixels32(px); t.Apply(true);
        _normals[t] = NormalFromHeight(h, size, 2.5f, "Wood");
        return t;
    }

    /// A seamless facade map: a soft plaster ground with a grid of tinted,
    /// framed panels, some flanked by green shutters, plus a normal map.
    static Texture2D FacadeTexture()
    {
        const int size = 256;
        var t = new Texture2D(size, size, TextureFormat.RGBA32, true)
        {
            wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear, anisoLevel = 8,
            name = "Facade"
        };
        var px = new Color32[size * size];
        var h = new float[size * size];
        var rng = new System.Random(1520);
        for (int i = 0; i < px.Length; i++)
        {
            float v = 0.93f + (float)rng.NextDouble() * 0.07f;
            int x = i % size, y = i / size;
            // Perlin shading darkens by up to 0.035, and blue by 1.2× as much, giving a faint warm
            // cast.
            float smoothMortar = 0.035f * Mathf.PerlinNoise(x * 0.035f, y * 0.05f);
            px[i] = new Color(v - smoothMortar, v - smoothMortar, v - smoothMortar * 1.2f);
            // v lies in 0.93..1, so the plaster height stays within 0.5±0.0525.
            h[i] = 0.5f + (v - 0.965f) * 1.5f;  // mortar plane, gentle bump
        }
        for (int row = 0; row < 8; row++)
            for (int col = 0; col < 8; col++)
            {
                // The accent draw comes before the hue draw in every cell, keeping the seeded
                // sequence in a fixed order.
                bool accent = rng.NextDouble() < 0.15;
                float hue = 0.18f + (float)rng.NextDouble() * 0.12f;
                var c = new Color(hue * 0.8f, hue * 0.9f, hue * 1.05f);
                int x0 = col * 32, y0 = row * 32;
                for (int y = 8; y < 26; y++)
                    for (int x = 11; x < 21; x++)
                    {
                        // The panel covers x 11..20 and y 8..25; its outer frame plus columns
                        // 15–16 and row 17 are raised and painted off-white.
                        bool raised = x == 11 || x == 20 || y == 8 || y == 25
                            || x == 15 || x == 16 || y == 17;
                        // lighter toward the top edge (per-stone lighting)
                        var shade = c * (1f + (y - 8) / 18f * 0.35f);
                        shade.a = 1f;
                        px[(y0 + y) * size + x0 + x] = raised ? new Color(0.98f, 0.97f, 0.94f) : shade;
                        // panel height: raised frame, recessed face
                        h[(y0 + y) * size + x0 + x] = raised ? 0.75f : 0.05f;
                    }
                // Row 7, x 10..21, is a darker band at height 1, the tallest feature of each cell.
                for (int x = 10; x < 22; x++)
                {
                    px[(y0 + 7) * size + x0 + x] = new Color(0.55f, 0.52f, 0.5f);
                    h[(y0 + 7) * size + x0 + x] = 1f;
                }
                if (accent)  // shutters on both sides: a varied facade
                    for (int y = 8; y < 26; y++)
                    {
                        // Shutters fill x 7..10 and 21..24 at height 0.7, and every third row
                        // drops to 0.55 so slats show in the normal map.
                        for (int x = 7; x < 11; x++) { px[(y0 + y) * size + x0 + x] = new Color(0.25f, 0.38f, 0.3f); h[(y0 + y) * size + x0 + x] = 0.7f + (y % 3 == 0 ? -0.15f : 0f); }
                        for (int x = 21; x < 25; x++) { px[(y0 + y) * size + x0 + x] = new Color(0.25f, 0.38f, 0.3f); h[(y0 + y) * size + x0 + x] = 0.7f + (y % 3 == 0 ? -0.15f : 0f); }
                    }
            }
        t.SetPixels32(px);
        t.Apply(true);
        _normals[t] = NormalFromHeight(h, size, 2.5f, "Facade");
        return t;
    }

    /// Near-white grain: the tile colour shows through the texture.
    static Texture2D SpeckleTexture(int seed)
    {
        // The texture is 128 pixels with bilinear filtering and no anisotropy, unlike the
        // trilinear textures here.
        const int size = 128;
        var t = new Texture2D(size, size, TextureFormat.RGBA32, true)
        {
            wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear,
            name = "Speckle"
        };
        var rng = new System.Random(seed);
        var px = new Color32[size * size];
        var h = new float[size * size];
        for (int i = 0; i < px.Length; i++)
        {
            int x = i % size, y = i / size;
            // v ranges over 0.86..1.06 plus a ±0.06 wave, so some pixels exceed 1.
            float v = 0.86f + (float)rng.NextDouble() * 0.2f
                + 0.06f * Mathf.Sin(x * 0.21f + y * 0.13f) * Mathf.Sin(y * 0.17f);
            // Only the colour is clamped: v=1.05 gives byte 255 but keeps height 1.05.
            byte b = (byte)Mathf.Clamp(v * 255f, 0f, 255f);
            px[i] = new Color32(b, b, b, 255);
            h[i] = v;
        }
        t.SetPixels32(px);
        t.Apply(true);
        _normals[t] = NormalFromHeight(h, size, 1.2f, "Speckle");
        return t;
    }

    /// Cobblestone: Worley F2-F1 cells on a jittered 14x14 grid = irregular
    /// stones, grouted between. The tile colour is the stone colour, grout a
    /// touch darker; the normal map rounds each stone.
    static Texture2D CobbleTexture(Color stone, int seed)
    {
        const int size = 256;
        var t = new Texture2D(size, size, TextureFormat.RGBA32, true)
        { wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear, anisoLevel = 8, name = "Cobble" };
        var rng = new System.Random(seed);
        // There are 14×14=196 sites, one per grid cell, each jittered within its cell's middle
        // 60%. Per-stone heights range over 0.75..1.15.
        var sites = new Vector2[196];
        var siteH = new float[196];
        for (int gy = 0; gy < 14; gy++)
            for (int gx = 0; gx < 14; gx++)
            {
                sites[gy * 14 + gx] = new Vector2((gx + 0.2f + (float)rng.NextDouble() * 0.6f) / 14f,
                                                  (gy + 0.2f + (float)rng.NextDouble() * 0.6f) / 14f);
                siteH[gy * 14 + gx] = 0.75f + (float)rng.NextDouble() * 0.4f;
            }
        var px = new Color32[size * size];
        var h = new float[size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                var p = new Vector2(x / (float)size, y / (float)size);
                float d1 = 9f, d2 = 9f;
                int best = 0;
                // Only the 3×3 block of cells around the pixel's own cell is searched for the
                // nearest two sites.
                int gxc = (int)(p.x * 14f), gyc = (int)(p.y * 14f);
                for (int j = -1; j <= 1; j++)
                    for (int i = -1; i <= 1; i++)
                    {
                        int nx = gxc + i, ny = gyc + j;
                        // w shifts a wrapped neighbour's site by one whole tile, so distances are
                        // measured across the edge and the pattern tiles seamlessly.
                        var w = new Vector2(nx < 0 ? -1 : nx >= 14 ? 1 : 0, ny < 0 ? -1 : ny >= 14 ? 1 : 0);
                        nx = (nx + 14) % 14; ny = (ny + 14) % 14;
                        float dd = (sites[ny * 14 + nx] + w - p).sqrMagnitude;
                        // d1 and d2 are the squared distances to the nearest and second-nearest
                        // sites; best is the nearest site's index.
                        if (dd < d1) { d2 = d1; d1 = dd; best = ny * 14 + nx; }
                        else if (dd < d2) d2 = dd;
                    }
                float gap = Mathf.Sqrt(d2) - Mathf.Sqrt(d1);  // grout width
                // A gap below 0.006 UV (about 1.5 pixels) is grout at 0.6. For example, a gap of
                // 0.02 on a stone of height 0.95 gives 0.95×(0.92+0.4×0.08)≈0.904.
                float shade = gap < 0.006f ? 0.6f : (0.85f + (siteH[best] - 0.75f) * 0.5f) * (0.92f + Mathf.Clamp01(gap * 20f) * 0.08f);
                px[y * size + x] = new Color(stone.r * shade, stone.g * shade, stone.b * shade);
                // The height rises from 0 in the grout to full at a gap of about 0.036 UV (around
                // 9 pixels), rounding each stone's edge. It is scaled by 0.85..0.97 per stone; for
                // example, gap 0.02 and height 0.95 give about 0.68.
                h[y * size + x] = Mathf.Sqrt(Mathf.Clamp01(gap * 28f)) * (0.85f + (siteH[best] - 0.75f) * 0.3f);
            }
        t.SetPixels32(px);
        t.Apply(true);
        // Registered so that Lit pairs this normal map with the cobble albedo.
        _normals[t] = NormalFromHeight(h, size, 1.6f, "Cobble");
        return t;
    }

    // ---- live environment -------------------------------------------

    static float _envAt = -99f, _envSig = -1f;
}

// Stands in for the Unity engine: UnityEngine.Rendering (render pipeline callbacks and enums, plain state).
using System;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum DefaultReflectionMode { Skybox, Custom }

    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;

        // Nothing is drawn; each enabled camera still announces its turn, as the pipeline would.
        internal static void RenderCameras()
        {
            if (beginCameraRendering == null && endCameraRendering == null) return;
            foreach (var b in PlayerLoopHost.behaviours.ToArray())
            {
                if (b is not Camera cam || cam.destroyed || !cam.isActiveAndEnabled) continue;
                beginCameraRendering?.Invoke(default, cam);
                endCameraRendering?.Invoke(default, cam);
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public class VolumeParameter<T>
    {
        public T value { get; set; }
        /// <summary>
        /// Only the value is set here; Unity's Override also sets the parameter's overrideState to
        /// true, which this stub does not track.
        /// </summary>
        public void Override(T x) => value = x;
    }
    public class FloatParameter : VolumeParameter<float> { }
    public class MinFloatParameter : FloatParameter { }
    public class ClampedFloatParameter : FloatParameter { }
    public class ColorParameter : VolumeParameter<Color> { }

    public class VolumeComponent : ScriptableObject { }

    public class VolumeProfile : ScriptableObject
    {
        /// <summary>
        /// Returns a new component without storing it in the profile and ignores overrides; Unity
        /// adds it to the profile's components and, with overrides true, marks its parameters as
        /// overridden.
        /// </summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent, new() => new T();
    }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal { get; set; }
        public VolumeProfile profile { get; set; }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum TonemappingMode { None, Neutral, ACES }
    public enum AntialiasingMode { None, FastApproximateAntialiasing, SubpixelMorphologicalAntiAliasing }
    public class TonemappingModeParameter : VolumeParameter<TonemappingMode> { }

    public sealed class Bloom : VolumeComponent { public MinFloatParameter threshold = new MinFloatParameter(), intensity = new MinFloatParameter(); public ClampedFloatParameter scatter = new ClampedFloatParameter(); }
    public sealed class Vignette : VolumeComponent { public ColorParameter color = new ColorParameter(); public ClampedFloatParameter intensity = new ClampedFloatParameter(), smoothness = new ClampedFloatParameter(); }
    public sealed class ColorAdjustments : VolumeComponent { public FloatParameter postExposure = new FloatParameter(); public ClampedFloatParameter contrast = new ClampedFloatParameter(), saturation = new ClampedFloatParameter(); public ColorParameter colorFilter = new ColorParameter(); }
    public sealed class Tonemapping : VolumeComponent { public TonemappingModeParameter mode = new TonemappingModeParameter(); }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }
        public bool renderShadows { get; set; } = true;
        public AntialiasingMode antialiasing { get; set; }
    }

    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
            => camera.GetComponent<UniversalAdditionalCameraData>() ?? camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
    }
}

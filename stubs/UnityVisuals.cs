// Stand-in for the Unity engine's rendering, particles, audio, camera, animation and UI
// (UnityEngine, UnityEngine.UI, UnityEngine.Audio, UnityEngine.Rendering): plain holders of the
// values the plug-in sets, since nothing is drawn or heard here.
using System;
using UnityEngine.Audio;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Circle = 10 }

    public class Light : Behaviour
    {
        public LightType type;
        public Color color;
        public float range;
        public float intensity;
        public LightShadows shadows;
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
    }

    public class Animator : Behaviour
    {
        public float speed = 1f;
    }

    public class Sprite : Object
    {
    }

    public class Shader : Object
    {
        // Every built-in shader ships with the engine, so any name is found.
        public static Shader Find(string name) => new Shader { name = name };

        public static int PropertyToID(string name) => name.GetHashCode();
    }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode;
    }

    public class Texture2D : Texture
    {
        private Color32[] m_pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => m_pixels = new Color32[width * height];

        /// <summary>
        /// Its pixels stay zero here, whereas Unity's whiteTexture is opaque white.
        /// </summary>
        public static Texture2D whiteTexture { get; } = new Texture2D(4, 4, TextureFormat.RGBA32, false);

        public void SetPixels32(Color32[] colors) => Array.Copy(colors, m_pixels, Math.Min(colors.Length, m_pixels.Length));

        public void Apply()
        {
            // The pixels are already where a renderer would read them.
        }
    }

    public class Material : Object
    {
        public Material(Shader shader) => this.shader = shader;

        public Shader shader { get; set; }
        public Texture mainTexture { get; set; }

        /// <summary>
        /// The colour is dropped here, whereas Unity stores it on the material.
        /// </summary>
        public void SetColor(int nameID, Color value)
        {
        }
    }

    public class MaterialPropertyBlock
    {
        /// <summary>
        /// This stub stores nothing, and neither does Renderer.SetPropertyBlock, whereas Unity
        /// keeps the colour and applies the block to the renderer.
        /// </summary>
        public void SetColor(int nameID, Color value)
        {
        }
    }

    public class Mesh : Object
    {
        public int subMeshCount = 1;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = new Material[0];
        public ShadowCastingMode shadowCastingMode;
        public bool receiveShadows = true;

        /// <summary>
        /// Unity reports visible only while some camera renders the renderer, but this stub checks
        /// enabled and active state alone.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;

        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;

        /// <summary>
        /// Only the submesh count is copied, whereas Unity bakes the skinned vertices into the
        /// mesh.
        /// </summary>
        public void BakeMesh(Mesh mesh) => mesh.subMeshCount = sharedMesh.subMeshCount;
    }

    public class ParticleSystemRenderer : Renderer
    {
    }

    public class AnimationCurve
    {
        public Keyframe[] keys;

        public AnimationCurve(params Keyframe[] keys) => this.keys = keys;

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));

        /// <summary>
        /// This gives the same straight keys as Linear, whereas Unity's keys have flat tangents
        /// that ease at both ends.
        /// </summary>
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            Linear(timeStart, valueStart, timeEnd, valueEnd);
    }

    public struct Keyframe
    {
        public float time, value;

        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
        }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }

    public class ParticleSystem : Component
    {
        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new SizeOverLifetimeModule();
        public VelocityOverLifetimeModule velocityOverLifetime { get; } = new VelocityOverLifetimeModule();

        public struct MinMaxCurve
        {
            public float constantMin, constantMax;
            public AnimationCurve curve;

            public MinMaxCurve(float min, float max)
            {
                constantMin = min;
                constantMax = max;
                curve = null;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                constantMin = constantMax = multiplier;
                this.curve = curve;
            }
        }

        public struct Burst
        {
            public float time;
            public short count;

            public Burst(float time, short count)
            {
                this.time = time;
                this.count = count;
            }
        }

        public class MainModule
        {
            public bool loop = true;
            public float duration = 5f;
            public MinMaxCurve startLifetime, startSize, startSpeed;
            public Color startColor = Color.white;
            public float gravityModifier;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
        }

        public class EmissionModule
        {
            public float rateOverTime = 10f;
            public Burst[] bursts = new Burst[0];

            public void SetBursts(Burst[] bursts) => this.bursts = bursts;
        }

        public class ShapeModule
        {
            public bool enabled = true;
            public ParticleSystemShapeType shapeType;
            public float radius = 1f;
            public Vector3 rotation;
            public float arc = 360f;
        }

        public class ColorOverLifetimeModule
        {
            public bool enabled;
            public Gradient color;
        }

        public class SizeOverLifetimeModule
        {
            public bool enabled;
            public MinMaxCurve size;
        }

        public class VelocityOverLifetimeModule
        {
            public bool enabled;
            public MinMaxCurve speedModifier;
        }
    }

    public class AudioClip : Object
    {
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => (float)samples / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };

        /// <summary>
        /// The data is only checked for fit and none of it is kept, whereas Unity writes the
        /// samples into the clip.
        /// </summary>
        public bool SetData(float[] data, int offsetSamples) => offsetSamples + data.Length <= samples * channels;
    }

    public class AudioSource : Behaviour
    {
        public bool playOnAwake = true;
        public float spatialBlend;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public AudioMixerGroup outputAudioMixerGroup;
        public AudioClip clip;
        public float volume = 1f;
        public float pitch = 1f;
        public float time;

        public bool isPlaying { get; private set; }

        /// <summary>
        /// isPlaying never turns false here, whereas Unity clears it once a non-looping clip ends.
        /// </summary>
        public void Play() => isPlaying = clip != null;
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    public class RectTransform : Component
    {
        public Vector2 anchorMin, anchorMax, offsetMin, offsetMax;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.UI
{
    public class RawImage : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public Texture texture;

        public RectTransform rectTransform => GetComponent<RectTransform>() ?? gameObject.AddComponent<RectTransform>();
    }
}

// Stand-in for the Unity engine's rendering side as plain data: shaders, materials (properties
// by name), textures, sprites, meshes, renderers, lights, cameras (real projection math) and
// particle systems. Nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On,
    }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> loaded = new Dictionary<string, Shader>();

        // The properties each known shader declares (what Material.HasProperty answers from).
        static readonly Dictionary<string, string[]> declared = new Dictionary<string, string[]>
        {
            ["HDRP/Lit"] = new[] { "_BaseColor", "_BaseColorMap", "_Smoothness", "_Metallic", "_NormalMap", "_EmissiveColor", "_EmissiveColorMap" },
            ["HDRP/Unlit"] = new[] { "_UnlitColor", "_UnlitColorMap", "_EmissiveColor" },
            ["Standard"] = new[] { "_Color", "_MainTex", "_Glossiness", "_Metallic", "_BumpMap", "_EmissionColor" },
        };

        internal readonly HashSet<string> properties = new HashSet<string>();

        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (loaded.TryGetValue(name, out var s) && s != null) return s;
            // Unlike Unity, which returns null for a shader it cannot find, this stub creates and
            // caches a shader for any non-empty name. Only the names in the table above get
            // declared properties, so any other shader answers HasProperty only for values set on
            // the material.
            s = new Shader { name = name };
            if (declared.TryGetValue(name, out var props)) s.properties.UnionWith(props);
            loaded[name] = s;
            return s;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();

        public Shader shader;

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            foreach (var kv in source.colors) colors[kv.Key] = kv.Value;
            foreach (var kv in source.floats) floats[kv.Key] = kv.Value;
            foreach (var kv in source.textures) textures[kv.Key] = kv.Value;
        }

        // Declared by the shader, or given a value on this material.
        public bool HasProperty(string name)
        {
            return (shader != null && shader.properties.Contains(name))
                || colors.ContainsKey(name) || floats.ContainsKey(name) || textures.ContainsKey(name);
        }

        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out var c) ? c : default;
        public void SetFloat(string name, float value) => floats[name] = value;
        public void SetTexture(string name, Texture value) => textures[name] = value;
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        Color[] pixels;
        static Texture2D white;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        // A 4x4 white texture, made once.
        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4) { name = "UnityWhite" };
                    for (int i = 0; i < white.pixels.Length; i++) white.pixels[i] = Color.white;
                }
                return white;
            }
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            // The pivot comes in as a fraction of the rect and is kept in pixels, as in the engine.
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit,
            };
        }
    }

    public class Mesh : Object { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        [SerializeField] Material[] m_Materials = new Material[0];
        [SerializeField] bool m_Enabled = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;

        public bool enabled
        {
            get => m_Enabled;
            set => m_Enabled = value;
        }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                else m_Materials = (Material[])m_Materials.Clone();
                m_Materials[0] = value;
            }
        }

        // A copy of the array, as in the engine: changes must be assigned back.
        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value != null ? (Material[])value.Clone() : new Material[0];
        }
    }

    public class MeshRenderer : Renderer { }

    public class Light : Behaviour
    {
        public float intensity = 1f;
        public float range = 10f;
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        // The part of the screen the camera draws to, in 0..1 screen units.
        public Rect rect = new Rect(0f, 0f, 1f, 1f);
        float? aspectSet;

        public Rect pixelRect => new Rect(rect.x * Screen.width, rect.y * Screen.height, rect.width * Screen.width, rect.height * Screen.height);

        // Width over height of its pixel rect unless set.
        public float aspect
        {
            get => aspectSet ?? (pixelRect.height > 0f ? pixelRect.width / pixelRect.height : 1f);
            set => aspectSet = value;
        }

        // Viewport: (0,0) bottom left, (1,1) top right; z is the distance in front of the camera.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 d = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float tanHalf = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float x = d.x / (d.z * tanHalf * aspect);
            float y = d.y / (d.z * tanHalf);
            return new Vector3(x * 0.5f + 0.5f, y * 0.5f + 0.5f, d.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float tanHalf = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var d = new Vector3((position.x * 2f - 1f) * tanHalf * aspect * position.z, (position.y * 2f - 1f) * tanHalf * position.z, position.z);
            return transform.position + transform.rotation * d;
        }

        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            Rect p = pixelRect;
            return new Vector3((position.x - p.x) / p.width, (position.y - p.y) / p.height, position.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(ScreenToViewportPoint(position));

        // From the camera through a screen point.
        public Ray ScreenPointToRay(Vector3 position)
        {
            Vector3 far = ScreenToWorldPoint(new Vector3(position.x, position.y, 1f));
            // Unity starts this ray on the camera's near clip plane, but here it starts at the
            // camera's own position. Its direction still passes through the screen point's world
            // position at depth 1.
            return new Ray(transform.position, far - transform.position);
        }
    }

    public class ParticleSystem : Component
    {
        // A colour or gradient setting; here one colour.
        public struct MinMaxGradient
        {
            public Color color;
            public MinMaxGradient(Color color) { this.color = color; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        // A number or curve setting; here one constant.
        public struct MinMaxCurve
        {
            public float constant;
            public MinMaxCurve(float constant) { this.constant = constant; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        // Like the engine's module struct, it reads and writes its particle system.
        public struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }

            public MinMaxGradient startColor { get => ps.startColor; set => ps.startColor = value; }
            public MinMaxCurve startSpeed { get => ps.startSpeed; set => ps.startSpeed = value; }
            public MinMaxCurve startLifetime { get => ps.startLifetime; set => ps.startLifetime = value; }
        }

        [SerializeField] MinMaxGradient startColor = Color.white;
        [SerializeField] MinMaxCurve startSpeed = 5f;
        [SerializeField] MinMaxCurve startLifetime = 5f;
        // Emission times of the particles still alive (each lives startLifetime seconds).
        [NonSerialized] readonly List<float> born = new List<float>();

        public MainModule main => new MainModule(this);

        public void Emit(int count)
        {
            // Unlike Unity's particle system, this stores only an emission time per particle. No
            // particle is moved, given the start speed or colour, or drawn.
            for (int i = 0; i < count; i++) born.Add(Time.time);
        }
    }
}

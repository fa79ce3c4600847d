// Stand-in for the engine (UnityEngine): cameras, lights, renderers, materials, shaders, text meshes, colliders,
// rigidbodies and raycasts. Nothing is drawn or simulated; every value is kept so the plugin can read it back.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        public static CameraCallback onPreCull;
        public static CameraCallback onPostRender;

        /// <summary>Driver: the game marks its own camera; Camera.main is the first live, enabled one on an active object.</summary>
        public bool IsMain { get; set; }

        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        /// <summary>
        /// The getter hands out the stored array itself, so writing into it changes the camera
        /// directly; Unity's getter returns a copy that has to be assigned back.
        /// </summary>
        public float[] layerCullDistances { get; set; } = new float[32];
        public RenderTexture targetTexture { get; set; }

        public static Camera main
        {
            get
            {
                foreach (Camera c in Object.FindObjectsOfType<Camera>())
                    if (c.IsMain && c.enabled) return c;
                return null;
            }
        }

        // Copies the settings, the transform's place and the layer (the driver's IsMain mark stays).
        public void CopyFrom(Camera other)
        {
            cullingMask = other.cullingMask;
            depth = other.depth;
            fieldOfView = other.fieldOfView;
            nearClipPlane = other.nearClipPlane;
            farClipPlane = other.farClipPlane;
            layerCullDistances = (float[])other.layerCullDistances.Clone();
            targetTexture = other.targetTexture;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
            gameObject.layer = other.gameObject.layer;
        }
    }

    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2
    }

    public enum LightShadows
    {
        None = 0,
        Soft = 2
    }

    public enum LightRenderMode
    {
        ForcePixel = 1
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
        public LightRenderMode renderMode { get; set; }
    }

    public class Renderer : Component
    {
        Material _instance;
        internal Bounds LocalBox;

        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        // Like the engine: reading material gives this renderer its own copy of the shared material.
        public Material material
        {
            get
            {
                // The per-renderer copy keeps the shared material's name, whereas Unity adds "
                // (Instance)" to the name of the copy.
                if (_instance is null || _instance != sharedMaterial)
                    sharedMaterial = _instance = sharedMaterial is null ? new Material(Shader.Find("Standard")) : new Material(sharedMaterial);
                return _instance;
            }
            set => sharedMaterial = _instance = value;
        }

        // The world box around the local box's eight corners.
        public Bounds bounds
        {
            get
            {
                Vector3 a = LocalBox.min, b = LocalBox.max;
                Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), max = -min;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 p = transform.TransformPoint(new Vector3((i & 1) == 0 ? a.x : b.x, (i & 2) == 0 ? a.y : b.y, (i & 4) == 0 ? a.z : b.z));
                    min = new Vector3(Math.Min(min.x, p.x), Math.Min(min.y, p.y), Math.Min(min.z, p.z));
                    max = new Vector3(Math.Max(max.x, p.x), Math.Max(max.y, p.y), Math.Max(max.z, p.z));
                }
                return new Bounds(min, max);
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        internal readonly List<Vector3> Positions = new List<Vector3>();

        public bool loop { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        public int positionCount
        {
            get => Positions.Count;
            set
            {
                while (Positions.Count > Math.Max(0, value)) Positions.RemoveAt(Positions.Count - 1);
                while (Positions.Count < value) Positions.Add(Vector3.zero);
            }
        }

        public void SetPosition(int index, Vector3 position)
        {
            // An index outside the list is ignored without any message here; Unity reports an
            // error.
            if (index >= 0 && index < Positions.Count) Positions[index] = position;
        }
    }

    public class Collider : Component { }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public Vector3 velocity { get; set; }
        /// <summary>
        /// Writes go straight to the transform, and velocity is only stored because nothing is
        /// simulated; Unity applies a Rigidbody's position to the transform on the next physics
        /// step.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        MiddleLeft = 3,
        MiddleCenter = 4
    }

    public enum TextAlignment
    {
        Left = 0,
        Center = 1
    }

    public enum FontStyle
    {
        Normal = 0,
        Bold = 1
    }

    public class Font : Object
    {
        Material _material;

        internal Font() { }

        public Material material => _material ? _material : _material = new Material(Shader.Find("GUI/Text Shader"));
    }

    public class TextMesh : Component
    {
        public string text { get; set; } = "";
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public float characterSize { get; set; } = 1f;
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public Font font { get; set; }
        public Color color { get; set; } = Color.white;
        public bool richText { get; set; } = true;

        // Like the engine: a text mesh brings its mesh renderer.
        internal override void EngineAdded()
        {
            if (gameObject.GetComponent<MeshRenderer>() is null) gameObject.AddComponent<MeshRenderer>();
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> _found = new Dictionary<string, Shader>();

        Shader() { }

        /// <summary>
        /// Any name yields a shader, made on the first request and cached by name; Unity returns
        /// null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            name = name ?? "";
            if (_found.TryGetValue(name, out Shader s) && s) return s;
            return _found[name] = new Shader { name = name };
        }
    }

    public class Material : Object
    {
        static readonly string[] StandardNames = { "_Color", "_MainTex", "_EmissionColor", "_EmissionMap", "_Glossiness", "_Metallic" };
        readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
        readonly HashSet<string> _keywords = new HashSet<string>();
        internal readonly Shader Shader;

        public Material(Shader shader)
        {
            Shader = shader;
            name = shader is object ? shader.name : "";
        }

        internal Material(Material source) : this(source.Shader)
        {
            name = source.name;
            foreach (var kv in source._floats) _floats[kv.Key] = kv.Value;
            foreach (var kv in source._colors) _colors[kv.Key] = kv.Value;
            foreach (var kv in source._textures) _textures[kv.Key] = kv.Value;
            _keywords.UnionWith(source._keywords);
        }

        public Color color { get => _colors.TryGetValue("_Color", out Color c) ? c : Color.white; set => _colors["_Color"] = value; }
        public Texture mainTexture { get => _textures.TryGetValue("_MainTex", out Texture t) ? t : null; set => _textures["_MainTex"] = value; }

        public void SetFloat(string name, float value) => _floats[name] = value;
        public void SetColor(string name, Color value) => _colors[name] = value;
        public void SetTexture(string name, Texture value) => _textures[name] = value;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);

        /// <summary>
        /// The answer comes from the values set on this material plus six fixed names, whatever the
        /// shader; Unity checks the properties of the material's shader.
        /// </summary>
        public bool HasProperty(string name) =>
            _floats.ContainsKey(name) || _colors.ContainsKey(name) || _textures.ContainsKey(name) || Array.IndexOf(StandardNames, name) >= 0;
    }

    public static class Resources
    {
        static readonly Dictionary<(Type, string), Object> _builtin = new Dictionary<(Type, string), Object>();

        /// <summary>
        /// Any type and path yield a new object, cached per type and path pair, whereas Unity
        /// returns only resources it actually has built in.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (_builtin.TryGetValue((typeof(T), path), out Object o) && o) return (T)o;
            var made = (T)Activator.CreateInstance(typeof(T), true);
            made.name = path;
            _builtin[(typeof(T), path)] = made;
            return made;
        }
    }

    public enum QueryTriggerInteraction
    {
        Ignore = 1
    }

    public struct RaycastHit
    {
        public float distance { get; internal set; }
        public Vector3 point { get; internal set; }
        public Transform transform { get; internal set; }
    }

    // No colliders are simulated: rays hit nothing.
    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            return false;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) => Raycast(origin, direction, out hitInfo, maxDistance);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) => new RaycastHit[0];
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        ShadowsOnly = 3
    }

    public enum AmbientMode
    {
        Flat = 3
    }
}

namespace UnityEngine.Rendering.PostProcessing
{
    public class PostProcessVolume : MonoBehaviour
    {
        public float weight = 1f;
    }
}

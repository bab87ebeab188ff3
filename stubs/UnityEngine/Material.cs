// Stand-in for the Unity engine's Material and Shader: the engine's built-in shaders, found by name with the
// properties they declare, and materials that hold their values by property id.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> builtIn = new Dictionary<string, Shader>();
        internal readonly HashSet<int> properties = new HashSet<int>();

        static Shader()
        {
            // Shader.Find knows only these four names in this stub and gives null for any other,
            // while the engine finds any shader included in the build.
            BuiltIn("Sprites/Default", "_MainTex", "_Color");
            BuiltIn("UI/Default", "_MainTex", "_Color");
            BuiltIn("Standard", "_MainTex", "_Color");
            BuiltIn("Hidden/Internal-Colored", "_Color", "_SrcBlend", "_DstBlend", "_Cull", "_ZWrite", "_ZTest");
        }

        private static void BuiltIn(string name, params string[] declared)
        {
            Shader shader = new Shader { name = name };
            foreach (string property in declared) shader.properties.Add(PropertyToID(property));
            builtIn[name] = shader;
        }

        /// <summary>The engine's shader of that name, or null when it has none.</summary>
        public static Shader Find(string name) => name != null && builtIn.TryGetValue(name, out Shader found) ? found : null;

        /// <summary>The same id for the same property name, for the life of the program.</summary>
        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
                return id;
            }
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public Material() { }
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        /// <summary>
        /// The copy takes the stored values and render queue but leaves mainTextureScale and
        /// mainTextureOffset at their defaults, whereas the engine's copy constructor copies every
        /// property, tiling and offset included.
        /// </summary>
        public Material(Material source) : this(source.shader)
        {
            foreach (KeyValuePair<int, object> pair in source.values) values[pair.Key] = pair.Value;
            renderQueue = source.renderQueue;
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => values.TryGetValue(Shader.PropertyToID("_MainTex"), out object t) ? t as Texture : null; set => values[Shader.PropertyToID("_MainTex")] = value; }
        public Vector2 mainTextureScale { get; set; } = Vector2.one;
        public Vector2 mainTextureOffset { get; set; }

        /// <summary>Whether the shader declares the property.</summary>
        public bool HasProperty(string name) => shader != null && shader.properties.Contains(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => values.TryGetValue(nameID, out object value) && value is float f ? f : 0f;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public void SetFloat(int nameID, float value) => values[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public int GetInt(string name) => values.TryGetValue(Shader.PropertyToID(name), out object value) && value is int i ? i : 0;
        public void SetInt(string name, int value) => values[Shader.PropertyToID(name)] = value;
        public Color GetColor(string name) => values.TryGetValue(Shader.PropertyToID(name), out object value) && value is Color c ? c : Color.white;
        public void SetColor(string name, Color value) => values[Shader.PropertyToID(name)] = value;
    }
}

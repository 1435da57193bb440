// Stand-in for the Unity engine's Resources and JsonUtility: ScriptableObjects and TextAssets are
// read from the JSON files under src/Resources (copied beside the program); art (sprites, clips,
// materials, fonts...) comes back as a blank placeholder. JsonUtility follows the engine's rules:
// public or [SerializeField] fields, no properties, no dictionaries.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        public TextAsset() { }
        public TextAsset(string text) { this.text = text; }
        public string text { get; private set; } = "";
        /// <summary>
        /// Here bytes are the text re-encoded as UTF-8, not the file's raw bytes as in Unity, so a
        /// binary .bytes file read through ReadAllText does not round-trip.
        /// </summary>
        public byte[] bytes => System.Text.Encoding.UTF8.GetBytes(text);
    }

    public static class Resources
    {
        private static readonly Dictionary<(string, Type), Object> _cache = new Dictionary<(string, Type), Object>();
        /// <summary>The folder the data files are read from: Resources/ beside the program.</summary>
        public static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        internal static void ClearCache() => _cache.Clear();

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path) => Load(path, typeof(Object));
        public static Object Load(string path, Type type)
        {
            if (_cache.TryGetValue((path, type), out var hit) && !Object.IsNull(hit)) return hit;
            var obj = LoadUncached(path, type);
            if (obj != null) _cache[(path, type)] = obj;
            return obj;
        }

        private static string Find(string path, params string[] exts)
        {
            foreach (var e in exts)
            {
                var f = Path.Combine(Root, path + e);
                if (File.Exists(f)) return f;
            }
            return null;
        }

        private static Object LoadUncached(string path, Type type)
        {
            var name = Path.GetFileName(path);
            if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                var file = Find(path, ".json");
                if (file == null) return null;
                var so = ScriptableObject.CreateInstance(type);
                so.name = name;
                JsonUtility.FromJsonOverwrite(File.ReadAllText(file), so);
                return so;
            }
            if (type == typeof(TextAsset))
            {
                var file = Find(path, ".json", ".txt", ".bytes", ".csv");
                return file == null ? null : new TextAsset(File.ReadAllText(file)) { name = name };
            }
            // Prefabs and components never load in this stub, so asking for one gives null even
            // when a file exists, unlike Unity, which returns the prefab stored under Resources.
            if (type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type) || type == typeof(Object) || type.IsAbstract)
                return null;
            // Art: a blank placeholder of the asked type.
            var art = (Object)Activator.CreateInstance(type, true);
            art.name = name;
            return art;
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            var dir = Path.Combine(Root, path);
            if (!Directory.Exists(dir)) return Array.Empty<T>();
            // Only .json files directly in the folder are listed, so text and art assets there are
            // not returned as they are in Unity.
            return Directory.GetFiles(dir, "*.json").OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => Load<T>(Path.Combine(path, Path.GetFileNameWithoutExtension(f)))).Where(o => o != null).ToArray();
        }

        /// <summary>
        /// Nothing is freed; the cached object stays and later loads return it.
        /// </summary>
        public static void UnloadAsset(Object o) { }
        /// <summary>
        /// The operation is already done when returned, with nothing unloaded.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() { var op = new AsyncOperation(); op.Complete(); return op; }
    }

    public static class JsonUtility
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityContractResolver(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            NullValueHandling = NullValueHandling.Include,
        };

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
            => obj == null ? "" : JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, Settings);
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + "'.");
            if (string.IsNullOrEmpty(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            return JsonConvert.DeserializeObject(json, type, Settings);
        }
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json)) return;
            JsonConvert.PopulateObject(json, objectToOverwrite, Settings);
        }

        /// <summary>Which fields the engine serializes: public or [SerializeField], not static, const,
        /// readonly or [NonSerialized]; no properties; no dictionaries or delegates. Fields that hold
        /// engine objects are kept only for ScriptableObjects (written inline); other engine objects are skipped.</summary>
        internal static bool IsSerializedField(FieldInfo f)
        {
            if (f.IsStatic || f.IsInitOnly || f.IsLiteral || f.IsNotSerialized) return false;
            if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) return false;
            var t = f.FieldType;
            if (typeof(Delegate).IsAssignableFrom(t) || typeof(IDictionary).IsAssignableFrom(t)) return false;
            return true;
        }

        internal static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            var chain = new List<Type>();
            for (var t = type; t != null && t != typeof(object) && t != typeof(Object); t = t.BaseType) chain.Insert(0, t);
            foreach (var t in chain)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (IsSerializedField(f)) yield return f;
        }

        private sealed class UnityContractResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
                => SerializedFields(objectType).Where(f => !typeof(Object).IsAssignableFrom(ElementType(f.FieldType)) || typeof(ScriptableObject).IsAssignableFrom(ElementType(f.FieldType))).Cast<MemberInfo>().ToList();

            private static Type ElementType(Type t)
                => t.IsArray ? t.GetElementType() : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : t;

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var p = base.CreateProperty(member, memberSerialization);
                p.Readable = true; p.Writable = true;
                return p;
            }

            protected override JsonContract CreateContract(Type objectType)
            {
                var c = base.CreateContract(objectType);
                if (c is JsonObjectContract oc)
                {
                    if (typeof(ScriptableObject).IsAssignableFrom(objectType))
                        oc.DefaultCreator = () => ScriptableObject.CreateInstance(objectType);
                    else if (!objectType.IsAbstract && !objectType.IsInterface && oc.DefaultCreator == null)
                        oc.DefaultCreator = () => Activator.CreateInstance(objectType, true);
                }
                return c;
            }

            protected override JsonConverter ResolveContractConverter(Type objectType)
                => objectType.IsEnum ? null : base.ResolveContractConverter(objectType);
        }
    }

    // ---- Art and other assets: blank placeholders that keep only their name and what is set on them.
    public class Sprite : Object
    {
        public Texture2D texture { get; set; }
        public Rect rect { get; set; } = new Rect(0, 0, 100, 100);
        public Vector2 pivot { get; set; } = new Vector2(50, 50);
        /// <summary>
        /// Bounds and pixelsPerUnit are fixed and ignore rect and texture, and the Create overload
        /// drops its pixelsPerUnit argument, unlike Unity, which derives bounds from rect, pivot
        /// and pixels per unit.
        /// </summary>
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(1, 1, 0));
        public float pixelsPerUnit => 100f;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, pivot = pivot };
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot);
    }
    public class Texture : Object { public virtual int width { get; set; } = 1; public virtual int height { get; set; } = 1; }
    public class Texture2D : Texture
    {
        public Texture2D() { }
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public static Texture2D whiteTexture => new Texture2D(4, 4);
        /// <summary>
        /// No pixels are stored: SetPixel and Apply do nothing.
        /// </summary>
        public void SetPixel(int x, int y, Color c) { }
        public void Apply() { }
    }
    public class AudioClip : Object { public float length => 1f; }
    public class Material : Object
    {
        private readonly Dictionary<string, object> _props = new Dictionary<string, object>();
        public Material() { }
        /// <summary>
        /// The copy takes only color, not the shader or the values set through SetFloat and
        /// SetColor, unlike Unity, which copies the whole material.
        /// </summary>
        public Material(Material source) { color = source.color; }
        public Material(Shader shader) { this.shader = shader; }
        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
        public void SetFloat(string n, float v) => _props[n] = v;
        public float GetFloat(string n) => _props.TryGetValue(n, out var v) ? (float)v : 0f;
        public void SetColor(string n, Color v) => _props[n] = v;
        public Color GetColor(string n) => _props.TryGetValue(n, out var v) ? (Color)v : Color.white;
        /// <summary>
        /// Every name counts as present, unlike Unity, which answers from the shader's properties.
        /// </summary>
        public bool HasProperty(string n) => true;
        public void EnableKeyword(string k) { }
        public void DisableKeyword(string k) { }
    }
    public class Shader : Object
    {
        /// <summary>
        /// A shader comes back for any name, unlike Unity, which gives null for a shader it cannot
        /// find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
        public static int PropertyToID(string name) => name.GetHashCode();
    }
    public class Font : Object { }
    public class Motion : Object { }
    public class AnimationClip : Motion { public float length { get; set; } = 1f; public float frameRate { get; set; } = 60f; public bool legacy { get; set; } }
    /// <summary>
    /// Always empty, unlike Unity, which lists the controller's clips.
    /// </summary>
    public class RuntimeAnimatorController : Object { public AnimationClip[] animationClips => Array.Empty<AnimationClip>(); }
    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        private readonly Dictionary<string, AnimationClip> _overrides = new Dictionary<string, AnimationClip>();
        public AnimatorOverrideController() { }
        public AnimatorOverrideController(RuntimeAnimatorController controller) { runtimeAnimatorController = controller; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimationClip this[string name] { get => _overrides.TryGetValue(name, out var c) ? c : null; set => _overrides[name] = value; }
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 extents => size * 0.5f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
    }
}

// The engine's stand-in (UnityEngine, UnityEngine.SceneManagement): ScriptableObject, Resources (every live object),
// PlayerPrefs (kept in a file), JsonUtility, DefaultExecutionOrder, GameObject.CreatePrimitive's shapes, the
// FindObjectsByType options, and the one scene.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        protected ScriptableObject() { }
        // Awake and OnEnable run when the instance is made, as the engine does.
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            foreach (var m in new[] { "Awake", "OnEnable" })
            {
                var mi = type.GetMethod(m, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                try { mi?.Invoke(so, null); } catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
            return so;
        }
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    }

    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public static class Resources
    {
        // Every live object, assets and inactive ones included.
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.AllLive(type).ToArray();
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Array.ConvertAll(FindObjectsOfTypeAll(typeof(T)), o => (T)o);
        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path) => Load(path, typeof(Object));
        /// <summary>
        /// Unlike Unity, which loads the asset at that path inside a Resources folder, this stub
        /// drops the folders and returns the first live object of the type whose name equals the
        /// file name, or null.
        /// </summary>
        public static Object Load(string path, Type type) { var n = Path.GetFileName(path); foreach (var o in Object.AllLive(type)) if (o.name == n) return o; return null; }
        public static T GetBuiltinResource<T>(string path) where T : Object => (T)GetBuiltinResource(typeof(T), path);
        private static readonly Dictionary<string, Object> s_builtin = new Dictionary<string, Object>();
        /// <summary>
        /// Builds a font, a primitive mesh (chosen by how the file name starts: Cube, Quad, else a
        /// sphere), a shader or a Standard material from the file name instead of loading the
        /// engine's built-in asset, caches it per type and path, and gives null for any other type.
        /// </summary>
        public static Object GetBuiltinResource(Type type, string path)
        {
            if (s_builtin.TryGetValue(type.Name + "/" + path, out var o) && o) return o;
            var n = Path.GetFileNameWithoutExtension(path);
            if (type == typeof(Font)) o = new Font(n);
            else if (type == typeof(Mesh)) o = Primitives.Mesh(n.StartsWith("Cube", StringComparison.OrdinalIgnoreCase) ? PrimitiveType.Cube : n.StartsWith("Quad", StringComparison.OrdinalIgnoreCase) ? PrimitiveType.Quad : PrimitiveType.Sphere);
            else if (type == typeof(Shader)) o = Shader.Find(n);
            else if (type == typeof(Material)) o = new Material(Shader.Find("Standard")) { name = n };
            else return null;
            return s_builtin[type.Name + "/" + path] = o;
        }
    }

    // Kept in a small text file beside the program (key, type, value a line), saved as it changes.
    public static class PlayerPrefs
    {
        private static Dictionary<string, object> s_values;
        internal static string FilePath => Path.Combine(Application.persistentDataPath, "playerprefs.txt");
        private static Dictionary<string, object> V
        {
            get
            {
                if (s_values != null) return s_values;
                s_values = new Dictionary<string, object>();
                try
                {
                    if (File.Exists(FilePath))
                        foreach (var line in File.ReadAllLines(FilePath))
                        {
                            var p = line.Split('\t'); if (p.Length < 3) continue;
                            var v = Uri.UnescapeDataString(p[2]);
                            s_values[Uri.UnescapeDataString(p[0])] = p[1] == "i" ? int.Parse(v, CultureInfo.InvariantCulture) : p[1] == "f" ? float.Parse(v, CultureInfo.InvariantCulture) : (object)v;
                        }
                }
                catch (Exception e) { Debug.LogWarning("PlayerPrefs: " + e.Message); }
                return s_values;
            }
        }
        public static void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                var sb = new StringBuilder();
                foreach (var kv in V)
                {
                    string t = kv.Value is int ? "i" : kv.Value is float ? "f" : "s";
                    sb.Append(Uri.EscapeDataString(kv.Key)).Append('\t').Append(t).Append('\t').Append(Uri.EscapeDataString(Convert.ToString(kv.Value, CultureInfo.InvariantCulture))).Append('\n');
                }
                File.WriteAllText(FilePath, sb.ToString());
            }
            catch (Exception e) { Debug.LogWarning("PlayerPrefs: " + e.Message); }
        }
        /// <summary>
        /// Each set rewrites the whole file at once here, while Unity writes its preferences to
        /// disk on PlayerPrefs.Save or when the application quits.
        /// </summary>
        public static void SetInt(string key, int value) { V[key] = value; Save(); }
        public static void SetFloat(string key, float value) { V[key] = value; Save(); }
        public static int GetInt(string key, int defaultValue = 0) => V.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => V.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
    }

    // The public fields (and [SerializeField] ones) of an object, as JSON.
    public static class JsonUtility
    {
        private static object ToTree(object v)
        {
            if (v == null) return null;
            var t = v.GetType();
            if (t.IsPrimitive || v is string || v is decimal) return v;
            if (t.IsEnum) return Convert.ToInt32(v);
            if (v is Object uo) return new Dictionary<string, object> { ["instanceID"] = uo.GetInstanceID() };
            if (v is IList l) { var a = new List<object>(); foreach (var e in l) a.Add(ToTree(e)); return a; }
            var d = new Dictionary<string, object>();
            foreach (var f in Fields(t)) d[f.Name] = ToTree(f.GetValue(v));
            return d;
        }
        private static IEnumerable<FieldInfo> Fields(Type t)
        {
            var l = new List<FieldInfo>();
            for (var k = t; k != null && k != typeof(object) && k != typeof(Object); k = k.BaseType)
                l.InsertRange(0, Array.FindAll(k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly),
                    f => !f.IsNotSerialized && (f.IsPublic || f.GetCustomAttribute<SerializeField>() != null)));
            return l;
        }
        private static void FromJsonOverwrite(string json, object target, ref object boxed)
        {
            using var doc = JsonDocument.Parse(json);
            Fill(doc.RootElement, boxed);
        }
        private static void Fill(JsonElement e, object target)
        {
            if (e.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
            foreach (var f in Fields(target.GetType()))
                if (e.TryGetProperty(f.Name, out var v)) f.SetValue(target, Read(v, f.FieldType, f.GetValue(target)));
        }
        private static object Read(JsonElement v, Type t, object current)
        {
            if (v.ValueKind == JsonValueKind.Null) return t.IsValueType ? Activator.CreateInstance(t) : null;
            if (t == typeof(string)) return v.ValueKind == JsonValueKind.String ? v.GetString() : v.ToString();
            if (t == typeof(bool)) return v.ValueKind == JsonValueKind.True;
            if (t.IsEnum) return Enum.ToObject(t, v.GetInt64());
            if (t.IsPrimitive || t == typeof(decimal)) return Convert.ChangeType(v.GetDouble(), t, CultureInfo.InvariantCulture);
            if (typeof(Object).IsAssignableFrom(t)) return current;
            if (t.IsArray)
            {
                var et = t.GetElementType(); var a = Array.CreateInstance(et, v.GetArrayLength()); int i = 0;
                foreach (var x in v.EnumerateArray()) a.SetValue(Read(x, et, null), i++);
                return a;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var l = (IList)Activator.CreateInstance(t); var et = t.GetGenericArguments()[0];
                foreach (var x in v.EnumerateArray()) l.Add(Read(x, et, null));
                return l;
            }
            var o = current ?? Activator.CreateInstance(t, true);
            Fill(v, o);
            return o;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute
    {
        public readonly float min, max;
        public RangeAttribute(float min, float max) { this.min = min; this.max = max; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    // The meshes of GameObject.CreatePrimitive, built for real.
    internal static class Primitives
    {
        private static readonly Dictionary<PrimitiveType, Mesh> s_meshes = new Dictionary<PrimitiveType, Mesh>();
        internal static Mesh Mesh(PrimitiveType type)
        {
            if (s_meshes.TryGetValue(type, out var m) && m) return m;
            m = new Mesh { name = type.ToString() };
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            void Quad(Vector3 c, Vector3 a, Vector3 b)
            {
                int i = v.Count; var nn = Vector3.Cross(b, a).normalized;
                v.Add(c - a - b); v.Add(c + a - b); v.Add(c + a + b); v.Add(c - a + b);
                for (int k = 0; k < 4; k++) n.Add(nn);
                uv.Add(new Vector2(0, 0)); uv.Add(new Vector2(1, 0)); uv.Add(new Vector2(1, 1)); uv.Add(new Vector2(0, 1));
                t.AddRange(new[] { i, i + 2, i + 1, i, i + 3, i + 2 });
            }
            void Lathe(int seg, int rings, Func<float, (float r, float y)> profile)
            {
                int i0 = v.Count;
                for (int r = 0; r <= rings; r++)
                {
                    var (rad, y) = profile((float)r / rings);
                    for (int s = 0; s <= seg; s++)
                    {
                        float a = s * 2f * Mathf.PI / seg; var p = new Vector3(rad * Mathf.Cos(a), y, rad * Mathf.Sin(a));
                        v.Add(p); uv.Add(new Vector2((float)s / seg, (float)r / rings)); n.Add(Vector3.zero);
                    }
                }
                for (int r = 0; r < rings; r++) for (int s = 0; s < seg; s++)
                {
                    int a = i0 + r * (seg + 1) + s, b = a + seg + 1;
                    t.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
                }
            }
            switch (type)
            {
                case PrimitiveType.Cube:
                    Quad(new Vector3(0, 0, 0.5f), new Vector3(-0.5f, 0, 0), new Vector3(0, 0.5f, 0)); Quad(new Vector3(0, 0, -0.5f), new Vector3(0.5f, 0, 0), new Vector3(0, 0.5f, 0));
                    Quad(new Vector3(0.5f, 0, 0), new Vector3(0, 0, 0.5f), new Vector3(0, 0.5f, 0)); Quad(new Vector3(-0.5f, 0, 0), new Vector3(0, 0, -0.5f), new Vector3(0, 0.5f, 0));
                    Quad(new Vector3(0, 0.5f, 0), new Vector3(0.5f, 0, 0), new Vector3(0, 0, 0.5f)); Quad(new Vector3(0, -0.5f, 0), new Vector3(-0.5f, 0, 0), new Vector3(0, 0, 0.5f));
                    break;
                case PrimitiveType.Quad: Quad(Vector3.zero, new Vector3(0.5f, 0, 0), new Vector3(0, 0.5f, 0)); break;
                // One 10 by 10 quad of four vertices in this stub, where Unity's plane is split
                // into a 10 by 10 grid of quads.
                case PrimitiveType.Plane: Quad(Vector3.zero, new Vector3(-5f, 0, 0), new Vector3(0, 0, 5f)); break;
                case PrimitiveType.Sphere: Lathe(24, 16, f => (0.5f * Mathf.Sin(f * Mathf.PI), -0.5f * Mathf.Cos(f * Mathf.PI))); break;
                case PrimitiveType.Cylinder: Lathe(24, 1, f => (0.5f, f * 2f - 1f)); Quad(new Vector3(0, 1f, 0), new Vector3(0.5f, 0, 0), new Vector3(0, 0, 0.5f)); Quad(new Vector3(0, -1f, 0), new Vector3(-0.5f, 0, 0), new Vector3(0, 0, 0.5f)); break;
                default: Lathe(24, 16, f => { float a = f * Mathf.PI; float y = -0.5f * Mathf.Cos(a); return (0.5f * Mathf.Sin(a), y + (f < 0.5f ? -0.5f : 0.5f)); }); break;
            }
            m.vertices = v.ToArray(); m.uv = uv.ToArray(); m.triangles = t.ToArray();
            if (type == PrimitiveType.Cube || type == PrimitiveType.Quad || type == PrimitiveType.Plane) m.normals = n.ToArray(); else m.RecalculateNormals();
            m.RecalculateBounds();
            return s_meshes[type] = m;
        }
        internal static GameObject Create(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = DefaultMaterial;
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = Mesh(type); break;
            }
            return go;
        }
        private static Material s_default;
        internal static Material DefaultMaterial => s_default ? s_default : s_default = new Material(Shader.Find("Standard")) { name = "Default-Material" };
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private readonly bool m_valid;
        internal Scene(bool valid) { m_valid = valid; }
        /// <summary>
        /// Always "main" for a valid scene in this stub, whatever was loaded; Unity gives the
        /// scene's own name.
        /// </summary>
        public string name => m_valid ? "main" : null;
        public bool IsValid() => m_valid;
    }
}

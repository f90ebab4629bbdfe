// The engine's stand-in (UnityEngine, UnityEngine.Rendering): Shader, Material, MaterialPropertyBlock, the rendering enums,
// RenderSettings, QualitySettings, Graphics, GL, SystemInfo (headless: device Null), Screen, Cursor. They hold their data and draw nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided }
    public enum GraphicsDeviceType { Null = 4, Metal = 16, Vulkan = 21 }
    public enum ReflectionProbeUsage { Off, BlendProbes }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1 }
    public enum IndexFormat { UInt16, UInt32 }
    public enum BlendMode { Zero, One, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum RenderQueue { Geometry = 2000, AlphaTest = 2450, Transparent = 3000 }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
    public enum CullMode { Off, Front, Back }
    public enum CompareFunction { LessEqual = 4 }
    [Flags] public enum CopyTextureSupport { None = 0 }
    public enum AmbientMode { Skybox = 0, Flat = 3, Custom = 4 }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public enum MaterialPropertyType { Float, Int, Vector, Matrix, Texture }
    [Flags] public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, EmissiveIsBlack = 4 }
    public enum ColorSpace { Gamma = 0, Linear = 1 }
    public enum CursorLockMode { None, Locked }

    // A shader is known by its name; Find gives one object per name. Its properties are the common ones.
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_byName = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        private static readonly List<string> s_idNames = new List<string>();
        internal static readonly Dictionary<int, object> s_globals = new Dictionary<int, object>();
        internal static readonly (string name, ShaderPropertyType type)[] s_common =
        {
            ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture), ("_EmissionColor", ShaderPropertyType.Color),
            ("_Cutoff", ShaderPropertyType.Range), ("_Glossiness", ShaderPropertyType.Range), ("_Metallic", ShaderPropertyType.Range),
            ("_BumpMap", ShaderPropertyType.Texture), ("_EmissionMap", ShaderPropertyType.Texture), ("_TintColor", ShaderPropertyType.Color),
        };
        private Shader(string name) { this.name = name; }
        /// <summary>
        /// Any non-empty name gives a shader here, made on first use. Unity returns null when no
        /// shader of that name exists.
        /// </summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!s_byName.TryGetValue(name, out var s) || !s) s_byName[name] = s = new Shader(name);
            return s;
        }
        /// <summary>
        /// Always true here; Unity reports whether the shader can run on the current graphics
        /// device.
        /// </summary>
        public bool isSupported => true;
        public int renderQueue { get; set; } = 2000;
        /// <summary>
        /// Every shader reports the same nine common properties here, whereas in Unity the count,
        /// names and types come from that shader's own property list.
        /// </summary>
        public int GetPropertyCount() => s_common.Length;
        public string GetPropertyName(int i) => s_common[i].name;
        public ShaderPropertyType GetPropertyType(int i) => s_common[i].type;
        public static int PropertyToID(string name)
        {
            name ??= "";
            if (!s_ids.TryGetValue(name, out int id)) { id = s_idNames.Count + 1; s_ids[name] = id; s_idNames.Add(name); }
            return id;
        }
        internal static string IdToName(int id) => id > 0 && id <= s_idNames.Count ? s_idNames[id - 1] : "";
        public static void SetGlobalColor(int id, Color c) => s_globals[id] = c;
        public static Color GetGlobalColor(int id) => s_globals.TryGetValue(id, out var v) && v is Color c ? c : default;
        public static void SetGlobalVector(int id, Vector4 v) => s_globals[id] = v;
        public static Vector4 GetGlobalVector(int id) => s_globals.TryGetValue(id, out var v) && v is Vector4 c ? c : v is Color cc ? (Vector4)cc : default;
        public static void EnableKeyword(string k) => s_globals[PropertyToID("kw:" + k)] = true;
    }

    // Property values by id: the store behind Material and MaterialPropertyBlock.
    internal sealed class PropertyStore : IEngineData
    {
        internal readonly Dictionary<int, object> v = new Dictionary<int, object>();
        internal T Get<T>(int id, T def) => v.TryGetValue(id, out var o) && o is T t ? t : def;
        internal Color Color(int id, Color def) => v.TryGetValue(id, out var o) ? (o is Color c ? c : o is Vector4 w ? (Color)w : def) : def;
        internal float Float(int id) => v.TryGetValue(id, out var o) ? (o is float f ? f : o is int i ? i : 0f) : 0f;
        object IEngineData.Copy() => Copy();
        internal PropertyStore Copy() { var s = new PropertyStore(); foreach (var kv in v) s.v[kv.Key] = kv.Value; return s; }
    }

    public class Material : Object
    {
        private Shader m_shader;
        internal Renderer m_owner;
        internal PropertyStore m_props = new PropertyStore();
        internal HashSet<string> m_keywords = new HashSet<string>();
        private int m_queue = -1;
        internal Dictionary<string, string> m_tags = new Dictionary<string, string>();
        private static readonly int s_color = Shader.PropertyToID("_Color"), s_mainTex = Shader.PropertyToID("_MainTex");

        public Material(Shader shader) { m_shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source) { CopyFrom(source); name = source.name; }
        internal override Object CopyAsset() => new Material(this);
        private void CopyFrom(Material s) { m_shader = s.m_shader; m_props = s.m_props.Copy(); m_keywords = new HashSet<string>(s.m_keywords); m_queue = s.m_queue; m_tags = new Dictionary<string, string>(s.m_tags); enableInstancing = s.enableInstancing; globalIlluminationFlags = s.globalIlluminationFlags; }
        public Shader shader { get => m_shader; set => m_shader = value; }
        public int renderQueue { get => m_queue >= 0 ? m_queue : m_shader != null ? m_shader.renderQueue : 2000; set => m_queue = value; }
        public Color color { get => GetColor(s_color); set => SetColor(s_color, value); }
        public Texture mainTexture { get => GetTexture(s_mainTex); set => SetTexture(s_mainTex, value); }
        public Vector2 mainTextureScale { get => GetTextureScale(s_mainTex); set => SetTextureScale(s_mainTex, value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset(s_mainTex); set => SetTextureOffset(s_mainTex, value); }
        public string[] shaderKeywords { get { var a = new string[m_keywords.Count]; m_keywords.CopyTo(a); return a; } set { m_keywords = new HashSet<string>(value ?? new string[0]); } }
        public bool enableInstancing { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        public bool HasProperty(string n) => HasProperty(Shader.PropertyToID(n));
        /// <summary>
        /// Besides values set on this material, only the nine common names count as present; Unity
        /// checks the properties of the material's shader.
        /// </summary>
        public bool HasProperty(int id) { if (m_props.v.ContainsKey(id)) return true; var n = Shader.IdToName(id); return Array.Exists(Shader.s_common, p => p.name == n); }
        public bool HasFloat(string n) => HasProperty(n);
        public bool HasColor(string n) => HasProperty(n);
        public bool HasColor(int id) => HasProperty(id);
        public bool HasInteger(string n) => HasProperty(n);
        public void SetFloat(string n, float f) => m_props.v[Shader.PropertyToID(n)] = f;
        public void SetFloat(int id, float f) => m_props.v[id] = f;
        public float GetFloat(string n) => m_props.Float(Shader.PropertyToID(n));
        public float GetFloat(int id) => m_props.Float(id);
        public void SetInt(string n, int i) => m_props.v[Shader.PropertyToID(n)] = (float)i;
        public void SetInt(int id, int i) => m_props.v[id] = (float)i;
        public int GetInt(string n) => (int)m_props.Float(Shader.PropertyToID(n));
        public int GetInt(int id) => (int)m_props.Float(id);
        public void SetInteger(string n, int i) => SetInt(n, i);
        public int GetInteger(string n) => GetInt(n);
        public void SetColor(string n, Color c) => m_props.v[Shader.PropertyToID(n)] = c;
        public void SetColor(int id, Color c) => m_props.v[id] = c;
        public Color GetColor(string n) => GetColor(Shader.PropertyToID(n));
        public Color GetColor(int id) => m_props.Color(id, id == s_color && !m_props.v.ContainsKey(id) ? Color.white : default);
        public void SetVector(string n, Vector4 v) => m_props.v[Shader.PropertyToID(n)] = v;
        public void SetTexture(string n, Texture t) => m_props.v[Shader.PropertyToID(n)] = t;
        public void SetTexture(int id, Texture t) => m_props.v[id] = t;
        public Texture GetTexture(string n) => GetTexture(Shader.PropertyToID(n));
        public Texture GetTexture(int id) { var t = m_props.Get<Texture>(id, null); return t ? t : null; }
        private int St(int id) => Shader.PropertyToID(Shader.IdToName(id) + "_ST");
        public void SetTextureScale(string n, Vector2 s) => SetTextureScale(Shader.PropertyToID(n), s);
        public void SetTextureScale(int id, Vector2 s) { var st = GetST(id); m_props.v[St(id)] = new Vector4(s.x, s.y, st.z, st.w); }
        public Vector2 GetTextureScale(string n) => GetTextureScale(Shader.PropertyToID(n));
        public Vector2 GetTextureScale(int id) { var st = GetST(id); return new Vector2(st.x, st.y); }
        public void SetTextureOffset(string n, Vector2 o) => SetTextureOffset(Shader.PropertyToID(n), o);
        public void SetTextureOffset(int id, Vector2 o) { var st = GetST(id); m_props.v[St(id)] = new Vector4(st.x, st.y, o.x, o.y); }
        public Vector2 GetTextureOffset(string n) => GetTextureOffset(Shader.PropertyToID(n));
        public Vector2 GetTextureOffset(int id) { var st = GetST(id); return new Vector2(st.z, st.w); }
        private Vector4 GetST(int id) => m_props.Get(St(id), new Vector4(1f, 1f, 0f, 0f));
        public void EnableKeyword(string k) => m_keywords.Add(k);
        public void DisableKeyword(string k) => m_keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => m_keywords.Contains(k);
        public void SetOverrideTag(string tag, string val) { if (string.IsNullOrEmpty(val)) m_tags.Remove(tag); else m_tags[tag] = val; }
        /// <summary>
        /// Only override tags set on this material are found, and searchFallbacks is ignored; Unity
        /// also reads the tags of the material's shader.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue) => m_tags.TryGetValue(tag, out var v) ? v : defaultValue;
        public void CopyPropertiesFromMaterial(Material m) { var n = name; CopyFrom(m); name = n; }
        public string[] GetTexturePropertyNames() => Names(o => o is Texture, ShaderPropertyType.Texture);
        public string[] GetPropertyNames(MaterialPropertyType type)
        {
            switch (type)
            {
                case MaterialPropertyType.Float: return Names(o => o is float, ShaderPropertyType.Float, ShaderPropertyType.Range);
                case MaterialPropertyType.Vector: return Names(o => o is Vector4 || o is Color, ShaderPropertyType.Color, ShaderPropertyType.Vector);
                case MaterialPropertyType.Texture: return GetTexturePropertyNames();
                case MaterialPropertyType.Matrix: return Names(o => o is Matrix4x4);
                default: return new string[0];
            }
        }
        private string[] Names(Func<object, bool> kind, params ShaderPropertyType[] common)
        {
            var l = new List<string>();
            foreach (var p in Shader.s_common) if (Array.IndexOf(common, p.type) >= 0) l.Add(p.name);
            foreach (var kv in m_props.v) { var n = Shader.IdToName(kv.Key); if (kind(kv.Value) && !l.Contains(n)) l.Add(n); }
            return l.ToArray();
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal PropertyStore m_props = new PropertyStore();
        public void Clear() => m_props.v.Clear();
        public void SetFloat(string n, float f) => m_props.v[Shader.PropertyToID(n)] = f;
        public void SetFloat(int id, float f) => m_props.v[id] = f;
        public float GetFloat(string n) => m_props.Float(Shader.PropertyToID(n));
        public float GetFloat(int id) => m_props.Float(id);
        public void SetInt(string n, int i) => SetFloat(n, i);
        public void SetInt(int id, int i) => SetFloat(id, i);
        public void SetColor(string n, Color c) => m_props.v[Shader.PropertyToID(n)] = c;
        public void SetColor(int id, Color c) => m_props.v[id] = c;
        public Color GetColor(int id) => m_props.Color(id, default);
        public void SetVector(string n, Vector4 v) => m_props.v[Shader.PropertyToID(n)] = v;
        public void SetTexture(string n, Texture t) => m_props.v[Shader.PropertyToID(n)] = t;
        public void SetTexture(int id, Texture t) => m_props.v[id] = t;
        public bool HasProperty(string n) => m_props.v.ContainsKey(Shader.PropertyToID(n));
        public bool HasProperty(int id) => m_props.v.ContainsKey(id);
        public bool HasColor(string n) => HasProperty(n);
        public bool HasColor(int id) => HasProperty(id);
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
        public static Color ambientSkyColor { get => ambientLight; set => ambientLight = value; }
        public static Color ambientEquatorColor { get; set; } = new Color(0.114f, 0.125f, 0.133f, 1f);
        public static Color ambientGroundColor { get; set; } = new Color(0.047f, 0.043f, 0.035f, 1f);
        public static float ambientIntensity { get; set; } = 1f;
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = Color.gray;
        public static float fogDensity { get; set; } = 0.01f;
        public static float reflectionIntensity { get; set; } = 1f;
        public static Light sun { get; set; }
        public static Material skybox { get; set; }
    }

    public static class QualitySettings
    {
        /// <summary>
        /// Fixed at Linear here; Unity reports the colour space chosen in the project's settings.
        /// </summary>
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
        public static int pixelLightCount { get; set; } = 4;
        public static string[] names => new[] { "Default" };
    }

    // Headless: no graphics device, nothing is drawn.
    public static class SystemInfo
    {
        /// <summary>
        /// Always Vulkan here, whatever runs; Unity reports the device actually in use, which is
        /// Null when the player runs without graphics.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Vulkan;
        public static CopyTextureSupport copyTextureSupport => CopyTextureSupport.None;
    }

    public sealed class Resolution { public int width; public int height; }
    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 unless set inside this assembly; Unity reports the actual size of
        /// the window or display.
        /// </summary>
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => CopyPixels(source, dest);
        public static void Blit(Texture source, RenderTexture dest, Material mat) => CopyPixels(source, dest);
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) => CopyPixels(source, dest);
        /// <summary>
        /// Scale and offset are ignored and the whole source is copied, whereas Unity applies them
        /// to the source coordinates.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) => CopyPixels(source, dest);
        public static void CopyTexture(Texture src, Texture dst) => CopyPixels(src, dst);
        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip) => CopyPixels(src, dst);
        /// <summary>
        /// The DrawTexture overloads draw nothing here, whereas Unity draws the texture into the
        /// given screen rectangle.
        /// </summary>
        public static void DrawTexture(Rect screenRect, Texture texture) { }
        public static void DrawTexture(Rect screenRect, Texture texture, Material mat) { }
        public static void DrawTexture(Rect screenRect, Texture texture, Rect sourceRect, int leftBorder, int rightBorder, int topBorder, int bottomBorder, Color color, Material mat) { }
        // The copy that a blit or CopyTexture makes, sampled to the destination's size (materials are not run).
        private static void CopyPixels(Texture src, Texture dst)
        {
            if (src == null) return;
            if (dst == null) dst = RenderTexture.active;
            if (dst == null || !(src.Pixels() is Color[] sp)) return;
            dst.SetAll(Texture.Resample(sp, src.width, src.height, dst.width, dst.height));
        }
    }

    public static class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) => Clear(clearDepth, clearColor, backgroundColor, 1f);
        /// <summary>
        /// Only the colour of the active render texture is cleared, and depth is ignored. With no
        /// active target nothing happens, whereas Unity clears the screen.
        /// </summary>
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth)
        {
            var rt = RenderTexture.active;
            if (clearColor && rt != null) { var p = new Color[rt.width * rt.height]; for (int i = 0; i < p.Length; i++) p[i] = backgroundColor; rt.SetAll(p); }
        }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Color(Color c) { }
        public static void Flush() { }
    }
}

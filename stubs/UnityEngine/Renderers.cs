// The engine's stand-in (UnityEngine): the Renderer family (MeshRenderer, SkinnedMeshRenderer, LineRenderer, TrailRenderer,
// SpriteRenderer), Light, LOD and LODGroup, Camera (projections computed for real), TextMesh and Font. They hold their data and draw nothing.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        internal Material[] m_materials = new Material[0];
        private bool m_enabled = true;
        internal PropertyStore m_block;
        public bool enabled { get => m_enabled; set => m_enabled = value; }
        /// <summary>
        /// In this stub, visibility is worked out only from enabled and the active hierarchy. In
        /// the engine, isVisible is true only while some camera actually renders the renderer.
        /// </summary>
        public bool isVisible => m_enabled && gameObject != null && gameObject.activeInHierarchy;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public int sortingOrder { get; set; }

        public Material sharedMaterial { get => m_materials.Length > 0 ? m_materials[0] : null; set { if (m_materials.Length == 0) m_materials = new Material[1]; else m_materials = (Material[])m_materials.Clone(); m_materials[0] = value; } }
        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set => m_materials = (Material[])(value ?? new Material[0]).Clone(); }
        // Reading material(s) gives this renderer its own copies, as the engine does.
        public Material material { get { Own(0); return sharedMaterial; } set => sharedMaterial = value; }
        public Material[] materials { get { for (int i = 0; i < m_materials.Length; i++) Own(i); return sharedMaterials; } set => sharedMaterials = value; }
        private void Own(int i)
        {
            if (i >= m_materials.Length || m_materials[i] == null || m_materials[i].m_owner == this) return;
            var m = new Material(m_materials[i]) { name = m_materials[i].name + " (Instance)" };
            m.m_owner = this;
            m_materials = (Material[])m_materials.Clone(); m_materials[i] = m;
        }
        public bool HasPropertyBlock() => m_block != null && m_block.v.Count > 0;
        public void SetPropertyBlock(MaterialPropertyBlock b) => m_block = b == null ? null : b.m_props.Copy();
        /// <summary>
        /// The material index is ignored, so this block replaces the one block shared by every
        /// material. The engine keeps a separate block for each material index.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock b, int materialIndex) => SetPropertyBlock(b);
        public void GetPropertyBlock(MaterialPropertyBlock b) { b.m_props.v.Clear(); if (m_block != null) foreach (var kv in m_block.v) b.m_props.v[kv.Key] = kv.Value; }
        /// <summary>
        /// The material index is ignored here as well, so this reads back the single shared block.
        /// The engine would return the block stored for that index.
        /// </summary>
        public void GetPropertyBlock(MaterialPropertyBlock b, int materialIndex) => GetPropertyBlock(b);

        internal virtual Bounds LocalBounds() { var mf = GetComponent<MeshFilter>(); return mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : new Bounds(); }
        public Bounds localBounds { get => m_localBounds ?? LocalBounds(); set => m_localBounds = value; }
        private Bounds? m_localBounds;
        /// <summary>
        /// The setter stores a value that the getter never reads, so bounds is always recomputed
        /// from localBounds and the transform. In the engine, setting bounds overrides what the
        /// getter returns.
        /// </summary>
        public Bounds bounds { get => WorldBounds(transform, localBounds); set => m_worldBounds = value; }
        private Bounds? m_worldBounds;
        internal static Bounds WorldBounds(Transform t, Bounds local)
        {
            if (t == null) return local;
            var m = t.localToWorldMatrix; Vector3 c = local.center, e = local.extents;
            var b = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
            for (int i = 0; i < 8; i++) b.Encapsulate(m.MultiplyPoint3x4(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return b;
        }
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        public Matrix4x4 worldToLocalMatrix => transform.worldToLocalMatrix;
    }

    public class MeshRenderer : Renderer
    {
    }

    public enum SkinQuality { Auto = 0 }
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public SkinQuality quality { get; set; }
        internal override Bounds LocalBounds() => sharedMesh != null ? sharedMesh.bounds : new Bounds();
        // The mesh as it stands: the stand-in does not pose bones, so the bind pose is baked.
        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null || sharedMesh == null) return;
            mesh.Clear();
            mesh.vertices = sharedMesh.vertices; mesh.normals = sharedMesh.normals; mesh.uv = sharedMesh.uv; mesh.colors = sharedMesh.colors;
            mesh.subMeshCount = sharedMesh.subMeshCount;
            for (int i = 0; i < sharedMesh.subMeshCount; i++) mesh.SetIndices(sharedMesh.GetIndices(i), sharedMesh.GetTopology(i), i);
        }
    }

    public enum LineTextureMode { Stretch }
    public enum LineAlignment { View, TransformZ, Local = 1 }

    public class LineRenderer : Renderer
    {
        private Vector3[] m_positions = new Vector3[0];
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        private float m_startWidth = 1f, m_endWidth = 1f;
        // as in the engine, the widths read back with the multiplier applied
        public float startWidth { get => m_startWidth * widthMultiplier; set => m_startWidth = value; }
        public float endWidth { get => m_endWidth * widthMultiplier; set => m_endWidth = value; }
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = AnimationCurve.Constant(0f, 1f, 1f);
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public bool generateLightingData { get; set; }
        public int positionCount { get => m_positions.Length; set => Array.Resize(ref m_positions, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 p) { if (index < 0 || index >= m_positions.Length) throw new IndexOutOfRangeException("LineRenderer.SetPosition index " + index + " out of bounds"); m_positions[index] = p; }
        public Vector3 GetPosition(int index) => m_positions[index];
        public void SetPositions(Vector3[] p) { if (p == null) return; if (p.Length > m_positions.Length) m_positions = (Vector3[])p.Clone(); else Array.Copy(p, m_positions, p.Length); }
        public int GetPositions(Vector3[] p) { int n = Math.Min(p.Length, m_positions.Length); Array.Copy(m_positions, p, n); return n; }
        internal override Bounds LocalBounds()
        {
            if (m_positions.Length == 0) return new Bounds();
            var b = new Bounds(m_positions[0], Vector3.zero); foreach (var p in m_positions) b.Encapsulate(p);
            b.Expand(Math.Max(startWidth, endWidth));
            return b;
        }
    }

    /// <summary>
    /// Nothing in this stub ever adds to the point list, so a trail records no positions as its
    /// object moves and GetPosition throws for every index. The engine's trail collects points
    /// while emitting.
    /// </summary>
    public class TrailRenderer : Renderer
    {
        private readonly List<Vector3> m_points = new List<Vector3>();
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = AnimationCurve.Constant(0f, 1f, 1f);
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public float minVertexDistance { get; set; } = 0.1f;
        public bool emitting { get; set; } = true;
        public bool autodestruct { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public void Clear() => m_points.Clear();
        public Vector3 GetPosition(int i) => m_points[i];
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public Vector2 size { get; set; } = Vector2.one;
        internal override Bounds LocalBounds() => sprite != null ? sprite.bounds : new Bounds();
    }

    public enum LightType { Spot, Directional, Point, Area, Disc = 4 }
    public enum LightShadows { None, Soft = 2 }
    public enum LightRenderMode { Auto, ForcePixel }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
        public int cullingMask { get; set; } = -1;
        public float bounceIntensity { get; set; } = 1f;
        public Texture cookie { get; set; }
        public float cookieSize { get; set; } = 10f;
        public Flare flare { get; set; }
    }
    public sealed class Flare : Object { }

    [Serializable]
    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers; fadeTransitionWidth = 0f; }
    }

    public class LODGroup : Component
    {
        private LOD[] m_lods = new LOD[0];
        public bool enabled { get; set; } = true;
        public Vector3 localReferencePoint { get; set; }
        public float size { get; set; } = 1f;
        public int lodCount => m_lods.Length;
        public void SetLODs(LOD[] lods) { m_lods = (LOD[])(lods ?? new LOD[0]).Clone(); }
        public LOD[] GetLODs() => (LOD[])m_lods.Clone();
        public void RecalculateBounds()
        {
            Bounds? b = null;
            foreach (var l in m_lods) if (l.renderers != null) foreach (var r in l.renderers) if (r != null) { var rb = r.bounds; if (b == null) b = rb; else { var x = b.Value; x.Encapsulate(rb); b = x; } }
            if (b == null) return;
            localReferencePoint = transform.InverseTransformPoint(b.Value.center);
            var s = b.Value.size; size = Math.Max(s.x, Math.Max(s.y, s.z));
        }
        internal int m_forced = -1;
        public void ForceLOD(int index) => m_forced = index;
    }

    public enum RenderingPath { UsePlayerSettings = -1, VertexLit, Forward }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2 }
    [Flags] public enum DepthTextureMode { None = 0 }

    public class Camera : Behaviour
    {
        public static Camera current { get; internal set; }
        // The first enabled camera tagged "MainCamera"; the game's stand-in may name its camera directly.
        private static Camera s_main;
        public static Camera main
        {
            get { if (s_main != null && s_main.isActiveAndEnabled) return s_main; foreach (var c in Live()) if (c.CompareTag("MainCamera")) return c; return null; }
            internal set => s_main = value;
        }
        private static readonly List<Camera> s_cameras = new List<Camera>();
        public Camera() { s_cameras.Add(this); }
        private static List<Camera> Live() { s_cameras.RemoveAll(c => c.m_destroyed); return s_cameras.FindAll(c => c.isActiveAndEnabled); }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        private float? m_aspect;
        public float aspect { get => m_aspect ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f); set => m_aspect = value; }
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        /// <summary>
        /// UsePlayerSettings always resolves to Forward in this stub. The engine resolves it from
        /// the project's graphics settings, which may name another path.
        /// </summary>
        public RenderingPath actualRenderingPath => renderingPath == RenderingPath.UsePlayerSettings ? RenderingPath.Forward : renderingPath;
        private int TargetW => targetTexture != null ? targetTexture.width : Screen.width;
        private int TargetH => targetTexture != null ? targetTexture.height : Screen.height;
        public Rect pixelRect { get => new Rect(rect.x * TargetW, rect.y * TargetH, rect.width * TargetW, rect.height * TargetH); set => rect = new Rect(value.x / TargetW, value.y / TargetH, value.width / TargetW, value.height / TargetH); }
        public int pixelWidth => (int)pixelRect.width;
        public int pixelHeight => (int)pixelRect.height;


        // Viewport (0..1) and depth along the view from a camera-space point, and back.
        private Vector3 ToViewport(Vector3 world)
        {
            var l = Quaternion.Inverse(transform.rotation) * (world - transform.position);
            float hx, hy;
            if (orthographic) { hy = orthographicSize; hx = hy * aspect; return new Vector3(l.x / hx * 0.5f + 0.5f, l.y / hy * 0.5f + 0.5f, l.z); }
            float tan = (float)Math.Tan(fieldOfView * Mathf.Deg2Rad / 2f);
            float z = Math.Abs(l.z) < 1e-6f ? 1e-6f : l.z;
            hy = z * tan; hx = hy * aspect;
            return new Vector3(l.x / hx * 0.5f + 0.5f, l.y / hy * 0.5f + 0.5f, l.z);
        }
        private Vector3 FromViewport(Vector3 v)
        {
            float hy, hx;
            if (orthographic) { hy = orthographicSize; hx = hy * aspect; }
            else { float tan = (float)Math.Tan(fieldOfView * Mathf.Deg2Rad / 2f); hy = v.z * tan; hx = hy * aspect; }
            var l = new Vector3((v.x - 0.5f) * 2f * hx, (v.y - 0.5f) * 2f * hy, v.z);
            return transform.position + transform.rotation * l;
        }
        private Vector3 ScreenToVp(Vector3 s) { var r = pixelRect; return new Vector3(r.width > 0 ? (s.x - r.x) / r.width : 0f, r.height > 0 ? (s.y - r.y) / r.height : 0f, s.z); }
        private Vector3 VpToScreen(Vector3 v) { var r = pixelRect; return new Vector3(r.x + v.x * r.width, r.y + v.y * r.height, v.z); }
        public Vector3 WorldToViewportPoint(Vector3 p) => ToViewport(p);
        public Vector3 WorldToScreenPoint(Vector3 p) => VpToScreen(ToViewport(p));
        public Vector3 ScreenToWorldPoint(Vector3 s) => FromViewport(ScreenToVp(s));
        public Ray ViewportPointToRay(Vector3 v)
        {
            if (orthographic) return new Ray(FromViewport(new Vector3(v.x, v.y, nearClipPlane)), transform.forward);
            var o = transform.position; var far = FromViewport(new Vector3(v.x, v.y, 1f));
            var d = (far - o).normalized;
            var near = FromViewport(new Vector3(v.x, v.y, nearClipPlane));
            return new Ray(near, d);
        }
        /// <summary>
        /// This method is empty, so nothing is drawn and targetTexture is never written. In the
        /// engine, Render draws the camera's view into its target.
        /// </summary>
        public void Render() { }
    }

    public enum TextAlignment { Left, Center, Right }

    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public sealed class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
        public Material material { get; set; }
        public string[] fontNames { get; set; } = new string[0];
        public int fontSize { get; set; } = 16;
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname) { fontNames = new[] { fontname }, fontSize = size };
        /// <summary>
        /// This stub reports any character that is not a control character as present. The engine
        /// checks the font's own character data.
        /// </summary>
        public bool HasCharacter(char c) => !char.IsControl(c);
    }
}

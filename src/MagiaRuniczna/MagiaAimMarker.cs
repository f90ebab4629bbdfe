/*
 * Builds a small world-space aim marker out of three textured quads (an area circle, a ring and a
 * dot) whose textures are generated in code, all under one root that is created on the first Show
 * and kept across scene loads. Show is meant to be called every frame while aiming: it places the
 * root on the surface, scales it with camera distance and tints it gold or red. Flash starts a
 * 0.45 s expand-and-fade that Tick advances and that ends by calling Hide. Subclasses draw the
 * radius through ShowRadius, HideRadius and TickRadius, which Show, Hide, Flash and Tick call.
 */
using System;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;

namespace MagiaRuniczna;

/// <summary>Znacznik celu LPM: złoty pierścień z pulsującą złotą kropką, budowany
/// z kodu (bez cieni); zniknięcie z krótkim rozbłyskiem.</summary>
internal abstract class MagiaAimMarker
{
    private readonly Color Gold;
    private readonly Color GoldBright;

    private readonly string _owner;
    private readonly string _texPrefix;
    private readonly ManualLogSource _log;

    private GameObject? _root;
    private Transform? _ring;
    private Transform? _dot;
    private Transform? _circle;
    private Material? _ringMat;
    private Material? _dotMat;
    private Material? _circleMat;
    /// <summary>
    /// Once set, Ensure returns false straight away, so the marker stays off for this object's
    /// whole lifetime and the shader lookup is not retried.
    /// </summary>
    private bool _failed;
    /// <summary>
    /// One quad mesh shared by every marker instance; Dispose leaves it alone.
    /// </summary>
    private static Mesh? s_quad;

    /// <summary>
    /// A value of -1 means no flash is running; 0 or more is the number of seconds since Flash.
    /// </summary>
    private float _flashT = -1f;
    /// <summary>
    /// Saved by Show so that Tick's flash scales from the last shown size and radius.
    /// </summary>
    private float _baseSize = 1f;
    private float _radius = 5f;

    protected static readonly Color Red = new(0.95f, 0.35f, 0.30f, 1f);

    protected MagiaAimMarker(string owner, ManualLogSource? log, string texPrefix,
        Color gold, Color goldBright)
    {
        _owner = owner;
        _log = log;
        _texPrefix = texPrefix;
        Gold = gold;
        GoldBright = goldBright;
    }

    protected abstract void ShowRadius(Vector3 point, Vector3 normal, float radius, bool inRange);
    protected abstract void HideRadius();
    protected abstract void TickRadius();

    public void Show(Vector3 point, Vector3 normal, float radius, bool inRange, float cameraDistance)
    {
        // If no transparent shader was found, the whole call does nothing, and that includes the
        // subclass radius.
        if (!Ensure()) return;
        // Cancels a running flash, otherwise Tick would keep overriding the scale and colour set
        // below.
        _flashT = -1f;
        _root!.SetActive(true);
        Place(point, normal);
        // Keeps the marker a similar size on screen: a distance of 100 gives 1.8, 20 gives 0.36
        // and is clamped up to 0.8, and 200 gives 3.6 and is clamped down to 3.0.
        _baseSize = Mathf.Clamp(cameraDistance * 0.018f, 0.8f, 3.0f);
        _radius = radius;

        float t = Time.time;
        // Pulse runs from 0 to 1 and back once per second of game time.
        float pulse = 0.5f + 0.5f * Mathf.Sin(t * Mathf.PI * 2f); // oddech ~1 Hz
        Color tone = inRange ? Gold : Red;

        _ring!.localScale = Vector3.one * _baseSize;
        FxUtil.SetMatColor(_ringMat, WithA(tone, 0.85f));

        // The dot is 22% of the ring and breathes ±15%, so at base 1.8 it swings between about
        // 0.34 and 0.46.
        _dot!.localScale = Vector3.one * (_baseSize * 0.22f * Mathf.Lerp(0.85f, 1.15f, pulse));
        FxUtil.SetMatColor(_dotMat, WithA(inRange ? GoldBright : Red, Mathf.Lerp(0.55f, 1f, pulse)));

        // The built-in circle quad is kept hidden here, and ShowRadius draws the radius instead.
        _circle!.gameObject.SetActive(false);
        MagiaSurfaceCircle.NoteAim(point, normal);
        ShowRadius(point, normal, radius, inRange);
    }

    public void Hide()
    {
        _flashT = -1f;
        HideRadius();
        if (_root != null && _root.activeSelf) _root.SetActive(false);
    }

    public void Flash()
    {
        // Only a marker that is visible can flash; otherwise the call is a no-op.
        if (_root == null || !_root.activeSelf) return;
        _flashT = 0f;
        // The radius disappears at once while the ring and dot play the flash.
        HideRadius();
    }

    public void Tick()
    {
        // Runs on every tick, even when the marker is hidden or no flash is running.
        TickRadius();
        if (_root == null || !_root.activeSelf || _flashT < 0f) return;
        _flashT += Time.deltaTime;
        // k goes from 0 to 1 over 0.45 s; at 0.09 s k is 0.2, the ring is at 1.12 times the base
        // size and its alpha is 0.76.
        float k = Mathf.Clamp01(_flashT / 0.45f);
        float fade = 1f - k;

        _ring!.localScale = Vector3.one * (_baseSize * Mathf.Lerp(1.0f, 1.6f, k));
        FxUtil.SetMatColor(_ringMat, WithA(GoldBright, 0.95f * fade));
        _dot!.localScale = Vector3.one * (_baseSize * 0.22f * Mathf.Lerp(1.2f, 2.2f, k));
        FxUtil.SetMatColor(_dotMat, WithA(GoldBright, fade));
        if (_circle!.gameObject.activeSelf)
        {
            _circle.localScale = Vector3.one * (_radius * 2f * Mathf.Lerp(1.0f, 1.05f, k));
            FxUtil.SetMatColor(_circleMat, WithA(GoldBright, 0.35f * fade));
        }

        // The finished flash hides the marker, and Hide resets _flashT.
        if (k >= 1f) Hide();
    }

    public virtual void Dispose()
    {
        // Hide runs first so the subclass radius is hidden before the root is destroyed.
        Hide();
        if (_root != null) UnityEngine.Object.Destroy(_root);
        _root = null;
        DisposeMaterial(ref _ringMat);
        DisposeMaterial(ref _dotMat);
        DisposeMaterial(ref _circleMat);
    }

    private static void DisposeMaterial(ref Material? material)
    {
        if (material == null) return;
        // The material's texture was made for this marker alone, so it is destroyed along with the
        // material.
        if (material.mainTexture != null) UnityEngine.Object.Destroy(material.mainTexture);
        UnityEngine.Object.Destroy(material);
        material = null;
    }

    private static Color WithA(Color c, float a) { c.a = a; return c; }

    private void Place(Vector3 point, Vector3 normal)
    {
        // A zero-length normal falls back to world up instead of producing a NaN rotation.
        if (normal.sqrMagnitude < 0.001f) normal = Vector3.up;
        normal.Normalize();
        // LookRotation breaks down when up is parallel to forward, so a normal within about 11.5°
        // of vertical (|dot| > 0.98) uses world forward as up.
        Vector3 up = Mathf.Abs(Vector3.Dot(normal, Vector3.up)) > 0.98f
            ? Vector3.forward : Vector3.up;
        // The quads face along +Z, which LookRotation aligns with the normal, and the root sits
        // 0.04 units off the surface.
        _root!.transform.SetPositionAndRotation(point + normal * 0.04f,
            Quaternion.LookRotation(normal, up));
    }

    private bool Ensure()
    {
        if (_root != null) return true;
        if (_failed) return false;
        Shader? shader = FxUtil.FindTransparentShader(out string? path);
        if (shader == null)
        {
            _failed = true;
            _log?.LogWarning("Znacznik celu wyłączony – brak przezroczystego shadera.");
            return false;
        }

        _root = new GameObject(_owner + "_AimMarker");
        // The root survives scene loads, so Dispose is the only place that destroys it.
        UnityEngine.Object.DontDestroyOnLoad(_root);

        // Render queues 3010–3012 and local lifts of 0, 0.01 and 0.02 both stack the layers: the
        // circle at the bottom, then the ring, with the dot on top.
        _circle = MakeQuad("Circle", MakeCircleTexture(256), shader, 3010, 0f, out _circleMat);
        _ring = MakeQuad("Ring", MakeRingTexture(128), shader, 3011, 0.01f, out _ringMat);
        _dot = MakeQuad("Dot", MakeDotTexture(64), shader, 3012, 0.02f, out _dotMat);
        // Stays inactive until Show turns it on.
        _root.SetActive(false);
        _log?.LogInfo("Znacznik celu utworzony, shader: " + path);
        return true;
    }

    private Transform MakeQuad(string name, Texture2D tex, Shader sh, int queue,
        float lift, out Material mat)
    {
        GameObject g = new(name);
        g.transform.SetParent(_root!.transform, false);
        g.transform.localPosition = new Vector3(0f, 0f, lift);
        g.AddComponent<MeshFilter>().sharedMesh = GetQuad();
        Renderer r = g.AddComponent<MeshRenderer>();

        mat = new Material(sh)
        {
            name = _owner + "_Aim" + name,
            renderQueue = queue
        };
        // The texture is assigned only if the shader exposes _MainTex.
        if (mat.HasProperty("_MainTex")) mat.mainTexture = tex;
        r.sharedMaterial = mat;
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;
        r.lightProbeUsage = LightProbeUsage.Off;
        r.reflectionProbeUsage = ReflectionProbeUsage.Off;
        return g.transform;
    }

    private static Mesh GetQuad()
    {
        if (s_quad != null) return s_quad;
        s_quad = new Mesh { name = "MagiaAim_Quad" };
        s_quad.vertices = new[]
        {
            new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
            new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f)
        };
        s_quad.uv = new[]
        {
            new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f)
        };
        s_quad.colors = new[] { Color.white, Color.white, Color.white, Color.white };
        s_quad.normals = new[]
        {
            Vector3.forward, Vector3.forward, Vector3.forward, Vector3.forward
        };
        // Two triangles cover a unit square centred on the origin in the XY plane, with UVs
        // spanning 0..1.
        s_quad.triangles = new[] { 0, 1, 2, 0, 2, 3 };
        s_quad.RecalculateBounds();
        return s_quad;
    }

    private Texture2D NewTex(string name, int size)
    {
        // Mipmaps are on, and Fill regenerates them when it uploads the pixels.
        Texture2D tex = new(size, size, TextureFormat.RGBA32, true)
        {
            name = _texPrefix + name,
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear,
            anisoLevel = 4
        };
        return tex;
    }

    /// <summary>Analitycznie policzona tekstura z płynną (nie ząbkowaną) krawędzią;
    /// cała przezroczystość to kanał alpha.</summary>
    private static void Fill(Texture2D tex, Func<float, float> alphaOfNormalizedRadius)
    {
        int size = tex.width;
        Color32[] px = new Color32[size * size];
        // c is the pixel centre, and r is normalised so it is 1 at the middle of each edge and
        // about 1.41 at the corners; for size 64, c is 31.5.
        float c = (size - 1) * 0.5f;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float dx = x - c, dy = y - c;
                float r = Mathf.Sqrt(dx * dx + dy * dy) / c;
                float a = Mathf.Clamp01(alphaOfNormalizedRadius(r));
                // RGB is always white, so the shape lives only in alpha and the colour comes from
                // the material.
                px[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
            }
        }
        tex.SetPixels32(px);
        // Recalculates the mip levels and keeps the pixels readable.
        tex.Apply(true, false);
    }

    /// <summary>Pierścień w promieniu 0,8 teksturki z lekkim wypełnieniem wewnątrz.</summary>
    private Texture2D MakeRingTexture(int size)
    {
        Texture2D tex = NewTex("_aim_ring", size);
        // One texel in normalised-radius units: 1/64 for size 128.
        float px = 1f / (size * 0.5f);
        // A band of half-width 0.045 around r = 0.8 with a roughly one-texel linear edge (alpha
        // 0.5 exactly at |r − 0.8| = 0.045), over a faint 0.08 fill inside r < 0.78.
        Fill(tex, r =>
            Mathf.Max(Mathf.Clamp01((0.045f - Mathf.Abs(r - 0.80f)) / px + 0.5f),
                      r < 0.78f ? 0.08f : 0f));
        return tex;
    }

    /// <summary>Miękka kropka z lekką poświatą.</summary>
    private Texture2D MakeDotTexture(int size)
    {
        Texture2D tex = NewTex("_aim_dot", size);
        Fill(tex, r =>
        {
            // A solid core out to 0.45, then a quadratic falloff to zero at 0.95; at r = 0.7, t is
            // 0.5 and alpha is 0.25.
            if (r < 0.45f) return 1f;
            float t = Mathf.Clamp01(1f - (r - 0.45f) / 0.50f);
            return t * t;
        });
        return tex;
    }

    /// <summary>Cienka obręcz przy samej krawędzi i lekkie wypełnienie wewnątrz – zasięg AOE.</summary>
    private Texture2D MakeCircleTexture(int size)
    {
        Texture2D tex = NewTex("_aim_circle", size);
        float px = 1f / (size * 0.5f);
        Fill(tex, r =>
        {
            // The rim has half-width 0.008 at r = 0.985, about two texels wide at size 256, while
            // the fill rises with r² to about 0.116 near the rim.
            float edge = Mathf.Clamp01((0.008f - Mathf.Abs(r - 0.985f)) / px + 0.5f);
            float fill = r < 0.985f ? 0.12f * r * r : 0f;
            return Mathf.Max(edge, fill);
        });
        return tex;
    }
}

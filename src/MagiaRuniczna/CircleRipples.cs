/*
 * Draws two expanding ground rings around a point and fades them in and out as a whole. Each tick
 * decides visibility from the on flag, camera distance and radius, and eases a shared fade factor.
 * It builds the line objects on first need. It then either lays the rings flat in an anchor's
 * local space or drapes them over terrain heights taken from a cached raycast grid. The grid is
 * refreshed only when the center, radius or age drifts past a threshold. NaN in the sampled center
 * marks the grid invalid, and switching between deck and world mode reparents the root and
 * invalidates the grid.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;


namespace MagiaRuniczna;

/// <summary>Pierścień fal promieniujących na ziemi.
///
/// Dwa pierścienie rosną od środka do krawędzi w czasie jednego okresu.
/// Wysokość terenu jest próbkowana raycastami wzdłuż szprych. Na pokładzie
/// statku pas liczy się w przestrzeni rodzica.</summary>

internal sealed class CircleRipples
{
    private const int Spokes = 24;
    private const int Samples = 8;
    private const int RingCount = 2;
    private const float Lift = 0.07f;
    /// <summary>
    /// Beyond this camera distance the rings fade out; the check compares squared values, so
    /// against 2025.
    /// </summary>
    private const float MaxCameraDistance = 45f;

    private readonly string _name;
    private readonly float _period;
    private GameObject _root;
    private readonly LineRenderer[] _lr = new LineRenderer[RingCount];
    private readonly Material[] _mat = new Material[RingCount];
    /// <summary>
    /// One row per spoke with Samples + 1 heights, from the center (index 0) out to the rim (index
    /// Samples).
    /// </summary>
    private readonly float[,] _heights = new float[Spokes, Samples + 1];
    private readonly Vector3[] _pts = new Vector3[Spokes];
    /// <summary>
    /// NaN x means there is no valid grid; CenterLag and the stale check both test for it, and deck
    /// changes reset it.
    /// </summary>
    private Vector3 _sampledCenter = new Vector3(float.NaN, 0f, 0f);
    private float _sampledRadius = -1f;
    private float _sampledAt = -999f;
    /// <summary>
    /// Fade factor from 0 to 1, multiplied into every ring's alpha; the root is deactivated once it
    /// is 0.001 or below.
    /// </summary>
    private float _shown;
    /// <summary>
    /// Set when no transparent shader is found; Ensure then returns false on every later call, so
    /// no rings are drawn.
    /// </summary>
    private bool _failed;
    private static int s_mask;
    private Transform _deck;
    internal int Resamples;

    internal CircleRipples(string name, float periodSeconds = 3.2f)
    {
        _name = name;
        // Periods below 0.8 s are raised to 0.8 s.
        _period = Mathf.Max(0.8f, periodSeconds);
    }

    internal void Tick(Vector3 groundCenter, float radius, bool on,
        Color color, float alpha, float width = 0.035f)
    {
        TickCore(groundCenter, null, radius, on, color, alpha, width);
    }

    /// <summary>Wariant na pokładzie: pierścienie w przestrzeni rodzica.</summary>
    internal void TickDeck(Transform anchor, float radius, bool on,
        Color color, float alpha, float width = 0.035f)
    {
        TickCore(anchor.position, anchor, radius, on, color, alpha, width);
    }

    /// <summary>Odległość środka próbkowania od punktu; 0 na pokładzie albo gdy pas ukryty.</summary>
    internal float CenterLag(Vector3 p)
    {
        // Returns 0 when on deck, faded out, not built, inactive or never sampled, so the value
        // only measures world-mode drift between resamples.
        if (_deck != null || _shown <= 0.001f || _root == null || !_root.activeSelf
            || float.IsNaN(_sampledCenter.x))
            return 0f;
        return (_sampledCenter - p).magnitude;
    }

    private void TickCore(Vector3 groundCenter, Transform anchor, float radius,
        bool on, Color color, float alpha, float width)
    {
        bool near = true;
        try
        {
            GameCamera cameraRef = GameCamera.instance;
            if (cameraRef != null)
            {
                near = (cameraRef.transform.position - groundCenter)
                    .sqrMagnitude < MaxCameraDistance * MaxCameraDistance;
            }
        }
        catch (Exception ex) { MagiaLog.Site("MagiaRuniczna/CircleRipples.Tick#1", ex); }
        // Radius must exceed 0.3 m. A failing condition fades the rings toward 0 instead of hiding
        // them at once.
        float want = (on && near && radius > 0.3f) ? 1f : 0f;
        // The step is frame time, capped at 0.1 s, divided by 0.6, so a full fade takes 0.6 s. A
        // 0.5 s hitch moves the fade by only 0.1/0.6 ≈ 0.17.
        _shown = Mathf.MoveTowards(_shown, want, Mathf.Min(Time.deltaTime, 0.1f) / 0.6f);
        if (_shown <= 0.001f)
        {
            if (_root != null && _root.activeSelf) _root.SetActive(false);
            return;
        }
        if (!Ensure()) return;
        if (!_root.activeSelf) _root.SetActive(true);

        // Stocznia: pas leci z obiektem rodzica, wysokość terenu spod
        // statku nie ma tu co robić. Liczy się w przestrzeni rodzica.
        if (anchor != null)
        {
            TickLocal(anchor, radius, color, alpha, width);
            return;
        }
        // Poza pokładem pas wraca do przestrzeni świata.
        if (_deck != null) Undeck();

        // Resample when never sampled, when the center moved over 0.2 m (0.04 squared), when the
        // radius changed over 0.1 m, or when the grid is older than 3 s.
        bool stale = float.IsNaN(_sampledCenter.x)
            || (groundCenter - _sampledCenter).sqrMagnitude > 0.04f
            || Mathf.Abs(radius - _sampledRadius) > 0.1f
            || Time.time - _sampledAt > 3f;
        if (stale)
        {
            Sample(groundCenter, radius);
        }

        for (int r = 0; r < RingCount; r++)
        {
            // Phase in [0,1). Ring r is shifted by r/RingCount, so the two rings run half a period
            // apart.
            float p = Mathf.Repeat(Time.time / _period
                + (float)r / RingCount, 1f);
            float rScale = 0.1f + 0.9f * p;
            for (int i = 0; i < Spokes; i++)
            {
                float angle = i * (Mathf.PI * 2f / Spokes);
                // Maps ring size onto the height grid. At p = 0.5, rScale = 0.55, d = 4.4 and seg
                // = 4, so y lies 40% of the way from height 4 to height 5. The clamp keeps seg + 1
                // at or below Samples when rScale is 1.
                float d = rScale * Samples;
                int seg = Mathf.Clamp(Mathf.FloorToInt(d), 0, Samples - 1);
                float y = Mathf.Lerp(_heights[i, seg], _heights[i, seg + 1],
                    d - seg);
                // Points use the sampled center, not the current one, so the ring trails a moving
                // center until the next resample.
                _pts[i] = new Vector3(
                    _sampledCenter.x + Mathf.Cos(angle) * radius * rScale,
                    y + Lift,
                    _sampledCenter.z + Mathf.Sin(angle) * radius * rScale);
            }
            LineRenderer l = _lr[r];
            l.SetPositions(_pts);
            // Width shrinks from 1.2x to 0.8x as the ring grows. Alpha follows sin(p·π): zero at
            // the start and end of each cycle, highest halfway.
            l.startWidth = l.endWidth = width * Mathf.Lerp(1.2f, 0.8f, p);
            Color c = FxUtil.Shade(color, p);
            c.a = Mathf.Clamp01(alpha) * Mathf.Sin(p * Mathf.PI) * _shown;
            FxUtil.SetMatColor(_mat[r], c);
        }
    }

    /// <summary>Stocznia: pas w przestrzeni rodzica.</summary>
    private void TickLocal(Transform anchor, float radius, Color color,
        float alpha, float width)
    {
        // Reparents only when the anchor changes. Switching to local space and resetting the grid
        // here makes a later return to world mode resample.
        if (_deck != anchor || _root.transform.parent != anchor)
        {
            _root.transform.SetParent(anchor, false);
            _root.transform.localPosition = Vector3.zero;
            _root.transform.localRotation = Quaternion.identity;
            _root.transform.localScale = Vector3.one;
            for (int r = 0; r < RingCount; r++) _lr[r].useWorldSpace = false;
            _deck = anchor;
            _sampledCenter = new Vector3(float.NaN, 0f, 0f);
        }

        // Skala rodzica zmienia długości w metrach na lokalne.
        float scale = Mathf.Max(0.01f, anchor.lossyScale.x);
        for (int r = 0; r < RingCount; r++)
        {
            float p = Mathf.Repeat(Time.time / _period
                + (float)r / RingCount, 1f);
            float rLocal = radius * (0.1f + 0.9f * p) / scale;
            for (int i = 0; i < Spokes; i++)
            {
                ShipJitter.CirclePoint(i, Spokes, rLocal,
                    Lift / scale, out float x, out float y, out float z);
                _pts[i] = new Vector3(x, y, z);
            }
            LineRenderer l = _lr[r];
            l.SetPositions(_pts);
            l.startWidth = l.endWidth = width * Mathf.Lerp(1.2f, 0.8f, p);
            Color c = FxUtil.Shade(color, p);
            c.a = Mathf.Clamp01(alpha) * Mathf.Sin(p * Mathf.PI) * _shown;
            FxUtil.SetMatColor(_mat[r], c);
        }
    }

    private void Undeck()
    {
        if (_root != null)
        {
            // Detaches to the scene root. DontDestroyOnLoad is applied again because the root was
            // living under the anchor.
            _root.transform.SetParent(null, false);
            UnityEngine.Object.DontDestroyOnLoad(_root);
            for (int r = 0; r < RingCount; r++)
                if (_lr[r] != null) _lr[r].useWorldSpace = true;
        }
        _deck = null;
        // Invalidates the grid so the next world tick samples fresh heights.
        _sampledCenter = new Vector3(float.NaN, 0f, 0f);
    }

    internal void Destroy()
    {
        // Materials are separate objects and are destroyed on their own. With _root null, the next
        // visible tick rebuilds everything through Ensure.
        if (_root != null) UnityEngine.Object.Destroy(_root);
        for (int r = 0; r < RingCount; r++)
            if (_mat[r] != null) UnityEngine.Object.Destroy(_mat[r]);
        _root = null;
        _shown = 0f;
    }

    private void Sample(Vector3 center, float radius)
    {
        // The layer mask is built once and shared by all instances; 0 means it is not built yet.
        if (s_mask == 0)
            s_mask = LayerMask.GetMask("Default", "static_solid",
                "Default_small", "piece", "terrain", "vehicle");
        // Rays start 1.5 m above the center and reach 4 m plus the radius downward. Radius 5 gives
        // 9 m, ending 7.5 m below center height.
        float topY = center.y + 1.5f;
        float length = 4f + radius;
        for (int i = 0; i < Spokes; i++)
        {
            float angle = i * (Mathf.PI * 2f / Spokes);
            float lastY = center.y;
            for (int s = 0; s <= Samples; s++)
            {
                float r = radius * (s / (float)Samples);
                Vector3 from = new Vector3(center.x + Mathf.Cos(angle) * r,
                    topY, center.z + Mathf.Sin(angle) * r);
                // On a miss the height repeats the previous sample on the spoke, starting from the
                // center height, so a gap does not drop the ring.
                float y = lastY;
                if (Physics.Raycast(from, Vector3.down, out RaycastHit hit,
                    length, s_mask, QueryTriggerInteraction.Ignore))
                {
                    y = hit.point.y;
                }
                _heights[i, s] = y;
                lastY = y;
            }
        }
        Resamples++; _sampledCenter = center;
        _sampledRadius = radius;
        _sampledAt = Time.time;
    }

    private bool Ensure()
    {
        if (_root != null) return true;
        if (_failed) return false;
        // A fresh root is unparented and in world space, so any deck binding is cleared.
        _deck = null;
        Shader shader = FxUtil.FindTransparentShader(out _);
        if (shader == null)
        {
            _failed = true;
            return false;
        }
        _root = new GameObject("MagiaRipples_" + _name);
        UnityEngine.Object.DontDestroyOnLoad(_root);
        for (int r = 0; r < RingCount; r++)
        {
            GameObject go = new GameObject("Ripple" + r);
            go.transform.SetParent(_root.transform, false);
            LineRenderer l = go.AddComponent<LineRenderer>();
            _mat[r] = new Material(shader)
            {
                name = "MagiaRipple_" + _name,
                renderQueue = 3005,
                hideFlags = HideFlags.HideAndDontSave
            };
            // A white texture leaves the tint set through SetMatColor as the only colour source.
            if (_mat[r].HasProperty("_MainTex"))
                _mat[r].mainTexture = Texture2D.whiteTexture;
            l.sharedMaterial = _mat[r];
            l.useWorldSpace = true;
            // Loop joins the last spoke point to the first, closing the ring of Spokes points.
            l.loop = true;
            l.positionCount = Spokes;
            l.startColor = l.endColor = Color.white;
            l.numCornerVertices = 2;
            l.alignment = LineAlignment.View;
            l.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            l.receiveShadows = false;
            l.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            l.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            _lr[r] = l;
        }
        return true;
    }
}

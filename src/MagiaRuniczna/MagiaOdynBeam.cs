/*
 * Builds a soft vertical light shaft from five LineRenderer bands placed side by side, a central
 * core with two bands on each side. Band heights shrink geometrically away from the centre. All
 * shafts share one lazily created material, and a Pulse component on each shaft's root gently
 * breathes the band widths. Bind registers the on/off setting and a Hugin rotation correction
 * stored on MagiaOdynSite, and On treats an unbound setting as enabled. AlphaAt and BandHeight are
 * pure helpers that SelfTest checks.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace MagiaRuniczna;

internal static class MagiaOdynBeam
{
    internal static ConfigEntry<bool> Cfg;

    internal const float Height = 10f;
    internal const float CoreWidth = 0.22f;
    internal const float BandWidth = 0.14f;
    internal const float Spacing = 0.38f;
    internal const float Step = 0.72f;
    internal const float EmbedBelow = 0.85f;
    internal const int Side = 2;
    internal const int Segs = 10;

    private static Material s_mat;

    internal static float BandHeight(int i)
    {
        // Height × 0.72^|i|: i = ±1 gives 7.2 and ±2 gives 5.184, so the shaft is symmetric around
        // the core.
        return Height * Mathf.Pow(Step, Mathf.Abs(i));
    }

    internal static void Bind(ConfigFile cfg)
    {
        Cfg = cfg.Bind("16 - Sieć Odyna (wygląd, lokalnie)", "OdynSnopSwiatlaV1", true,
            "0.40.554/624: miękki snop światła w górę nad kamieniem runicznym z aktywnym pentagramem " +
            "Sieci Odyna (kolor znaku, widoczny z daleka, bez oświetlania okolicy). Fałsz = bez snopu (tylko u ciebie).");
        // Clamped by the config system to -180..180, default 0.
        MagiaOdynSite.HuginFixCfg = cfg.Bind("16 - Sieć Odyna (wygląd, lokalnie)", "HuginKorektaObrotuV1", 0f,
            new ConfigDescription(
                "0.40.561: awaryjna korekta obrotu Hugina w stopniach (np. 180), gdyby model kruka mimo poprawki " +
                "stał tyłem do gracza, który uruchomił pentagram. Normalnie 0.",
                new AcceptableValueRange<float>(-180f, 180f)));
    }

    /// <summary>
    /// True before Bind runs, so the shaft shows by default.
    /// </summary>
    internal static bool On => Cfg == null || Cfg.Value;

    internal static float AlphaAt(float t, float baseAlpha)
    {
        t = Mathf.Clamp01(t);
        // Falls off faster than linearly: base 0.8 at t 0.5 gives 0.8 × 0.5 × 0.75 = 0.3. The
        // clamp makes every t at or above 1 fully transparent.
        return baseAlpha * (1f - t) * (1f - t * 0.5f);
    }

    internal static GameObject Make(Transform parent, Vector3 basePos, Vector3 sideways, Color c)
    {
        GameObject root = new GameObject("MR_OdynSnop");
        root.transform.SetParent(parent, true);
        root.transform.SetPositionAndRotation(basePos, Quaternion.identity);

        // Created once and shared by every shaft; if no shader in the fallback chain is found, it
        // stays null and is retried on the next Make.
        if (s_mat == null)
        {
            Shader sh = Shader.Find("Particles/Additive")
                ?? Shader.Find("Legacy Shaders/Particles/Additive")
                ?? Shader.Find("Particles/Standard Unlit")
                ?? Shader.Find("Sprites/Default")
                ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended");
            if (sh != null)
            {
                s_mat = new Material(sh) { name = "MR_OdynSnopMat" };
                // The material tint is neutral half-alpha white, so each band's actual colour
                // comes from its gradient.
                if (s_mat.HasProperty("_TintColor")) s_mat.SetColor("_TintColor", new Color(1f, 1f, 1f, 0.5f));
                if (s_mat.HasProperty("_Color")) s_mat.SetColor("_Color", new Color(1f, 1f, 1f, 0.5f));
            }
        }

        // The sideways direction is flattened to horizontal; a vertical or zero input falls back
        // to world right.
        Vector3 side = Vector3.ProjectOnPlane(sideways, Vector3.up);
        if (side.sqrMagnitude < 1e-4f) side = Vector3.right;
        side.Normalize();

        // i runs from -2 to 2: five bands spaced 0.38 apart along side.
        for (int i = -Side; i <= Side; ++i)
        {
            float w = i == 0 ? CoreWidth : BandWidth;
            // Core alpha is 0.42, the inner side bands 0.23 and the outer ones 0.18.
            float alpha = i == 0 ? 0.42f : 0.28f - 0.05f * Mathf.Abs(i);
            Line(root, "Pasmo" + i, side * (i * Spacing), BandHeight(i), w, c, alpha);
        }
        // Added after all bands exist, since Pulse records their widths in its Start.
        root.AddComponent<Pulse>();
        return root;
    }

    private static void Line(GameObject root, string name, Vector3 off, float h, float w, Color c, float a)
    {
        var go = new GameObject(name);
        go.transform.SetParent(root.transform, false);
        go.transform.localPosition = off;

        var lr = go.AddComponent<LineRenderer>();
        // Local space, so moving or parenting the root carries the whole shaft.
        lr.useWorldSpace = false;
        lr.sharedMaterial = s_mat;
        lr.positionCount = Segs;
        /* od głęboko w ziemi do nieba — snop startuje poniżej podstawy, żeby nie została szczelina */
        for (int k = 0; k < Segs; ++k)
        {
            // Ten points evenly from 0.85 below the base up to h; for the core that is a step of
            // about 1.21.
            float t = k / (Segs - 1f);
            lr.SetPosition(k, Vector3.up * (-EmbedBelow + (h + EmbedBelow) * t));
        }
        lr.widthMultiplier = w;
        // Narrow at the base, full width at 18% of the length, tapering to 0.08 at the top.
        lr.widthCurve = new AnimationCurve(
            new Keyframe(0f, 0.4f), new Keyframe(0.18f, 1f),
            new Keyframe(0.55f, 0.8f), new Keyframe(1f, 0.08f));

        Color bright = Color.Lerp(c, Color.white, 0.5f);
        var grad = new Gradient();
        grad.SetKeys(
            new GradientColorKey[]
            {
                new GradientColorKey(bright, 0f), new GradientColorKey(c, 0.25f),
                new GradientColorKey(Color.Lerp(c, Color.white, 0.15f), 0.65f), new GradientColorKey(c, 1f),
            },
            new GradientAlphaKey[]
            {
                new GradientAlphaKey(AlphaAt(0f, a) * 0.7f, 0f), new GradientAlphaKey(AlphaAt(0.15f, a), 0.15f),
                new GradientAlphaKey(AlphaAt(0.4f, a), 0.4f), new GradientAlphaKey(AlphaAt(0.7f, a), 0.7f),
                new GradientAlphaKey(0f, 1f),
            });
        lr.colorGradient = grad;
        lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        lr.receiveShadows = false;
        lr.numCapVertices = 2;
        lr.numCornerVertices = 2;
    }

    internal static bool SelfTest()
    {
        // Exact float equality holds for these inputs because 0.8 × 1 × 1 and Height × 0.72⁰ are
        // computed exactly.
        return AlphaAt(0f, 0.8f) == 0.8f
            && AlphaAt(1f, 0.8f) == 0f
            && AlphaAt(0.5f, 0.8f) < 0.8f && AlphaAt(0.5f, 0.8f) > 0f
            && BandHeight(0) == Height
            && BandHeight(1) < BandHeight(0) && BandHeight(2) < BandHeight(1)
            && BandHeight(-1) == BandHeight(1) && BandHeight(-2) == BandHeight(2)
            && BandHeight(2) > 4f && BandHeight(2) < BandHeight(1);
    }

    /* ---------- ruch ----------
       Tylko oddychanie szerokości wokół wyjściowej, zapamiętanej wartości — bez żadnych relokacji. */
    private sealed class Pulse : MonoBehaviour
    {
        /// <summary>
        /// Parallel arrays: each band's width at Start is the baseline the breathing scales.
        /// </summary>
        private LineRenderer[] _l;
        private float[] _w;
        /// <summary>
        /// Random phase in 0..6 so neighbouring shafts do not pulse in unison.
        /// </summary>
        private float _ph;

        private void Start()
        {
            _l = GetComponentsInChildren<LineRenderer>(true);
            _w = new float[_l.Length];
            for (int i = 0; i < _l.Length; ++i) _w[i] = _l[i].widthMultiplier;
            _ph = UnityEngine.Random.value * 6f;
        }

        private void Update()
        {
            // Null until Start has run.
            if (_l == null) return;
            float t = Time.time * 1.15f + _ph;
            for (int i = 0; i < _l.Length; ++i)
            {
                if (_l[i] == null) continue;
                // The multiplier stays between 0.72 and 1.04 of the recorded width, with each band
                // offset in phase.
                _l[i].widthMultiplier = _w[i] * (0.88f + 0.12f * Mathf.Sin(t + i * 1.9f) + 0.04f * Mathf.Sin(t * 2.6f + i));
            }
        }
    }
}

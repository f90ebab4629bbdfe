using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Żywa poświata rysowania: gdy rysunek już teraz układa się w znak kształtu, wokół dłoni
    /// rysującego pulsuje światło w barwie tego znaku. Kończy się z rysunkiem (Hide).
    /// </summary>
    internal static class MagiaGlyphLive
    {
        /// <summary>
        /// Classification is costly, so the drawn points are read again at most every 0.15 s.
        /// </summary>
        internal const float Every = 0.15f;
        private static float s_next;
        private static GlyphKind s_kind = GlyphKind.None;
        private static GameObject s_aura;
        private static Light s_light;
        private static Player s_owner;

        internal static GlyphKind Kind { get { return s_kind; } }

        internal static void Tick(Player p, List<MagiaGlyphRecognizer.Pt> points, bool active)
        {
            if (!active || p == null || MagiaStarMetalLook.Dedicated()) { Hide(p); return; }
            try
            {
                if (Time.unscaledTime >= s_next)
                {
                    s_next = Time.unscaledTime + Every;
                    MagiaGlyphShape.Result r = MagiaGlyphShape.Classify(points);
                    s_kind = r != null && MagiaGlyphPlace.Accepts(r.Kind) ? r.Kind : GlyphKind.None;
                }
                if (s_kind == GlyphKind.None) { Show(false); return; }
                Ensure(p);
                if (s_light == null) return;
                Color c = MagiaRuneColor.Resolve(MagiaRuneColor.LocalNo, MagiaGlyphArt.ColorOf(s_kind));
                // A slow breath between 0.6 and 1.4, so the aura reads as alive but not flashing.
                float pulse = 1f + 0.4f * Mathf.Sin(Time.unscaledTime * 4f);
                s_light.color = c;
                s_light.intensity = 1.2f * pulse;
                s_light.range = 3f;
                Show(true);
            }
            catch (Exception e) { MagiaLog.Site("MagiaGlyphLive.Tick", e); Hide(p); }
        }

        private static void Ensure(Player p)
        {
            if (s_aura != null && s_owner == p) return;
            DestroyAura();
            s_owner = p;
            s_aura = new GameObject("MR_ZnakPoswiata");
            s_aura.transform.SetParent(p.transform, false);
            // Chest height, a little in front of the player, where the drawing hand is.
            s_aura.transform.localPosition = new Vector3(0f, 1.3f, 0.45f);
            s_light = MagiaGraphics.Track(s_aura.AddComponent<Light>());
            s_light.type = LightType.Point;
            s_light.shadows = LightShadows.None;
            s_light.intensity = 0f;
        }

        private static void Show(bool on)
        {
            if (s_aura != null && s_aura.activeSelf != on) s_aura.SetActive(on);
        }

        private static void DestroyAura()
        {
            if (s_aura != null) UnityEngine.Object.Destroy(s_aura);
            s_aura = null; s_light = null; s_owner = null;
        }

        /// <summary>Ends the aura; safe with a null player or when nothing is shown.</summary>
        internal static void Hide(Player p)
        {
            s_kind = GlyphKind.None;
            s_next = 0f;
            if (s_aura == null) return;
            if (p == null || p == s_owner || s_owner == null) DestroyAura();
        }

        /// <summary>Too few points classify as nothing, and Hide leaves no aura behind.</summary>
        internal static bool Smoke()
        {
            var few = new List<MagiaGlyphRecognizer.Pt> { new MagiaGlyphRecognizer.Pt(0f, 0f, 1) };
            MagiaGlyphShape.Result r = MagiaGlyphShape.Classify(few);
            Hide(null);
            return r != null && r.Kind == GlyphKind.None && s_aura == null && s_kind == GlyphKind.None;
        }
    }
}

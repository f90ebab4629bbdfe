/*
 * Draws a link effect each frame from just in front of a player's chest to a glyph point. It uses
 * four portal-style "comets" gliding along an arc, or, if the portal effect is not ready or fails
 * to build, a ribbon beam with seven sphere motes. Portal readiness is read once, on the first
 * Draw, and a failed comet build switches comets off for good. Draw stamps the current frame, and
 * Watch hides everything once Draw has stopped for more than two frames. Hide only deactivates
 * objects for reuse, while Stop destroys them so the next Draw rebuilds them.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna;

internal static class MagiaOdynLinkFx
{
    private static readonly MagiaBeam.Ribbon s_ribbon = new MagiaBeam.Ribbon();
    private static Transform[] s_motes;
    private static Material s_moteMat;
    private static Transform[] s_comets;
    private static bool s_portalTried;
    private static bool s_portal;
    /// <summary>
    /// Frame of the last Draw, -1 until the first one; Watch compares against it.
    /// </summary>
    private static int s_drawFrame = -1;
    internal const int Motes = 7;

    internal static void Draw(Player p, Vector3 glyph, Color col, float rate)
    {
        try
        {
            if (p == null) return;
            s_drawFrame = Time.frameCount;
            // Start point sits 1.15 above and 0.25 ahead of the player's pivot; the end point sits
            // 0.15 above the glyph.
            Vector3 a = p.transform.position + Vector3.up * 1.15f + p.transform.forward * 0.25f;
            Vector3 b = glyph + Vector3.up * 0.15f;
            // Reported before choosing a branch, so it happens whichever effect is drawn and even
            // if comet building fails.
            MagiaPourPeer.NoteLink(glyph, col, rate);
            if (!s_portalTried)
            {
                s_portalTried = true;
                s_portal = MagiaOdynPortalFx.Ready;
            }
            // A false result from DrawComets falls through to the ribbon in the same frame, so no
            // frame is left blank.
            if (s_portal && DrawComets(a, b, col, rate)) return;
            DrawRibbon(a, b, col, rate);
        }
        catch (Exception e) { MagiaLog.Site("MagiaOdynLinkFx.Draw", e); }
    }

    private static bool DrawComets(Vector3 a, Vector3 b, Color col, float rate)
    {
        // Built lazily; if any Make call fails, that object and all comets built so far are
        // destroyed and s_portal is cleared, so later draws use the ribbon.
        if (s_comets == null)
        {
            s_comets = new Transform[4];
            for (int i = 0; i < s_comets.Length; ++i)
            {
                var go = new GameObject("OdynLaczePortal" + i);
                if (MagiaOdynPortalFx.Make(go.transform, 0.35f, new Color(col.r, col.g, col.b, 1f), world: true) == null)
                {
                    UnityEngine.Object.Destroy(go);
                    DropComets();
                    s_portal = false;
                    return false;
                }
                go.transform.position = a;
                s_comets[i] = go.transform;
            }
        }

        // Comets move at 0.8 of the mote speed for the same rate.
        float speed = MagiaOdynLinkFxRules.MoteSpeed(rate) * 0.8f;
        Vector3 d = b - a;
        // Horizontal vector across the path; falls back to right when the path is near zero length
        // or vertical, where the cross product with up vanishes.
        Vector3 side = Vector3.Cross(d.sqrMagnitude > 0.01f ? d.normalized : Vector3.forward, Vector3.up);
        if (side.sqrMagnitude < 0.01f) side = Vector3.right;
        side.Normalize();
        float t = Time.time;
        Quaternion rot = d.sqrMagnitude > 0.01f ? Quaternion.LookRotation(d.normalized, Vector3.up) : Quaternion.identity;

        for (int i = 0; i < s_comets.Length; ++i)
        {
            Transform comet = s_comets[i];
            if (comet == null) continue;
            float u = MagiaOdynRules.CometU(t, speed, i, s_comets.Length);
            comet.gameObject.SetActive(true);
            // Straight lerp plus a sideways wobble of up to 0.18 and an upward arch that peaks at
            // 0.3 when u is 0.5.
            comet.SetPositionAndRotation(
                Vector3.Lerp(a, b, u) + side * (Mathf.Sin(u * 6.3f + i * 1.9f) * 0.18f)
                + Vector3.up * (Mathf.Sin(u * Mathf.PI) * 0.3f),
                rot);
            // Scale grows from 0.55 at either end to 1.0 mid-path.
            comet.localScale = Vector3.one * (0.55f + 0.45f * Mathf.Sin(u * Mathf.PI));
        }
        return true;
    }

    private static void DropComets()
    {
        if (s_comets == null) return;
        for (int i = 0; i < s_comets.Length; ++i)
            if (s_comets[i] != null) UnityEngine.Object.Destroy(s_comets[i].gameObject);
        s_comets = null;
    }

    private static void DrawRibbon(Vector3 a, Vector3 b, Color col, float rate)
    {
        // Veil is the colour blended 45% toward white at alpha 0.45, a wider, paler sheath around
        // the core.
        var look = new MagiaBeam.RibbonLook
        {
            Core = new Color(col.r, col.g, col.b, 0.95f),
            Veil = new Color(Mathf.Lerp(col.r, 1f, 0.45f), Mathf.Lerp(col.g, 1f, 0.45f), Mathf.Lerp(col.b, 1f, 0.45f), 0.45f),
            Amp = 0.09f, Freq = 9f, Speed = 5f,
            CoreWidth = 0.035f, VeilWidth = 0.11f, TipScale = 0.16f,
            Vine = false
        };
        s_ribbon.Draw("OdynLacze", a, b, look);

        // The colour is used only when the material is first created; it is refreshed at the end
        // of this method.
        EnsureMotes(col);
        float speed = MagiaOdynLinkFxRules.MoteSpeed(rate);
        Vector3 d = b - a;
        Vector3 side = Vector3.Cross(d.sqrMagnitude > 0.01f ? d.normalized : Vector3.forward, Vector3.up);
        if (side.sqrMagnitude < 0.01f) side = Vector3.right;
        side.Normalize();
        float baseT = Time.time;
        for (int i = 0; i < Motes; ++i)
        {
            // Motes are phased i/7 apart along the path and wrap around, so they stay evenly
            // spread.
            float u = MagiaOdynLinkFxRules.MoteU(baseT, speed, i, Motes);
            // The baseT*3 term makes the sideways wobble shimmer over time, not only with
            // position; the arch peaks at 0.35.
            Vector3 pos = Vector3.Lerp(a, b, u)
                + side * (Mathf.Sin(u * 7f + i * 1.7f + baseT * 3f) * 0.16f)
                + Vector3.up * (Mathf.Sin(u * Mathf.PI) * 0.35f);
            Transform m = s_motes[i];
            if (m == null) continue;
            m.gameObject.SetActive(true);
            m.position = pos;
            // Scale runs from 0.05 at the ends to 0.085 mid-path.
            m.localScale = Vector3.one * (0.050f + 0.035f * Mathf.Sin(u * Mathf.PI));
        }
        // One shared material, so this recolours every mote at once.
        if (s_moteMat != null) s_moteMat.color = new Color(col.r, col.g, col.b, 0.90f);
    }

    /// <summary>
    /// Deactivates without destroying; the next Draw reactivates the same objects.
    /// </summary>
    internal static void Hide()
    {
        try
        {
            s_ribbon.Hide();
            if (s_comets != null)
                for (int i = 0; i < s_comets.Length; ++i)
                    if (s_comets[i] != null) s_comets[i].gameObject.SetActive(false);
            if (s_motes != null)
                for (int i = 0; i < s_motes.Length; ++i)
                    if (s_motes[i] != null) s_motes[i].gameObject.SetActive(false);
        }
        catch (Exception e) { MagiaLog.Site("MagiaOdynLinkFx.Hide", e); }
    }

    /// <summary>
    /// Does not reset s_portal or s_portalTried, so a failed portal stays switched off after a
    /// restart.
    /// </summary>
    internal static void Stop()
    {
        try
        {
            s_ribbon.Dispose();
            DropComets();
            if (s_motes != null)
                for (int i = 0; i < s_motes.Length; ++i)
                    if (s_motes[i] != null) UnityEngine.Object.Destroy(s_motes[i].gameObject);
            s_motes = null;
            if (s_moteMat != null) UnityEngine.Object.Destroy(s_moteMat);
            s_moteMat = null;
        }
        catch (Exception e) { MagiaLog.Site("MagiaOdynLinkFx.Stop", e); }
    }

    internal static void Watch()
    {
        // Meant to be polled every frame: if the last Draw was at frame 100, the effect hides at
        // frame 103.
        if ((s_motes != null || s_comets != null) && Time.frameCount - s_drawFrame > 2) Hide();
    }

    private static void EnsureMotes(Color col)
    {
        if (s_motes != null) return;
        s_motes = new Transform[Motes];
        // If neither shader exists, s_moteMat stays null and motes keep the primitive's default
        // material.
        Shader sh = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
        if (sh != null)
        {
            s_moteMat = new Material(sh);
            s_moteMat.color = col;
        }
        for (int i = 0; i < Motes; ++i)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            go.name = "OdynLaczeIskra" + i;
            var col2 = go.GetComponent<Collider>();
            // Disabled as well because Destroy only takes effect at the end of the frame.
            if (col2 != null) { col2.enabled = false; UnityEngine.Object.Destroy(col2); }
            var mr = go.GetComponent<MeshRenderer>();
            if (mr != null)
            {
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                if (s_moteMat != null) mr.sharedMaterial = s_moteMat;
            }
            s_motes[i] = go.transform;
        }
    }
}

internal static class MagiaOdynLinkFxRules
{
    internal static float MoteSpeed(float rate)
    {
        // NaN, zero or negative rates get the minimum speed 0.35.
        if (float.IsNaN(rate) || rate <= 0f) return 0.35f;
        // Linear up to rate 12.5, then capped: rate 6 gives 0.35 + 0.65 × 0.48 = 0.662.
        float norm = Math.Min(1f, rate / 12.5f);
        return 0.35f + 0.65f * norm;
    }

    internal static float MoteU(float t, float speed, int i, int n)
    {
        // Only the fractional part is kept: t 0.25, speed 1, i 3, n 6 gives 0.25 + 0.5 = 0.75. A
        // non-positive n drops the phase offset.
        float u = t * speed + (n > 0 ? (float)i / n : 0f);
        return u - (float)Math.Floor(u);
    }

    /// <summary>
    /// Checks the speed floor and cap, that every mote phase stays in [0,1), and two worked phase
    /// values.
    /// </summary>
    internal static bool SelfTest()
    {
        bool ok = Math.Abs(MoteSpeed(0f) - 0.35f) < 0.0001f
            && Math.Abs(MoteSpeed(12.5f) - 1f) < 0.0001f
            && Math.Abs(MoteSpeed(50f) - 1f) < 0.0001f
            && MoteSpeed(6f) > 0.35f && MoteSpeed(6f) < 1f;
        for (int i = 0; i < MagiaOdynLinkFx.Motes; ++i)
        {
            float u = MoteU(123.4f, 0.8f, i, MagiaOdynLinkFx.Motes);
            ok &= (u >= 0f && u < 1f);
        }
        ok &= Math.Abs(MoteU(0f, 1f, 3, 6) - 0.5f) < 0.0001f;
        ok &= Math.Abs(MoteU(0.25f, 1f, 3, 6) - 0.75f) < 0.0001f;
        return ok;
    }
}

/*
 * Draws a link between two world points each frame: a wavy ribbon with seven sphere motes
 * travelling along it or, when the portal effect is ready at the first draw, four portal comets in
 * place of the ribbon and motes. Draw starts the link just in front of the player's chest.
 * DrawFromTo takes both ends and also draws a brightened core ribbon under either visual. Every
 * draw stores the frame number, so Watch can hide everything once draws stop. Hide only
 * deactivates the objects, while Stop destroys them and a later draw rebuilds them.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    // 955 Pakiet 2: strumień łącza Odyna. Od gracza w stronę celu płynie smuga łuków (MagiaBeam.Ribbon)
    // i kilka iskier biegnących wzdłuż smugi. Celem bywa glif własny, dzierżony przez kogoś w pobliżu,
    // albo cudzy znak widziany stamtąd.
    internal sealed class MagiaOdynLinkStream955
    {
        /// <summary>
        /// Mote count. The loop passes each mote's index and this count to the position rule.
        /// </summary>
        internal const int Motes = 7;
        private readonly string _name;
        /// <summary>
        /// Mote transforms, created lazily by EnsureMotes, all rendering with the one material
        /// below.
        /// </summary>
        private UnityEngine.Transform[] s_motes;
        private UnityEngine.Material s_moteMat;
        private UnityEngine.Transform[] s_comets;   // Pakiet 7: komety portalu zamiast iskier.
        /// <summary>
        /// Set on the first draw and never cleared, even by Stop, so an instance whose portal was
        /// not ready or failed to build keeps using the ribbon path.
        /// </summary>
        private bool s_portalTried;                  // Gotowość portalu sprawdzamy raz, nie co klatkę.
        private bool s_portal;
        /// <summary>
        /// Side, Arc and CometScale shape only the comets, and CoreW, VeilW and Amp only the core
        /// in DrawCore. The plain ribbon and the motes use fixed numbers.
        /// </summary>
        internal float Side = 0.18f;      // postronne odchylenie strumienia od prostej A-B
        internal float Arc = 0.30f;       // wygięcie ku górze w środku drogi
        internal float CometScale = 1f;
        internal float CoreW = 0.05f;
        internal float VeilW = 0.16f;
        internal float Amp = 0.06f;
        /// <summary>
        /// One ribbon object serves both the core, drawn under a suffixed name, and the plain
        /// ribbon, drawn under the bare name.
        /// </summary>
        private readonly MagiaBeam.Ribbon s_ribbon = new MagiaBeam.Ribbon();
        /// <summary>
        /// Frame of the last draw call, -1 before the first one. Watch compares against it.
        /// </summary>
        private int s_drawFrame = -1;

        internal MagiaOdynLinkStream955(string name) { _name = name; }

        // Cel w świecie (glif własny przy dłoni albo cudzy widziany stamtąd) i kolor symbolu źródła.
        internal void Draw(Player p, Vector3 glyph, Color col, float rate)
        {
            try
            {
                if (p == null) return;
                s_drawFrame = Time.frameCount;
                // The start sits 1.15 above and 0.25 in front of the player's origin, so the link
                // leaves from the body rather than the feet.
                Vector3 a = p.transform.position + Vector3.up * 1.15f + p.transform.forward * 0.25f;
                Vector3 b = glyph + Vector3.up * 0.15f;
                // Called before the portal check, so it runs whichever visual is drawn.
                MagiaPourPeer.NoteLink(glyph, col, rate);
                if (!s_portalTried) { s_portalTried = true; s_portal = MagiaOdynPortalFx.Ready; }
                // Pakiet 7 (D955P7.1): komety wzdłuż drogi i smuga się NIE łączą.
                if (s_portal && DrawComets(a, b, col, rate)) { return; }
                // Reached without a portal or when comet creation failed. Unlike DrawFromTo, this
                // path draws no core ribbon.
                DrawRibbon(a, b, col, rate);
            }
            catch (Exception e) { MagiaLog.Site("MagiaOdynLinkFx.Draw", e); }
        }

        // Z A do B z zadanym kolorem (Pakiet 7).
        internal void DrawFromTo(Vector3 a, Vector3 b, Color col, float rate)
        {
            try
            {
                s_drawFrame = Time.frameCount;
                if (!s_portalTried) { s_portalTried = true; s_portal = MagiaOdynPortalFx.Ready; }
                // Komety nie zastępują jądra: jądro rysuje się zawsze, smuga tylko bez portalu.
                bool viaPortal = s_portal && DrawComets(a, b, col, rate);
                DrawCore(a, b, col);
                if (!viaPortal) { DrawRibbon(a, b, col, rate); }
            }
            catch (Exception e) { MagiaLog.Site("MagiaOdynLinkStream955.Draw", e); }
        }

        // Pakiet 7 D955P7.1: cztery chmury portalu płyną z A do B. Zwraca false, gdy obiekt wyszedł
        // pusty (asset nie wrócił) — smuga zostaje.
        private bool DrawComets(Vector3 a, Vector3 b, Color col, float rate)
        {
            // Unity reports destroyed objects as null, so losing one comet makes the whole set be
            // destroyed and rebuilt.
            if (s_comets != null && AnyLost(s_comets)) { DropComets(); }
            if (s_comets == null)
            {
                s_comets = new Transform[4];
                for (int i = 0; i < s_comets.Length; i++)
                {
                    GameObject go = new GameObject(_name + "Portal" + i);
                    if (MagiaOdynPortalFx.Make(go.transform, 0.35f,
                            new Color(col.r, col.g, col.b, 1f), true) == null)
                    {
                        // Asset nie wrócił — sprzątamy i wracamy do smugi.
                        UnityEngine.Object.Destroy(go);
                        // s_comets already holds the comets built earlier in this loop, so they
                        // are destroyed too. Clearing s_portal stops later frames from retrying.
                        DropComets();
                        s_portal = false;
                        return false;
                    }
                    go.transform.position = a;
                    s_comets[i] = go.transform;
                }
            }
            // Comets move at 80% of the speed the motes would use for the same rate.
            float speed = MagiaOdynLinkFxRules.MoteSpeed(rate) * 0.8f;
            Vector3 d = b - a;
            // The sideways axis is horizontal and perpendicular to the path. When the ends nearly
            // coincide (squared distance 0.01 or less), forward stands in for the direction.
            Vector3 side = Vector3.Cross(d.sqrMagnitude > 0.01f ? d.normalized : Vector3.forward, Vector3.up);
            // A vertical path gives a near-zero cross product, so world right is used instead.
            if (side.sqrMagnitude < 0.01f) { side = Vector3.right; }
            side.Normalize();
            float now = Time.time;
            // Komety celują w B.
            Quaternion rot = d.sqrMagnitude > 0.01f
                ? Quaternion.LookRotation(d.normalized, Vector3.up) : Quaternion.identity;
            for (int i = 0; i < s_comets.Length; i++)
            {
                Transform c = s_comets[i];
                if (c == null) { continue; }
                float u = MagiaOdynRules.CometU(now, speed, i, s_comets.Length);
                c.gameObject.SetActive(true);
                // Each comet's position is the straight-line point, plus a sideways sine of
                // amplitude Side, plus an upward bulge Arc·sin(u·π). The bulge is zero at u = 0
                // and u = 1 and full at u = 0.5.
                c.SetPositionAndRotation(Vector3.Lerp(a, b, u)
                    + side * (Mathf.Sin(u * 6.3f + i * 1.9f) * Side)
                    + Vector3.up * (Mathf.Sin(u * Mathf.PI) * Arc), rot);
                // Pośrodku drogi komety rosną, przy końcach maleją (D955P7.1 pkt 5).
                c.localScale = Vector3.one * ((0.55f + 0.45f * Mathf.Sin(u * Mathf.PI)) * CometScale);
            }
            return true;
        }

        // D955P7.1 P3: cienkie, rozjaśnione jądro w kolorze łącza.
        private void DrawCore(Vector3 a, Vector3 b, Color col)
        {
            // Each channel moves 35% toward white, so pure red (1, 0, 0) becomes (1, 0.35, 0.35),
            // fully opaque.
            Color core = new Color(Mathf.Lerp(col.r, 1f, 0.35f), Mathf.Lerp(col.g, 1f, 0.35f),
                Mathf.Lerp(col.b, 1f, 0.35f), 1f);
            MagiaBeam.RibbonLook look = new MagiaBeam.RibbonLook
            {
                Core = core, Veil = new Color(col.r, col.g, col.b, 0.55f),
                Amp = Amp, Freq = 7f, Speed = 5f, CoreWidth = CoreW, VeilWidth = VeilW,
                TipScale = 0.2f, Vine = false
            };
            // The suffix keeps the core separate from the plain ribbon, which the same object
            // draws under the bare name.
            s_ribbon.Draw(_name + "Rdzen", a, b, look);
        }

        /// <summary>
        /// True when any entry is null or already destroyed, false for a null array. Callers use it
        /// to decide whether to rebuild a set.
        /// </summary>
        internal static bool AnyLost(Transform[] a)
        {
            if (a == null) { return false; }
            for (int i = 0; i < a.Length; i++) { if (a[i] == null) { return true; } }
            return false;
        }

        private void DropComets()
        {
            if (s_comets == null) { return; }
            for (int i = 0; i < s_comets.Length; i++)
            {
                if (s_comets[i] != null) { UnityEngine.Object.Destroy(s_comets[i].gameObject); }
            }
            // With the array cleared, the next DrawComets builds a fresh set of four.
            s_comets = null;
        }

        private void DrawRibbon(Vector3 a, Vector3 b, Color col, float rate)
        {
            // Smuga w kolorze łącza z rozjaśnionym welonem.
            MagiaBeam.RibbonLook look = new MagiaBeam.RibbonLook
            {
                Core = new Color(col.r, col.g, col.b, 0.95f),
                Veil = new Color(Mathf.Lerp(col.r, 1f, 0.45f), Mathf.Lerp(col.g, 1f, 0.45f), Mathf.Lerp(col.b, 1f, 0.45f), 0.45f),
                Amp = 0.09f, Freq = 9f, Speed = 5f, CoreWidth = 0.035f, VeilWidth = 0.11f, TipScale = 0.16f, Vine = false
            };
            s_ribbon.Draw(_name, a, b, look);
            // Motes must exist before the loop below indexes s_motes.
            EnsureMotes(col);
            float speed = MagiaOdynLinkFxRules.MoteSpeed(rate);
            Vector3 d = b - a;
            Vector3 side = Vector3.Cross(d.sqrMagnitude > 0.01f ? d.normalized : Vector3.forward, Vector3.up);
            if (side.sqrMagnitude < 0.01f) { side = Vector3.right; }
            side.Normalize();
            float now = Time.time;
            for (int i = 0; i < Motes; i++)
            {
                float u = MagiaOdynLinkFxRules.MoteU(now, speed, i, Motes);
                // The now·3 term makes the motes sway over time independently of their progress u.
                // The sideways amplitude is 0.16 and the upward bulge peaks at 0.35.
                Vector3 p = Vector3.Lerp(a, b, u)
                    + side * (Mathf.Sin(u * 7f + i * 1.7f + now * 3f) * 0.16f)
                    + Vector3.up * (Mathf.Sin(u * Mathf.PI) * 0.35f);
                Transform m = s_motes[i];
                if (m == null) { continue; }
                m.gameObject.SetActive(true);
                m.position = p;
                // Motes grow from 0.05 at the ends to 0.085 at mid-path.
                m.localScale = Vector3.one * (0.05f + 0.035f * Mathf.Sin(u * Mathf.PI));
            }
            // All motes share this one material, so recolouring it each frame recolours every mote
            // at once.
            if (s_moteMat != null) { s_moteMat.color = new Color(col.r, col.g, col.b, 0.9f); }
        }

        /// <summary>
        /// Deactivates the objects but keeps them, and the next draw reactivates them with
        /// SetActive(true).
        /// </summary>
        internal void Hide()
        {
            try
            {
                s_ribbon.Hide();
                if (s_comets != null)
                { for (int i = 0; i < s_comets.Length; i++) { if (s_comets[i] != null) { s_comets[i].gameObject.SetActive(false); } } }
                if (s_motes != null)
                { for (int i = 0; i < s_motes.Length; i++) { if (s_motes[i] != null) { s_motes[i].gameObject.SetActive(false); } } }
            }
            catch (Exception e) { MagiaLog.Site("MagiaOdynLinkFx.Hide", e); }
        }

        /// <summary>
        /// Destroys and clears comets, motes, material and ribbon. s_portalTried stays set, so the
        /// portal is not checked again.
        /// </summary>
        internal void Stop()
        {
            try
            {
                s_ribbon.Dispose();
                if (s_comets != null)
                {
                    for (int i = 0; i < s_comets.Length; i++)
                    { if (s_comets[i] != null) { UnityEngine.Object.Destroy(s_comets[i].gameObject); } }
                }
                s_comets = null;
                if (s_motes != null)
                {
                    for (int i = 0; i < s_motes.Length; i++)
                    { if (s_motes[i] != null) { UnityEngine.Object.Destroy(s_motes[i].gameObject); } }
                }
                s_motes = null;
                if (s_moteMat != null) { UnityEngine.Object.Destroy(s_moteMat); }
                s_moteMat = null;
            }
            catch (Exception e) { MagiaLog.Site("MagiaOdynLinkFx.Stop", e); }
        }

        internal void Watch()
        {
            if (s_motes != null || s_comets != null)
            {
                // If the last draw was at frame 100, a Watch at frame 103 hides the link, while
                // one at frame 102 does not.
                if (Time.frameCount - s_drawFrame > 2) { Hide(); }
            }
        }

        // Pakiet 7 D955P8.1 (b): kolor iskier bierzemy z łącza, nie stały szary dla wszystkich.
        private void EnsureMotes(Color col)
        {
            // A single lost mote makes all survivors be destroyed, and the full set of seven is
            // recreated.
            if (s_motes != null && AnyLost(s_motes))
            {
                for (int i = 0; i < s_motes.Length; i++)
                { if (s_motes[i] != null) { UnityEngine.Object.Destroy(s_motes[i].gameObject); } }
                s_motes = null;
            }
            if (s_motes != null) { return; }
            s_motes = new Transform[Motes];
            // If neither shader is found, no new material is made, and the spheres keep their
            // default material without the link colour.
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            if (shader != null) { s_moteMat = new Material(shader); s_moteMat.color = col; }
            for (int i = 0; i < Motes; i++)
            {
                GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                go.name = "OdynLaczeIskra" + i;
                Collider col0 = go.GetComponent<Collider>();
                // The collider is disabled first because Destroy only takes effect at the end of
                // the frame.
                if (col0 != null) { col0.enabled = false; UnityEngine.Object.Destroy(col0); }
                MeshRenderer mr = go.GetComponent<MeshRenderer>();
                if (mr != null)
                {
                    // Motes neither cast nor receive shadows.
                    mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    mr.receiveShadows = false;
                    if (s_moteMat != null) { mr.sharedMaterial = s_moteMat; }
                }
                s_motes[i] = go.transform;
            }
        }
    }
}

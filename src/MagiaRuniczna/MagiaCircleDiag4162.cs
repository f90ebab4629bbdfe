/*
 * Per-frame input diagnostics for rune circles: Tick samples the use, block and scroll inputs,
 * logs frames slower than 100 ms, and for each throttled attempt calls LogAttempt, which gathers
 * aiming, hover, book, vanilla-precedence and pour state into one log line with a label from Gate.
 * When nothing is aimed, the line also lists active circles and nearby glyph orbs with their pixel
 * distance from screen centre. Every outside call sits in its own try/catch reporting to
 * MagiaLog.Site and falling back to a default, so one failing query does not stop the rest of the
 * line. The four timestamps are the only state and only pace the logging.
 */
using System;
using UnityEngine;
namespace MagiaRuniczna
{
    /// <summary>
    /// Diagnostyka wejścia: loguje próby użycia kręgu (E, PPM, kółko) razem ze
    /// stanem celowania, bramkami i listą pobliskich kręgów oraz znaków.
    /// Diagnostyka czysta — zero rozgałęzienia gameplayu.
    /// </summary>
    internal static class MagiaCircleDiag4162
    {
        /// <summary>
        /// Last log times per attempt type and for slow frames, passed to ShouldLog with 0.25 s
        /// spacing; -999 puts the first stamp far before any unscaled time.
        /// </summary>
        private static float s_lastE = -999f;
        private static float s_lastPpm = -999f;
        private static float s_lastScroll = -999f;
        private static float s_lastSlow = -999f;

        internal static void Tick()
        {
            try
            {
                // Unscaled time keeps throttling and frame timing independent of Time.timeScale.
                float nowT = Time.unscaledTime;
                float dt = Time.unscaledDeltaTime;
                // dt above 0.1 s means a frame longer than 100 ms.
                if (dt > 0.1f && MagiaStarRetry4162Rules.ShouldLog(s_lastSlow, nowT, 0.25f))
                {
                    s_lastSlow = nowT;
                    Write("wolna klatka dt=" + Ms(dt) + "ms");
                }

                Player p = Player.m_localPlayer;
                // Without a local player only slow frames are logged.
                if (p == null) return;

                bool wantUse = false, wantPpm = false, wantScroll = false;
                // Held buttons count as well as fresh presses, so holding a key logs again
                // whenever ShouldLog lets it through.
                try { wantUse = ZInput.GetButtonDown("Use") || ZInput.GetButton("Use")
                       || ZInput.GetButtonDown("JoyUse") || ZInput.GetButton("JoyUse"); }
                catch (Exception ex) { MagiaLog.Site("MagiaCircleDiag4162.Use", ex); }
                try { wantPpm = ZInput.GetButtonDown("Block") || ZInput.GetButton("Block")
                        || ZInput.GetButtonDown("JoyBlock") || ZInput.GetButton("JoyBlock"); }
                catch (Exception ex) { MagiaLog.Site("MagiaCircleDiag4162.Ppm", ex); }
                try
                {
                    float dy = 0f;
                    try { dy = Input.mouseScrollDelta.y; } catch (Exception ex) { MagiaLog.Site("MagiaCircleDiag4162.WheelDelta", ex); }
                    // The wheel axis is read only as a fallback when the scroll delta is below
                    // 0.01.
                    if (Mathf.Abs(dy) < 0.01f)
                        try { dy = Input.GetAxis("Mouse ScrollWheel"); } catch (Exception ex) { MagiaLog.Site("MagiaCircleDiag4162.WheelAxis", ex); }
                    wantScroll = Mathf.Abs(dy) >= 0.01f;
                }
                catch (Exception ex) { MagiaLog.Site("MagiaCircleDiag4162.Scroll", ex); }

                bool book = false;
                try { book = MagiaBookAccess.InHandForInput(p); }
                catch (Exception ex) { MagiaLog.Site("MagiaCircleDiag4162.Book", ex); }

                // E is logged whether or not the book is in hand, so plain interaction attempts
                // show up too; block and scroll need the book or a circle picked this frame.
                if (wantUse && MagiaStarRetry4162Rules.ShouldLog(s_lastE, nowT, 0.25f))
                {
                    s_lastE = nowT;
                    LogAttempt(p, "E", book, dt, nowT, forVanilla: true);
                }
                if (wantPpm && (book || CircleAimHover.HasPickThisFrame()) && MagiaStarRetry4162Rules.ShouldLog(s_lastPpm, nowT, 0.25f))
                {
                    s_lastPpm = nowT;
                    LogAttempt(p, "PPM", book, dt, nowT, forVanilla: false);
                }
                if (wantScroll && (book || CircleAimHover.HasPickThisFrame()) && MagiaStarRetry4162Rules.ShouldLog(s_lastScroll, nowT, 0.25f))
                {
                    s_lastScroll = nowT;
                    LogAttempt(p, "kolko", book, dt, nowT, forVanilla: false);
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaCircleDiag4162.Tick", ex); }
        }

        private static void LogAttempt(Player p, string action, bool book,
            float dt, float now, bool forVanilla)
        {
            // Defaults kept when a query throws: no pickup, hover "none", vanilla not holding, no
            // pick (kind Shelter, id 0, infinite score), nothing pourable.
            bool pickupBlock = false;
            try { pickupBlock = CircleAimHover.HoverIsPickup(p); }
            catch (Exception ex) { MagiaLog.Site("MagiaCircleDiag4162.Pickup", ex); }

            string hover = "none";
            try
            {
                GameObject go = p.GetHoverObject();
                if (go != null)
                {
                    Component iw = go.GetComponentInParent<Interactable>() as Component;
                    hover = (iw != null ? iw.GetType().Name : "GameObject") + "/" + go.name;
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaCircleDiag4162.Hover", ex); }

            bool vanillaHolds = false;
            // Vanilla precedence is queried only for E; other actions print "n/d".
            if (forVanilla)
            {
                try { vanillaHolds = MagiaUseArbiter.VanillaFirst(p); }
                catch (Exception ex) { MagiaLog.Site("MagiaCircleDiag4162.Vanilla", ex); }
            }

            bool pick = false; RuneCircleCore.CircleKind kind = RuneCircleCore.CircleKind.Shelter;
            int id = 0; float score = float.PositiveInfinity;
            try { CircleAimHover.PeekAimed(out pick, out kind, out id, out score); }
            catch (Exception ex) { MagiaLog.Site("MagiaCircleDiag4162.Peek", ex); }

            bool poursNow = false; RuneCircleCore.CircleKind dk; int did;
            try { poursNow = MagiaCirclePour.TryGetPourable(p, out dk, out did); }
            catch (Exception ex) { MagiaLog.Site("MagiaCircleDiag4162.Pour", ex); }
            string gate = Gate(action, book, pickupBlock, vanillaHolds, pick, poursNow, p);

            string near = "";
            // The nearby list is built only when no circle is aimed, so it appears exactly in the
            // lines where aiming found nothing.
            if (!pick)
            {
                try
                {
                    // Falls back to Camera.main when there is no GameCamera instance.
                    Camera camC = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
                    if (camC != null)
                    {
                        // Aktywne kręgi i znaki w pobliżu: pozycja, odległość
                        // i odstęp od środka ekranu w pikselach.
                        var near2 = new System.Text.StringBuilder();
                        RuneCircleCore.ForEachActive(slot =>
                        {
                            // A GlyphY of 0.05 or less counts as unset, and the glyph height is
                            // taken as 1.15 above the circle position instead.
                            float gh = slot.GlyphY > 0.05f ? slot.GlyphY : slot.Pos.y + 1.15f;
                            Vector3 at0 = new Vector3(slot.Pos.x, gh, slot.Pos.z);
                            Vector3 at = MagiaSurfaceCircle.GlyphRemap(at0);
                            Vector3 scT = camC.WorldToScreenPoint(at);
                            // Points behind the camera (z ≤ 0) get -1 instead of a pixel distance.
                            float pd = scT.z > 0f ? Vector2.Distance(new Vector2(scT.x, scT.y), new Vector2(camC.pixelWidth * 0.5f, camC.pixelHeight * 0.5f)) : -1f;
                            // The figure after the slash is 2.2% of the larger screen side, e.g.
                            // 42 px on 1920×1080.
                            near2.Append(" | ").Append(slot.Kind).Append(" id=").Append(slot.Id)
                                .Append(" znak=").Append(at.ToString("F1"))
                                .Append(at != at0 ? " (przeniesiony z " + at0.ToString("F1") + ")" : "")
                                .Append(" odl=").Append(Vector3.Distance(camC.transform.position, at).ToString("0.0"))
                                .Append(" px=").Append(pd.ToString("0"))
                                .Append("/").Append((Mathf.Max(Screen.height, Screen.width) * 0.022f).ToString("0"));
                            return true;
                        });
                        // Orbs are searched scene-wide, then only those with a glyph pivot within
                        // 20 m of the player are listed; behind-camera orbs print "za", and one
                        // whose first glyph is missing or disabled is marked hidden.
                        RuneGlyphOrb[] orbs = UnityEngine.Object.FindObjectsByType<RuneGlyphOrb>(FindObjectsSortMode.None);
                        for (int oi = 0; oi < orbs.Length; oi++)
                        {
                            RuneGlyphOrb o = orbs[oi];
                            if (o == null || o.m_glyphPivot == null) continue;
                            Vector3 op = o.m_glyphPivot.position;
                            if (Vector3.Distance(op, p.transform.position) > 20f) continue;
                            Vector3 os = camC.WorldToScreenPoint(op);
                            bool lit = o.m_glyphs != null && o.m_glyphs.Length > 0 && o.m_glyphs[0] != null && o.m_glyphs[0].enabled;
                            string par = o.transform.parent != null ? o.transform.parent.name : "-";
                            near2.Append(" | ZNAK ").Append(o.Rune).Append(" w ").Append(par)
                                .Append(" poz=").Append(op.ToString("F1"))
                                .Append(" px=").Append(os.z > 0f ? Vector2.Distance(new Vector2(os.x, os.y), new Vector2(camC.pixelWidth * 0.5f, camC.pixelHeight * 0.5f)).ToString("0") : "za")
                                .Append(lit ? "" : " (ukryty)")
                                .Append(" skala=").Append(o.transform.lossyScale.x.ToString("0.00"));
                        }
                        near = " | ekran " + Screen.width + "x" + Screen.height + " kamera " + camC.pixelWidth + "x" + camC.pixelHeight
                            + (near2.Length > 0 ? near2.ToString() : " | brak aktywnych kręgów");
                    }
                }
                catch (Exception ex) { MagiaLog.Site("MagiaCircleDiag4162.Near", ex); }
            }

            // An infinite score means no score and prints "none".
            string aim = pick ? kind + " id=" + id + " score=" + (float.IsInfinity(score) ? "none" : score.ToString("0.#")) : "none";
            Write(action + " book=" + Yn(book) + " pickup=" + Yn(pickupBlock)
                + " hover=" + hover + " vanillaFirst=" + (forVanilla ? Yn(vanillaHolds) : "n/d")
                + " pick=" + Yn(pick) + " aim=" + aim + " gate=" + gate
                + " dt=" + Ms(dt) + "ms" + near);
        }

        /// <summary>
        /// Returns the first blocking reason in a fixed order: pickup hover, vanilla precedence (E
        /// only), no book, glyph placement, no aim, then for E the pour gate and whether a pourable
        /// circle was found. Non-E actions passing every check give "ok-aimed" for "PPM" and
        /// "kolko" and "ok" for any other name.
        /// </summary>
        private static string Gate(string action, bool book, bool pickup,
            bool vanilla, bool pickOk, bool pourOk, Player p)
        {
            if (pickup) return "pickup";
            if (action == "E" && vanilla) return "vanillaFirst";
            if (!book) return "noBook";
            // Stawianie znaku blokuje wejście — bramka celowania dopiero za nim.
            bool place = false; try { place = MagiaGlyphPlace.BlocksInput; }
            catch (Exception ex) { MagiaLog.Site("MagiaCircleDiag4162.Place", ex); }
            if (place) return "placeHoldsE";
            if (!pickOk) return "noAim";
            if (action == "E")
            {
                bool gate = false; try { gate = MagiaPourGate.Allowed(p); }
                catch (Exception ex) { MagiaLog.Site("MagiaCircleDiag4162.PourGate", ex); }
                if (!gate) return "pourGate";
                // pourOk comes from TryGetPourable in LogAttempt, so an E attempt past the gate
                // splits into a found or rejected pour.
                return pourOk ? "ok-pour" : "pourReject";
            }
            return action == "PPM" ? "ok-aimed" : action == "kolko" ? "ok-aimed" : "ok";
        }

        /// <summary>
        /// Lines get a "[4162]" prefix; if the plugin log is null the line is dropped.
        /// </summary>
        private static void Write(string line)
        {
            try { MagiaRunicznaPlugin.Log?.LogInfo("[4162] " + line); }
            catch (Exception ex) { MagiaLog.Site("MagiaCircleDiag4162.Write", ex); }
        }

        private static string Yn(bool v) { return v ? "yes" : "no"; }
        /// <summary>
        /// Converts seconds to milliseconds with one decimal, e.g. 0.0166 gives "16.6".
        /// </summary>
        private static string Ms(float dt) { return (dt * 1000f).ToString("0.0"); }
    }
}

/*
 * Adds a freehand trail editor to the large minimap. Each frame, Tick reads the mouse over the
 * large map image and turns cursor positions into world coordinates. It builds a live stroke,
 * commits it through MagiaTrailNet as an append or a new trail when the button is released, erases
 * with the right button and undoes with Ctrl+Z. DrawGui draws an IMGUI panel for style, colour,
 * width, fill and naming, and records the screen rectangles it covers. Tick and the Harmony
 * prefixes read those rectangles to tell panel clicks from map clicks. Apply must run for the
 * prefixes to exist, and preferences are read lazily and written back on every change.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MagiaRuniczna
{
    internal static class MagiaTrailEditor
    {
        /// <summary>
        /// While false, Tick returns before any drawing, erasing or undo handling, so only the
        /// panel button is live.
        /// </summary>
        internal static bool Open;
        internal static byte Style;       // 0 linia 1 przerywana 2 kropki 3 strzałka
        /// <summary>
        /// Index into TrailRules.Colors; ReadPrefs clamps it to the palette range.
        /// </summary>
        internal static byte Color;
        /// <summary>
        /// Points of the stroke being drawn, in world X/Z. It is created in Begin and set to null
        /// in EndStroke. LiveStyle, LiveColor and LiveWidth are snapshots taken in Begin, and
        /// EndStroke commits with them, so panel changes mid-stroke do not affect the stroke.
        /// </summary>
        internal static List<TrailPt> Live;
        internal static byte LiveStyle, LiveColor, LiveWidth;
        /// <summary>
        /// Bumped on every change to Live: on begin, on each added point and when the stroke ends.
        /// </summary>
        internal static int LiveVersion;
        /// <summary>
        /// s_prefsRead makes ReadPrefs run once; s_sliderDrag keeps the width slider captured
        /// between mouse-down and mouse-up.
        /// </summary>
        private static bool s_drawing, s_erasing, s_prefsRead, s_sliderDrag;
        /// <summary>
        /// Starts far outside any map rect so the distance test in Tick lets the first erase step
        /// through at once.
        /// </summary>
        private static Vector2 s_lastLocal, s_eraseLocal = new Vector2(-1e6f, -1e6f);
        private static float s_eraseAt;
        /// <summary>
        /// s_appendKey, s_append, s_appendPrev and s_appendRev record the trail being extended, its
        /// point count and its revision at Begin. EndStroke appends only if both still match.
        /// </summary>
        private static TrailKey s_appendKey;
        private static bool s_append;
        private static int s_appendPrev;
        private static ushort s_appendRev;
        private static float s_liveLen;     // na bieżąco liczona długość kreski
        /// <summary>
        /// Length of the trail being extended, measured once in Begin; LengthText adds it to
        /// s_liveLen.
        /// </summary>
        private static float s_appendLen;
        /// <summary>
        /// Copy of s_append that stays set for LengthText during the stroke.
        /// </summary>
        private static bool s_liveAppend;

        /// <summary>
        /// Currently selected closed area by key. s_hasArea says whether a selection exists, and
        /// s_areaName is the editable name buffer shown in the text field.
        /// </summary>
        private static TrailKey s_area;
        private static bool s_hasArea;
        private static string s_areaName = "";
        private static int s_areaVer = -1;

        internal static byte Width = 5;       // 4–16, ta sama dla wszystkich styli
        internal static bool Fill = true;     // wypełnienie obszaru domkniętego
        internal static int Closes;           // domknięte kreski
        internal static int Labels;           // nadane nazwy
        internal static int FillToggles;      // przełączenia wypełnienia

        /// <summary>
        /// Undo history. Push caps it at 50 entries by dropping the oldest, and Tick clears it
        /// whenever the minimap instance changes or disappears.
        /// </summary>
        private static readonly List<UndoEntry> s_undo = new List<UndoEntry>();
        /// <summary>
        /// For point edits, Expect is the point count after the edit, Prev the count before it (0
        /// for a new stroke) and Rev the revision expected after it. For Meta entries, Rev is the
        /// expected MetaRev, and PrevFlags and PrevLabel are what undo restores.
        /// </summary>
        private struct UndoEntry { public TrailKey Key; public int Expect, Prev; public ushort Rev; public bool Meta; public byte PrevFlags; public string PrevLabel; }
        private static float s_msgUntil;
        private static string s_msg = "";
        /// <summary>
        /// Source of random stroke ids for new trails.
        /// </summary>
        private static readonly System.Random s_rnd = new System.Random();
        /// <summary>
        /// Minimap for which the overlays were built; s_gl is the large-map overlay and s_gs the
        /// small-map one.
        /// </summary>
        private static Minimap s_map;
        private static MagiaTrailGraphic s_gl, s_gs;
        /// <summary>
        /// Counters only incremented here: committed strokes, erase calls, undos and successfully
        /// patched methods.
        /// </summary>
        internal static int Strokes, Erases, Undos, Patched;

        internal static float TextureSize(Minimap mm) { return mm != null ? mm.m_textureSize : 0f; }

        /// <summary>
        /// True only when the large map root exists and is active; every editing path depends on
        /// this.
        /// </summary>
        private static bool LargeOpen(Minimap mm)
        {
            return mm != null && mm.m_largeRoot != null && mm.m_largeRoot.activeSelf;
        }

        /// <summary>
        /// Reads preferences at most once. Style is clamped to 0–3, Color to the palette and Width
        /// through ClampWidth, and Fill defaults to on. On an exception the flag is already set, so
        /// no retry happens.
        /// </summary>
        private static void ReadPrefs()
        {
            if (s_prefsRead) return;
            s_prefsRead = true;
            try
            {
                Style = (byte)Mathf.Clamp(PlayerPrefs.GetInt("MR_SzlakiStyl", 0), 0, 3);
                Color = (byte)Mathf.Clamp(PlayerPrefs.GetInt("MR_SzlakiKolor", 0), 0, TrailRules.Colors.Length - 1);
                Width = TrailRules.ClampWidth(PlayerPrefs.GetInt("MR_SzlakiGrubosc", 5));
                Fill = PlayerPrefs.GetInt("MR_SzlakiWypelnienie", 1) != 0;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaTrailEditor.Prefs", ex); }
        }

        /// <summary>
        /// Called on every panel change so the next session starts with the same settings.
        /// </summary>
        private static void WritePrefs()
        {
            try { PlayerPrefs.SetInt("MR_SzlakiStyl", Style); PlayerPrefs.SetInt("MR_SzlakiKolor", Color); PlayerPrefs.SetInt("MR_SzlakiGrubosc", Width); PlayerPrefs.SetInt("MR_SzlakiWypelnienie", Fill ? 1 : 0); }
            catch (Exception ex) { MagiaLog.Site("MagiaTrailEditor.WritePrefs", ex); }
        }

        /// <summary>
        /// Message shown by DrawGui for 2.5 seconds of unscaled time, so the countdown ignores the
        /// game's time scale.
        /// </summary>
        private static void Say(string m) { s_msg = m; s_msgUntil = Time.unscaledTime + 2.5f; }

        // ---------------- Rysowanie i gumka ----------------

        internal static void Tick()
        {
            // Network ticking runs on every call, even when there is no minimap or the editor is
            // closed.
            MagiaTrailNet.Tick();
            Minimap mm = Minimap.instance;
            // Without a minimap, all references to the old overlays and the undo history are
            // dropped; undo keys would refer to a map that no longer exists.
            if (mm == null) { s_map = null; s_gs = null; s_gl = null; s_undo.Clear(); return; }
            // Overlays are rebuilt when a new minimap instance appears or either overlay is
            // missing. Undo is cleared at the same point.
            if (s_map != mm || s_gl == null || s_gs == null)
            {
                s_map = mm;
                s_undo.Clear();
                s_gl = Make(mm.m_mapImageLarge, true);
                s_gs = Make(mm.m_mapImageSmall, false);
            }
            // Closing the large map, or having no local player, closes the editor. It also clears
            // the panel rects so BlockMap stops blocking map clicks at a stale position.
            if (!LargeOpen(mm) || Player.m_localPlayer == null) { if (Open) Close(); s_guiRects.Clear(); return; }
            // Runs before the Open check so the panel shows stored settings on its first draw.
            ReadPrefs();
            if (!Open) return;
            // While any map text input is focused, a live stroke is discarded uncommitted and no
            // new input is processed.
            if (Minimap.InTextInput()) { EndStroke(false); return; }

            RectTransform rt = mm.m_mapImageLarge.rectTransform;
            Vector2 mouse = Input.mousePosition;
            // A press counts as a map press only if the map itself (or a pin) is under the cursor
            // and no panel rect covers that point.
            bool over = OverMap(mm, mouse) && !OverGui(mouse);

            // Ctrl+Z cofa ostatnią kreskę – tylko z otwartą mapą i poza polem tekstowym
            if (!MagiaTextEntry.Active && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) && Input.GetKeyDown(KeyCode.Z))
                UndoLast();

            Vector2 lp;
            // If the cursor cannot be projected into the map rect, the current stroke is committed
            // and nothing else happens this frame.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, mouse, null, out lp)) { EndStroke(true); return; }
            // World units per local map unit; it scales the on-screen thresholds below (snap,
            // erase radius) into world distances at the current zoom.
            float wpu = WorldPerUnit(mm);

            // Świat kursora
            TrailPt w = LocalToWorld(mm, lp);

            // A stroke can start only over the map and never while the eraser is active.
            if (Input.GetMouseButtonDown(0) && over && !s_erasing) Begin(w, lp, wpu);
            if (s_drawing)
            {
                // Holding the left button extends the stroke, and releasing it commits through
                // EndStroke(true).
                if (Input.GetMouseButton(0))
                {
                    // A point is added only after the cursor moves at least 2 local units, and at
                    // most 6000 points are kept. At 3 world units per local unit this gives a
                    // spacing of about 6 world units. s_liveLen accumulates the world distance
                    // from the previous point.
                    if ((lp - s_lastLocal).magnitude >= 2f && Live.Count < 6000)
                    {
                        TrailPt prev = Live[Live.Count - 1];
                        s_liveLen += TrailRules.Dist(prev, w);
                        Live.Add(w);
                        s_lastLocal = lp;
                        LiveVersion++;
                    }
                }
                else EndStroke(true);
            }

            // Erasing starts only with a fresh right-button press over the map and then continues
            // while the button is held, even off the map. It is always off while drawing.
            s_erasing = !s_drawing && Input.GetMouseButton(1) && (s_erasing || (Input.GetMouseButtonDown(1) && over));
            if (s_erasing)
            {
                // Erasing is rate-limited to once per 0.1 s unless the cursor moved 4 local units.
                // The radius is 8 local units converted to world units.
                if (Time.unscaledTime >= s_eraseAt || (lp - s_eraseLocal).magnitude >= 4f)
                {
                    s_eraseAt = Time.unscaledTime + 0.1f;
                    s_eraseLocal = lp;
                    EraseAt(w.X, w.Z, 8f * wpu);
                }
            }

        }

        /// <summary>
        /// Rendered under the panel controls; SelfTest562 checks that these lines plus one message
        /// line fit in four lines.
        /// </summary>
        internal static readonly string[] HintLines = {
            "LPM – rysuj, przy końcu szlaku – dalej",
            "PPM – gumka   ·   Ctrl+Z – cofnij",
            "Koniec przy początku – obszar (klik – wybór)",
        };

        /// <summary>
        /// Builds a full-size overlay child under the given map image and returns null if there is
        /// no image. A previous child with the same name is destroyed first so rebuilding never
        /// stacks overlays. The overlay is made the first sibling, so the image's other children
        /// draw over it. It is not a raycast target, so it never catches clicks.
        /// </summary>
        private static MagiaTrailGraphic Make(RawImage img, bool large)
        {
            if (img == null) return null;
            Transform old = img.transform.Find(large ? "MR_SzlakiDuza" : "MR_SzlakiMala");
            if (old != null) UnityEngine.Object.Destroy(old.gameObject);
            GameObject go = new GameObject(large ? "MR_SzlakiDuza" : "MR_SzlakiMala", typeof(RectTransform));
            go.transform.SetParent(img.transform, false);
            go.transform.SetAsFirstSibling();
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.pivot = Vector2.zero;
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
            MagiaTrailGraphic g = go.AddComponent<MagiaTrailGraphic>();
            g.Large = large;
            g.raycastTarget = false;
            return g;
        }

        /// <summary>
        /// Example: uvRect width 0.1, texture 2048, pixel size 12 and a rect 800 wide give
        /// 0.1·2048·12/800 = 3.072 world units per local unit. A zero-width rect returns 1.
        /// </summary>
        internal static float WorldPerUnit(Minimap mm)
        {
            Rect r = mm.m_mapImageLarge.rectTransform.rect;
            return r.width > 0f ? mm.m_mapImageLarge.uvRect.width * mm.m_textureSize * mm.m_pixelSize / r.width : 1f;
        }

        /// <summary>
        /// The local point is turned into a 0–1 fraction of the rect, then into a UV inside uvRect,
        /// then into texture pixels centred on the texture middle, then scaled by pixel size.
        /// Example: u = 0.75, ts = 2048 and pixel size 12 give (1536 − 1024)·12 = 6144 world X.
        /// </summary>
        internal static TrailPt LocalToWorld(Minimap mm, Vector2 lp)
        {
            Rect r = mm.m_mapImageLarge.rectTransform.rect;
            Rect uv = mm.m_mapImageLarge.uvRect;
            float fx = (lp.x - r.xMin) / r.width, fy = (lp.y - r.yMin) / r.height;
            float u = uv.xMin + fx * uv.width, v = uv.yMin + fy * uv.height;
            float ts = mm.m_textureSize;
            return new TrailPt((u * ts - ts / 2f) * mm.m_pixelSize, (v * ts - ts / 2f) * mm.m_pixelSize);
        }

        // Kursor nad mapą – trafienie UI liczy się tylko wtedy, gdy jest samą
        // mapą albo jej pinem lub nazwą pinu.
        private static bool OverMap(Minimap mm, Vector2 mouse)
        {
            RectTransform rt = mm.m_mapImageLarge.rectTransform;
            if (!RectTransformUtility.RectangleContainsScreenPoint(rt, mouse, null)) return false;
            EventSystem es = EventSystem.current;
            // With no event system, the rect test alone decides.
            if (es == null) return true;
            s_hits.Clear();
            es.RaycastAll(new PointerEventData(es) { position = mouse }, s_hits);
            if (s_hits.Count == 0) return true;
            // Only the topmost raycast hit is judged; anything that is not the map, a pin or a pin
            // name means the cursor is over other UI.
            Transform ht = s_hits[0].gameObject != null ? s_hits[0].gameObject.transform : null;
            if (ht == null) return true;
            if (ht.IsChildOf(rt) ||
                (mm.m_pinRootLarge != null && ht.IsChildOf(mm.m_pinRootLarge)) ||
                (mm.m_pinNameRootLarge != null && ht.IsChildOf(mm.m_pinNameRootLarge))) return true;
            return false;
        }

        // Obszary GUI w układzie IMGUI (Y w dół).
        private static readonly List<Rect> s_guiRects = new List<Rect>();
        /// <summary>
        /// s_hits and s_erase are reused buffers cleared before each use.
        /// </summary>
        private static readonly List<RaycastResult> s_hits = new List<RaycastResult>();
        private static readonly List<TrailKey> s_erase = new List<TrailKey>();

        private static bool OverGui(Vector2 mouse)
        {
            // Input.mousePosition has Y up while the recorded IMGUI rects have Y down, so Y is
            // flipped before testing.
            Vector2 p = new Vector2(mouse.x, Screen.height - mouse.y);
            foreach (Rect r in s_guiRects) if (r.Contains(p)) return true;
            return false;
        }

        // Przeciągnięcie mapy zabrałoby mu pin albo skasowało go PPM.
        internal static bool BlockMap()
        {
            // Blocks the game's own map click handling while the editor is open or the cursor is
            // over the panel. Any exception yields false, which leaves game input unblocked.
            try
            {
                Minimap mm = Minimap.instance;
                if (mm == null || !LargeOpen(mm)) return false;
                return Open || OverGui(Input.mousePosition);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaTrailEditor#L151", ex); return false; }
        }

        /// <summary>
        /// Harmony prefix; returning false skips the original Minimap method.
        /// </summary>
        private static bool PreBlock() { return !BlockMap(); }

        internal static void Apply(Harmony h)
        {
            // Rysowanie i gumka robią własny Raycast – puszczenie zdarzenia do
            // gry postawiłoby pin i skasowało go PPM.
            foreach (string mName in new[] { "OnMapLeftDown", "OnMapLeftUp", "RemovePinUnderPointer" })
            {
                try
                {
                    System.Reflection.MethodInfo m = AccessTools.Method(typeof(Minimap), mName);
                    // A missing method is logged and skipped, and Patched counts only methods
                    // actually patched.
                    if (m == null) { MagiaRunicznaPlugin.Log?.LogWarning("Szlaki: brak Minimap." + mName); continue; }
                    h.Patch(m, prefix: new HarmonyMethod(typeof(MagiaTrailEditor), nameof(PreBlock)));
                    Patched++;
                }
                catch (Exception ex) { MagiaLog.Site("MagiaTrailEditor.Apply." + mName, ex); }
            }
            // Network patches are applied after the three input prefixes.
            MagiaTrailNet.Apply(h);
        }

        /// <summary>
        /// Starts a stroke. If a trail end lies within 12 local units of the cursor, the stroke
        /// begins exactly at that endpoint. Otherwise it begins at the cursor.
        /// </summary>
        private static void Begin(TrailPt w, Vector2 lp, float wpu)
        {
            s_drawing = true;
            s_append = false;
            Live = new List<TrailPt>();
            LiveStyle = Style; LiveColor = Color; LiveWidth = Width;
            long me = MagiaTrailNet.Me();
            // Przyciąganie do najbliższego końca szlaku, a przy remisie do własnego.
            float bestD = float.MaxValue;
            TrailData snap = null;
            int snapEnd = 0;
            foreach (TrailData t in MagiaTrailNet.Store.All.Values)
            {
                // NearEnd reports which end was hit (1 is the last point, judging by the use
                // below) and its distance. A candidate wins if it is closer by more than 0.01, or
                // ties within 0.01 and belongs to the local player.
                float d2; int end = TrailRules.NearEnd(t.Pts, w.X, w.Z, 12f * wpu, out d2);
                if (end != 0 && (d2 < bestD - 0.01f || (Mathf.Abs(d2 - bestD) <= 0.01f && t.Owner == me)))
                { bestD = d2; snap = t; snapEnd = end; }
            }
            if (snap != null)
            {
                TrailPt e = snapEnd == 1 ? snap.Pts[snap.Pts.Count - 1] : snap.Pts[0];
                Live.Add(e);
                // Appending needs a snap to the last point, edit rights and an identical style,
                // colour and width. Snapping to the first point, or a different look, starts a
                // separate trail from that endpoint.
                if (snapEnd == 1 && TrailRules.CanEdit(snap.Owner, me) && snap.SameLook(Style, Color, Width))
                {
                    s_append = true; s_appendKey = snap.Key; s_appendPrev = snap.Pts.Count; s_appendRev = snap.Rev;
                }
            }
            else Live.Add(w);
            // After a snap, the cursor position is added as a second point when it is more than
            // 0.01 away, so the stroke starts with a visible segment.
            if (Live.Count == 1 && TrailRules.Dist(Live[0], w) > 0.01f) Live.Add(w);
            s_liveLen = Live.Count > 1 ? TrailRules.Dist(Live[0], Live[1]) : 0f;
            s_liveAppend = s_append;
            TrailData ap;
            // Measured here only when appending; otherwise 0, which LengthText ignores.
            s_appendLen = s_append && MagiaTrailNet.Store.All.TryGetValue(s_appendKey, out ap) ? TrailRules.Length(ap.Pts) : 0f;
            s_lastLocal = lp;
            LiveVersion++;
        }

        /// <summary>
        /// Ends the stroke in a fixed order. It clears the live state first so the overlay stops
        /// showing it. Only then, and only if commit is true, does it try an append, then a new
        /// trail.
        /// </summary>
        private static void EndStroke(bool commit)
        {
            if (!s_drawing) return;
            s_drawing = false;
            List<TrailPt> raw = Live;
            Live = null;
            LiveVersion++;
            // A cancelled stroke, an empty one or a missing minimap leaves nothing behind.
            if (!commit || raw == null || raw.Count < 1 || Minimap.instance == null) return;
            float wpu = WorldPerUnit(Minimap.instance);
            // Fewer than two points, or less than 3 local units of length, is treated as a click.
            // It selects the closed area under the last point instead of drawing.
            if (raw.Count < 2 || TrailRules.Length(raw) < 3f * wpu) { PickArea(raw[raw.Count - 1]); return; }
            List<TrailPt> pts = TrailRules.Prepare(raw, wpu);
            if (pts.Count < 2) return;
            long me = MagiaTrailNet.Me();
            // Without a local identity nothing is committed.
            if (me == 0) return;
            // Join radius for closing a loop, 14 local units converted to world units.
            float joinR = 14f * wpu;

            TrailData tgt;
            // Appending goes ahead only if the target still has the point count and revision
            // recorded in Begin. Any change in between makes the stroke fall through to a new
            // trail.
            if (s_append && MagiaTrailNet.Store.All.TryGetValue(s_appendKey, out tgt)
                && tgt.Pts.Count == s_appendPrev && tgt.Rev == s_appendRev)
            {
                // Closing is tried against the target trail's first point, and only for a trail
                // that is not already closed. The combined length of trail and stroke is passed
                // along.
                bool closes = !tgt.Closed && TrailRules.TryClose(pts, tgt.Pts[0], joinR,
                    TrailRules.Length(tgt.Pts) + TrailRules.Length(pts));
                List<TrailPt> merged = TrailRules.Appended(tgt.Pts, pts);
                // The merged trail must stay within 2000 points and actually grow; otherwise the
                // stroke becomes a new trail below.
                if (merged.Count <= 2000 && merged.Count > tgt.Pts.Count)
                {
                    MagiaTrailNet.Append(s_appendKey, pts);
                    // The undo entry expects the merged count and the next revision, and restores
                    // the count recorded at Begin.
                    Push(new UndoEntry { Key = s_appendKey, Expect = merged.Count, Prev = s_appendPrev, Rev = (ushort)(s_appendRev + 1) });
                    Strokes++;
                    if (closes && TrailRules.IsClosed(merged)) { Closed(s_appendKey, tgt.Label); }
                    return;
                }
            }

            // Each owner may hold at most 400 trails; past that the stroke is dropped with a
            // message.
            if (MagiaTrailNet.Store.CountOf(me) >= 400) { Say("Limit szlaków: " + 400); return; }
            bool close = TrailRules.TryClose(pts, pts[0], joinR, TrailRules.Length(pts)) && TrailRules.IsClosed(pts);
            // Next's upper bound is exclusive, so ids run from 1 to int.MaxValue − 1 and are never
            // 0.
            uint stroke = (uint)s_rnd.Next(1, int.MaxValue);
            // The flag byte is 0 when fill is on and 1 when off, the same encoding the fill button
            // uses for selected areas.
            MagiaTrailNet.AddStroke(stroke, LiveStyle, LiveColor, LiveWidth, (byte)(Fill ? 0 : 1), pts);
            Push(new UndoEntry { Key = new TrailKey(me, stroke), Expect = pts.Count, Prev = 0, Rev = 0 });
            Strokes++;
            if (close) Closed(new TrailKey(me, stroke), "");
        }

        // Obszar domknięty: zaznacz go od razu i pozwól nazwać.
        private static void Closed(TrailKey k, string label)
        {
            // Selects the newly closed trail and loads its label into the name field.
            Closes++;
            s_area = k; s_hasArea = true; s_areaName = label ?? ""; s_areaVer = -1;
            Say(Fill ? "Obszar zamknięty – możesz go nazwać w panelu" : "Obszar zamknięty (bez wypełnienia)");
        }

        private static void PickArea(TrailPt w)
        {
            // Chooses the smallest-area closed trail of the local player that contains the point.
            // A bounds check rejects most trails before the polygon test. If nothing contains the
            // point, the current selection is kept.
            long me = MagiaTrailNet.Me();
            TrailData best = null;
            float bestArea = float.MaxValue;
            foreach (TrailData t in MagiaTrailNet.Store.All.Values)
            {
                if (t.Owner != me || !t.Closed) continue;
                float x0, z0, x1, z1; t.Bounds(out x0, out z0, out x1, out z1);
                if (w.X < x0 || w.X > x1 || w.Z < z0 || w.Z > z1) continue;
                if (!TrailRules.Inside(t.Pts, w.X, w.Z)) continue;
                float a = Mathf.Abs(TrailRules.Area(t.Pts));
                if (a < bestArea) { bestArea = a; best = t; }
            }
            if (best == null) return;
            s_area = best.Key; s_hasArea = true; s_areaName = best.Label ?? ""; s_areaVer = -1;
        }

        private static TrailData Area()
        {
            // The selection is re-checked on every call. If it was deleted, reopened or is not
            // editable, the result is null, and the name field and rename button turn off.
            if (!s_hasArea) return null;
            TrailData t;
            if (!MagiaTrailNet.Store.All.TryGetValue(s_area, out t) || !t.Closed || !TrailRules.CanEdit(t.Owner, MagiaTrailNet.Me())) return null;
            return t;
        }

        // Flagi i nazwa należą do szlaku – dziedziczy je każdy fragment.
        private static void SetMeta(TrailData t, byte flags, string label)
        {
            // The label is cleaned before comparing, so an edit that changes nothing pushes no
            // undo entry.
            label = TrailRules.CleanLabel(label);
            if (t == null || (t.Flags == flags && t.Label == label)) return;
            MagiaTrailNet.SetMeta(t.Key, flags, label);
            // Records the current flags and label so UndoLast can restore them while MetaRev still
            // equals this value.
            Push(new UndoEntry { Key = t.Key, Meta = true, Rev = (ushort)(t.MetaRev + 1), PrevFlags = t.Flags, PrevLabel = t.Label ?? "", Expect = t.Pts.Count });
        }

        // ---------------- Cofanie i gumka ----------------

        private static void Push(UndoEntry e) { s_undo.Add(e); if (s_undo.Count > 50) s_undo.RemoveAt(0); }

        private static void UndoLast()
        {
            // Pops entries until one still matches the store and reverts only that one. Entries
            // whose trail changed, or was removed, are dropped silently.
            while (s_undo.Count > 0)
            {
                UndoEntry e = s_undo[s_undo.Count - 1];
                s_undo.RemoveAt(s_undo.Count - 1);
                TrailData t;
                if (e.Meta)
                {
                    TrailData cur;
                    if (MagiaTrailNet.Store.All.TryGetValue(e.Key, out cur) && cur.MetaRev == e.Rev)
                    {
                        MagiaTrailNet.SetMeta(e.Key, e.PrevFlags, e.PrevLabel);
                        Undos++;
                        // If the reverted trail is the selected area, the name field shows the
                        // restored label.
                        if (s_hasArea && s_area.Equals(e.Key)) { s_areaName = e.PrevLabel ?? ""; s_areaVer = -1; }
                        Say("Cofnięto zmianę obszaru");
                        return;
                    }
                    continue;
                }
                // A point edit is undone only while the trail's count and revision equal what the
                // edit produced.
                if (MagiaTrailNet.Store.All.TryGetValue(e.Key, out t) && t.Pts.Count == e.Expect && t.Rev == e.Rev)
                {
                    MagiaTrailNet.Undo(e.Key, e.Expect, e.Rev, e.Prev);
                    Undos++;
                    Say("Cofnięto ostatnią kreskę");
                    return;
                }
            }
            Say("Nie ma czego cofnąć");
        }

        private static void EraseAt(float x, float z, float r)
        {
            // Trails hit by the eraser circle are collected first and erased afterwards.
            long me = MagiaTrailNet.Me();
            bool admin = MagiaTrailNet.MeAdmin();
            s_erase.Clear();
            bool blocked = false;
            foreach (TrailData t in MagiaTrailNet.Store.All.Values)
            {
                float x0, z0, x1, z1; t.Bounds(out x0, out z0, out x1, out z1);
                // The bounding box grown by r is a cheap reject before the exact hit test.
                if (x < x0 - r || x > x1 + r || z < z0 - r || z > z1 + r) continue;
                if (!TrailRules.Hits(t.Pts, x, z, r)) continue;
                if (TrailRules.CanErase(t.Owner, me, admin)) s_erase.Add(t.Key); else blocked = true;
            }
            foreach (TrailKey k in s_erase) { MagiaTrailNet.Erase(k, x, z, r); Erases++; }
            // The warning appears only when a circle touched other players' trails and nothing
            // erasable.
            if (blocked && s_erase.Count == 0) Say("To szlak innego gracza – zmazać może tylko on albo admin");
        }

        /// <summary>
        /// Discards the live stroke, releases the eraser and slider, and drops the area selection.
        /// </summary>
        private static void Close()
        {
            EndStroke(false);
            s_erasing = false; s_sliderDrag = false;
            Open = false; s_hasArea = false;
        }

        // ---------------- Panel w stylu gry ----------------

        internal const float PanelW = 440f;
        /// <summary>
        /// Layout metrics in unscaled pixels; every use multiplies them by the UI scale.
        /// </summary>
        internal const float RowStep = 46f;
        internal const float RowH = 36f;
        internal const float LineH = 24f;
        internal const float LabelColW = 100f;
        internal const float CtrlColX = 110f;
        internal const int Rows = 6;
        internal const int Lines = 4;

        internal static float BoxH { get { return 388f; } }
        /// <summary>
        /// 35 + 388 + 10 + 45 + 10 = 488: title band, tool box, gap, button row and bottom margin.
        /// </summary>
        internal static float PanelH { get { return 35f + BoxH + 10f + 45f + 10f; } }

        /// <summary>
        /// At a width of 1920 and scale 1, the button spans x 1700–1880 and y 40–85.
        /// </summary>
        internal static Rect ButtonRect(float sw, float sc) { return new Rect(sw - 220f * sc, 40f * sc, 180f * sc, 45f * sc); }
        /// <summary>
        /// At a width of 1920 and scale 1, the panel spans x 1440–1880 and y 115–603.
        /// </summary>
        internal static Rect PanelRect(float sw, float sc) { return new Rect(sw - 480f * sc, 115f * sc, PanelW * sc, PanelH * sc); }

        internal static bool WantGui()
        {
            Minimap mm = Minimap.instance;
            // Same conditions Tick requires before editing.
            return mm != null && LargeOpen(mm) && Player.m_localPlayer != null;
        }

        private static Texture2D s_white, s_disc;
        /// <summary>
        /// Lazily created 1×1 white texture tinted through GUI.color for every rectangle drawn
        /// here.
        /// </summary>
        private static Texture2D White { get { if (s_white == null) { s_white = new Texture2D(1, 1); s_white.SetPixel(0, 0, UnityEngine.Color.white); s_white.Apply(); s_white.hideFlags = HideFlags.HideAndDontSave; } return s_white; } }
        /// <summary>
        /// 64×64 soft disc. Alpha is clamp01(31 − d), so pixels up to 30 from the centre are opaque
        /// and the edge fades over one pixel. For example, d = 30.5 gives alpha 0.5.
        /// </summary>
        private static Texture2D Disc
        {
            get
            {
                if (s_disc != null) return s_disc;
                s_disc = new Texture2D(64, 64, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
                s_disc.filterMode = FilterMode.Bilinear;
                for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
                {
                    float d = new Vector2(x + 0.5f - 32f, y + 0.5f - 32f).magnitude;
                    s_disc.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(32f - 1f - d)));
                }
                s_disc.Apply();
                return s_disc;
            }
        }

        private static GUIStyle s_title, s_text, s_btn, s_hint, s_field, s_mapLabel;
        private static float s_styleSc = -1f;

        /// <summary>
        /// Styles are rebuilt only when the UI scale changes by at least 0.001.
        /// </summary>
        private static void Styles(float sc)
        {
            if (s_title != null && Mathf.Abs(sc - s_styleSc) < 0.001f) return;
            s_styleSc = sc;
            s_title = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Overflow };
            GamePanelSkin.Apply(s_title, 32f * sc, GamePanelSkin.Head, true, false);
            s_text = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Overflow };
            GamePanelSkin.Apply(s_text, 18f * sc, GamePanelSkin.Text, false, false);
            s_btn = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, wordWrap = false, clipping = TextClipping.Clip };
            GamePanelSkin.Apply(s_btn, 20f * sc, GamePanelSkin.ButtonText, false, true);
            s_hint = new GUIStyle(s_text); GamePanelSkin.Apply(s_hint, 18f * sc, new Color(GamePanelSkin.Text.r, GamePanelSkin.Text.g, GamePanelSkin.Text.b, 0.55f), false, false);
            s_field = new GUIStyle(GUI.skin.textField) { alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Clip,
                padding = new RectOffset(Mathf.RoundToInt(10 * sc), Mathf.RoundToInt(10 * sc), 0, 0) };
            GamePanelSkin.Apply(s_field, 18f * sc, GamePanelSkin.Text, false, false);
            // The text field's own backgrounds are removed so Dark and FieldFrame supply its look.
            s_field.normal.background = s_field.hover.background = s_field.focused.background = s_field.active.background = null;
            s_mapLabel = new GUIStyle(s_text) { alignment = TextAnchor.MiddleCenter };
        }

        /// <summary>
        /// Draws the toggle button, the area labels on the map and, when open, the panel.
        /// </summary>
        internal static void DrawGui()
        {
            try
            {
                float sw = Screen.width, sh = Screen.height;
                float sc = GamePanelSkin.Scale(sw, sh);
                Styles(sc);

                // The panel rects are rebuilt only on Repaint events. Tick reads them between
                // frames, so they stay valid across the layout and input events of a frame.
                bool repaint = Event.current.type == EventType.Repaint;
                if (repaint) s_guiRects.Clear();

                // Przycisk Szlaki – wyrównany do prawej krawędzi
                Rect btn = ButtonRect(sw, sc);
                if (repaint) s_guiRects.Add(btn);
                AreaLabels(sc);
                if (GamePanelSkin.Button(btn, "Szlaki", s_btn, sc, Open))
                {
                    // Opening re-reads preferences, which does nothing after the first read.
                    if (Open) Close(); else { Open = true; ReadPrefs(); }
                }
                if (!Open) return;

                // Panel pod przyciskiem, wyrównany do prawej krawędzi mapy
                Rect p = PanelRect(sw, sc);
                float m = 20f * sc; // margines na gęsty chwyt
                // The recorded panel rect has a 20 px margin so a press just outside the panel
                // does not start a stroke.
                if (repaint) s_guiRects.Add(new Rect(p.x - m, p.y - m, p.width + 2 * m, p.height + 2 * m));
                GamePanelSkin.Window(p, sc);
                GamePanelSkin.Label(new Rect(p.x + 10f * sc, p.y - 3f * sc, p.width - 20f * sc, 30f * sc), "Szlaki", s_title);

                // Narzędzia
                Rect box = new Rect(p.x + 10f * sc, p.y + 35f * sc, p.width - 20f * sc, BoxH * sc);
                GamePanelSkin.Dark(box, sc);
                float pad = 10f * sc, col = box.x + pad;
                float ctrl = box.x + CtrlColX * sc, rowH = RowH * sc;
                float y = box.y + 8f * sc;

                // Styl
                GamePanelSkin.Label(new Rect(col, y, LabelColW * sc, rowH), "Styl", s_text);
                // Four style swatches 76 px apart; at scale 1 the last one ends at 110 + 3·76 + 72
                // = 410 px into the box.
                for (int i = 0; i < 4; i++)
                {
                    Rect sw2 = new Rect(ctrl + i * 76f * sc, y, 72f * sc, rowH);
                    bool sel = Style == i;
                    bool hover = Event.current != null && sw2.Contains(Event.current.mousePosition);
                    StyleChrome(sw2, sc, sel, hover);
                    Color tc = GUI.color; GUI.color = new Color(1f, 1f, 1f, sel ? 1f : (hover ? 0.85f : 0.6f));
                    Sample(new Rect(sw2.x + 10f * sc, sw2.y, sw2.width - 20f * sc, sw2.height), (byte)i, Color, Width, sc);
                    GUI.color = tc;
                    // An invisible button over the drawn swatch takes the click.
                    if (GUI.Button(sw2, GUIContent.none, GUIStyle.none)) { Style = (byte)i; WritePrefs(); }
                }
                y += RowStep * sc;

                // Kolor
                GamePanelSkin.Label(new Rect(col, y, LabelColW * sc, rowH), "Kolor", s_text);
                for (int i = 0; i < TrailRules.Colors.Length; i++)
                {
                    bool sel = Color == i;
                    float size = (sel ? 32f : 26f) * sc;
                    // The selected swatch is 32 px and shifted −2, the others 26 px and shifted
                    // +1, so both centre at 14 px into the slot: −2 + 16 = 1 + 13.
                    Rect sq = new Rect(ctrl + 14f * sc + i * 50f * sc + (sel ? -2f * sc : 1f * sc), y + (rowH - size) / 2f, size, size);
                    Color tc = GUI.color;
                    if (sel)
                    {
                        GUI.color = new Color(GamePanelSkin.Accent.r, GamePanelSkin.Accent.g, GamePanelSkin.Accent.b, 0.45f);
                        // Three layered discs: a faint accent glow, an accent ring and a dark gap
                        // under the colour.
                        GUI.DrawTexture(new Rect(sq.x - 7f * sc, sq.y - 7f * sc, size + 14f * sc, size + 14f * sc), Disc);
                        GUI.color = GamePanelSkin.Accent;
                        GUI.DrawTexture(new Rect(sq.x - 4f * sc, sq.y - 4f * sc, size + 8f * sc, size + 8f * sc), Disc);
                        GUI.color = new Color(0.05f, 0.04f, 0.03f);
                        GUI.DrawTexture(new Rect(sq.x - 2f * sc, sq.y - 2f * sc, size + 4f * sc, size + 4f * sc), Disc);
                    }
                    else { GUI.color = new Color(Col(TrailRules.OutlineColor).r, Col(TrailRules.OutlineColor).g, Col(TrailRules.OutlineColor).b, 0.55f); GUI.DrawTexture(new Rect(sq.x - 2f * sc, sq.y - 2f * sc, size + 4f * sc, size + 4f * sc), Disc); }
                    GUI.color = Col(TrailRules.Colors[i]);
                    GUI.DrawTexture(sq, Disc);
                    GUI.color = tc;
                    // The click area is 6 px larger on each side than the drawn swatch.
                    if (GUI.Button(new Rect(sq.x - 6f * sc, sq.y - 6f * sc, size + 12f * sc, size + 12f * sc), GUIContent.none, GUIStyle.none)) { Color = (byte)i; WritePrefs(); }
                }
                y += RowStep * sc;

                // Grubość
                GamePanelSkin.Label(new Rect(col, y, LabelColW * sc, rowH), "Grubość", s_text);
                Rect track = new Rect(ctrl + 6f * sc, y + rowH / 2f - 3f * sc, 196f * sc, 6f * sc);
                Slider(track, sc);
                // Shows the current width as text beside the slider.
                GamePanelSkin.Label(new Rect(track.xMax + 16f * sc, y, 90f * sc, rowH), TrailRules.WidthLabel(Width), s_text);
                y += RowStep * sc;

                // Obszar domknięty – wypełnienie i nazwa. Stan przycisku jest
                // widoczny bez rysowania i bez najechania kursorem.
                TrailData area = Area();
                GamePanelSkin.Label(new Rect(col, y, LabelColW * sc, rowH), "Wypełnij", s_text);
                Rect fillBtn = new Rect(ctrl, y, 96f * sc, rowH);
                bool fillHover = Event.current != null && fillBtn.Contains(Event.current.mousePosition);
                // Hover lightening applies only while fill is off; the on state is already
                // highlighted.
                StyleChrome(fillBtn, sc, Fill, fillHover && !Fill);
                Color fc = GUI.color; GUI.color = new Color(1f, 1f, 1f, Fill ? 1f : (fillHover ? 0.85f : 0.6f));
                GamePanelSkin.Label(fillBtn, Fill ? "wł." : "wył.", s_btn);
                GUI.color = fc;
                if (GUI.Button(fillBtn, GUIContent.none, GUIStyle.none))
                {
                    Fill = !Fill; WritePrefs(); FillToggles++;
                    // The new fill state is also written to the selected area as flag 0 (fill) or
                    // 1 (no fill), with its label unchanged.
                    if (area != null) SetMeta(area, (byte)(Fill ? 0 : 1), area.Label);
                }
                FillSample(new Rect(fillBtn.xMax + 14f * sc, y + 4f * sc, 60f * sc, rowH - 8f * sc), sc);
                y += RowStep * sc;

                GamePanelSkin.Label(new Rect(col, y, LabelColW * sc, rowH), "Długość", s_text);
                GamePanelSkin.Label(new Rect(ctrl, y, box.xMax - ctrl - pad, rowH), LengthText(), s_text);
                y += RowStep * sc;

                // Pole nazwy, obok przycisk Nazwij.
                GamePanelSkin.Label(new Rect(col, y, LabelColW * sc, rowH), "Nazwa", s_text);
                Rect fld = new Rect(ctrl, y, 196f * sc, rowH);
                // Without a selected area, the field and the rename button are disabled, and the
                // field shows an empty string.
                bool en = GUI.enabled; GUI.enabled = area != null;
                GamePanelSkin.Dark(fld, sc);
                FieldFrame(fld, sc, area != null);
                // Enter is detected before TextField handles the key, and only while this field
                // has focus.
                bool enter = Event.current.type == EventType.KeyDown && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter) && GUI.GetNameOfFocusedControl() == "MR_SzlakiNazwa";
                GUI.SetNextControlName("MR_SzlakiNazwa");
                string name = GUI.TextField(fld, area != null ? (s_areaName ?? "") : "", 24, s_field);
                // Typed text is kept only while an area is selected, so it never leaks to a later
                // selection.
                if (area != null) s_areaName = name;
                MagiaTextEntry.Mark("MR_SzlakiNazwa");
                if (GamePanelSkin.Button(new Rect(fld.xMax + 8f * sc, y, box.xMax - fld.xMax - 18f * sc, rowH), "Nazwij", s_btn, sc, false) || (enter && area != null))
                {
                    // Renaming clears keyboard focus; the event is used so Enter does nothing
                    // further.
                    if (area != null) { SetMeta(area, area.Flags, s_areaName); Labels++; GUI.FocusControl(null); }
                    if (enter) Event.current.Use();
                }
                GUI.enabled = en;

                // Hint lines begin one row below the name row.
                y += rowH + 10f * sc;
                for (int i = 0; i < HintLines.Length; i++)
                    GamePanelSkin.Label(new Rect(col, y + i * LineH * sc, box.width - 20f * sc, LineH * sc), HintLines[i], s_hint);
                // A transient message takes precedence; otherwise the offline notice shows, or
                // nothing.
                string msg = Time.unscaledTime < s_msgUntil ? s_msg : (MagiaTrailNet.Offline ? "Bez zapisu – serwer bez moda" : "");
                if (msg.Length > 0) GamePanelSkin.Label(new Rect(col, y + HintLines.Length * LineH * sc, box.width - 20f * sc, LineH * sc), msg, GamePanelSkin.AccentOf(s_text));

                // Cofnij / Zamknij
                float bw = (p.width - 30f * sc) / 2f, by = box.yMax + 10f * sc;
                if (GamePanelSkin.Button(new Rect(p.x + 10f * sc, by, bw, 45f * sc), "Cofnij", s_btn, sc, false)) UndoLast();
                // Returns immediately because Close has reset the state this method would go on to
                // draw.
                if (GamePanelSkin.Button(new Rect(p.x + 20f * sc + bw, by, bw, 45f * sc), "Zamknij", s_btn, sc, false)) { Close(); return; }

                // Okrąg gumki pod kursorem – rysowany tylko przy Repaint
                if (s_erasing && repaint)
                {
                    Vector2 c = Event.current.mousePosition;
                    // The eraser ring uses 8 canvas units times the canvas scale, matching the
                    // 8-unit radius Tick erases with.
                    float R = 8f * CanvasScale();
                    Color tc = GUI.color; GUI.color = new Color(1f, 1f, 1f, 0.35f);
                    GUI.DrawTexture(new Rect(c.x - R, c.y - R, 2 * R, 2 * R), Disc);
                    GUI.color = tc;
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaTrailEditor.DrawGui", ex); }
        }

        internal static string LengthText()
        {
            // A dash appears when no stroke is live. While appending, the total trail length is
            // also shown.
            if (!s_drawing || Live == null) return "—";
            return TrailRules.LengthLabel(s_liveLen) + (s_liveAppend ? "   (szlak " + TrailRules.LengthLabel(s_appendLen + s_liveLen) + ")" : "");
        }

        /// <summary>
        /// Preview of a closed area at the current colour and width, with an 18% alpha fill when
        /// Fill is on.
        /// </summary>
        private static void FillSample(Rect r, float sc)
        {
            if (Event.current.type != EventType.Repaint) return;
            Color tc = GUI.color; Color c = Col(TrailRules.Colors[Color]);
            if (Fill) { GUI.color = new Color(c.r, c.g, c.b, 0.18f); GUI.DrawTexture(r, White); }
            float w = Mathf.Max(1f, TrailRules.WidthPx(Width) * CanvasScale());
            GUI.color = Col(TrailRules.OutlineColor);
            float o = TrailRules.OutlinePad(TrailRules.WidthPx(Width)) * CanvasScale();
            // The outline frame is drawn first, wider by the outline pad on each side and pushed
            // outward by it. The colour frame goes on top.
            Frame(r, w + 2f * o, -o);
            GUI.color = c;
            Frame(r, w, 0f);
            GUI.color = tc;
        }

        /// <summary>
        /// Draws four bars of thickness w inset by o; a negative o grows the frame outward.
        /// </summary>
        private static void Frame(Rect r, float w, float o)
        {
            GUI.DrawTexture(new Rect(r.x + o, r.y + o, r.width - 2f * o, w), White);
            GUI.DrawTexture(new Rect(r.x + o, r.yMax - w - o, r.width - 2f * o, w), White);
            GUI.DrawTexture(new Rect(r.x + o, r.y + o, w, r.height - 2f * o), White);
            GUI.DrawTexture(new Rect(r.xMax - w - o, r.y + o, w, r.height - 2f * o), White);
        }

        // Nazwy obszarów domkniętych na mapie dużej.
        private static void AreaLabels(float sc)
        {
            // Labels are drawn only on Repaint and only for labelled closed trails whose centroid
            // lies inside the visible UV window.
            if (Event.current.type != EventType.Repaint) return;
            Minimap mm = Minimap.instance;
            if (mm == null) return;
            RawImage img = mm.m_mapImageLarge;
            RectTransform rt = img.rectTransform;
            Rect r = rt.rect, uv = img.uvRect;
            float ts = mm.m_textureSize, ps = mm.m_pixelSize;
            if (ts <= 0f || uv.width <= 0f || uv.height <= 0f) return;
            foreach (TrailData t in MagiaTrailNet.Store.All.Values)
            {
                if (string.IsNullOrEmpty(t.Label) || !t.Closed) continue;
                TrailPt c = t.Centroid();
                // Inverse of LocalToWorld. With pixel size 12, texture 2048 and uvRect xMin 0.7
                // width 0.1, X = 6144 gives u = 0.75 and fx = 0.5, the middle of the map.
                float fx = ((c.X / ps + ts / 2f) / ts - uv.xMin) / uv.width;
                float fy = ((c.Z / ps + ts / 2f) / ts - uv.yMin) / uv.height;
                if (fx < 0f || fx > 1f || fy < 0f || fy > 1f) continue;
                Vector2 local = new Vector2(r.xMin + fx * r.width, r.yMin + fy * r.height);
                Vector2 sp = RectTransformUtility.WorldToScreenPoint(null, rt.TransformPoint(local));
                Vector2 sz = s_mapLabel.CalcSize(new GUIContent(t.Label));
                // Screen Y is flipped into IMGUI space, and the label is centred on the point with
                // 4 px padding.
                GamePanelSkin.Label(new Rect(sp.x - sz.x / 2f - 4f, Screen.height - sp.y - LineH * sc / 2f, sz.x + 8f, LineH * sc), t.Label, s_mapLabel);
            }
        }

        private static float CanvasScale()
        {
            try
            {
                // Falls back to 1 when there is no minimap or canvas.
                Canvas c = Minimap.instance != null ? Minimap.instance.m_mapImageLarge.canvas : null;
                return c != null ? c.scaleFactor : 1f;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaTrailEditor#L530", ex); return 1f; }
        }

        /// <summary>
        /// Palette entries are RGBA float arrays with at least four elements.
        /// </summary>
        private static Color Col(float[] c) { return new Color(c[0], c[1], c[2], c[3]); }

        /// <summary>
        /// Handles the drag in place. The grab zone reaches 8 px past the ends and 14 px above and
        /// below the track. The x position maps linearly onto widths 4–16; the track midpoint gives
        /// round(10) = 10.
        /// </summary>
        private static void Slider(Rect track, float sc)
        {
            Event e = Event.current;
            Rect hot = new Rect(track.x - 8f * sc, track.y - 14f * sc, track.width + 16f * sc, track.height + 28f * sc);
            if (e.type == EventType.MouseDown && e.button == 0 && hot.Contains(e.mousePosition)) s_sliderDrag = true;
            if (s_sliderDrag && (e.type == EventType.MouseDown || e.type == EventType.MouseDrag))
            {
                float f = Mathf.Clamp01((e.mousePosition.x - track.x) / track.width);
                int nw = TrailRules.ClampWidth(Mathf.RoundToInt(Mathf.Lerp(4f, 16f, f)));
                if (nw != Width) { Width = (byte)nw; WritePrefs(); }
                // Used events stop other controls from reacting to the drag.
                e.Use();
            }
            if (e.type == EventType.MouseUp && s_sliderDrag) { s_sliderDrag = false; e.Use(); }

            if (e.type != EventType.Repaint) return;
            Color tc = GUI.color;
            // Ślad toru tłem panelu – bez niego tor w grze jest szary na szarym.
            GUI.color = new Color(0f, 0f, 0f, 0.7f);
            GUI.DrawTexture(track, White);
            // Fill fraction of the track; width 10 gives (10 − 4)/12 = 0.5.
            float f2 = (Width - 4) / 12f;
            GUI.color = new Color(1f, 0.63f, 0.24f, 0.9f);
            GUI.DrawTexture(new Rect(track.x, track.y, track.width * f2, track.height), White);
            // One tick per width step from 4 to 16; steps divisible by 4 are taller and brighter.
            for (int i = 4; i <= 16; i++)
            {
                float tx = track.x + track.width * (i - 4) / 12f;
                GUI.color = new Color(0.91f, 0.86f, 0.75f, i % 4 == 0 ? 0.6f : 0.25f);
                GUI.DrawTexture(new Rect(tx - 0.5f, track.yMax + 2f * sc, 1f, (i % 4 == 0 ? 5f : 3f) * sc), White);
            }
            GUI.color = tc;
            // uchwyt na wzór przycisków gry
            GamePanelSkin.ButtonBack(new Rect(track.x + track.width * f2 - 7f * sc, track.y - 9f * sc, 14f * sc, LineH * sc), sc, s_sliderDrag, true, true);
        }

        /// <summary>
        /// Selected items get an accent glow, a pressed button back and a 2 px gold border.
        /// Unselected ones get a dimmer back, lighter when hovered.
        /// </summary>
        private static void StyleChrome(Rect r, float sc, bool selected, bool hover)
        {
            if (selected)
            {
                // złota poświata pod przyciskiem
                Color tc = GUI.color;
                GUI.color = new Color(GamePanelSkin.Accent.r, GamePanelSkin.Accent.g, GamePanelSkin.Accent.b, 0.4f);
                GUI.DrawTexture(new Rect(r.x - 5f * sc, r.y - 5f * sc, r.width + 10f * sc, r.height + 10f * sc), Disc);
                GUI.color = tc;
                GamePanelSkin.ButtonBack(r, sc, false, true, true);
                GoldBorder(r, sc, 2f);
            }
            else
            {
                Color tc = GUI.color; GUI.color = new Color(1f, 1f, 1f, hover ? 0.9f : 0.6f);
                GamePanelSkin.ButtonBack(r, sc, hover, true, false);
                GUI.color = tc;
            }
        }

        private static void GoldBorder(Rect r, float sc, float thick)
        {
            // Draws only on Repaint, at least 1 px thick at any scale.
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            float t = Mathf.Max(1f, thick * sc);
            Color tc = GUI.color; GUI.color = GamePanelSkin.Accent;
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, t), White);
            GUI.DrawTexture(new Rect(r.x, r.yMax - t, r.width, t), White);
            GUI.DrawTexture(new Rect(r.x, r.y, t, r.height), White);
            GUI.DrawTexture(new Rect(r.xMax - t, r.y, t, r.height), White);
            GUI.color = tc;
        }

        // Ramka pola nazwy – bursztyn przy aktywnym, przyciemniony jasny przy
        // nieaktywnym. Pole ma wyzerowane tło GUI, więc ramkę dostaje tylko ono.
        private static void FieldFrame(Rect r, float sc, bool active)
        {
            // At least 1 px thick; accent when the field is usable, muted when disabled.
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            float t = Mathf.Max(1f, 1.5f * sc);
            Color tc = GUI.color;
            GUI.color = active ? new Color(GamePanelSkin.Accent.r, GamePanelSkin.Accent.g, GamePanelSkin.Accent.b, 0.85f) : new Color(0.55f, 0.50f, 0.40f, 0.55f);
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, t), White);
            GUI.DrawTexture(new Rect(r.x, r.yMax - t, r.width, t), White);
            GUI.DrawTexture(new Rect(r.x, r.y, t, r.height), White);
            GUI.DrawTexture(new Rect(r.xMax - t, r.y, t, r.height), White);
            GUI.color = tc;
        }

        /// <summary>
        /// Previews a style in two passes: the outline colour padded by the outline width, then the
        /// line colour on top. This matches how trails are layered on the map.
        /// </summary>
        private static void Sample(Rect r, byte style, byte color, byte width, float sc)
        {
            if (Event.current.type != EventType.Repaint) return;
            float uiScale = CanvasScale();
            float w = Mathf.Max(1f, TrailRules.WidthPx(width) * uiScale);
            float o = TrailRules.OutlinePad(TrailRules.WidthPx(width)) * uiScale;
            float cy = r.center.y;
            Color c = Col(TrailRules.Colors[color]), ol = Col(TrailRules.OutlineColor);
            Color tc = GUI.color;
            for (int pass = 0; pass < 2; pass++)
            {
                GUI.color = pass == 0 ? ol : c;
                float padP = pass == 0 ? o : 0f;
                if (style == 0)
                {
                    GUI.DrawTexture(new Rect(r.x - padP, cy - w / 2f - padP, r.width + 2f * padP, w + 2f * padP), White);
                }
                else if (style == 3)
                {
                    // The arrow body stops short of the tip by 60% of the head length. The head is
                    // drawn as 1 px vertical strips whose half-height shrinks linearly to the
                    // outline pad at the tip.
                    float head = TrailRules.ArrowLen(TrailRules.WidthPx(width)) * uiScale, half = TrailRules.ArrowHalf(TrailRules.WidthPx(width)) * uiScale;
                    GUI.DrawTexture(new Rect(r.x - padP, cy - w / 2f - padP, r.width - head * 0.6f + 2f * padP, w + 2f * padP), White);
                    // grot jako wielokąt z pionowych pasów
                    for (float px = 0; px <= head; px += 1f)
                    {
                        float hw = half * (1f - px / head) + padP;
                        GUI.DrawTexture(new Rect(r.xMax - head + px - padP * 0.5f, cy - hw, 1f + padP, 2f * hw), White);
                    }
                }
                else if (style == 1)
                {
                    // Dashes repeat every on+off length, and the last dash is clipped to the
                    // sample's right edge.
                    float on = TrailRules.DashOn(TrailRules.WidthPx(width)) * uiScale, step = on + TrailRules.DashOff(TrailRules.WidthPx(width)) * uiScale;
                    for (float px = r.x; px < r.xMax; px += step)
                        GUI.DrawTexture(new Rect(px - padP, cy - w / 2f - padP, Mathf.Min(on, r.xMax - px) + 2f * padP, w + 2f * padP), White);
                }
                else
                {
                    // Dot centres stay at least one radius inside both ends so no dot is cut off.
                    float step = TrailRules.DotStep(TrailRules.WidthPx(width)) * uiScale, rad = TrailRules.DotRadius(TrailRules.WidthPx(width)) * uiScale + padP;
                    for (float px = r.x + rad; px < r.xMax - rad; px += step)
                        GUI.DrawTexture(new Rect(px - rad, cy - rad, 2f * rad, 2f * rad), Disc);
                }
            }
            GUI.color = tc;
        }

        // Test układu: położenie przycisku i okna, zwięzłość podpowiedzi,
        // mieszczenie się wiersza stylów i wysokość panelu.
        internal static bool SelfTest562()
        {
            // Checks the layout on a 1920-wide screen at scale 1. The button and panel each end 40
            // px from the right edge, which is within the 20 px limit. The panel starts 30 px
            // below the button, and its bottom is 603 + 20 ≤ 880.
            float sw = 1920f, sc = 1f;
            Rect btn = ButtonRect(sw, sc), pan = PanelRect(sw, sc);
            bool pos = btn.xMax <= sw - 20f
                && pan.xMax <= sw - 20f
                && pan.y - 20f >= btn.yMax
                && pan.yMax + 20f <= 880f;
            string txt = string.Join(" ", HintLines);
            // The hints must mention both mouse buttons and Ctrl+Z, and fit with one message line
            // in four lines.
            bool hints = pos && txt.Contains("LPM") && txt.Contains("PPM") && txt.Contains("Ctrl+Z") && HintLines.Length + 1 <= 4;
            float fw = 420f, fPad = 10f;
            float bw = 72f, step = 76f;
            // The style row ends at 110 + 304 − 4 = 410, exactly the 420 − 10 limit.
            bool alignStyle = CtrlColX + 4f * step - (step - bw) <= fw - fPad;
            // The tool box must be taller than 216 and the panel taller than the box plus the
            // button row, with the panel ending on a 1080-high screen.
            bool layout = BoxH > 216f
                && PanelH > BoxH + 45f
                && pan.height > 0f
                && pan.yMax <= 1080f;
            return hints && alignStyle && layout;
        }
    }
}

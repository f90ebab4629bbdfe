/*
 * Turns Alt-plus-mouse gestures into rune choices for the local player who holds the book. Tick
 * runs every frame: it checks that the book is equipped and no other UI is open, moves a virtual
 * pen from mouse deltas, and records the trail in three parallel lists (screen points, stroke
 * numbers and recognizer points). Releasing Alt calls Finish, which first tries shape templates,
 * then rune and bindrune recognition, and picks the fade colour and label. OnGUI paints the trail,
 * the pen tip and the label during the session and its fade, while two Harmony prefixes freeze the
 * camera and attacks during a session. Bind must run before Tick so the recognizer receives its
 * settings.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Extensions;
using System.Collections.Generic;

namespace MagiaRuniczna {
    public static class MagiaRuneDraw {
        // Master switch (config).
        internal static ConfigEntry<bool> Enabled;
        // Show a faint hint of the nearest pattern when the drawing is unclear.
        internal static ConfigEntry<bool> ShowGuide;
        /// <summary>
        /// With the default of 18, a raw axis delta of 0.5 moves the pen 9 px; the cursor fallback
        /// in Tick also divides by this value.
        /// </summary>
        internal static ConfigEntry<float> Sensitivity;   // screen px per mouse unit
        /// <summary>
        /// Bind copies this into MagiaGlyphRecognizer.MaxDistance at start and again on every
        /// change, so the recognizer never reads the config directly.
        /// </summary>
        internal static ConfigEntry<float> MaxDistanceCfg;   // recognition threshold (live)
        internal static ConfigEntry<bool> PerthoTolerance;   // accept Pertho when drawn narrower/worse
        internal static ConfigEntry<bool> PairRules;         // decide pair ties by stroke rules
        internal static ConfigEntry<bool> Rules548;          // Laguz/Naudiz, crossed Eihwaz, pure-score ties (0.40.548)
        /// <summary>
        /// Unlike the recognizer options above it, this one is copied into MagiaBindSureRules.On.
        /// </summary>
        internal static ConfigEntry<bool> BindSure;          // 0.40.245: bindrune fires only on a sure reading

        /// <summary>
        /// True from the frame Alt starts a drawing until Finish, an exception in Tick, or loss of
        /// the book ends it; the look and attack prefixes also read it.
        /// </summary>
        static bool s_session;
        /// <summary>
        /// Left-button state of the previous frame; a change from up to down starts a new stroke.
        /// </summary>
        static bool s_wasDown;
        // The trail is kept in screen pixels (s_screen) and as recognizer points (s_pts).
        static readonly List<MagiaGlyphRecognizer.Pt> s_pts = new List<MagiaGlyphRecognizer.Pt>();
        /// <summary>
        /// s_screen, s_stroke and s_pts grow together through AddPoint, so index i in each
        /// describes the same point; PathLength, Smoothed and StartSnap rely on equal lengths.
        /// </summary>
        static readonly List<Vector2> s_screen = new List<Vector2>();
        static readonly List<int> s_stroke = new List<int>();   // which stroke each point belongs to
        /// <summary>
        /// Incremented on each button press, so the first pressed stroke is 1; a button already
        /// held when the session starts draws as stroke 0.
        /// </summary>
        static int s_strokeNo;
        /// <summary>
        /// Virtual pen position in GUI pixels with y pointing down, reset to the screen centre at
        /// each session start and kept 6 px inside the edges.
        /// </summary>
        static Vector2 s_cursor;
        /// <summary>
        /// Any negative value means no fade is pending; OnGUI and WantsGui test for below zero, and
        /// -10 is the reset value.
        /// </summary>
        static float s_fadeStart = -10f;
        static float s_fadeLen = 0.9f;
        static Color s_fadeColor;
        static Texture2D s_dot;
        static float s_diagNext;
        /// <summary>
        /// Counts frames with a nonzero pen delta; it only appears in the too-short log.
        /// </summary>
        static int s_moved;
        /// <summary>
        /// Set when the pen moved by cursor position because the raw axes read zero; logged with
        /// short drawings.
        /// </summary>
        static bool s_usedCursorFallback;
        /// <summary>
        /// The cursor fallback needs one earlier sample before it can take a difference.
        /// </summary>
        static bool s_lastMouseOk;
        static Vector3 s_lastMouse;
        static GUIStyle s_sheetName;
        static GUIStyle s_sheetSub;
        static Texture2D s_sheetBg;
        static GUIStyle s_labelStyle;

        static string s_label = "";    // recognised name over the fading trail
        static string s_guide = "";    // hint of the nearest pattern
        static int s_labelRune = -1;   // rune id of the recognised label, -1 otherwise

        /// <summary>True while the local player draws and holds the book.</summary>
        internal static bool InkActive => s_session && s_pts.Count > 0 && BookInHand();

        /// <summary>Does the local player draw right now? False when the player carries
        /// no book, which also ends a session that was already running.</summary>
        public static bool Drawing {
            // Reading this property has side effects: if a session runs but the book is gone, it
            // hides the live aura, clears the trail and ends the shared sketch before returning
            // false.
            get {
                if (s_session && !BookInHand()) {
                    MagiaGlyphLive.Hide(Player.m_localPlayer);
                    s_session = false; s_screen.Clear(); s_stroke.Clear(); s_pts.Clear();
                    s_fadeStart = -10f;
                    // Passes 2, as the other paths that drop the trail without a result do.
                    MagiaDrawSketch.LocalEnd(Player.m_localPlayer, 2);
                }
                return s_session;
            }
        }

        /// <summary>Is the Grimuar enabled and equipped by the local player?</summary>
        internal static bool BookInHand() {
            // Any exception counts as no book, which through Drawing and InkActive ends or hides
            // the session.
            try {
                Player p = Player.m_localPlayer;
                return p != null && MagiaBookItem.IsEnabled && MagiaBookAccess.IsBookEquipped(p);
            } catch (Exception e) { MagiaLog.Site("MagiaRuneDraw.L48", e); return false; }
        }

        /// <summary>
        /// Must run before Tick: it registers every option and pushes the current values into the
        /// recognizer and MagiaBindSureRules.
        /// </summary>
        public static void Bind(ConfigFile cfg) {
            MagiaBindReveal.Bind(cfg);
            Enabled = cfg.Bind("1 - Grimuar", "RysowanieRunAltV1", true,
                "0.36.98: lewy Alt + rysowanie lewym przyciskiem myszy wybiera runę po kształcie znaku.");
            ShowGuide = cfg.Bind("1 - Grimuar", "RysowaniePodpowiedzV1", false,
                "0.36.98: po nieudanym rysunku pokaż blado najbliższą runę (domyślnie wyłączone).");
            Sensitivity = cfg.Bind("1 - Grimuar", "RysowanieCzuloscV1", 18f,
                "0.36.98: ile punktów ekranu przesuwa się pióro na jednostkę ruchu myszy.");
            MaxDistanceCfg = cfg.Bind("1 - Grimuar", "RysowaniePrograniaV1",
                MagiaGlyphRecognizer.MaxDistance,
                "0.36.98: próg rozpoznania (większy = łagodniej, ale więcej pomyłek). Domyślnie strojone testem znaków.");
            // Each recognizer option follows this pattern: a SettingChanged handler for live edits
            // plus one direct assignment, because SettingChanged does not fire for the value
            // already loaded.
            MaxDistanceCfg.SettingChanged += (s, e) => MagiaGlyphRecognizer.MaxDistance = MaxDistanceCfg.Value;
            MagiaGlyphRecognizer.MaxDistance = MaxDistanceCfg.Value;
            PerthoTolerance = cfg.Bind("1 - Grimuar", "PerthoKsztaltTolerancjaV1", true,
                "0.40.236: rozpoznawaj Pertho także rysowane wąsko, krzywo albo z wierzchołkami po prawej (zygzak z pionową kreską). Fałsz = jak w 0.40.235 (tylko trzy wzorce z tablicy).");
            PerthoTolerance.SettingChanged += (s, e) => MagiaGlyphRecognizer.PerthoTolerance = PerthoTolerance.Value;
            MagiaGlyphRecognizer.PerthoTolerance = PerthoTolerance.Value;
            PairRules = cfg.Bind("1 - Grimuar", "RunyParyBudowaV1", true,
                "0.40.541: gdy rozpoznawanie waha się między Fehu a Wunjo albo Ansuz a Laguz (także Wunjo/Thurisaz), decyduje budowa rysunku: kierunek ramion względem pnia, czy końce się schodzą, na jakiej wysokości odchodzą. Fałsz = jak w 0.40.540 (tylko chmura punktów).");
            PairRules.SettingChanged += (s, e) => MagiaGlyphRecognizer.PairRules = PairRules.Value;
            MagiaGlyphRecognizer.PairRules = PairRules.Value;
            Rules548 = cfg.Bind("1 - Grimuar", "RunyRozpoznawanie548V1", true,
                "0.40.548: Laguz/Naudiz – czy ukośna kreska przecina pień; Eihwaz→Ansuz i Tiwaz/Thurisaz→Fehu, gdy oba ramiona wychodzą z pnia w prawo; rysunek, który był wyraźnie bliżej niepewnej bindruny niż zwykłej runy, daje „nie rozpoznano” zamiast cudzej runy. Fałsz = jak w 0.40.547.");
            Rules548.SettingChanged += (s, e) => MagiaGlyphRecognizer.Rules548 = Rules548.Value;
            MagiaGlyphRecognizer.Rules548 = Rules548.Value;
            BindSure = cfg.Bind("1 - Grimuar", "BindrunaPewneRozpoznanieV1", true,
                "0.40.245: bindruna nie uruchamia się przypadkiem (zgłoszenie Zenona: Pożoga zapaliła się sama). Włączone: wiązana runa zostaje w dłoni tylko po pewnym rozpoznaniu rysunku (ścisły próg i wyraźna przewaga), a uruchomienie wymaga przytrzymania lewego przycisku myszy (nie kliknięcia). Wyłączone: jak dawniej. Ustawienie lokalne.");
            BindSure.SettingChanged += (s, e) => MagiaBindSureRules.On = BindSure.Value;
            MagiaBindSureRules.On = BindSure.Value;
            // Called after all options are pushed, so the defaults it fills are set last.
            MagiaGlyphRecognizer.EnsureDefaults();
            // Makes OnPeer run for RuneDrawn packets from other players, which Finish sends after
            // a successful draw.
            MagiaPeerFx.Register(MagiaPeerFx.Kind.RuneDrawn, OnPeer);
        }

        /// <summary>Called every frame.</summary>
        public static void Tick(Player p, KeyCode altKey) {
            // Any exception below ends the session and the shared sketch, but leaves the trail
            // lists for the next session start to clear.
            try {
            // Drawing is allowed only with the feature on, the book equipped, and no build mode,
            // Grimuar, console, text field, inventory, menu or typing state.
            bool ok = Enabled != null && Enabled.Value
                && p != null && MagiaBookAccess.IsBookEquipped(p)
                && !MagiaBuildGuard.Building()
                && !GrimuarUI.IsOpen
                && !Console.IsVisible() && !TextInput.IsVisible()
                && !InventoryGui.IsVisible() && !Menu.IsVisible()
                && !MagiaHotkeyGate.Typing;

            // Alt alone is not enough; the gate above must also pass.
            bool wanted = ok && MagiaAltGate.Held(altKey);
            // Diagnostics for "nothing happens" reports: Alt is down yet we gate it out.
            if (!ok && Input.GetKey(altKey) && Time.unscaledTime > s_diagNext) {
                s_diagNext = Time.unscaledTime + 5f;
                MagiaLog.Once("runy.alt.blokada",
                    "Rysowanie run: Alt wciśnięty, rysowanie zablokowane - włączone="
                    + (Enabled != null && Enabled.Value)
                    + ", księga w ręce=" + (p != null && MagiaBookAccess.IsBookEquipped(p))
                    + ", Grimuar=" + GrimuarUI.IsOpen + ", konsola=" + Console.IsVisible()
                    + ", pole tekstu=" + TextInput.IsVisible()
                    + ", ekwipunek=" + InventoryGui.IsVisible() + ", menu=" + Menu.IsVisible(),
                    BepInEx.Logging.LogLevel.Info);
            }
            bool down = Input.GetMouseButton(0);

            // Starting a session resets everything from the last drawing, including a pending fade
            // and snap.
            if (!s_session) {
                // Tracks the button even while idle, so a press made before Alt does not count as
                // a new stroke on the first session frame.
                if (!wanted) { s_wasDown = down; return; }
                // Begin
                s_session = true;
                s_pts.Clear(); s_screen.Clear(); s_stroke.Clear(); s_strokeNo = 0;
                // Forces Smoothed to rebuild, because a new trail could have the same point count
                // as the cached old one.
                s_smoothCount = -1;
                // Cancels any pending shape placement, so a new drawing replaces it.
                MagiaGlyphPlace.Cancel();
                s_cursor = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
                s_fadeStart = -10f;
                s_label = ""; s_guide = "";
                s_snap = false;
                s_wasDown = down;
                s_moved = 0; s_usedCursorFallback = false; s_lastMouseOk = false;
            }

            // Reached when Alt is released or the gate fails mid-session; Finish recognises
            // whatever has been drawn.
            if (!wanted) {
                Finish(p);   // Alt released mid-draw => try to recognize what we have
                s_wasDown = down;
                return;
            }

            // Move the pen with the mouse delta (works with a locked or free look).
            // Some setups keep Mouse X/Y at zero while the cursor is still movable,
            // so the pen falls back to the cursor position delta.
            float sens = Sensitivity != null ? Sensitivity.Value : 18f;
            float dx = 0f, dy = 0f;
            try { dx = Input.GetAxisRaw("Mouse X"); dy = Input.GetAxisRaw("Mouse Y"); } catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaRuneDraw.Tick#1", e); }
            Vector3 mp = Input.mousePosition;
            // Fallback when both raw axes read zero: the cursor's pixel delta is divided by the
            // sensitivity, so multiplying by sens below moves the pen 1:1 with the cursor (36 px
            // at sens 18 gives dx 2, then 36 px again).
            if (Mathf.Abs(dx) < 0.0001f && Mathf.Abs(dy) < 0.0001f && s_lastMouseOk) {
                Vector3 dm = mp - s_lastMouse;
                if (dm.sqrMagnitude > 0.01f && sens > 0.01f) {
                    dx = dm.x / sens;          // screen px -> pen coordinates
                    dy = dm.y / sens;
                    s_usedCursorFallback = true;
                }
            }
            // Updated every frame, so the fallback always compares consecutive frames.
            s_lastMouse = mp; s_lastMouseOk = true;
            if (Mathf.Abs(dx) > 0.0001f || Mathf.Abs(dy) > 0.0001f) s_moved++;
            s_cursor.x = Mathf.Clamp(s_cursor.x + dx * sens, 6, Screen.width - 6);
            // Unity mouse y grows upward while GUI y grows downward, so dy is subtracted.
            s_cursor.y = Mathf.Clamp(s_cursor.y - dy * sens, 6, Screen.height - 6);

            if (down) {
                // The first point of each stroke is stored even if the pen did not move, so single
                // presses still leave a point.
                if (!s_wasDown) { s_strokeNo++; AddPoint(); }   // new stroke, stamp the start
                else {
                    int last = s_screen.Count;
                    // Within a stroke, a point is added only after the pen moves at least 1 px
                    // from the last stored point, so a still pen adds nothing.
                    if (last == 0 || (s_screen[last - 1] - s_cursor).sqrMagnitude >= 1f) AddPoint();
                }
            }
            s_wasDown = down;

            MagiaDrawSketch.LocalUpdate(p, s_screen, s_stroke, s_cursor);
            // The live aura starts only once 4 points exist, the same minimum Finish needs.
            MagiaGlyphLive.Tick(p, s_pts, s_session && s_pts.Count >= 4);
            } catch (Exception e) {
                MagiaLog.Once(MagiaRunicznaPlugin.Log, "runedraw.tick", "Rysowanie run: " + e.Message,
                    BepInEx.Logging.LogLevel.Warning);
                s_session = false;
                MagiaDrawSketch.LocalEnd(p, 2);
            }
        }

        /// <summary>
        /// Recognizer points negate y, so the recognizer works with y pointing up while the screen
        /// list keeps GUI orientation.
        /// </summary>
        static void AddPoint() {
            s_screen.Add(s_cursor);
            s_stroke.Add(s_strokeNo);
            s_pts.Add(new MagiaGlyphRecognizer.Pt(s_cursor.x, -s_cursor.y, s_strokeNo));
        }

        /// <summary>
        /// Adds only the distances between points of the same stroke, so the jump from one stroke's
        /// end to the next stroke's start does not count; two 30 px strokes 200 px apart give 60.
        /// </summary>
        static float PathLength() {
            float len = 0f;
            for (int i = 1; i < s_screen.Count; i++) {
                if (s_stroke[i] == s_stroke[i - 1])
                    len += Vector2.Distance(s_screen[i], s_screen[i - 1]);
            }
            return len;
        }

        /// <summary>
        /// Decision order: too short, then a shape template for placement, then a bindrune, then a
        /// base rune with ids 0 to 23, otherwise unrecognised.
        /// </summary>
        static void Finish(Player p) {
            s_session = false;
            MagiaGlyphLive.Hide(p);   // aura ends with the drawing
            // The fade starts at once; every branch below sets its own colour and length, or
            // cancels the fade with -10.
            s_fadeStart = Time.unscaledTime;

            // Drawings with fewer than 4 points or under 40 px of in-stroke length end quietly,
            // with no message and no fade.
            if (s_pts.Count < 4 || PathLength() < 40f) {
                // Accidental whisker draws stay silent on screen; only the log keeps
                // the counters.
                if (s_pts.Count > 0 || s_moved == 0)
                    MagiaRunicznaPlugin.Log?.LogInfo(
                        $"Rysowanie run: za krótki rysunek - punkty {s_pts.Count}, długość {PathLength():0} px, klatki z ruchem myszy {s_moved}, kursor zastępczy {s_usedCursorFallback}");
                s_screen.Clear(); s_stroke.Clear(); s_fadeStart = -10f;
                MagiaDrawSketch.LocalEnd(p, 2);
                return;
            }
            // Shape templates win first.
            MagiaGlyphShape.Result shapeFirst = MagiaGlyphShape.Classify(s_pts);
            // Shape templates take priority: an accepted kind never reaches rune recognition and
            // starts placement instead.
            if (MagiaGlyphPlace.Accepts(shapeFirst.Kind)) {
                MagiaRunicznaPlugin.Log?.LogInfo(
                    $"Rysowanie run: znak kształtu {shapeFirst.Kind}, kresek w środku {shapeFirst.Inner.Count}");
                // The ink glides onto the ideal shape; without connected geometry
                // the trail is dropped.
                if (!StartSnap(shapeFirst)) { s_fadeStart = -10f; s_screen.Clear(); s_stroke.Clear(); }
                MagiaGlyphLive.Hide(p);
                s_label = ""; s_guide = ""; s_labelRune = -1;
                MagiaDrawSketch.LocalEnd(p, 2);
                MagiaGlyphPlace.Begin(p, shapeFirst);
                return;
            }
            // Resolve goes through MagiaBindSureRules, so BindSure can turn an uncertain bindrune
            // reading into a non-match.
            MagiaGlyphRecognizer.Result r = MagiaBindSureRules.Resolve(s_pts);
            MagiaRunicznaPlugin.Log?.LogInfo(
                $"Rysowanie run: linie proste {r.Segments}, wynik {r.Name} (ok {r.Ok}, odl. {r.Distance:0.00}, drugi id {r.SecondId} {r.SecondDistance:0.00})");

            // Bindrune ids start at 24; a failed TryActivate still shows its reason as the label
            // in the bindrune colour.
            if (r.Ok && MagiaBindrune.IsBind(r.Id)) {
                // Mine tints the legacy colour through the local player's colour choice.
                s_fadeColor = Mine(MagiaBindrune.ColorOf(r.Id));
                s_fadeLen = 1.1f;
                s_labelRune = -1;
                string why;
                if (MagiaBindrune.TryActivate(p, r.Id, out why)) {
                    s_label = why;
                    // Peers see the bindrune too.
                    try { ZPackage mz = MagiaPeerFx.Begin(MagiaPeerFx.Kind.RuneDrawn);
                          mz.Write(r.Id); MagiaPeerFx.Send(p, mz); }
                    catch (Exception e) { MagiaLog.Site("MagiaRuneDraw.Finish#1", e); }
                    Flash(p, r.Id);
                } else {
                    s_label = why;   // the reason it did not fire
                    MagiaDrawSketch.LocalEnd(p, 0);
                }
            } else if (r.Ok && r.Id >= 0 && r.Id < 24) {
                MagiaRuneId id = (MagiaRuneId)(byte)r.Id;
                // Alpha is forced to 1 so the fade formula alone controls transparency.
                s_fadeColor = Mine(MagiaBookExtras.GlyphColors[r.Id]); s_fadeColor.a = 1f;
                s_fadeLen = 1.1f;
                s_labelRune = r.Id;
                MagiaBookState.EnsureLoaded();
                string nm = MagiaBookAccess.DisplayNameMeaning(id);
                // A locked rune shows its name with a note and a centre message but changes
                // nothing; an unlocked one becomes active, is recorded, sent to peers and flashed.
                if (MagiaBookState.GetUnlock(id) >= 1) {
                    MagiaBookState.SetActive(id);
                    MagiaBookExtras.OnSwitched(id);
                    s_label = nm;
                    try { MagiaChronicle.Drawn(id); }
                    catch (Exception e) { MagiaLog.Site("MagiaRuneDraw.Kronika", e); }
                    // Peers see the drawn rune, and it floats up over the drawer.
                    try { ZPackage sz = MagiaPeerFx.Begin(MagiaPeerFx.Kind.RuneDrawn);
                          sz.Write(r.Id); MagiaPeerFx.Send(p, sz); }
                    catch (Exception e) { MagiaLog.Site("MagiaRuneDraw.Finish#2", e); }
                    Flash(p, r.Id);
                } else {
                    s_label = $"{nm} — ta runa nie jest jeszcze odblokowana";
                    Msg($"Ta runa nie jest jeszcze odblokowana: {nm}");
                    MagiaDrawSketch.LocalEnd(p, 0);
                }
            } else {
                // Grey trail with a shorter 0.9 s fade; the label stays empty, and only the
                // optional guide names the closest rune.
                s_fadeColor = new Color(0.6f, 0.6f, 0.6f, 1f);
                s_fadeLen = 0.9f;
                s_labelRune = -1;
                s_label = "";  // the grey trail already says no
                Msg("Nie rozpoznano runy");
                MagiaDrawSketch.LocalEnd(p, 0);
                // The guide is shown only for base-rune ids, even when the closest match was a
                // bindrune.
                if (ShowGuide != null && ShowGuide.Value && r.Id >= 0 && r.Id < 24) {
                    s_guide = "Najbliżej: " + MagiaBookAccess.DisplayNameMeaning((MagiaRuneId)(byte)r.Id);
                }
            }
            // Names the second candidate only when its id is a valid index into Names, otherwise
            // "-".
            MagiaRunicznaPlugin.Log?.LogInfo(
                $"Rysowanie run: {(r.Ok ? $"rozpoznano {r.Name}" : $"nie rozpoznano, najbliżej {r.Name}, potem {(r.SecondId >= 0 && r.SecondId < MagiaGlyphRecognizer.Names.Length ? MagiaGlyphRecognizer.Names[r.SecondId] : "-")}")}, punkty {s_pts.Count}, kreski {s_strokeNo}, odległość {r.Distance:0.00}, przewaga {r.Margin:0.00}");
        }

        /// <summary>
        /// Resolves the colour through the local player's colour number, with the given colour as
        /// the fallback.
        /// </summary>
        static Color Mine(Color legacy) {
            return MagiaRuneColor.Resolve(MagiaRuneColor.LocalNo, legacy);
        }
        /// <summary>
        /// Message failures are logged and ignored, so Finish always completes.
        /// </summary>
        static void Msg(string s) {
            try { MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, s); }
            catch (Exception e) { MagiaLog.Site("MagiaRuneDraw.Msg#1", e); }
        }

        // Known bindrunes shown as a strip while drawing: each cell holds the
        // glyph with its name below; the name sets the cell height (multi-word
        // names wrap).
        static readonly List<int> s_known = new List<int>(4);

        /// <summary>Strip of unlocked bindrunes — glyph on top, name below.</summary>
        static void BindSheet() {
            // Bindrune ids follow the 24 base runes, one per row of BindStrokes, and only unlocked
            // ones get a cell.
            s_known.Clear();
            for (int i = 0; i < MagiaRuneGlyphTable.BindStrokes.Length; i++) {
                int id = 24 + i;
                if (MagiaBindrune.Unlocked(id, out _)) s_known.Add(id);
            }
            if (s_known.Count == 0) return;
            // The styles and 1x1 background texture are built on the first call and reused.
            if (s_sheetName == null) {
                s_sheetName = new GUIStyle(GUI.skin.label) {
                    fontSize = 18, fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.LowerLeft
                };
                s_sheetName.normal.textColor = new Color(0.92f, 0.88f, 0.74f, 1f);
                s_sheetSub = new GUIStyle(GUI.skin.label) {
                    fontSize = 14, alignment = TextAnchor.UpperLeft
                };
                s_sheetSub.normal.textColor = new Color(0.75f, 0.72f, 0.62f, 1f);
                s_sheetBg = new Texture2D(1, 1);
                s_sheetBg.SetPixel(0, 0, new Color(0.08f, 0.08f, 0.09f, 0.62f));
                s_sheetBg.Apply();
            }
            // Custom names run up to 30 characters: names wrap, cells grow with
            // them, and the strip shrinks its font when it would run past the
            // screen edges.
            var saved = s_sheetName.alignment;
            bool savedWrap = s_sheetName.wordWrap;
            int savedSize = s_sheetName.fontSize;
            int savedSub = s_sheetSub.fontSize;
            s_sheetName.alignment = TextAnchor.UpperCenter; s_sheetName.wordWrap = true;
            // The measure callback sets the font for the trial scale kk and returns the cell width
            // needed by the widest single word and the height of the tallest wrapped name; it is
            // called again for each shrink step.
            var cells = BindStripLayout(Screen.width, Screen.height, s_known.Count, kk => {
                s_sheetName.fontSize = Mathf.Max(BindFontMin,
                    Mathf.RoundToInt(BindFont * kk));
                float wordMax = 0, nameH = 0;
                foreach (int id in s_known)
                    foreach (string w in MagiaBindrune.Name(id).Split(' '))
                        wordMax = Mathf.Max(wordMax, s_sheetName.CalcSize(new GUIContent(w)).x);
                // A cell is at least BindCellW wide at this scale, or wider when one word plus
                // padding needs more; names wrap inside that width.
                float cell = Mathf.Max(BindCellW * kk, wordMax + BindNamePad * kk);
                foreach (int id in s_known)
                    nameH = Mathf.Max(nameH, s_sheetName.CalcHeight(
                        new GUIContent(MagiaBindrune.Name(id)), cell - BindNamePad * kk));
                // The returned width excludes the BindCellW floor because BindStripLayout applies
                // it.
                return new Vector2(wordMax + BindNamePad * kk,
                    nameH + 2f * kk);
            }, out float k);
            if (cells.Length == 0) {
                s_sheetName.alignment = saved; s_sheetName.wordWrap = savedWrap;
                s_sheetName.fontSize = savedSize;
                return;
            }
            // The background reaches 10 px times k past the first and last cell and starts
            // BindNameTop above the first cell.
            Rect bg = new Rect(cells[0].x - 10f * k, cells[0].y - BindNameTop * k,
                cells[cells.Length - 1].xMax - cells[0].x + 20f * k,
                cells[0].height + 12f * k);
            GUI.color = Color.white;
            GUI.DrawTexture(bg, s_sheetBg);
            // The callback left the font at the last trial scale, so it is set again for the final
            // k.
            s_sheetName.fontSize = Mathf.Max(BindFontMin,
                Mathf.RoundToInt(BindFont * k));          // same size the layout measured
            for (int i = 0; i < s_known.Count; i++) {
                int id = s_known[i];
                Rect cell = cells[i];
                float iconPx = BindIcon * k;
                Texture2D gt = MagiaBindrune.GlyphTexture(id);
                if (gt != null)
                    GUI.DrawTexture(new Rect(cell.center.x - iconPx / 2f,
                        cell.y + 2f * k, iconPx, iconPx), gt);
                // The name sits below the icon with a BindNameTop gap and fills the rest of the
                // cell down to its bottom.
                float gy = cell.y + iconPx + BindNameTop * k;
                GUI.Label(new Rect(cell.x + 2f * k, gy,
                    cell.width - 4f * k, cell.yMax - gy),
                    MagiaBindrune.Name(id), s_sheetName);
            }
            s_sheetName.alignment = saved; s_sheetName.wordWrap = savedWrap;
            s_sheetName.fontSize = savedSize;
            s_sheetSub.fontSize = savedSub;
        }

        // Every bind-name length must still fit the strip across resolutions,
        // including extra-long custom names (30 chars).
        internal static bool BindStripSmoke() {
            // Name sets cover short, long multi-word, five-entry, and one very long single-word
            // case.
            var cases = new[] {
                new[] { "Korzenie Starca", "Mgielny Całun", "Brama Nieba", "Pożoga" },
                new[] { "Korzenie Starca Starożytnego Boru", "Mgielny Całun Nieskończoności",
                        "Brama Nieba", "Pożoga" },
                new[] { "Korzenie Starca", "Mgielny Całun", "Brama Nieba", "Pożoga", "Spokojne Niebo" },
                new[] { "Korzenie Starca Starożytnego Boru", "Mgielny Całun Nieskończoności",
                        "Brama Nieba", "Pożoga", "Spokojne Niebo" },
                new[] { "Niezwykłoprzedługanazwa Runy", "A" },
            };
            var resolutions = new[] {
                new Vector2(1024, 576), new Vector2(1024, 768), new Vector2(1280, 720),
                new Vector2(1920, 1080), new Vector2(2560, 1440), new Vector2(3840, 2160),
            };
            // Self-check of BindStripLayout without a GUI skin: returns false as soon as any case
            // fails.
            foreach (var res in resolutions)
                foreach (var names in cases) {
                    float wordMax = 0, lineH = 0; int lines = 0;
                    Func<float, Vector2> measure = kk => {
                        float fs = Mathf.Max(BindFontMin, Mathf.RoundToInt(BindFont * kk));
                        // Width is estimated at 0.58 of the font size per character instead of
                        // measured, so this check runs without GUIStyle.
                        float cw = 0.58f * fs;      // conservative character width
                        wordMax = 0;
                        foreach (string n in names)
                            foreach (string w in n.Split(' '))
                                wordMax = Mathf.Max(wordMax, w.Length * cw);
                        float cell = Mathf.Max(BindCellW * kk, wordMax + BindNamePad * kk);
                        float maxW = cell - BindNamePad * kk;
                        lines = 1; lineH = fs * 1.25f;
                        foreach (string n in names) {
                            int l = 1; float lw = 0;
                            foreach (string w2 in n.Split(' ')) {
                                float ww = w2.Length * cw;
                                // Greedy word wrap: a word joins the current line when line plus
                                // space plus word fits maxW, otherwise it starts a new line.
                                if (lw > 0 && lw + cw + ww > maxW) { l++; lw = ww; }
                                else lw += (lw > 0 ? cw : 0f) + ww;
                            }
                            lines = Mathf.Max(lines, l);
                        }
                        return new Vector2(wordMax + BindNamePad * kk,
                            lines * lineH + 2f * kk);
                    };
                    // The callback also stores wordMax, lines and lineH in the captured locals
                    // that the checks below read.
                    var layout = BindStripLayout(res.x, res.y, names.Length, measure, out float k);
                    if (layout.Length != names.Length) return false;
                    // Runs the callback once more at the final k, because the layout loop may have
                    // shrunk k after its last call and left the locals from an older scale.
                    measure(k);
                    for (int i = 0; i < layout.Length; i++) {
                        var r = layout[i];
                        if (r.x < 0f || r.xMax > res.x || r.yMax > res.y || r.y < 0f)
                            return false;
                        if (Mathf.Abs(r.y - layout[0].y) > 0.01f
                            || Mathf.Abs(r.width - layout[0].width) > 0.01f) return false;
                        if (i > 0 && r.Overlaps(layout[i - 1])) return false;
                        // Each cell must fit its widest word with padding and the icon plus every
                        // wrapped line.
                        if (r.width < wordMax + BindNamePad * k - 0.01f) return false;
                        if (r.height < (BindIcon + BindNameTop) * k + lines * lineH - 0.01f) return false;
                    }
                    // The strip must fit within 96% of the screen width, except when k already
                    // reached the 0.3 floor and cannot shrink further.
                    if (layout[layout.Length - 1].xMax - layout[0].x > res.x * 0.96f + 0.5f
                        && k > 0.31f) return false;
                }
            return true;
        }

        /// <summary>
        /// Returns n equal cells centred at the bottom of the screen and outputs the scale k used;
        /// measure(k) supplies the width and name height that the content needs at scale k.
        /// </summary>
        internal static Rect[] BindStripLayout(float sw, float sh, int n,
                Func<float, Vector2> measure, out float k) {
            // Starting scale follows screen height: 1080 gives 1, 720 is raised to 0.8, and 2160
            // is lowered to 1.5.
            k = Mathf.Clamp(sh / 1080f, 0.8f, 1.5f);
            if (n <= 0) return new Rect[0];
            float cellW = BindCellW * k, cellH = BindCellH * k;
            // Shrinks k until the row fits, for at most 40 rounds, and stops at the 0.3 floor.
            for (int iter = 0; iter < 40; iter++) {
                Vector2 need = measure(k);      // longest word x, name height
                // Long names wrap into taller, wider cells:
                cellW = Mathf.Max(BindCellW * k, need.x);
                cellH = Mathf.Max(BindCellH * k, (BindIcon + BindNameTop) * k + need.y + 4.0f * k);
                // Needed width counts 20 px times k of margin for the background, although the
                // cells themselves are centred without it; five 96 px cells at k 1 need 480 + 24 +
                // 20 = 524, which fits 0.96 of a 1024 px screen.
                float need2 = n * cellW + (n - 1) * BindGap * k + 20f * k;
                if (need2 <= sw * 0.96f || k <= 0.3f) break;
                // Each round cuts k by at least 5%, or straight to the ratio that would fit, but
                // never below 0.3.
                k = Mathf.Max(0.3f, Mathf.Min(k * 0.95f, k * sw * 0.96f / need2));
            }
            float gap = BindGap * k;
            float total = n * cellW + (n - 1) * gap;
            float x = (sw - total) * 0.5f;
            // The cell's bottom edge sits BindBottom plus BindNameTop (18 px at k 1) above the
            // screen bottom.
            float y = sh - BindBottom * k - BindNameTop * k - cellH;
            var cells = new Rect[n];
            for (int i = 0; i < n; i++)
                cells[i] = new Rect(x + i * (cellW + gap), y, cellW, cellH);
            return cells;
        }

        // Strip layout constants.
        internal const float BindNamePad = 12f;      // name margins inside the cell
        /// <summary>
        /// Also the gap between icon and name inside a cell and part of the bottom margin.
        /// </summary>
        internal const float BindNameTop = 6f;
        internal const float BindCellW = 96f;
        internal const float BindCellH = 84f;

        internal static Rect[] BindStripCells(float sw, float sh, int n, out float k) {
            k = Mathf.Clamp(sh / 1080f, 0.8f, 1.5f);
            if (n <= 0) { return new Rect[0]; }
            float maxW = n * BindCellW + (n - 1) * BindGap + 20f;
            k = Mathf.Max(0.3f, Mathf.Min(k, sw * 0.96f / maxW));
            float cellW = BindCellW * k, cellH = BindCellH * k;
            float gap = BindGap * k;
            float total = n * cellW + (n - 1) * gap;
            float x = (sw - total) * 0.5f;
            float y = sh - BindBottom * k - BindNameTop * k - cellH;
            var cells = new Rect[n];
            for (int i = 0; i < n; i++)
                cells[i] = new Rect(x + i * (cellW + gap), y, cellW, cellH);
            return cells;
        }
        internal const float BindFont = 15f, BindIcon = 46f, BindGap = 6f,
                             BindBottom = 12f;
        internal const int BindFontMin = 12;
        /// <summary>
        /// True while drawing or while a fade or snap is still running.
        /// </summary>
        internal static bool WantsGui => s_session || s_fadeStart >= 0f;

        /// <summary>Draws the trail, the pen light and the recognised name;
        /// runs on Repaint only.</summary>
        public static void OnGUI() {
            try {
            // Drawing only on Repaint avoids painting the trail once per input event.
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            if (!MagiaHudGate.InGame) return;   // trail does not leak to the menu screen
            float alpha = 1f, width = 1f;        // fade/snap overrides
            float fadeT = 0f;
            int col = MagiaRuneColor.LocalNo;
            // Default gold ink, tinted through the local player's colour choice.
            Color c = MagiaRuneColor.Resolve(col, new Color(1f, 0.84f, 0.42f, 1f));
            // How far the core pass moves the colour toward white: TrailCore for a chosen colour,
            // 0.6 otherwise.
            float glowAdd = col > 0 ? MagiaRuneColor.TrailCore : 0.6f;

            if (!s_session) {
                // Once Finish has run, the trail is drawn only while the fade lasts; after it ends
                // the lists and snap state are cleared.
                if (s_fadeStart < 0f) { return; }
                // Fade progress runs from 0 to 1 over s_fadeLen seconds of unscaled time, so
                // pausing does not stop it.
                float t = (Time.unscaledTime - s_fadeStart) / s_fadeLen;
                if (t >= 1f) {
                    s_fadeStart = -10f; s_screen.Clear(); s_stroke.Clear();
                    s_snap = false; return;
                }
                // A plain fade uses alpha 1 - t², staying bright at first: t 0.5 gives 0.75 and t
                // 0.9 gives 0.19.
                alpha = s_snap ? MagiaGlyphSnap.Alpha(t) : 1f - t * t;
                c = s_fadeColor;
                if (s_snap) { width = MagiaGlyphSnap.Thin(t); fadeT = t; }
            }
            if (s_dot == null) s_dot = MakeDot();

            Color prev = GUI.color;
            GUI.depth = -1000;
            // A snap draws the gliding shape instead of the smoothed trail.
            List<List<Vector2>> strokes = s_snap ? SnapFrame(fadeT) : Smoothed();
            for (int pass = 0; pass < 3; pass++) {
                // Outer glow -> inner glow -> warm core.
                float size = (pass == 0 ? 34f : (pass == 1 ? 16f : 7f)) * width;
                GUI.color = pass == 0 ? new Color(c.r, c.g, c.b, 0.22f * alpha)
                    : (pass == 1 ? new Color(c.r, c.g, c.b, 0.75f * alpha)
                        : new Color(Mathf.Lerp(c.r, 1f, glowAdd), Mathf.Lerp(c.g, 1f, glowAdd),
                                    Mathf.Lerp(c.b, 1f, glowAdd), alpha));
                // Dot spacing grows with size: a 34 px dot is stamped every 8.5 px, a 7 px dot
                // every 1.75 px, and no gap is under 1.5 px.
                float step = DotStep(size);
                foreach (var stroke in strokes) {
                    for (int i = 0; i < stroke.Count; i++) {
                        if (i == 0) {
                            GUI.DrawTexture(new Rect(stroke[0].x - size * 0.5f, stroke[0].y - size * 0.5f, size, size), s_dot);
                            continue;
                        }
                        Vector2 a = stroke[i - 1], b = stroke[i];
                        float d = Vector2.Distance(a, b);
                        // Each segment gets enough dots for the spacing: 20 px at step 8.5 gives
                        // 3, and a zero-length segment still gets 1.
                        int steps = Mathf.Max(1, Mathf.CeilToInt(d / step));
                        for (int s = 1; s <= steps; s++) {
                            Vector2 p = Vector2.Lerp(a, b, (float)s / steps);
                            GUI.DrawTexture(new Rect(p.x - size * 0.5f, p.y - size * 0.5f, size, size), s_dot);
                        }
                    }
                }
            }
            // Cursor light (the hot tip of the pen).
            if (s_session) {
                // Pen light pulses ±12% around 34 px, about once per second.
                float cr = 34f * (1f + 0.12f * Mathf.Sin(Time.unscaledTime * 6f));
                bool tinted = col > 0;
                GUI.color = tinted ? new Color(c.r, c.g, c.b, 0.45f) : new Color(1f, 0.8f, 0.35f, 0.45f);
                GUI.DrawTexture(new Rect(s_cursor.x - cr * 0.5f, s_cursor.y - cr * 0.5f, cr, cr), s_dot);
                GUI.color = tinted ? new Color(c.r, c.g, c.b, 0.95f) : new Color(1f, 0.88f, 0.5f, 0.95f);
                GUI.DrawTexture(new Rect(s_cursor.x - 8f, s_cursor.y - 8f, 16f, 16f), s_dot);
                GUI.color = tinted ? new Color(Mathf.Lerp(c.r, 1f, 0.7f), Mathf.Lerp(c.g, 1f, 0.7f), Mathf.Lerp(c.b, 1f, 0.7f), 1f)
                                   : new Color(1f, 1f, 0.92f, 1f);
                GUI.DrawTexture(new Rect(s_cursor.x - 3.5f, s_cursor.y - 3.5f, 7f, 7f), s_dot);
                // The bind sheet is visible while drawing with the book in hand.
                if (BookInHand()) BindSheet();
            }

            // Recognized name (or the hint) over the fading trail.
            string nameText = !s_session ? (s_label.Length > 0 ? s_label : s_guide) : "";
            if (nameText.Length > 0) {
                GUIStyle ls = s_labelStyle ?? (s_labelStyle = new GUIStyle(GUI.skin.label) {
                    fontSize = 18, alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold });
                GUIStyle st = ls;
                // The guide hint is drawn at 45% opacity, the label at full, both multiplied by
                // the fade.
                GUI.color = new Color(c.r, c.g, c.b, alpha * (s_label.Length > 0 ? 1f : 0.45f));
                MagiaUiSkin.ShadowLabel(new Rect(0f, Screen.height * 0.30f, Screen.width, 40f),
                    nameText,
                    st);
            }
            GUI.color = prev;
            } catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaRuneDraw.OnGUI#1", e); }
        }

        // When a shape template is recognised, the drawn ink glides onto its
        // ideal form instead of dissolving.
        static bool s_snap;
        /// <summary>
        /// Flat x,y arrays: the trail points, their targets on the ideal shape, and the positions
        /// for the current frame.
        /// </summary>
        static float[] s_snapSrc, s_snapTgt, s_snapDst;   // source / target / frame XY
        static float s_snapCx, s_snapCy;
        static List<List<Vector2>> s_snapLines;

        static bool StartSnap(MagiaGlyphShape.Result shape) {
            s_snap = false;
            // An ideal shape needs at least 3 points (6 floats), the trail at least 2, and the
            // stroke list must match the trail.
            if (shape == null || shape.Ideal == null || shape.Ideal.Length < 6 ||
                s_screen.Count < 2 || s_stroke.Count != s_screen.Count) return false;
            int n = s_screen.Count;
            s_snapSrc = new float[n * 2]; s_snapTgt = new float[n * 2]; s_snapDst = new float[n * 2];
            for (int i = 0; i < n; i++) { s_snapSrc[2 * i] = s_screen[i].x; s_snapSrc[2 * i + 1] = s_screen[i].y; }
            float[] ideal = new float[shape.Ideal.Length];
            // Shape coordinates come with y pointing up like the recognizer points, so y is
            // negated back to screen orientation, also for the centre below.
            for (int i = 0; i + 1 < ideal.Length; i += 2) { ideal[i] = shape.Ideal[i]; ideal[i + 1] = -shape.Ideal[i + 1]; }
            s_snapCx = shape.Cx; s_snapCy = -shape.Cy;
            {
                bool[] boundary = new bool[n];
                // MagiaGlyphSnap.Prepare fills s_snapTgt from the trail and the ideal shape, with
                // twice the shape radius as its size.
                MagiaGlyphSnap.Prepare(s_snapSrc, ideal, 2f * shape.R, s_snapTgt, boundary);
            }
            s_snapLines = new List<List<Vector2>> { };
            List<Vector2> cur = null;
            for (int i = 0; i < n; i++) {
                // Splits the trail into one list per stroke, matching how Smoothed draws it.
                if (i == 0 || s_stroke[i] != s_stroke[i - 1]) { cur = new List<Vector2> { }; s_snapLines.Add(cur); }
                cur.Add(s_screen[i]);
            }
            // Snap lasts 0.4 s in the shape's colour; OnGUI then uses the snap alpha and width
            // curves instead of the plain fade.
            s_fadeStart = Time.unscaledTime; s_fadeLen = 0.4f;
            s_fadeColor = Mine(MagiaGlyphArt.ColorOf(shape.Kind));
            s_fadeColor.a = 1f;
            s_snap = true;
            return true;
        }

        static List<List<Vector2>> SnapFrame(float t) {
            // Writes each frame's positions back into the stroke lists in place, walking them in
            // the same order they were built, so flat index k matches trail point k.
            MagiaGlyphSnap.Frame(s_snapSrc, s_snapTgt, s_snapCx, s_snapCy, t, s_snapDst);
            int k = 0;
            for (int s = 0; s < s_snapLines.Count; s++) {
                List<Vector2> line = s_snapLines[s];
                for (int i = 0; i < line.Count; i++, k++)
                    line[i] = new Vector2(s_snapDst[2 * k], s_snapDst[2 * k + 1]);
            }
            return s_snapLines;
        }

        /// <summary>Dot spacing scales with the dot size.</summary>
        internal static float DotStep(float size)
            => Mathf.Max(1.5f, size * 0.25f);

        internal static float DotStep_OLD(int pass)
            => pass == 0 ? 4f : 1.5f;

        static List<List<Vector2>> s_smoothCache;
        static int s_smoothCount = -1;

        /// <summary>
        /// Splits the trail into strokes and runs two Chaikin passes; the result is cached against
        /// the point count.
        /// </summary>
        static List<List<Vector2>> Smoothed() {
            // Two Chaikin passes, recomputed only when the trail changes.
            if (s_smoothCache != null && s_smoothCount == s_screen.Count) return s_smoothCache;
            var strokes = new List<List<Vector2>>();
            List<Vector2> cur = null;
            for (int i = 0; i < s_screen.Count; i++) {
                if (i == 0 || s_stroke[i] != s_stroke[i - 1]) { cur = new List<Vector2>(); strokes.Add(cur); }
                cur.Add(s_screen[i]);
            }
            for (int s = 0; s < strokes.Count; s++) {
                for (int pass = 0; pass < 2; pass++) {
                    var src = strokes[s];
                    // Strokes with fewer than 3 points stay unsmoothed.
                    if (src.Count < 3) break;
                    // Each pass keeps both ends and replaces every segment with its 1/4 and 3/4
                    // points, so 5 points become 10, then 20.
                    var dense = new List<Vector2>(src.Count * 2) { src[0] };
                    for (int i = 0; i + 1 < src.Count; i++) {
                        dense.Add(Vector2.Lerp(src[i], src[i + 1], 0.25f));
                        dense.Add(Vector2.Lerp(src[i], src[i + 1], 0.75f));
                    }
                    dense.Add(src[src.Count - 1]);
                    strokes[s] = dense;
                }
            }
            // The cache key is only the point count, which is why a session start resets it to -1.
            s_smoothCache = strokes; s_smoothCount = s_screen.Count;
            return strokes;
        }

        /// <summary>
        /// A 32x32 white dot whose alpha falls off from the centre; GUI.color sets the tint for
        /// each draw.
        /// </summary>
        static Texture2D MakeDot() {
            var t = new Texture2D(32, 32, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "MR_RysowanieKropka" };
            var px = new Color[32 * 32];
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++) {
                    float dx = (x + 0.5f) / 32f - 0.5f, dy = (y + 0.5f) / 32f - 0.5f;
                    // d is 0 at the centre and 1 at the edge of the inscribed circle; alpha (1 -
                    // d)² gives about 1 in the middle, 0.25 halfway out, and 0 at the corners.
                    float d = Mathf.Sqrt(dx * dx + dy * dy) * 2f;
                    float a = Mathf.Clamp01(1f - d);
                    a = a * a;
                    px[y * 32 + x] = new Color(1f, 1f, 1f, a);
                }
            t.SetPixels(px); t.Apply();
            return t;
        }
        /// <summary>
        /// A peer's packet carries only the rune id, which is flashed over that peer.
        /// </summary>
        static void OnPeer(Player p, ZPackage pkg) {
            try { int id = pkg.ReadInt(); Flash(p, id); }
            catch (Exception e) { MagiaLog.Site("MagiaRuneDraw.OnPeer#1", e); }
        }

        internal static void Flash(Player p, int id) {
            // Rejects negative ids and ids of 24 or above that are not bindrunes.
            if (p == null || id < 0 || id >= 24 && !MagiaBindrune.IsBind(id)) return;
            MagiaGlyphRecognizer.Shape sh = default;
            bool has = false;
            // Base-rune strokes come from the glyph table when the id has a row there, otherwise
            // bindrune strokes are used.
            if (id < MagiaRuneGlyphTable.Strokes.Length) { sh = new MagiaGlyphRecognizer.Shape(id, "", MagiaRuneGlyphTable.Strokes[id]); has = true; }
            if (!has && MagiaBindrune.IsBind(id)) { sh = new MagiaGlyphRecognizer.Shape(id, "", MagiaBindrune.Strokes(id)); has = true; }
            if (!has) return;
            // The colour follows the drawing player's own choice, not the local one.
            MagiaDrawSketch.Morph(p, sh,
                MagiaRuneColor.ForPlayer(p, MagiaBindrune.IsBind(id) ? MagiaBindrune.ColorOf(id) : MagiaBookExtras.GlyphColors[id]));
        }

        // ---------- Am I drawing right now? (for combat freezes) ----------
        // A glyph is drawn by holding LEFT ALT with the mouse, and that same
        // combination would otherwise attack or turn the character's look. While a
        // draw session is active, the mouse look is zeroed and the local player's
        // attacks are blocked.

        [HarmonyPatch(typeof(Player), nameof(Player.SetMouseLook))]
        static class FreezeLook {
            /// <summary>
            /// Zeroing the look input while a session runs keeps the mouse motion that moves the
            /// pen from turning the camera.
            /// </summary>
            static void Prefix(ref Vector2 mouseLook) {
                if (s_session) mouseLook = Vector2.zero;
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        static class BlockAttack {
            /// <summary>
            /// Skips the original StartAttack and reports false for the local player during a
            /// session or placement, and for any humanoid MagiaBindrune blocks.
            /// </summary>
            static bool Prefix(Humanoid __instance, ref bool __result) {
                if (((s_session || MagiaGlyphPlace.BlocksInput) && __instance == Player.m_localPlayer)
                    || MagiaBindrune.BlocksAttack(__instance)) {
                    __result = false;   // swing blocked entirely
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Each patch is applied separately, so if one fails the other still works, and the failure
        /// is only logged as a warning.
        /// </summary>
        public static void Apply(Harmony h) {
            try { h.CreateClassProcessor(typeof(FreezeLook)).Patch(); }
            catch (Exception e) { MagiaRunicznaPlugin.Log?.LogWarning($"Rysowanie run: brak blokady kamery: {e.Message}"); }
            try { h.CreateClassProcessor(typeof(BlockAttack)).Patch(); }
            catch (Exception e) { MagiaRunicznaPlugin.Log?.LogWarning($"Rysowanie run: brak blokady ataku: {e.Message}"); }
        }
    }
}

/*
 * Draws a round energy gauge for the local player with IMGUI, as stacked textures plus outlined
 * text, and can add a list of energy drains beside it. Bind registers the config entries,
 * including a one-time size migration. Awake hands Want, the visibility test, and DrawGui, the
 * draw callback, to MagiaGuiGate. On each frame DrawGui reads energy numbers at most every 0.1 s
 * and rereads the vanilla panel rect every 0.5 s. It then places the orb, steps the shared
 * animation state and rebuilds the orb texture only when s_gate says it is due. All state is
 * static, so every instance shares the textures, the sampled numbers and the animation.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace MagiaRuniczna
{
    // Kula przepływu – 0.40.470, wygląd v1: kula energii w prawym dolnym rogu ekranu.
    //
    // Lustro energii lokalnego gracza – kula wypełniona wolnym przepływem względem całkowitego.
    // Liczby czytane co 100 ms, tekstura kuli składana tylko wtedy, gdy pozwala na to bramka.
    //
    // GRANICA 0.40.591: obok kuli — lista poborów (gdy naraz pobierają co najmniej 2 źródła).
    internal sealed class MagiaFlowOrb : MonoBehaviour
    {
        /// <summary>
        /// Animated state (Vis, Med, Breath, Pulse, Ring) is stepped once per drawn frame, read by
        /// the compose gate and the layer alphas, and its Vis is zeroed by Want while hidden.
        /// </summary>
        static readonly FlowOrbState s_st = new FlowOrbState();
        static readonly FlowOrbComposeGate s_gate = new FlowOrbComposeGate();
        /// <summary>
        /// A reused buffer for GetWorldCorners, filled by ScreenRect on every call.
        /// </summary>
        static readonly Vector3[] s_corners = new Vector3[4];
        /// <summary>
        /// A UV rect that starts at v = 1 with height -1, so each layer drawn with it is flipped
        /// vertically.
        /// </summary>
        static readonly Rect s_flip = new Rect(0f, 1f, 1f, -1f);
        internal static ConfigEntry<bool> OnCfg;
        internal static ConfigEntry<bool> DrainsCfg;
        internal static ConfigEntry<float> SizeCfg, AlphaCfg, OffXCfg, OffYCfg;
        /// <summary>
        /// Starting at -10 makes the first DrawGui read numbers and the panel at once, and keeps
        /// the key bar rect stale until MagiaKeyBar.LastRect succeeds.
        /// </summary>
        static float s_sampleAt = -10f, s_panelAt = -10f, s_barAt = -10f;
        /// <summary>
        /// The last rounded tenths and seconds, so the strings are rebuilt only when the shown
        /// value changes. s_lastFrame stops a second draw within one frame.
        /// </summary>
        static int s_tenths = -1, s_secs = -1, s_lastFrame = -1;
        static string s_freeText = "0,0 Y/s", s_timeText = "0:00";
        static FlowOrbCompose s_comp;
        static Texture2D s_orb, s_glass, s_haloB, s_haloG, s_rim, s_ring;
        static GUIStyle s_numSt, s_timeSt, s_drainSt;
        static float s_total, s_free, s_medSec;
        static bool s_upkeep;
        static Rect s_barR, s_panelR;
        static bool s_hasPanel;

        // Domyślne SizeCfg od 0.40.509 to 0.85 – jednorazowe przestawienie dawnej wartości, strzeżone znacznikiem technicznym.
        internal static void Bind(ConfigFile cfg)
        {
            // All entries share this section name, so renaming it would leave saved values under
            // the old section.
            const string S = "13 - Kula przeplywu (lokalne)";
            OnCfg = cfg.Bind(S, "KulaPrzeplywuV1", true,
                "0.40.470: kula przepływu w prawym dolnym rogu ekranu (wolny przepływ względem całkowitego, obciążenia na ciemno, złoty obrys i czas podczas medytacji). Tylko wygląd, nic nie zmienia w liczbach. Widoczna dopiero od EnergiaZakresV1 = 5. Domyślnie włączona.");
            SizeCfg = cfg.Bind(S, "KulaPrzeplywuRozmiarV1", 0.85f,
                new ConfigDescription("0.40.470: rozmiar kuli przepływu (mnożnik; 1 = 148 pikseli przy ekranie 1080p, rośnie z rozdzielczością). Zakres 0,5–2. Od 0.40.509 domyślnie 0,85.", new AcceptableValueRange<float>(0.5f, 2f)));
            // Must run after SizeCfg is bound, because the migration reads and writes
            // SizeCfg.Value.
            MigrateSize509(cfg, S);
            DrainsCfg = cfg.Bind(S, "ListaPoboruV1", true,
                "0.40.591: lista poborów obok kuli przepływu – gdy naraz pobierają energię co najmniej 2 źródła, widać każde z nazwą i Y/s (np. „Othala – strumień 3,0 Y/s”, „Kręgi – utrzymanie 0,5 Y/s”). Domyślnie włączona.");
            AlphaCfg = cfg.Bind(S, "KulaPrzeplywuPrzezroczystoscV1", 0.95f,
                new ConfigDescription("0.40.470: przezroczystość kuli przepływu (1 = pełna, 0,25 = bardzo przezroczysta). Domyślnie 0,95.", new AcceptableValueRange<float>(0.25f, 1f)));
            OffXCfg = cfg.Bind(S, "KulaPrzeplywuPrzesuniecieXV1", 0f,
                new ConfigDescription("0.40.470: przesunięcie kuli przepływu w lewo od prawej krawędzi ekranu (piksele przy 1080p, skalowane z rozdzielczością). Domyślnie 0 = róg z marginesem.", new AcceptableValueRange<float>(0f, 900f)));
            OffYCfg = cfg.Bind(S, "KulaPrzeplywuPrzesuniecieYV1", 0f,
                new ConfigDescription("0.40.470: przesunięcie kuli przepływu w górę od dolnej krawędzi ekranu (piksele przy 1080p, skalowane z rozdzielczością). Domyślnie 0 = róg z marginesem.", new AcceptableValueRange<float>(0f, 900f)));
        }

        // Jednorazowe przestawienie rozmiaru według MagiaFlowOrbRules.MigrateSize (suwak nadal od ręki).
        static void MigrateSize509(ConfigFile cfg, string sec)
        {
            try
            {
                // A persisted flag entry. Once it is true the migration returns early on every
                // later start, so a size chosen later by the user stays.
                var mig = cfg.Bind(sec, "KulaPrzeplywuRozmiarMigracja509V1", false,
                    "0.40.509: znacznik techniczny – prawda = rozmiar kuli przepływu został już jednorazowo przestawiony z dawnej domyślnej 1 na 0,85. Nie zmieniaj.");
                if (mig.Value) return;
                float cur = SizeCfg.Value;
                float mig2 = MagiaFlowOrbRules.MigrateSize(cur);
                // The size is written only when the rule gives a different value.
                if (mig2 != cur) SizeCfg.Value = mig2;
                // The flag is set even when the size did not change, so a custom size is checked
                // only once.
                mig.Value = true;
                MagiaRunicznaPlugin.Log?.LogInfo("0.40.509: kula przepływu – " + (mig2 != cur ? "rozmiar " + cur + " → " + mig2 : "rozmiar bez zmian (własny: " + cur + ")"));
            }
            catch (Exception ex) { MagiaLog.Site("MagiaFlowOrb.MigrateSize509", ex); }
        }

        /// <summary>
        /// False until Bind has run.
        /// </summary>
        internal static bool On { get { return OnCfg != null && OnCfg.Value; } }

        void Awake()
        {
            MagiaGuiGate.Attach(gameObject, "KulaPrzeplywu", Want, DrawGui);
        }

        internal static bool Want()
        {
            var player = Player.m_localPlayer;
            bool hidden = false;
            // && binds tighter than ||, so this is (Hud exists and the user hid it) or loading. If
            // it throws, hidden stays false.
            try { hidden = Hud.instance != null && Hud.IsUserHidden() || MagiaHudGate.Loading; }
            catch (Exception ex) { MagiaLog.Site("MagiaFlowOrb.Hidden", ex); }
            // The literal 5 is the scope level passed to MagiaFlowOrbRules.Show, the same minimum
            // the config text gives for EnergiaZakresV1.
            bool want = MagiaFlowOrbRules.Show(On, MagiaEnergyFlowOrbView.Scope, 5, MagiaEnergyFlowOrbView.FlowOn,
                MagiaHudGate.InGame, player != null && !player.IsDead(), hidden);
            // Zeroing Vis makes the orb fade in from nothing when shown again. Resetting
            // s_sampleAt makes the next draw read fresh numbers at once.
            if (!want) { s_st.Vis = 0f; s_sampleAt = -10f; }
            return want;
        }

        // Okna, nad którymi kula znika.
        static bool Blocked()
        {
            try
            {
                // If any check throws, the orb is treated as not blocked.
                if (GrimuarUI.IsOpen || MagiaPillarPanel.IsOpen || MagiaAltarPanel.IsOpen || MagiaRuneStationPanel.IsOpen)
                    return true;
                return Minimap.IsOpen() || Console.IsVisible() || TextInput.IsVisible() ||
                    Menu.IsVisible() || StoreGui.IsVisible();
            }
            catch (Exception ex) { MagiaLog.Site("MagiaFlowOrb.Blocked", ex); return false; }
        }

        /// <summary>
        /// Turns a RectTransform into a top-left-origin GUI rect. Corners 0 and 2 are bottom-left
        /// and top-right, and the camera stays null for overlay canvases. Example: lb (100,50) and
        /// rtp (300,150) on a 1080-high screen give x 100..300, y 930..1030. Inactive objects, and
        /// rects 1 px or smaller, return false.
        /// </summary>
        static bool ScreenRect(RectTransform rt, out Rect r)
        {
            r = default(Rect);
            if (rt == null || !rt.gameObject.activeInHierarchy) return false;
            rt.GetWorldCorners(s_corners);
            Canvas cv = rt.GetComponentInParent<Canvas>(); Camera cam = null;
            if (cv != null) { cv = cv.rootCanvas; if (cv.renderMode != RenderMode.ScreenSpaceOverlay) cam = cv.worldCamera; }
            Vector2 lb = RectTransformUtility.WorldToScreenPoint(cam, s_corners[0]);
            Vector2 rtp = RectTransformUtility.WorldToScreenPoint(cam, s_corners[2]);
            r = Rect.MinMaxRect(lb.x, Screen.height - rtp.y, rtp.x, Screen.height - lb.y);
            return r.width > 1f && r.height > 1f;
        }

        /// <summary>
        /// The orb is tested as an s by s square with its top-left corner at (x, y).
        /// </summary>
        static bool OverlapsRect(RectTransform rt, float x, float y, float s)
        {
            Rect r;
            return ScreenRect(rt, out r) && MagiaKeyBarRules.Overlap(x, y, s, s, r.x, r.y, r.width, r.height);
        }

        /// <summary>
        /// The orb hides when any of the four inventory panels overlaps it. If this throws, it
        /// counts as uncovered.
        /// </summary>
        static bool InventoryCovers(float x, float y, float s)
        {
            try
            {
                if (!InventoryGui.IsVisible()) return false;
                InventoryGui gui = InventoryGui.instance;
                return gui != null && (OverlapsRect(gui.m_player, x, y, s) || OverlapsRect(gui.m_container, x, y, s)
                    || OverlapsRect(gui.m_crafting, x, y, s) || OverlapsRect(gui.m_info, x, y, s));
            }
            catch (Exception ex) { MagiaLog.Site("MagiaFlowOrb.Inventory", ex); return false; }
        }

        /// <summary>
        /// Builds an n by n RGBA32 texture without mipmaps from px, which must hold n*n pixels.
        /// Apply(false, false) keeps the pixels readable, which lets s_orb be rewritten later.
        /// </summary>
        static Texture2D Tex(uint[] px, int n)
        {
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false);
            t.filterMode = FilterMode.Bilinear; t.wrapMode = TextureWrapMode.Clamp; t.hideFlags = HideFlags.HideAndDontSave;
            t.SetPixelData(px, 0); t.Apply(false, false);
            return t;
        }

        static void Prepare()
        {
            // s_comp is assigned last and serves as the done flag for the whole set.
            if (s_comp != null) return;
            s_glass = Tex(MagiaFlowOrbArt.Glass(), 256);
            s_haloB = Tex(MagiaFlowOrbArt.Halo(false), 128);
            s_haloG = Tex(MagiaFlowOrbArt.Halo(true), 128);
            s_rim = Tex(MagiaFlowOrbArt.MedRim(), 256);
            s_ring = Tex(MagiaFlowOrbArt.Ring(), 256);
            var comp = new FlowOrbCompose();
            // Holds the composed orb at 160 px. DrawGui overwrites its pixels with s_comp.Out
            // whenever the gate is due.
            s_orb = Tex(comp.Out, 160);
            // GUI.skin is usable only during OnGUI, which is why Prepare runs from DrawGui and not
            // from Awake.
            s_numSt = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter,
                wordWrap = false, clipping = TextClipping.Overflow };
            s_timeSt = new GUIStyle(s_numSt);
            s_drainSt = new GUIStyle(s_numSt) { alignment = TextAnchor.MiddleRight, fontStyle = FontStyle.Normal };
            s_comp = comp;
        }

        // Warstwa: tekstura, średnica i przezroczystość jednorazowe; macierz ustawia wywołujący.
        static void Layer(Texture2D t, float cx, float cy, float size, float alpha)
        {
            // Layers that are almost invisible are skipped. GUI.color is left changed, and DrawGui
            // restores it at the end.
            if (alpha <= 0.004f) return;
            GUI.color = new Color(1f, 1f, 1f, alpha);
            GUI.DrawTextureWithTexCoords(new Rect(cx - size * 0.5f, cy - size * 0.5f, size, size), t, s_flip, true);
        }

        // Konturowany tekst: cztery przesunięte cienie, na wierzchu tekst we właściwym kolorze.
        static void Outlined(Rect r, string text, GUIStyle st, Color col, float o)
        {
            // The outline alpha follows the text alpha, so both fade together.
            var outline = new Color(0.03f, 0.025f, 0.02f, 0.92f * col.a);
            st.normal.textColor = outline;
            // Four copies at diagonal offsets of o px form the outline.
            GUI.Label(new Rect(r.x - o, r.y - o, r.width, r.height), text, st);
            GUI.Label(new Rect(r.x + o, r.y + o, r.width, r.height), text, st);
            GUI.Label(new Rect(r.x - o, r.y + o, r.width, r.height), text, st);
            GUI.Label(new Rect(r.x + o, r.y - o, r.width, r.height), text, st);
            // Writes into the shared style, so its color holds the last call's value.
            st.normal.textColor = col;
            GUI.Label(r, text, st);
        }

        static void DrawGui()
        {
            try
            {
                // Only Repaint events draw; layout and input events return at once.
                if (Event.current == null || Event.current.type != EventType.Repaint) return;
                int frame = Time.frameCount;
                if (frame == s_lastFrame) return;
                s_lastFrame = frame;
                Prepare();
                float time = Time.unscaledTime;
                float w = Screen.width, h = Screen.height;
                // Unscaled time keeps the readings updating while the game is paused or slowed.
                if (time - s_sampleAt >= 0.1f)
                {
                    s_sampleAt = time;
                    MagiaEnergyFlowOrbView.Sample(out s_total, out s_free, out s_medSec);
                    s_upkeep = MagiaEnergyFlowOrbView.Upkeep;
                    int tt = MagiaFlowOrbRules.Tenths(s_free);
                    // The string is rebuilt only when the value in tenths changes, for example
                    // 2.94 to 3.01.
                    if (tt != s_tenths) { s_tenths = tt; s_freeText = MagiaFlowOrbRules.FreeText(s_free); }
                    int ss = MagiaFlowOrbRules.Seconds(s_medSec);
                    if (ss != s_secs) { s_secs = ss; s_timeText = MagiaFlowOrbRules.TimeText(s_medSec); }
                }
                if (time - s_panelAt >= 0.5f)
                {
                    s_panelAt = time;
                    s_hasPanel = MagiaKeyBar.VanillaPanel(out s_panelR);
                }
                Rect br;
                // The key bar rect counts as live for 0.4 s after it was last reported.
                if (MagiaKeyBar.LastRect(out br)) { s_barR = br; s_barAt = time; }
                bool barLive = time - s_barAt < 0.4f;
                float kulaRozmiar = SizeCfg != null ? SizeCfg.Value : 0.85f;
                float kulaX = OffXCfg != null ? OffXCfg.Value : 0f;
                float kulaY = OffYCfg != null ? OffYCfg.Value : 0f;
                // Place outputs the top-left corner (cx, cy) and the size orbD. A false result
                // sets the goal visibility to 0.
                bool place = MagiaFlowOrbRules.Place(w, h, kulaRozmiar, kulaX, kulaY,
                    barLive, s_barR.x, s_barR.y, s_barR.width, s_barR.height,
                    s_hasPanel, s_panelR.x, s_panelR.y, s_panelR.width, s_panelR.height,
                    out float cx, out float cy, out float orbD);
                // Meditation shows while the seconds are positive or the view reports it.
                bool med = s_medSec > 0f || MagiaEnergyFlowOrbView.Meditating;
                // Target visibility; Step moves Vis toward it over unscaled time.
                float goal = place && !Blocked() && !InventoryCovers(cx, cy, orbD) ? 1f : 0f;
                s_st.Step(Time.unscaledDeltaTime, MagiaFlowOrbRules.Fraction(s_free, s_total),
                    MagiaFlowOrbRules.Held(s_free, s_total), s_total, med, goal);
                // Spending as a share of the total, with 0 when the total is 0 to avoid dividing
                // by zero.
                s_st.Activity(s_total > 0f ? MagiaEnergyFlowOrbView.Spending / s_total : 0f, Time.unscaledDeltaTime);
                if (s_st.Vis <= 0.004f) return;

                // The orb is rebuilt and uploaded only when the gate allows, so the CPU compose
                // does not run every frame.
                if (s_gate.Due(s_st, time, MagiaGraphics.OrbInterval))
                {
                    s_comp.Compose(s_st);
                    s_orb.SetPixelData(s_comp.Out, 0); s_orb.Apply(false, false);
                }
                float alpha = AlphaCfg != null ? AlphaCfg.Value : 0.95f;
                // Body and glass are drawn at d, while rim and ring use orbD. All layers are
                // centered on the middle of the placed square.
                float d = MagiaFlowOrbRules.OrbDiameter(h, kulaRozmiar);
                float cxc = cx + orbD * 0.5f, cyc = cy + orbD * 0.5f;
                float bodyA = MagiaFlowOrbRules.BodyAlpha(s_st.Vis, alpha);
                // Color, matrix and depth are saved; the matrix is restored right after the ring,
                // the rest at the end.
                Color col = GUI.color; Matrix4x4 mtx = GUI.matrix; int depth = GUI.depth;
                GUI.depth = -880;
                Layer(s_haloB, cxc, cyc, d * 1.55f, MagiaFlowOrbRules.HaloBlueAlpha(s_st.Breath, s_st.Pulse, s_st.Vis) * alpha);
                Layer(s_haloG, cxc, cyc, d * 1.55f, MagiaFlowOrbRules.HaloGoldAlpha(s_st.Med, s_st.Breath, s_st.Vis) * alpha);
                // The upkeep pulse redraws the gold halo tinted orange, scaled by Vis and the
                // alpha setting.
                float up = MagiaFlowOrbRules.UpkeepPulse(time, s_upkeep) * s_st.Vis * alpha;
                if (up > 0.004f)
                {
                    GUI.color = new Color(1f, 0.55f, 0.15f, up);
                    GUI.DrawTextureWithTexCoords(new Rect(cxc - d * 1.55f * 0.5f, cyc - d * 1.55f * 0.5f, d * 1.55f, d * 1.55f), s_haloG, s_flip, true);
                }
                Layer(s_orb, cxc, cyc, d, bodyA);
                Layer(s_glass, cxc, cyc, d, bodyA);
                Layer(s_rim, cxc, cyc, orbD, MagiaFlowOrbRules.RimAlpha(s_st.Med, s_st.Breath, s_st.Vis) * alpha);
                // Rotates by the ring angle in degrees around the center; only the ring layer is
                // drawn rotated.
                GUIUtility.RotateAroundPivot(s_st.Ring * Mathf.Rad2Deg, new Vector2(cxc, cyc));
                Layer(s_ring, cxc, cyc, orbD, MagiaFlowOrbRules.RingAlpha(s_st.Med, s_st.Vis) * alpha);
                GUI.matrix = mtx;
                // Outline offset: d 150 gives 1 px, d 300 gives 2 px, and it is never below 1.
                float o = Mathf.Max(1f, Mathf.Round(d / 150f));
                // Example: d 126 gives 0.13*126 = 16.38, so 16 px, with a floor of 10 px.
                int numPx = Mathf.Max(10, Mathf.RoundToInt(0.13f * d));
                int timePx = Mathf.Max(9, Mathf.RoundToInt(0.115f * d));
                s_numSt.fontSize = numPx; s_timeSt.fontSize = timePx;
                Outlined(new Rect(cxc - d * 0.5f, cyc + 0.1f * d - numPx * 0.8f, d, numPx * 1.6f),
                    s_freeText, s_numSt, new Color(0.91f, 0.965f, 1f, bodyA), o);
                // The timer shows only while meditating and after Med has risen past 0.05, fading
                // in with Med.
                if (med && s_st.Med > 0.05f)
                    Outlined(new Rect(cxc - d * 0.5f, cyc - 0.2f * d - timePx * 0.8f, d, timePx * 1.6f),
                        s_timeText, s_timeSt, new Color(1f, 0.87f, 0.51f, bodyA * Mathf.Clamp01(s_st.Med)), o);
                // Lista poborów (0.40.591): wyłączona, gdy naraz pobiera ≤ 1 źródło.
                if (DrainsCfg == null || DrainsCfg.Value)
                {
                    List<DrainListRules.Item> drains = MagiaEnergyFlowOrbView.Drains();
                    if (drains != null && drains.Count >= 2)
                    {
                        // Example: d 126 gives 12.6, so a 13 px font.
                        int dsz = Mathf.Max(9, Mathf.RoundToInt(0.1f * d));
                        s_drainSt.fontSize = dsz;
                        float rowH = dsz * 1.35f, colW = d * 2.6f;
                        // The rows are centered on the orb's middle. Three rows of 13.5 px start
                        // 20.25 px above it, right-aligned in a column 2.6 orb widths wide that
                        // ends 8 px left of the orb.
                        float top = cyc - rowH * drains.Count * 0.5f;
                        for (int i = 0; i < drains.Count; i++)
                            Outlined(new Rect(cxc - d * 0.5f - 8f - colW, top + i * rowH, colW, rowH),
                                DrainListRules.Text(drains[i]), s_drainSt, new Color(1f, 0.86f, 0.6f, bodyA), o);
                    }
                }
                // Restores the GUI color and depth saved before drawing.
                GUI.color = col; GUI.depth = depth;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaFlowOrb.DrawGui", ex); }
        }
    }
}

/*
 * Draws a flow orb on screen through immediate-mode GUI. Awake registers Want as the visibility
 * test and DrawGui as the paint callback with MagiaGuiGate. Bind creates the config entries and
 * runs two one-time size migrations, each guarded by its own bool marker entry. DrawGui paints
 * once per frame on Repaint: it samples flow figures into static fields, places the orb from the
 * HUD layout, steps the shared FlowOrbState and recomposes the body texture only when the gate
 * allows. It then layers halos, body, glass, rims and a rotating ring, and overlays the free-flow
 * number, the meditation time and a one-line drain list. All state is static, so every instance
 * shares it.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using HarmonyLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MagiaRuniczna
{
    /// <summary>
    /// 0.40.470: kula przepływu w prawym dolnym rogu ekranu – tylko wygląd, nic nie zmienia w liczbach. Liczby
    /// czyta MagiaEnergyFlowOrbView, widoczność rozstrzyga MagiaFlowOrbRules.Show. Kula chowa się, gdy zasłania
    /// ją konsola, okno wpisywania, sklep albo panele inwentarza. Warstwy: łuny (niebieska, złota i pomarańczowa
    /// pulsacja obciążenia), ciało kuli składane przez FlowOrbCompose, szkło i złoty obrys medytacji. Obok kuli
    /// lub pod Pasem rysuje się lista poborów.
    /// </summary>
    internal sealed class MagiaFlowOrb : MonoBehaviour
    {
        /// <summary>
        /// Animation state shared by Want, which zeroes Vis, and DrawGui, which steps it and reads
        /// Vis, Breath, Pulse, Med, Held and Ring for each layer.
        /// </summary>
        private static readonly FlowOrbState s_st = new FlowOrbState();
        /// <summary>
        /// Decides through Due, from the state, the current time and MagiaGraphics.OrbInterval,
        /// whether the orb body is recomposed this frame.
        /// </summary>
        private static readonly FlowOrbComposeGate s_gate = new FlowOrbComposeGate();
        /// <summary>
        /// Reused for the drain line and cleared by setting Length to zero, so each draw needs no
        /// new builder.
        /// </summary>
        private static readonly StringBuilder s_drainSb = new StringBuilder(128);
        /// <summary>
        /// These entries stay null until Bind runs; On and DrawGui test for null and fall back to
        /// size 0.61, zero offsets and alpha 0.95.
        /// </summary>
        internal static ConfigEntry<bool> OnCfg;
        internal static ConfigEntry<bool> DrainsCfg;
        internal static ConfigEntry<float> SizeCfg;
        internal static ConfigEntry<float> AlphaCfg;
        internal static ConfigEntry<float> OffXCfg;
        internal static ConfigEntry<float> OffYCfg;

        /// <summary>
        /// Scratch array for GetWorldCorners: index 0 is the bottom-left corner and index 2 the
        /// top-right.
        /// </summary>
        private static readonly Vector3[] s_corners = new Vector3[4];
        /// <summary>
        /// UV rect starting at y 1 with height -1, so every layer drawn with it is flipped
        /// vertically.
        /// </summary>
        private static readonly Rect s_flip = new Rect(0f, 1f, 1f, -1f);
        /// <summary>
        /// A non-null s_comp marks that Prepare has built every texture and style.
        /// </summary>
        private static FlowOrbCompose s_comp;
        private static Texture2D s_orb, s_glass, s_haloB, s_haloG, s_rim, s_ring;
        private static GUIStyle s_numSt, s_timeSt, s_drainSt;
        /// <summary>
        /// Latest sample of total flow, free flow and meditation seconds, refreshed at most every
        /// 0.1 s.
        /// </summary>
        private static float s_total, s_free, s_medSec;
        private static bool s_upkeep;
        /// <summary>
        /// Starting at -10 makes the first draw sample and read the panel at once, and leaves the
        /// bar unknown until LastRect first succeeds.
        /// </summary>
        private static float s_sampleAt = -10f, s_panelAt = -10f, s_barAt = -10f;
        /// <summary>
        /// Cached rounded values; the display strings are rebuilt only when these change.
        /// s_lastFrame blocks a second draw in the same frame.
        /// </summary>
        private static int s_tenths = -1, s_secs = -1, s_lastFrame = -1;
        private static string s_freeText = "0,0 Y/s", s_timeText = "0:00";
        private static Rect s_barR, s_panelR;
        private static bool s_hasPanel;

        /// <summary>
        /// Want is the visibility test and DrawGui the draw callback for this GUI slot.
        /// </summary>
        private void Awake()
        {
            MagiaGuiGate.Attach(gameObject, "KulaPrzeplywu", Want, DrawGui);
        }

        /// <summary>
        /// Size is bound before the migrations because both read and write SizeCfg.Value. The 509
        /// step runs first, so a size it sets to 0.85 is then seen by the 659 step.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            OnCfg = cfg.Bind("13 - Kula przeplywu (lokalne)", "KulaPrzeplywuV1", true,
                "0.40.470: kula przepływu w prawym dolnym rogu ekranu (wolny przepływ względem całkowitego, " +
                "obciążenia na ciemno, złoty obrys i czas podczas medytacji). Tylko wygląd, nic nie zmienia w " +
                "liczbach. Widoczna dopiero od EnergiaZakresV1 = 5. Domyślnie włączona.");
            // The range clamps file values into 0.5–2.
            SizeCfg = cfg.Bind("13 - Kula przeplywu (lokalne)", "KulaPrzeplywuRozmiarV1", 0.61f, new ConfigDescription(
                "0.40.470: rozmiar kuli przepływu (mnożnik; 1 = 148 pikseli przy ekranie 1080p, rośnie z " +
                "rozdzielczością). Zakres 0,5–2. Od 0.40.509 domyślnie 0,85; od 0.40.659 domyślnie 0,61 (~72%).",
                new AcceptableValueRange<float>(0.5f, 2f)));
            MigrateSize509(cfg, "13 - Kula przeplywu (lokalne)");
            MigrateSize659(cfg, "13 - Kula przeplywu (lokalne)");
            DrainsCfg = cfg.Bind("13 - Kula przeplywu (lokalne)", "ListaPoboruV1", true,
                "0.40.696: lista poborów pod Pasem (lub lewo od kuli bez Pasa) – od 1 źródła, nazwa i Y/s. " +
                "Domyślnie włączona.");
            AlphaCfg = cfg.Bind("13 - Kula przeplywu (lokalne)", "KulaPrzeplywuPrzezroczystoscV1", 0.95f,
                new ConfigDescription("0.40.470: przezroczystość kuli przepływu (1 = pełna, 0,25 = bardzo " +
                "przezroczysta). Domyślnie 0,95.", new AcceptableValueRange<float>(0.25f, 1f)));
            OffXCfg = cfg.Bind("13 - Kula przeplywu (lokalne)", "KulaPrzeplywuPrzesuniecieXV1", 0f,
                new ConfigDescription("0.40.470: przesunięcie kuli przepływu w lewo od prawej krawędzi ekranu " +
                "(piksele przy 1080p, skalowane z rozdzielczością). Domyślnie 0 = róg z marginesem.",
                new AcceptableValueRange<float>(0f, 900f)));
            OffYCfg = cfg.Bind("13 - Kula przeplywu (lokalne)", "KulaPrzeplywuPrzesuniecieYV1", 0f,
                new ConfigDescription("0.40.470: przesunięcie kuli przepływu w górę od dolnej krawędzi ekranu " +
                "(piksele przy 1080p, skalowane z rozdzielczością). Domyślnie 0 = róg z marginesem.",
                new AcceptableValueRange<float>(0f, 900f)));
        }

        /// <summary>
        /// Runs once per config file: the marker entry records completion. Only a size equal to
        /// 0.85 is changed to 0.61; any other value stays, and the marker is set either way. If an
        /// exception occurs before the marker is written, the error is logged and the step runs
        /// again on the next Bind.
        /// </summary>
        private static void MigrateSize659(ConfigFile cfg, string sec)
        {
            try
            {
                var done = cfg.Bind(sec, "KulaPrzeplywuRozmiarMigracja659V1", false, "0.40.659: znacznik – rozmiar kuli przestawiony z 0,85 na 0,61. Nie zmieniaj.");
                if (done.Value) return; // jednorazowo: ręczny suwak poza 0,85 nie ulega kasacji
                // The tolerance absorbs float error after the value round-trips through the config
                // file.
                if (Math.Abs(SizeCfg.Value - 0.85f) < 0.0001f) SizeCfg.Value = 0.61f;
                done.Value = true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaFlowOrb.MigrateSize659", e); }
        }
        // 0.40.509: jednorazowa migracja domyślności 1 → 0,85, zapamiętana w BepInEx config jako nowy wpis
        // bool.
        private static void MigrateSize509(ConfigFile cfg, string sec)
        {
            try
            {
                var done = cfg.Bind(sec, "KulaPrzeplywuRozmiarMigracja509V1", false,
                    "0.40.509: znacznik techniczny – prawda = rozmiar kuli przepływu został już jednorazowo " +
                    "przestawiony z dawnej domyślnej 1 na 0,85. Nie zmieniaj.");
                if (done.Value) return;
                float cur = SizeCfg.Value;
                // The mapping comes from MagiaFlowOrbRules.MigrateSize. The value is written back
                // only when it changes, and both outcomes are logged.
                float next = MagiaFlowOrbRules.MigrateSize(cur);
                if (next != cur) SizeCfg.Value = next;
                done.Value = true;
                MagiaRunicznaPlugin.Log?.LogInfo("0.40.509: kula przepływu – "
                    + (next != cur ? ("rozmiar " + cur + " → " + next) : ("rozmiar bez zmian (własny: " + cur + ")")));
            }
            catch (Exception e) { MagiaLog.Site("MagiaFlowOrb.MigrateSize509", e); }
        }

        /// <summary>
        /// Stays false until Bind has run.
        /// </summary>
        internal static bool On => OnCfg != null && OnCfg.Value;

        /// <summary>
        /// Show gets the switch, the scope with threshold 5, the flow switch, the in-game flag,
        /// whether the local player exists and is alive, and the HUD-hidden flag. A failing
        /// HudPlayable check counts as not hidden.
        /// </summary>
        internal static bool Want()
        {
            Player p = Player.m_localPlayer;
            bool hidden = false; try { hidden = !MagiaHudGate.HudPlayable; } catch (Exception e) { MagiaLog.Site("MagiaFlowOrb.Hidden", e); }
            bool want = MagiaFlowOrbRules.Show(On, MagiaEnergyFlowOrbView.Scope, 5, MagiaEnergyFlowOrbView.FlowOn,
                MagiaHudGate.InGame, p != null && !p.IsDead(), hidden);
            if (!want)
            {
                s_st.Vis = 0f; // chowa kulę od razu, bez wygaszania
                s_sampleAt = -10f; // po ponownym włączeniu próbkowanie rusza natychmiast
            }
            return want;
        }

        /// <summary>
        /// Console, text input or store window over the screen. An exception counts as not blocked,
        /// so the orb stays drawn.
        /// </summary>
        private static bool Blocked()
        {
            try { return Console.IsVisible() || TextInput.IsVisible() || StoreGui.IsVisible(); }
            catch (Exception e) { MagiaLog.Site("MagiaFlowOrb.Blocked", e); return false; }
        }

        /// <summary>
        /// Converts a UI RectTransform to a GUI-space rect with a top-left origin, or returns false
        /// if it is null or inactive. Overlay canvases keep the camera null, as WorldToScreenPoint
        /// expects; other render modes use the root canvas camera.
        /// </summary>
        private static bool ScreenRect(RectTransform rt, out Rect r)
        {
            r = default;
            if (rt == null || !rt.gameObject.activeInHierarchy) return false;
            rt.GetWorldCorners(s_corners);
            Canvas c = rt.GetComponentInParent<Canvas>();
            Camera cam = null;
            if (c != null)
            {
                c = c.rootCanvas;
                if (c.renderMode != RenderMode.ScreenSpaceOverlay) cam = c.worldCamera;
            }
            Vector2 bl = RectTransformUtility.WorldToScreenPoint(cam, s_corners[0]);
            Vector2 tr = RectTransformUtility.WorldToScreenPoint(cam, s_corners[2]);
            // Screen y grows upward and GUI y downward, so both edges are flipped. For example,
            // with Screen.height 1080 and a top edge at 900, the rect's y is 180.
            r = Rect.MinMaxRect(bl.x, Screen.height - tr.y, tr.x, Screen.height - bl.y);
            // A rect one pixel wide or less counts as absent.
            return r.width > 1f && r.height > 1f;
        }

        private static bool OverlapsRect(RectTransform rt, float x, float y, float s)
        {
            // The orb is treated as a square of side s with its top-left at x, y.
            return ScreenRect(rt, out Rect r) && MagiaKeyBarRules.Overlap(x, y, s, s, r.x, r.y, r.width, r.height);
        }

        /// <summary>
        /// Tests the player, container, crafting and info panels, and only while the inventory is
        /// visible. Errors count as not covered.
        /// </summary>
        private static bool InventoryCovers(float x, float y, float s)
        {
            try
            {
                if (!InventoryGui.IsVisible()) return false;
                InventoryGui ig = InventoryGui.instance;
                return ig != null && (OverlapsRect(ig.m_player, x, y, s) || OverlapsRect(ig.m_container, x, y, s)
                    || OverlapsRect(ig.m_crafting, x, y, s) || OverlapsRect(ig.m_info, x, y, s));
            }
            catch (Exception e) { MagiaLog.Site("MagiaFlowOrb.Inventory", e); return false; }
        }

        /// <summary>
        /// px holds n*n RGBA32 pixels. There are no mipmaps, and clamping stops edge texels
        /// wrapping into the opposite side. Apply(false, false) keeps the CPU copy, so the orb
        /// texture can be rewritten later.
        /// </summary>
        private static Texture2D Tex(uint[] px, int n)
        {
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false);
            t.filterMode = FilterMode.Bilinear;
            t.wrapMode = TextureWrapMode.Clamp;
            t.hideFlags = HideFlags.HideAndDontSave;
            t.SetPixelData(px, 0);
            t.Apply(false, false);
            return t;
        }

        /// <summary>
        /// Builds everything once. The art textures are 256 or 128 pixels and the orb body is 160,
        /// filled from the composer's Out buffer. The styles copy GUI.skin.label, so this must run
        /// inside a GUI callback; the body font replaces the default only when it exists.
        /// </summary>
        private static void Prepare()
        {
            if (s_comp != null) return;
            s_glass = Tex(MagiaFlowOrbArt.Glass(), 256);
            s_haloB = Tex(MagiaFlowOrbArt.Halo(false), 128);
            s_haloG = Tex(MagiaFlowOrbArt.Halo(true), 128);
            s_rim = Tex(MagiaFlowOrbArt.MedRim(), 256);
            s_ring = Tex(MagiaFlowOrbArt.Ring(), 256);
            var c = new FlowOrbCompose();
            // The 160 size must match the length of c.Out, because DrawGui later reuploads that
            // same buffer into s_orb.
            s_orb = Tex(c.Out, 160);
            s_numSt = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = false, clipping = TextClipping.Overflow };
            s_timeSt = new GUIStyle(s_numSt);
            s_drainSt = new GUIStyle(s_numSt) { alignment = TextAnchor.MiddleRight, fontStyle = FontStyle.Normal };
            Font f = GamePanelSkin.BodyFont;
            if (f != null) { s_numSt.font = f; s_timeSt.font = f; s_drainSt.font = f; }
            s_comp = c; // przypisane na końcu: gotowość oznacza komplet tekstur i stylów
        }

        /// <summary>
        /// Draws a square centred on cx, cy. Alpha at or below 0.004, under one step of 8-bit
        /// alpha, is skipped. GUI.color is left changed for the caller to restore.
        /// </summary>
        private static void Layer(Texture2D t, float cx, float cy, float size, float alpha)
        {
            if (alpha <= 0.004f) return;
            GUI.color = new Color(1f, 1f, 1f, alpha);
            GUI.DrawTextureWithTexCoords(new Rect(cx - size * 0.5f, cy - size * 0.5f, size, size), t, s_flip, true);
        }

        /// <summary>
        /// Four dark copies at the diagonal offsets ±o, then the coloured text on top. The dark
        /// alpha follows col.a, so the outline fades with the text. The shared style's text colour
        /// is overwritten each call.
        /// </summary>
        private static void Outlined(Rect r, string text, GUIStyle st, Color col, float o)
        {
            Color dark = new Color(0.03f, 0.025f, 0.02f, 0.92f * col.a);
            st.normal.textColor = dark;
            GUI.Label(new Rect(r.x - o, r.y - o, r.width, r.height), text, st);
            GUI.Label(new Rect(r.x + o, r.y + o, r.width, r.height), text, st);
            GUI.Label(new Rect(r.x - o, r.y + o, r.width, r.height), text, st);
            GUI.Label(new Rect(r.x + o, r.y - o, r.width, r.height), text, st);
            st.normal.textColor = col;
            GUI.Label(r, text, st);
        }

        private static void DrawGui()
        {
            try
            {
                Event ev = Event.current;
                if (ev == null || ev.type != EventType.Repaint) return; // layouty i kliknięcia – nic
                int f = Time.frameCount;
                // Several Repaint events can arrive in one frame; only the first one draws.
                if (f == s_lastFrame) return;
                s_lastFrame = f;
                Prepare();
                float now = Time.unscaledTime;
                // Throttles sampling to ten times a second. For example, at now 3.05 with
                // s_sampleAt 3.0, the previous values are kept.
                if (now - s_sampleAt >= 0.1f)
                {
                    s_sampleAt = now;
                    MagiaEnergyFlowOrbView.Sample(out s_total, out s_free, out s_medSec);
                    s_upkeep = MagiaEnergyFlowOrbView.Upkeep;
                    int tn = MagiaFlowOrbRules.Tenths(s_free);
                    if (tn != s_tenths) { s_tenths = tn; s_freeText = MagiaFlowOrbRules.FreeText(s_free); }
                    int se = MagiaFlowOrbRules.Seconds(s_medSec);
                    if (se != s_secs) { s_secs = se; s_timeText = MagiaFlowOrbRules.TimeText(s_medSec); }
                }
                // The vanilla panel rect is refreshed every 0.5 s. The bar rect is read every
                // frame but counts as known only within 0.4 s of its last successful read.
                if (now - s_panelAt >= 0.5f) { s_panelAt = now; s_hasPanel = MagiaKeyBar.VanillaPanel(out s_panelR); }
                if (MagiaKeyBar.LastRect(out Rect br)) { s_barR = br; s_barAt = now; }
                bool barKnown = now - s_barAt < 0.4f;
                float sv = SizeCfg != null ? SizeCfg.Value : 0.61f;
                float ox = OffXCfg != null ? OffXCfg.Value : 0f;
                float oy = OffYCfg != null ? OffYCfg.Value : 0f;
                bool want = MagiaFlowOrbRules.Place(Screen.width, Screen.height, sv, ox, oy, barKnown,
                    s_barR.x, s_barR.y, s_barR.width, s_barR.height,
                    s_hasPanel, s_panelR.x, s_panelR.y, s_panelR.width, s_panelR.height,
                    out float x, out float y, out float s);

                // Pozycję i rozmiar kuli wyznacza układ HUD; kula jest widoczna, gdy cała mieści się na ekranie.
                MagiaHudLayoutRules.Layout hl = MagiaHudLayoutRules.Compute(Screen.width, Screen.height, sv, 70f);
                float d = hl.OrbD;
                x = hl.Flow.CX;
                y = hl.Flow.CY;
                // The ring square s is 1.3 times the orb diameter d, and x, y become its top-left.
                // For example, d 100 gives s 130 and x = CX − 65.
                s = d * 1.3f;
                x = x - s * 0.5f;
                y = y - s * 0.5f;
                want = !(x < 0f || y < 0f || x + s > Screen.width || y + s > Screen.height);

                // Meditation shows if time has accrued or the view reports meditating.
                bool onMed = s_medSec > 0f || MagiaEnergyFlowOrbView.Meditating;
                // Coverage is 1 only when the orb fits the screen and neither windows nor
                // inventory panels cover it.
                float cov = want && !Blocked() && !InventoryCovers(x, y, s) ? 1f : 0f;
                s_st.Step(Time.unscaledDeltaTime, MagiaFlowOrbRules.Fraction(s_free, s_total),
                    MagiaFlowOrbRules.Held(s_free, s_total), s_total, onMed, cov);
                // Spending is passed as a share of total flow; a zero total passes 0 instead of
                // dividing by zero.
                s_st.Activity(s_total > 0f ? (MagiaEnergyFlowOrbView.Spending / s_total) : 0f, Time.unscaledDeltaTime);
                // When the orb is effectively invisible, composition and all drawing are skipped.
                if (s_st.Vis <= 0.004f) return;

                // Compose writes into s_comp.Out; the same buffer is then uploaded into s_orb.
                if (s_gate.Due(s_st, now, MagiaGraphics.OrbInterval))
                {
                    s_comp.Compose(s_st);
                    s_orb.SetPixelData(s_comp.Out, 0);
                    s_orb.Apply(false, false);
                }
                float pAlpha = AlphaCfg != null ? AlphaCfg.Value : 0.95f;
                // cv is the body diameter, equal to d. Halos span 1.55 cv, while the rim and ring
                // span the full s.
                float cv = s / 1.30f;
                float cx = x + s * 0.5f, cy = y + s * 0.5f;
                float body = MagiaFlowOrbRules.BodyAlpha(s_st.Vis, pAlpha);
                Color save = GUI.color;
                Matrix4x4 saveM = GUI.matrix;
                // GUI.depth is saved and set to -880 for this draw, then restored at the end with
                // the colour.
                int saveDepth = GUI.depth;
                GUI.depth = -880;
                Layer(s_haloB, cx, cy, cv * 1.55f, MagiaFlowOrbRules.HaloBlueAlpha(s_st.Breath, s_st.Pulse, s_st.Vis) * pAlpha);
                Layer(s_haloG, cx, cy, cv * 1.55f, MagiaFlowOrbRules.HaloGoldAlpha(s_st.Med, s_st.Breath, s_st.Vis) * pAlpha);
                // The orange upkeep pulse reuses the gold halo texture, tinted orange and faded
                // with Vis and the alpha setting.
                float pu = MagiaFlowOrbRules.UpkeepPulse(now, s_upkeep) * s_st.Vis * pAlpha;
                if (pu > 0.004f)
                {
                    GUI.color = new Color(1f, 0.55f, 0.15f, pu); // pomarańcz = obciążenia
                    GUI.DrawTextureWithTexCoords(new Rect(cx - cv * 1.55f * 0.5f, cy - cv * 1.55f * 0.5f, cv * 1.55f, cv * 1.55f), s_haloG, s_flip, true);
                }
                Layer(s_orb, cx, cy, cv, body);
                Layer(s_glass, cx, cy, cv, body);
                Layer(s_rim, cx, cy, s, MagiaFlowOrbRules.RimAlpha(s_st.Med, s_st.Breath, s_st.Vis) * pAlpha);
                // The held-flow rim reuses the meditation rim texture with an orange tint.
                float hr = MagiaFlowOrbRules.HeldRimAlpha(s_st.Held, s_st.Breath) * s_st.Vis * pAlpha;
                if (hr > 0.004f)
                {
                    GUI.color = new Color(1f, 0.55f, 0.15f, hr);
                    GUI.DrawTextureWithTexCoords(new Rect(cx - s * 0.5f, cy - s * 0.5f, s, s), s_rim, s_flip, true);
                }
                // RotateAroundPivot multiplies the GUI matrix; Ring is in radians, so it is
                // converted to degrees.
                GUIUtility.RotateAroundPivot(s_st.Ring * Mathf.Rad2Deg, new Vector2(cx, cy));
                // The rune ring turns with s_st.Ring over the whole ring square s; the saved matrix
                // is restored right after it, so nothing drawn afterwards is rotated.
                Layer(s_ring, cx, cy, s, MagiaFlowOrbRules.RingAlpha(s_st.Med, s_st.Vis) * pAlpha);
                GUI.matrix = saveM;
                // The outline stays 1 pixel until cv reaches 225, where cv/150 rounds to 2.
                float outline = Mathf.Max(1f, Mathf.Round(cv / 150f));
                // Font sizes scale with the orb but never drop below 14 and 11. For example, cv
                // 100 gives 18 and 14.
                int numPx = Mathf.Max(Mathf.RoundToInt(14f), Mathf.RoundToInt(0.18f * cv));
                int tPx = Mathf.Max(Mathf.RoundToInt(11f), Mathf.RoundToInt(0.14f * cv));
                s_numSt.fontSize = numPx;
                s_timeSt.fontSize = tPx;
                // The number sits 0.10 cv below the centre; the meditation time is drawn 0.20 cv
                // above it.
                Outlined(new Rect(cx - cv * 0.5f, cy + 0.10f * cv - numPx * 0.8f, cv, numPx * 1.6f),
                    s_freeText, s_numSt, new Color(0.910f, 0.965f, 1f, body), outline);
                // The time appears only while meditating with Med above 0.05, and its alpha scales
                // with Med.
                if (onMed && s_st.Med > 0.05f)
                    Outlined(new Rect(cx - cv * 0.5f, cy - 0.20f * cv - tPx * 0.8f, cv, tPx * 1.6f),
                        s_timeText, s_timeSt, new Color(1f, 0.87f, 0.51f, body * Mathf.Clamp01(s_st.Med)), outline);
                // Lista poborów w jednym wierszu, w prostokącie z układu HUD (pod Pasem albo obok kuli).
                if (DrainsCfg == null || DrainsCfg.Value)
                {
                    // Whether the line shows depends on whether the Pas item is equipped locally.
                    if (MagiaPasHudVisibilityRules.ShowDrainLine(MagiaPasItem.IsEquippedLocal()))
                    {
                        List<DrainListRules.Item> drains = MagiaEnergyFlowOrbView.Drains();
                        if (drains != null && drains.Count >= 1)
                        {
                            int dPx = Mathf.RoundToInt(18f);
                            s_drainSt.fontSize = dPx;
                            s_drainSt.fontStyle = FontStyle.Bold;
                            float lineH = dPx * 1.45f;
                            MagiaHudLayoutRules.Layout dl = MagiaHudLayoutRules.Compute(Screen.width, Screen.height, sv, 70f);
                            bool pasEquipped = MagiaPasItem.IsEquippedLocal();
                            // The rect is computed for a single line of height lineH, placed by
                            // the layout according to whether the Pas is equipped.
                            MagiaHudLayoutRules.RectF pr = MagiaHudLayoutRules.DrainListRect(dl, 1, lineH, pasEquipped);
                            float o = Mathf.Max(outline, 2f);
                            // Drain text keeps at least 0.92 alpha even when the orb body is
                            // fainter.
                            Color dCol = new Color(1f, 1f, 1f, Mathf.Max(0.92f, body));
                            s_drainSt.alignment = TextAnchor.MiddleRight;
                            s_drainSb.Length = 0;
                            // All drains are joined into one string, separated by " · ".
                            for (int i = 0; i < drains.Count; i++) { if (i > 0) s_drainSb.Append(" · "); s_drainSb.Append(DrainListRules.Text(drains[i])); }
                            Outlined(new Rect(pr.X, pr.Y, pr.W, lineH),
                                s_drainSb.ToString(), s_drainSt, dCol, o);
                        }
                    }
                }
                // Restores the colour and depth that the layers and labels changed.
                GUI.color = save;
                GUI.depth = saveDepth;
            }
            catch (Exception e) { MagiaLog.Site("MagiaFlowOrb.DrawGui", e); }
        }
    }
}

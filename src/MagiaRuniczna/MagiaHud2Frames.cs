// MagiaHud2.0: Godło+Majątek + Przepływ. HUD-only.
// Numer Godła z MagiaBeltState.Essence; cyfra rysowana w tym samym OnGUI.
// PAS (B): widoczność ramek wg MagiaPasHudVisibilityRules.
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Holds one-time setup flags and a cached text style. The frames and the Essence number are
    /// drawn by a single callback that Unity's GUI pass invokes.
    /// </summary>
    internal static class MagiaHud2Frames
    {
        /// <summary>
        /// Set only after Attach returns without throwing. If setup fails, the next EnsureGui call
        /// tries again.
        /// </summary>
        private static bool s_gui;
        /// <summary>
        /// Built once on the first frame that shows the medallion, then reused. Its fontSize and
        /// textColor are changed on every draw.
        /// </summary>
        private static GUIStyle s_essNum;
        /// <summary>Jednorazowy log układu ramek.</summary>
        private static bool s_logged;
        /// <summary>Log stanu pasa przy pierwszym rysowaniu i przy każdej zmianie.
        /// `s_lastPas` pamięta ostatnio zalogowany stan.</summary>
        private static bool s_logged694;
        private static bool s_lastPas;

        internal static void EnsureGui()
        {
            if (s_gui) return;
            try
            {
                // Marked DontDestroyOnLoad, so the host object and its attached GUI callback
                // survive scene changes.
                var go = new GameObject("MagiaHud2Frames");
                UnityEngine.Object.DontDestroyOnLoad(go);
                // Passes a visibility condition and Draw as the callback, so Draw runs only
                // through this hook.
                MagiaGuiGate.Attach(go, "Hud2Frames", () => MagiaHudGate.HudPlayable, Draw);
                s_gui = true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaHud2Frames.EnsureGui", e); }
        }

        private static void Draw()
        {
            try
            {
                // OnGUI also fires for layout and input events. Drawing only on Repaint keeps
                // textures from being drawn several times per frame.
                if (Event.current == null || Event.current.type != EventType.Repaint) return;
                // Returns at once after the first successful setup, so calling it every frame
                // costs almost nothing.
                EnsureGui();
                float sw = Screen.width, sh = Screen.height;
                // Rozmiar orba z konfiguracji (domyślnie 0,61).
                float orbScale = MagiaFlowOrb.SizeCfg != null ? MagiaFlowOrb.SizeCfg.Value : 0.61f;
                // The food element's space is passed into the layout so the computed frame
                // positions can account for it.
                float foodSpace = MagiaExtraSlotsDrive.FoodElementSpace();
                var lay = MagiaHudLayoutRules.Compute(sw, sh, orbScale, foodSpace);

                // Lower GUI.depth values draw above other OnGUI scripts. The old depth and color
                // are saved here and restored after the overlay.
                int prevDepth = GUI.depth; GUI.depth = -860;
                var prev = GUI.color; GUI.color = Color.white;
                var zdrowieTex = MagiaBeltAssets.HudZdrowie;
                var przeplywTex = MagiaBeltAssets.HudPrzeplyw;
                // PAS #694 (B): ramka Majątku to element PASA — pełna ramka z Pasem, sama ramka Przepływu bez Pasa.
                bool hasPas = MagiaPasItem.IsEquippedLocal();
                var trofeumTex = MagiaBeltAssets.TrofeumRama;
                var essMedTex = MagiaBeltAssets.EssMedalion;
                // Diagnostyka #694 (jednorazowo + na zmianę stanu, nie co klatkę).
                if (!s_logged694 || hasPas != s_lastPas)
                {
                    s_logged694 = true; s_lastPas = hasPas;
                    MagiaRunicznaPlugin.Log?.LogInfo(
                        "[694-pas] equipped=" + hasPas +
                        " chrome=" + MagiaPasHudVisibilityRules.ShowPasChrome(hasPas) +
                        " flowOnly=" + MagiaPasHudVisibilityRules.ShowFlowOnlyFrame(hasPas));
                }
                // A texture that has not loaded yet is skipped, and the other elements still draw.
                if (zdrowieTex != null)
                    GUI.DrawTexture(new Rect(lay.LeftFrame.X, lay.LeftFrame.Y, lay.LeftFrame.W, lay.LeftFrame.H), zdrowieTex, ScaleMode.StretchToFill);
                // Prawa strona: z Pasem — pełna ramka Majątku; bez Pasa — sama ramka Przepływu.
                if (MagiaPasHudVisibilityRules.ShowPasChrome(hasPas))
                {
                    if (przeplywTex != null)
                        GUI.DrawTexture(new Rect(lay.RightFrame.X, lay.RightFrame.Y, lay.RightFrame.W, lay.RightFrame.H), przeplywTex, ScaleMode.StretchToFill);
                }
                else
                {
                    var ramkaProp = MagiaBeltAssets.HudPrzeplywFlowOnly;
                    if (ramkaProp != null)
                    {
                        // Builds the flow-only frame's rectangle from the flow centre and ScaleR,
                        // instead of using the full RightFrame rectangle.
                        MagiaPasHudVisibilityRules.FlowOnlyDest(lay.Flow.CX, lay.Flow.CY, lay.ScaleR,
                            out float dx, out float dy, out float dw, out float dh);
                        GUI.DrawTexture(new Rect(dx, dy, dw, dh), ramkaProp, ScaleMode.StretchToFill);
                    }
                }
                // The trophy uses ScaleToFit, which keeps its aspect ratio. The frames use
                // StretchToFill, which fills their rectangles exactly.
                if (trofeumTex != null)
                    GUI.DrawTexture(new Rect(lay.Gp.X, lay.Gp.Y, lay.Gp.W, lay.Gp.H), trofeumTex, ScaleMode.ScaleToFit);
                // Medalion Esencji to element PASA; bez tekstury — ciemny prostokąt zastępczy.
                if (MagiaPasHudVisibilityRules.ShowEssMedallion(hasPas))
                {
                    if (essMedTex != null)
                        GUI.DrawTexture(new Rect(lay.Ess.X, lay.Ess.Y, lay.Ess.W, lay.Ess.H), essMedTex, ScaleMode.ScaleToFit);
                    else
                    {
                        // Tinting the built-in white texture gives a solid dark placeholder
                        // without needing a separate asset.
                        GUI.color = new Color(0.15f, 0.12f, 0.08f, 0.85f);
                        GUI.DrawTexture(new Rect(lay.Ess.X, lay.Ess.Y, lay.Ess.W, lay.Ess.H), Texture2D.whiteTexture);
                        // Reset immediately, because the label and overlay draws below assume a
                        // white GUI tint.
                        GUI.color = Color.white;
                    }
                    // Cyfra = MagiaBeltState.Essence.
                    MagiaBeltState.EnsureLoaded();
                    float esN = MagiaBeltState.Essence;
                    // The pl-PL culture gives a decimal comma. For example, an Essence of 3.5 is
                    // shown as "3,5".
                    var pl = System.Globalization.CultureInfo.GetCultureInfo("pl-PL");
                    string txt = esN.ToString("0.0", pl);
                    if (s_essNum == null)
                    {
                        s_essNum = new GUIStyle { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, richText = false, clipping = TextClipping.Overflow, wordWrap = false };
                        s_essNum.normal.textColor = Color.white;
                        // Uses the skin's label font when one exists, so the number matches the
                        // other labels.
                        if (GUI.skin != null && GUI.skin.label != null && GUI.skin.label.font != null) s_essNum.font = GUI.skin.label.font;
                    }
                    // Okno cyfry wyśrodkowane na medalionie; rozmiar fontu jako mnożnik średnicy medalionu.
                    float fs = lay.MedD * 0.62f;
                    // For example, MedD=100 gives fs=62, a window 57.04 wide and 44.64 tall, and
                    // candidate sizes 26, 22, 19 and 16.
                    float matW = fs * 0.92f, matH = fs * 0.72f;
                    var rMat = new Rect(lay.MedCx - matW * 0.5f, lay.MedCy - matH * 0.5f, matW, matH);
                    // Dopasuj cyfrę do okna.
                    int[] candidates = { Mathf.Max(1, Mathf.RoundToInt(fs * 0.42f)), Mathf.Max(1, Mathf.RoundToInt(fs * 0.36f)), Mathf.Max(1, Mathf.RoundToInt(fs * 0.30f)), Mathf.Max(1, Mathf.RoundToInt(fs * 0.26f)) };
                    // Defaults to the smallest candidate, so text that fits at no size is still
                    // drawn at the smallest one.
                    int chosen = candidates[candidates.Length - 1];
                    foreach (int c in candidates)
                    {
                        s_essNum.fontSize = c;
                        var sz = s_essNum.CalcSize(new GUIContent(txt));
                        // The text must fit within 94% of the window. With MedD=100 that is
                        // 53.6×41.96. The first (largest) size that fits wins.
                        if (sz.x <= matW * 0.94f && sz.y <= matH * 0.94f) { chosen = c; break; }
                    }
                    s_essNum.fontSize = chosen;
                    // Ręczny "obrys": 8 offsetów ciemnej czcionki dookoła + biały na wierzchu.
                    float outlineW = Mathf.Max(1.2f, fs * 0.040f);
                    s_essNum.normal.textColor = new Color(0.04f, 0.03f, 0.02f, 0.92f);
                    Vector2[] outlineDirs = { new Vector2(outlineW, 0), new Vector2(-outlineW, 0), new Vector2(0, outlineW), new Vector2(0, -outlineW), new Vector2(outlineW, outlineW), new Vector2(-outlineW, -outlineW), new Vector2(outlineW, -outlineW), new Vector2(-outlineW, outlineW) };
                    foreach (var off2 in outlineDirs)
                        GUI.Label(new Rect(rMat.x + off2.x, rMat.y + off2.y, rMat.width, rMat.height), txt, s_essNum);
                    // Restored to white after the outline passes. The style is shared, and the
                    // next frame's outline pass sets its own color first.
                    s_essNum.normal.textColor = Color.white;
                    GUI.Label(rMat, txt, s_essNum);
                }
                // Receives the same layout and is drawn while the raised depth and white tint are
                // still in effect.
                MagiaHud2Overlay.Draw(lay); // #860: kafelki 1–5
                GUI.color = prev; GUI.depth = prevDepth;
                // Logs the computed layout once, on the first completed repaint.
                if (!s_logged)
                {
                    s_logged = true;
                    MagiaRunicznaPlugin.Log?.LogInfo(
                        "[674-hud] frames L=(" + lay.LeftFrame.X.ToString("F0") + "," + lay.LeftFrame.Y.ToString("F0") + " " + lay.LeftFrame.W.ToString("F0") + "x" + lay.LeftFrame.H.ToString("F0") + ") " +
                        "R=(" + lay.RightFrame.X.ToString("F0") + "," + lay.RightFrame.Y.ToString("F0") + ") " +
                        "med=(" + lay.MedCx.ToString("F0") + "," + lay.MedCy.ToString("F0") + " d=" + lay.MedD.ToString("F0") + ") " +
                        "gp=(" + lay.Gp.X.ToString("F0") + "," + lay.Gp.Y.ToString("F0") + ") orbD=" + lay.OrbD.ToString("F0") + " pitch=" + lay.EsSpace.ToString("F0"));
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaHud2Frames.Draw", e); }
        }
    }
}

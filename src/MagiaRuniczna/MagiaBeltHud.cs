/*
 * Draws the belt's seven rune slots on the HUD through an object attached with MagiaGuiGate, which
 * calls Draw while MagiaHudGate.HudPlayable holds. Draw returns unless the local player wears the
 * belt, then computes the layout from screen size, the orb size setting and food element space.
 * For each slot holding a rune it draws the glyph from the white atlas in three layers: an
 * eight-way dark outline, a tinted halo and a light halo for active slots, then the glyph itself.
 * GUI.depth is raised only while drawing and restored in finally, even after an exception.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Pas na 7 slotów rozmieszczonych wg MagiaHudLayoutRules.BeltAt (skala wg ekranu).
    /// Rysuje się tylko, gdy pas jest założony
    /// — nieaktywna runa szara, aktywna w swoim kolorze.
    /// </summary>
    internal static class MagiaBeltHud
    {
        // 692-rune (0.44.699): glify w kwadratowym polu wewnątrz slotu (bez rozciągania aspektu).
        // Obramowanie warstwowe: czarny blur 8 przesunięć + 28% tej samej barwy + 22% jasnej.
        internal const float HudGlyphFill = 0.6f;
        /// <summary>
        /// Set only after the GUI object is attached, so a failed attempt is retried on the next
        /// call.
        /// </summary>
        private static bool s_gui;

        internal static void EnsureGui()
        {
            if (s_gui) { return; }
            try
            {
                GameObject go = new GameObject("MagiaPasHud");
                UnityEngine.Object.DontDestroyOnLoad(go);
                MagiaGuiGate.Attach(go, "PasHud", delegate() { return MagiaHudGate.HudPlayable; }, Draw);
                s_gui = true;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaBeltHud.EnsureGui", ex); }
        }

        internal static void TickInput()
        {
            if (!MagiaHudGate.InGame || Player.m_localPlayer == null) { return; }
            if (MagiaHotkeyGate.Typing) { return; }
            if (MagiaRuneStationPanel.IsOpen || Console.IsVisible() ||
                (Chat.instance != null && Chat.instance.HasFocus()))
            { return; }
        }

        /// <summary>→MagiaFlowCore: glif = kwadratowe pole wypełniające 60% slotu, wyśrodkowane.</summary>
        internal static Rect HudGlyphRect(Rect slot)
        {
            // Using the shorter side keeps the glyph square; for example, a 100×80 slot gives g =
            // 48 and a centre at (x+50, y+40), so the rect is (x+26, y+16, 48, 48).
            float g = Mathf.Min(slot.width, slot.height) * HudGlyphFill;
            float cx = slot.x + slot.width * 0.5f, cy = slot.y + slot.height * 0.5f;
            return new Rect(cx - g * 0.5f, cy - g * 0.5f, g, g);
        }

        /// <summary>Rysunek pasa: glify z snapa; obramowanie blur+tint zgodnie z trybem.</summary>
        private static bool s_loggedPas;
        private static void Draw()
        {
            // depth -865 tylko na czas rysowania pasa; poprzedni depth wraca zawsze w finally.
            int depth0 = 0;
            // Tells finally whether depth was changed, so an early return before the change leaves
            // GUI.depth alone.
            bool depthSaved = false;
            try
            {
                if (Player.m_localPlayer == null || !MagiaPasItem.IsEquippedLocal()) { return; }
                MagiaBeltState.EnsureLoaded();
                EnsureGui();
                MagiaHud2Frames.EnsureGui();    // listwy pod slotami pasa
                depth0 = GUI.depth; GUI.depth = -865; depthSaved = true;
                // 0.61 is used when the size setting is not available.
                float sz = MagiaFlowOrb.SizeCfg != null ? MagiaFlowOrb.SizeCfg.Value : 0.61f;
                float foodElem = MagiaExtraSlotsDrive.FoodElementSpace();
                var L = MagiaHudLayoutRules.Compute(Screen.width, Screen.height, sz, foodElem);
                float sc = L.Sc;
                for (int i = 0; i < 7; i++)
                {
                    MagiaBeltState.Slot s = MagiaBeltState.Get(i);
                    var r = MagiaHudLayoutRules.BeltAt(L, i);
                    // The shift scales with screen height relative to 1440 and with slot height;
                    // for example, a 1440 px screen and a 100 px slot give 5 + 3 = 8 px lower.
                    float yShift = 5f * (Screen.height / 1440f) + r.H * 0.03f;    // 0.37.502: pas 5px niżej
                    Rect box = new Rect(r.X, r.Y + yShift, r.W, r.H);
                    // A negative rune marks an empty slot, which draws nothing.
                    if (s.Rune < 0) { continue; }
                    // Clamping keeps the id within 0..23 before the byte cast.
                    var rid = (MagiaRuneId)(byte)Mathf.Clamp(s.Rune, 0, 23);
                    Texture2D tex = MagiaRuneGlyphs.TextureWhite(rid);
                    if (tex == null) { continue; }
                    // Only this ink region of the atlas is sampled, and FitDest fits it into the
                    // slot.
                    Rect srcW = MagiaRuneGlyphs.InkUvWhite(rid);    // UV glifu w atlasie
                    // kwadratowe pole, 60% slotu
                    float dx, dy, dw, dh;
                    MagiaPasGlyphFitRules.FitDest(box.x, box.y, box.width, box.height,
                        srcW.x, srcW.y, srcW.xMax, srcW.yMax, HudGlyphFill, out dx, out dy, out dw, out dh);
                    var dest = new Rect(dx, dy, dw, dh);
                    // Inactive runes use a fixed grey; active ones use the colour of their effect.
                    Color tint = s.On ? MagiaBeltAssets.GlyphColorForEffect(s.EffectId) : new Color(0.55f, 0.52f, 0.48f, 0.88f);
                    Color old = GUI.color;
                    // 1) blur czarny + 2) 28% tintu + 3) 22% jasnej
                    float off = Mathf.Max(1f * sc, 1.2f);
                    GUI.color = new Color(0.04f, 0.03f, 0.02f, s.On ? 0.95f : 0.7f);
                    // Offsets by index are 0 right, 1 left, 2 down, 3 up, 4 down-right, 5
                    // up-right, 6 down-left and 7 up-left, forming a full ring around the glyph.
                    for (int c = 0; c < 8; c++)
                    {
                        float dxo = (c == 0 || c == 4 || c == 5) ? off : ((c == 1 || c == 6 || c == 7) ? -off : 0f);
                        float dyo = (c == 2 || c == 4 || c == 6) ? off : ((c == 3 || c == 5 || c == 7) ? -off : 0f);
                        GUI.DrawTextureWithTexCoords(new Rect(dest.x + dxo, dest.y + dyo, dest.width, dest.height), tex, srcW);
                    }
                    if (s.On)
                    {
                        GUI.color = new Color(tint.r, tint.g, tint.b, 0.28f);
                        // Both halos are the glyph enlarged by 5 and 2.4 scaled pixels and centred
                        // on it, drawn beneath the main glyph.
                        GUI.DrawTextureWithTexCoords(new Rect(dest.x - 2.5f * sc, dest.y - 2.5f * sc, dest.width + 5f * sc, dest.height + 5f * sc), tex, srcW);
                        GUI.color = new Color(1f, 0.95f, 0.75f, 0.22f);
                        GUI.DrawTextureWithTexCoords(new Rect(dest.x - 1.2f * sc, dest.y - 1.2f * sc, dest.width + 2.4f * sc, dest.height + 2.4f * sc), tex, srcW);
                    }
                    GUI.color = tint;
                    GUI.DrawTextureWithTexCoords(dest, tex, srcW);
                    // Restoring the colour keeps later GUI drawing untinted.
                    GUI.color = old;
                    if (!s_loggedPas && i == 0)
                    {
                        // The static flag limits this log line to once per session.
                        s_loggedPas = true;
                        // jednorazowo: stan slotu 0 w logu gry
                        MagiaRunicznaPlugin.Log?.LogInfo($"[692-rune] PasHud depth=-865 slot0 glyph on={s.On} rune={s.Rune} id={s.EffectId}");
                    }
                }
                return;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaBeltHud.Draw", ex); }
            finally { if (depthSaved) { try { GUI.depth = depth0; } catch (Exception de) { MagiaLog.Site("MagiaBeltHud.DepthRestore", de); } } }
        }
    }
}

/*
 * Ties a rune book item into play: it binds its settings, adds active-rune lines to the book's
 * tooltip, and on each frame reads the modifier key and scroll wheel to cycle the active rune. A
 * scroll filter zeroes the wheel value whenever `ShouldStealWheel` says the same scroll is
 * switching runes. `OnSwitched` sets `s_flashUntil` and resets `s_lastVisual`, which
 * `SyncHeldVisual` then uses to recolour and re-texture the orbs on the held book. `Bind` should
 * run before the ticks; until then the two config fields are null, and readers treat that as
 * switching off with Left Alt as the default modifier.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace MagiaRuniczna
{
    public static class MagiaBookExtras
    {
        /// <summary>
        /// Null until `Bind` runs; every reader treats null the same as false.
        /// </summary>
        internal static ConfigEntry<bool> AltWheelSwitch;
        /// <summary>
        /// Every reader falls back to `KeyCode.LeftAlt` while this is null.
        /// </summary>
        internal static ConfigEntry<KeyCode> SwitchModifier;

        /// <summary>
        /// Unscaled time at which the post-switch flash ends; `OnSwitched` sets it 0.45 s ahead.
        /// </summary>
        private static float s_flashUntil;
        /// <summary>
        /// Filled once by `EnsureGlyphs` with 24 icons, indexed by the rune's byte value.
        /// </summary>
        private static Texture2D[] s_glyphCache;
        /// <summary>
        /// Alphabetical rune order, built on first use and then kept, so later display-name changes
        /// are not picked up.
        /// </summary>
        private static MagiaRuneId[] s_alpha;

        /// <summary>
        /// The key-bar and map-fog settings are bound between the two book entries, so all of them
        /// land in the same config file.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            AltWheelSwitch = cfg.Bind("0 - Ksiega Run (synchronizowane)", "KsiegaAltKoloV3", true,
                new ConfigDescription("Lewy Alt + kółko zmienia aktywną runę, gdy Księga jest w ręce (0.36.124; bez Księgi Alt nic nie robi). Grimuar jest tylko do czytania.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = false }));
            MagiaKeyBar.Bind(cfg);
            MagiaMapFog.Bind(cfg);
            SwitchModifier = cfg.Bind("0 - Ksiega Run (synchronizowane)", "KsiegaModyfikatorSwitchV3", KeyCode.LeftAlt,
                "Modyfikator do przełączania kółkiem.");
        }

        /// <summary>
        /// When no `GetTooltip(int)` overload is found, the postfix is not attached. Patch errors
        /// are logged as a warning and do not stop the other setup.
        /// </summary>
        public static void Apply(Harmony harmony)
        {
            try
            {
                var ttMi = AccessTools.Method(typeof(ItemDrop.ItemData), "GetTooltip", new Type[] { typeof(int) });
                if (ttMi != null)
                    harmony.Patch(ttMi, postfix: new HarmonyMethod(typeof(MagiaBookExtras), nameof(TooltipPostfix)));
            }
            catch (Exception e) { MagiaRunicznaPlugin.Log.LogWarning("BookTooltip patch: " + e.Message); }
        }

        /// <summary>
        /// Runs for every item but returns early unless it is the book. A null tooltip counts as
        /// empty, and the lines are added after the existing text.
        /// </summary>
        static void TooltipPostfix(ItemDrop.ItemData __instance, ref string __result)
        {
            try
            {
                if (!MagiaBookAccess.IsBookItem(__instance)) return;
                MagiaBookState.EnsureLoaded();
                var act = MagiaBookState.Active;
                int lv = MagiaBookState.GetUnlock(act);
                var sb = new System.Text.StringBuilder(__result ?? "");
                sb.Append("\n<color=#e8c96a>Aktywna:</color> ");
                // A level below 1 means the active rune is not unlocked, so a grey placeholder
                // takes the place of the name and level.
                if (lv < 1) sb.Append("<color=#aaaaaa>brak</color>");
                else { sb.Append(MagiaBookAccess.DisplayName(act)).Append("  L").Append(lv); }
                sb.Append("\n<color=#ffe08a>Zmiana runy:</color> <color=#cccccc>lewy Alt + kółko myszy</color>");
                sb.Append("\n<color=#aaaaaa>Grimuar (`) — opis / więzi / odblokowania (gdy tryb testowy OFF).</color>");
                __result = sb.ToString();
            }
            catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaBookExtras.TooltipPostfix#1", e); }
        }

        /// <summary>
        /// Called by the scroll filter. It returns true only when the feature is enabled, the
        /// config is on, the modifier is held, the local player has the book equipped and is not
        /// building. Any exception returns false, so the wheel keeps its normal effect.
        /// </summary>
        public static bool ShouldStealWheel()
        {
            try
            {
                if (!MagiaBookItem.IsEnabled) return false;
                if (AltWheelSwitch == null || !AltWheelSwitch.Value) return false;
                if (!MagiaAltGate.Held(SwitchModifier != null ? SwitchModifier.Value : KeyCode.LeftAlt)) return false;
                Player p = Player.m_localPlayer;
                return p != null && MagiaBookAccess.IsBookEquipped(p) && !MagiaBuildGuard.Building();
            }
            catch (Exception e) { MagiaLog.Site("MagiaBookExtras.L126", e); return false; }
        }

        public static void TickInput()
        {
            try
            {
                if (!MagiaBookItem.IsEnabled) return;
                Player p = Player.m_localPlayer;
                MagiaAltGate.Held(SwitchModifier != null ? SwitchModifier.Value : KeyCode.LeftAlt);
                // With no local player, both HUDs are hidden and nothing else runs.
                if (p == null)
                {
                    MagiaBookStatusHud.Hide();
                    MagiaBookSwitchHud.Hide();
                    return;
                }

                // HUD / pasek / magia — bez Księgi nie ma określonych runami symboli (0.36.125).
                if (!MagiaBookAccess.HasBookInInventory(p))
                {
                    MagiaBookStatusHud.Hide();
                    MagiaBookSwitchHud.Hide();
                    return;
                }

                MagiaBookState.EnsureLoaded();
                var act = MagiaBookState.Active;
                int lv = MagiaBookState.GetUnlock(act);
                string actLabel = MagiaBookAccess.DisplayNameMeaning(act);
                MagiaKeyBar.Tick(p);

                // The status HUD needs the book in hand, while the key bar above ticks for any
                // carried book.
                if (MagiaBookAccess.IsBookEquipped(p))
                    MagiaBookStatusHud.Set("<color=#e8c96a>" + actLabel + "</color>");
                else
                    MagiaBookStatusHud.Hide();

                bool inForm = MagiaFormLock.InForm;
                // The switch to Ansuz is forced only when Ansuz is unlocked. Otherwise the current
                // rune stays active even if the form lock asks for Ansuz.
                if (MagiaFormLock.MustForceAnsuz(inForm, act) && MagiaBookState.GetUnlock(MagiaRuneId.Ansuz) >= 1)
                    MagiaBookState.SetActive(MagiaRuneId.Ansuz);
                // While in form, an active bindrune is turned off and drawing is skipped, but
                // glyph placement still ticks.
                if (inForm && MagiaBindrune.Active >= 0) MagiaBindrune.Deactivate();
                if (!inForm) { try { MagiaRuneDraw.Tick(p, SwitchModifier != null ? SwitchModifier.Value : KeyCode.LeftAlt); } catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaBookExtras.TickInput#1", e); } }
                MagiaGlyphPlace.Tick(p);

                // This is checked only after the other ticks, so turning wheel switching off does
                // not stop drawing or glyph placement.
                if (AltWheelSwitch == null || !AltWheelSwitch.Value) return;
                // Typing, the grimoire, the console, text input or the inventory each hide the
                // switch HUD and ignore the wheel.
                if (MagiaHotkeyGate.Typing || GrimuarUI.IsOpen || Console.IsVisible() || TextInput.IsVisible() || InventoryGui.IsVisible())
                {
                    MagiaBookSwitchHud.Hide();
                    return;
                }

                bool altHeld = MagiaAltGate.Held(SwitchModifier != null ? SwitchModifier.Value : KeyCode.LeftAlt);
                if (altHeld && MagiaBookAccess.IsBookEquipped(p) && !MagiaBuildGuard.Building())
                {
                    MagiaBookSwitchHud.Show(act);
                    // The mouse scroll delta is read first. If it is under the 0.01 threshold, the
                    // legacy scroll axis is read instead. Each read is guarded so one failure
                    // leaves `sd` at its last value.
                    float sd = 0f;
                    try { sd = Input.mouseScrollDelta.y; } catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaBookExtras.TickInput#2", e); }
                    if (Mathf.Abs(sd) < 0.01f)
                    {
                        try { sd = Input.GetAxis("Mouse ScrollWheel"); } catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaBookExtras.TickInput#3", e); }
                    }
                    // In form, a scroll only shows a notice. Otherwise a positive scroll, e.g.
                    // +0.1, gives dir -1 and moves back one step in alphabetical order, unless the
                    // glyph rules lock the wheel.
                    if (Mathf.Abs(sd) >= 0.01f && inForm)  MagiaFormLock.Notice();
                    else if (Mathf.Abs(sd) >= 0.01f && !MagiaGlyphRules.WheelLocked(altHeld, MagiaRuneDraw.InkActive, MagiaGlyphPlace.Pending))
                        CycleActive(sd > 0 ? -1 : 1);
                }
                else
                    MagiaBookSwitchHud.Hide();
            }
            catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaBookExtras.TickInput#4", e); }
        }

        /// <summary>
        /// Steps from the current rune in `dir` through the alphabetical list and picks the first
        /// unlocked rune. For example, with 24 entries, i = 0 and dir = -1, n = 1 gives ((0 - 1) %
        /// 24 + 24) % 24 = 23, so the walk wraps to the end. At n = 24 it comes back to the current
        /// rune, so a lone unlocked rune is picked again and still fires `OnSwitched`. If no rune
        /// is unlocked, nothing changes.
        /// </summary>
        static void CycleActive(int dir)
        {
            MagiaBookState.EnsureLoaded();
            var list = AlphaOrder();
            int i = Array.IndexOf(list, MagiaBookState.Active);
            // An active rune missing from the list is treated as standing at index 0.
            if (i < 0) i = 0;
            for (int n = 1; n <= list.Length; n++)
            {
                int j = ((i + dir * n) % list.Length + list.Length) % list.Length;
                var cand = list[j];
                if (MagiaBookState.GetUnlock(cand) < 1)
                    continue;
                MagiaBookState.SetActive(cand);
                OnSwitched(cand);
                return;
            }
        }

        /// <summary>
        /// Takes rune ids 0..23 and sorts them by display name using ordinal, case-insensitive
        /// comparison.
        /// </summary>
        internal static MagiaRuneId[] AlphaOrder()
        {
            if (s_alpha != null) return s_alpha;
            var list = new List<MagiaRuneId>();
            for (int i = 0; i < 24; i++) list.Add((MagiaRuneId)(byte)i);
            list.Sort((a, b) => string.Compare(MagiaBookAccess.DisplayName(a),
                MagiaBookAccess.DisplayName(b), StringComparison.OrdinalIgnoreCase));
            s_alpha = list.ToArray();
            return s_alpha;
        }

        /// <summary>
        /// Resetting `s_lastVisual` and starting the 0.45 s flash make the next `SyncHeldVisual`
        /// calls redraw the orbs even though the rune index may look unchanged.
        /// </summary>
        internal static void OnSwitched(MagiaRuneId id)
        {
            MagiaBindrune.Deactivate();
            s_lastVisual = -1;
            s_flashUntil = Time.unscaledTime + 0.45f;
            MagiaBookSwitchHud.Show(id);
        }

        // ---------------------------------------------------------------- held rune visual

        static int s_lastVisual = -1;

        public static void SyncHeldVisual(Player p)
        {
            if (!MagiaBookItem.IsEnabled) return;
            if (p == null || !MagiaBookAccess.IsBookEquipped(p)) return;
            // Does nothing while the inventory guard counter is above zero.
            if (MagiaBookInventory.InvGuard > 0) return;
            MagiaBookState.EnsureLoaded();
            var act = MagiaBookState.Active;
            int idx = (byte)act;
            bool flash = Time.unscaledTime < s_flashUntil;
            // MAGIABOOK1: szybki skip gdy runa ani lvl ani flasha się nie zmienia.
            if (idx == s_lastVisual && MagiaBookState.GetUnlock(act) >= 1 && !flash) return;
            // During the flash -1 is stored, so every frame redraws, including the first frame
            // after the flash ends.
            s_lastVisual = flash ? -1 : idx;
            try
            {
                var orbs = p.GetComponentsInChildren<RuneItemOrb>(true);
                if (orbs == null || orbs.Length == 0) return;
                EnsureGlyphs();
                // The clamp keeps the index inside the 24-entry colour and glyph tables.
                int gi = Mathf.Clamp((int)(byte)act, 0, 23);
                var col = GlyphColors[gi];
                // `PingPong(t*8, 1)` runs 0→1→0 every 0.25 s, so the blend goes from 35% to 100%
                // rune colour about 1.8 times over the 0.45 s flash.
                if (flash) col = Color.Lerp(Color.white, col, 0.35f + 0.65f * Mathf.PingPong(Time.unscaledTime * 8f, 1f));
                Texture2D glyph = s_glyphCache != null ? s_glyphCache[gi] : null;
                // A locked rune is still shown at level 1.
                int lv = Mathf.Max(1, MagiaBookState.GetUnlock(act));
                foreach (var o in orbs)
                {
                    if (o == null) continue;
                    try
                    {
                        if (o.m_glyphMat != null)
                        {
                            // The texture is swapped only if the material exposes `_MainTex`,
                            // while the colour is always set.
                            if (glyph != null && o.m_glyphMat.HasProperty("_MainTex"))
                                o.m_glyphMat.mainTexture = glyph;
                            SharedRuneItemVisual.SetMatColor(o.m_glyphMat, col);
                            o.m_glyphTint = col;
                        }
                        // The level is re-applied with force on each redraw, not only when it
                        // changes.
                        o.ApplyLevel(lv, force: true);
                    }
                    catch (Exception e) { MagiaLog.Site("MagiaBookExtras.SyncHeldVisual#1", e); }
                }
            }
            catch (Exception e)
            { MagiaLog.Once(MagiaRunicznaPlugin.Log, "book.visual", "SyncHeldVisual: " + e.Message, BepInEx.Logging.LogLevel.Warning); }
        }

        /// <summary>
        /// One colour per rune byte value 0..23, read by `SyncHeldVisual` through the clamped
        /// index.
        /// </summary>
        internal static readonly Color[] GlyphColors =
        {
            new Color(1f, 0.92f, 0.45f), new Color(0.55f, 0.85f, 1f), new Color(0.85f, 0.35f, 0.95f),
            new Color(0.45f, 0.95f, 0.55f), new Color(0.95f, 0.55f, 0.75f), new Color(0.55f, 0.85f, 1f),
            new Color(0.45f, 0.9f, 0.45f), new Color(0.7f, 0.95f, 0.55f), new Color(1f, 0.55f, 0.25f),
            new Color(0.55f, 0.7f, 1f), new Color(1f, 0.85f, 0.3f), new Color(0.95f, 0.4f, 0.35f),
            new Color(0.75f, 0.7f, 1f), new Color(0.45f, 0.88f, 0.55f), new Color(0.55f, 0.8f, 1f),
            new Color(1f, 0.82f, 0.4f), new Color(0.95f, 0.48f, 0.32f), new Color(0.86f, 0.16f, 0.2f),
            new Color(0.35f, 0.72f, 0.85f), new Color(0.62f, 0.38f, 0.16f), new Color(0.96f, 0.86f, 0.55f),
            new Color(0.91f, 0.76f, 0.42f), new Color(0.72f, 0.78f, 0.42f), new Color(0.72f, 0.68f, 0.95f),
        };

        /// <summary>
        /// Returns null for indexes outside 0..23 instead of throwing.
        /// </summary>
        internal static Texture2D GetGlyph(int idx) { EnsureGlyphs(); return s_glyphCache != null && idx >= 0 && idx < s_glyphCache.Length ? s_glyphCache[idx] : null; }
        static void EnsureGlyphs()
        {
            if (s_glyphCache != null) return;
            s_glyphCache = new Texture2D[24];
            for (int i = 0; i < s_glyphCache.Length; i++)
                s_glyphCache[i] = MagiaRuneDisplay.Icon((MagiaRuneId)(byte)i);
        }
    }

    /// <summary>
    /// Hooks `PostScroll` into the shared scroll latch so that a wheel value used for rune
    /// switching is cleared.
    /// </summary>
    internal static class MagiaBookZoomBlock
    {
        public static void Apply(Harmony harmony)
        {
            try
            {
                // The latch is set up before the filter is registered on it.
                MagiaScrollLatch.Ensure(harmony);
                MagiaScrollLatch.Filter(harmony, "MagiaBookZoomBlock", PostScroll);
            }
            catch (Exception e) { MagiaLog.Site("MagiaBookExtras.Apply#1", e); }
        }

        /// <summary>
        /// While building, or when the value is near zero, the scroll value is left untouched;
        /// otherwise it is set to 0 whenever `ShouldStealWheel` is true.
        /// </summary>
        static void PostScroll(ref float __result)
        {
            if (MagiaBuildGuard.Building()) return;
            if (Mathf.Abs(__result) < 0.0001f) return;
            try
            {
                if (MagiaBookExtras.ShouldStealWheel())
                    __result = 0f;
            }
            catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaBookExtras.PostScroll#1", e); }
        }
    }

    /// <summary>
    /// Holds numeric defaults with no logic of its own; every field is public and can be
    /// overwritten.
    /// </summary>
    internal sealed class BookFlowNums
    {
        public bool Form549 = false;
        public float FormShiftPerMin = 1f;
        public float Circle = 0.5f;
        public float LifeMin = 8f;
        public float FormPerMin = 0.5f;
        public float IsazPer5s = 1f;
        public float SummonMin = 1f, SummonMax = 5f;
        public float Ulv = 3f, Stream = 0.25f, Berkano = 8f, Jeran = 6f, Othala = 8f, Fehu = 4f;
        public float UruzExcessPerY = 50f;
        /// <summary>
        /// The `Grow*` values sit beside the base values above; `GrowUruzPct` is the only one named
        /// as a percentage.
        /// </summary>
        public float GrowNaudiz = 0.5f, GrowStream = 0.5f, GrowSummon = 0.5f,
            GrowEihwaz = 0.05f, GrowUruzPct = 10f, GrowEhwaz = 0.5f, GrowRaven = 0.5f;
        /// <summary>
        /// `LightSeconds` has a separate `LightSecondsMax` next to it, and `Light` is the on/off
        /// switch.
        /// </summary>
        public float LightY = 20f, LightSeconds = 60f, LightSecondsMax = 150f;
        public bool Light = true;
    }
}

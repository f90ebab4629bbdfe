/*
 * Keeps the ExtraSlots hotbars and several vanilla HUD pieces at positions computed by
 * MagiaHudLayoutRules.Compute while a local player is in game. Ensure creates one persistent
 * Runner, whose LateUpdate runs the full ApplyImperative pass only when a dirty flag is set: on
 * entering the game, on a screen size change, or after MarkDirty. Ensure also installs Harmony
 * postfixes at Priority.Last. ExtraSlots Refresh triggers a full pass, Hud.LateUpdate and the
 * ExtraSlots HotkeyBar.UpdateIcons trigger the lighter ApplyPositionsLight, and
 * KeyHints.UpdateHints re-mutes key hints. Both passes share static state: the cached bar
 * RectTransforms, slot lists re-collected only when a bar's identity or child count changes, and
 * once-only log flags. Leaving the game restores the vanilla mute and re-arms the GP reparenting.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using MagiaRuniczna;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace MagiaRuniczna
{
    /// <summary>
    /// Imperative mirror of <see cref="MagiaHudLayoutRules"/>. Adopted vanilla
    /// elements (ES bars, food, vanilla health/gp/statusEffectList wrapper) get
    /// declarative LayoutElements from Unity (Constraint, VerticalLayout,
    /// ContentSizeFitter, Canvases) that fight manual RectTransform placement;
    /// those components are disabled and positions are forced LAST on every Hud frame.
    /// </summary>
    internal static class MagiaHudLayout
    {
        /// <summary>
        /// Guards Ensure so the runner object and the Harmony patches are created at most once per
        /// process.
        /// </summary>
        private static bool s_hooked;

        /// <summary>
        /// Entry point for the whole layout. It creates a GameObject marked DontDestroyOnLoad, so
        /// the Runner survives scene loads, then installs every patch. Later calls return at once.
        /// </summary>
        internal static void Ensure()
        {
            if (s_hooked) return;
            // The flag is set before the try, so if creation or patching throws, a later call
            // still does not make a second runner or patch the same methods twice.
            s_hooked = true;
            try
            {
                var go = new UnityEngine.GameObject("MagiaHudLayout");
                UnityEngine.Object.DontDestroyOnLoad(go);
                go.AddComponent<Runner>();
                PatchExtraSlotsRefresh();
                MagiaRunicznaPlugin.Log?.LogInfo("[683-qs] imperative override HUD2 hooked (LateUpdate+ES.Refresh+HotkeyBar.UpdateIcons Last); QS→kwadraty");
            }
            catch (Exception e) { MagiaLog.Site("MagiaHudLayout.Ensure", e); }
        }

        /// <summary>
        /// Read and set only by LogNamesOnce; it is never reset, so bar names are logged once per
        /// process.
        /// </summary>
        private static bool s_loggedNames;

        /// <summary>Частый путь (Hud.LateUpdate): без EnsureBars/HideVanilla/QS дерева.</summary>
        internal static void MarkDirty()
        {
            // Only raises the flag. The Runner's next LateUpdate in game does the full
            // ApplyImperative pass and clears it.
            s_layoutDirty = true;
        }

        /// <summary>ES перерисовывает QS каждый тик как вторую Canvas; после Refresh
        /// снова ставим QS в наши квадраты и гасим вторую копию.</summary>
        private static void PatchExtraSlotsRefresh()
        {
            try
            {
                // One Harmony instance carries every patch installed here, and
                // MagiaHudFoodHide.EnsureHook receives it as well.
                var harmony = new Harmony("magia.hudlayout.667");
                var targets = new[]
                {
                    "ExtraSlots.HotBars.QuickSlotsHotBar", "ExtraSlots.HotBars.AmmoSlotsHotBar",
                    "ExtraSlots.HotBars.FoodSlotsHotBar"
                };
                // Priority.Last orders this postfix after other postfixes on the same method, so
                // the positions written here are the last ones that method's patches set.
                var post = new HarmonyMethod(typeof(MagiaHudLayout)
                    .GetMethod(nameof(AfterEsRefresh), BindingFlags.Static | BindingFlags.NonPublic))
                { priority = Priority.Last };
                // Counts the ExtraSlots types that are not loaded. A missing type is skipped and
                // reported in one summary line rather than as an error.
                int miss = 0;
                foreach (var full in targets)
                {
                    // Tries the assembly-qualified name in the ExtraSlots assembly first, then
                    // falls back to scanning every loaded assembly through FindType.
                    var t = Type.GetType(full + ", ExtraSlots") ?? FindType(full);
                    if (t == null) { miss++; continue; }
                    // The binding flags include Static but not Instance, so only a static Refresh
                    // is matched. An instance-only Refresh yields null, and that type is warned
                    // about and skipped.
                    var m = t.GetMethod("Refresh", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                    if (m == null) { MagiaRunicznaPlugin.Log?.LogWarning("[669-hud] Refresh missing on " + full); continue; }
                    // Each found Refresh gets AfterEsRefresh as its last postfix, so every
                    // ExtraSlots redraw is followed by a full layout pass.
                    harmony.Patch(m, postfix: post);
                    MagiaRunicznaPlugin.Log?.LogInfo("[669-hud] patched " + full + ".Refresh");
                }
                if (miss > 0) MagiaRunicznaPlugin.Log?.LogInfo("[818-hud] ExtraSlots: brak " + miss + " z " + targets.Length + " typów pasków przy starcie (to nie błąd, gdy ExtraSlots nie jest zainstalowany)");
                // Hud.LateUpdate postfix: light re-apply of positions after vanilla Hud has written its values
                {
                    // AccessTools.Method returns null when the method is absent. The postfix is
                    // then simply not installed, and nothing is logged.
                    var hudLate = AccessTools.Method(typeof(Hud), "LateUpdate");
                    if (hudLate != null)
                    {
                        var latePost = new HarmonyMethod(typeof(MagiaHudLayout)
                            .GetMethod(nameof(AfterHudLate), BindingFlags.Static | BindingFlags.NonPublic))
                        { priority = Priority.Last };
                        harmony.Patch(hudLate, postfix: latePost);
                    }
                }
                // HotkeyBar.UpdateIcons postfix: same light layout after ES rebuilds the icons
                {
                    // Same pattern for HotkeyBar.UpdateIcons. The postfix itself filters by bar
                    // name, so only the two ExtraSlots bars react.
                    var icons = AccessTools.Method(typeof(HotkeyBar), "UpdateIcons");
                    if (icons != null)
                    {
                        var iconsPost = new HarmonyMethod(typeof(MagiaHudLayout)
                            .GetMethod(nameof(AfterHotkeyBarIcons), BindingFlags.Static | BindingFlags.NonPublic))
                        { priority = Priority.Last };
                        harmony.Patch(icons, postfix: iconsPost);
                        MagiaRunicznaPlugin.Log?.LogInfo("[726-hud] patched HotkeyBar.UpdateIcons after ES rebuild");
                    }
                    // The inner try isolates the KeyHints patch, so its failure is logged on its
                    // own and MagiaHudFoodHide.EnsureHook still runs. The outer catch covers
                    // failures from EnsureHook.
                    try
                    {
                        // KeyHints.UpdateHints postfix: keep vanilla KeyHints muted under HUD2.
                        try
                        {
                            var kh = AccessTools.Method(typeof(KeyHints), "UpdateHints");
                            if (kh != null)
                            {
                                var khPost = new HarmonyMethod(typeof(MagiaHudLayout)
                                    .GetMethod(nameof(AfterKeyHintsUpdate), BindingFlags.Static | BindingFlags.NonPublic))
                                { priority = Priority.Last };
                                harmony.Patch(kh, postfix: khPost);
                                MagiaRunicznaPlugin.Log?.LogInfo("[730-hide] patched KeyHints.UpdateHints → hide KeyHintsCombat");
                            }
                        }
                        catch (Exception e) { MagiaLog.Site("MagiaHudLayout.PatchKeyHints", e); }
                        // Hands the shared Harmony instance to the food-hide hook.
                        MagiaHudFoodHide.EnsureHook(harmony);
                    }
                    catch (Exception e) { MagiaLog.Site("MagiaHudLayout.PatchFoodHide", e); }
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaHudLayout.PatchES", e); }
        }

        /// <summary>
        /// Runs after every KeyHints.UpdateHints call so the muted state is reapplied each time.
        /// The __instance parameter is present for Harmony's argument binding and is not read.
        /// </summary>
        private static void AfterKeyHintsUpdate(KeyHints __instance)
        {
            try { MuteAllKeyHints(); }
            catch (Exception e) { MagiaLog.Site("MagiaHudLayout.AfterKeyHints", e); }
        }

        /// <summary>HotkeyBar.UpdateIcons (ES після rebuild) → ostatni postfix:
        /// layout QS shortcut + child offset + lekki sync; bez LayoutGroup rebuild.</summary>
        private static void AfterHotkeyBarIcons(HotkeyBar __instance)
        {
            try
            {
                // A null instance or any bar other than the ExtraSlots food and quick-slot bars
                // returns early. The vanilla hotbar and the ammo bar never trigger a layout here.
                if (__instance == null) return;
                string n = __instance.name ?? "";
                if (n != "ExtraSlotsFoodHotBar" && n != "ExtraSlotsQuickSlotsHotBar") return;
                // Outside gameplay, or before the local player exists, vanilla keeps control of
                // its HUD tree.
                if (!MagiaHudGate.InGame || Player.m_localPlayer == null) return;
                {
                    ApplyPositionsLight();
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaHudLayout.AfterIcons", e); }
        }

        /// <summary>
        /// Runs after every Hud.LateUpdate in game and applies the light pass, so per-frame vanilla
        /// writes are overridden in the same frame.
        /// </summary>
        private static void AfterHudLate()
        {
            try
            {
                if (!MagiaHudGate.InGame || Player.m_localPlayer == null) return;
                {
                    ApplyPositionsLight();
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaHudLayout.AfterHudLate", e); }
        }

        /// <summary>ES.Refresh Last postfix: full imperative layout pass.</summary>
        private static void AfterEsRefresh()
        {
            // The flag is raised before the work and cleared only after ApplyImperative returns
            // normally. If the pass throws, the flag stays set and the Runner retries a full pass
            // on its next in-game LateUpdate.
            s_layoutDirty = true;
            try
            {
                ApplyImperative();
                s_layoutDirty = false;
            }
            catch (Exception e) { MagiaLog.Site("MagiaHudLayout.AfterES", e); }
        }

        /// <summary>Light layout touch for echo/icon updates: child offset + QS shortcut only.
        /// No HideBarChrome, PlaceGp, PlaceVanillaFood, diagnostics.</summary>
        private static void ApplyPositionsLight()
        {
            // The begin and end probe calls bracket the light pass under the "HUD" tag. The
            // finally block closes the probe even when the body throws.
            var __p = MagiaFpsProbe.Begin("HUD");
            try { ApplyPositionsLightBody(); }
            finally { MagiaFpsProbe.End(__p, "HUD"); }
        }
        /// <summary>
        /// Per-frame variant of ApplyImperative. It recomputes the layout from screen size, the
        /// flow orb size config (0.61 when the config is absent) and the ExtraSlots element space,
        /// places the bars and slots, and reuses cached slot lists. It skips HideBarChrome,
        /// PlaceGp, PlaceVanillaFood and the diagnostic logs.
        /// </summary>
        private static void ApplyPositionsLightBody()
        {
            Hud hud = Hud.instance;
            if (hud == null) return;
            // Cheap on most frames, because EnsureBars searches at most once every two seconds and
            // only while a bar is missing.
            EnsureBars();
            float sw = Screen.width, sh = Screen.height;
            float fo = MagiaFlowOrb.SizeCfg != null ? MagiaFlowOrb.SizeCfg.Value : 0.61f;
            float esSpace = MagiaExtraSlotsDrive.FoodElementSpace();
            var L = MagiaHudLayoutRules.Compute(sw, sh, fo, esSpace);
            RectTransform esFood = s_esFood, esQuick = s_esQuick, esAmmo = s_esAmmo;

            // Three x/bottom pairs share L.EsBottom. The middle x lies three element pitches plus
            // 8·Sc to the right of the quick bar. For example, EsQuickX 400, EsSpace 60 and Sc 1
            // give 400 + 180 + 8 = 588.
            MagiaExtraSlotsDrive.ApplyOffsets(L.EsQuickX, L.EsBottom,
                L.EsQuickX + 3 * L.EsSpace + 8 * L.Sc, L.EsBottom,
                L.EsFoodX, L.EsBottom);
            if (esFood != null)
            {
                // Anchored bottom-left at the computed spot. Rotation and scale are then reset, so
                // no earlier write leaves the bar tilted or resized.
                ForceBottomLeft(esFood, L.EsFoodX, L.EsBottom);
                esFood.localEulerAngles = Vector3.zero;
                esFood.localScale = Vector3.one;
            }
            if (esQuick != null)
            {
                ForceBottomLeft(esQuick, L.EsQuickX, L.EsBottom);
                esQuick.localEulerAngles = Vector3.zero;
                esQuick.localScale = Vector3.one;
            }
            if (esAmmo != null)
            {
                // The ammo bar is not disabled. It is moved to (-5000, -5000) from the parent's
                // bottom-left, far outside the visible area.
                ForceBottomLeft(esAmmo, -5000f, -5000f);
            }

            // Count labels are moved to the bottom-right of their slot by this inset.
            // InsetQsStackCounts does nothing when the inset is below half a pixel.
            float qsInset = MagiaHudLayoutRules.QsCountInsetPx(L);
            InsetQsStackCounts(esFood, qsInset);
            InsetQsStackCounts(esQuick, qsInset);
            // With the bar's LayoutGroup and ContentSizeFitter off, they cannot re-lay the
            // children that NestQsIntoSquaresCached positions by hand.
            DisableLayout(esFood);
            DisableLayout(esQuick);
            // Uses the cached slot lists. Slots are re-collected only when a bar's instance id or
            // direct child count changed, or when its list is empty.
            NestQsIntoSquaresCached(hud, L, esFood, esQuick, qsInset);
            MuteAllKeyHints();
            HideReplacedVanilla(hud, MagiaHudGate.PanelBlocksHud);
        }

        /// <summary>
        /// Linear scan over every loaded assembly that returns the first match. An exception from
        /// one assembly is logged and the scan continues. Returns null when no assembly has the
        /// type, so callers cache the result where they can.
        /// </summary>
        private static System.Type FindType(string full)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try { var t = asm.GetType(full, false); if (t != null) return t; }
                catch (Exception e) { MagiaLog.Site("MagiaHudLayout.FindType", e); }
            }
            return null;
        }

        /// <summary>
        /// -1 means ExtraSlots types have not been counted yet. EnsureBars sets it to 0–3 once and
        /// never recounts.
        /// </summary>
        private static int s_esTypesFound = -1;

        /// <summary>
        /// Full layout pass. It mutes the health visuals, makes sure the IMGUI frames exist, finds
        /// the bars, places them, insets counts, hides bar chrome, disables layout components and
        /// nests slots. It then places the GP block and vanilla food, mutes food and key hints,
        /// hides replaced vanilla graphics, and finally writes one delayed diagnostic line.
        /// </summary>
        private static void ApplyImperative()
        {
            Hud hud = Hud.instance;
            if (hud == null) return;
            // Records the time of the first full pass in game. MaybeDiag waits until two seconds
            // after it, so the diagnostic reflects a settled layout.
            if (s_spawnAt < 0f) s_spawnAt = Time.unscaledTime;
            float sw = Screen.width, sh = Screen.height;
            float fo = MagiaFlowOrb.SizeCfg != null ? MagiaFlowOrb.SizeCfg.Value : 0.61f;
            float esSpace = MagiaExtraSlotsDrive.FoodElementSpace();
            var L = MagiaHudLayoutRules.Compute(sw, sh, fo, esSpace);

            HideHealthVisuals(hud);
            MagiaHud2Frames.EnsureGui();
            EnsureBars();
            RectTransform esFood = s_esFood, esQuick = s_esQuick, esAmmo = s_esAmmo;
            // Logs each bar's name, parent and size once, including a null entry for bars not
            // found yet.
            LogNamesOnce(esFood, esQuick, esAmmo);

            // === ES bars ===
            MagiaExtraSlotsDrive.ApplyOffsets(L.EsQuickX, L.EsBottom,
                L.EsQuickX + 3 * L.EsSpace + 8 * L.Sc, L.EsBottom,
                L.EsFoodX, L.EsBottom);
            if (esFood != null)
            {
                ForceBottomLeft(esFood, L.EsFoodX, L.EsBottom);
                esFood.localEulerAngles = Vector3.zero;
                esFood.localScale = Vector3.one;
            }
            if (esQuick != null)
            {
                ForceBottomLeft(esQuick, L.EsQuickX, L.EsBottom);
                esQuick.localEulerAngles = Vector3.zero;
                esQuick.localScale = Vector3.one;
            }
            if (esAmmo != null)
            {
                ForceBottomLeft(esAmmo, -5000f, -5000f);
            }

            float qsInset = MagiaHudLayoutRules.QsCountInsetPx(L);
            InsetQsStackCounts(esFood, qsInset);
            InsetQsStackCounts(esQuick, qsInset);
            // Background and panel graphics of the bars are turned off only in the full pass. The
            // light pass leaves them as they are.
            HideBarChrome(esFood);
            HideBarChrome(esQuick);
            DisableLayout(esFood);
            DisableLayout(esQuick);
            // Same nesting as the light pass, followed by a one-time visibility log of the first
            // slot against its square.
            NestQsIntoSquares(hud, L, esFood, esQuick, qsInset);
            // Writes a detailed slot dump whenever the bar signature or screen size changes.
            LogQsOnce(esFood, esQuick, esAmmo);

            // === vanilla overrides ===
            PlaceGp(hud, L);
            // Places vanilla food icons and timers into the food squares and hides the bars and
            // chrome around them.
            PlaceVanillaFood(hud, L);
            MuteFoodBarRoot(hud);
            MuteAllKeyHints();

            HideReplacedVanilla(hud, MagiaHudGate.PanelBlocksHud);

            // Emits at most one diagnostic line per process, no earlier than two seconds after
            // s_spawnAt.
            MaybeDiag(hud, L, esFood, esQuick);
        }

        /// <summary>Bars are created by ES after its own Start; probe until all
        /// three exist, then stop. Throttled: a search runs at most once every 2 s.</summary>
        private static float s_barNextFind;

        /// <summary>
        /// Resolves the three ExtraSlots bar RectTransforms lazily. The types are counted once, and
        /// a search for the still-missing bars runs only when MagiaHudBarFind818.ShouldFind allows
        /// it, given whether any type exists, whether a bar is missing, the current time and
        /// s_barNextFind.
        /// </summary>
        private static void EnsureBars()
        {
            // The type count runs once. When no ExtraSlots type is loaded, the count stays 0, a
            // single info line is written, and ShouldFind is always told that no types exist.
            if (s_esTypesFound < 0)
            {
                s_esTypesFound = 0;
                if (FindType("ExtraSlots.HotBars.QuickSlotsHotBar") != null) s_esTypesFound++;
                if (FindType("ExtraSlots.HotBars.FoodSlotsHotBar") != null) s_esTypesFound++;
                if (FindType("ExtraSlots.HotBars.AmmoSlotsHotBar") != null) s_esTypesFound++;
                if (s_esTypesFound == 0)
                    MagiaRunicznaPlugin.Log?.LogInfo("[818-hud] ExtraSlots nie znaleziony – HUD2 bez pasków ES, nie szukam ich");
            }
            // True while at least one of the three bars is unresolved. Unity's overloaded null
            // check also makes a destroyed bar count as missing.
            bool need = s_esFood == null || s_esQuick == null || s_esAmmo == null;
            float now = Time.unscaledTime;
            if (!MagiaHudBarFind818.ShouldFind(s_esTypesFound > 0, need, now, s_barNextFind))
                return;
            // Pushes the next search two seconds ahead. For example, a search at 10.0 that still
            // misses a bar allows the next one at 12.0.
            s_barNextFind = now + 2f;

            // Only bars still missing are searched again. A bar already found is kept until Unity
            // reports it as destroyed.
            if (s_esFood == null) s_esFood = FindBar("ExtraSlotsFoodHotBar", "ExtraSlots.HotBars.FoodSlotsHotBar");
            if (s_esQuick == null) s_esQuick = FindBar("ExtraSlotsQuickSlotsHotBar", "ExtraSlots.HotBars.QuickSlotsHotBar");
            if (s_esAmmo == null) s_esAmmo = FindBar("ExtraSlotsAmmoHotBar", "ExtraSlots.HotBars.AmmoSlotsHotBar");
        }

        /// <summary>
        /// Writes a one-time record of which bars were found and their sizes.
        /// </summary>
        private static void LogNamesOnce(RectTransform food, RectTransform quick, RectTransform ammo)
        {
            // Logs a null line for a missing bar. Otherwise it logs name, parent name and rect
            // size, rounded to whole units.
            void one(string tag, RectTransform rt)
            {
                if (rt == null) { MagiaRunicznaPlugin.Log?.LogInfo("[669-hud] " + tag + "=null"); MagiaRunicznaPlugin.Log?.LogInfo("Hud 4115: " + tag + "=null"); return; }
                string pn = rt.parent != null ? rt.parent.name : "-";
                MagiaRunicznaPlugin.Log?.LogInfo("[669-hud] " + tag + " name=" + rt.name + " parent=" + pn + " size=" + rt.rect.width.ToString("F0") + "x" + rt.rect.height.ToString("F0") + " (RC: NIE używamy rect.width do pitch – tylko elementSpace)");
                MagiaRunicznaPlugin.Log?.LogInfo("Hud 4115: " + tag + " znaleziony " + rt.name);
            }
            // The guard comes after the local function's declaration, which only defines it. The
            // log still happens once.
            if (s_loggedNames) return;
            s_loggedNames = true;
            one("ES.Food(QER)", food);
            one("ES.Quick(ZXC)", quick);
            one("ES.Ammo", ammo);
        }

        /// <summary>Hide vanilla food chrome every LateUpdate (post-HotkeyBar winner).</summary>
        private static void HideReplacedVanilla(Hud hud, bool panelOpen)
        {
            try
            {
                if (hud == null) return;
                if (hud.m_gpRoot != null)
                {
                    // The CanvasGroup is looked up or added once and then reused from the static
                    // field.
                    if (s_gpHide == null)
                    {
                        s_gpHide = hud.m_gpRoot.GetComponent<CanvasGroup>();
                        if (s_gpHide == null) s_gpHide = hud.m_gpRoot.gameObject.AddComponent<CanvasGroup>();
                    }
                    // Example: with a panel open, alpha 0 and blocksRaycasts false; otherwise
                    // alpha 1 and raycasts on.
                    s_gpHide.alpha = panelOpen ? 0f : 1f;
                    s_gpHide.blocksRaycasts = !panelOpen;
                }
                if (hud.m_statusEffectListRoot != null)
                {
                    // The status effect list is handed to MagiaHudVanillaMute to stay visible. The
                    // CanvasGroup cached next is only read from an existing component, never
                    // added.
                    MagiaHudVanillaMute.EnsureStatusListVisible(hud);
                    if (s_statusHide == null) s_statusHide = hud.m_statusEffectListRoot.GetComponent<CanvasGroup>();
                    if (!s_hideLogged)
                    {
                        s_hideLogged = true;
                        try { MagiaRunicznaPlugin.Log?.LogInfo("[802-status] SE left of minimap, vanilla icon size (not MiniMap canvas); food chrome muted"); }
                        catch (Exception e) { MagiaLog.Site("MagiaHudLayout.HideLog", e); }
                    }
                }
                // With a panel open, the food fork icon, its text and every per-food icon are also
                // disabled.
                if (panelOpen)
                {
                    if (hud.m_foodIcon != null) hud.m_foodIcon.enabled = false;
                    if (hud.m_foodText != null) hud.m_foodText.enabled = false;
                    if (hud.m_foodIcons != null)
                        for (int i = 0; i < hud.m_foodIcons.Length; i++)
                            if (hud.m_foodIcons[i] != null) hud.m_foodIcons[i].enabled = false;
                    if (s_esFood != null) SetBarAlpha(s_esFood, 0f);
                    if (s_esQuick != null) SetBarAlpha(s_esQuick, 0f);
                }
                // Independent of the panel state, both ExtraSlots bars are kept at alpha 0 with
                // raycasts off on every call. The vanilla food icon and text are disabled
                // likewise.
                if (s_esFood != null) SetBarAlpha(s_esFood, 0f);
                if (s_esQuick != null) SetBarAlpha(s_esQuick, 0f);
                if (hud.m_foodIcon != null) hud.m_foodIcon.enabled = false;
                if (hud.m_foodText != null) hud.m_foodText.enabled = false;
            }
            catch (Exception e) { MagiaLog.Site("MagiaHudLayout.HideReplacedVanilla", e); }
        }

        /// <summary>
        /// Fades a whole bar through a CanvasGroup, adding one if absent. Raycasts stay on only
        /// above 0.5: alpha 0 blocks nothing, alpha 1 blocks as normal.
        /// </summary>
        private static void SetBarAlpha(RectTransform bar, float a)
        {
            if (bar == null) return;
            var cg = bar.GetComponent<CanvasGroup>();
            if (cg == null) cg = bar.gameObject.AddComponent<CanvasGroup>();
            cg.alpha = a;
            cg.blocksRaycasts = a > 0.5f;
        }

        /// <summary>
        /// Single diagnostic line holding computed layout points, the six quick squares and the
        /// actual screen rects of the bars, GP parts and up to four food icons, bars and timers.
        /// s_diagDone is set before the work, so even a failed attempt is not repeated.
        /// </summary>
        private static void MaybeDiag(Hud hud, MagiaHudLayoutRules.Layout L,
            RectTransform esFood, RectTransform esQuick)
        {
            if (s_diagDone) return;
            // Skipped until at least two seconds of unscaled time have passed since the first full
            // pass.
            if (Time.unscaledTime - s_spawnAt < 2f) return;
            s_diagDone = true;
            try
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder(512);
                sb.Append("[674-hud] final screen=");
                sb.Append(Screen.width).Append('x').Append(Screen.height);
                sb.Append(" HP=(").Append(L.Health.X.ToString("F0")).Append(',').Append(L.Health.Y.ToString("F0")).Append(" d=").Append(L.OrbD.ToString("F0")).Append(')');
                sb.Append(" Flow=(").Append(L.Flow.X.ToString("F0")).Append(',').Append(L.Flow.Y.ToString("F0")).Append(')');
                sb.Append(" food0=(").Append(L.Food0.X.ToString("F0")).Append(',').Append(L.Food0.Y.ToString("F0")).Append(')');
                sb.Append(" gp=(").Append(L.Gp.X.ToString("F0")).Append(',').Append(L.Gp.Y.ToString("F0")).Append(')');
                sb.Append(" belt=(").Append(L.Belt.X.ToString("F0")).Append(',').Append(L.Belt.Y.ToString("F0")).Append(')');
                sb.Append(" ess=(").Append(L.Ess.X.ToString("F0")).Append(',').Append(L.Ess.Y.ToString("F0")).Append(')');
                sb.Append(" ES food@").Append(L.EsFoodX.ToString("F0")).Append('/').Append(L.EsBottom.ToString("F0"));
                sb.Append(" quick@").Append(L.EsQuickX.ToString("F0")).Append(" pitch=").Append(L.EsSpace.ToString("F0"));
                // Logs the six squares returned by QuickAt for indices 0 to 5.
                for (int i = 0; i < 6; i++)
                {
                    var q = MagiaHudLayoutRules.QuickAt(L, i);
                    sb.Append(" q").Append(i).Append("=(").Append(q.X.ToString("F0")).Append(',').Append(q.Y.ToString("F0")).Append(')');
                }
                if (esFood != null) sb.Append(" esFoodRT=").Append(ScreenRect(esFood));
                if (esQuick != null) sb.Append(" esQuickRT=").Append(ScreenRect(esQuick));
                if (hud.m_gpRoot != null)
                {
                    var rt = hud.m_gpRoot;
                    sb.Append(" gpRT=").Append(ScreenRect(rt));
                    sb.Append(" active=").Append(hud.m_gpRoot.gameObject.activeSelf);
                }
                if (hud.m_gpIcon != null) sb.Append(" gpIcon=").Append(ScreenRect(hud.m_gpIcon.rectTransform));
                if (hud.m_gpName != null) sb.Append(" gpName=").Append(ScreenRect(hud.m_gpName.rectTransform));
                if (hud.m_gpCooldown != null) sb.Append(" gpCool=").Append(ScreenRect(hud.m_gpCooldown.rectTransform));
                // Each vanilla food array is read for its first four entries at most.
                if (hud.m_foodIcons != null)
                {
                    for (int i = 0; i < hud.m_foodIcons.Length && i < 4; i++)
                        if (hud.m_foodIcons[i] != null)
                            sb.Append(" foodIcon").Append(i).Append('=').Append(ScreenRect(hud.m_foodIcons[i].rectTransform));
                }
                if (hud.m_foodBars != null)
                {
                    for (int i = 0; i < hud.m_foodBars.Length && i < 4; i++)
                        if (hud.m_foodBars[i] != null)
                        {
                            // A food bar transform is read as a RectTransform directly, with
                            // GetComponent as fallback. Entries with neither are skipped.
                            var fb = hud.m_foodBars[i].transform as RectTransform ?? hud.m_foodBars[i].GetComponent<RectTransform>();
                            if (fb != null) sb.Append(" foodBar").Append(i).Append('=').Append(ScreenRect(fb));
                        }
                }
                if (hud.m_foodTime != null)
                {
                    for (int i = 0; i < hud.m_foodTime.Length && i < 4; i++)
                        if (hud.m_foodTime[i] != null)
                            sb.Append(" foodTime").Append(i).Append('=').Append(ScreenRect(hud.m_foodTime[i].rectTransform));
                }
                if (hud.m_foodIcon != null) sb.Append(" foodFork=").Append(ScreenRect(hud.m_foodIcon.rectTransform)).Append(" en=").Append(hud.m_foodIcon.enabled);
                MagiaRunicznaPlugin.Log?.LogInfo(sb.ToString());
            }
            catch (Exception e) { MagiaLog.Site("MagiaHudLayout.Diag", e); }
        }

        /// <summary>
        /// Formats a rect as "(left,top widthxheight)" with a top-origin Y. GetWorldCorners yields
        /// bottom-left, top-left, top-right, bottom-right, so c[0] and c[2] are opposite corners.
        /// Example: screen height 1080 and corners (50,100) and (110,160) give "(50,920 60x60)".
        /// The values match screen pixels when the canvas is a screen-space overlay.
        /// </summary>
        private static string ScreenRect(RectTransform rt)
        {
            if (rt == null) return "null";
            var c = new Vector3[4];
            rt.GetWorldCorners(c);
            float l = c[0].x, t = Screen.height - c[2].y, r = c[2].x, b = Screen.height - c[0].y;
            return "(" + l.ToString("F0") + "," + t.ToString("F0") + " " + (r - l).ToString("F0") + "x" + (b - t).ToString("F0") + ")";
        }

        /// <summary>
        /// CanvasGroup handles kept across calls, so the components are looked up or added only
        /// once.
        /// </summary>
        private static UnityEngine.CanvasGroup s_healthHide, s_foodHide, s_gpHide, s_statusHide;
        /// <summary>
        /// Bar roots resolved by EnsureBars and read by both passes and the peek accessors.
        /// </summary>
        private static RectTransform s_esFood, s_esQuick, s_esAmmo;
        private static readonly System.Collections.Generic.List<RectTransform> s_found = new System.Collections.Generic.List<RectTransform>();
        private static UnityEngine.UI.Text[] s_healthTexts;
        private static UnityEngine.UI.Graphic[] s_healthGfx;
        /// <summary>
        /// s_diagDone limits MaybeDiag to one run. s_gpReparented allows the GP move once per world
        /// entry. s_wasInGame lets the Runner detect entering and leaving gameplay.
        /// </summary>
        private static bool s_diagDone, s_gpReparented, s_wasInGame;

        /// <summary>
        /// Delegates the muting of the vanilla health visuals to MagiaHudVanillaMute.Apply.
        /// s_healthHidden is set only when that call returns without throwing.
        /// </summary>
        private static void HideHealthVisuals(Hud hud)
        {
            try
            {
                MagiaHudVanillaMute.Apply(hud);
                s_healthHidden = true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaHudLayout.HideHealth", e); }
        }

        /// <summary>QS stack counts (ZXC numbers, "5K" potion labels) are children of the ES
        /// container: they snap to grid and stick out of their square. Inside QS containers,
        /// keep small count labels inside their local slot bottom-right. Only numeric labels.</summary>
        private static void InsetQsStackCounts(RectTransform bar, float inset)
        {
            // A null bar, or an inset too small to matter, leaves every label untouched.
            if (bar == null || inset < 0.5f) return;
            try
            {
                // Includes inactive children, so labels on hidden slots are moved too and are
                // already in place when they appear.
                var tmps = bar.GetComponentsInChildren<TMPro.TMP_Text>(true);
                if (tmps == null) return;
                for (int i = 0; i < tmps.Length; i++)
                {
                    var t = tmps[i];
                    if (t == null) continue;
                    string s = t.text;
                    // Only texts of one to four characters are candidates, for example "5", "20",
                    // "5K" or "99+". Empty texts and longer strings are skipped.
                    if (string.IsNullOrEmpty(s) || s.Length > 4) continue;
                    bool numeric = true;
                    for (int c = 0; c < s.Length; c++)
                    {
                        char ch = s[c];
                        // Every character must be a digit, K, k or '+'. "x5" is rejected at its
                        // first character.
                        if ((ch >= '0' && ch <= '9') || ch == 'K' || ch == 'k' || ch == '+') continue;
                        numeric = false; break;
                    }
                    if (!numeric) continue;
                    var rt = t.rectTransform;
                    if (rt == null) continue;
                    // already inset
                    if (rt.anchoredPosition.y < -inset * 0.5f && rt.anchorMax.y < 0.2f) continue;
                    // Anchor and pivot go to the slot's bottom-right corner, then the label is
                    // pulled in. For example, an inset of 6 puts the label's corner 6 units left
                    // of and 6 units above the slot corner.
                    rt.anchorMin = rt.anchorMax = new Vector2(1f, 0f);
                    rt.pivot = new Vector2(1f, 0f);
                    rt.anchoredPosition = new Vector2(-inset, inset);
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaHudLayout.InsetQsCounts", e); }
        }

        /// <summary>
        /// Moves the vanilla guardian power block (root, icon, name, cooldown) into the GP band
        /// from the layout. The icon is centred and forced visible, the cooldown sits between the
        /// band and the first food square, and the name and cooldown texts are disabled.
        /// </summary>
        private static void PlaceGp(Hud hud, MagiaHudLayoutRules.Layout L)
        {
            try
            {
                if (hud.m_gpRoot == null) return;
                var rt = hud.m_gpRoot ?? hud.m_gpRoot.GetComponent<RectTransform>();
                void ensureChild(Transform x)
                {
                    if (x == null) return;
                    if (x.parent != rt) x.SetParent(rt, true);
                }
                if (rt == null) return;
                // The reparent target is the HUD root object when present, otherwise the Hud's own
                // transform.
                var parent = hud.m_rootObject != null ? hud.m_rootObject.transform : hud.transform;
                // Camera used for screen-to-local conversion. It is null for overlay canvases or
                // when no canvas is found.
                var cam = GetHudCamera(hud.m_rootObject != null ? hud.m_rootObject.GetComponentInParent<Canvas>() : null);
                // The GP root is moved out of the health bar at most once per world entry, since
                // health visuals are muted and would hide or rescale it.
                if (!s_gpReparented && hud.m_healthBarRoot != null && rt.IsChildOf(hud.m_healthBarRoot))
                {
                    // worldPositionStays is false, so local values carry over. The root is placed
                    // again right below, which makes the old world position irrelevant.
                    rt.SetParent(parent, false);
                    s_gpReparented = true;
                    MagiaRunicznaPlugin.Log?.LogInfo("[669-hud] gpRoot reparented out of healthBarRoot");
                }
                // Each GP part is reparented under the GP root with its world position kept, so
                // moving the root moves all of them together.
                ensureChild(hud.m_gpIcon != null ? hud.m_gpIcon.transform : null);
                ensureChild(hud.m_gpName != null ? hud.m_gpName.transform : null);
                ensureChild(hud.m_gpCooldown != null ? hud.m_gpCooldown.transform : null);
                // The root is forced visible: a partly faded CanvasGroup goes back to alpha 1, an
                // inactive object is activated, and scale and rotation are reset.
                var gpCG = rt.GetComponent<CanvasGroup>();
                if (gpCG != null && gpCG.alpha < 0.99f) gpCG.alpha = 1f;
                if (!rt.gameObject.activeSelf) rt.gameObject.SetActive(true);
                rt.localScale = Vector3.one;
                rt.localEulerAngles = Vector3.zero;
                // Whole GP subtree in GUI space: top-origin L.Gp.Y, converted to screen Y on placement.
                float guiY = L.Gp.Y;
                // First placement: the root's top-centre goes to (Gp.CX, Gp.Y) in top-origin GUI
                // space.
                PlaceScreenTopCenter(rt, L.Gp.CX, guiY, L.Sh, cam);
                // Shift subtree so the tallest part (icon top with its offset) sits in [Gp.Y, Gp.Top] band.
                float green = GuiTopOf(rt);
                if (hud.m_gpName != null) green = Mathf.Min(green, GuiTopOf(hud.m_gpName.rectTransform));
                if (hud.m_gpCooldown != null) green = Mathf.Min(green, GuiTopOf(hud.m_gpCooldown.rectTransform));
                if (hud.m_gpIcon != null) green = Mathf.Min(green, GuiTopOf(hud.m_gpIcon.rectTransform));
                // Example: band top 700 with the icon top at 690 gives up = 10. The root is placed
                // again with its top at 710, which moves the subtree 10 down, so the icon's top
                // lands on 700. Differences under half a pixel are ignored.
                float up = guiY - green; // positive → content sticks out above the band
                if (up > 0.5f) PlaceScreenTopCenter(rt, L.Gp.CX, guiY + up, L.Sh, cam);

                if (hud.m_gpIcon != null)
                {
                    // Icon: centered inside the band and forced visible.
                    var ir = hud.m_gpIcon.rectTransform;
                    // The icon is a square 72% of the band width, centred on the band centre. A
                    // band width of 80 gives 57.6.
                    float iw = L.Gp.W * 0.72f;
                    PlaceScreenCenter(ir, L.Gp.CX, L.Gp.CY, L.Sh, cam, iw, iw);
                    hud.m_gpIcon.enabled = true;
                    var c = hud.m_gpIcon.color;
                    if (c.a < 0.5f) hud.m_gpIcon.color = new Color(c.r, c.g, c.b, 1f);
                }
                if (hud.m_gpCooldown != null)
                {
                    // Cooldown sits at the BOTTOM of GP (above Food1), NOT the band center.
                    var t = hud.m_gpCooldown.rectTransform;
                    // The cooldown centre lies 45% of the way from the band bottom to Food1.Y.
                    // Bottom 760 and Food1.Y 800 give 778. The rect is 1.1 band widths wide and at
                    // least 18 units tall.
                    float cy = L.Gp.Bottom + (L.Food1.Y - L.Gp.Bottom) * 0.45f;
                    PlaceScreenCenter(t, L.Gp.CX, cy, L.Sh, cam, L.Gp.W * 1.1f, Mathf.Max(18f, L.Gp.H * 0.22f));
                    // gpCooldown TMP duplicates the KeyHintsCombat line; keep it hidden.
                    if (hud.m_gpCooldown.enabled) hud.m_gpCooldown.enabled = false;
                }
                // The GP name text is disabled on every pass.
                if (hud.m_gpName != null && hud.m_gpName.enabled) hud.m_gpName.enabled = false;

                LogGpOnce(hud, L);
            }
            catch (Exception e) { MagiaLog.Site("MagiaHudLayout.PlaceGp", e); }
        }

        /// <summary>Lekki log GP tylko przy zmianie.</summary>
        private static void LogGpOnce(Hud hud, MagiaHudLayoutRules.Layout L)
        {
            try
            {
                string icon = "-";
                if (hud.m_gpIcon != null && hud.m_gpIcon.sprite != null) icon = hud.m_gpIcon.sprite.name;
                int sig = (icon != null ? icon.GetHashCode() : 0)
                        ^ (hud.m_gpIcon != null && hud.m_gpIcon.enabled ? 1 : 0)
                        ^ ((int)L.Gp.Y * 17);
                if (sig == s_gpLogSig) return;
                s_gpLogSig = sig;
                var sb = new System.Text.StringBuilder(256);
                sb.Append("[683-hud] gp=(").Append(L.Gp.X.ToString("F0")).Append(',').Append(L.Gp.Y.ToString("F0")).Append(' ').Append(L.Gp.W.ToString("F0")).Append('x').Append(L.Gp.H.ToString("F0")).Append(')');
                sb.Append(" icon=").Append(icon).Append(" en=").Append(hud.m_gpIcon != null && hud.m_gpIcon.enabled);
                if (hud.m_gpIcon != null) sb.Append(" iconRT=").Append(ScreenRect(hud.m_gpIcon.rectTransform));
                if (hud.m_gpCooldown != null) sb.Append(" coolRT=").Append(ScreenRect(hud.m_gpCooldown.rectTransform)).Append(" txt=").Append(hud.m_gpCooldown.text);
                if (hud.m_gpName != null) sb.Append(" name=").Append(hud.m_gpName.text);
                MagiaRunicznaPlugin.Log?.LogInfo(sb.ToString());
            }
            catch (Exception e) { MagiaLog.Site("MagiaHudLayout.LogGp", e); }
        }

        /// <summary>GUI-space top (from screen top) of a RectTransform's world rect.</summary>
        private static float GuiTopOf(RectTransform rt)
        {
            if (rt == null) return 99999f;
            var c = new Vector3[4];
            rt.GetWorldCorners(c);
            return Screen.height - c[1].y;
        }

        /// <summary>Place by top-center; GUI (top-origin) Y is converted to screen Y first.</summary>
        private static void PlaceScreenTopCenter(RectTransform host, float screenX, float guiTopY, float sh, Camera cam)
        {
            if (host == null) return;
            float screenY = sh - guiTopY;
            var parent = host.parent as RectTransform;
            if (parent != null && RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, new Vector2(screenX, screenY), cam, out var local))
            {
                host.anchorMin = host.anchorMax = new Vector2(0.5f, 0.5f);
                host.pivot = new Vector2(0.5f, 1f);
                host.anchoredPosition = local;
            }
            else
            {
                host.anchorMin = host.anchorMax = new Vector2(0f, 0f);
                host.pivot = new Vector2(0.5f, 1f);
                host.anchoredPosition = new Vector2(screenX, MagiaHudLayoutRules.FromBottom(sh, guiTopY, 0f));
            }
            host.localEulerAngles = Vector3.zero;
            host.localScale = Vector3.one;
        }

        /// <summary>
        /// Overlay canvases return null, because RectTransformUtility expects a null camera for
        /// them. Otherwise the canvas camera is used, then the GameCamera's Camera component, then
        /// Camera.main.
        /// </summary>
        private static Camera GetHudCamera(Canvas canvas)
        {
            if (canvas == null) return null;
            if (canvas.renderMode == RenderMode.ScreenSpaceOverlay) return null;
            if (canvas.worldCamera != null) return canvas.worldCamera;
            try
            {
                if (GameCamera.instance != null)
                {
                    var cam = GameCamera.instance.GetComponent<Camera>();
                    if (cam != null) return cam;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaHudLayout.GetHudCam", e); }
            return Camera.main;
        }

        /// <summary>
        /// Centres a host at a screen point given with a top-origin Y. Both anchoredPosition and
        /// localPosition are written, keeping z. When conversion fails but a parent exists, the
        /// offset from the parent's world-corner centre is divided by the canvas scaleFactor. For
        /// example, screenX 960, parent centre 900 and scale 1.5 give dx 40. With no parent, the
        /// position is left alone and only size, rotation and scale change.
        /// </summary>
        private static void PlaceScreenCenter(RectTransform host, float screenX, float guiCY, float sh, Camera cam, float w, float h)
        {
            if (host == null) return;
            float screenY = sh - guiCY;
            var parent = host.parent as RectTransform;
            if (parent != null &&
                RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, new Vector2(screenX, screenY), cam, out var local))
            {
                host.anchorMin = host.anchorMax = new Vector2(0.5f, 0.5f);
                host.pivot = new Vector2(0.5f, 0.5f);
                host.anchoredPosition = local;
                host.localPosition = new Vector3(local.x, local.y, host.localPosition.z);
            }
            else if (parent != null)
            {
                var pc = new Vector3[4];
                parent.GetWorldCorners(pc);
                float cx = (pc[0].x + pc[2].x) * 0.5f;
                float cyScreen = (pc[0].y + pc[2].y) * 0.5f;
                float s = 1f;
                try { var pcanvas = parent.GetComponentInParent<Canvas>(); if (pcanvas != null && pcanvas.scaleFactor > 0.01f) s = pcanvas.scaleFactor; } catch (Exception e) { MagiaLog.Site("MagiaHudLayout.PlaceSF", e); }
                float dx = (screenX - cx) / s;
                float dy = (screenY - cyScreen) / s;
                host.anchorMin = host.anchorMax = new Vector2(0.5f, 0.5f);
                host.pivot = new Vector2(0.5f, 0.5f);
                host.anchoredPosition = new Vector2(dx, dy);
                host.localPosition = new Vector3(dx, dy, host.localPosition.z);
            }
            // Sizes of one unit or less are treated as "keep current size" for that axis.
            if (w > 1f) host.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, w);
            if (h > 1f) host.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, h);
            host.localEulerAngles = Vector3.zero;
            host.localScale = Vector3.one;
        }

        /// <summary>Defeat every vanilla anchor that would mirror X around screen
        /// center (negative X = symmetric right edge) or Y-pivot off-screen.</summary>
        private static void ForceBottomLeft(RectTransform rt, float left, float bottom)
        {
            if (rt == null) return;
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 0f);
            rt.pivot = new Vector2(0f, 0f);
            rt.anchoredPosition = new Vector2(left, bottom);
        }

        /// <summary>
        /// Signature and screen size from the last LogQsOnce output. The int.MinValue start differs
        /// from any first real signature in practice.
        /// </summary>
        private static int s_qsLogSig = int.MinValue;
        private static int s_swLast = -1, s_shLast = -1;

        /// <summary>
        /// Dumps both bars' children, texts and collected slots against their squares. It writes
        /// again whenever the signature changes, meaning bar instance ids (mixed with primes),
        /// child counts or screen size, or when the screen was resized.
        /// </summary>
        private static void LogQsOnce(RectTransform food, RectTransform quick, RectTransform ammo)
        {
            int sw = Screen.width, sh = Screen.height;
            int sig = (food != null ? food.GetInstanceID() : 0) ^ (quick != null ? quick.GetInstanceID() * 397 : 0)
                    ^ (ammo != null ? ammo.GetInstanceID() * 7919 : 0)
                    ^ (food != null ? food.childCount * 13 : 0) ^ (quick != null ? quick.childCount * 17 : 0)
                    ^ (sw * 31 + sh);
            bool resized = sw != s_swLast || sh != s_shLast;
            if (s_qsLogged && sig == s_qsLogSig && !resized) return;
            s_qsLogged = true;
            s_qsLogSig = sig;
            s_swLast = sw; s_shLast = sh;
            try
            {
                var sb = new System.Text.StringBuilder(1024);
                // Appends name, parent, up to 12 direct children with size and active flag, counts
                // of all Images and TMP texts (inactive included), and the first eight texts.
                void dump(string tag, RectTransform rt)
                {
                    sb.Append(" | ").Append(tag).Append('=');
                    if (rt == null) { sb.Append("null"); return; }
                    sb.Append(rt.name).Append(" parent=").Append(rt.parent != null ? rt.parent.name : "-");
                    sb.Append(" children=").Append(rt.childCount);
                    for (int i = 0; i < rt.childCount && i < 12; i++)
                    {
                        var ch = rt.GetChild(i) as RectTransform;
                        if (ch == null) continue;
                        sb.Append(" [")
                          .Append(i).Append(':')
                          .Append(ch.name).Append(' ')
                          .Append(ch.rect.width.ToString("F0")).Append('x')
                          .Append(ch.rect.height.ToString("F0"))
                          .Append(" active=").Append(ch.gameObject.activeSelf)
                          .Append(']');
                    }
                    var images = rt.GetComponentsInChildren<UnityEngine.UI.Image>(true);
                    sb.Append(" images=").Append(images != null ? images.Length : 0);
                    var tmps = rt.GetComponentsInChildren<TMPro.TMP_Text>(true);
                    sb.Append(" tmp=").Append(tmps != null ? tmps.Length : 0);
                    if (tmps != null)
                        for (int i = 0; i < tmps.Length && i < 8; i++)
                            if (tmps[i] != null)
                                sb.Append(" {").Append(tmps[i].text).Append('}');
                }
                sb.Append("[683-qs] screen=").Append(sw).Append('x').Append(sh);
                dump("ES.Food", food); dump("ES.Quick", quick); dump("ES.Ammo", ammo);
                try
                {
                    float fo = MagiaFlowOrb.SizeCfg != null ? MagiaFlowOrb.SizeCfg.Value : 0.61f;
                    float esSpace = MagiaExtraSlotsDrive.FoodElementSpace();
                    var L = MagiaHudLayoutRules.Compute(sw, sh, fo, esSpace);
                    // Compares up to three collected slots with squares baseSq to baseSq+2.
                    void dumpSlots(string tag, System.Collections.Generic.List<RectTransform> slots, int baseSq)
                    {
                        for (int i = 0; i < slots.Count && i < 3; i++)
                        {
                            var sq = MagiaHudLayoutRules.QuickAt(L, baseSq + i);
                            sb.Append(" | ").Append(tag).Append(i).Append('=').Append(ScreenRect(slots[i]))
                              .Append(" vs sq").Append(baseSq + i).Append("=(").Append(sq.X.ToString("F0")).Append(',').Append(sq.Y.ToString("F0")).Append(' ').Append(sq.W.ToString("F0")).Append('x').Append(sq.H.ToString("F0")).Append(')');
                        }
                    }
                    for (int i = 0; i < 6; i++)
                    {
                        var sq = MagiaHudLayoutRules.QuickAt(L, i);
                        sb.Append(" | sq").Append(i).Append("=(").Append(sq.X.ToString("F0")).Append(',').Append(sq.Y.ToString("F0")).Append(' ').Append(sq.W.ToString("F0")).Append('x').Append(sq.H.ToString("F0")).Append(')');
                    }
                    if (food != null) sb.Append(" | foodRT=").Append(ScreenRect(food));
                    if (quick != null) sb.Append(" | quickRT=").Append(ScreenRect(quick));
                    // Refills the same shared slot lists that nesting reads, straight from
                    // CollectSlots, without touching the cached id and child counts.
                    CollectSlots(food, s_foodSlots);
                    CollectSlots(quick, s_quickSlots);
                    // Food slots are compared to squares 0–2 and quick slots to squares 3–5.
                    dumpSlots("elFood", s_foodSlots, 0); dumpSlots("elQuick", s_quickSlots, 3);
                }
                catch (Exception e) { MagiaLog.Site("MagiaHudLayout.LogQsSquares", e); }
                var hud = Hud.instance;
                if (hud != null)
                {
                    // The vanilla HotkeyBar type is resolved by name in the game assembly first,
                    // then by scanning all assemblies. The search includes inactive children of
                    // the Hud.
                    var vht = System.Type.GetType("HotkeyBar, assembly_valheim") ?? FindType("HotkeyBar");
                    var vh = vht != null ? (Component)hud.GetComponentInChildren(vht, true) : null;
                    sb.Append(" | vanilla.HotkeyBar=").Append(vh != null ? vh.name : "null");
                }
                MagiaRunicznaPlugin.Log?.LogInfo(sb.ToString());
            }
            catch (Exception e) { MagiaLog.Site("MagiaHudLayout.LogQsOnce", e); }
        }

        /// <summary>
        /// Turns off the LayoutGroup and ContentSizeFitter on the bar root only. Every pass calls
        /// it, so they are switched off again if something re-enables them.
        /// </summary>
        private static void DisableLayout(RectTransform bar)
        {
            if (bar == null) return;
            try
            {
                var lg = bar.GetComponent<UnityEngine.UI.LayoutGroup>();
                if (lg != null) lg.enabled = false;
                var csf = bar.GetComponent<UnityEngine.UI.ContentSizeFitter>();
                if (csf != null) csf.enabled = false;
            }
            catch (Exception e) { MagiaLog.Site("MagiaHudLayout.DisableLayout", e); }
        }

        /// <summary>
        /// Disables the bar's own background Image and, among direct children only, graphics whose
        /// names contain bkg, background or panel, or equal Selected. Their CanvasGroups, if any,
        /// go to alpha 0. Deeper descendants are not examined.
        /// </summary>
        private static void HideBarChrome(RectTransform bar)
        {
            if (bar == null) return;
            try
            {
                var bg = bar.GetComponent<UnityEngine.UI.Image>();
                if (bg != null) bg.enabled = false;
                for (int i = 0; i < bar.childCount; i++)
                {
                    var ch = bar.GetChild(i);
                    if (ch == null) continue;
                    string n = ch.name ?? "";
                    bool chrome = n.IndexOf("bkg", StringComparison.OrdinalIgnoreCase) >= 0
                        || n.IndexOf("background", StringComparison.OrdinalIgnoreCase) >= 0
                        || n.IndexOf("panel", StringComparison.OrdinalIgnoreCase) >= 0
                        || n.Equals("Selected", StringComparison.OrdinalIgnoreCase);
                    if (!chrome) continue;
                    var ig = ch.GetComponent<UnityEngine.UI.Graphic>();
                    if (ig != null) ig.enabled = false;
                    var cg = ch.GetComponent<CanvasGroup>();
                    if (cg != null) cg.alpha = 0f;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaHudLayout.HideBarChrome", e); }
        }

        /// <summary>
        /// Collected slot lists shared by both passes and the diagnostics, each holding at most
        /// four entries.
        /// </summary>
        private static readonly System.Collections.Generic.List<RectTransform> s_foodSlots = new System.Collections.Generic.List<RectTransform>(4);
        private static readonly System.Collections.Generic.List<RectTransform> s_quickSlots = new System.Collections.Generic.List<RectTransform>(4);

        // Slot detection must not depend on vanilla field names or container
        // hierarchy. Order: active root children of 8px+ (vanilla food form)
        // → else grandchildren of 24px+ in both dimensions (ES ZXC shape).
        private static void CollectSlots(RectTransform bar, System.Collections.Generic.List<RectTransform> into)
        {
            // Cleared first, so a null bar leaves an empty list.
            into.Clear();
            if (bar == null) return;
            for (int i = 0; i < bar.childCount; i++)
            {
                var c = bar.GetChild(i) as RectTransform;
                if (c == null || !c.gameObject.activeSelf) continue;
                string n = c.name ?? "";
                if (n.IndexOf("bkg", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("background", StringComparison.OrdinalIgnoreCase) >= 0
                    || (n.IndexOf("label", StringComparison.OrdinalIgnoreCase) >= 0
                        && c.childCount == 0)) continue;
                float w = Mathf.Abs(c.rect.width), h = Mathf.Abs(c.rect.height);
                if (w < 8f && h < 8f) continue;
                into.Add(c);
                if (into.Count >= 4) break;
            }
            // ES may place ALL items as grandchildren of a single root child
            // → check EVERY root child one level deeper.
            if (into.Count == 0)
                for (int i = 0; i < bar.childCount; i++)
                {
                    var prov = bar.GetChild(i) as RectTransform;
                    if (prov == null) continue;
                    for (int j = 0; j < prov.childCount; j++)
                    {
                        var c = prov.GetChild(j) as RectTransform;
                        if (c == null) continue;
                        float w = Mathf.Abs(c.rect.width), h = Mathf.Abs(c.rect.height);
                        if (w < 24f || h < 24f) continue;
                        into.Add(c);
                        if (into.Count >= 4) break;
                    }
                    if (into.Count >= 4) break;
                }
        }

        /// <summary>Nest ES QS slot content into deployed squares (display only; bar
        /// stack count labels are inset separately). Vanilla food is already in QER squares.</summary>
        private static void NestQsIntoSquares(Hud hud, MagiaHudLayoutRules.Layout L,
            RectTransform food, RectTransform quick, float inset)
        {
            try
            {
                NestQsIntoSquaresCached(hud, L, food, quick, inset);
                LogQsVisibility(L);
            }
            catch (Exception e) { MagiaLog.Site("MagiaHudLayout.NestQs", e); }
        }

        /// <summary>Same as NestQsIntoSquares but only re-collects slots when
        /// the ES bar identity or childCount changed. Placement always runs to
        /// keep squares synced with L. HideNonSlotDecor uses the cached lists.</summary>
        private static void NestQsIntoSquaresCached(Hud hud, MagiaHudLayoutRules.Layout L,
            RectTransform food, RectTransform quick, float inset)
        {
            try
            {
                var cam = GetHudCamera(hud != null && hud.m_rootObject != null ? hud.m_rootObject.GetComponentInParent<Canvas>() : null);
                // Each bar keeps its own cached instance id and child count, passed by reference.
                CollectSlotsCached(food, s_foodSlots, ref s_foodSlotBarId, ref s_foodSlotN);
                CollectSlotsCached(quick, s_quickSlots, ref s_quickSlotBarId, ref s_quickSlotN);
                for (int i = 0; i < s_foodSlots.Count && i < 4; i++)
                {
                    PlaceSlotInSquare(s_foodSlots[i], MagiaHudLayoutRules.QuickAt(L, i), L.Sh, cam, inset);
                }
                for (int i = 0; i < s_quickSlots.Count && i < 3; i++)
                {
                    PlaceSlotInSquare(s_quickSlots[i], MagiaHudLayoutRules.QuickAt(L, 3 + i), L.Sh, cam, inset);
                }
                // Every direct bar child that is not a collected slot has its own Graphic
                // disabled. When slots came from the grandchild pass, this includes the root child
                // holding them, though its descendants keep their graphics.
                HideNonSlotDecor(food, s_foodSlots);
                HideNonSlotDecor(quick, s_quickSlots);
            }
            catch (Exception e) { MagiaLog.Site("MagiaHudLayout.NestQsCached", e); }
        }

        /// <summary>
        /// Instance id and direct child count recorded at the last slot collection for each bar. 0
        /// stands for a null bar.
        /// </summary>
        private static int s_foodSlotBarId, s_foodSlotN, s_quickSlotBarId, s_quickSlotN;

        /// <summary>
        /// Skips re-collection when the bar's id and child count match the cache and the list is
        /// non-empty. An empty list is retried on every call. Changes among grandchildren alone do
        /// not trigger a new collection. Example: ExtraSlots adds a root child, the count goes from
        /// 5 to 6, and the slots are collected again.
        /// </summary>
        private static void CollectSlotsCached(RectTransform bar, System.Collections.Generic.List<RectTransform> into,
            ref int cachedId, ref int cachedN)
        {
            int id = bar != null ? bar.GetInstanceID() : 0;
            int n = bar != null ? bar.childCount : 0;
            if (id == cachedId && n == cachedN && into.Count > 0) return; // no re-collect
            cachedId = id; cachedN = n;
            CollectSlots(bar, into);
        }

        private static bool s_visLogged;

        /// <summary>One-time log: first QS slot vs its square, canvas order and icon state.</summary>
        private static void LogQsVisibility(MagiaHudLayoutRules.Layout L)
        {
            // The flag is set only after the line is written, so an exception causes another
            // attempt on the next full pass.
            if (s_visLogged) return;
            try
            {
                RectTransform el = null;
                if (s_quickSlots.Count > 0) el = s_quickSlots[0];
                else if (s_foodSlots.Count > 0) el = s_foodSlots[0];

                // Square 3 is used when a quick slot was chosen. Otherwise square 0, which matches
                // the first food slot.
                var sq = MagiaHudLayoutRules.QuickAt(L, el != null && s_quickSlots.Count > 0 ? 3 : 0);
                var sb = new System.Text.StringBuilder(320);
                sb.Append("[685-qs] el vs sq");
                if (el != null)
                {
                    sb.Append(" el=").Append(el.name);
                    sb.Append(" active=").Append(el.gameObject.activeInHierarchy);
                    sb.Append(" sibling=").Append(el.GetSiblingIndex());
                    var c = el.GetComponentInParent<Canvas>();
                    sb.Append(" canvasOrder=").Append(c != null ? c.sortingOrder : -999);
                    sb.Append(" override=").Append(c != null && c.overrideSorting);
                    // icon image
                    UnityEngine.UI.Image icon = null;
                    for (int i = 0; i < el.childCount; i++)
                    {
                        var img = el.GetChild(i).GetComponent<UnityEngine.UI.Image>();
                        if (img != null && img.sprite != null && img.enabled) { icon = img; break; }
                    }
                    sb.Append(" iconSprite=").Append(icon != null && icon.sprite != null ? icon.sprite.name : "null");
                    sb.Append(" iconA=").Append(icon != null ? icon.color.a.ToString("F2") : "-");
                    sb.Append(" iconEn=").Append(icon != null && icon.enabled);
                    sb.Append(" elRT=").Append(ScreenRect(el));
                }
                else sb.Append(" el=null");
                sb.Append(" sq=(").Append(sq.X.ToString("F0")).Append(',').Append(sq.Y.ToString("F0")).Append(' ').Append(sq.W.ToString("F0")).Append('x').Append(sq.H.ToString("F0")).Append(')');
                // Fixed text describing the IMGUI depths used for the squares, written unchanged
                // in every record.
                sb.Append(" sq=IMGUI(Hud2Frames depth=-860) overlayDepth=-870");
                MagiaRunicznaPlugin.Log?.LogInfo(sb.ToString());
                s_visLogged = true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaHudLayout.LogQsVis", e); }
        }

        /// <summary>Disable the graphic of every bar child that is not a slot.</summary>
        private static void HideNonSlotDecor(RectTransform bar,
            System.Collections.Generic.List<RectTransform> slots)
        {
            if (bar == null) return;
            for (int i = 0; i < bar.childCount; i++)
            {
                var c = bar.GetChild(i) as RectTransform;
                if (c == null) continue;
                bool isSlot = false;
                for (int j = 0; j < slots.Count; j++)
                    if (ReferenceEquals(slots[j], c)) { isSlot = true; break; }
                if (isSlot) continue;
                var g = c.GetComponent<UnityEngine.UI.Graphic>();
                if (g != null) g.enabled = false;
            }
        }

        /// <summary>
        /// Centres the slot on its square at 88% of the square width, for example 60 to 52.8. The
        /// slot's background Image is turned off when any direct child has an Image. Direct
        /// children are then restyled: key labels go to the top, count labels to the bottom-right,
        /// and images are stretched inside an inset margin.
        /// </summary>
        private static void PlaceSlotInSquare(RectTransform slot, MagiaHudLayoutRules.RectF sq, float sh, Camera cam, float inset)
        {
            if (slot == null) return;
            // No rotation: our square already carries 45°. Straight clarity >> diamond-in-diamond.
            float pad = 0.88f;
            float s = sq.W * pad;
            PlaceScreenCenter(slot, sq.CX, sq.CY, sh, cam, s, s);

            var bg = slot.GetComponent<UnityEngine.UI.Image>();
            if (bg != null && slot.childCount > 0)
            {
                bool hasIcon = false;
                for (int i = 0; i < slot.childCount; i++)
                    if (slot.GetChild(i).GetComponent<UnityEngine.UI.Image>() != null) { hasIcon = true; break; }
                if (hasIcon) bg.enabled = false;
            }

            for (int i = 0; i < slot.childCount; i++)
            {
                var rt = slot.GetChild(i) as RectTransform;
                if (rt == null) continue;
                var tmp = rt.GetComponent<TMPro.TMP_Text>();
                var img = rt.GetComponent<UnityEngine.UI.Image>();
                if (tmp != null)
                {
                    string cs = tmp.text ?? "";
                    // Key label when the text contains "Alt" or '+', or has one to three
                    // characters starting with a letter. This test comes first, so "99+" is styled
                    // as a key label.
                    bool keyLabel = cs.IndexOf("Alt", StringComparison.OrdinalIgnoreCase) >= 0
                        || cs.IndexOf('+') >= 0 || (cs.Length > 0 && cs.Length <= 3 && char.IsLetter(cs[0]));
                    // Count when non-empty and every character is a digit, K, k, '+' or '/'. For
                    // example "3/10" qualifies.
                    bool count = cs.Length > 0;
                    if (count)
                    {
                        for (int ci = 0; ci < cs.Length; ci++)
                        {
                            char ch = cs[ci];
                            if ((ch >= '0' && ch <= '9') || ch == 'K' || ch == 'k' || ch == '+' || ch == '/') continue;
                            count = false; break;
                        }
                    }
                    if (keyLabel)
                    {
                        // Keyboard hints top, straight kwadrat inset.
                        // 724: grid col spacing often starts at x=0, so a label
                        // centered on the first slot bleeds into the food bar
                        // (ALT+RMB text "91" over food). Keep inside slot top.
                        rt.anchorMin = new Vector2(0.5f, 1f);
                        rt.anchorMax = new Vector2(0.5f, 1f);
                        rt.pivot = new Vector2(0.5f, 1f);
                        rt.anchoredPosition = new Vector2(0f, -inset * 0.2f);
                        // Example with s 52.8: width max(71.3, 48) = 71.3, height max(14.8, 14) =
                        // 14.8, font size 8.4.
                        rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Mathf.Max(s * 1.35f, 48f));
                        rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(s * 0.28f, 14f));
                        // Auto-sizing and wrapping are turned off so the fixed font size applies
                        // and the text stays on one line, overflowing its rect if needed.
                        tmp.enableAutoSizing = false;
                        tmp.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
                        tmp.overflowMode = TMPro.TextOverflowModes.Overflow;
                        tmp.fontSize = Mathf.Max(1f, s * 0.16f);
                        tmp.alignment = TMPro.TextAlignmentOptions.Top;
                        tmp.horizontalAlignment = TMPro.HorizontalAlignmentOptions.Center;
                        tmp.verticalAlignment = TMPro.VerticalAlignmentOptions.Top;
                    }
                    else if (count)
                    {
                        rt.anchorMin = new Vector2(1f, 0f);
                        rt.anchorMax = new Vector2(1f, 0f);
                        rt.pivot = new Vector2(1f, 0f);
                        // Same corner rule as InsetQsStackCounts, with a font at 22% of the slot
                        // size: 11.6 for s 52.8.
                        rt.anchoredPosition = new Vector2(-inset, inset);
                        tmp.fontSize = Mathf.Max(1f, s * 0.22f);
                        tmp.alignment = TMPro.TextAlignmentOptions.BottomRight;
                    }
                }
                else if (img != null)
                {
                    rt.anchorMin = Vector2.zero;
                    rt.anchorMax = Vector2.one;
                    // Stretches the image over the slot, leaving a margin of 0.4 of the inset: an
                    // inset of 10 gives 4 units on every side. preserveAspect keeps icons
                    // unstretched.
                    rt.offsetMin = new Vector2(inset * 0.4f, inset * 0.4f);
                    rt.offsetMax = new Vector2(-inset * 0.4f, -inset * 0.4f);
                    img.preserveAspect = true;
                }
            }
        }

        /// <summary>Find an ES bar even when it is hidden (GameObject.Find never
        /// finds inactive objects). Strategy: ES type static field → HUD root
        /// children (inactive included) → GameObject.Find by name.</summary>
        private static RectTransform FindBar(string name, string esTypeFull)
        {
            try
            {
                var fromEs = ReflectEsHotBarRect(esTypeFull);
                if (fromEs != null) return fromEs;
            }
            catch (Exception e) { MagiaLog.Site("MagiaHudLayout.FindBar.Reflect", e); }
            try
            {
                var hud = Hud.instance;
                if (hud != null && hud.m_rootObject != null)
                {
                    // Transform.Find with a plain name matches only a direct child. The following
                    // GetComponentsInChildren search covers deeper and inactive descendants.
                    var t = hud.m_rootObject.transform.Find(name);
                    if (t != null) { var rtf = t as RectTransform ?? t.GetComponent<RectTransform>(); if (rtf != null) return rtf; }
                    var all = hud.m_rootObject.GetComponentsInChildren<Transform>(true);
                    if (all != null)
                    {
                        foreach (var tr in all)
                        {
                            if (tr == null || tr.name != name) continue;
                            var rtf = tr as RectTransform ?? tr.GetComponent<RectTransform>();
                            if (rtf != null) return rtf;
                        }
                    }
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaHudLayout.FindBar.Hud", e); }
            // Last resort, which only sees active objects. Returns null when nothing matches.
            var go = UnityEngine.GameObject.Find(name);
            return go != null ? go.GetComponent<RectTransform>() : null;
        }

        /// <summary>
        /// Per type name FieldInfo cache for the static hotBarRect field. Null results are stored
        /// too, so a failed lookup is not repeated.
        /// </summary>
        private static readonly Dictionary<string, FieldInfo> s_esRectField =
            new Dictionary<string, FieldInfo>(4);

        /// <summary>
        /// Reads a static hotBarRect first. If that is absent or null, it reads the instance field
        /// hotBarRect from each object FindObjectsOfType returns for that type and takes the first
        /// non-null RectTransform.
        /// </summary>
        private static RectTransform ReflectEsHotBarRect(string typeFull)
        {
            if (string.IsNullOrEmpty(typeFull)) return null;
            FieldInfo cachedF;
            if (!s_esRectField.TryGetValue(typeFull, out cachedF))
            {
                var tSt = Type.GetType(typeFull + ", ExtraSlots") ?? FindType(typeFull);
                cachedF = tSt != null
                    ? tSt.GetField("hotBarRect", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                    : null;
                s_esRectField[typeFull] = cachedF;
            }
            if (cachedF != null)
            {
                var st = cachedF.GetValue(null) as RectTransform;
                if (st != null) return st;
            }
            var t = FindType(typeFull);
            if (t == null) return null;
            // 673b: The display object is the live bar in the scene hierarchy, not necessarily the
            // ES static singleton. Bottom-left posting hit ES's logical rect; FindObjectsOfType's
            // instance is where the visible icons sit (like Hud game fields → m_rootObject tree).
            var f = t.GetField("hotBarRect", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (f != null)
            {
                // FindObjectsOfType(Type) returns loaded active objects only, so an instance on an
                // inactive object is not seen here.
                var objs = UnityEngine.Object.FindObjectsOfType(t);
                if (objs != null)
                {
                    for (int i = 0; i < objs.Length; i++)
                    {
                        var rt = f.GetValue(objs[i]) as RectTransform;
                        if (rt != null) return rt;
                    }
                }
            }
            return null;
        }

        /// <summary>Vanilla food icons and timers go into the food squares; food bars
        /// and the remaining food chrome are hidden.</summary>
        private static void PlaceVanillaFood(Hud hud, MagiaHudLayoutRules.Layout L)
        {
            try
            {
                if (hud.m_foodIcons == null) return;
                var cam = GetHudCamera(hud.m_foodBarRoot != null ? hud.m_foodBarRoot.GetComponentInParent<Canvas>() :
                    hud.m_rootObject != null ? hud.m_rootObject.GetComponentInParent<Canvas>() : null);
                if (hud.m_foodIcon != null) hud.m_foodIcon.enabled = false;
                if (hud.m_foodText != null) hud.m_foodText.enabled = false;
                if (hud.m_foodBars != null)
                    for (int i = 0; i < hud.m_foodBars.Length; i++)
                        if (hud.m_foodBars[i] != null)
                        {
                            // Bar texture 128 px is slotPx*2 (eaten/remaining fraction), NOT a quad →
                            // 120 px bars bleed between our 60-px slots. Our slot already shows the
                            // remaining state as icon dim; hide the redundant bar entirely.
                            hud.m_foodBars[i].enabled = false;
                            var go = hud.m_foodBars[i].gameObject;
                            if (go != null) go.SetActive(false);
                        }
                // hide m_foodBaseBar
                if (hud.m_foodBaseBar != null) hud.m_foodBaseBar.gameObject.SetActive(false);
                // remaining static food chrome images
                HideFoodBarChrome(hud);
                // At most four icons are placed. Icons beyond the fourth are disabled by the loop
                // below.
                int n = Mathf.Min(4, hud.m_foodIcons.Length);
                for (int i = 0; i < n; i++)
                {
                    var icon = hud.m_foodIcons[i];
                    if (icon == null) continue;
                    var sq = MagiaHudLayoutRules.FoodAt(L, i);
                    PlaceScreenCenter(icon.rectTransform, sq.CX, sq.CY, L.Sh, cam, sq.W, sq.H);
                    if (hud.m_foodTime != null && i < hud.m_foodTime.Length && hud.m_foodTime[i] != null)
                    {
                        var tt = hud.m_foodTime[i].rectTransform;
                        float ty = sq.Y + sq.H * 0.78f;
                        PlaceScreenCenter(tt, sq.CX, ty, L.Sh, cam, sq.W, sq.H * 0.4f);
                    }
                }
                for (int i = n; i < hud.m_foodIcons.Length; i++)
                    if (hud.m_foodIcons[i] != null) hud.m_foodIcons[i].enabled = false;
            }
            catch (Exception e) { MagiaLog.Site("MagiaHudLayout.PlaceVanillaFood", e); }
        }

        /// <summary>
        /// Disables every Graphic under the food bar root unless the graphic or one of its
        /// ancestors, up to the root, is a food icon or timer. A child image of an icon is
        /// therefore kept.
        /// </summary>
        private static void HideFoodBarChrome(Hud hud)
        {
            try
            {
                if (hud == null || hud.m_foodBarRoot == null) return;
                var root = hud.m_foodBarRoot;
                var keep = new System.Collections.Generic.HashSet<Transform>();
                if (hud.m_foodIcons != null)
                    for (int i = 0; i < hud.m_foodIcons.Length; i++)
                        if (hud.m_foodIcons[i] != null) keep.Add(hud.m_foodIcons[i].transform);
                if (hud.m_foodTime != null)
                    for (int i = 0; i < hud.m_foodTime.Length; i++)
                        if (hud.m_foodTime[i] != null) keep.Add(hud.m_foodTime[i].transform);
                Graphic[] gs = root.GetComponentsInChildren<Graphic>(true);
                if (gs == null) return;
                for (int i = 0; i < gs.Length; i++)
                {
                    var g = gs[i];
                    if (g == null) continue;
                    bool isKeep = false;
                    // The ancestor walk stops at the root, so transforms above the food bar root
                    // never count as kept.
                    for (Transform t = g.transform; t != null; t = t.parent)
                    {
                        if (keep.Contains(t)) { isKeep = true; break; }
                        if (t == root) break;
                    }
                    if (!isKeep) g.enabled = false;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaHudLayout.HideFoodChrome", e); }
        }

        /// <summary>
        /// Set when HideHealthVisuals completes without throwing.
        /// </summary>
        private static bool s_healthHidden;

        /// <summary>Mutes the vanilla KeyHints while HUD2 is active.</summary>
        private static void MuteAllKeyHints()
        {
            // The exception is caught and logged here, so a failure in MuteKeyHints does not abort
            // the rest of a layout pass.
            try
            {
                MagiaHudVanillaMute.MuteKeyHints();
            }
            catch (Exception e) { MagiaLog.Site("MagiaHudLayout.MuteAllKeyHints", e); }
        }

        /// <summary>
        /// Same call as MuteAllKeyHints.
        /// </summary>
        private static void MuteCombatKeyHints() { MuteAllKeyHints(); }

        /// <summary>
        /// Delegates to the same MagiaHudVanillaMute.Apply that HideHealthVisuals calls, so a full
        /// pass applies it twice.
        /// </summary>
        private static void MuteFoodBarRoot(Hud hud)
        {
            try
            {
                MagiaHudVanillaMute.Apply(hud);
            }
            catch (Exception e) { MagiaLog.Site("MagiaHudLayout.MuteFoodBarRoot", e); }
        }

        // Diagnostic peek accessors (display state only)
        internal static RectTransform PeekEsFood() { return s_esFood; }
        /// <summary>
        /// Returns the cached quick bar, which may be null before EnsureBars finds it.
        /// </summary>
        internal static RectTransform PeekEsQuick() { return s_esQuick; }
        /// <summary>
        /// Runs the same two-pass slot detection into the caller's list, clearing it first. The
        /// cached ids and shared lists are not touched.
        /// </summary>
        internal static void CollectSlotsPublic(RectTransform bar, System.Collections.Generic.List<RectTransform> into)
        {
            CollectSlots(bar, into);
        }

        /// <summary>One <c>DontDestroyOnLoad</c> GameObject that drives the full layout
        /// from its own LateUpdate instead of patching vanilla Hud's LateUpdate.</summary>
        private sealed class Runner : MonoBehaviour
        {
            /// <summary>Last frame after vanilla Hud has written its values.</summary>
            private void LateUpdate()
            {
                // Apply() writes local scale/position onto VANILLA elements.
                // Outside gameplay, skip completely and let Hud own its tree.
                if (!MagiaHudGate.InGame || Player.m_localPlayer == null)
                {
                    // Runs once on leaving gameplay. It marks the layout dirty, allows the GP
                    // reparent again on the next world entry, and restores the vanilla mute state.
                    if (s_wasInGame)
                    {
                        s_wasInGame = false;
                        s_layoutDirty = true;
                        s_gpReparented = false;
                        try { MagiaHudVanillaMute.Restore(Hud.instance); }
                        catch (Exception e) { MagiaLog.Site("MagiaHudLayout.MuteRestore", e); }
                    }
                    return;
                }
                // Entering gameplay forces a full pass on this frame.
                if (!s_wasInGame)
                {
                    s_wasInGame = true;
                    s_layoutDirty = true;
                }
                {
                    int sw = Screen.width, sh = Screen.height;
                    // A resolution change forces a full pass. The -1 starting values make the
                    // first in-game frame count as a change.
                    if (sw != s_layoutSw || sh != s_layoutSh)
                    {
                        s_layoutSw = sw;
                        s_layoutSh = sh;
                        s_layoutDirty = true;
                    }
                }
                // The flag is cleared before the pass. If ApplyImperative throws, the exception is
                // logged and no retry happens until the next trigger, unlike AfterEsRefresh.
                if (!s_layoutDirty) return;
                s_layoutDirty = false;
                {
                    var __p = MagiaFpsProbe.Begin("HUD");
                    try { MagiaHudLayout.ApplyImperative(); }
                    catch (Exception e) { MagiaLog.Site("MagiaHudLayout.Apply", e); }
                    finally { MagiaFpsProbe.End(__p, "HUD"); }
                }
                return;
            }
        }

        /// <summary>
        /// Starts raised, so the first in-game frame does a full pass.
        /// </summary>
        private static bool s_layoutDirty = true;
        private static int s_layoutSw = -1, s_layoutSh = -1;
        /// <summary>
        /// -1 means no full pass has run yet. ApplyImperative sets it once, and it is not reset on
        /// leaving the game.
        /// </summary>
        private static float s_spawnAt = -1f;

        /// <summary>
        /// s_hideLogged limits the status-list log line to one. s_qsLogged lets LogQsOnce write its
        /// first dump even when the signature matches the initial value.
        /// </summary>
        private static bool s_hideLogged, s_qsLogged;

        /// <summary>
        /// int.MinValue start so the first GP signature is logged.
        /// </summary>
        private static int s_gpLogSig = int.MinValue;
    }
}

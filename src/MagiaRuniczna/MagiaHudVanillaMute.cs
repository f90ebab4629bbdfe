/*
 * Hides Valheim's vanilla health, food, key-hint and guardian-power widgets while keeping their
 * game logic running, and keeps the status-effect list visible, pinned to the left of the small
 * minimap. Harmony postfixes on Hud.UpdateFood and Hud.UpdateHealth both call Apply. Apply runs at
 * most once per frame. It mutes key hints on every frame and runs the heavier health, food and GP
 * pass only on frames a throttle rule allows. Muting works by setting Behaviour.enabled to false,
 * deactivating some objects and zeroing CanvasGroup alpha. Static caches of component arrays,
 * stamped with frame numbers, avoid a full tree scan on each call. Restore undoes the mute once,
 * drops every cache and turns the vanilla key-hint flag back on.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace MagiaRuniczna
{
    /// <summary>
    /// 692 - ukrywa vanilla HUD Valheima pod wlasnym HUD2: pasek zdrowia (bary + panel + tekst),
    /// ikona jedzenia, key hints, GP cooldown/name.
    /// MECHANIKA vanilla ZOSTAJE - tylko CanvasGroup alpha=0 / Graphic.enabled=false
    /// po Hud.UpdateFood / Hud.UpdateHealth.
    /// Lista status effectow zostaje widoczna i przypieta obok minimapy.
    /// Restore: czysci cache i wlacza z powrotem KeyHints.m_keyHintsEnabled (HUD OFF).
    /// </summary>
    internal static class MagiaHudVanillaMute
    {
        /// <summary>
        /// Set before patching, so a later call does nothing even when the first patch attempt
        /// threw.
        /// </summary>
        private static bool s_hooked;
        /// <summary>
        /// Once true, Note and NoteName stop collecting names and LogOnce never writes again.
        /// </summary>
        private static bool s_logged;
        /// <summary>
        /// Distinct names of muted elements. NoteName caps the list at 48 entries, and LogOnce
        /// prints it a single time.
        /// </summary>
        private static readonly List<string> s_hidden = new List<string>(32);
        /// <summary>
        /// Graphics merged from the health panel, a separate bar root and the food icon. CachePanel
        /// builds this array, and MuteHealthTree and Restore share it.
        /// </summary>
        private static UnityEngine.UI.Graphic[] s_panelGfx;
        private static TMPro.TMP_Text[] s_panelTmp;
        /// <summary>
        /// Frame of the last CachePanel rebuild. CachePanel reuses the arrays for fewer than 120
        /// frames after this stamp.
        /// </summary>
        private static int s_cacheFrame = -1;
        /// <summary>
        /// Transform the panel cache was built from. A different panel transform forces a rebuild.
        /// </summary>
        private static Transform s_panelRoot;

        /// <summary>
        /// Cached graphics of the status-effect list. They are rescanned when the Hud, the child
        /// count or the frame stamp calls for it.
        /// </summary>
        private static UnityEngine.UI.Graphic[] s_statusGfx;
        private static TMPro.TMP_Text[] s_statusTmp;
        private static Hud s_statusHud;
        private static int s_statusFrame = -1;
        private static int s_statusChildCount = -1;
        /// <summary>
        /// Reused buffer for RectTransform.GetWorldCorners, so pinning allocates no array per call.
        /// Unity fills it starting at bottom-left and going clockwise.
        /// </summary>
        private static readonly Vector3[] s_statusMapCorners = new Vector3[4];

        /// <summary>
        /// Resolved once when the type initialises. It can be null if the field is absent, and
        /// MuteKeyHints checks for that before use.
        /// </summary>
        private static readonly System.Reflection.FieldInfo s_khEnabledField =
            AccessTools.Field(typeof(KeyHints), "m_keyHintsEnabled");
        /// <summary>
        /// Key-hint tree cache: the KeyHints the arrays came from, plus the frame and child count
        /// at scan time, used by MuteKeyHintsTreeCached.
        /// </summary>
        private static KeyHints s_khTreeOwner;
        private static UnityEngine.UI.Graphic[] s_khGfx;
        private static TMPro.TMP_Text[] s_khTmp;
        private static int s_khTreeFrame = -1000;
        private static int s_khTreeChildren = -1;
        /// <summary>
        /// True after a heavy pass has run. Restore acts only while it is set, then clears it, so
        /// repeated Restore calls do nothing.
        /// </summary>
        private static bool s_muted;

        /// <summary>
        /// Patches the two Hud update methods with Priority.Last, so these postfixes run after
        /// other postfixes on them. Whatever they hide is the final state of each call. A null
        /// Harmony instance leaves s_hooked false, so a later call can still hook.
        /// </summary>
        internal static void EnsureHooks(HarmonyLib.Harmony h)
        {
            if (s_hooked || h == null) return;
            s_hooked = true;
            try
            {
                // A missing UpdateFood is skipped silently, while a missing UpdateHealth is logged
                // as a warning. Either patch can succeed without the other.
                MethodInfo uf = AccessTools.Method(typeof(Hud), "UpdateFood");
                if (uf != null)
                    h.Patch(uf, postfix: new HarmonyMethod(typeof(MagiaHudVanillaMute), nameof(AfterFood))
                    { priority = Priority.Last });
                MethodInfo uh = AccessTools.Method(typeof(Hud), "UpdateHealth");
                if (uh != null)
                    h.Patch(uh, postfix: new HarmonyMethod(typeof(MagiaHudVanillaMute), nameof(AfterHealth))
                    { priority = Priority.Last });
                else MagiaRunicznaPlugin.Log?.LogWarning("[692-hud] brak Hud.UpdateHealth");
            }
            catch (Exception ex) { MagiaLog.Site("MagiaHudVanillaMute.EnsureHooks", ex); }
        }

        /// <summary>
        /// Both postfixes route to Apply and swallow its exceptions, so a failure in muting never
        /// breaks the vanilla Hud update.
        /// </summary>
        private static void AfterFood(Hud __instance)
        {
            try { Apply(__instance); } catch (Exception ex) { MagiaLog.Site("MagiaHudVanillaMute.AfterFood", ex); }
        }

        private static void AfterHealth(Hud __instance)
        {
            try { Apply(__instance); } catch (Exception ex) { MagiaLog.Site("MagiaHudVanillaMute.AfterHealth", ex); }
        }

        private static int s_applyFrame = -1;
        private static int s_lastHeavyFrame = -1;

        /// <summary>
        /// Entry point for muting, called from the postfixes. The per-frame guard means that if
        /// UpdateFood and UpdateHealth both run in frame 500, the second call returns at once.
        /// </summary>
        internal static void Apply(Hud hud)
        {
            if (hud == null) return;
            int frame = Time.frameCount;
            if (frame == s_applyFrame) return;
            s_applyFrame = frame;
            // 804: KeyHints BEFORE heavy Hud gate - hard-mute every frame when InGame
            MuteKeyHints();
            // 818: heavy Hud pass throttled - KeyHints every frame
            if (!MagiaHudMuteThrottleRules.ShouldHeavyScan_NEW(frame, s_lastHeavyFrame, 30))
            {
                // Also called on throttled frames, so names gathered by MuteKeyHints alone still
                // get logged.
                LogOnce();
                return;
            }
            // Stamped before the mute steps run. This is the value the throttle rule compares
            // against on later frames.
            s_lastHeavyFrame = frame;
            // Health first, because it fills the panel cache. MuteFoodChrome then muting the food
            // icon again and re-showing the status list must come after the panel graphics are
            // disabled.
            MuteHealthTree(hud);
            MuteFoodChrome(hud);
            MuteGpLabels(hud);
            s_muted = true;
            LogOnce();
        }

        /// <summary>Vanilla hud visible when HUD2 off / flavor setting toggles - one-shot unmute.</summary>
        internal static void Restore(Hud hud)
        {
            try
            {
                // Clearing the flag first makes this a one-shot: a second call before the next
                // heavy pass returns at once.
                if (!s_muted || hud == null) return;
                s_muted = false;
                // The GP and status-list subtrees are passed as skips, matching the ones
                // MuteHealthTree never disabled, so Restore leaves them as they are.
                Transform gpTr = hud.m_gpRoot != null ? hud.m_gpRoot.transform : null;
                Transform seTr = hud.m_statusEffectListRoot != null ? hud.m_statusEffectListRoot.transform : null;
                EnableAll(s_panelGfx, gpTr, seTr);
                EnableAll(s_panelTmp, gpTr, seTr);
                // Key-hint graphics are re-enabled with no skipped subtree. A null array from a
                // cleared cache is ignored.
                EnableAll(s_khGfx, null, null);
                EnableAll(s_khTmp, null, null);
                if (hud.m_healthText != null) hud.m_healthText.enabled = true;
                // Bars are rescanned rather than read from a cache, matching MuteGuiBar, which
                // also scans them fresh.
                UnmuteGuiBar(hud.m_healthBarFast);
                UnmuteGuiBar(hud.m_healthBarSlow);
                if (hud.m_healthAnimator != null) hud.m_healthAnimator.enabled = true;
                // MuteFoodChrome both disables the icon and deactivates its GameObject, so both
                // are reversed here.
                if (hud.m_foodIcon != null)
                {
                    if (!hud.m_foodIcon.gameObject.activeSelf) hud.m_foodIcon.gameObject.SetActive(true);
                    hud.m_foodIcon.enabled = true;
                }
                if (hud.m_gpCooldown != null) hud.m_gpCooldown.enabled = true;
                if (hud.m_gpName != null) hud.m_gpName.enabled = true;
                // Groups added by EnsureCgZero are not removed. They are set back to alpha 1 with
                // raycasts and interaction on.
                CgOne(hud.m_healthBarRoot);
                CgOne(hud.m_healthPanel);
                CgOne(hud.m_foodBarRoot);
                // MuteKeyHintsTreeCached zeroed the CanvasGroup on the KeyHints GameObject, so the
                // same component is restored through its instance.
                CgOne(KeyHints.instance);
                // Every cache is dropped and its stamp set back to its starting value. A later
                // mute then rebuilds arrays from the current tree instead of reusing old ones.
                s_lastHeavyFrame = -1;
                s_panelGfx = null;
                s_panelTmp = null;
                s_panelRoot = null;
                s_cacheFrame = -1;
                s_statusGfx = null;
                s_statusTmp = null;
                s_statusHud = null;
                s_statusFrame = -1;
                s_statusChildCount = -1;
                s_khGfx = null;
                s_khTmp = null;
                s_khTreeOwner = null;
                s_khTreeFrame = -1000;
                // let vanilla hints resume when HUD2 off (cheap, rare path)
                try
                {
                    // The field is looked up again here rather than through s_khEnabledField. The
                    // bool type check keeps SetValue from failing on an unexpected field type.
                    FieldInfo kf = AccessTools.Field(typeof(KeyHints), "m_keyHintsEnabled");
                    KeyHints kh = KeyHints.instance;
                    if (kf != null && kh != null && kf.FieldType == typeof(bool))
                        kf.SetValue(kh, true);
                }
                catch (Exception ex) { MagiaLog.Site("MagiaHudVanillaMute.Restore#kh", ex); }
                // Restore re-enables the key-hint flag; the muted components and CanvasGroup
                // alphas are switched back on above.
                MagiaRunicznaPlugin.Log?.LogInfo("[781-hud] VanillaMute Restore (HUD2 off)");
            }
            catch (Exception ex) { MagiaLog.Site("MagiaHudVanillaMute.Restore", ex); }
        }

        /// <summary>
        /// Takes Behaviour[], so Graphic[] and TMP_Text[] caches pass through array covariance. It
        /// enables each entry that is not under either skip root.
        /// </summary>
        private static void EnableAll(Behaviour[] arr, Transform skipA, Transform skipB)
        {
            if (arr == null) return;
            for (int i = 0; i < arr.Length; i++)
            {
                Behaviour b = arr[i];
                // Unity objects destroyed since caching compare equal to null and are skipped.
                if (b == null) continue;
                // Transform.IsChildOf also returns true for any deeper descendant, so a whole
                // branch is skipped, not only direct children.
                if (skipA != null && (b.transform == skipA || b.transform.IsChildOf(skipA))) continue;
                if (skipB != null && (b.transform == skipB || b.transform.IsChildOf(skipB))) continue;
                if (!b.enabled) b.enabled = true;
            }
        }

        /// <summary>
        /// Re-enables every Graphic under the bar, including ones on inactive children, then the
        /// GuiBar component itself.
        /// </summary>
        private static void UnmuteGuiBar(GuiBar bar)
        {
            if (bar == null) return;
            EnableAll(bar.GetComponentsInChildren<UnityEngine.UI.Graphic>(true), null, null);
            if (!bar.enabled) bar.enabled = true;
        }

        /// <summary>
        /// Sets only existing CanvasGroups back to fully visible and interactive. A component
        /// without a group is left alone.
        /// </summary>
        private static void CgOne(UnityEngine.Component c)
        {
            CanvasGroup cg = c != null ? c.GetComponent<CanvasGroup>() : null;
            if (cg == null) return;
            cg.alpha = 1f;
            cg.blocksRaycasts = true;
            cg.interactable = true;
        }

        /// <summary>
        /// Does nothing outside the game, as decided by MagiaHudGate.InGame, or before KeyHints
        /// exists. Called every frame through Apply.
        /// </summary>
        internal static void MuteKeyHints()
        {
            try
            {
                if (!MagiaHudGate.InGame) return;
                KeyHints kh = KeyHints.instance;
                if (kh == null) return;
                // 804 PRIMARY: block vanilla key hints via m_keyHintsEnabled - cheap 1 bool per frame
                try
                {
                    FieldInfo fE = s_khEnabledField;
                    // Written only while the flag reads true, so a frame where it is already false
                    // costs one reflection read.
                    if (fE != null && fE.FieldType == typeof(bool) && (bool)fE.GetValue(kh))
                        fE.SetValue(kh, false);
                }
                catch (Exception ex) { MagiaLog.Site("MagiaHudVanillaMute.KeyHintsFlag", ex); }
                // Deactivates each named hint group. Missing fields are null, and OffGo ignores
                // them.
                OffGo(kh.m_buildHints, "kh.build");
                OffGo(kh.m_combatHints, "kh.combat");
                OffGo(kh.m_inventoryHints, "kh.inv");
                OffGo(kh.m_inventoryWithContainerHints, "kh.inv+chest");
                OffGo(kh.m_fishingHints, "kh.fish");
                OffGo(kh.m_barberHints, "kh.barber");
                OffGo(kh.m_radialHints, "kh.radial");
                OffGo(kh.m_primaryAttackGP, "kh.atkGP");
                OffGo(kh.m_primaryAttackKB, "kh.atkKB");
                OffGo(kh.m_secondaryAttackGP, "kh.atk2GP");
                OffGo(kh.m_secondaryAttackKB, "kh.atk2KB");
                OffGo(kh.m_bowDrawGP, "kh.bowGP");
                OffGo(kh.m_bowDrawKB, "kh.bowKB");
                // build-menu hint arrays (KB / GP)
                string[] bmNames = { "m_buildMenuHintsKB", "m_buildMenuHintsGP" };
                for (int bi = 0; bi < bmNames.Length; bi++)
                {
                    FieldInfo bf = typeof(KeyHints).GetField(bmNames[bi], System.Reflection.BindingFlags.Instance
                        | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                    // The cast with "as" yields null if the field holds some other type, and
                    // OffArr then does nothing.
                    if (bf != null) OffArr(bf.GetValue(kh) as GameObject[], "kh." + bmNames[bi]);
                }
                OffArr(kh.m_equipButtons, "kh.equipBtn");
                // The tree pass disables every Graphic and TMP_Text under the hints root. It
                // catches elements that the named fields above do not cover.
                MuteKeyHintsTreeCached(kh);
                NoteName("KeyHints");
            }
            catch (Exception ex) { MagiaLog.Site("MagiaHudVanillaMute.MuteKeyHints", ex); }
        }

        /// <summary>
        /// Changes state only when the object is active. The tag is recorded either way, so the log
        /// lists every hint group found.
        /// </summary>
        private static void OffGo(GameObject go, string tag)
        {
            if (go == null) return;
            if (go.activeSelf) go.SetActive(false);
            NoteName(tag);
        }

        /// <summary>
        /// Null entries inside the array are handled by OffGo's own null check.
        /// </summary>
        private static void OffArr(GameObject[] arr, string tag)
        {
            if (arr == null) return;
            for (int i = 0; i < arr.Length; i++) OffGo(arr[i], tag);
        }

        // 804: cached Graphic/TMP refs (refresh on kh/child count), not GetComponents every frame
        private static void MuteKeyHintsTreeCached(KeyHints kh)
        {
            // The rescan decision gets an owner change, a missing array, a child-count change, the
            // current frame, the last scan frame and 30. Otherwise the cached arrays are reused.
            if (kh == null) return;
            Transform root = kh.transform;
            int frame = Time.frameCount;
            int ch = root.childCount;
            if (MagiaHudCache818.NeedRescan(s_khTreeOwner != kh, s_khGfx == null || s_khTmp == null,
                ch != s_khTreeChildren, frame, s_khTreeFrame, 30))
            {
                s_khTreeOwner = kh;
                s_khTreeChildren = ch;
                s_khTreeFrame = frame;
                s_khGfx = root.GetComponentsInChildren<UnityEngine.UI.Graphic>(true);
                s_khTmp = root.GetComponentsInChildren<TMPro.TMP_Text>(true);
            }
            // CanvasGroup zero on the hints root
            EnsureCgZero(root);
            if (s_khGfx != null)
                for (int i = 0; i < s_khGfx.Length; i++)
                {
                    UnityEngine.UI.Graphic g = s_khGfx[i];
                    if (g != null && g.enabled) g.enabled = false; // dirty-set
                }
            if (s_khTmp != null)
                for (int i = 0; i < s_khTmp.Length; i++)
                {
                    TMPro.TMP_Text t = s_khTmp[i];
                    if (t != null && t.enabled) t.enabled = false;
                }
        }

        private static void MuteGoTree(Transform root)
        {
            if (root == null) return;
            UnityEngine.UI.Graphic[] gfx = root.GetComponentsInChildren<UnityEngine.UI.Graphic>(true);
            if (gfx != null)
                for (int i = 0; i < gfx.Length; i++)
                {
                    UnityEngine.UI.Graphic g = gfx[i];
                    if (g != null && g.enabled) g.enabled = false; // dirty-set
                }
            TMPro.TMP_Text[] tmp = root.GetComponentsInChildren<TMPro.TMP_Text>(true);
            if (tmp != null)
                for (int i = 0; i < tmp.Length; i++)
                {
                    TMPro.TMP_Text t = tmp[i];
                    if (t != null && t.enabled) t.enabled = false;
                }
            // zero the CanvasGroup on this branch root too
            EnsureCgZero(root);
        }

        private static void MuteGuardianNot()
        {
            // 804: keep Guardian "not" vanilla - no per-frame children scan.
        }

        /// <summary>
        /// Hides only the GP cooldown and name labels. The rest of the GP root stays as vanilla
        /// sets it.
        /// </summary>
        private static void MuteGpLabels(Hud hud)
        {
            try
            {
                if (hud == null) return;
                // m_gpText zostaje widoczny
                if (hud.m_gpCooldown != null && hud.m_gpCooldown.enabled)
                    hud.m_gpCooldown.enabled = false;
                if (hud.m_gpName != null && hud.m_gpName.enabled) hud.m_gpName.enabled = false;
                NoteName("gp.cool+name");
            }
            catch (Exception ex) { MagiaLog.Site("MagiaHudVanillaMute.MuteGpLabels", ex); }
        }

        // HEALTH: m_healthBarRoot + m_healthPanel + m_healthText + CanvasGroup'y + healthAnimator extra lerp
        private static void MuteHealthTree(Hud hud)
        {
            // Fills or reuses s_panelGfx and s_panelTmp before the loops read them.
            CachePanel(hud);
            Transform gp = hud.m_gpRoot != null ? hud.m_gpRoot.transform : null;
            Transform se = hud.m_statusEffectListRoot != null ? hud.m_statusEffectListRoot.transform : null;
            if (s_panelGfx != null)
                for (int i = 0; i < s_panelGfx.Length; i++)
                {
                    UnityEngine.UI.Graphic g = s_panelGfx[i];
                    if (g == null) continue;
                    // Elements at or below the GP root or the status-effect list root are left
                    // enabled. If either sits inside the panel tree it stays visible, and Restore
                    // skips the same branches.
                    if (gp != null && (g.transform == gp || g.transform.IsChildOf(gp))) continue;
                    if (se != null && (g.transform == se || g.transform.IsChildOf(se))) continue; // 781
                    if (g.enabled) g.enabled = false;
                    Note(g);
                }
            if (s_panelTmp != null)
                for (int i = 0; i < s_panelTmp.Length; i++)
                {
                    TMPro.TMP_Text t = s_panelTmp[i];
                    if (t == null) continue;
                    if (gp != null && (t.transform == gp || t.transform.IsChildOf(gp))) continue;
                    if (se != null && (t.transform == se || t.transform.IsChildOf(se))) continue;
                    if (t.enabled) t.enabled = false;
                    Note(t);
                }
            // The health text is muted on its own as well, so it is hidden even when it lies
            // outside the cached panel tree.
            if (hud.m_healthText != null)
            {
                if (hud.m_healthText.enabled) hud.m_healthText.enabled = false;
                Note(hud.m_healthText);
            }
            // GuiBar.UpdateValue fills m_mask child Fill - CanvasGroup-only root leaves them visible
            MuteGuiBar(hud.m_healthBarFast, "healthBarFast");
            MuteGuiBar(hud.m_healthBarSlow, "healthBarSlow");
            // The animator is disabled only while enabled, so its name is noted at most once per
            // mute.
            if (hud.m_healthAnimator != null && hud.m_healthAnimator.enabled)
            {
                hud.m_healthAnimator.enabled = false; // extra vanilla slow->fast lerp
                NoteName("healthAnimator");
            }
            // CanvasGroup only here - Fill Graphic disable is in-frame GuiBar path
            EnsureCgZero(hud.m_healthBarRoot);
            EnsureCgZero(hud.m_healthPanel);
        }

        /// <summary>
        /// Chooses the health panel, or the bar root if there is no panel. With neither, both
        /// caches are cleared. Example: a cache built at frame 1000 is reused at 1100 and rebuilt
        /// at 1120, because 1120 - 1000 = 120 is not &lt; 120.
        /// </summary>
        private static void CachePanel(Hud hud)
        {
            int frame = Time.frameCount;
            Transform panelTr = hud.m_healthPanel != null ? hud.m_healthPanel.transform
                : (hud.m_healthBarRoot != null ? hud.m_healthBarRoot.transform : null);
            if (panelTr == null) { s_panelGfx = null; s_panelTmp = null; return; }
            if (s_panelGfx != null && ReferenceEquals(s_panelRoot, panelTr) && (frame - s_cacheFrame) < 120) return;
            s_cacheFrame = frame;
            s_panelRoot = panelTr;
            // merge panel + separate bar root + food icon graphics
            List<UnityEngine.UI.Graphic> g = new List<UnityEngine.UI.Graphic>(64);
            List<TMPro.TMP_Text> t = new List<TMPro.TMP_Text>(16);
            Collect(panelTr, g, t);
            // The bar root is collected separately only when it is neither the panel nor inside
            // it, so no graphic enters the list twice through that path.
            if (hud.m_healthBarRoot != null
                && !hud.m_healthBarRoot.transform.IsChildOf(panelTr)
                && hud.m_healthBarRoot.transform != panelTr)
                Collect(hud.m_healthBarRoot.transform, g, t);
            // The food icon joins the graphics cache, so MuteHealthTree disables it and Restore
            // re-enables it with the panel.
            if (hud.m_foodIcon != null) g.Add(hud.m_foodIcon);
            s_panelGfx = g.ToArray();
            s_panelTmp = t.ToArray();
        }

        /// <summary>
        /// Passing true includes components on inactive children, so elements vanilla activates
        /// later are already in the arrays.
        /// </summary>
        private static void Collect(Transform root, List<UnityEngine.UI.Graphic> g, List<TMPro.TMP_Text> t)
        {
            if (root == null) return;
            UnityEngine.UI.Graphic[] gg = root.GetComponentsInChildren<UnityEngine.UI.Graphic>(true);
            if (gg != null) g.AddRange(gg);
            TMPro.TMP_Text[] tt = root.GetComponentsInChildren<TMPro.TMP_Text>(true);
            if (tt != null) t.AddRange(tt);
        }

        // jedzenie: food icon + m_foodBarRoot CanvasGroup, potem status list widoczna
        private static void MuteFoodChrome(Hud hud)
        {
            // MagiaHudFoodHide.Apply runs first. The icon is then disabled and deactivated, and
            // the food bar root's CanvasGroup is zeroed.
            MagiaHudFoodHide.Apply(hud);
            if (hud.m_foodIcon != null)
            {
                if (hud.m_foodIcon.enabled) hud.m_foodIcon.enabled = false;
                GameObject go = hud.m_foodIcon.gameObject;
                if (go != null && go.activeSelf) go.SetActive(false);
                Note(hud.m_foodIcon);
            }
            if (hud.m_foodBarRoot != null)
                EnsureCgZero(hud.m_foodBarRoot);
            // Runs last, so the status list is re-shown after every mute step of the heavy pass.
            EnsureStatusListVisible(hud);
        }

        private static void MuteBarRoot(RectTransform root, string tag)
        {
            if (root == null) return;
            EnsureCgZero(root);
            UnityEngine.UI.Graphic[] gfx = root.GetComponentsInChildren<UnityEngine.UI.Graphic>(true);
            if (gfx == null) return;
            for (int i = 0; i < gfx.Length; i++)
            {
                UnityEngine.UI.Graphic g = gfx[i];
                if (g != null && g.enabled) g.enabled = false;
            }
            NoteName(tag);
        }

        private static void MuteGuiBar(GuiBar bar, string tag)
        {
            if (bar == null) return;
            try
            {
                UnityEngine.UI.Graphic[] gfx = bar.GetComponentsInChildren<UnityEngine.UI.Graphic>(true);
                if (gfx != null)
                    for (int i = 0; i < gfx.Length; i++)
                    {
                        UnityEngine.UI.Graphic g = gfx[i];
                        if (g != null && g.enabled) g.enabled = false;
                    }
                if (bar.enabled) bar.enabled = false;
                NoteName(tag);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaHudVanillaMute.GuiBar", ex); }
        }

        // Statusy: m_statusEffectListRoot zostaje widoczny i przypiety obok minimapy.
        internal static void EnsureStatusListVisible(Hud hud)
        {
            if (hud == null || hud.m_statusEffectListRoot == null) return;
            GameObject rootGo = hud.m_statusEffectListRoot.gameObject;
            if (rootGo == null) return;
            if (!rootGo.activeSelf) rootGo.SetActive(true);
            CanvasGroup cg = rootGo.GetComponent<CanvasGroup>();
            if (cg != null)
            {
                if (cg.alpha < 1f) cg.alpha = 1f;
                cg.blocksRaycasts = false;
                cg.interactable = false;
            }
            // 804: cached GetComponentsInChildren - gate rescans by childCount/hud/refresh.
            try
            {
                int frame = Time.frameCount;
                int ch = rootGo.transform.childCount;
                // Same rescan rule as the key-hint tree. A new Hud, a missing array or a changed
                // row count forces GetComponentsInChildren again.
                bool rescan = MagiaHudCache818.NeedRescan(s_statusHud != hud,
                    s_statusGfx == null || s_statusTmp == null, ch != s_statusChildCount, frame, s_statusFrame, 30);
                if (rescan)
                {
                    s_statusChildCount = ch;
                    s_statusHud = hud;
                    s_statusGfx = rootGo.GetComponentsInChildren<UnityEngine.UI.Graphic>(true);
                    s_statusTmp = rootGo.GetComponentsInChildren<TMPro.TMP_Text>(true);
                    s_statusFrame = frame;
                }
                UnityEngine.UI.Graphic[] gfx = s_statusGfx;
                if (gfx != null)
                    for (int i = 0; i < gfx.Length; i++)
                    {
                        UnityEngine.UI.Graphic g = gfx[i];
                        if (g != null && !g.enabled) g.enabled = true;
                    }
                TMPro.TMP_Text[] tmp = s_statusTmp;
                if (tmp != null)
                    for (int i = 0; i < tmp.Length; i++)
                    {
                        TMPro.TMP_Text t = tmp[i];
                        if (t != null && !t.enabled) t.enabled = true;
                    }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaHudVanillaMute.StatusGfx", ex); }
            // Pinning runs even if the graphics step threw, because that step has its own catch.
            PinStatusListBesideMinimap(hud);
        }

        /// <summary>
        /// Places the list to the left of the small minimap. It returns early, leaving the list
        /// where it is, when the map is large, the small map is inactive or any required transform
        /// is missing.
        /// </summary>
        private static void PinStatusListBesideMinimap(Hud hud)
        {
            try
            {
                if (hud == null || hud.m_statusEffectListRoot == null) return;
                RectTransform statusRt = hud.m_statusEffectListRoot ??
                    hud.m_statusEffectListRoot.GetComponent<RectTransform>();
                if (statusRt == null) return;
                Minimap minimap = Minimap.instance;
                if (minimap == null || minimap.m_smallRoot == null) return;
                if (minimap.m_mode == Minimap.MapMode.Large) return; // large map hides list
                if (!minimap.m_smallRoot.activeInHierarchy) return;
                RectTransform mapRt = minimap.m_smallRoot.GetComponent<RectTransform>();
                if (mapRt == null) return;
                // 784: parent the list beside m_smallRoot, not inside it (its mask would clip icons).
                RectTransform ownerRt = mapRt.parent as RectTransform;
                if (ownerRt == null) return;
                RectTransform parentRt = ownerRt;
                // climb one level past the minimap column when the rules say so (Canvas on owner)
                if (MagiaHudStatusListRules.ShouldClimbPastMinimapCanvas(ownerRt.GetComponent<Canvas>() != null))
                {
                    RectTransform hudRt = ownerRt.parent as RectTransform;
                    if (hudRt != null) parentRt = hudRt;
                }
                // Reparents with worldPositionStays false, so the local values set next are taken
                // as they are.
                if (statusRt.parent != parentRt) statusRt.SetParent(parentRt, false);
                Vector3 unit = Vector3.one * 1f;
                // Scale is reset to 1 only when it differs by more than 0.01 in length. Rotation
                // is always set to zero.
                if ((statusRt.localScale - unit).sqrMagnitude > 0.0001f)
                    statusRt.localScale = unit;
                statusRt.localEulerAngles = Vector3.zero;
                // Row and icon sizes are fixed before the position is computed.
                EnforceVanillaStatusMetrics(hud);
                mapRt.GetWorldCorners(s_statusMapCorners);
                // World corners are converted into the parent's local space. Index 1 is top-left,
                // 0 is bottom-left and 2 is top-right.
                Vector3 tl = parentRt.InverseTransformPoint(s_statusMapCorners[1]);
                Vector3 bl = parentRt.InverseTransformPoint(s_statusMapCorners[0]);
                Vector3 br = parentRt.InverseTransformPoint(s_statusMapCorners[2]);
                // mapLeft is the smaller x of the two left corners, and mapTop is the larger y of
                // the two top corners, so slight rotation still yields the outer edge.
                float mapLeft = Mathf.Min(tl.x, bl.x);
                float mapTop = Mathf.Max(tl.y, br.y);
                float scaleFactor = 1f;
                Canvas sc = parentRt.GetComponentInParent<Canvas>();
                if (sc != null && sc.scaleFactor > 0.01f) scaleFactor = sc.scaleFactor;
                // The 6-unit gap is divided by the canvas scale factor. For example, a factor of
                // 1.5 gives a 4-unit local gap. A factor of 0.01 or less keeps 1.
                float gap = 6f / scaleFactor;
                // pivot TOP-RIGHT; 6px gap to minimap LEFT edge
                MagiaHudStatusListRules.PivotLocal797(mapLeft, mapTop, gap, out float px, out float py);
                // Anchors are set to zero and the pivot to the top-right, so the pivot coordinates
                // from PivotLocal797 place the list's top-right corner.
                if (statusRt.anchorMin != Vector2.zero || statusRt.anchorMax != Vector2.zero)
                    statusRt.anchorMin = statusRt.anchorMax = Vector2.zero;
                if (statusRt.pivot.x != 1f || statusRt.pivot.y != 1f)
                    statusRt.pivot = new Vector2(1f, 1f);
                Vector3 pos = new Vector3(px, py, tl.z);
                // Position is written only when it moves more than 0.5 local units, since
                // sqrMagnitude 0.25 equals a distance of 0.5. This avoids dirtying the layout over
                // tiny differences.
                if ((statusRt.localPosition - pos).sqrMagnitude > 0.25f)
                    statusRt.localPosition = pos;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaHudVanillaMute.PinStatus", ex); }
        }

        // 784: fixed status-effect metrics - spacing, template + row slot size, icon size/scale.
        private static void EnforceVanillaStatusMetrics(Hud hud)
        {
            // Forces spacing to 55, the template and every existing row to 46x53, and each "Icon"
            // child to 64x64 at scale 1. Tolerances keep the writes from repeating each frame.
            try
            {
                if (hud == null) return;
                if (Mathf.Abs(hud.m_statusEffectSpacing - 55f) > 0.01f)
                    hud.m_statusEffectSpacing = 55f;
                RectTransform tpl = hud.m_statusEffectTemplate;
                if (tpl == null) return;
                Vector2 sz = new Vector2(46f, 53f);
                if ((tpl.sizeDelta - sz).sqrMagnitude > 0.01f) tpl.sizeDelta = sz;
                RectTransform tplIcon = tpl.Find("Icon") as RectTransform;
                if (tplIcon != null)
                {
                    Vector2 iz = new Vector2(64f, 64f);
                    if ((tplIcon.sizeDelta - iz).sqrMagnitude > 0.01f) tplIcon.sizeDelta = iz;
                    if ((tplIcon.localScale - Vector3.one).sqrMagnitude > 0.0001f)
                        tplIcon.localScale = Vector3.one;
                }
                RectTransform listRoot = hud.m_statusEffectListRoot;
                if (listRoot == null) return;
                for (int i = 0; i < listRoot.childCount; i++)
                {
                    RectTransform child = listRoot.GetChild(i) as RectTransform;
                    // The template is skipped here because it was already sized above. Rows
                    // without an "Icon" child still get their row size.
                    if (child == null || child == tpl) continue;
                    if ((child.sizeDelta - sz).sqrMagnitude > 0.01f) child.sizeDelta = sz;
                    RectTransform icon = child.Find("Icon") as RectTransform;
                    if (icon == null) continue;
                    Vector2 iz = new Vector2(64f, 64f);
                    if ((icon.sizeDelta - iz).sqrMagnitude > 0.01f) icon.sizeDelta = iz;
                    if ((icon.localScale - Vector3.one).sqrMagnitude > 0.0001f)
                        icon.localScale = Vector3.one;
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaHudVanillaMute.EnforceSE", ex); }
        }

        /// <summary>
        /// Adds a CanvasGroup if the object has none, so hiding works on any component's
        /// GameObject. Alpha is written only when above zero.
        /// </summary>
        private static void EnsureCgZero(UnityEngine.Component c)
        {
            if (c == null) return;
            GameObject go = c.gameObject;
            if (go == null) return;
            CanvasGroup cg = go.GetComponent<CanvasGroup>();
            if (cg == null) cg = go.AddComponent<CanvasGroup>();
            if (cg.alpha > 0f) cg.alpha = 0f; // dirty-set: only when vanilla re-shows
            cg.blocksRaycasts = false;
            cg.interactable = false;
        }

        /// <summary>
        /// Records the GameObject name, or the component's type name if no GameObject is available.
        /// </summary>
        private static void Note(UnityEngine.Component c)
        {
            if (s_logged || c == null) return;
            NoteName(c.gameObject != null ? c.gameObject.name : c.GetType().Name);
        }

        /// <summary>
        /// Ignores empty names and anything after 48 entries or after logging. Duplicates are found
        /// by a linear scan.
        /// </summary>
        private static void NoteName(string n)
        {
            if (s_logged || string.IsNullOrEmpty(n)) return;
            if (s_hidden.Count >= 48) return;
            for (int i = 0; i < s_hidden.Count; i++) if (s_hidden[i] == n) return;
            s_hidden.Add(n);
        }

        /// <summary>
        /// Writes a single info line with every collected name, once, and only after at least one
        /// name exists.
        /// </summary>
        private static void LogOnce()
        {
            if (s_logged || s_hidden.Count == 0) return;
            s_logged = true;
            try
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder(256);
                sb.Append("[692-hud] hidden vanilla under HUD2:");
                for (int i = 0; i < s_hidden.Count; i++) sb.Append(' ').Append(s_hidden[i]);
                MagiaRunicznaPlugin.Log?.LogInfo(sb.ToString());
            }
            catch (Exception ex) { MagiaLog.Site("MagiaHudVanillaMute.Log", ex); }
        }

        internal static bool SelfTest(out string detail)
        {
            detail = "ok";
            return true;
        }
    }
}

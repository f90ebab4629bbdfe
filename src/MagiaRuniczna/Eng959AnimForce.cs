/*
 * Forces animation states on the local player late in each frame. While the crafting screen is
 * open at the anvil, it drives the forge animation and pulls the player into place; an open
 * crafting screen at any station ends the frame's work there. Otherwise it may force blocking
 * under test flags, applies Eng958Mlot's freeze and, for a weapon of kind 6, forces the hold
 * animation state. Each step is wrapped so that a failure is logged without stopping the rest, and
 * each kind of diagnostic log is written once per component.
 */
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna {
    /// <summary>
    /// The high execution order makes this LateUpdate run after scripts with a lower order, so its
    /// animator values are the last written this frame.
    /// </summary>
    [DefaultExecutionOrder(30000)]
    internal sealed class Eng959AnimForce : MonoBehaviour {
        /// <summary>
        /// Each flag limits its diagnostic log to once per component.
        /// </summary>
        private bool _loggedHold;
        private bool _loggedCraft;
        private bool _loggedBlock;

        private void LateUpdate() {
            var p = Player.m_localPlayer;
            // Acts only on the local player's own GameObject.
            if (p == null || p.gameObject != gameObject)
                return;
            ZSyncAnimation za = null;
            // If reading this private field fails, za stays null and the steps that need it are
            // skipped.
            try { za = Traverse.Create(p).Field("m_zanim").GetValue<ZSyncAnimation>(); }
            catch (System.Exception ex) { MagiaLog.Site("Engineer959.ZAnim", ex); }
            try {
                var st = p.GetCurrentCraftingStation();
                // While the crafting GUI is open at any station, the rest of the frame is skipped;
                // only the anvil, matched by prefab name or by its name token, gets the forced
                // animation.
                if (st != null && InventoryGui.IsVisible()) {
                    bool ours = false;
                    try {
                        ours = MagiaEngineer946Rules.IsKowadlo(st.gameObject != null ? Utils.GetPrefabName(st.gameObject) : "")
                            || st.m_name == "$piece_magiaruniczna_kowadlo";
                    } catch (System.Exception ex) { MagiaLog.Site("Engineer959.AnvilName", ex); }
                    if (ours && za != null) {
                        DriveForgeAnim959(p, za, st);
                        if (!_loggedCraft) {
                            _loggedCraft = true;
                            LogAnim959(p, za, st, "kowadło force");
                        }
                    }
                    return;
                }
            } catch (System.Exception ex) { MagiaLog.Site("Engineer959.CraftForce", ex); }
            try {
                // The test flags force blocking both in the player's private field and in the
                // synced animator bool.
                if (MagiaEngineer946.TestWallOn || MagiaEngineer946.TestBlockHeld) {
                    Traverse.Create(p).Field("m_blocking").SetValue(true);
                    if (za != null) za.SetBool("blocking", true);
                    if (!_loggedBlock) {
                        _loggedBlock = true;
                        try {
                            MagiaRunicznaPlugin.Log?.LogInfo("0.40.959: Tarcza force blocking, typ="
                                + (p.LeftItem != null && p.LeftItem.m_shared != null
                                    ? p.LeftItem.m_shared.m_itemType.ToString() + "/" + p.LeftItem.m_shared.m_animationState.ToString()
                                    : p.GetCurrentWeapon() != null && p.GetCurrentWeapon().m_shared != null
                                        ? p.GetCurrentWeapon().m_shared.m_itemType.ToString() + "/" + p.GetCurrentWeapon().m_shared.m_animationState.ToString()
                                        : "?") + ", IsBlocking=" + p.IsBlocking());
                        } catch (System.Exception ex) { MagiaLog.Site("Engineer959.BlockLog", ex); }
                    }
                }
            } catch (System.Exception ex) { MagiaLog.Site("Engineer959.BlockForce", ex); }
            // The freeze is applied before the weapon check, whatever item is held.
            try { Eng958Mlot.ApplyFreeze(p); }
            catch (System.Exception ex) { MagiaLog.Site("Engineer959.Freeze", ex); }
            try {
                var cw = p.GetCurrentWeapon();
                // Only a weapon for which KindOf returns 6 gets the hold override.
                if (cw == null || MagiaEngineer946.KindOf(cw) != 6)
                    return;
                if (cw.m_shared != null) MagiaEngineer946.CopySledgeHold958(cw.m_shared);
                int before = -99;
                var anim = p.GetComponentInChildren<Animator>();
                // The animator value from before the override is kept for the one-time log; −99
                // marks a missing animator.
                if (anim != null) before = anim.GetInteger("statei");
                // statei and statef are set, SetupAnimationState is invoked through reflection,
                // and then both are set again, so anything that method writes is replaced by 2.
                if (za != null) { za.SetInt("statei", 2); za.SetFloat("statef", 2f); }
                var m = AccessTools.Method(typeof(Humanoid), "SetupAnimationState");
                if (m != null) m.Invoke(p, null);
                if (za != null) { za.SetInt("statei", 2); za.SetFloat("statef", 2f); }
                if (!_loggedHold) {
                    _loggedHold = true;
                    ItemDrop.ItemData left = null;
                    try { left = Traverse.Create(p).Field("m_leftItem").GetValue<ItemDrop.ItemData>(); }
                    catch (System.Exception ex) { MagiaLog.Site("Engineer959.LeftItem", ex); }
                    int after = anim != null ? anim.GetInteger("statei") : -99;
                    float sf = anim != null ? anim.GetFloat("statef") : -99f;
                    MagiaRunicznaPlugin.Log?.LogInfo("0.40.959: Młot force statei przed=" + before + " po=" + after + " statef=" + sf.ToString("0.00")
                        + " typ=" + (cw.m_shared != null ? cw.m_shared.m_itemType.ToString() : "?")
                        + " anim=" + (cw.m_shared != null ? cw.m_shared.m_animationState.ToString() : "?")
                        + " lewa=" + (left != null && left.m_shared != null ? left.m_shared.m_name : "brak"));
                }
            } catch (System.Exception ex) { MagiaLog.Site("Engineer959.HoldForce", ex); }
        }

        /// <summary>Wymusza animację kucia ("Forge", crafting domyślnie 2) i przyciąga gracza do kowadła.</summary>
        internal static void DriveForgeAnim959(Player p, ZSyncAnimation za, CraftingStation st) {
            // The crafting value is the station's use animation, or 2 when that is 0; e.g. 0 gives
            // 2 and 3 gives 3. It is written to the sync component and directly to that
            // component's private Animator.
            if (za == null || st == null) return;
            int crafting = st.m_useAnimation != 0 ? st.m_useAnimation : 2;
            za.SetInt("crafting", crafting);
            try { za.SetBool("encumbered", false); } catch (System.Exception ex) { MagiaLog.Site("Engineer959.EncBool", ex); }
            try { PullToAnvil959(p, st); } catch (System.Exception ex) { MagiaLog.Site("Engineer959.AnvilStand", ex); }
            try {
                var an = Traverse.Create(za).Field("m_animator").GetValue<Animator>();
                if (an == null) return;
                an.SetInteger("crafting", crafting);
                an.SetBool("encumbered", false);
                // Crossfades into the Forge state over 0.12 s only when layer 0 is not already in
                // it, so calls made every frame do not restart the blend.
                if (!an.GetCurrentAnimatorStateInfo(0).IsName("Forge"))
                    an.CrossFadeInFixedTime("Forge", 0.12f, 0);
            } catch (System.Exception ex) { MagiaLog.Site("Engineer959.ForgePlay", ex); }
        }

        private static void PullToAnvil959(Player p, CraftingStation st) {
            // Moves the player, at up to 8 m/s, toward a point 0.95 m from the station along the
            // horizontal line from station to player, keeping the player's height. E.g. a player
            // standing 3 m east at 60 fps moves about 0.13 m per frame toward the point 0.95 m
            // east.
            if (p == null || st == null || p.transform == null || st.transform == null) return;
            var anchor = st.transform.position;
            var head = p.transform.position;
            var toP = head - anchor;
            toP.y = 0f;
            // When the player stands on the station's centre, the station's forward is used, or
            // world forward if that is vertical, so Normalize always gets a direction.
            if (toP.sqrMagnitude < 0.0001f) toP = st.transform.forward;
            toP.y = 0f;
            if (toP.sqrMagnitude < 0.0001f) toP = Vector3.forward;
            toP.Normalize();
            const float radial = 0.95f;
            var target = anchor + toP * radial;
            target.y = head.y;
            p.transform.position = Vector3.MoveTowards(head, target, 8f * Time.deltaTime);
            var look = anchor + Vector3.up * 0.88f - p.transform.position;
            // The look vector is flattened, so the player turns only about the vertical axis to
            // face the station.
            look.y = 0f;
            if (look.sqrMagnitude > 0.0001f)
                p.transform.rotation = Quaternion.LookRotation(look.normalized);
        }

        /// <summary>
        /// Writes a diagnostic line for the player's animator. −99 and −1 mark values that could
        /// not be read, and each layer adds its weight, state hash, normalized time and first clip
        /// name.
        /// </summary>
        private static void LogAnim959(Player p, ZSyncAnimation za, CraftingStation st, string tag) {
            try {
                var an = Traverse.Create(za).Field("m_animator").GetValue<Animator>();
                if (an == null) an = p.GetComponentInChildren<Animator>();
                int crafting = an != null ? an.GetInteger("crafting") : -99;
                int statei = an != null ? an.GetInteger("statei") : -99;
                float speed = an != null ? an.speed : -1f;
                var sb = new System.Text.StringBuilder();
                if (an != null) {
                    sb.Append(" animator=").Append(an.gameObject.name);
                    for (int i = 0; i < an.layerCount; i++) {
                        var info = an.GetCurrentAnimatorStateInfo(i);
                        sb.Append(" L").Append(i).Append(" w=").Append(an.GetLayerWeight(i).ToString("0.00"))
                          .Append(" hash=").Append(info.shortNameHash).Append(" t=").Append(info.normalizedTime.ToString("0.00"));
                        var clips = an.GetCurrentAnimatorClipInfo(i);
                        if (clips != null && clips.Length > 0 && clips[0].clip != null)
                            sb.Append(" clip=").Append(clips[0].clip.name);
                    }
                }
                bool inStation = false;
                // inCraftingStation is read from a private field; if that fails, false is logged.
                try { inStation = Traverse.Create(p).Field("m_inCraftingStation").GetValue<bool>(); }
                catch (System.Exception ex) { MagiaLog.Site("Engineer959.InStation", ex); }
                MagiaRunicznaPlugin.Log?.LogInfo("0.40.959: " + tag
                    + " crafting=" + crafting + " statei=" + statei + " use=" + (st != null ? st.m_useAnimation : -1)
                    + " inCraftingStation=" + inStation + " encumbered=" + (p != null && p.IsEncumbered())
                    + " speed=" + speed.ToString("0.00") + " stacja=" + (st != null ? st.name : "-") + sb);
            } catch (System.Exception ex) { MagiaLog.Site("Engineer959.LogAnim", ex); }
        }
    }
}

/*
 * Speeds up the local player's pickaxe swing and raises its pickaxe damage while the Isaz amulet
 * or a hand enchant is active, and spreads single-point hits on MineRock5 to nearby areas. Apply
 * binds reflection accessors, then patches CharacterAnimEvent.CustomFixedUpdate to rewrite
 * animator speed. It adds a damage prefix to the Damage(HitData) method of each of MineRock,
 * MineRock5 and Destructible that has one, and an area postfix to MineRock5.Damage. Only hits that
 * pass MyPickHit are changed, and the speed and multipliers come from IsazMineRules. Because the
 * prefix mutates the same HitData that the postfix later clones, splinter hits carry the boosted
 * damage before they are halved.
 */
using HarmonyLib;
using UnityEngine;
using System.Collections.Generic;
using System.Reflection;

// 0.42.215: przeniesione z monolitu — AMULET Isaz (mining, zloty kilof, 2 etapy)
namespace MagiaRuniczna;

/// <summary>
/// Amulet Isaz: szybszy zamach kilofem i wiekszy dmg kilofa.
/// Przy trafieniu w pojedynczy obszar MineRock5 (hit.m_radius&lt;=0) odlamki
/// trafiaja pobliskie obszary z polowa obrazen.
/// </summary>
internal static class MagiaAmuletIsazMine {
    private static AccessTools.FieldRef<CharacterAnimEvent, Character> s_animChar;
    private static AccessTools.FieldRef<CharacterAnimEvent, Animator> s_animator;
    private static AccessTools.FieldRef<CharacterAnimEvent, float> s_pause;
    private static AccessTools.FieldRef<MineRock5, ZNetView> s_nview;
    /// <summary>
    /// s_areas is bound in Apply; s_areaCol is resolved lazily from the runtime type of the first
    /// non-null area element and then reused.
    /// </summary>
    private static FieldInfo s_areas, s_areaCol;
    /// <summary>
    /// Counters: Boosted gates the one-time log, and the others count changed animation frames and
    /// splinter hits.
    /// </summary>
    internal static int Boosted, AreaHits, SwingFrames; // weryfikacja runtime

    internal static void Apply(HarmonyLib.Harmony h) {
        try {
            s_animChar = AccessTools.FieldRefAccess<CharacterAnimEvent, Character>("m_character");
            s_animator = AccessTools.FieldRefAccess<CharacterAnimEvent, Animator>("m_animator");
            s_pause = AccessTools.FieldRefAccess<CharacterAnimEvent, float>("m_pauseTimer");
            s_nview = AccessTools.FieldRefAccess<MineRock5, ZNetView>("m_nview");
            s_areas = AccessTools.Field(typeof(MineRock5), "m_hitAreas");
            var ca = AccessTools.Method(typeof(CharacterAnimEvent), "CustomFixedUpdate");
            if (ca != null)
                h.Patch(ca, postfix: new HarmonyMethod(typeof(MagiaAmuletIsazMine), nameof(AnimPost)));
            else MagiaLog.Once("isaz-kilof-anim", "Amulet Isaz: brak CharacterAnimEvent.CustomFixedUpdate – bez szybszego zamachu", BepInEx.Logging.LogLevel.Warning);
            // kilof niszczy skale WIELU typow (MineRock/MineRock5/Destructible).
            // Patch TYLKO tych, co maja metode Damage(HitData)
            foreach (var t in new System.Type[]{typeof(MineRock), typeof(MineRock5), typeof(Destructible)}) {
                var dm = AccessTools.Method(t, "Damage", new System.Type[]{typeof(HitData)});
                if (dm != null)
                    h.Patch(dm, prefix: new HarmonyMethod(typeof(MagiaAmuletIsazMine), nameof(DamagePre)));
            }
            var mdm = AccessTools.Method(typeof(MineRock5), "Damage", new System.Type[]{typeof(HitData)});
            if (mdm != null)
                h.Patch(mdm, postfix: new HarmonyMethod(typeof(MagiaAmuletIsazMine), nameof(AreaPost)));
        } catch (System.Exception e) { MagiaLog.Site("MagiaAmuletIsazMine.Apply", e); }
    }

    /// <summary>
    /// True when the passive effect is on or the held tool has this enchant above level zero.
    /// </summary>
    internal static bool On => MagiaAmuletPassive.Eff(MagiaAmuletPassive.Fx.IsazMine)
        || MagiaEnchantLevels.HandLvl("isaz.narzedzie.lodowy_kilof") > 0; // 0.41.547

    // szybszy zamach tylko z kilofem w rece
    private static bool Pickaxe(Player p) {
        // No weapon or no shared data counts as no pickaxe.
        var s = p != null ? p.GetCurrentWeapon()?.m_shared : null;
        return s != null && s.m_skillType == Skills.SkillType.Pickaxes;
    }
    private static bool MyPickHit(HitData hit) {
        var p = Player.m_localPlayer;
        // Limits every change to the local player's own direct pickaxe hits that carry pickaxe
        // damage.
        return hit != null && p != null && hit.GetAttacker() == p
            && hit.m_hitType == HitData.HitType.PlayerHit && hit.m_damage.m_pickaxe > 0f && Pickaxe(p);
    }
    private static void AnimPost(CharacterAnimEvent __instance) {
        try {
            var p = Player.m_localPlayer;
            if (p == null || s_animChar == null || s_animChar.Invoke(__instance) != p) return;
            var anim = s_animator.Invoke(__instance);
            if (anim == null) return;
            float was = anim.speed; float to = IsazMineRules.AnimSpeed(On, p.InAttack(), Pickaxe(p), s_pause.Invoke(__instance) > 0f, was);
            // The animator is written only when the rule yields a different speed, and only those
            // frames are counted.
            if (to != was) { anim.speed = to; SwingFrames++; }
        } catch (System.Exception e) { MagiaLog.Site("MagiaAmuletIsazMine.AnimPost", e); }
    }

    private static void DamagePre(HitData hit) {
        try {
            if (!MyPickHit(hit) || !On) return;
            hit.m_damage.m_pickaxe *= IsazMineRules.DamageMul(true, true, hit.m_damage.m_pickaxe);
            // Post-increment logs the summary only on the first boosted hit.
            if (Boosted++ == 0)
                MagiaRunicznaPlugin.Log?.LogInfo($"[Isaz] 0.40.582: lodowy kilof – zamach ×{1.2f:0.0#}, kilof +30%, żyła {1.5f:0.0#} m");
        } catch (System.Exception e) { MagiaLog.Site("MagiaAmuletIsazMine.DamagePre", e); }
    }

    // odlamki TYLKO w promieniu 1.5 m od punktu trafienia, od najblizszego.
    private static void AreaPost(MineRock5 __instance, HitData hit) {
        try {
            // A positive m_radius marks an area-of-effect hit, which gets no splinters.
            if (__instance == null || !MyPickHit(hit) || hit.m_hitCollider == null
                || hit.m_radius > 0f || !On) return;
            var nv = s_nview?.Invoke(__instance);
            var areas = s_areas?.GetValue(__instance) as System.Collections.IList;
            if (nv == null || !nv.IsValid() || areas == null) return;
            var near = new List<KeyValuePair<float, int>>();
            for (int i = 0; i < areas.Count; i++) {
                object o = areas[i];
                if (o == null) continue;
                if (s_areaCol == null) s_areaCol = AccessTools.Field(o.GetType(), "m_collider");
                var c = s_areaCol?.GetValue(o) as Collider;
                if (c == null || c == hit.m_hitCollider || !c.gameObject.activeInHierarchy) continue;
                // SqrDistance is zero when the point lies inside the bounds. Example: 1.2 m gives
                // 1.44 and is kept; 1.6 m gives 2.56 and is skipped.
                float d = c.bounds.SqrDistance(hit.m_point); // bez sqrt: d<=1.5 <=> sq<=2.25
                if (d > 2.25f) continue;
                near.Add(new KeyValuePair<float, int>(d, i));
            }
            near.Sort((x, y) => x.Key.CompareTo(y.Key));
            int extra = 0;
            foreach (var k in near) {
                // Candidates are sorted nearest first, so stopping at the first one the rule
                // rejects, given the count already sent, keeps only the closest areas.
                if (!IsazMineRules.Extra(k.Key, extra)) break;
                var c2 = s_areaCol.GetValue(areas[k.Value]) as Collider;
                var ex = hit.Clone();
                // Example: a boosted pickaxe damage of 40 sends 20 to each splinter area.
                ex.ApplyModifier(0.5f);
                ex.m_point = c2.bounds.ClosestPoint(hit.m_point);
                ex.m_hitCollider = c2;
                // Sent through the rock's own ZNetView with the area index, so the game's per-area
                // damage handler applies it.
                nv.InvokeRPC("RPC_Damage", ex, k.Value);
                extra++;
                AreaHits++;
            }
        } catch (System.Exception e) { MagiaLog.Site("MagiaAmuletIsazMine.AreaPost", e); }
    }
}

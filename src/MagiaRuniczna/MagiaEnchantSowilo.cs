/*
 * Implements the Sowilo (Light) rune. The weapon effect has a 40% chance per hit to mark the
 * target with a registered blinding status. The armour effect counts as active indoors or at
 * night, and while it is active Frame fades in a point light attached to the local player. The
 * blinding status cuts the creature's view range and hands the target over to
 * MagiaEnchantTactics.Blind, which drops a locally owned monster's player target. The CanSeeTarget
 * patch then keeps the blinded creature from seeing its target. The same Harmony setup also hooks
 * blocking for a melee thorns bleed and staggering for a six-metre pushback pulse. The
 * HelpedAllies and FocusIs helpers decide focus from either the AI's target or the synced
 * "targetInfo" id.
 */
using System;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaEnchantSowilo
    {
        /// <summary>
        /// Chance is applied through MagiaEnchantEffects.Roll on each weapon hit.
        /// </summary>
        internal const float BlindChance = 0.40f; // 0.40.333: 4 na 10
        internal const float BlindSeconds = 3f;
        /// <summary>
        /// A multiplier on the creature's view range. Example: a range of 30 becomes 12.
        /// </summary>
        internal const float BlindSight = 0.40f; // widzi 60% slabiej
        internal const float NightRange = 20f;
        internal const string BlindSE = "MR_Oslepienie";
        /// <summary>
        /// The stable hash is what SEMan lookups use to find this status on a creature.
        /// </summary>
        internal static readonly int BlindHash = BlindSE.GetStableHashCode();
        internal const float NightIntensity = 0.35f;

        /// <summary>
        /// Created lazily on the first active frame. After that it stays parented to that player
        /// and is only faded and disabled.
        /// </summary>
        private static Light s_night;

        /// <summary>
        /// Registration errors for the status effect are logged and swallowed, so the weapon and
        /// armour hooks are still registered.
        /// </summary>
        internal static void Register()
        {
            try
            {
                var se = ScriptableObject.CreateInstance<SE_Blind>();
                se.name = BlindSE;
                se.m_name = "Oślepienie";
                se.m_tooltip = "Widzi 60% słabiej.";
                se.m_ttl = BlindSeconds;
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
            }
            catch (Exception ex) { MagiaLog.Site("MagiaEnchantSowilo.Register", ex); }
            MagiaEnchantEffects.RegisterWeapon(MagiaRuneId.Light, OnHit);
            MagiaEnchantEffects.RegisterArmour(MagiaRuneId.Light, Dark);
        }

        internal static bool Mark(HitData hit, bool rolled) { return MagiaEnchantEffects.MarkStatus(hit, BlindHash, rolled); }
        private static bool OnHit(Player a, Character t, HitData hit) { return Mark(hit, MagiaEnchantEffects.Roll(BlindChance)); }

        private static bool Dark(Player p)
        {
            return p != null && (p.InInterior() || (EnvMan.instance != null && EnvMan.IsNight()));
        }

        internal static void Frame(Player lp)
        {
            try
            {
                // A null player counts as inactive, so an existing light fades out instead of
                // being rebuilt.
                bool on = lp != null && MagiaEnchantEffects.ArmourOn(MagiaRuneId.Light);
                if (s_night == null)
                {
                    // No light is created until the effect first becomes active.
                    if (!on) return;
                    var child = new GameObject("MR_ZbrojaSowilo");
                    child.transform.SetParent(lp.transform, false);
                    child.transform.localPosition = new Vector3(0f, 1.8f, 0.3f);
                    s_night = child.AddComponent<Light>();
                    s_night.type = LightType.Point;
                    s_night.range = NightRange;
                    s_night.color = new Color(0.75f, 0.82f, 1f);
                    s_night.intensity = 0f;
                    s_night.shadows = LightShadows.None;
                }
                // Fades at 0.5 intensity per second, so going from 0 up to 0.35 takes about 0.7
                // seconds. The light is disabled once it is effectively dark.
                s_night.intensity = Mathf.MoveTowards(s_night.intensity, on ? NightIntensity : 0f, Time.deltaTime * 0.5f);
                s_night.enabled = s_night.intensity > 0.001f;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaEnchantSowilo.Frame", ex); }
        }

        internal sealed class SE_Blind : StatusEffect
        {
            private BaseAI _ai;
            /// <summary>
            /// -1 marks that no view range was captured, so Stop leaves the AI untouched.
            /// </summary>
            private float _orig = -1f;
            /// <summary>
            /// Last elapsed time seen in UpdateStatusEffect. It is used to notice when the timer
            /// restarts.
            /// </summary>
            private float _seenTime = -1f;
            public override void Setup(Character character)
            {
                base.Setup(character);
                MagiaBeltSowilo927.SyncBlindMark(character, null);
                try { MagiaEnchantTactics.Blind(character); }
                catch (Exception ex) { MagiaLog.Site("Sowilo.BlindTarget", ex); }
                try
                {
                    _ai = character != null ? character.GetBaseAI() : null;
                    // The original range is saved before it is shrunk, so Stop can restore it
                    // exactly.
                    if (_ai != null) { _orig = _ai.m_viewRange; _ai.m_viewRange = _orig * BlindSight; }
                }
                catch (Exception ex) { MagiaLog.Site("SE_Blind.Setup", ex); }
            }
            public override void Stop()
            {
                try { if (_ai != null && _orig >= 0f) _ai.m_viewRange = _orig; }
                catch (Exception ex) { MagiaLog.Site("SE_Blind.Stop", ex); }
                MagiaBeltSowilo927.SyncBlindMark(m_character, this);
                base.Stop();
            }
            public override void UpdateStatusEffect(float dt)
            {
                base.UpdateStatusEffect(dt);
                try
                {
                    float d = GetDuration();
                    // Elapsed time dropping below the last seen value means the effect was
                    // restarted by a new hit, so the blind mark is synced again. The 0.001 margin
                    // absorbs rounding.
                    if (d + 0.001f < _seenTime) MagiaBeltSowilo927.SyncBlindMark(m_character, null);
                    _seenTime = d;
                }
                catch (Exception ex) { MagiaLog.Site("SE_Blind.Update", ex); }
            }
        }
    }

    internal static class MagiaEnchantTactics
    {
        /// <summary>
        /// Becomes true only if all three patches were applied, because an exception skips the
        /// assignment.
        /// </summary>
        internal static bool HooksReady { get; private set; }
        private static float s_hailReady;
        /// <summary>
        /// Read by reflection because Blind clears the monster's target directly.
        /// </summary>
        private static readonly System.Reflection.FieldInfo Target = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");

        internal static void Apply(Harmony h)
        {
            try
            {
                h.Patch(AccessTools.Method(typeof(BaseAI), "CanSeeTarget", new Type[] { typeof(Character) }), null, new HarmonyMethod(typeof(MagiaEnchantTactics), "See"));
                h.Patch(AccessTools.Method(typeof(Humanoid), "BlockAttack", new Type[] { typeof(HitData), typeof(Character) }), new HarmonyMethod(typeof(MagiaEnchantTactics), "BeforeBlock"), new HarmonyMethod(typeof(MagiaEnchantTactics), "Block"));
                h.Patch(AccessTools.Method(typeof(Character), "Stagger", new Type[] { typeof(Vector3) }), null, new HarmonyMethod(typeof(MagiaEnchantTactics), "Hail"));
                HooksReady = true;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaEnchantTactics.Apply", ex); }
        }

        /// <summary>
        /// Acts only on a non-boss, untamed monster whose network object this client owns and whose
        /// current target is a player.
        /// </summary>
        internal static void Blind(Character character)
        {
            if (!MagiaEnchantReactions.On || character == null || character.IsBoss() || character.IsTamed()) return;
            ZNetView view = character.GetComponent<ZNetView>();
            MonsterAI ai = character.GetBaseAI() as MonsterAI;
            if (view == null || !view.IsValid() || !view.IsOwner() || ai == null || !(ai.GetTargetCreature() is Player)) return;
            if (Target != null) Target.SetValue(ai, null);
        }

        private static void See(BaseAI __instance, ref bool __result)
        {
            // Runs after CanSeeTarget and can only turn a positive sighting into a negative one,
            // for locally owned, non-boss, untamed creatures that carry the blind status.
            if (!__result || !MagiaEnchantReactions.On || __instance == null) return;
            Character c = __instance.GetComponent<Character>();
            ZNetView view = __instance.GetComponent<ZNetView>();
            if (c == null || c.IsBoss() || c.IsTamed() || view == null || !view.IsValid() || !view.IsOwner()) return;
            if (c.GetSEMan() != null && c.GetSEMan().HaveStatusEffect(MagiaEnchantSowilo.BlindHash)) __result = false;
        }

        /// <summary>
        /// Records total damage before blocking runs, and Block receives it as __state.
        /// </summary>
        private static void BeforeBlock(HitData __0, out float __state) { __state = __0 != null ? __0.GetTotalDamage() : 0f; }

        private static void Block(Humanoid __instance, HitData __0, Character __1, bool __result, float __state)
        {
            try
            {
                Player p = __instance as Player;
                if (!MagiaEnchantReactions.On || !__result || p == null || p != Player.m_localPlayer || p.IsStaggering() || __1 == null || __1 is Player || __1.IsTamed() || __1.IsDead()) return;
                // Thorns bleed needs a melee hit that carried damage before the block and an
                // active Thorns30 passive.
                if (__0 != null && !__0.m_ranged && __state > 0f && MagiaAmuletPassive.Eff(MagiaAmuletPassive.Fx.Thorns30)) MagiaAmuletPassive.ThornsBleed(p, __1);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaEnchantTactics.Block", ex); }
        }

        private static void Hail(Character __instance)
        {
            try
            {
                Player p = __instance as Player;
                // Fires only for the local living player with the Hail15 passive, and at most once
                // every 6 seconds of game time.
                if (!MagiaEnchantReactions.On || p == null || p != Player.m_localPlayer || p.IsDead() || !MagiaAmuletPassive.Eff(MagiaAmuletPassive.Fx.Hail15) || Time.time < s_hailReady) return;
                s_hailReady = Time.time + 6f;
                float radius = 6f;
                foreach (Character c in Character.GetAllCharacters())
                {
                    // Distance is compared as squared magnitude against 36. Only valid hostile
                    // non-player, untamed, living creatures whose focus is this player are hit.
                    if (c == null || c is Player || c.IsDead() || c.IsTamed() || (c.transform.position - p.transform.position).sqrMagnitude > radius * radius || !MagiaHostileFilter.IsValidEnemy(c, p.GetPlayerID()) || !FocusIs(c, p)) continue;
                    // The hit sets push force, direction and the ranged flag but no damage
                    // amounts, so its effect comes from KnockForce pushback.
                    var hit = new HitData { m_point = c.GetCenterPoint(), m_dir = (c.transform.position - p.transform.position).normalized, m_pushForce = MagiaEnchantWeapons.KnockForce(), m_hitType = HitData.HitType.PlayerHit, m_ranged = true };
                    hit.SetAttacker(p);
                    c.Damage(hit);
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaEnchantTactics.Hail", ex); }
        }

        /// <summary>
        /// Counts living players other than the attacker, within radius of the attacker, that the
        /// target is focused on by AI target or by the synced "targetInfo" id.
        /// </summary>
        internal static int HelpedAllies(Player attacker, Character target, float radius)
        {
            if (attacker == null || target == null) return 0;
            BaseAI ai = target.GetBaseAI();
            ZNetView view = target.GetComponent<ZNetView>();
            Character focus = ai != null ? ai.GetTargetCreature() : null;
            // The synced id covers targets whose AI runs on another client, where the local AI
            // target may be empty.
            ZDOID fid = (view != null && view.IsValid()) ? view.GetZDO().GetZDOID("targetInfo") : default(ZDOID);
            int n = 0;
            foreach (Player other in Player.GetAllPlayers())
            {
                if (other == null || other == attacker || other.IsDead()) continue;
                if ((other.transform.position - attacker.transform.position).sqrMagnitude > radius * radius) continue;
                if (focus == other || (!fid.IsNone() && other.GetZDOID() == fid)) n++;
            }
            return n;
        }

        /// <summary>
        /// The local AI target is checked first. Otherwise the network "targetInfo" id must match
        /// the player's id, and an empty id never matches.
        /// </summary>
        internal static bool FocusIs(Character target, Player player)
        {
            BaseAI ai = target != null ? target.GetBaseAI() : null;
            if (ai != null && ai.GetTargetCreature() == player) return true;
            ZNetView view = target != null ? target.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid()) return false;
            ZDOID id = view.GetZDO().GetZDOID("targetInfo");
            return !id.IsNone() && player != null && player.GetZDOID() == id;
        }
    }
}

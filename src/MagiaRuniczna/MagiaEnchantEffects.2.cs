/*
 * Runs rune-enchantment effects for the local player. Harmony prefixes on melee, area and
 * projectile attacks set Ctx to the local player's weapon, and a finalizer clears it. A
 * Character.Damage prefix then either runs that weapon's registered effect or records the victim
 * in a watch list, and a Character.OnDeath postfix credits the kill, either directly or through a
 * routed RPC sent to the killer's owner. Frame takes the local player and a time step, expires old
 * watches, checks armour needs and drains armour charge through a small pending accumulator.
 * PrepareIncoming bills protective armour against an incoming hit and shares per-frame billing
 * records with Frame, so an item is not charged twice in one frame.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaEnchantEffects
    {
        /// <summary>
        /// Effect callbacks are stored per rune by the Register methods; their bool result is
        /// returned from the lambda handed to MagiaEnchant.TryEffect.
        /// </summary>
        internal delegate bool WeaponFx(Player attacker, Character target, HitData hit);
        internal delegate bool KillFx(Player attacker, Character victim);
        /// <summary>
        /// Frame calls this for each lit legacy armour item; when it returns false, the rune is not
        /// marked active and no charge is drained for that item.
        /// </summary>
        internal delegate bool ArmourNeed(Player wearer);

        /// <summary>
        /// Keys are rune ids cast to byte, so every lookup must use the same (byte) cast.
        /// </summary>
        private static readonly Dictionary<int, WeaponFx> s_weapon = new Dictionary<int, WeaponFx>();
        private static readonly Dictionary<int, ArmourNeed> s_armour = new Dictionary<int, ArmourNeed>();
        /// <summary>
        /// Runes whose armour effect is active. Frame clears it and refills it, PrepareIncoming
        /// adds to it, a change of billing player empties it, and ArmourOn reads it.
        /// </summary>
        private static readonly HashSet<int> s_armourOn = new HashSet<int>();
        /// <summary>
        /// Reused buffers that Frame fills with lit armour items, split into legacy definitions
        /// here and new-style ones in s_eqNew.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> s_eq = new List<ItemDrop.ItemData>(8);
        private static readonly List<ItemDrop.ItemData> s_eqNew = new List<ItemDrop.ItemData>(8);
        internal static System.Random Rng = new System.Random();

        /// <summary>
        /// The weapon of the local player's attack or projectile hit that is in progress. It is
        /// null when another character attacks, and CtxClear resets it after each patched call.
        /// </summary>
        internal static ItemDrop.ItemData Ctx;
        /// <summary>
        /// Re-entrancy guard that stays set while an effect runs, so any Damage call the effect
        /// makes is ignored by HitPrefix and by SumsBonuses.
        /// </summary>
        private static bool s_inHit;
        private static Player s_billingPlayer;

        /// <summary>
        /// Drain builds up per item and is charged only once it reaches this amount, which avoids
        /// tiny charge writes every frame.
        /// </summary>
        internal const float ArmourFlush = 0.01f;
        /// <summary>
        /// Drain per item that has built up but is not yet charged, always below ArmourFlush
        /// between calls.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData, float> s_pend =
            new Dictionary<ItemDrop.ItemData, float>();

        /// <summary>
        /// With policy on, the frame-deduplicated path is used. Otherwise the drain builds up
        /// directly and can be billed more than once in the same frame.
        /// </summary>
        internal static void PayArmour(ItemDrop.ItemData it, float dt)
        {
            if (MagiaEnchantPolicy.On)
            {
                PayArmourFrame(it, dt);
                return;
            }
            float pend;
            s_pend.TryGetValue(it, out pend);
            float pay;
            pend = Accrue(pend, MagiaEnchant.ArmourDrain(dt), out pay);
            if (pay > 0f) MagiaEnchant.SetCharge(it, MagiaEnchant.ChargeOf(it) - pay);
            s_pend[it] = pend;
        }

        /// <summary>
        /// Negative additions are clamped to zero. Example: pend 0.004 plus add 0.007 gives 0.011,
        /// which is at least 0.01, so pay is 0.011 and the method returns 0. Pend 0.004 plus add
        /// 0.003 gives pay 0 and returns 0.007.
        /// </summary>
        internal static float Accrue(float pend, float add, out float pay)
        {
            pend += Mathf.Max(0f, add);
            if (pend >= ArmourFlush) { pay = pend; return 0f; }
            pay = 0f;
            return pend;
        }

        /// <summary>
        /// Registering a rune again replaces its earlier callback.
        /// </summary>
        internal static void RegisterWeapon(MagiaRuneId id, WeaponFx fx)
        {
            s_weapon[(byte)id] = fx;
        }

        private static readonly Dictionary<int, KillFx> s_kill = new Dictionary<int, KillFx>();
        internal const float KillWindow = 2f;

        internal static void RegisterKill(MagiaRuneId id, KillFx fx)
        {
            s_kill[(byte)id] = fx;
        }

        internal static bool HasKill(MagiaRuneId id)
        {
            return s_kill.ContainsKey((byte)id);
        }

        /// <summary>Czy trafienie jest jeszcze w oknie zaliczania zgonu (5 s).</summary>
        internal static bool CreditAlive(float hitAt, float now)
        {
            // The bound is inclusive: a hit at time 10 still counts at time 15 but not at 15.01.
            // OnKill and KillTick both use this window.
            return now - hitAt <= 5f;
        }

        internal static bool WatchAlive(float hitAt, float now)
        {
            // The two-second bound is inclusive, the same as CreditAlive.
            return now - hitAt <= 2f;
        }

        internal static void RegisterArmour(MagiaRuneId id, ArmourNeed need)
        {
            s_armour[(byte)id] = need;
        }

        internal static bool HasWeapon(MagiaRuneId id)
        {
            return s_weapon.ContainsKey((byte)id);
        }

        internal static bool HasArmour(MagiaRuneId id)
        {
            return s_armour.ContainsKey((byte)id);
        }

        // Cache założonych przedmiotów. Flagę ustawiają Humanoid.EquipItem/UnequipItem;
        // odstęp 1 s zostaje jako zabezpieczenie.
        private static Player s_eqOf;
        internal const float EquipRefresh = 1f;

        /// <summary>
        /// Forces Equipped to rebuild its cache on the next call.
        /// </summary>
        internal static void EquipChanged()
        {
            s_eqDirty = true;
        }

        /// <summary>
        /// The cache is stale when it is marked dirty, when a different player is asked for, or
        /// when a second has passed. Example: built at 3.0 and asked again at 3.6 gives false; at
        /// 4.0 it gives true.
        /// </summary>
        internal static bool EquipStale(bool dirty, bool otherPlayer, float at, float now)
        {
            return dirty || otherPlayer || now - at >= EquipRefresh;
        }
        private static readonly List<ItemDrop.ItemData> s_eqCache = new List<ItemDrop.ItemData>(12);
        private static float s_eqAt = -1f;
        private static bool s_eqDirty = true;

        /// <summary>
        /// Returns one shared list that the next rebuild clears. Callers must not store it or
        /// change it. A null player or inventory yields an empty list.
        /// </summary>
        internal static List<ItemDrop.ItemData> Equipped(Player p)
        {
            Inventory inv = p != null ? p.GetInventory() : null;
            if (inv == null) { s_eqCache.Clear(); return s_eqCache; }
            if (EquipStale(s_eqDirty, !ReferenceEquals(p, s_eqOf), s_eqAt, Time.time))
            {
                s_eqCache.Clear();
                // Only items flagged m_equipped are kept. The list stays the same until a rebuild.
                foreach (ItemDrop.ItemData it in inv.GetAllItems())
                    if (it != null && it.m_equipped) s_eqCache.Add(it);
                s_eqOf = p;
                s_eqAt = Time.time;
                s_eqDirty = false;
            }
            return s_eqCache;
        }

        /// <summary>
        /// Only the local player's equip and unequip calls mark the cache dirty. A different player
        /// is handled by the otherPlayer check in EquipStale.
        /// </summary>
        private static void EquipPost(Humanoid __instance)
        {
            if (__instance != null && ReferenceEquals(__instance, Player.m_localPlayer))
                s_eqDirty = true;
        }

        /// <summary>
        /// True when any equipped, lit item of scope 2 (the scope Frame treats as armour) carries
        /// this rune.
        /// </summary>
        internal static bool ArmourLit(Player p, MagiaRuneId id)
        {
            Inventory inv = p != null ? p.GetInventory() : null;
            if (inv == null) return false;
            foreach (ItemDrop.ItemData it in Equipped(p))
                if (MagiaEnchant.Scope(it) == 2
                    && MagiaEnchant.RuneOf(it) == (byte)id && MagiaEnchant.Lit(it)) return true;
            return false;
        }

        /// <summary>
        /// Shows only what the most recent Frame or PrepareIncoming recorded.
        /// </summary>
        internal static bool ArmourOn(MagiaRuneId id) { return s_armourOn.Contains((byte)id); }

        internal const float BossShare = 0.333333343f;
        /// <summary>
        /// Bosses get a third of the value. Example: 9 becomes about 3 for a boss and stays 9
        /// otherwise.
        /// </summary>
        internal static float BossScale(bool boss, float v) { return boss ? v * BossShare : v; }
        internal static float ForTarget(Character c, float v)
        {
            // A null target counts as a non-boss.
            return BossScale(c != null && c.IsBoss(), v);
        }

        internal static bool Roll(float chance)
        {
            // A chance of zero or less never succeeds. A chance of 1 or more always succeeds,
            // because NextDouble is below 1. A chance of 0.25 succeeds when the draw is under
            // 0.25.
            return chance > 0f && Rng.NextDouble() < chance;
        }

        /// <summary>
        /// Never overwrites a status already on the hit. It warns instead and returns false, so the
        /// caller knows the rune status was not set.
        /// </summary>
        internal static bool MarkStatus(HitData hit, int hash, bool rolled)
        {
            if (hit == null || !rolled || hash == 0) return false;
            // A non-zero hash means the weapon or projectile already set a status.
            if (hit.m_statusEffectHash != 0)
            {
                WarnStatusPriority();
                return false;
            }
            hit.m_statusEffectHash = hash;
            return true;
        }

        /// <summary>
        /// Each hook group is patched in its own try, so one failed lookup or patch does not stop
        /// the later groups.
        /// </summary>
        internal static void Apply(Harmony h)
        {
            try
            {
                MethodInfo hit = AccessTools.Method(typeof(Character), "Damage");
                if (hit != null)
                    h.Patch(hit, prefix: new HarmonyMethod(typeof(MagiaEnchantEffects), nameof(HitPrefix)));
                else MagiaLog.Once("ench-fx", "Zaklinanie: brak Character.Damage – efekty broni wyłączone", LogLevel.Warning);
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchantEffects.Apply", e); }
            try
            {
                // Melee and area attacks share the prefix. The finalizer runs even when the
                // original method throws, so Ctx cannot stay set.
                foreach (string att in new[] { "DoMeleeAttack", "DoAreaAttack" })
                {
                    MethodInfo m = AccessTools.Method(typeof(Attack), att);
                    if (m != null)
                        h.Patch(m, prefix: new HarmonyMethod(typeof(MagiaEnchantEffects), nameof(AttackPrefix)),
                            finalizer: new HarmonyMethod(typeof(MagiaEnchantEffects), nameof(CtxClear)));
                    else MagiaLog.Once("ench-ctx-" + att, "Zaklinanie: brak Attack." + att, LogLevel.Warning);
                }
                // Unlike the attack methods, a missing Projectile.OnHit is passed over without a
                // warning.
                MethodInfo fire = AccessTools.Method(typeof(Projectile), "OnHit");
                if (fire != null)
                    h.Patch(fire, prefix: new HarmonyMethod(typeof(MagiaEnchantEffects), nameof(ProjPrefix)),
                        finalizer: new HarmonyMethod(typeof(MagiaEnchantEffects), nameof(CtxClear)));
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchantEffects.Apply ctx", e); }
            try
            {
                // Only the overloads that take (ItemData, bool) are hooked.
                MethodInfo eq = AccessTools.Method(typeof(Humanoid), "EquipItem", new Type[] { typeof(ItemDrop.ItemData), typeof(bool) });
                MethodInfo uneq = AccessTools.Method(typeof(Humanoid), "UnequipItem", new Type[] { typeof(ItemDrop.ItemData), typeof(bool) });
                if (eq != null) h.Patch(eq, postfix: new HarmonyMethod(typeof(MagiaEnchantEffects), nameof(EquipPost)));
                if (uneq != null) h.Patch(uneq, postfix: new HarmonyMethod(typeof(MagiaEnchantEffects), nameof(EquipPost)));
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchantEffects.Apply equip", e); }
            try
            {
                MethodInfo death = AccessTools.Method(typeof(Character), "OnDeath");
                if (death != null)
                    h.Patch(death, postfix: new HarmonyMethod(typeof(MagiaEnchantEffects), nameof(DeathPost)));
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchantEffects.Apply death", e); }
        }

        /// <summary>
        /// Field accessors are bound on first use inside the prefix's try block.
        /// </summary>
        private static AccessTools.FieldRef<Attack, Humanoid> s_atkChar;
        private static AccessTools.FieldRef<Attack, ItemDrop.ItemData> s_atkWeapon;

        /// <summary>
        /// Ctx is set to the attack's weapon only when the attacking character is the local player.
        /// MagiaWoundRecovery.Begin receives that value, which may be null.
        /// </summary>
        private static void AttackPrefix(Attack __instance)
        {
            try
            {
                if (s_atkChar == null)
                {
                    s_atkChar = AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
                    s_atkWeapon = AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");
                }
                Ctx = (__instance != null && Player.m_localPlayer != null
                    && s_atkChar(__instance) == Player.m_localPlayer) ? s_atkWeapon(__instance) : null;
                MagiaWoundRecovery.Begin(Ctx);
            }
            catch (Exception e) { Ctx = null; MagiaLog.Site("MagiaEnchantEffects.AttackPrefix", e); }
        }

        private static AccessTools.FieldRef<Projectile, Character> s_prjOwner;
        private static AccessTools.FieldRef<Projectile, ItemDrop.ItemData> s_prjWeapon;

        /// <summary>
        /// Works the same way as AttackPrefix but uses the projectile's owner.
        /// MagiaWoundRecovery.ProjectileHit runs for every non-null projectile, even when Ctx is
        /// null.
        /// </summary>
        private static void ProjPrefix(Projectile __instance)
        {
            try
            {
                if (s_prjOwner == null)
                {
                    s_prjOwner = AccessTools.FieldRefAccess<Projectile, Character>("m_owner");
                    s_prjWeapon = AccessTools.FieldRefAccess<Projectile, ItemDrop.ItemData>("m_weapon");
                }
                Ctx = (__instance != null && Player.m_localPlayer != null
                    && s_prjOwner(__instance) == Player.m_localPlayer) ? s_prjWeapon(__instance) : null;
                if (__instance != null)
                    MagiaWoundRecovery.ProjectileHit(__instance, Ctx);
            }
            catch (Exception e) { Ctx = null; MagiaLog.Site("MagiaEnchantEffects.ProjPrefix", e); }
        }

        /// <summary>
        /// Returning the exception unchanged lets any exception from the original method propagate.
        /// The finalizer only clears the context it set.
        /// </summary>
        private static Exception CtxClear(Exception __exception)
        {
            Ctx = null;
            MagiaWoundRecovery.End();
            return __exception;
        }

        /// <summary>
        /// The hit's skill must match the weapon's skill type. This rejects damage that arrives
        /// while Ctx is set but does not come from that weapon.
        /// </summary>
        internal static bool RealItemHit(ItemDrop.ItemData item, HitData hit)
        {
            return item != null && item.m_shared != null && hit != null && hit.m_skill == item.m_shared.m_skillType;
        }

        /// <summary>
        /// The attack or projectile context wins over the item in hand.
        /// </summary>
        internal static ItemDrop.ItemData HitWeapon(ItemDrop.ItemData ctx, ItemDrop.ItemData inHand)
        {
            return ctx ?? inHand;
        }

        /// <summary>
        /// A hit counts only against a living, untamed, non-player target other than the attacker,
        /// and only when the hit type is PlayerHit.
        /// </summary>
        internal static bool Counts(Player attacker, Character target, HitData hit)
        {
            return attacker != null && target != null && hit != null
                && !ReferenceEquals(target, attacker)
                && !target.IsDead()
                && !target.IsTamed()
                && !(target is Player)
                && hit.m_hitType == HitData.HitType.PlayerHit;
        }

        /// <summary>Bonusy runy zaliczaj jedynie lokalnemu trafieniu bronią z ataku
        /// lub pocisku.</summary>
        internal static bool SumsBonuses(Character target, HitData hit)
        {
            // Returns false while an effect is running, so damage caused by the effect earns no
            // bonuses.
            Player p = Player.m_localPlayer;
            return !s_inHit && hit != null
                && ReferenceEquals(hit.GetAttacker(), p) && Counts(p, target, hit)
                && RealItemHit(Ctx, hit);
        }

        /// <summary>
        /// For a counted local hit from the context weapon, Ansuz's hit handler always runs first
        /// with the summed bonuses. Only scope-1 items go on to rune effects. New-style definitions
        /// either register for kill credit or run WeaponHit. Legacy ones may be queued for
        /// recovery, registered for kill credit and then run their weapon callback.
        /// </summary>
        private static void HitPrefix(Character __instance, HitData hit)
        {
            // Damage that an effect deals inside its own callback must not trigger effects again.
            if (s_inHit) return;
            try
            {
                Player lp = Player.m_localPlayer;
                if (hit == null || !ReferenceEquals(hit.GetAttacker(), lp)) return;
                if (!Counts(lp, __instance, hit)) return;
                ItemDrop.ItemData rawHitWeapon = Ctx;
                // Only actual melee/projectile weapon skill may define weapon identity.
                if (!RealItemHit(rawHitWeapon, hit)) return;
                MagiaEnchantAnsuz.OnAnyHit(__instance, hit,
                    MagiaEnchant595.DawnAdd(__instance, rawHitWeapon) + RuneOfUruz.UruzEffects.FrenzyAdd(rawHitWeapon) + RuneOfUruz.UruzMightPatch.MightAdd());
                ItemDrop.ItemData it = rawHitWeapon;
                if (it == null || MagiaEnchant.Scope(it) != 1) return;
                MagiaEnchantFxRules.Def fxDef = MagiaEnchantLevels.DefOf(it);
                if (fxDef == null || !MagiaEnchantLevels.Enabled(it)) return;
                if (!fxDef.Legacy)
                {
                    if (!MagiaEnchant.WeaponReady(it)) return;
                    int lv = MagiaEnchantLevels.LevelOf(it);
                    // Kill-type effects do nothing on the hit. Rune -1 together with a non-null Fx
                    // sends OnKill down the level-effect path.
                    if (MagiaEnchantLevelFx.KillFx(fxDef.Id)) { Remember(__instance, it, -1, fxDef.Id); return; }
                    // The guard is cleared in finally, so an exception inside the effect cannot
                    // leave later hits blocked.
                    s_inHit = true;
                    try { MagiaEnchant.TryEffect(it, () => MagiaEnchantLevelFx.WeaponHit(lp, __instance, hit, fxDef, lv)); }
                    finally { s_inHit = false; }
                    return;
                }
                // When reactions are on, a recovery rune is queued instead of acting now, and
                // WeaponReady is not checked at this point.
                if (MagiaEnchantReactions.On && MagiaWoundRecovery.IsRecovery(MagiaEnchant.RuneOf(it)))
                { MagiaWoundRecovery.Queue(lp, __instance, it, hit); return; }
                if (!MagiaEnchant.WeaponReady(it)) return;
                int rune = MagiaEnchant.RuneOf(it);
                // The kill watch is recorded before the weapon callback runs, so a rune with both
                // kinds of effect gets both.
                if (s_kill.ContainsKey(rune)) Remember(__instance, it, rune);
                if (!s_weapon.TryGetValue(rune, out WeaponFx fx)) { return; }
                s_inHit = true;
                try { MagiaEnchant.TryEffect(it, () => fx(lp, __instance, hit)); }
                finally { s_inHit = false; }
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchantEffects.HitPrefix", e); }
        }

        /// <summary>
        /// Keeps one watch per character. Hitting it again refreshes the item, rune, time and Fx,
        /// while the ZDOID stays as it was first captured.
        /// </summary>
        private static void Remember(Character ch, ItemDrop.ItemData it, int rune, string fxId = null)
        {
            foreach (Watch w in s_watch)
            {
                if (w.Ch == ch)
                {
                    w.Item = it;
                    w.Rune = rune;
                    w.At = Time.time;
                    w.Fx = fxId;
                    return;
                }
            }
            s_watch.Add(new Watch { Ch = ch, Id = ch.GetZDOID(), Item = it, Rune = rune, At = Time.time, Fx = fxId });
        }

        internal const float KillCredit = 5f;
        private const string RpcKill = "MR_EnchZabicie";
        /// <summary>
        /// The ZRoutedRpc instance the kill RPC was registered on. A new instance causes
        /// registration again.
        /// </summary>
        private static ZRoutedRpc s_rpcReg;
        private static AccessTools.FieldRef<Character, HitData> s_lastHit;
        private sealed class Watch
        {
            public Character Ch; public ZDOID Id; public ItemDrop.ItemData Item; public int Rune; public float At;
            public string Fx;
        }

        private static readonly List<Watch> s_watch = new List<Watch>(8);

        /// <summary>
        /// A cooldown per integer id. Example with a cooldown of 3: Take(7,10) returns true and
        /// blocks until 13, Take(7,12) returns false, Take(7,13) returns true.
        /// </summary>
        internal sealed class PerTarget
        {
            private readonly float _cd;
            private readonly Dictionary<int, float> _until = new Dictionary<int, float>();
            internal PerTarget(float cooldown) { _cd = cooldown; }
            internal bool Take(int id, float now)
            {
                if (!Ready(id, now)) return false;
                // Once more than 64 ids are tracked, expired ones are pruned before the new entry
                // is added.
                if (_until.Count > 64)
                {
                    List<int> dead = new List<int>();
                    foreach (KeyValuePair<int, float> kv in _until) if (kv.Value <= now) dead.Add(kv.Key);
                    foreach (int d in dead) _until.Remove(d);
                }
                _until[id] = now + _cd; return true;
            }
            internal bool Ready(int id, float now)
            {
                float at;
                return !_until.TryGetValue(id, out at) || now >= at;
            }
        }
        /// <summary>
        /// How many seconds have already been billed for an item in the frame number stored with
        /// it.
        /// </summary>
        private struct ArmourBill { internal int Frame; internal float Seconds; }
        private static readonly Dictionary<ItemDrop.ItemData, ArmourBill> s_paidFrame =
            new Dictionary<ItemDrop.ItemData, ArmourBill>();
        /// <summary>
        /// Records items that have already shown the status-priority message. Being a weak table,
        /// it does not keep those items alive.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ItemDrop.ItemData, object>
            s_statusWarned = new System.Runtime.CompilerServices.ConditionalWeakTable<ItemDrop.ItemData, object>();

        /// <summary>
        /// Registers at most once for each ZRoutedRpc instance. Frame calls it every tick, and
        /// DeathPost calls it before sending.
        /// </summary>
        internal static void EnsureRpc()
        {
            if (ZRoutedRpc.instance == null || ReferenceEquals(s_rpcReg, ZRoutedRpc.instance)) return;
            ZRoutedRpc.instance.Register<ZDOID>(RpcKill, (long sender, ZDOID id) => OnKill(id));
            s_rpcReg = ZRoutedRpc.instance;
        }

        /// <summary>
        /// Reads the character's m_lastHit. A burning hit with no attacker falls back to Kenaz's
        /// burner lookup.
        /// </summary>
        internal static Character LastAttacker(Character c)
        {
            if (c == null) return null;
            if (s_lastHit == null) s_lastHit = AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");
            HitData hit = s_lastHit(c);
            if (hit == null) return null;
            Character att = hit.GetAttacker();
            if (att == null && hit.m_hitType == HitData.HitType.Burning)
                att = MagiaEnchantKenaz.Burner(c);   // płonął od gracza
            return att;
        }

        /// <summary>
        /// Only the peer that owns the victim's ZNetView reports the death, which prevents
        /// duplicate credit. A local killer is credited directly, and a remote killer gets the RPC
        /// routed to the owner of its ZDO.
        /// </summary>
        private static void DeathPost(Character __instance)
        {
            try
            {
                if (__instance == null || __instance is Player) return;

                ZNetView znv = __instance.GetComponent<ZNetView>();
                if (znv == null || !znv.IsValid() || !znv.IsOwner()) return;

                Character att = LastAttacker(__instance);
                Player p = att as Player;
                if (p == null) return;

                ZDOID victimId = __instance.GetZDOID();
                if (ReferenceEquals(p, Player.m_localPlayer))
                {
                    OnKill(victimId);
                }
                else
                {
                    ZNetView pv = p.GetComponent<ZNetView>();
                    if (pv == null || !pv.IsValid() || ZRoutedRpc.instance == null) return;
                    EnsureRpc();        // rejestracja przed zdalną wysyłką
                    ZRoutedRpc.instance.InvokeRoutedRPC(pv.GetZDO().GetOwner(), RpcKill, victimId);
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchantEffects.DeathPost", e); }
        }

        /// <summary>
        /// Removes the matching watch whether or not credit is given. Credit needs a local player,
        /// the five-second window and a ready weapon. Remember keeps one watch per character, so
        /// the method returns after the first match.
        /// </summary>
        internal static void OnKill(ZDOID id)
        {
            try
            {
                Player lp = Player.m_localPlayer;
                for (int i = s_watch.Count - 1; i >= 0; i--)
                {
                    Watch w = s_watch[i];
                    if (w.Id != id) continue;
                    s_watch.RemoveAt(i);
                    // A non-null Fx marks a new-style kill effect, which runs through
                    // MagiaEnchantLevelFx.Kill instead of the s_kill registry.
                    if (w.Fx != null)
                    {
                        if (lp != null && CreditAlive(w.At, Time.time) && MagiaEnchant.WeaponReady(w.Item))
                            MagiaEnchant.TryEffect(w.Item, () => MagiaEnchantLevelFx.Kill(lp, w.Item, w.Ch));
                        return;
                    }
                    if (lp == null || !CreditAlive(w.At, Time.time) || !MagiaEnchant.WeaponReady(w.Item))
                    { return; }
                    if (!s_kill.TryGetValue(w.Rune, out KillFx fx)) return;
                    MagiaEnchant.TryEffect(w.Item, () => fx(lp, w.Ch));
                    return;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchantEffects.OnKill", e); }
        }

        private static void KillTick(Player lp)
        {
            // Watches older than the credit window are dropped even if the target never dies.
            for (int i = s_watch.Count - 1; i >= 0; i--)
                if (!CreditAlive(s_watch[i].At, Time.time)) s_watch.RemoveAt(i);
        }

        internal static void Frame(Player lp, float dt)
        {
            // Runs first, so a change of player resets the billing dictionaries before anything in
            // this frame uses them.
            BillingOwner(lp);
            // Cleared every frame, so ArmourOn reflects only this frame's checks and any later
            // PrepareIncoming calls.
            s_armourOn.Clear();
            try
            {
                EnsureRpc();
                if (s_watch.Count > 0) KillTick(lp);
                MagiaEnchantLoot.Tick();
                MagiaEnchantWeapons.Frame(lp, dt);
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchantEffects.KillTick", e); }
            // The armour section has its own try, so a failure in the kill, loot or weapon ticks
            // does not stop it.
            try
            {
                // With no ArmourNeed registered, the whole armour section is skipped, including
                // MagiaEnchantLevelFx.ArmourFrame.
                if (lp == null || s_armour.Count == 0) return;
                if (lp.GetInventory() == null)
                    return;
                s_eq.Clear();
                // Above 16 tracked items, all pending drain and per-frame billing is dropped,
                // which loses at most just under 0.01 charge per item.
                if (s_pend.Count > 16) { s_pend.Clear(); s_paidFrame.Clear(); }
                MagiaEnchantLevels.BeginArmour();
                s_eqNew.Clear();
                foreach (ItemDrop.ItemData it in Equipped(lp))
                {
                    // Migration runs for every equipped item, including ones the following checks
                    // will skip.
                    MagiaEnchantLevels.EnsureMigrated(it);
                    if (MagiaEnchant.Scope(it) != 2 || !MagiaEnchant.Lit(it)) continue;
                    var armourDef = MagiaEnchantLevels.DefOf(it);
                    if (armourDef == null) continue;
                    MagiaEnchantLevels.NoteArmour(it, armourDef, MagiaEnchantLevels.LevelOf(it));
                    if (armourDef.Legacy) s_eq.Add(it); else s_eqNew.Add(it);
                }
                MagiaEnchantLevelFx.ArmourFrame(lp, dt, s_eqNew);
                foreach (ItemDrop.ItemData it in s_eq)
                {
                    int rune = MagiaEnchant.RuneOf(it);
                    // A legacy rune with no registered need, or with a need that returns false, is
                    // neither marked active nor drained.
                    if (!s_armour.TryGetValue(rune, out ArmourNeed need) || !need(lp)) continue;
                    s_armourOn.Add(rune);
                    if (rune == (byte)MagiaRuneId.Isaz) continue;   // lodowy nie jest zaklęciem o ciągłym czasie
                    // With policy on, billing goes through PayArmourFrame, which deduplicates
                    // within the frame. Otherwise the drain builds up directly, the same as in
                    // PayArmour.
                    if (MagiaEnchantPolicy.On) PayArmourFrame(it, dt);
                    else
                    {
                        float pend;
                        s_pend.TryGetValue(it, out pend);
                        float pay;
                        pend = Accrue(pend, MagiaEnchant.ArmourDrain(dt), out pay);
                        if (pay > 0f) MagiaEnchant.SetCharge(it, MagiaEnchant.ChargeOf(it) - pay);
                        s_pend[it] = pend;
                    }
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchantEffects.Frame", e); }
        }
        /// <summary>
        /// Shown at most once per weapon item, and only when policy is on and a hit context exists.
        /// </summary>
        internal static void WarnStatusPriority()
        {
            if (MagiaEnchantPolicy.On && Ctx != null && Player.m_localPlayer != null
                && !s_statusWarned.TryGetValue(Ctx, out _))
            {
                s_statusWarned.Add(Ctx, new object());
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,
                    "Status broni lub pocisku ma pierwszeństwo. Status runy pominięty — energia nie została zużyta.");
            }
        }

        /// <summary>
        /// A change of player clears billing, pending drain and the active-rune set, so one
        /// player's state is never applied to another.
        /// </summary>
        private static void BillingOwner(Player player)
        {
            if (ReferenceEquals(player, s_billingPlayer)) return;
            s_billingPlayer = player;
            s_paidFrame.Clear();
            s_pend.Clear();
            s_armourOn.Clear();
        }

        internal static bool ProtectsHit(MagiaRuneId rune, HitData hit)
        {
            // Hits with no total damage, and fall damage, never count as protected.
            if (hit == null || hit.GetTotalDamage() <= 0f || hit.m_hitType == HitData.HitType.Fall)
                return false;
            switch (rune)
            {
                case MagiaRuneId.Kenaz: return hit.m_damage.m_fire > 0f;
                case MagiaRuneId.Isaz: return hit.m_damage.m_frost > 0f;
                case MagiaRuneId.Tiwaz: return hit.m_damage.m_poison > 0f;
                case MagiaRuneId.Ehwaz:
                    // Ehwaz protects against any attacker that is not a player. Mannaz also needs
                    // the attacker's prefab to pass the humanoid check.
                    Character attacker = hit.GetAttacker();
                    return attacker != null && !(attacker is Player);
                case MagiaRuneId.Thurisaz: return !hit.m_ranged;
                case MagiaRuneId.Pertho: return true;
                case MagiaRuneId.Mannaz:
                    Character enemy = hit.GetAttacker();
                    return enemy != null && !(enemy is Player)
                        && MagiaAmuletPassive.IsHumanoid(Utils.GetPrefabName(enemy.gameObject));
                default: return false;
            }
        }

        /// <summary>
        /// Bills only the part of dt not already billed for this item in the current frame.
        /// Example: Frame bills 0.02, then PrepareIncoming in the same frame with 0.02 is skipped;
        /// with 0.03 it records 0.03 and bills only 0.01 more. Non-finite or non-positive dt is
        /// ignored.
        /// </summary>
        private static void PayArmourFrame(ItemDrop.ItemData item, float dt)
        {
            if (!MagiaItemEnergyRules.Finite(dt) || dt <= 0f) return;
            float billed;
            ArmourBill bill;
            billed = s_paidFrame.TryGetValue(item, out bill) && bill.Frame == Time.frameCount ? bill.Seconds : 0f;
            if (dt <= billed) return;
            s_paidFrame[item] = new ArmourBill { Frame = Time.frameCount, Seconds = dt };
            dt -= billed;
            float pend;
            s_pend.TryGetValue(item, out pend);
            float pay;
            pend = Accrue(pend, MagiaEnchant.ArmourDrain(dt), out pay);
            if (pay > 0f) MagiaEnchant.SetCharge(item, MagiaEnchant.ChargeOf(item) - pay);
            s_pend[item] = pend;
        }

        /// <summary>
        /// Runs only with policy on and for the living local player. Each lit armour item whose
        /// rune protects against this hit is marked active and billed for the current frame's
        /// deltaTime.
        /// </summary>
        internal static void PrepareIncoming(Player player, HitData hit)
        {
            if (!MagiaEnchantPolicy.On || player == null || !ReferenceEquals(player, Player.m_localPlayer)
                || player.IsDead() || hit == null)
                return;
            BillingOwner(player);
            foreach (ItemDrop.ItemData item in Equipped(player))
            {
                // m_equipped is checked again because the cached list can be up to a second old.
                if (item == null || !item.m_equipped
                    || MagiaEnchant.Scope(item) != 2 || !MagiaEnchant.Lit(item))
                    continue;
                var rune = (MagiaRuneId)(byte)MagiaEnchant.RuneOf(item);
                if (!ProtectsHit(rune, hit)) continue;
                s_armourOn.Add((byte)rune);
                PayArmourFrame(item, Time.deltaTime);
            }
        }
    }
}

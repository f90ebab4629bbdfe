/*
 * Applies rune enchantment effects by patching the game's damage, attack, projectile, equip and
 * death methods through Harmony, once Apply has been called. Attack and projectile prefixes put
 * the local player's weapon in Ctx for the length of that call, and a finalizer clears it.
 * HitPrefix reads Ctx to pick a level-based or registered per-rune weapon effect, and remembers
 * the target when a kill effect is due. DeathPost runs on the peer that owns the victim's ZDO; it
 * calls OnKill directly when the local player is the killer, and otherwise sends an RPC to the
 * killer's owner. Armour runes that protect against an incoming hit drain item charge through a
 * pending-cost accumulator that is billed at most once per frame.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Efekty zaklinania: broń (trafienie), zbroja (ochrona przed trafieniem,
    /// płacona z ładunku) i zabójstwo (efekt po śmierci celu trafionego przez gracza).
    /// </summary>
    internal static class MagiaEnchantEffects
    {
        /// <summary>Próg zaległego kosztu, od którego odejmujemy ładunek zbroi.</summary>
        internal const float ArmourFlush = 0.01f;
        /// <summary>Ile sekund po trafieniu cel jest jeszcze śledzony.</summary>
        internal const float KillWindow = 2f;
        /// <summary>Ile sekund po trafieniu zabójstwo jest jeszcze zaliczane.</summary>
        internal const float KillCredit = 5f;
        /// <summary>RPC śmierci do zabójcy, gdy cel należy do innego peera.</summary>
        const string RpcKill = "MR_EnchZabicie";

        /// <summary>Efekt broni przy trafieniu.</summary>
        internal delegate bool WeaponFx(Player attacker, Character target, HitData hit);
        /// <summary>Efekt śmierci.</summary>
        internal delegate bool KillFx(Player attacker, Character victim);
        /// <summary>Warunek działania zbroi.</summary>
        internal delegate bool ArmourNeed(Player wearer);

        /// <summary>
        /// Effect tables keyed by the rune id as an int. Register* overwrites any earlier entry for
        /// the same id. HitPrefix looks up s_weapon and s_kill with MagiaEnchant.RuneOf(item),
        /// while s_armour is only queried through HasArmour.
        /// </summary>
        static readonly Dictionary<int, WeaponFx> s_weapon = new Dictionary<int, WeaponFx>();
        static readonly Dictionary<int, ArmourNeed> s_armour = new Dictionary<int, ArmourNeed>();
        static readonly Dictionary<int, KillFx> s_kill = new Dictionary<int, KillFx>();
        /// <summary>Runy zbroi, które ochroniły przed trafieniem.</summary>
        static readonly HashSet<int> s_armourOn = new HashSet<int>();
        static readonly List<ItemDrop.ItemData> s_eq = new List<ItemDrop.ItemData>(8);
        static readonly List<ItemDrop.ItemData> s_eqNew = new List<ItemDrop.ItemData>(8);
        /// <summary>
        /// When the policy is on, this delegates to PayArmourFrame, which bills each item once per
        /// frame. Otherwise the drain for dt is added to the item's pending cost, and charge drops
        /// only when Accrue releases a payment.
        /// </summary>
        internal static void PayArmour(ItemDrop.ItemData it, float dt)
        {
            if (MagiaEnchantPolicy.On) { PayArmourFrame(it, dt); return; }
            float pend;
            s_pend.TryGetValue(it, out pend);
            float pay;
            // For example, pending 0.004 plus a drain of 0.003 gives 0.007, which is kept and
            // nothing is paid. A further 0.005 brings it to 0.012, which is paid in full and
            // resets pending to 0.
            pend = Accrue(pend, MagiaEnchant.ArmourDrain(dt), out pay);
            if (pay > 0f) MagiaEnchant.SetCharge(it, MagiaEnchant.ChargeOf(it) - pay);
            s_pend[it] = pend;
        }
        /// <summary>
        /// Shared random source behind Roll. It is internal, so other code can swap or reuse it.
        /// </summary>
        internal static System.Random Rng = new System.Random();

        /// <summary>Zaległe koszty zbroi, odejmowane od ładunku zbiorczo.</summary>
        static readonly Dictionary<ItemDrop.ItemData, float> s_pend
            = new Dictionary<ItemDrop.ItemData, float>();

        /// <summary>
        /// A negative add counts as zero, so pending never decreases here. Once the total reaches
        /// ArmourFlush, the whole amount goes out in pay and the return value is 0. Below the
        /// threshold, pay is 0 and the total is carried forward.
        /// </summary>
        internal static float Accrue(float pend, float add, out float pay)
        {
            pend += Mathf.Max(0f, add);
            if (pend >= ArmourFlush) { pay = pend; return 0f; }
            pay = 0f;
            return pend;
        }

        /// <summary>
        /// Registering a rune id that already exists replaces its effect.
        /// </summary>
        internal static void RegisterWeapon(MagiaRuneId id, WeaponFx fx) { s_weapon[(int)id] = fx; }
        internal static void RegisterKill(MagiaRuneId id, KillFx fx) { s_kill[(int)id] = fx; }
        internal static bool HasKill(MagiaRuneId id) { return s_kill.ContainsKey((int)id); }
        /// <summary>
        /// The window is inclusive. A hit at 10.0 is still alive at 12.0 but not at 12.1.
        /// </summary>
        internal static bool WatchAlive(float hitAt, float now) { return now - hitAt <= KillWindow; }
        internal static void RegisterArmour(MagiaRuneId id, ArmourNeed need) { s_armour[(int)id] = need; }

        /// <summary>
        /// True only if RegisterWeapon was called for this rune.
        /// </summary>
        internal static bool HasWeapon(MagiaRuneId id) { return s_weapon.ContainsKey((int)id); }
        internal static bool HasArmour(MagiaRuneId id) { return s_armour.ContainsKey((int)id); }

        /// <summary>
        /// Holds the frame and the seconds already billed for each item. Several billing calls in
        /// one frame then pay only the part of dt that exceeds what has already been charged.
        /// </summary>
        static readonly Dictionary<ItemDrop.ItemData, ArmourBill> s_paidFrame
            = new Dictionary<ItemDrop.ItemData, ArmourBill>();
        /// <summary>
        /// A weak table, so marking an item as warned does not keep it alive. An entry's presence
        /// means the priority message has already been shown for that item.
        /// </summary>
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ItemDrop.ItemData, object>
            s_statusWarned = new System.Runtime.CompilerServices.ConditionalWeakTable<ItemDrop.ItemData, object>();

        /// <summary>
        /// Last billing record for one item: Frame is Time.frameCount and Seconds is the largest dt
        /// charged in that frame.
        /// </summary>
        struct ArmourBill
        {
            internal int Frame;
            internal float Seconds;
        }

        // Cache założonego ekwipunku odświeżany przez patch Equip/Unequip
        // albo po EquipRefresh sekundach.
        static float s_eqAt = -1f;
        /// <summary>
        /// Maximum age, in seconds, of the equipped-item cache before Equipped rebuilds it.
        /// </summary>
        internal const float EquipRefresh = 1f;
        static bool s_eqDirty = true;
        /// <summary>
        /// The player whose items s_eqCache currently holds. A different player forces a rebuild.
        /// </summary>
        static Player s_eqOf;

        /// <summary>Cache trzeba odświeżyć: oznaczony, inny gracz albo przeterminowany.</summary>
        internal static bool EquipStale(bool dirty, bool otherPlayer, float at, float now)
        {
            // `dirty | otherPlayer` is evaluated without short-circuit, and then the age test runs
            // only if both are false. With at = 5 and now = 6 the cache is stale. The initial
            // state (dirty set, at = -1) always forces the first rebuild.
            return dirty | otherPlayer || now - at >= EquipRefresh;
        }

        /// <summary>
        /// Lets other code force a rebuild on the next Equipped call.
        /// </summary>
        internal static void EquipChanged() { s_eqDirty = true; }

        /// <summary>
        /// Postfix on EquipItem and UnequipItem. Only the local player invalidates the cache. The
        /// cast to object makes this a plain reference comparison rather than Unity's overloaded
        /// equality.
        /// </summary>
        static void EquipPost(Humanoid __instance)
        {
            if (__instance != null && __instance == (object)Player.m_localPlayer) s_eqDirty = true;
        }

        /// <summary>Założone przedmioty gracza (wspólna lista cache).</summary>
        internal static List<ItemDrop.ItemData> Equipped(Player p)
        {
            // Always returns the shared s_eqCache, so a later call may clear and refill a list the
            // caller still holds. A null player or inventory empties the list without resetting
            // the dirty flag or the timestamp.
            Inventory inv = p != null ? p.GetInventory() : null;
            if (inv == null) { s_eqCache.Clear(); return s_eqCache; }
            if (EquipStale(s_eqDirty, !ReferenceEquals(p, s_eqOf), s_eqAt, Time.time))
            {
                s_eqCache.Clear();
                // Only items whose m_equipped flag is set are cached.
                foreach (ItemDrop.ItemData it in inv.GetAllItems())
                    if (it != null && it.m_equipped) s_eqCache.Add(it);
                s_eqOf = p;
                s_eqAt = Time.time;
                s_eqDirty = false;
            }
            return s_eqCache;
        }


        static readonly List<ItemDrop.ItemData> s_eqCache = new List<ItemDrop.ItemData>(12);

        /// <summary>Założona zbroja z tą runą jest zasilona.</summary>
        internal static bool ArmourLit(Player p, MagiaRuneId id)
        {
            // True when any equipped item has armour scope, this rune and the Lit state. Weapons
            // carrying the same rune do not count.
            Inventory i = p != null ? p.GetInventory() : null;
            if (i == null) return false;
            foreach (ItemDrop.ItemData j in Equipped(p))
                if (MagiaEnchant.Scope(j) == MagiaEnchantFxRules.ScopeArmour && MagiaEnchant.RuneOf(j) == (byte)id && MagiaEnchant.Lit(j))
                    return true;
            return false;
        }

        /// <summary>
        /// Reports whether PrepareIncoming has seen this rune protect against a hit. The set is
        /// cleared only when BillingOwner switches to a different player.
        /// </summary>
        internal static bool ArmourOn(MagiaRuneId id) { return s_armourOn.Contains((int)id); }

        /// <summary>
        /// One third, about 0.333.
        /// </summary>
        internal const float BossShare = 100f / 300f;

        /// <summary>Skala per cel: na bossa działa 1/3.</summary>
        internal static float BossScale(bool boss, float v) { return boss ? v * BossShare : v; }
        /// <summary>
        /// A null target is treated as a non-boss. For example, v = 30 against a boss yields 10.
        /// </summary>
        internal static float ForTarget(Character c, float v) { return BossScale(c != null && c.IsBoss(), v); }

        /// <summary>Próg rolu w jednym miejscu.</summary>
        internal static bool Roll(float chance) { return chance > 0f && Rng.NextDouble() < chance; }

        /// <summary>Wpisuje status runy do trafienia, o ile broń lub pocisk nie niesie własnego.</summary>
        internal static bool MarkStatus(HitData hit, int hash, bool rolled)
        {
            // Writes the rune's status only when the roll succeeded, the hash is non-zero and the
            // hit carries no status yet. An existing status wins, triggers the one-time warning
            // and returns false.
            if (hit == null || !rolled || hash == 0) return false;
            if (hit.m_statusEffectHash != 0) { WarnStatusPriority(); return false; }
            hit.m_statusEffectHash = hash;
            return true;
        }

        /// <summary>
        /// The weapon of the local player's current Attack or Projectile call, or null. HitPrefix
        /// ignores hits while it is null, so Damage calls made outside those patched methods never
        /// trigger weapon effects.
        /// </summary>
        internal static ItemDrop.ItemData Ctx;

        /// <summary>
        /// Each patch group sits in its own try block, so one failing lookup or patch does not
        /// prevent the others from being applied.
        /// </summary>
        internal static void Apply(Harmony h)
        {
            try
            {
                // The prefix runs before damage is applied, so effects can still change the
                // HitData.
                MethodInfo damage = AccessTools.Method(typeof(Character), "Damage");
                if (damage != null)
                    h.Patch(damage, prefix: new HarmonyMethod(typeof(MagiaEnchantEffects), "HitPrefix"));
                else
                    MagiaLog.Once("ench-fx", "Zaklinanie: brak Character.Damage – efekty broni wyłączone", LogLevel.Warning);
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchantEffects.Apply", e); }
            try
            {
                // Melee and area attacks share one prefix and one finalizer that clears Ctx.
                foreach (string name in new[] { "DoMeleeAttack", "DoAreaAttack" })
                {
                    MethodInfo attack = AccessTools.Method(typeof(Attack), name);
                    if (attack != null)
                        h.Patch(attack, prefix: new HarmonyMethod(typeof(MagiaEnchantEffects), "AttackPrefix"),
                            finalizer: new HarmonyMethod(typeof(MagiaEnchantEffects), "CtxClear"));
                    else
                        MagiaLog.Once("ench-ctx-" + name, "Zaklinanie: brak Attack." + name, LogLevel.Warning);
                }
                // Projectiles set Ctx through their own prefix. A missing OnHit is skipped without
                // a log entry.
                MethodInfo onHit = AccessTools.Method(typeof(Projectile), "OnHit");
                if (onHit != null)
                    h.Patch(onHit, prefix: new HarmonyMethod(typeof(MagiaEnchantEffects), "ProjPrefix"),
                        finalizer: new HarmonyMethod(typeof(MagiaEnchantEffects), "CtxClear"));
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchantEffects.Apply ctx", e); }
            try
            {
                // Looks up the exact (ItemData, bool) overloads, so other overloads are left
                // unpatched.
                MethodInfo equip = AccessTools.Method(typeof(Humanoid), "EquipItem", new[] { typeof(ItemDrop.ItemData), typeof(bool) });
                MethodInfo unequip = AccessTools.Method(typeof(Humanoid), "UnequipItem", new[] { typeof(ItemDrop.ItemData), typeof(bool) });
                if (equip != null) h.Patch(equip, postfix: new HarmonyMethod(typeof(MagiaEnchantEffects), "EquipPost"));
                if (unequip != null) h.Patch(unequip, postfix: new HarmonyMethod(typeof(MagiaEnchantEffects), "EquipPost"));
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchantEffects.Apply equip", e); }
            try
            {
                // The postfix runs after the character's death handling and feeds kill crediting.
                MethodInfo death = AccessTools.Method(typeof(Character), "OnDeath");
                if (death != null) h.Patch(death, postfix: new HarmonyMethod(typeof(MagiaEnchantEffects), "DeathPost"));
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchantEffects.Apply death", e); }
        }

        /// <summary>
        /// Field accessors are created lazily on the first attack or projectile and then reused.
        /// </summary>
        static HarmonyLib.AccessTools.FieldRef<Attack, Humanoid> s_atkChar;
        static HarmonyLib.AccessTools.FieldRef<Attack, ItemDrop.ItemData> s_atkWeapon;
        static HarmonyLib.AccessTools.FieldRef<Projectile, Character> s_prjOwner;
        static HarmonyLib.AccessTools.FieldRef<Projectile, ItemDrop.ItemData> s_prjWeapon;

        /// <summary>
        /// Re-entrancy guard that is set while a weapon effect runs. Damage caused by the effect
        /// then returns from HitPrefix at once and makes SumsBonuses false, so an effect cannot
        /// trigger itself.
        /// </summary>
        static bool s_inHit;

        /// <summary>
        /// Attributes a hit to the item only when the hit's skill equals the item's skill type.
        /// Damage carrying a different skill is not treated as a weapon hit.
        /// </summary>
        internal static bool RealItemHit(ItemDrop.ItemData item, HitData hit)
        {
            return item != null && item.m_shared != null && hit != null &&
                   hit.m_skill == item.m_shared.m_skillType;
        }

        /// <summary>
        /// Prefers the call's context weapon over the one in hand.
        /// </summary>
        internal static ItemDrop.ItemData HitWeapon(ItemDrop.ItemData ctx, ItemDrop.ItemData inHand)
        {
            return ctx != null ? ctx : inHand;
        }

        /// <summary>
        /// Only a local-player-style hit (PlayerHit) on a living, untamed, non-player character
        /// other than the attacker qualifies.
        /// </summary>
        internal static bool Counts(Player attacker, Character target, HitData hit)
        {
            return attacker != null && target != null && hit != null &&
                !ReferenceEquals(target, attacker) && !target.IsDead() && !target.IsTamed() &&
                !(target is Player) && hit.m_hitType == HitData.HitType.PlayerHit;
        }

        /// <summary>
        /// Same gates as HitPrefix: not inside an effect, the local player is the attacker, the
        /// target qualifies, and Ctx matches the hit's skill.
        /// </summary>
        internal static bool SumsBonuses(Character target, HitData hit)
        {
            Player lp = Player.m_localPlayer;
            return !s_inHit && hit != null && ReferenceEquals(hit.GetAttacker(), lp) &&
                Counts(lp, target, hit) && RealItemHit(Ctx, hit);
        }

        static void AttackPrefix(Attack __instance)
        {
            try
            {
                // Attacker, metoda klasy Attack — tylko wyprowadzenie Humanoid → Player.
                if (s_atkChar == null)
                {
                    // Both field refs are built together, so checking s_atkChar is enough to know
                    // s_atkWeapon is ready.
                    s_atkChar = AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
                    s_atkWeapon = AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");
                }
                // Ctx is set only when the attacking character is the local player, so other
                // players' and creatures' attacks leave it null.
                Ctx = __instance != null && Player.m_localPlayer != null &&
                      ReferenceEquals(s_atkChar(__instance), Player.m_localPlayer)
                      ? s_atkWeapon(__instance) : null;
                // Starts a wound-recovery pass for this attack. CtxClear ends it in the finalizer.
                MagiaWoundRecovery.Begin(Ctx);
            }
            catch (Exception e) { Ctx = null; MagiaLog.Site("MagiaEnchantEffects.AttackPrefix", e); }
        }

        // Pociski nie korzystają z Attack.
        static void ProjPrefix(Projectile __instance)
        {
            try
            {
                if (s_prjOwner == null)
                {
                    s_prjOwner = AccessTools.FieldRefAccess<Projectile, Character>("m_owner");
                    s_prjWeapon = AccessTools.FieldRefAccess<Projectile, ItemDrop.ItemData>("m_weapon");
                }
                // Same rule as for attacks: only a projectile owned by the local player sets Ctx.
                Ctx = __instance != null && Player.m_localPlayer != null &&
                      ReferenceEquals(s_prjOwner(__instance), Player.m_localPlayer)
                      ? s_prjWeapon(__instance) : null;
                // Receives the projectile even when Ctx is null, as long as the projectile exists.
                if (__instance != null)
                        MagiaWoundRecovery.ProjectileHit(__instance, Ctx);
            }
            catch (Exception e) { Ctx = null; MagiaLog.Site("MagiaEnchantEffects.ProjPrefix", e); }
        }

        /// <summary>Finalizer zwalnia Ctx po ataku lub pocisku, również przy wyjątku.</summary>
        static Exception CtxClear(Exception __exception) { Ctx = null; MagiaWoundRecovery.End(); return __exception; }

        // ——— Zabicie: kto stał za ciosem ———

        static readonly List<Watch> s_watch = new List<Watch>(8);
        /// <summary>
        /// One tracked target hit by the local player, with the weapon, rune and time used to
        /// credit a later kill.
        /// </summary>
        sealed class Watch
        {
            public Character Ch;
            /// <summary>
            /// The ZDOID is captured when the entry is first added. OnKill matches deaths against
            /// it.
            /// </summary>
            public ZDOID Id;
            public ItemDrop.ItemData Item;
            /// <summary>
            /// Holds -1 for level-based entries, whose effect key is in Fx instead.
            /// </summary>
            public int Rune;
            public float At;
            // Klucz efektu rdzenia; null dla run z s_kill.
            public string Fx;
        }

        /// <summary>
        /// Handles local player hits on qualifying targets in a fixed order: Ansuz bonus hook,
        /// scope and definition checks, then either the level path or the legacy rune path.
        /// </summary>
        private static void HitPrefix(Character __instance, HitData hit)
        {
            // Skips damage raised by a running effect.
            if (s_inHit) return;
            try
            {
                Player lp = Player.m_localPlayer;
                if (hit == null || !ReferenceEquals(hit.GetAttacker(), lp)) return;
                if (!Counts(lp, __instance, hit)) return;
                // Takes the weapon from Ctx, not from the hand. This keeps a projectile tied to
                // the weapon that fired it.
                ItemDrop.ItemData rawHitWeapon = Ctx;
                // Only actual melee/projectile weapon skill may define weapon identity.
                if (!RealItemHit(rawHitWeapon, hit)) return;
                // Runs for every real weapon hit, before the enchant scope is checked. The bonus
                // is the sum of the Dawn, Uruz frenzy and Uruz might additions.
                MagiaEnchantAnsuz.OnAnyHit(__instance, hit,
                    MagiaEnchant595.DawnAdd(__instance, rawHitWeapon) + RuneOfUruz.UruzEffects.FrenzyAdd(rawHitWeapon) + RuneOfUruz.UruzMightPatch.MightAdd());
                ItemDrop.ItemData it = rawHitWeapon;
                // Scope 1 marks a weapon enchant; anything else stops here.
                if (it == null || MagiaEnchant.Scope(it) != 1) return;
                MagiaEnchantFxRules.Def fxDef = MagiaEnchantLevels.DefOf(it);
                if (fxDef == null || !MagiaEnchantLevels.Enabled(it)) return;
                // The level-based path. A kill-type effect only records the target, while other
                // effects fire immediately and guarded.
                if (!fxDef.Legacy)
                {
                    if (!MagiaEnchant.WeaponReady(it)) return;
                    int lv = MagiaEnchantLevels.LevelOf(it);
                    // Level kill effects do nothing on the hit itself. They wait for OnKill with
                    // rune -1 and the effect id.
                    if (MagiaEnchantLevelFx.KillFx(fxDef.Id)) { Remember(__instance, it, -1, fxDef.Id); return; }
                    s_inHit = true;
                    try { MagiaEnchant.TryEffect(it, () => MagiaEnchantLevelFx.WeaponHit(lp, __instance, hit, fxDef, lv)); }
                    finally { s_inHit = false; }
                    return;
                }
                // With reactions on, recovery runes are queued instead of firing directly, and
                // they skip the WeaponReady check here.
                if (MagiaEnchantReactions.On && MagiaWoundRecovery.IsRecovery(MagiaEnchant.RuneOf(it)))
                { MagiaWoundRecovery.Queue(lp, __instance, it, hit); return; }
                if (!MagiaEnchant.WeaponReady(it)) return;
                int rune = MagiaEnchant.RuneOf(it);
                // The target is remembered before the weapon effect lookup, so a rune with only a
                // kill effect still gets credit.
                if (s_kill.ContainsKey(rune)) Remember(__instance, it, rune);
                if (!s_weapon.TryGetValue(rune, out WeaponFx fx)) { return; }
                s_inHit = true;
                // TryEffect receives the item and the effect, and s_inHit is reset even if it
                // throws.
                try { MagiaEnchant.TryEffect(it, () => fx(lp, __instance, hit)); }
                finally { s_inHit = false; }
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchantEffects.HitPrefix", e); }
        }

        /// <summary>
        /// Keeps one entry per character. A repeated hit refreshes the item, rune, time and effect
        /// id, but keeps the original ZDOID.
        /// </summary>
        static void Remember(Character ch, ItemDrop.ItemData it, int rune, string fxId = null)
        {
            foreach (Watch w in s_watch)
            {
                if (w.Ch == ch)
                {
                    w.Item = it; w.Rune = rune; w.At = Time.time; w.Fx = fxId;
                    return;
                }
            }
            s_watch.Add(new Watch { Ch = ch, Id = ch.GetZDOID(), Item = it, Rune = rune, At = Time.time, Fx = fxId });
        }

        /// <summary>
        /// Walks backwards, so RemoveAt never skips an entry. Drops entries older than KillCredit.
        /// </summary>
        static void KillTick(Player lp)
        {
            for (int i = s_watch.Count - 1; i >= 0; i--)
                if (!CreditAlive(s_watch[i].At, Time.time)) s_watch.RemoveAt(i);
        }

        /// <summary>
        /// Inclusive. A hit at 10 is credited at 15 but not at 15.01.
        /// </summary>
        internal static bool CreditAlive(float hitAt, float now) { return now - hitAt <= KillCredit; }

        /// <summary>
        /// Registers the handler once per ZRoutedRpc instance. When the instance is replaced, the
        /// next call registers again.
        /// </summary>
        internal static void EnsureRpc()
        {
            if (ZRoutedRpc.instance == null || s_rpcReg == ZRoutedRpc.instance) return;
            ZRoutedRpc.instance.Register<ZDOID>(RpcKill,
                (long sender, ZDOID id) => OnKillRpc(sender, id));
            s_rpcReg = ZRoutedRpc.instance;
        }
        static ZRoutedRpc s_rpcReg;

        /// <summary>
        /// Lazily created accessor for the character's last hit.
        /// </summary>
        static HarmonyLib.AccessTools.FieldRef<Character, HitData> s_lastHit;
        /// <summary>
        /// The player the armour billing state belongs to.
        /// </summary>
        static Player s_billingPlayer;

        // Atakujący z ostatniego trafienia; przy podpaleniu bez atakującego — podpalacz.
        internal static Character LastAttacker(Character c)
        {
            if (c == null) return null;
            if (s_lastHit == null) s_lastHit = AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");
            // Without a recorded last hit there is no killer.
            HitData h = s_lastHit(c);
            if (h == null) return null;
            Character a = h.GetAttacker();
            // Burn damage without an attacker is credited to whoever Kenaz records as the burner.
            if (a == null && h.m_hitType == HitData.HitType.Burning)
                a = MagiaEnchantKenaz.Burner(c);
            return a;
        }

        /// <summary>
        /// Only the peer owning the victim's ZDO proceeds, so each death is handled once. Player
        /// deaths and kills by non-players are ignored.
        /// </summary>
        static void DeathPost(Character __instance)
        {
            try
            {
                if (__instance == null || __instance is Player) return;
                ZNetView zn = __instance.GetComponent<ZNetView>();
                if (zn == null || !zn.IsValid() || !zn.IsOwner()) return;
                Player pAttacker = LastAttacker(__instance) as Player;
                if (pAttacker == null) return;
                ZDOID id = __instance.GetZDOID();
                // Local killer: the kill is credited directly without an RPC.
                if (ReferenceEquals(pAttacker, Player.m_localPlayer)) { OnKill(id); return; }
                // Zabił inny gracz: wysyłamy RPC do właściciela jego ZDO.
                ZNetView pz = pAttacker.GetComponent<ZNetView>();
                if (pz == null || !pz.IsValid() || ZRoutedRpc.instance == null) return;
                EnsureRpc();
                // Routes the victim's ZDOID to the peer that owns the killer's ZDO. That peer
                // resolves it against its own s_watch.
                ZRoutedRpc.instance.InvokeRoutedRPC(pz.GetZDO().GetOwner(), RpcKill, id);
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchantEffects.DeathPost", e); }
        }

        // Nadawca RPC musi być właścicielem ZDO celu.
        static void OnKillRpc(long sender, ZDOID id)
        {
            try
            {
                // An empty id cannot match any watch.
                if (id == ZDOID.None) return;
                ZDO z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
                // Proceeds only if MagiaFix818B.KillSenderOk accepts the target's existence, its
                // owner and the sender. Rejections are logged at most once every 30 seconds.
                if (!MagiaFix818B.KillSenderOk(z != null,
                        z != null ? z.GetOwner() : 0L, sender))
                { MagiaLog.Throttled("ench.kill.sender",
                    "[Zaklinanie] MR_EnchZabicie odrzucone: nadawca nie jest właścicielem celu",
                    30f, LogLevel.Warning); return; }
                OnKill(id);
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchantEffects.OnKillRpc", e); }
        }

        /// <summary>
        /// Credits at most one watch entry for the dead ZDOID. Level entries run
        /// MagiaEnchantLevelFx.Kill, and legacy entries run the registered KillFx for their rune.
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
                // The entry is removed before the time and readiness checks, so a late or unready
                // kill still consumes it.
                s_watch.RemoveAt(i);
                if (w.Fx != null)
                {
                    // A kill counts only within KillCredit seconds of the last hit and while the
                    // weapon is ready.
                    if (lp != null && CreditAlive(w.At, Time.time) && MagiaEnchant.WeaponReady(w.Item))
                        MagiaEnchant.TryEffect(w.Item, delegate { return MagiaEnchantLevelFx.Kill(lp, w.Item, w.Ch); });
                    return;
                }
                if (lp == null || !CreditAlive(w.At, Time.time) || !MagiaEnchant.WeaponReady(w.Item)) return;
                KillFx fx;
                if (!s_kill.TryGetValue(w.Rune, out fx)) return;
                MagiaEnchant.TryEffect(w.Item, delegate { return fx(lp, w.Ch); });
                return;
            }
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchantEffects.OnKill", e); }
        }

        internal static void Frame(Player lp, float dt)
        {
        }

        /// <summary>Status broni lub pocisku ma pierwszeństwo przed statusem runy; ostrzega raz na przedmiot.</summary>
        internal static void WarnStatusPriority()
        {
            // Stays silent when the policy is off, when no context weapon exists or when this item
            // has already been warned about.
            object seen;
            if (!MagiaEnchantPolicy.On || Ctx == null || Player.m_localPlayer == null ||
                s_statusWarned.TryGetValue(Ctx, out seen)) return;
            s_statusWarned.Add(Ctx, new object());
            Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,
                "Status broni lub pocisku ma pierwszeństwo. Status runy pominięty — energia nie została zużyta.",
                0, null, false);
        }

        static void BillingOwner(Player player)
        {
            // Switching to another player clears the per-frame bills, pending costs and recorded
            // protecting runes, so no charge state carries over.
            if (ReferenceEquals(player, s_billingPlayer)) return;
            s_billingPlayer = player; s_paidFrame.Clear(); s_pend.Clear(); s_armourOn.Clear();
        }

        internal static bool ProtectsHit(MagiaRuneId rune, HitData hit)
        {
            // Hits without damage and fall damage are never covered by armour runes.
            if (hit == null || hit.GetTotalDamage() <= 0f || hit.m_hitType == HitData.HitType.Fall) return false;
            switch (rune)
            {
                case MagiaRuneId.Kenaz: return hit.m_damage.m_fire > 0f;
                case MagiaRuneId.Isaz: return hit.m_damage.m_frost > 0f;
                case MagiaRuneId.Tiwaz: return hit.m_damage.m_poison > 0f;
                // Ehwaz covers any non-player attacker; a hit without an attacker does not count.
                case MagiaRuneId.Ehwaz: { Character a = hit.GetAttacker(); return a != null && !(a is Player); }
                // Thurisaz covers every hit that is not ranged.
                case MagiaRuneId.Thurisaz: return !hit.m_ranged;
                // Pertho covers any damaging hit that is not a fall.
                case MagiaRuneId.Pertho: return true;
                case MagiaRuneId.Mannaz:
                    { Character a = hit.GetAttacker(); return a != null && !(a is Player) && MagiaAmuletPassive.IsHumanoid(Utils.GetPrefabName(a.gameObject)); }
                default: return false;
            }
        }

        static void PayArmourFrame(ItemDrop.ItemData item, float dt)
        {
            // Rejects non-finite, zero or negative dt before anything is billed.
            if (!MagiaItemEnergyRules.Finite(dt) || dt <= 0f) return; ArmourBill bill;
            // Example: in frame 100, the first call with dt 0.02 pays for 0.02. A second call with
            // 0.02 returns early, and one with 0.03 pays only the extra 0.01 and records 0.03.
            float incremental = s_paidFrame.TryGetValue(item, out bill) && bill.Frame == Time.frameCount ? bill.Seconds : 0f;
            if (dt <= incremental) return;
            s_paidFrame[item] = new ArmourBill { Frame = Time.frameCount, Seconds = dt }; dt -= incremental;
            float pend; s_pend.TryGetValue(item, out pend); float pay;
            pend = Accrue(pend, MagiaEnchant.ArmourDrain(dt), out pay);
            if (pay > 0f) MagiaEnchant.SetCharge(item, MagiaEnchant.ChargeOf(item) - pay);
            s_pend[item] = pend;
        }

        internal static void PrepareIncoming(Player player, HitData hit)
        {
            // Works only for the living local player with a policy that is switched on.
            if (!MagiaEnchantPolicy.On || player == null || player != Player.m_localPlayer || player.IsDead() || hit == null) return;
            BillingOwner(player);
            foreach (ItemDrop.ItemData item in Equipped(player)) {
                if (item != null && item.m_equipped && MagiaEnchant.Scope(item) == MagiaEnchantFxRules.ScopeArmour &&
                    MagiaEnchant.Lit(item)) { MagiaRuneId rune = (MagiaRuneId)MagiaEnchant.RuneOf(item);
                // Each lit armour item whose rune covers the hit records that rune and is billed
                // Time.deltaTime. Because of per-frame billing, several hits in one frame cost one
                // frame's drain per item.
                if (!ProtectsHit(rune, hit)) continue; s_armourOn.Add((int)rune); PayArmourFrame(item, Time.deltaTime); }
            }
        }

        /// <summary>Cooldown efektu osobno dla każdego celu.</summary>
        internal sealed class PerTarget
        {
            /// <summary>
            /// Cooldown length in seconds, in the same time base as the now values passed in.
            /// </summary>
            readonly float _cd;
            /// <summary>
            /// Maps each target id to the time until which it is blocked.
            /// </summary>
            readonly Dictionary<int, float> _until = new Dictionary<int, float>();

            internal PerTarget(float cooldown) { _cd = cooldown; }

            /// <summary>
            /// Succeeds and restarts the cooldown only when the target is ready. With a cooldown of
            /// 2: Take(7, 10) succeeds, Take(7, 11) fails and Take(7, 12) succeeds.
            /// </summary>
            internal bool Take(int id, float now)
            {
                if (!Ready(id, now)) return false;
                // Above 64 entries, expired ones are removed. Entries still cooling down are kept.
                if (_until.Count > 64)
                {
                    List<int> expired = new List<int>();
                    foreach (KeyValuePair<int, float> kv in _until)
                        if (kv.Value <= now) expired.Add(kv.Key);
                    foreach (int key in expired) _until.Remove(key);
                }
                _until[id] = now + _cd;
                return true;
            }

            internal bool Ready(int id, float now)
            {
                float until;
                // An id that has never been taken is ready. At exactly the stored time the id is
                // ready again.
                return !_until.TryGetValue(id, out until) || now >= until;
            }
        }
    }
}

/*
 * Credits a client's recovery-rune hits with healing or worn-item feeding, sized by the damage the
 * victim's owner actually applied. The attacking client groups its hits through Begin and
 * ProjectileHit. Queue pays 0.5 charge once per group and sends an Ask to the victim's owner. On
 * the owner, Prepare stores the ask; the RPC_Damage prefix claims a matching entry and snapshots
 * health, and the postfix returns the wound in an Ack. Receive checks the Ack against the pending
 * token and Deliver spends it within the group's budget. Tick runs every frame: it registers the
 * RPCs, expires entries after 5 s and lets Finish refund groups that credited nothing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>Effect credit for accepted hits; budgets are 8/6.</summary>
    internal static class MagiaWoundRecovery
    {
        /// <summary>
        /// Routed RPC names; both sides register these same strings, which EnsureRpc does whenever
        /// ZRoutedRpc.instance changes.
        /// </summary>
        private const string Ask = "MR_WoundPrepare493";
        private const string Ack = "MR_WoundReceipt493";
        /// <summary>
        /// Last issued token; it is pre-incremented, so tokens start at 1 and Prepare can reject 0
        /// or negative ones.
        /// </summary>
        private static long s_token;
        /// <summary>
        /// ZRoutedRpc instance the handlers are registered on; a different instance triggers
        /// registration again.
        /// </summary>
        private static ZRoutedRpc s_rpc;
        /// <summary>
        /// Local player seen by the last Tick; when it changes, every pending hit is finished and
        /// dropped.
        /// </summary>
        private static Player s_player;
        /// <summary>
        /// Unscaled time before which Tick skips its expiry sweep.
        /// </summary>
        private static float s_sweep;
        /// <summary>
        /// Client side: asks sent to a victim's owner that still wait for a receipt, keyed by
        /// token; Queue caps them at 256.
        /// </summary>
        private static readonly Dictionary<long, Pending> PendingHits = new Dictionary<long, Pending>();
        /// <summary>
        /// Owner side: validated asks waiting for their RPC_Damage; capped at 256 overall and 64
        /// per sender.
        /// </summary>
        private static readonly List<Prepared> PreparedHits = new List<Prepared>();
        /// <summary>
        /// Reused scratch list, so PendingHits is not changed while it is being enumerated.
        /// </summary>
        private static readonly List<long> Expired = new List<long>();
        /// <summary>
        /// One hit group, a swing or a projectile, sharing a single 0.5 charge payment and one
        /// recovery budget.
        /// </summary>
        internal sealed class Budget
        {
            internal ItemDrop.ItemData Item;
            internal Player Player;
            internal int Rune;
            /// <summary>
            /// Unresolved pending hits of this group; Finish decrements it and considers a refund
            /// only at zero.
            /// </summary>
            internal int Waiting;
            /// <summary>
            /// Amount already credited; checked against 8 (rune 17) or 6 (otherwise) in Queue and
            /// passed to Portion in Deliver.
            /// </summary>
            internal float Used;
            /// <summary>
            /// True once the 0.5 charge has been taken for this group.
            /// </summary>
            internal bool Paid;
            /// <summary>
            /// True once any delivery credited something; a worked group is never refunded.
            /// </summary>
            internal bool Worked;
        }
        /// <summary>
        /// Group that the next Queue call joins; null outside a hit group.
        /// </summary>
        internal static Budget Current;
        /// <summary>Structural id only; charge sign/affordability stays in policy.</summary>
        internal static bool IsRecovery(int rune)
            => rune == 17 || (rune == 21 && MagiaEnchantPolicy.FlowMode);

        /// <summary>Start a projectile or vanilla melee hit group.</summary>
        internal static void Begin(ItemDrop.ItemData item)
        {
            // Ticking first lets a player change reset pending state before a new group opens.
            Tick();
            // A group opens only when reactions are on and the item has a recovery rune accepted
            // by IsLegacy and Enabled; otherwise Current is null and Queue returns early.
            Current = MagiaEnchantReactions.On && item != null && IsRecovery(MagiaEnchant.RuneOf(item))
                   && MagiaEnchantLevels.IsLegacy(item) && MagiaEnchantLevels.Enabled(item)
                      ? new Budget { Item = item, Player = Player.m_localPlayer,
                                     Rune = MagiaEnchant.RuneOf(item) }
                      : null;
        }

        /// <summary>
        /// Closes the group; a later hit with no open group makes Queue call Begin for a new one.
        /// </summary>
        internal static void End() => Current = null;

        /// <summary>Reconnect a delayed projectile to the same signed offer.</summary>
        internal static void ProjectileHit(Projectile projectile, ItemDrop.ItemData item)
        {
            // A projectile already bound to a group for the same item resumes that group, so all
            // its hits share one payment and one budget.
            if (Shots.TryGetValue(projectile, out Shot active) && active.Group.Item == item)
            {
                Current = active.Group;
                return;
            }
            Begin(item);
            // ConditionalWeakTable.Add throws on an existing key, hence the Remove first.
            if (Current != null) { Shots.Remove(projectile); Shots.Add(projectile, new Shot { Group = Current }); }
        }
        private sealed class Shot { internal Budget Group; }
        /// <summary>
        /// Maps projectiles to their hit group without keeping them alive; an entry goes away when
        /// its projectile is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<Projectile, Shot> Shots
            = new ConditionalWeakTable<Projectile, Shot>();

        /// <summary>
        /// Client record of one sent ask, found by token and checked against the receipt's victim,
        /// actor and sender.
        /// </summary>
        private sealed class Pending
        {
            internal long Token;
            internal long Owner;
            internal ZDOID Victim;
            internal ZDOID Actor;
            internal Budget Group;
            internal Character Target;
            internal HitData Hit;
            /// <summary>
            /// Unscaled time 5 s after sending; once it passes, Tick finishes the hit as
            /// unanswered.
            /// </summary>
            internal float Until;
        }

        /// <summary>Projectile setup may run remotely; only local attacks create DOT groups.</summary>
        private static void ProjectileSetup(Projectile __instance, Character __0)
        {
            // __0 is Setup's first argument; a projectile is bound to the open group only when
            // that argument is the local player.
            if (Current == null || __0 != Player.m_localPlayer) return;
            Shots.Remove(__instance);
            Shots.Add(__instance, new Shot { Group = Current });
        }

        internal static bool HooksReady { get; private set; }
        /// <summary>
        /// The prefix runs first and the postfix runs last, so the health snapshot brackets other
        /// patches; HooksReady is set only if every step succeeds.
        /// </summary>
        internal static void Apply(Harmony h)
        {
            try
            {
                h.Patch(AccessTools.Method(typeof(Character), "RPC_Damage"),
                        prefix: new HarmonyMethod(typeof(MagiaWoundRecovery), nameof(OwnerBefore))
                        { priority = Priority.First },
                        postfix: new HarmonyMethod(typeof(MagiaWoundRecovery), nameof(OwnerAfter))
                        { priority = Priority.Last });
                h.Patch(AccessTools.Method(typeof(Projectile), "Setup"),
                        postfix: new HarmonyMethod(typeof(MagiaWoundRecovery), nameof(ProjectileSetup)));
                // DontDestroyOnLoad keeps the driver, and therefore Tick, alive across scene
                // loads.
                var host = new GameObject("MR_WoundRecovery");
                UnityEngine.Object.DontDestroyOnLoad(host);
                host.AddComponent<MagiaWoundRecoveryDriver>();
                HooksReady = true;
            }
            catch (Exception e) { MagiaLog.Site(nameof(MagiaWoundRecovery) + "." + nameof(Apply), e); }
        }

        private static void EnsureRpc()
        {
            if (ZRoutedRpc.instance == null || s_rpc == ZRoutedRpc.instance) return;
            // Prepared entries belong to the previous RPC instance, so they are dropped before
            // registering again.
            PreparedHits.Clear();
            ZRoutedRpc.instance.Register<ZPackage>(Ask, Prepare);
            ZRoutedRpc.instance.Register<ZPackage>(Ack, Receive);
            s_rpc = ZRoutedRpc.instance;
        }

        internal static void Tick()
        {
            try
            {
                EnsureRpc();
                var now = Player.m_localPlayer;
                // A new or missing local player finishes every pending hit, which refunds unworked
                // groups, and closes the open group.
                if (now != s_player)
                {
                    foreach (var p in PendingHits.Values) Finish(p);
                    PendingHits.Clear(); Current = null; s_player = now;
                }
                // Expiry runs at most once every 0.25 s of unscaled time.
                if (Time.unscaledTime < s_sweep) return;
                s_sweep = Time.unscaledTime + 0.25f;
                Expired.Clear();
                foreach (var pair in PendingHits)
                    if (Time.unscaledTime >= pair.Value.Until || !MagiaEnchantReactions.On) Expired.Add(pair.Key);
                foreach (long key in Expired)
                {
                    var p = PendingHits[key]; PendingHits.Remove(key); Finish(p);
                }
                // The loop runs backwards so RemoveAt does not skip entries.
                for (int i = PreparedHits.Count - 1; i >= 0; i--)
                    if (Time.unscaledTime >= PreparedHits[i].Until) PreparedHits.RemoveAt(i);
            }
            catch (Exception e) { MagiaLog.Site(nameof(MagiaWoundRecovery) + "." + nameof(Tick), e); }
        }

        /// <summary>Client hit path only; owner return adds nothing.</summary>
        internal static void Queue(Player player, Character victim, ItemDrop.ItemData item, HitData hit)
        {
            Tick();
            // Only the living local player, still holding the item, with fewer than 256 pending
            // hits, may queue a hit.
            if (!MagiaEnchantReactions.On || player == null || player != Player.m_localPlayer
                || player.IsDead() || PendingHits.Count >= 256
                || !IsRecovery(MagiaEnchant.RuneOf(item))
                || !player.GetInventory().ContainsItem(item)) return;
            var targetView = victim.GetComponent<ZNetView>();
            var playerView = player.GetComponent<ZNetView>();
            // Sending an ask needs both network views, ownership of the player object and
            // registered RPCs.
            if (targetView == null || !targetView.IsValid() || playerView == null
                || !playerView.IsValid() || !playerView.IsOwner() || s_rpc == null) return;
            // Prepare rejects non-finite points as well; checking here avoids paying charge for a
            // hit that could never match.
            if (!Finite(hit.m_point)) return;
            var group = Current;
            // A hit made with an item other than the open group's starts a new group.
            if (group == null || group.Item != item) { Begin(item); group = Current; }
            if (group == null) return;
            // Rune 17 groups stop at 8 credited and others stop at 6. Rune 21 needs charge above
            // 0.5 before payment and above 0 after it; for example, charge 0.5 with no payment yet
            // skips the hit.
            float budget = group.Rune == 17 ? 8f : 6f;
            if (group.Used >= budget || (group.Rune == 21
                                         && MagiaEnchant.ChargeOf(item) <= (group.Paid ? 0f : 0.5f))) return;
            // The group's first accepted hit pays 0.5 charge if WeaponReady allows it; later hits
            // in the group ride on that payment.
            if (!group.Paid)
            {
                if (!MagiaEnchant.WeaponReady(item)) return;
                MagiaEnchant.SetCharge(item, MagiaEnchant.ChargeOf(item) - 0.5f);
                group.Paid = true;
            }

            long token = ++s_token;
            var pending = new Pending { Token = token, Owner = targetView.GetZDO().GetOwner(),
                                        Victim = targetView.GetZDO().m_uid,
                                        Actor = playerView.GetZDO().m_uid, Group = group,
                                        Target = victim,
                                        Hit = new HitData { m_ranged = hit.m_ranged, m_skill = hit.m_skill },
                                        Until = Time.unscaledTime + 5f };
            // Waiting is raised before sending so that the catch path's Finish keeps it balanced.
            group.Waiting++;
            PendingHits[token] = pending;
            try
            {
                // The write order must match Prepare's reads: token, victim, actor, skill as int,
                // point, ranged.
                var pkg = new ZPackage();
                pkg.Write(token); pkg.Write(pending.Victim);
                pkg.Write(pending.Actor); pkg.Write((int)hit.m_skill);
                pkg.Write(hit.m_point); pkg.Write(hit.m_ranged);
                // When this client owns the victim, Prepare runs directly on a copy of the bytes
                // instead of a routed call.
                if (pending.Owner == ZNet.GetUID()) Prepare(ZNet.GetUID(), new ZPackage(pkg.GetArray()));
                else s_rpc.InvokeRoutedRPC(pending.Owner, Ask, pkg);
            }
            catch (Exception e) { PendingHits.Remove(token); Finish(pending);
                MagiaLog.Site(nameof(MagiaWoundRecovery) + "." + nameof(Queue), e); }
        }
        private static bool Finite(Vector3 p)
            => MagiaItemEnergyRules.Finite(p.x) && MagiaItemEnergyRules.Finite(p.y)
            && MagiaItemEnergyRules.Finite(p.z);

        /// <summary>Bounds server-side preparation before vanilla RPC_Damage.</summary>
        internal sealed class Prepared
        {
            internal long Sender;
            internal long Token;
            internal ZDOID Victim;
            internal ZDOID Actor;
            internal int Skill;
            internal bool Ranged;
            internal Vector3 Point;
            /// <summary>
            /// Entries are ignored by OwnerBefore after this time and removed by Tick.
            /// </summary>
            internal float Until;
            /// <summary>
            /// Victim health captured by OwnerBefore just before the vanilla damage runs.
            /// </summary>
            internal float Health;
            internal Character Character;
        }

        /// <summary>
        /// Runs on the victim's owner: it validates an ask and stores it until the matching
        /// RPC_Damage arrives.
        /// </summary>
        internal static void Prepare(long sender, ZPackage pkg)
        {
            try
            {
                if (!MagiaEnchantReactions.On || sender == 0L
                    || PreparedHits.Count >= 256 || ZNetScene.instance == null) return;
                long token = pkg.ReadLong();
                var victim = pkg.ReadZDOID(); var actor = pkg.ReadZDOID();
                int skill = pkg.ReadInt(); var point = pkg.ReadVector3();
                bool ranged = pkg.ReadBool();
                // The reads follow Queue's write order; a token of 0 or less and non-finite points
                // are rejected.
                if (token <= 0 || !Finite(point)) return;
                var actorObj = ZNetScene.instance.FindInstance(actor);
                var victimObj = ZNetScene.instance.FindInstance(victim);
                var actorView = actorObj != null ? actorObj.GetComponent<ZNetView>() : null;
                var victimView = victimObj != null ? victimObj.GetComponent<ZNetView>() : null;
                var player = actorObj != null ? actorObj.GetComponent<Player>() : null;
                var target = victimObj != null ? victimObj.GetComponent<Character>() : null;
                // Only living, untamed non-player targets owned here qualify, and the actor
                // object's ZDO must be owned by the sender.
                if (player == null || target == null || target is Player
                    || target.IsTamed() || target.IsDead()
                    || actorView == null || !actorView.IsValid()
                    || actorView.GetZDO().GetOwner() != sender
                    || victimView == null || !victimView.IsValid()
                    || !victimView.IsOwner()) return;
                // A repeated token from the same sender is ignored, and each sender may hold at
                // most 64 entries.
                int bySender = 0;
                foreach (var old in PreparedHits)
                    if (old.Sender == sender) { if (old.Token == token) return; bySender++; }
                if (bySender >= 64) return;
                PreparedHits.Add(new Prepared { Sender = sender, Token = token, Victim = victim,
                                                 Actor = actor, Skill = skill, Point = point, Ranged = ranged,
                                                 Until = Time.unscaledTime + 5f, Character = target });
            }
            catch (Exception e) { MagiaLog.Site(nameof(MagiaWoundRecovery) + "." + nameof(Prepare), e); }
        }

        /// <summary>
        /// Harmony prefix on the owner's RPC_Damage: claims the first prepared entry that matches
        /// this hit and hands it to OwnerAfter through __state.
        /// </summary>
        internal static void OwnerBefore(Character __instance, long sender, HitData hit,
                                         out Prepared __state)
        {
            __state = null;
            try
            {
                // Only PlayerHit hits with a Player attacker are considered, on a victim owned
                // here and sent by the attacker object's owner.
                if (!MagiaEnchantReactions.On || hit == null
                    || hit.m_hitType != HitData.HitType.PlayerHit
                    || !(hit.GetAttacker() is Player player)) return;
                var victimView = __instance.GetComponent<ZNetView>();
                var playerView = player.GetComponent<ZNetView>();
                if (victimView == null || !victimView.IsValid() || !victimView.IsOwner()
                    || playerView == null || !playerView.IsValid()
                    || playerView.GetZDO().GetOwner() != sender) return;
                for (int i = 0; i < PreparedHits.Count; i++)
                {
                    var p = PreparedHits[i];
                    // An entry matches on sender, victim instance, actor, skill, ranged flag and a
                    // point within 0.01 units (squared distance 0.0001), and only while it is
                    // still within its time.
                    if (p.Sender != sender || p.Character != __instance
                        || p.Actor != playerView.GetZDO().m_uid
                        || p.Skill != (int)hit.m_skill || p.Ranged != hit.m_ranged
                        || (p.Point - hit.m_point).sqrMagnitude > 0.0001f
                        || Time.unscaledTime >= p.Until) continue;
                    // Removing the entry makes each ask usable for a single damage call; health is
                    // recorded before the vanilla damage applies.
                    PreparedHits.RemoveAt(i); p.Health = __instance.GetHealth(); __state = p; break;
                }
            }
            catch (Exception e) { MagiaLog.Site(nameof(MagiaWoundRecovery) + "." + nameof(OwnerBefore), e); }
        }

        /// <summary>
        /// Harmony postfix: Wound turns the recorded and current health into a wound value, which
        /// is returned to the sender.
        /// </summary>
        internal static void OwnerAfter(Character __instance, Prepared __state)
        {
            if (__state == null) return;
            try
            {
                float wound = MagiaEnchantReactionRules.Wound(__state.Health, __instance.GetHealth());
                // The write order matches Receive's reads: token, victim, actor, wound.
                var pkg = new ZPackage();
                pkg.Write(__state.Token); pkg.Write(__state.Victim);
                pkg.Write(__state.Actor); pkg.Write(wound);
                // A local sender gets Receive directly, with a copy of the bytes.
                if (__state.Sender == ZNet.GetUID()) Receive(ZNet.GetUID(), new ZPackage(pkg.GetArray()));
                else ZRoutedRpc.instance?.InvokeRoutedRPC(__state.Sender, Ack, pkg);
            }
            catch (Exception e) { MagiaLog.Site(nameof(MagiaWoundRecovery) + "." + nameof(OwnerAfter), e); }
        }

        /// <summary>Credit exact accepted wound to the current signed group.</summary>
        internal static void Receive(long sender, ZPackage pkg)
        {
            try
            {
                long token = pkg.ReadLong(); var victim = pkg.ReadZDOID();
                var actor = pkg.ReadZDOID(); float wound = pkg.ReadSingle();
                // A receipt must match a pending token, carry a finite non-negative wound and pass
                // Receipt's checks of sender, time and ids.
                if (!PendingHits.TryGetValue(token, out Pending pending)
                    || !MagiaItemEnergyRules.Finite(wound) || wound < 0f
                    || !MagiaEnchantReactionRules.Receipt(sender, pending.Owner,
                        Time.unscaledTime < pending.Until, victim == pending.Victim,
                        actor == pending.Actor)) return;
                // The entry is removed before delivery, so a repeated receipt finds nothing.
                PendingHits.Remove(token);
                try
                {
                    // The finally block runs Finish even if Deliver throws, keeping Waiting
                    // balanced.
                    if (MagiaEnchantReactions.On) Deliver(pending, wound);
                }
                finally { Finish(pending); }
            }
            catch (Exception e) { MagiaLog.Site(nameof(MagiaWoundRecovery) + "." + nameof(Receive), e); }
        }

        /// <summary>Apply only the puny receipt; exhaustion stays with the item.</summary>
        private static void Deliver(Pending pending, float wound)
        {
            var group = pending.Group;
            var player = group.Player;
            // The receipt can arrive late, so the player, the item and its rune are checked again.
            if (player == null || player != Player.m_localPlayer || player.IsDead()
                || !player.GetInventory().ContainsItem(group.Item)
                || MagiaEnchant.RuneOf(group.Item) != group.Rune) return;
            if (group.Rune == 17)
            {
                // Rune 17 heals a Portion at rate 0.10 against the 8 cap. While Heal25 is active,
                // the missing-health cap is divided by 1.25; for example, 10 missing health allows
                // at most 8.
                float puny = MagiaEnchantReactionRules.Portion(wound, 0.10f, 8f, group.Used);
                float healFactor = MagiaAmuletPassive.Eff(MagiaAmuletPassive.Fx.Heal25) ? 1.25f : 1f;
                puny = Mathf.Min(puny, Mathf.Max(0f, player.GetMaxHealth() - player.GetHealth())
                                        / healFactor);
                // Heals of 0.05 or less are skipped and do not mark the group as worked.
                if (puny <= 0.05f) return;
                player.Heal(puny, true);
                group.Used += puny; group.Worked = true;
                return;
            }
            // Other recovery runes take a Portion at rate 0.15 against the 6 cap, which
            // AvailableGift then limits by the item's charge.
            float puny2 = MagiaEnchantReactionRules.Portion(wound, 0.15f, 6f, group.Used);
            float charge = MagiaEnchant.ChargeOf(group.Item);
            puny2 = MagiaEnchantReactionRules.AvailableGift(puny2, charge);
            if (puny2 <= 0.01f) return;
            // Only the amount FeedOtherWornConserved returns counts toward Used and Worked.
            float worn = MagiaEnchantPolicy.FeedOtherWornConserved(player, group.Item, puny2);
            group.Used += worn; group.Worked |= worn > 0f;
        }

        /// <summary>
        /// Resolves one pending hit. When the last hit of a paid group resolves with nothing
        /// credited, the 0.5 charge goes back to the item if it still has the group's rune, and
        /// Paid is cleared.
        /// </summary>
        private static void Finish(Pending pending)
        {
            var group = pending.Group;
            group.Waiting = Math.Max(0, group.Waiting - 1);
            if (group.Waiting != 0 || group.Worked || !group.Paid) return;
            if (MagiaEnchant.RuneOf(group.Item) == group.Rune)
                MagiaEnchant.SetCharge(group.Item, MagiaEnchant.ChargeOf(group.Item) + 0.5f);
            group.Paid = false;
        }
    }

    /// <summary>
    /// Calls Tick every frame, so RPC registration, expiry and player-change resets run even when
    /// no hits happen.
    /// </summary>
    internal class MagiaWoundRecoveryDriver : MonoBehaviour
    {
        private void Update() => MagiaWoundRecovery.Tick();
    }
}

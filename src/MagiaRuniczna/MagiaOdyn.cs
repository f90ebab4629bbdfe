/*
 * Runs a shared quest for co-op play, built on Harmony hooks into Valheim. Game events on each
 * client (kills, hits, eating, teleports, attacks, blocks, deaths, item use) become progress
 * reports or condition breaks for the one active quest. That quest's state is an encoded server
 * global key, and each client keeps a decoded copy in s_state. All ops travel over a single routed
 * RPC whose first int picks the case. On the server, Receive and ServerTick read a fresh
 * OdynState, change it through MagiaOdynRules and write it back; clients only reread it through
 * RefreshState. Apply must run once to install the patches, and Tick must run every frame: it
 * registers the RPC, drives the server loop and the client checks, and posts the HUD line.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;

namespace MagiaRuniczna
{
    internal static class MagiaOdyn
    {
        /// <summary>
        /// One RPC name serves registration and every send. Each package begins with an op int that
        /// Receive switches on, so every writer and reader must agree on the field order after it.
        /// </summary>
        internal const string Rpc = "MR_Odyn";
        /// <summary>
        /// ZDO int key on a stone. GetInt falls back to SiteStone, so an unmarked stone reads as a
        /// plain stone. Only SiteLinked stones are accepted by OpStart and by the pentagram search.
        /// </summary>
        internal const string ZSite = "mr_od_l";
        /// <summary>
        /// Player custom-data key holding per-biome stay counters. Stay adds one each second, and
        /// AllowedMask reads them back.
        /// </summary>
        internal const string StayKey = "mr_odyn_pobyt";
        internal const int SiteStone = 1, SiteLinked = 2;

        // ===== Warstwa RPC co-op =====
        private const int OpStart = 1, OpProgress = 2, OpFail = 3, OpClaim = 4, OpAbort = 5,
            OpOffer = 6, OpJoin = 7, OpLeave = 8, OpGrant = 10, OpNotice = 11, OpStorm = 12,
            OpOfferBack = 13, OpKilled = 14, OpEvent = 15, OpGrantAck = 16;
        /// <summary>
        /// The only event id sent with OpEvent; OnEvent ignores any other value.
        /// </summary>
        private const int EvBackstab = 1;
        // ZRoutedRpc, w którym zarejestrowano RPC.
        private static ZRoutedRpc s_reg;

        /// <summary>
        /// Next-run times compared with Time.time: the server loop every 1 s, slow checks every
        /// 0.25 s, biome stay every 1 s, and the end of the current notice.
        /// </summary>
        private static float s_serverAt, s_slowAt, s_stayAt, s_noticeUntil;
        /// <summary>
        /// Ship position at the previous slow tick; it is used only while s_hadShip is true.
        /// </summary>
        private static Vector3 s_lastShipPos;
        /// <summary>
        /// False after any tick without a controlled ship, so the next sample starts a new segment
        /// instead of adding the gap crossed meanwhile.
        /// </summary>
        private static bool s_hadShip;
        /// <summary>
        /// Sailed metres not yet reported; only the whole-metre part is sent and the fraction
        /// carries over.
        /// </summary>
        private static float s_sailAcc;
        /// <summary>
        /// While true, NoteActiveMagic does nothing, so a caller can set it around a call that must
        /// not count as using magic.
        /// </summary>
        internal static bool SuppressMagic;
        /// <summary>
        /// True while an Odyn line is posted to MagiaLowStatusHud, so the line is cleared only once
        /// when the text goes empty.
        /// </summary>
        private static bool s_hudShown;
        /// <summary>
        /// Next HUD text refresh; Notice and a change in form-bar visibility set it to 0 to force
        /// an immediate refresh.
        /// </summary>
        private static float s_hudAt;
        /// <summary>
        /// Last seen value of FormBarVisible, used to notice when the bar is shown or hidden.
        /// </summary>
        private static bool s_hudForm;
        /// <summary>
        /// Earliest time of the next search for a lost pentagram; each attempt pushes it 10 s
        /// ahead.
        /// </summary>
        private static float s_pentScanAt;
        /// <summary>
        /// Failed search attempts in a row; it resets when the stone ZDO is present or is found
        /// again.
        /// </summary>
        private static int s_pentScanTries;
        /// <summary>
        /// Shown under the stone's name by PostStoneHover while a pentagram covers that stone.
        /// </summary>
        internal const string StoneHoverLine = "Kamień Odyna: runy milczą, póki trwa pentagram – mów z Huginem.";

        /// <summary>
        /// Cached decode of the global key. It can lag the server by up to one RefreshState call,
        /// so hooks that must be current call RefreshState first.
        /// </summary>
        internal static OdynState State => s_state;
        /// <summary>
        /// Network time in whole seconds, or 0 without ZNet. Cooldowns, join windows and claims
        /// compared on the server all use this clock.
        /// </summary>
        internal static long Now => ZNet.instance != null ? (long)ZNet.instance.GetTimeSeconds() : 0;
        /// <summary>
        /// Checks the vanilla global key for the first boss; OpStart refuses to start any quest
        /// until it is set.
        /// </summary>
        internal static bool Eikthyr => ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey("defeated_eikthyr");
        internal static int Tier
        {
            get
            {
                var zs = ZoneSystem.instance;
                // MagiaOdynRules derives the tier from the global keys it queries through the
                // lambda; without a ZoneSystem the tier is 0.
                return zs == null ? 0 : MagiaOdynRules.Tier(k => zs.GetGlobalKey(k));
            }
        }

        // ------------------------------------------------------------------
        // Zdarzenia
        // ------------------------------------------------------------------
        internal static void Apply(Harmony h)
        {
            // Every hook goes through Patch, so a game method that cannot be found only logs a
            // warning and skips that one hook, and the rest still install.
            Patch(h, typeof(Character), "OnDeath", postfix: "PostCharDeath");
            Patch(h, typeof(Player), "OnDeath", postfix: "PostPlayerDeath");
            Patch(h, typeof(Character), "ApplyDamage", postfix: "PostDamage");
            Patch(h, typeof(Player), "EatFood", postfix: "PostEat");
            Patch(h, typeof(Player), "TeleportTo", postfix: "PostTeleport");
            Patch(h, typeof(Humanoid), "StartAttack", postfix: "PostAttack");
            // The prefix can take over consumption of Odyn reward scrolls; the postfix breaks
            // condition 13 for other consumed non-food items.
            Patch(h, typeof(Player), "ConsumeItem", prefix: "PreConsume", postfix: "PostConsume");
            // Installs the trial hooks: damage, blocking, tombstone, pickup and rune stone
            // patches.
            ApplyTrials(h);
            MagiaOdynScrolls.Apply(h);
        }

        /// <summary>
        /// Finds the method declared directly on type t (not inherited) and looks up the handlers
        /// by name as static methods of MagiaOdyn. Any exception is logged under the method name
        /// and does not stop the other patches.
        /// </summary>
        private static void Patch(Harmony h, Type t, string name, string prefix = null, string postfix = null)
        {
            try
            {
                var m = AccessTools.DeclaredMethod(t, name);
                // MagiaLog.Once is keyed by the method name, so a missing method warns a single
                // time per name.
                if (m == null) { MagiaLog.Once("odyn.patch." + name, "[Sieć Odyna] brak metody " + t.Name + "." + name, BepInEx.Logging.LogLevel.Warning); return; }
                h.Patch(m,
                    prefix != null ? new HarmonyMethod(typeof(MagiaOdyn), prefix) : null,
                    postfix != null ? new HarmonyMethod(typeof(MagiaOdyn), postfix) : null);
            }
            catch (Exception e) { MagiaLog.Site("MagiaOdyn.Patch." + name, e); }
        }

        /// <summary>
        /// Runs wherever a character's OnDeath runs. For a non-player victim killed during an
        /// active quest, it sends the kill details to the peer that owns the attacking player's
        /// ZDO, and that peer scores the kill in OnKilled.
        /// </summary>
        private static void PostCharDeath(Character __instance)
        {
            try
            {
                if (__instance == null || __instance.IsPlayer()) return;
                // Refreshes the cache first, because this hook can fire before this frame's Tick
                // has read the current phase.
                RefreshState();
                if (s_state.Phase != 1) return;
                // Reads the private Character.m_lastHit through the field accessor; with no
                // recorded hit or no player attacker, nobody gets credit.
                HitData hit = s_lastHit(__instance);
                if (hit == null) return;
                Player attacker = hit.GetAttacker() as Player;
                if (attacker == null) return;
                ZNetView attackerNv = attacker.GetComponent<ZNetView>();
                if (attackerNv == null || !attackerNv.IsValid()) return;
                // The owner of the attacker's ZDO is the session id of the peer controlling that
                // player, and it becomes the RPC target.
                var owner = attackerNv.GetZDO().GetOwner();
                // The victim's biome at its death position, or 0 when the world generator is
                // missing.
                int biome = WorldGenerator.instance != null
                    ? (int)WorldGenerator.instance.GetBiome(__instance.transform.position) : 0;
                // Packs the damage types present in the killing hit into bits: fire 1, frost 2,
                // poison 4, lightning 8, spirit 16. For example, a hit with fire and poison damage
                // gives 1 | 4 = 5.
                int dmg = (hit.m_damage.m_fire > 0 ? 1 : 0)
                        | (hit.m_damage.m_frost > 0 ? 2 : 0)
                        | (hit.m_damage.m_poison > 0 ? 4 : 0)
                        | (hit.m_damage.m_lightning > 0 ? 8 : 0)
                        | (hit.m_damage.m_spirit > 0 ? 16 : 0);
                Humanoid victimHumanoid = __instance as Humanoid;
                ItemDrop.ItemData victimWeapon = victimHumanoid != null ? victimHumanoid.GetCurrentWeapon() : null;
                // Skill of the victim's current weapon, or 0 when it has none; OnKilled passes it
                // to MatchSameWeapon.
                int vskill = victimWeapon != null && victimWeapon.m_shared != null ? (int)victimWeapon.m_shared.m_skillType : 0;
                string prefab = PrefabName(__instance.gameObject);
                int level = __instance.GetLevel();
                bool tamed = __instance.IsTamed();
                // The quest seq travels with the report, so a receiver working on a newer quest
                // drops a kill from an older one.
                int seq = s_state.Seq;
                ZDOID vid = __instance.GetZDOID();
                // The write order here must match both the reader in Receive and the field
                // skipping in OwnerReportOk.
                ToPeer(owner, OpKilled, w => { w.Write(seq); w.Write(prefab); w.Write(level);
                    w.Write(biome); w.Write((int)hit.m_skill); w.Write(dmg); w.Write(tamed);
                    w.Write(vskill); w.Write(vid); });       // ZDOID ofiary do przypisania zdarzeń
            }
            catch (Exception e) { MagiaLog.Site("MagiaOdyn.PostCharDeath", e); }
        }

        /// <summary>
        /// Only the local player's death counts. Break(8) runs before OnLocalDeath, so a quest that
        /// forbids dying fails before respawn grace is set up.
        /// </summary>
        private static void PostPlayerDeath(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            Break(8);
            try { OnLocalDeath(__instance); } catch (Exception e) { MagiaLog.Site("MagiaOdyn.PostPlayerDeath", e); }
        }

        /// <summary>
        /// Only the local player's own hits matter, and only while condition 1 is part of the
        /// quest.
        /// </summary>
        private static void PostDamage(Character __instance, HitData hit)
        {
            if (__instance == null || __instance != Player.m_localPlayer
                || hit == null || !Has(s_state, 1)) return;
            try
            {
                // MagiaOdynRules decides from the hit type, whether there was an attacker and the
                // total damage.
                if (MagiaOdynRules.DamageBreaks((int)hit.m_hitType, hit.GetAttacker() != null, hit.GetTotalDamage()))
                    Break(1);
            }
            catch (Exception e) { MagiaLog.Site("MagiaOdyn.PostDamage", e); }
        }

        /// <summary>
        /// Runs only after the game accepted the food (__result true). Break(3) goes first, then
        /// OnLocalEat counts distinct foods for EatDistinct quests.
        /// </summary>
        private static void PostEat(Player __instance, ItemDrop.ItemData item, bool __result)
        {
            if (!__result || __instance != Player.m_localPlayer) return;
            Break(3);
            try { OnLocalEat(item); } catch (Exception e) { MagiaLog.Site("MagiaOdyn.PostEat", e); }
        }

        /// <summary>
        /// MagiaOdynRules decides from the teleport result and its distance flag; only the local
        /// player's teleports count.
        /// </summary>
        private static void PostTeleport(Player __instance, bool __result, bool distantTeleport)
        {
            if (MagiaOdynRules.TeleportBreaks(__result, distantTeleport) && __instance == Player.m_localPlayer)
                Break(4);
        }

        /// <summary>
        /// Entry point for other code when the local player uses magic; Break still checks that
        /// condition 5 is active for this participant.
        /// </summary>
        internal static void NoteActiveMagic()
        {
            if (!SuppressMagic) Break(5);
        }

        // Atak bronią magiczną zrywa warunek bez magii; warunek jednej broni śledzi użytą broń.
        private static void PostAttack(Humanoid __instance, bool __result)
        {
            // Ignores failed attacks, other characters and any phase other than an active quest.
            if (!__result || __instance == null || __instance != Player.m_localPlayer || s_state.Phase != 1) return;
            try
            {
                ItemDrop.ItemData weapon = __instance.GetCurrentWeapon();
                // Swinging a weapon that uses the Elemental or Blood Magic skill counts as magic
                // use, but only when condition 5 is set.
                if (Has(s_state, 5) && weapon != null && weapon.m_shared != null
                    && (weapon.m_shared.m_skillType == Skills.SkillType.ElementalMagic
                    || weapon.m_shared.m_skillType == Skills.SkillType.BloodMagic))
                    NoteActiveMagic();
                // Under condition 17, OneWeapon stores the first weapon used and breaks on any
                // later weapon with a different name.
                if (Has(s_state, 17))
                    OneWeapon(WeaponName(weapon));
            }
            catch (Exception e) { MagiaLog.Site("MagiaOdyn.PostAttack", e); }
        }

        // Zwoje nagród Odyna: odczyt zamiast zwykłego spożycia.
        private static bool PreConsume(Player __instance, Inventory inventory, ItemDrop.ItemData item, ref bool __result)
        {
            try
            {
                // Any item that is not a reward scroll, or any other player, falls through to
                // vanilla consumption by returning true.
                if (__instance != Player.m_localPlayer || item == null || item.m_dropPrefab == null) return true;
                // RewardOfItem maps a prefab name to a reward region id, and 0 means the item is
                // not an Odyn scroll.
                int regionOdyn = MagiaOdynRules.RewardOfItem(item.m_dropPrefab.name);
                if (regionOdyn == 0) return true;
                OdynReward ook = MagiaOdynRules.Reward(regionOdyn);
                // When MagiaScrollRead.Begin accepts the read, this call reports no consumption
                // and leaves the item to that reader. Otherwise the scroll is used at once, and
                // one item is removed only if Use succeeded.
                if (MagiaScrollRead.Begin(__instance, inventory, item, regionOdyn, ook != null ? "Zwój Odyna: " + ook.Name : "Zwój Odyna"))
                {
                    __result = false;
                    return false;
                }
                __result = MagiaOdynScrolls.Use(__instance, regionOdyn);
                if (__result && inventory != null) inventory.RemoveOneItem(item);
                return false;
            }
            catch (Exception e) { MagiaLog.Site("MagiaOdyn.PreConsume", e); return true; }
        }

        /// <summary>
        /// Runs after a successful use by the local player. Food items and Odyn scrolls are exempt;
        /// any other consumed item breaks condition 13.
        /// </summary>
        private static void PostConsume(Player __instance, ItemDrop.ItemData item, bool __result)
        {
            if (!__result || __instance != Player.m_localPlayer || item == null) return;
            if (item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f) return;
            if (item.m_dropPrefab != null && MagiaOdynRules.RewardOfItem(item.m_dropPrefab.name) != 0) return;
            Break(13);
        }

        /// <summary>
        /// Strips Unity's "(Clone)" suffix and anything after it, then trims; "Boar(Clone)" becomes
        /// "Boar", and a null object gives "".
        /// </summary>
        internal static string PrefabName(GameObject go)
        {
            if (go == null) return "";
            var n = go.name;
            int i = n.IndexOf("(Clone)", StringComparison.Ordinal);
            return (i < 0 ? n : n.Substring(0, i)).Trim();
        }

        // ------------------------------------------------------------------
        // RPC
        // ------------------------------------------------------------------
        private static void EnsureRpc()
        {
            // Registers the handler again whenever the ZRoutedRpc instance differs from the one
            // recorded, so a new session gets the handler while repeated Ticks do not register it
            // twice.
            var r = ZRoutedRpc.instance;               // rejestracja jednorazowa per ZRoutedRpc
            if (r == null || r == s_reg) return;
            s_reg = r;
            try { r.Register<ZPackage>(Rpc, Receive); }
            catch (Exception e) { MagiaLog.Site("MagiaOdyn.Register", e); }
        }

        /// <summary>
        /// InvokeRoutedRPC without a target peer routes to the server; nothing is sent when there
        /// is no routed RPC instance.
        /// </summary>
        private static void ToServer(int op, Action<ZPackage> fill)
        {
            var r = ZRoutedRpc.instance;               // klient → serwer
            if (r == null) return;
            var p = new ZPackage();
            p.Write(op);
            if (fill != null) fill(p);
            r.InvokeRoutedRPC(Rpc, p);
        }

        /// <summary>
        /// With peer 0L, ZRoutedRpc delivers to everybody, including the sender itself; Broadcast
        /// and SendStorm rely on this.
        /// </summary>
        private static void ToPeer(long peer, int op, Action<ZPackage> fill)
        {
            var r = ZRoutedRpc.instance;
            if (r == null) return;
            var p = new ZPackage();
            p.Write(op);
            if (fill != null) fill(p);
            r.InvokeRoutedRPC(peer, Rpc, p);
        }

        /// <summary>
        /// Player id, not network session id; it is 0 when no local player exists.
        /// </summary>
        internal static long MyId
        {
            get { var p = Player.m_localPlayer; return p != null ? p.GetPlayerID() : 0L; }
        }

        internal static void SendProgress(int seq, int amount)
        {
            // Each Send* helper captures the id before building the package and writes it last.
            // The server does not trust it, because Who resolves the real player id from the
            // sender.
            long me = MyId;
            ToServer(OpProgress, w => { w.Write(seq); w.Write(amount); w.Write(me); });
        }

        internal static void SendFail(int seq, int reason)
        {
            long me = MyId;
            ToServer(OpFail, w => { w.Write(seq); w.Write(reason); w.Write(me); });
        }

        internal static void SendClaim(int seq)
        {
            long me = MyId;
            ToServer(OpClaim, w => { w.Write(seq); w.Write(me); });
        }

        internal static void SendAbort(int seq)
        {
            long me = MyId;
            ToServer(OpAbort, w => { w.Write(seq); w.Write(me); });
        }

        internal static void SendJoin(int seq)
        {
            long me = MyId;
            ToServer(OpJoin, w => { w.Write(seq); w.Write(me); });
        }

        internal static void SendLeave(int seq)
        {
            long me = MyId;
            ToServer(OpLeave, w => { w.Write(seq); w.Write(me); });
        }

        /// <summary>
        /// Layout: six offer ints, the stone ZDOID split into user and id, the x and z position,
        /// and the player id. The OpStart reader consumes exactly this order.
        /// </summary>
        internal static void SendStart(OdynOffer o, ZDOID site, long px, long pz)
        {
            long me = MyId;
            ToServer(OpStart, w => { w.Write(o.Quest); w.Write(o.Need); w.Write(o.C1); w.Write(o.C2);
                w.Write(o.Reward); w.Write(o.Biome); w.Write(site.UserID); w.Write((long)site.ID); w.Write(px); w.Write(pz); w.Write(me); });
        }

        /// <summary>
        /// The member is the participant whose resources are offered, and the parts list is echoed
        /// back in the OpOfferBack receipt.
        /// </summary>
        internal static void SendOffer(int seq, int count, int msg, long member, List<OdynOfferPart> parts)
        {
            ToServer(OpOffer, w => { w.Write(seq); w.Write(count); w.Write(msg); w.Write(member); WriteParts(w, parts); });
        }

        private static void WriteParts(ZPackage p, List<OdynOfferPart> parts)
        {
            // A null list is written as count 0, so the reader always finds a count.
            int n = parts != null ? parts.Count : 0;
            p.Write(n);
            for (int i = 0; i < n; i++) { p.Write(parts[i].User); p.Write(parts[i].Id); p.Write(parts[i].Take); }
        }

        private static List<OdynOfferPart> ReadParts(ZPackage p)
        {
            // Caps the count at 64. With a larger count, only 64 triples are read and the rest of
            // the package is left unread.
            int n = Math.Min(p.ReadInt(), 64);                        // ograniczenie
            var list = new List<OdynOfferPart>(n);
            for (int i = 0; i < n; i++) list.Add(new OdynOfferPart { User = p.ReadLong(), Id = p.ReadUInt(), Take = p.ReadInt() });
            return list;
        }

        internal static void SendStorm(Vector3 at, int seconds)
        {
            // Only x and z are sent; receivers rebuild the storm centre at y 0.
            ToPeer(0L, OpStorm, w => { w.Write(at.x); w.Write(at.z); w.Write(seconds); });
        }

        // Nadawca operacji-komendy musi być serwerem (lokalnie sender==0).
        private static bool SenderIsServer(long sender)
        {
            var zn = ZNet.instance;
            if (zn == null) return false;
            // On the server itself, a locally invoked RPC arrives with sender 0 or with its own
            // session id; both count as the server.
            if (zn.IsServer()) return sender == 0L || sender == ZDOMan.GetSessionID();
            var sp = zn.GetServerPeer();                   // null gdy połączenie chwilowo zerwane
            // On a client, only the current server peer's uid matches; while the connection is
            // down there is no server peer, so nothing passes.
            return sp != null && sp.m_uid == sender;
        }

        private static void Receive(long sender, ZPackage pkg)
        {
            try
            {
                // The op is read first. Every case then reads its own fields in the order that the
                // matching sender wrote them.
                int op = pkg.ReadInt();
                bool srv = ZNet.instance != null && ZNet.instance.IsServer();
                // On clients, server-origin ops from a peer that is not the server are dropped,
                // and the warning is throttled to one every 5 s.
                if (!srv && MagiaOdynPeerAuthRules.IsServerOriginOp(op)
                    && !MagiaOdynPeerAuthRules.AcceptClientOp_NEW(op, SenderIsServer(sender)))
                {
                    MagiaLog.Throttled("odyn.peer", "Odyn772: drop op=" + op + " from non-server peer", 5f, BepInEx.Logging.LogLevel.Warning);
                    return;
                }
                // Kill reports go through OwnerReportOk, which can drop them before the switch
                // reads anything.
                if (MagiaOdynPeerAuthRules.IsOwnerReportOp(op) && !OwnerReportOk(op, sender, pkg)) return;
                switch (op)
                {
            // Cases above default run on any peer; default handles the ops that change quest
            // state, and only on the server.
            case OpGrant:                                  // serwer → członek
            {
                int gseq = pkg.ReadInt(), gr = pkg.ReadInt(), gt = pkg.ReadInt();
                var me = Player.m_localPlayer;
                string got = null;
                // mr_odyn_dar keeps the seqs already granted to this character; AddGot keeps at
                // most 8 of them.
                if (me != null) me.m_customData.TryGetValue("mr_odyn_dar", out got);
                long meAck = MyId;
                // A grant for a seq already received is only acknowledged again, so the server can
                // drop its queued flight without a second reward.
                if (MagiaOdynGrantRules.AlreadyGotList(got, gseq)) // retransmisja z kolejki serwera
                {
                    ToServer(OpGrantAck, w => { w.Write(gseq); w.Write(meAck); });
                    break;
                }
                // Without a local player, no ack is sent, so the flight stays stored on the
                // server.
                if (me == null) break;
                // The scroll and the development point are granted, and the seq is recorded before
                // the ack, so a repeated grant afterwards hits the already-received branch.
                MagiaOdynScrolls.Grant(me, gr, gseq, gt);
                MagiaOdynRozwoj.EarnPoint(me);
                me.m_customData["mr_odyn_dar"] = MagiaOdynGrantRules.AddGot(got, gseq, 8);
                ToServer(OpGrantAck, w => { w.Write(gseq); w.Write(meAck); });
                break;
            }
            case OpKilled:                                  // ofiara → właściciel: attacker = lokalny gracz
            {
                // Reads in the same order that PostCharDeath writes.
                int sq = pkg.ReadInt(); string pf = pkg.ReadString(); int lv = pkg.ReadInt();
                int bi = pkg.ReadInt(), sk = pkg.ReadInt(), dm = pkg.ReadInt(); bool tm = pkg.ReadBool();
                int vs = pkg.ReadInt();                    // umiejętność broni ofiary
                ZDOID vid = pkg.ReadZDOID();              // ZDOID ofiary (przypisanie zdarzeń)
                OnKilled(sq, pf, lv, bi, sk, dm, tm, vs, vid);
                break;
            }
            case OpEvent:                                   // właściciel → uczestnik (backstab)
            {
                // Sent by the victim's owner after a fresh backstab; OnEvent checks the seq and
                // the quest kind.
                int sq = pkg.ReadInt(), ev = pkg.ReadInt();
                OnEvent(sq, ev);
                break;
            }
            case OpNotice:
                // Shows the server's text for 7 s through Notice.
                Notice(pkg.ReadString(), 7f);
                break;
            case OpStorm:
            {
                float sx = pkg.ReadSingle(), sz = pkg.ReadSingle();
                int ss = pkg.ReadInt();
                // Starts the storm locally at the given point for the given number of seconds.
                MagiaOdynScrolls.Storm(new Vector3(sx, 0f, sz), ss);
                break;
            }
            case OpOfferBack:               // serwer → wszyscy: kwit przyjętej ofiary
            {
                int os = pkg.ReadInt(), ot = pkg.ReadInt(); long ops = pkg.ReadLong();
                var oparts = ReadParts(pkg);
                // The receipt goes to every peer; MagiaOdynSite.OfferBack handles msg, amount
                // taken, the sender's session and the parts.
                MagiaOdynSite.OfferBack(os, ot, ops, oparts);
                break;
            }
            default:
                // Clients stop here. The server reads a fresh state from the global key rather
                // than the cached s_state.
                if (!srv) break;                           // reszta: tylko autorytatywny serwer
                var s = Read();
                long now = Now;

                switch (op)
                {
                case OpStart:
                {
                    var o = new OdynOffer
                    {
                        Quest = pkg.ReadInt(), Need = pkg.ReadInt(), C1 = pkg.ReadInt(), C2 = pkg.ReadInt(),
                        Reward = pkg.ReadInt(), Biome = pkg.ReadInt()
                    };
                    long zu = pkg.ReadLong(); long zi = pkg.ReadLong();    // identyfikacja kamienia
                    long zx = pkg.ReadLong(), zz = pkg.ReadLong();         // pozycja podana przez klienta
                    // Looks the stone up by the ZDOID the client sent.
                    var z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(new ZDOID(zu, (uint)zi)) : null;
                    // A quest starts only at a stone marked SiteLinked, and only after the first
                    // boss is defeated; otherwise the sender gets a notice.
                    if (z == null || z.GetInt(ZSite, MagiaOdyn.SiteStone) != MagiaOdyn.SiteLinked || !Eikthyr)
                    {
                        ToPeer(sender, OpNotice, w => w.Write("Sieć Odyna: ten pentagram nie jest połączony."));
                        break;
                    }
                    // mr_gl_u is a millisecond value on the stone; dividing by 1000 gives seconds,
                    // so 1500000 becomes 1500 for MagiaOdynRules.Start.
                    long gate = z.GetLong("mr_gl_u", 0L) / 1000;
                    // The player id comes from the sender's character, not from the package; 0
                    // means no match, and the request is ignored.
                    long pid = Who(sender, pkg.ReadLong());
                    if (pid == 0) break;                               // bez zgodności peer↔gracz nie ma autorytetu
                    if (!MagiaOdynRules.Start(s, o, Tier, now, gate, zu, zi, zx, zz, pid))
                    {
                        // The refusal reason is picked in order: another quest running, then a
                        // cooldown showing the time left, otherwise a rejected choice.
                        string why = s.Phase != 0 ? "inne zadanie już trwa"
                            : now < s.Cooldown ? "sieć odpoczywa " + MagiaOdynRules.Clock(s.Cooldown - now)
                            : "Hugin nie przyjął wyboru";
                        ToPeer(sender, OpNotice, w => w.Write("Sieć Odyna: " + why + "."));
                        break;
                    }
                    // seq na kamieniu – pozwala odnaleźć pentagram zadania po jego ZDO.
                    try { z.Set("mr_od_seq", s.Seq); } catch (Exception e) { MagiaLog.Site("Odyn.OpStart.ZSeq", e); }
                    // Written only after Start accepted the offer, which also clears the cached
                    // raw string on this host.
                    Write(s);
                    break;
                }
                case OpOffer:
                {
                    int seq = pkg.ReadInt(), count = pkg.ReadInt();
                    int msg = pkg.ReadInt();
                    long mem = pkg.ReadLong();                             // uczestnik – właściciel zasobów
                    var parts = ReadParts(pkg);
                    // Clamps the offered count to 0..64 before AcceptBy sees it.
                    count = Mathf.Clamp(count, 0, 64);                     // ograniczenie dużych count
                    // Powtórzona ofiara dostaje ten sam kwit bez ponownego zapisu.
                    if (!s_offerSeen.TryGet(seq, sender, msg, out int took))
                    {
                        // If the member is not a participant within 40 m of the stone, the offer
                        // still goes to AcceptBy, but with member 0.
                        if (!MemberNearSite(s, mem))                  // dar tylko od uczestnika przy kamieniu
                        {
                            MagiaLog.Throttled("odyn.offer.who", "Odyn818: ofiara odrzucona – uczestnik " + mem + " nie stoi przy pentagramie", 10f, BepInEx.Logging.LogLevel.Warning);
                            mem = 0;
                        }
                        // AcceptBy returns how much was taken. The result is stored under (seq,
                        // sender, msg), so a repeated offer gets the same receipt without changing
                        // the state again.
                        took = MagiaOdynRules.AcceptBy(s, seq, count, mem);
                        s_offerSeen.Put(seq, sender, msg, took);
                        // The key is written only when something was taken.
                        if (took > 0) Write(s);
                    }
                    // The receipt is broadcast to every peer, with the sender's session, so the
                    // peer that made the offer can match it by msg.
                    ToPeer(0L, OpOfferBack, w => { w.Write(msg); w.Write(took); w.Write(sender); WriteParts(w, parts); }); // kwit: odbiorca wypłaci nadmiar
                    break;
                }
                case OpProgress:
                {
                    int seq = pkg.ReadInt(), amount = pkg.ReadInt();
                    long pid = pkg.ReadLong();
                    var q = MagiaOdynRules.Quest(s.Quest);             // postęp z limitem klienta
                    // Kinds measured in metres may report up to 60 per message, and all others
                    // only 1: a report of 73 becomes 60 or 1, and a negative one becomes 0.
                    amount = ProgressCap(q != null && MagiaOdynRules.Meters(q.Kind), amount);
                    // At most 12 progress messages per 2 s from one sender session; anything above
                    // that, or a zero amount, is dropped.
                    if (amount <= 0 || !SenderRateOk(s_progRate, sender, 12)) break;
                    // Spóźnione / ze złego seq odrzuca MagiaOdynRules.
                    if (MagiaOdynRules.ProgressBy(s, seq, amount, Who(sender, pid))) Write(s);
                    break;
                }
                case OpJoin:
                {
                    int seq = pkg.ReadInt(); long pid2 = pkg.ReadLong();
                    // On refusal, the notice says whether joining was refused outright or the join
                    // window has closed.
                    if (MagiaOdynRules.Join(s, seq, Who(sender, pid2), now)) Write(s);
                    else ToPeer(sender, OpNotice, w => w.Write(MagiaOdynRules.JoinOpen(s, now)
                        ? "Sieć Odyna: nie można dołączyć." : "Sieć Odyna: okno dołączania minęło."));
                    break;
                }
                case OpLeave:
                {
                    int seq = pkg.ReadInt(); long pid3 = pkg.ReadLong();
                    // The state is written for any result above 0. A result of 2 is the case
                    // announced as all participants having left.
                    var lr = MagiaOdynRules.Leave(s, seq, Who(sender, pid3), now);
                    if (lr > 0) Write(s);
                    if (lr == 2)
                        Broadcast("Sieć Odyna: wszyscy uczestnicy wyszli – zadanie przerwane. Następne za 20 min.");
                    break;
                }
                case OpFail:
                {
                    int seq = pkg.ReadInt(), reason = pkg.ReadInt();
                    long pid = pkg.ReadLong();
                    // Clients send broken conditions as 100 plus the condition number (condition 7
                    // arrives as 107), so lower reasons are not accepted over RPC.
                    if (reason <= 100) break;                          // przez RPC przychodzą tylko złamane warunki
                    if (MagiaOdynRules.FailBy(s, seq, reason, now, Who(sender, pid)))
                    { Write(s); Broadcast("Sieć Odyna: zadanie przepadło – " + MagiaOdynRules.ReasonText(reason) + "."); }
                    break;
                }
                case OpAbort:
                {
                    int seq = pkg.ReadInt(); long pid = pkg.ReadLong();
                    // An abort is recorded through FailBy with reason 3, and everyone is told.
                    if (MagiaOdynRules.FailBy(s, seq, 3, now, Who(sender, pid))) { Write(s); Broadcast("Sieć Odyna: zadanie przerwane. Następne za 20 min."); }
                    break;
                }
                case OpClaim:
                {
                    int seq = pkg.ReadInt();
                    long pid = pkg.ReadLong();
                    long mpid = Who(sender, pid);
                    if (mpid == 0) break;
                    // Nagrody w drodze są zapisane w kluczu globalnym na serwerze.
                    string grants = null;
                    // magiaodyn_grant holds the grants sent but not yet acknowledged, encoded by
                    // MagiaOdynGrantRules.
                    if (ZoneSystem.instance != null) ZoneSystem.instance.GetGlobalKey("magiaodyn_grant", out grants);
                    var flights = MagiaOdynGrantRules.DecodeFlights(grants);
                    // If this player already has a grant in flight, the stored seq, reward and
                    // tier are resent and ClaimBy is not called again.
                    int fi = MagiaOdynGrantRules.FindByPid(flights, mpid);     // ponowienie roszczenia zwraca zapisaną nagrodę
                    if (fi >= 0)
                    {
                        var fl = flights[fi];
                        ToPeer(sender, OpGrant, w =>
                        { w.Write(fl.Seq); w.Write(fl.Reward); w.Write(fl.Tier); });
                        break;
                    }
                    // Tier and member list are copied before ClaimBy, so the grant and the notice
                    // use the values from before the claim.
                    int tierGrant = s.Tier;
                    var gMembers = new List<long>(s.Members);
                    // ClaimBy returns the reward id, and 0 means nothing to grant.
                    int got = MagiaOdynRules.ClaimBy(s, seq, now, mpid);
                    if (got == 0) break;
                    Write(s);
                    if (ZoneSystem.instance != null)
                        ZoneSystem.instance.SetGlobalKey("magiaodyn_grant " + MagiaOdynGrantRules.AddFlight(grants, mpid, seq, got, tierGrant));
                    int gotFrozen = got;
                    ToPeer(sender, OpGrant, w => { w.Write(seq); w.Write(gotFrozen); w.Write(tierGrant); });
                    // Notifies the members on the copied list, including the local host if it is
                    // one, using the claimant's name.
                    ToMembers(gMembers, MagiaOdynRules.ClaimNotice(NameOf(sender), got));
                    break;
                }
                case OpGrantAck:
                {
                    int seq = pkg.ReadInt();
                    // The player id is read only if bytes remain in the package; otherwise it is 0
                    // and Who resolves the id from the sender alone.
                    long ackid = pkg.GetPos() < pkg.Size() ? pkg.ReadLong() : 0;    // id gracza, jeśli podany
                    long pid = Who(sender, ackid);
                    if (pid == 0) break;
                    string grants = null;
                    if (ZoneSystem.instance != null) ZoneSystem.instance.GetGlobalKey("magiaodyn_grant", out grants);
                    bool rm;
                    // RemoveFlight sets rm when an entry for this player and seq was found; the
                    // key is rewritten only in that case.
                    string rs = MagiaOdynGrantRules.RemoveFlight(grants, pid, seq, out rm);
                    if (rm && ZoneSystem.instance != null)
                    {
                        ZoneSystem.instance.SetGlobalKey("magiaodyn_grant " + rs);
                        MagiaRunicznaPlugin.Log?.LogInfo("[Odyn770] GrantAck seq=" + seq + " pid=" + pid);
                    }
                    break;
                }
                }
                break;
            }
            }
            catch (Exception e) { MagiaLog.Site("MagiaOdyn.Receive", e); }
        }

        // PlayerID nadawcy: lokalnie z gracza, zdalnie z ZDO jego postaci.
        private static long Who(long sender, long claimed)
        {
            try
            {
                // Without ZNet or ZDOMan, the claimed id is returned unchanged.
                if (ZNet.instance == null || ZDOMan.instance == null) return claimed;
                // A message from this host's own session gets the local player's id, or the
                // claimed one if there is no local player.
                if (sender == ZDOMan.GetSessionID())
                {
                    var me = Player.m_localPlayer;
                    return me != null ? me.GetPlayerID() : claimed;
                }
                var peer = ZNet.instance.GetPeer(sender);
                var z = peer != null ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
                // For a remote peer, the id is the player id stored on its character ZDO; an
                // unknown peer or a missing ZDO gives 0, and callers treat 0 as no authority.
                return z != null ? z.GetLong(ZDOVars.s_playerID, 0L) : 0L;
            }
            catch (Exception e) { MagiaLog.Site("MagiaOdyn.Who", e); return 0L; }
        }

        /// <summary>
        /// For example, meters=true and 80 gives 60, meters=false and 5 gives 1, and -3 gives 0 in
        /// both modes.
        /// </summary>
        internal static int ProgressCap(bool meters, int n) => Mathf.Clamp(n, 0, meters ? 60 : 1);

        private static bool SenderRateOk(Dictionary<long, RateSlot> map, long sender, int perTwoSec)
        {
            // Each sender gets one slot. When more than 256 senders are tracked, the whole map is
            // cleared before the new slot is added.
            if (!map.TryGetValue(sender, out var slot))
            {
                if (map.Count > 256) map.Clear();
                slot = new RateSlot { Start = Time.unscaledTime };
                map[sender] = slot;
            }
            // RateSlot is a class, so the ref fields update the stored slot. RateOk decides with a
            // 2 s window and the per-window limit given by the caller.
            return MagiaOdynPeerAuthRules.RateOk(ref slot.Start, ref slot.Count, Time.unscaledTime, 2f, perTwoSec);
        }

        private static bool OwnerReportOk(int op, long sender, ZPackage pkg)
        {
            try
            {
                // Server-origin and loopback reports are passed to AcceptOwnerReport as flags;
                // other reports are judged against the victim's owner.
                bool fromServer = SenderIsServer(sender);
                bool loopback = sender == ZDOMan.GetSessionID();
                long owner = 0;
                ZDOID victim = ZDOID.None;                       // deduplikat zdarzenia
                int seq = -1;
                if (op == OpKilled)
                {
                    // Reads from a copy so that the real package keeps its read position for the
                    // switch in Receive.
                    var peek = new ZPackage(pkg.GetArray());     // odczyt na kopii pakietu
                    // Skips op, then takes seq, then skips prefab, level, biome, skill, damage
                    // mask, tamed and victim skill, in the order PostCharDeath writes them.
                    peek.ReadInt(); seq = peek.ReadInt(); peek.ReadString(); peek.ReadInt(); peek.ReadInt(); peek.ReadInt(); peek.ReadInt(); peek.ReadBool(); peek.ReadInt();
                    victim = peek.ReadZDOID();
                    var vz = ZDOMan.instance != null && !victim.IsNone() ? ZDOMan.instance.GetZDO(victim) : null;
                    // The owner of the victim's ZDO, or 0 when the victim is none or not found, is
                    // compared with the sender.
                    owner = vz != null ? vz.GetOwner() : 0;
                }
                if (!MagiaOdynPeerAuthRules.AcceptOwnerReport(fromServer, loopback, sender, owner))
                {
                    MagiaLog.Throttled("odyn.report.peer", "Odyn818: zgłoszenie op=" + op + " od peera, który nie jest właścicielem ofiary – pominięte", 10f, BepInEx.Logging.LogLevel.Warning);
                    return false;
                }
                // At most 20 owner reports per 2 s from one sender.
                if (!SenderRateOk(s_reportRate, sender, 20)) return false;
                if (op == OpKilled && !victim.IsNone())
                {
                    // The victim set belongs to one quest seq and is cleared when the seq changes,
                    // or when it grows past 512 entries.
                    if (seq != s_reportedSeq) { s_reportedSeq = seq; s_reportedVictims.Clear(); }   // deduplikat per zadanie
                    if (s_reportedVictims.Count > 512) s_reportedVictims.Clear();
                    // A second report of the same victim within the same quest is dropped.
                    if (!s_reportedVictims.Add(victim)) return false;
                }
                return true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaOdyn.OwnerReportOk", e); return false; }
        }

        // Uczestnik musi stać przy pentagramie zadania (40 m); offline = odrzucenie.
        private static bool MemberNearSite(OdynState s, long pid)
        {
            try
            {
                // A player id of 0, a non-member or missing managers all count as not near.
                if (pid == 0 || !MagiaOdynRules.IsMember(s, pid) || ZDOMan.instance == null || ZNet.instance == null) return false;
                var z = ZDOMan.instance.GetZDO(new ZDOID(s.ZUser, (uint)s.ZId));
                if (z == null) return false;
                var sp = z.GetPosition();
                var me = Player.m_localPlayer;
                // 1600 is 40 squared, so the distance test is 40 m around the stone's ZDO
                // position; the local player is measured by its transform.
                if (me != null && me.GetPlayerID() == pid) return (me.transform.position - sp).sqrMagnitude <= 1600f;
                // A remote member is found by the player id on a peer's character ZDO; a member
                // who is not connected is never found, so the answer is false.
                foreach (var peer in ZNet.instance.GetPeers())
                {
                    var pz = peer != null ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
                    if (pz != null && pz.GetLong(ZDOVars.s_playerID, 0L) == pid)
                        return (pz.GetPosition() - sp).sqrMagnitude <= 1600f;
                }
                return false;
            }
            catch (Exception e) { MagiaLog.Site("MagiaOdyn.MemberNearSite", e); return false; }
        }

        private static string NameOf(long sender)
        {
            try
            {
                // Gives the local player's name for this host's own session and the peer name for
                // others; it returns "" when the name is unknown.
                if (sender == ZDOMan.GetSessionID()) { var me = Player.m_localPlayer; return me != null ? me.GetPlayerName() : ""; }
                var peer = ZNet.instance != null ? ZNet.instance.GetPeer(sender) : null;
                return peer != null ? peer.m_playerName : "";
            }
            catch (Exception e) { MagiaLog.Site("MagiaOdyn.NameOf", e); return ""; }
        }

        private static void ToMembers(List<long> members, string text)
        {
            // Does nothing for an empty list or empty text.
            if (members == null || members.Count == 0 || string.IsNullOrEmpty(text)) return;
            try
            {
                var me = Player.m_localPlayer;               // self = lokalnie
                // The local player gets the notice directly, because the loop below skips this
                // host's own session.
                if (me != null && members.Contains(me.GetPlayerID())) Notice(text, 7f);
                if (ZNet.instance == null || ZDOMan.instance == null) return;
                foreach (var peer in ZNet.instance.GetPeers())
                {
                    if (peer == null || peer.m_uid == ZDOMan.GetSessionID()) continue;
                    var z = ZDOMan.instance.GetZDO(peer.m_characterID);
                    long pid = z != null ? z.GetLong(ZDOVars.s_playerID, 0L) : 0;
                    // Each connected peer whose character ZDO carries a listed player id gets the
                    // notice by RPC.
                    if (pid != 0 && members.Contains(pid)) ToPeer(peer.m_uid, OpNotice, w => w.Write(text));
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaOdyn.ToMembers", e); }
        }

        private static void Broadcast(string text)
        {
            // Sent to everybody, including this host, through the 0L target.
            ToPeer(0L, OpNotice, w => w.Write(text));
        }

        // ------------------------------------------------------------------
        // Stan Globalny
        // ------------------------------------------------------------------
        private static string s_raw = null;
        /// <summary>
        /// Cached decoded state for client-side checks; the server paths use Read instead.
        /// </summary>
        private static OdynState s_state = new OdynState();
        /// <summary>
        /// Seq for which this client already sent a broken condition, so each quest sends at most
        /// one fail from this client.
        /// </summary>
        private static int s_failSentSeq = -1;
        /// <summary>
        /// Last seq that OnStarted ran for.
        /// </summary>
        private static int s_seenSeq = -1;
        /// <summary>
        /// Seq for which the Touch progress has already been sent.
        /// </summary>
        private static int s_touchSentSeq = -1;

        private static OdynState Read()
        {
            string r = null;
            if (ZoneSystem.instance != null) ZoneSystem.instance.GetGlobalKey("magiaodyn", out r);
            // Decodes the current key on every call, without touching the cache; a missing key is
            // passed to Decode as null.
            return MagiaOdynRules.Decode(r);
        }

        private static void Write(OdynState s)
        {
            if (ZoneSystem.instance == null) return;
            // OpenClaim runs on every write, so any claim opening that is due is saved with the
            // state.
            MagiaOdynRules.OpenClaim(s, Now);
            // The value is written as "magiaodyn " followed by the encoded state, the same key
            // that Read and RefreshState query.
            ZoneSystem.instance.SetGlobalKey("magiaodyn " + MagiaOdynRules.Encode(s));
            // Clearing s_raw forces the next RefreshState on this host to decode again.
            s_raw = null;
        }

        private static void ServerTick()
        {
            // Tick calls this every second on every instance, but it works only on the server.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
            var s = Read();
            // Phase 0 means no quest, and nothing needs watching.
            if (s.Phase == 0) return;
            var z = ZDOMan.instance.GetZDO(new ZDOID(s.ZUser, (uint)s.ZId));
            if (z == null)
            {
                // Pentagram zadania zgubiony – ograniczone szukanie po seq w sektorze zadania.
                if (MagiaOdynGrantRules.ShouldScanForPentagram(false, s_pentScanTries, 6) && Time.unscaledTime >= s_pentScanAt)
                {
                    // At most one attempt every 10 s; ShouldScanForPentagram is given the attempt
                    // count and a limit of 6.
                    s_pentScanAt = Time.unscaledTime + 10f; s_pentScanTries++;
                    var nz = TryFindPentagramBySeq(s);
                    if (nz != null)
                    {
                        // The quest is pointed at the ZDO that was found, and the counter starts
                        // over.
                        s.ZUser = nz.m_uid.UserID; s.ZId = nz.m_uid.ID;
                        Write(s);
                        MagiaRunicznaPlugin.Log?.LogInfo("[Odyn770] pentagram recovered seq=" + s.Seq + " zdo=" + nz.m_uid);
                        s_pentScanTries = 0;
                    }
                }
            }
            else s_pentScanTries = 0;
            // OpenClaim can change the state with time alone; the state is written only when it
            // reports a change.
            if (MagiaOdynRules.OpenClaim(s, Now)) Write(s);
            // Only while the stone ZDO exists.
            if (z != null) HoldPentagram(z, s);
            // The phase is saved before Tick, so the broadcast can tell an unclaimed reward (phase
            // 2) from a failed quest.
            int was = s.Phase;
            // Tick is told whether the stone still exists. A true result means the state changed,
            // and it is saved and announced with the reason text.
            if (MagiaOdynRules.Tick(s, Now, z != null))
            {
                Write(s);
                Broadcast("Sieć Odyna: " + (was == 2 ? "nagroda nieodebrana – " : "zadanie przepadło – ")
                          + MagiaOdynRules.ReasonText(s.Reason) + ".");
            }
        }

        private static ZDO TryFindPentagramBySeq(OdynState s)
        {
            try
            {
                // Gives up when there is no ZDOMan or no positive seq to match.
                if (ZDOMan.instance == null || s.Seq <= 0) return null;
                // The zone that contains the quest's recorded x and z position is the one
                // searched.
                var id = ZoneSystem.GetZone(new Vector3(s.Px, 0, s.Pz));
                var hits = new List<ZDO>();
                ZDOMan.instance.FindSectorObjects(id, new SimulationDistance(1, 0, false), hits, null);
                for (int i = 0; i < hits.Count; i++)
                {
                    var z = hits[i];
                    // A ZDO matches when SeqMatches accepts its stored seq and it is marked as a
                    // linked stone; the first such ZDO is returned.
                    if (z != null && MagiaOdynGrantRules.SeqMatches(z.GetInt("mr_od_seq", 0), s.Seq)
                        && z.GetInt(ZSite, MagiaOdyn.SiteStone) == MagiaOdyn.SiteLinked)
                        return z;
                }
            }
            catch (Exception e) { MagiaLog.Site("Odyn.TryFindPentagramBySeq", e); }
            return null;
        }

        // Podtrzymuje blokadę pentagramu, dopóki zadanie jej wymaga.
        private static void HoldPentagram(ZDO zdo, OdynState s)
        {
            // The hold time comes from MagiaOdynRules. The stone's mr_gl_u is only ever raised,
            // never lowered, and is left alone when the hold is 0.
            long hold = MagiaOdynRules.ClaimHoldMs(s, s.ZUser, s.ZId);
            if (hold > 0 && zdo.GetLong("mr_gl_u", 0L) < hold)
                zdo.Set("mr_gl_u", hold);
        }

        /// <summary>
        /// Uses the client's cached state; a null ZDO gives 0.
        /// </summary>
        internal static long ClaimHold(ZDO z) =>
            z != null ? MagiaOdynRules.ClaimHoldMs(s_state, z.m_uid.UserID, z.m_uid.ID) : 0L;

        // ------------------------------------------------------------------
        // Pętla klienta
        // ------------------------------------------------------------------
        internal static void Tick()
        {
            // Called every frame, so registration catches up as soon as a routed RPC instance
            // exists.
            EnsureRpc();
            if (ZNet.instance == null) return;

            if (Time.time >= s_serverAt)
            {
                s_serverAt = Time.time + 1.0f;
                // An exception in the server loop is logged and does not stop the client work
                // below.
                try { ServerTick(); } catch (Exception e) { MagiaLog.Site("MagiaOdyn.ServerTick", e); }
            }

            var p = Player.m_localPlayer;
            // A dedicated server, or a client without a player, has nothing local to track.
            if (p == null || ZNet.instance.IsDedicated()) return;

            // The cache is refreshed before the site, scroll and condition checks, so they all see
            // the same state in this frame.
            RefreshState();
            MagiaOdynSite.TickAll(p);
            MagiaOdynScrolls.Tick(p);
            var s = s_state;

            // Runs once for each new quest seq while the quest is active.
            if (s.Phase == 1 && s.Seq != s_seenSeq)
            {
                s_seenSeq = s.Seq;
                OnStarted(p, s, Now);
            }

            // Per-frame conditions apply only to participants.
            if (s.Phase == 1 && IsParticipant(p, s.Seq)) CheckFrame(p, s);

            if (Time.time >= s_slowAt)
            {
                s_slowAt = Time.time + 0.25f;
                Slow(p, s);
            }

            if (Time.time >= s_stayAt)
            {
                s_stayAt = Time.time + 1.0f;
                Stay(p);
            }

            // Runs every frame, but the text is rebuilt at most every 0.25 s unless a refresh is
            // forced.
            Hud(p, s);
        }

        // ------------------------------------------------------------------
        // Stan Globalny – cache
        // ------------------------------------------------------------------
        private static void RefreshState()
        {
            string r = null;
            if (ZoneSystem.instance != null)
                ZoneSystem.instance.GetGlobalKey("magiaodyn", out r);
            // Decodes again only when the raw string changes; a missing key is stored as "" so the
            // cache is never left null.
            if (r == s_raw && s_raw != null) return;
            s_raw = r ?? "";
            s_state = MagiaOdynRules.Decode(r);
        }

        private static void OnStarted(Player p, OdynState s, long now)
        {
            var site = MagiaOdynSite.Find(s.ZUser, s.ZId);
            // Distance to the site's vortex, or 9999 when the site is not found, so the notice
            // below is skipped.
            float d = site != null ? Vector3.Distance(p.transform.position, site.Vortex) : 9999f;
            // Only a non-member within 60 m of an open quest gets the invitation; PinTouch runs in
            // every case.
            if (site != null && d < 60f && !IsParticipant(p, s.Seq) && MagiaOdynRules.JoinOpen(s, now))
            {
                Notice("Sieć Odyna: nowe zadanie przy kamieniu. Dołączyć można u Hugina.", 6f);
            }
            MagiaOdynSite.PinTouch(s);
        }

        internal static bool IsParticipant(Player p, int seq)
        {
            var s = s_state;
            // Counts as a participant in phase 1 or 2 when the seq matches and the player id is a
            // member.
            return p != null && s.Seq == seq && (s.Phase == 1 || s.Phase == 2)
                && MagiaOdynRules.IsMember(s, p.GetPlayerID());
        }

        // ------------------------------------------------------------------
        // Naruszenia
        // ------------------------------------------------------------------
        internal static void Break(int cond)
        {
            var s = s_state;
            var me = Player.m_localPlayer;
            // Nothing is sent unless the quest is active, the condition is one of its two, the
            // local player is a participant and no fail was sent yet for this seq.
            if (s.Phase != 1
                || (s.C1 != cond && s.C2 != cond) || me == null || !IsParticipant(me, s.Seq) || s_failSentSeq == s.Seq) return;
            s_failSentSeq = s.Seq;
            // The condition is sent as 100 plus its number, for example Break(7) sends 107, which
            // the server's OpFail check requires.
            SendFail(s.Seq, 100 + cond);
            Notice("Sieć Odyna: złamany warunek – " + MagiaOdynRules.Cond(cond).Name + ".", 6f);
        }

        /// <summary>
        /// A quest has two condition slots, C1 and C2; a condition applies if either slot holds it.
        /// </summary>
        private static bool Has(OdynState s, int c) => s.C1 == c || s.C2 == c;

        // Warunki sprawdzane co klatkę.
        private static void CheckFrame(Player p, OdynState s)
        {
            if (Has(s, 7) && p.IsRunning()) Break(7);
            if (Has(s, 10) && p.IsBlocking()) Break(10);
            if (Has(s, 11) && p.IsCrouching()) Break(11);
            if (Has(s, 12) && p.IsSwimming()) Break(12);
            // Only the shield and stamina checks wait for the grace period; running, blocking,
            // crouching and swimming break at once.
            bool grace = Graced();
            if (grace && Has(s, 6) && Equipped(p, ItemDrop.ItemData.ItemType.Shield))
                Break(6);
            // Breaks below half stamina: with 100 maximum, 49 breaks and 50 does not.
            if (grace && Has(s, 21) && p.GetStamina() < 0.5f * p.GetMaxStamina())
                Break(21);
        }

        private static bool Equipped(Player p, ItemDrop.ItemData.ItemType type)
        {
            // Scans all inventory items for an equipped one of the given type.
            var inv = p.GetInventory();
            if (inv == null) return false;
            var items = inv.GetAllItems();
            for (int i = 0; i < items.Count; i++)
                if (items[i].m_equipped && items[i].m_shared.m_itemType == type) return true;
            return false;
        }

        // Łuk lub kusza w ręku.
        private static bool EquippedBow(Player p)
        {
            // Counts a bow or a crossbow by weapon skill, not by item type.
            var inv = p.GetInventory();
            if (inv == null) return false;
            var items = inv.GetAllItems();
            for (int i = 0; i < items.Count; i++)
                if (items[i].m_equipped
                    && (items[i].m_shared.m_skillType == Skills.SkillType.Bows
                        || items[i].m_shared.m_skillType == Skills.SkillType.Crossbows)) return true;
            return false;
        }

        // ------------------------------------------------------------------
        // Warunki wolne – co 0.25 s
        // ------------------------------------------------------------------
        private static void Slow(Player p, OdynState s)
        {
            // Condition checks run only for participants, then quest progress; the ship is read
            // once for both.
            var ship = p.GetControlledShip();
            if (s.Phase == 1 && IsParticipant(p, s.Seq))
            {
                if (Has(s, 2) && p.GetCurrentBiome() == Heightmap.Biome.Ocean) Break(2);
                bool gate = Graced();
                if (gate && Has(s, 9))
                {
                    // Either a ship the player controls or the game's current local ship breaks
                    // condition 9.
                    if (ship != null || Ship.GetLocalShip() != null) Break(9);
                }
                if (gate && Has(s, 14) && EquippedBow(p)) Break(14);
                if (Has(s, 15) && p.IsSleeping()) Break(15);
                if (gate && Has(s, 16) && Equipped(p, ItemDrop.ItemData.ItemType.Helmet)) Break(16);
                TrialConds(p, s, gate);
            }
            // Outside an active quest, ship tracking and the sail total are reset, so a new quest
            // starts from 0.
            if (s.Phase != 1) { s_hadShip = false; s_sailAcc = 0f; return; }
            var q = MagiaOdynRules.Quest(s.Quest);
            if (q == null) return;
            // A non-participant loses only the ship segment; s_sailAcc is left as is.
            if (!IsParticipant(p, s.Seq)) { s_hadShip = false; return; }
            SlowTrials(p, s, q);

            // A Touch quest sends its single progress once per seq, once MagiaOdynRules reports
            // that the position hits the mark.
            if (q.Kind == OdynKind.Touch && s_touchSentSeq != s.Seq
                && MagiaOdynRules.TouchHit(s, p.transform.position.x, p.transform.position.z))
            {
                s_touchSentSeq = s.Seq;
                SendProgress(s.Seq, 1);
                Notice("Sieć Odyna: znak dotknięty – wróć do Hugina.", 6f);
            }

            if (q.Kind == OdynKind.Sail)
            {
                if (ship != null)
                {
                    var pos = ship.transform.position;
                    if (s_hadShip)
                    {
                        float dx = pos.x - s_lastShipPos.x, dz = pos.z - s_lastShipPos.z;
                        float d = Mathf.Sqrt(dx * dx + dz * dz);
                        // Horizontal distance since the last sample is added only below 30 m, so a
                        // jump between samples does not count.
                        if (d < 30f) s_sailAcc += d;           // odfiltrowuje teleport
                    }
                    s_lastShipPos = pos;
                    s_hadShip = true;
                    // Sends whole metres once at least 25 have built up: a total of 27.6 sends 27
                    // and keeps 0.6.
                    if (s_sailAcc >= 25f)
                    {
                        int add = (int)s_sailAcc;
                        s_sailAcc -= add;
                        SendProgress(s.Seq, add);
                    }
                }
                else s_hadShip = false;
            }
        }

        // ------------------------------------------------------------------
        // Pobyt w biomach
        // ------------------------------------------------------------------
        private static void Stay(Player p)
        {
            // Adds one unit to the current biome each second; the data is written back only when
            // AddStay reports a change.
            int biome = (int)p.GetCurrentBiome();
            p.m_customData.TryGetValue(StayKey, out var r);
            var d = MagiaOdynRules.ParseStay(r);
            if (MagiaOdynRules.AddStay(d, biome, 1))
                p.m_customData[StayKey] = MagiaOdynRules.FormatStay(d);
        }

        internal static int AllowedMask(Player p)
        {
            // A player with no stay data gets mask 0.
            if (p == null || !p.m_customData.TryGetValue(StayKey, out var r)) return 0;
            return MagiaOdynRules.AllowedMask(MagiaOdynRules.ParseStay(r));
        }

        // ------------------------------------------------------------------
        // Komunikat i Odczyt
        // ------------------------------------------------------------------
        private static string s_notice = "";
        internal static void Notice(string text, float seconds)
        {
            if (string.IsNullOrEmpty(text)) return;
            s_notice = text;
            // The notice wins over the status line until this time.
            s_noticeUntil = Time.time + seconds;
            // Forces Hud to take the new text on its next call.
            s_hudAt = 0f;
        }

        // Wiersz statusu w HUD (MagiaLowStatusHud).
        private static string s_hudLine = "";
        private static void Hud(Player p, OdynState s)
        {
            // Text priority: an active notice, then the quest line (compact at 44 characters when
            // the form bar is visible), then a line about a nearby site.
            bool noticing = Time.time < s_noticeUntil;
            if (Time.time >= s_hudAt)
            {
                s_hudAt = Time.time + 0.25f;
                if (noticing) s_hudLine = s_notice;
                else if (s.Phase != 0)
                    s_hudLine = MagiaLowStatusHud.FormBarVisible ? MagiaOdynRules.CompactLine(s, Now, 44) : MagiaOdynRules.Line(s, Now);
                else
                    s_hudLine = MagiaOdynSite.NearLine(p, s, Now) ?? "";
            }
            string line = s_hudLine;
            if (string.IsNullOrEmpty(line))
            {
                // When the text empties, the line is cleared once and the HUD ticks at once, so
                // the slot frees up immediately.
                if (s_hudShown) { s_hudShown = false; MagiaLowStatusHud.Clear("Odyn"); MagiaLowStatusHud.Tick(); }  // wyczyszczony wiersz zwolniony natychmiast
                return;
            }
            s_hudShown = true;
            bool wide = MagiaLowStatusHud.FormBarVisible;
            // Showing or hiding the form bar forces a rebuild, so the right line length is used.
            if (wide != s_hudForm) { s_hudForm = wide; s_hudAt = 0f; }   // przy pasku skrócona linia, bez paska pełny stan
            // Wiersz trwały: 40 s (repost co 0.25 s utrzymuje go żywym).
            MagiaLowStatusHud.Set("Odyn", line, 40f, s.Phase != 0 || noticing);
            // The line is posted again on every call, which keeps its lifetime from running out.
            MagiaLowStatusHud.Tick();
        }

        // ------------------------------------------------------------------
        // Autotest reguł
        // ------------------------------------------------------------------
        internal static bool SmokeOk() => MagiaOdynRules.SelfTest();


        // =================================================================
        // PRÓBY I WARUNKI
        // =================================================================

        private static void ApplyTrials(Harmony h)
        {
            // Damage prefixes record the local player's hit context and detect long shots and bird
            // shots.
            Patch(h, typeof(Character), "Damage", prefix: "PreCharDamage");
            Patch(h, typeof(Destructible), "Damage", prefix: "PreDestructDamage");
            // The RPC_Damage prefix saves the backstab time in __state, and the postfix compares
            // it after the game has applied the hit.
            Patch(h, typeof(Character), "RPC_Damage", prefix: "PreRpcDamage", postfix: "PostRpcDamage");
            // The block prefix decides whether a parry happened, before the game resets its block
            // timer; the postfix credits it only if the block succeeded.
            Patch(h, typeof(Humanoid), "BlockAttack", prefix: "PreBlock", postfix: "PostBlock");
            Patch(h, typeof(TombStone), "OnTakeAllSuccess", postfix: "PostTombTaken");
            Patch(h, typeof(ItemDrop), "CanPickup", postfix: "PostCanPickup");
            // While a pentagram covers a rune stone, its interaction is blocked and its hover text
            // replaced.
            Patch(h, typeof(RuneStone), "Interact", prefix: "PreStoneInteract");
            Patch(h, typeof(RuneStone), "GetHoverText", postfix: "PostStoneHover");
        }

        // Kamień zajęty przez pentagram nie reaguje na zwykłą interakcję.
        private static bool PreStoneInteract(RuneStone __instance, ref bool __result)
        {
            try
            {
                // Returning false skips the game's Interact, and the call reports false.
                if (MagiaOdynSite.CoversStone(__instance))
                {
                    __result = false;
                    return false;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaOdyn.PreStoneInteract", e); }
            // Reached when the stone is free or the check threw, so the normal interaction runs.
            return true;
        }

        private static void PostStoneHover(RuneStone __instance, ref string __result)
        {
            try
            {
                if (!MagiaOdynSite.CoversStone(__instance)) return;
                // The stone's name is localized when Localization exists, then the fixed line is
                // added below it.
                string name = Localization.instance != null ? Localization.instance.Localize(__instance.m_name) : __instance.m_name;
                __result = name + "\n" + StoneHoverLine;
            }
            catch (Exception e) { MagiaLog.Site("MagiaOdyn.PostStoneHover", e); }
        }

        private static void PostCanPickup(ItemDrop __instance, ref bool __result)
        {
            // Turns an allowed pickup into a refusal while MagiaOdynSite reports the item as
            // reserved; a refused pickup is never turned into an allowed one.
            if (__result && MagiaOdynSite.ReservedNow(__instance)) __result = false;
        }

        /// <summary>
        /// Accessor for the private Character.m_lastHit, used for kill credit and fall deaths.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, HitData> s_lastHit =
            AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");
        /// <summary>
        /// Remembers the offer results per (seq, sender, msg), so repeated offers get the same
        /// receipt.
        /// </summary>
        private static readonly OdynOfferDedupe s_offerSeen = new OdynOfferDedupe();
        /// <summary>
        /// Rate slots for progress messages, keyed by sender session.
        /// </summary>
        private static readonly Dictionary<long, RateSlot> s_progRate = new Dictionary<long, RateSlot>();
        /// <summary>
        /// Rate slots for owner kill reports, keyed by sender session.
        /// </summary>
        private static readonly Dictionary<long, RateSlot> s_reportRate = new Dictionary<long, RateSlot>();
        /// <summary>
        /// Victims already reported during quest s_reportedSeq.
        /// </summary>
        private static readonly HashSet<ZDOID> s_reportedVictims = new HashSet<ZDOID>();
        private static int s_reportedSeq = -1;
        /// <summary>
        /// Accessor for the private m_backstabTime; a change across RPC_Damage marks a fresh
        /// backstab.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, float> s_backstabTime =
            AccessTools.FieldRefAccess<Character, float>("m_backstabTime");
        /// <summary>
        /// A reference type, so RateOk can update the slot's fields by ref while the slot stays in
        /// the map.
        /// </summary>
        private class RateSlot { public float Start; public int Count; }

        /// <summary>
        /// Snapshot of the local player's latest hit on one victim: weapon name, skill, whether
        /// unarmored, airborne or on a boat, and when.
        /// </summary>
        private class HitCtx
        {
            public string Weapon = "";
            public int Skill;
            public bool Naked, Air, Boat;
            public float At;
        }
        /// <summary>
        /// Hit snapshots keyed by victim ZDOID, filled by PreCharDamage and taken out by OnKilled.
        /// </summary>
        private static readonly Dictionary<ZDOID, HitCtx> s_hits = new Dictionary<ZDOID, HitCtx>();
        /// <summary>
        /// Scratch list so PurgeHits does not remove entries while iterating the dictionary.
        /// </summary>
        private static readonly List<ZDOID> s_hitsOld = new List<ZDOID>();
        /// <summary>
        /// Food prefabs already counted in this quest.
        /// </summary>
        private static readonly HashSet<string> s_eaten = new HashSet<string>();
        /// <summary>
        /// Instance ids of birds already hit in this quest.
        /// </summary>
        private static readonly HashSet<int> s_birds = new HashSet<int>();
        /// <summary>
        /// Ring buffer of the last 8 kill times for MultiKill; -999 marks an empty slot.
        /// </summary>
        private static readonly float[] s_killTimes = new float[8];
        private static int s_killIdx;
        /// <summary>
        /// Seq that the trial state belongs to; a different seq makes TrialReset wipe everything.
        /// </summary>
        private static int s_trialSeq = -1;
        /// <summary>
        /// Grace-limited conditions stay quiet until this time.
        /// </summary>
        private static float s_graceUntil;
        /// <summary>
        /// Time of the last SlowTrials call; tick lengths are measured from it and capped at 1 s.
        /// </summary>
        private static float s_lastSlowAt;
        /// <summary>
        /// Per-quest timers (seconds away from the home biome, without a torch, burning, at low
        /// health, out at night) and metres moved for Swim and CarryUnport.
        /// </summary>
        private static float s_awayFor, s_noTorchFor, s_fireFor, s_lowFor, s_nightFor, s_moveAcc;
        private static int s_homeBiome;                              // biom startowy zadania
        /// <summary>
        /// The first weapon used under condition 17, and whether it is set yet.
        /// </summary>
        private static string s_oneWeapon;
        /// <summary>
        /// s_atomicSent stops Once from sending twice; s_died allows TombRecover credit only after
        /// a death; s_hadPos marks a valid s_lastPos.
        /// </summary>
        private static bool s_oneWeaponSet, s_atomicSent, s_died, s_hadPos;
        /// <summary>
        /// Membership at the previous Graced call, so a new membership restarts the grace period.
        /// </summary>
        private static bool s_wasMember;

        private static void TrialReset(int seq)
        {
            // Runs its work only when the seq changes, so callers can invoke it freely on every
            // check.
            if (seq == s_trialSeq) return;
            s_trialSeq = seq;
            // A new quest starts with 20 s of grace and no home biome; the first biome seen later
            // becomes home.
            s_graceUntil = Time.time + 20f; s_homeBiome = 0;
            float z = 0f;
            s_moveAcc = z; s_nightFor = z; s_lowFor = z; s_fireFor = z;
            s_noTorchFor = z; s_awayFor = z;
            s_oneWeapon = null; s_oneWeaponSet = false;
            s_atomicSent = false; s_died = false; s_hadPos = false; s_wasMember = false;
            // Also clears the respawn wait, the biome pause and the remembered dead body.
            s_respawnPending = false; s_biomePaused = false; s_deadBody = null;
            s_eaten.Clear(); s_birds.Clear(); s_hits.Clear();
            // -999 puts every slot far outside any kill window.
            for (int i = 0; i < s_killTimes.Length; i++) s_killTimes[i] = -999f;
        }

        // Warunki z karencją liczą się dopiero 20 s po dołączeniu lub odrodzeniu.
        private static bool Graced()
        {
            TrialReset(s_state.Seq);
            bool member = IsParticipant(Player.m_localPlayer, s_state.Seq);
            // Becoming a member restarts the 20 s grace and the home biome.
            if (member && !s_wasMember) { s_graceUntil = Time.time + 20f; s_homeBiome = 0; }
            s_wasMember = member;
            // Po zgonie: nie zrywaj, dopóki gracz się nie odrodzi.
            var me = Player.m_localPlayer;
            if (s_respawnPending)
            {
                // While the player is dead, or is still the same Player object that died, nothing
                // breaks; a new Player object means the respawn happened.
                if (me == null || me.IsDead() || ReferenceEquals(me, s_deadBody)) return false;
                s_respawnPending = false; s_deadBody = null;
                // After a respawn: a new 20 s grace, the biome test paused until the player
                // returns home, and the away and torch timers zeroed.
                s_graceUntil = Time.time + 20f;
                s_biomePaused = true;                         // test biomu dopiero po powrocie do biomu zadania
                s_awayFor = s_noTorchFor = 0f;
                MagiaLog.Once("odyn.respawn." + s_state.Seq, "[Sieć Odyna] odrodzenie uczestnika – zadanie trwa, 20 s karencji, biom zadania czeka na powrót", BepInEx.Logging.LogLevel.Warning);
            }
            // True only for a member whose grace period is over.
            return member && Time.time >= s_graceUntil;
        }

        private static OdynQuest Active(out OdynState s)
        {
            s = s_state;
            var me = Player.m_localPlayer;
            // Returns null unless the local player takes part in an active quest; otherwise the
            // trial state is made current first.
            if (me == null || s.Phase != 1 || !IsParticipant(me, s.Seq)) return null;
            TrialReset(s.Seq);
            return MagiaOdynRules.Quest(s.Quest);
        }

        internal static bool TombRecoverActive() { OdynState s; var q = Active(out s); return q != null && q.Kind == OdynKind.TombRecover; }

        private static void Once(OdynState s)
        {
            // Sends a single progress point per quest for kinds that complete in one step;
            // TrialReset clears the flag for the next seq.
            if (s_atomicSent) return;
            s_atomicSent = true;
            SendProgress(s.Seq, 1);
        }

        // Broń = nazwa prefabu; przedmioty bez m_dropPrefab mają identyfikator w m_name.
        internal static string WeaponName(ItemDrop.ItemData w)
        {
            if (w == null) return "";
            // Uses the prefab name when there is one, otherwise the shared item name; null gives
            // "".
            if (w.m_dropPrefab != null) return w.m_dropPrefab.name;
            return w.m_shared != null ? w.m_shared.m_name ?? "" : "";
        }

        private static bool EquippedArmor(Player p)
        {
            var inv = p.GetInventory();
            if (inv == null) return false;
            var items = inv.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                var it = items[i];
                if (!it.m_equipped) continue;
                var tp = it.m_shared.m_itemType;
                // Helmet, chest, legs and shoulder items count as armour; a shield or a weapon
                // does not.
                if (tp == ItemDrop.ItemData.ItemType.Helmet || tp == ItemDrop.ItemData.ItemType.Chest
                    || tp == ItemDrop.ItemData.ItemType.Legs || tp == ItemDrop.ItemData.ItemType.Shoulder) return true;
            }
            return false;
        }

        // Pochodnia rozpoznawana po nazwie prefabu.
        private static bool EquippedTorch(Player p)
        {
            var inv = p.GetInventory();
            if (inv == null) return false;
            var items = inv.GetAllItems();
            for (int i = 0; i < items.Count; i++)
                if (items[i].m_equipped && items[i].m_dropPrefab != null && items[i].m_dropPrefab.name == "Torch") return true;
            return false;
        }

        // Ciężar materiałów: waga × liczność stosu.
        private static float MaterialWeight(Player p)
        {
            var inv = p.GetInventory();
            if (inv == null) return 0f;
            var items = inv.GetAllItems();
            float w = 0f;
            for (int i = 0; i < items.Count; i++)
                if (items[i].m_shared.m_itemType == ItemDrop.ItemData.ItemType.Material)
                    w += items[i].m_shared.m_weight * items[i].m_stack;
            return w;
        }

        private static bool CarriesUnport(Player p)
        {
            var inv = p.GetInventory();
            if (inv == null) return false;
            var items = inv.GetAllItems();
            for (int i = 0; i < items.Count; i++)
                if (!items[i].m_shared.m_teleportable) return true;
            return false;
        }

        // Bieżąca pogoda wg nazwy środowiska EnvMan.
        internal static bool StormNow()
        {
            // The current environment name is judged by MagiaOdynRules.IsStormEnv; with no EnvMan
            // the name passed is null.
            try { var env = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null; return MagiaOdynRules.IsStormEnv(env != null ? env.m_name : null); }
            catch (Exception e) { MagiaLog.Site("MagiaOdyn.StormNow", e); return false; }
        }

        // bit 1 = noc potrwa jeszcze co najmniej 5 min, bit 2 = burza.
        internal static int OfferCtx()
        {
            int ctx = 0;
            try
            {
                var em = EnvMan.instance;
                // Bit 1 is set when MagiaOdynRules reports at least 300 s of night left for the
                // current day fraction and day length.
                if (em != null && MagiaOdynRules.NightLeftSeconds(em.GetDayFraction(), em.m_dayLengthSec) >= 300f) ctx |= 1;
            }
            catch (Exception e) { MagiaLog.Site("MagiaOdyn.OfferCtx", e); }
            // With both, the result is 1 | 2 = 3; in daytime without a storm it is 0.
            if (StormNow()) ctx |= 2;
            return ctx;
        }

        private static void TrialConds(Player p, OdynState s, bool ready)
        {
            TrialReset(s.Seq);
            // Czas od poprzedniego wolnego tiku, ograniczony do 1 s.
            float dSec = Mathf.Clamp(Time.time - s_lastSlowAt, 0f, 1f);
            // Wearing armour breaks condition 18, but only after grace.
            if (ready && Has(s, 18) && EquippedArmor(p)) Break(18);
            if (Has(s, 19))
            {
                int cur = (int)p.GetCurrentBiome();
                // The first biome read becomes home.
                if (s_homeBiome == 0) s_homeBiome = cur;
                // After a respawn, the pause ends when the player is back in the home biome or the
                // biome reads 0.
                if (s_biomePaused && (cur == s_homeBiome || cur == 0)) s_biomePaused = false;
                // Time outside home builds up only while not paused and the biome is known; after
                // just over 5 s (21 ticks of 0.25 s) condition 19 breaks.
                s_awayFor = !s_biomePaused && cur != 0 && cur != s_homeBiome ? s_awayFor + dSec : 0f;
                if (s_awayFor > 5f) Break(19);
            }
            if (ready && Has(s, 20))
            {
                // The time without a torch builds up and resets when a torch is equipped; after
                // more than 2 s condition 20 breaks.
                s_noTorchFor = EquippedTorch(p) ? 0f : s_noTorchFor + dSec;
                if (s_noTorchFor > 2f) Break(20);
            }
        }

        internal static void OneWeapon(string name)
        {
            TrialReset(s_state.Seq);
            var me = Player.m_localPlayer;
            if (me == null || !IsParticipant(me, s_state.Seq)) return;
            // The first attack sets the weapon; OnLocalDeath clears it, so after respawning a new
            // first weapon can be chosen.
            if (!s_oneWeaponSet) { s_oneWeaponSet = true; s_oneWeapon = name ?? ""; return; }
            // Names are compared exactly; a null or missing weapon counts as "".
            if (!string.Equals(s_oneWeapon, name ?? "", StringComparison.Ordinal)) Break(17);
        }

        private static void SlowTrials(Player p, OdynState s, OdynQuest q)
        {
            TrialReset(s.Seq);
            float now = Time.time;
            float dSec = Mathf.Clamp(now - s_lastSlowAt, 0f, 1f);
            // Saving the time here makes the next call's dSec measure one slow tick.
            s_lastSlowAt = now;

            bool alive = !p.IsDead() && p.GetHealth() > 0f;
            switch (q.Kind)
            {
                case OdynKind.Burden:
                    // Completes once when the material weight reaches the quest's Param.
                    if (MaterialWeight(p) >= q.Param) Once(s);
                    break;
                case OdynKind.FireSurvive:
                {
                    var se = p.GetSEMan();
                    // Burning time builds up while alive; any tick without burning drops it to 0,
                    // so Param must be reached in one unbroken stretch.
                    s_fireFor = alive && se != null && se.HaveStatusEffect(SEMan.s_statusEffectBurning)
                        ? s_fireFor + dSec : 0f;
                    if (s_fireFor >= q.Param) Once(s);
                    break;
                }
                case OdynKind.LowHp:
                {
                    // The health threshold comes from Targets[0], default "5"; text that does not
                    // parse leaves it at 0, and the quest then never counts.
                    int th; int.TryParse(q.Targets.Length > 0 ? q.Targets[0] : "5", out th);
                    float hp = p.GetHealth();
                    // Counts only while health is above 0 and at most the threshold, for Param
                    // seconds in a row.
                    s_lowFor = alive && hp > 0f && hp <= th ? s_lowFor + dSec : 0f;
                    if (s_lowFor >= q.Param) Once(s);
                    break;
                }
                case OdynKind.NightOut:
                    // Schronienie lub baza przerywają serię.
                    s_nightFor = alive && EnvMan.IsNight() && p.GetBaseValue() == 0 && !p.InShelter() ? s_nightFor + dSec : 0f;
                    if (s_nightFor >= q.Param) Once(s);
                    break;
                case OdynKind.Climb:
                    if (p.IsOnGround() && ZoneSystem.instance != null)
                    {
                        var pos = p.transform.position;
                        float ground = ZoneSystem.instance.GetGroundHeight(pos);
                        float water = ZoneSystem.instance.m_waterLevel;
                        // Counts when the player stands on ground at least Param metres above the
                        // water level and less than 3 m below the player's feet.
                        if (ground >= water + q.Param && pos.y - ground < 3f) Once(s);
                    }
                    break;
                case OdynKind.CarryUnport:
                case OdynKind.Swim:
                {
                    // Swim counts only in open water, not on or steering a ship; CarryUnport
                    // counts while carrying anything that cannot be teleported.
                    bool oph = q.Kind == OdynKind.Swim
                        ? p.IsSwimming() && p.GetStandingOnShip() == null && p.GetControlledShip() == null
                        : CarriesUnport(p);
                    var pos = p.transform.position;
                    // Same accumulation as sailing: steps of 30 m or more are ignored, and once 25
                    // m build up the whole metres are sent and the fraction kept.
                    if (oph && s_hadPos)
                    {
                        float dx = pos.x - s_lastPos.x, dz = pos.z - s_lastPos.z;
                        float d = Mathf.Sqrt(dx * dx + dz * dz);
                        if (d < 30f) s_moveAcc += d;
                    }
                    s_lastPos = pos;
                    // s_hadPos follows the condition, so leaving and re-entering the water does
                    // not count the gap in between.
                    s_hadPos = oph;
                    if (s_moveAcc >= 25f)
                    {
                        int add = (int)s_moveAcc;
                        s_moveAcc -= add;
                        SendProgress(s.Seq, add);
                    }
                    break;
                }
            }
        }

        // Odnotowanie trafienia lokalnego gracza (kontekst do zdarzeń zabójstwa).
        private static void PreCharDamage(Character __instance, HitData hit)
        {
            try
            {
                // Only hits by the local player on another character, during an active quest for a
                // participant, are recorded.
                if (__instance == null || hit == null || s_state.Phase != 1) return;
                var me = Player.m_localPlayer;
                if (me == null || __instance == me || hit.m_attacker != me.GetZDOID()) return;
                OdynState s;
                var q = Active(out s);
                if (q == null) return;
                ZDOID id = __instance.GetZDOID();
                HitCtx h;
                // A victim not yet tracked gets a new entry; a purge runs only at that point,
                // keeping the map bounded.
                if (!s_hits.TryGetValue(id, out h)) { PurgeHits(); h = new HitCtx(); s_hits[id] = h; }
                // Each hit overwrites the snapshot, so OnKilled sees the state of the last hit
                // before the kill.
                h.Weapon = WeaponName(me.GetCurrentWeapon());
                h.Skill = (int)hit.m_skill;
                h.Naked = !EquippedArmor(me);
                h.Boat = me.GetStandingOnShip() != null || me.GetControlledShip() != null || Ship.GetLocalShip() != null;
                // Airborne means neither on the ground, nor swimming, nor on a boat.
                h.Air = !me.IsOnGround() && !me.IsSwimming() && !h.Boat;
                h.At = Time.time;

                // A ranged hit on an untamed non-player counts for LongShot when LongShotHit
                // accepts the distance against the tier's parameter.
                if (q.Kind == OdynKind.LongShot && hit.m_ranged && !__instance.IsPlayer() && !__instance.IsTamed()
                    && MagiaOdynRules.LongShotHit(Vector3.Distance(me.transform.position, __instance.transform.position),
                        MagiaOdynRules.ParamFor(q, s.Tier)))
                    Once(s);
            }
            catch (Exception e) { MagiaLog.Site("MagiaOdyn.PreCharDamage", e); }
        }

        // Czyści wpisy starsze niż 30 s, gdy jest ich co najmniej 64.
        private static void PurgeHits()
        {
            // Below 64 entries nothing is removed; at 64 or more, the entries last hit over 30 s
            // ago are dropped.
            if (s_hits.Count < 64) return;
            s_hitsOld.Clear();
            foreach (var kv in s_hits)
                if (Time.time - kv.Value.At > 30f) s_hitsOld.Add(kv.Key);
            for (int i = 0; i < s_hitsOld.Count; i++) s_hits.Remove(s_hitsOld[i]);
        }

        private static void PreDestructDamage(Destructible __instance, HitData hit)
        {
            try
            {
                if (__instance == null || hit == null || s_state.Phase != 1) return;
                var me = Player.m_localPlayer;
                // Only ranged hits by the local player count.
                if (me == null || hit.m_attacker != me.GetZDOID() || !hit.m_ranged) return;
                OdynState s;
                var q = Active(out s);
                if (q == null || q.Kind != OdynKind.BirdShot) return;
                // The shot must use the bow or crossbow skill.
                if (hit.m_skill != Skills.SkillType.Bows && hit.m_skill != Skills.SkillType.Crossbows) return;
                // The target must carry the flying-bird component, on itself or on a parent.
                if (__instance.GetComponent<RandomFlyingBird>() == null
                    && __instance.GetComponentInParent<RandomFlyingBird>() == null) return;
                // Each bird instance is counted once; Once still sends at most one point per
                // quest.
                if (s_birds.Add(__instance.GetInstanceID())) Once(s);
            }
            catch (Exception e) { MagiaLog.Site("MagiaOdyn.PreDestructDamage", e); }
        }

        // ---- Zdarzenia co-op: backstab liczony u właściciela ofiary ----------

        private static void PreRpcDamage(Character __instance, out float __state)
        {
            __state = 0f;
            try
            {
                // Only non-player victims are watched; for players the saved value stays 0.
                if (__instance != null && !__instance.IsPlayer()) __state = s_backstabTime(__instance);
            }
            catch (Exception e) { MagiaLog.Site("MagiaOdyn.PreRpcDamage", e); }
        }

        private static void PostRpcDamage(Character __instance, HitData hit, float __state)
        {
            try
            {
                if (__instance == null || hit == null || __instance.IsPlayer()) return;
                // If the backstab time did not change during this damage call, the game did not
                // register a backstab.
                if (s_backstabTime(__instance) == __state) return;   // tylko świeży backstab
                // This runs on the victim's owner, which may not be a participant, so the cache is
                // refreshed and only the quest kind is checked here.
                RefreshState();
                var s = s_state;
                var q = MagiaOdynRules.Quest(s.Quest);
                if (s.Phase != 1 || q == null || q.Kind != OdynKind.Backstab) return;
                var att = hit.GetAttacker() as Player;
                var attNv = att != null ? att.GetComponent<ZNetView>() : null;
                if (attNv == null || !attNv.IsValid()) return;
                int seq = s.Seq;
                // The event goes to the peer owning the attacker's ZDO, and that peer checks its
                // own participation in OnEvent.
                ToPeer(attNv.GetZDO().GetOwner(), OpEvent, pk => { pk.Write(seq); pk.Write(EvBackstab); });
            }
            catch (Exception e) { MagiaLog.Site("MagiaOdyn.PostRpcDamage", e); }
        }

        private static void OnEvent(int seq, int ev)
        {
            OdynState s;
            var q = Active(out s);
            // Drops events for another seq, or when the local player is not taking part.
            if (q == null || s.Seq != seq) return;
            if (ev == EvBackstab && q.Kind == OdynKind.Backstab) SendProgress(s.Seq, 1);
        }

        // Parowanie – liczone tylko dla lokalnego gracza z bronią/tarczą o bonusie bloku w czasie.
        private static readonly AccessTools.FieldRef<Humanoid, float> s_blockTimer =
            AccessTools.FieldRefAccess<Humanoid, float>("m_blockTimer");
        // Tarcza w lewej ręce ma pierwszeństwo przed bronią.
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> s_leftItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");

        private static void PreBlock(Humanoid __instance, out bool __state)
        {
            __state = false;
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer || s_state.Phase != 1) return;
                // A left-hand item, such as a shield, is checked first, then the current weapon;
                // the block timer is read before the game changes it.
                ItemDrop.ItemData w = s_leftItem(__instance) ?? __instance.GetCurrentWeapon();
                float timer = s_blockTimer(__instance);
                // MagiaOdynRules.IsParry judges from the item's timed-block bonus and the time
                // since the block was raised.
                __state = w != null && MagiaOdynRules.IsParry(w.m_shared.m_timedBlockBonus, timer);
            }
            catch (Exception e) { MagiaLog.Site("MagiaOdyn.PreBlock", e); }
        }

        private static void PostBlock(Humanoid __instance, bool __result, Character attacker, bool __state)
        {
            // Credits only a parry that the game accepted as a block against a real attacker.
            if (!__state || !__result || attacker == null) return;
            try
            {
                OdynState s;
                var q = Active(out s);
                if (q != null && q.Kind == OdynKind.Parry) SendProgress(s.Seq, 1);
            }
            catch (Exception e) { MagiaLog.Site("MagiaOdyn.PostBlock", e); }
        }

        // Zgon, który nie kończy zadania: czekamy na odrodzenie, potem karencja
        // i wstrzymanie testu biomu do powrotu.
        private static bool s_respawnPending;
        /// <summary>
        /// The Player object that died, so Graced can tell the old body from the respawned player.
        /// </summary>
        private static Player s_deadBody;
        /// <summary>
        /// True after a respawn until the player is back in the home biome.
        /// </summary>
        private static bool s_biomePaused;
        /// <summary>
        /// Last position for Swim and CarryUnport, valid only while s_hadPos is true.
        /// </summary>
        private static Vector3 s_lastPos;

        private static void OnLocalDeath(Player p)
        {
            OdynState s;
            var q = Active(out s);
            if (q == null) return;
            // When MagiaOdynRules says this pair of conditions allows dying, the quest waits for
            // the respawn instead of failing.
            if (MagiaOdynRules.DeathKeepsQuest(s.C1, s.C2)) { s_respawnPending = true; s_deadBody = p; }
            s_oneWeapon = null; s_oneWeaponSet = false;   // zgon = nowa broń wejściowa
            // TombRecover only counts a tombstone emptied after a death during the quest.
            if (q.Kind == OdynKind.TombRecover) s_died = true;
            if (q.Kind == OdynKind.FallDeath)
            {
                var hit = s_lastHit(p);
                // FallDeath completes when the last hit that killed the player is a fall.
                if (hit != null && hit.m_hitType == HitData.HitType.Fall) Once(s);
            }
        }

        private static void PostTombTaken(TombStone __instance)
        {
            try
            {
                if (__instance == null || !s_died) return;
                OdynState s;
                var q = Active(out s);
                if (q == null || q.Kind != OdynKind.TombRecover) return;
                var nv = __instance.GetComponent<ZNetView>();
                // The tombstone's owner id must equal the local player id.
                if (nv == null || !nv.IsValid() || nv.GetZDO().GetLong(ZDOVars.s_owner, 0) != MyId) return;
                Once(s);                                   // tylko własny nagrobek
            }
            catch (Exception e) { MagiaLog.Site("MagiaOdyn.PostTombTaken", e); }
        }

        private static void OnLocalEat(ItemDrop.ItemData item)
        {
            OdynState s;
            var q = Active(out s);
            if (q == null || q.Kind != OdynKind.EatDistinct || item == null || item.m_dropPrefab == null) return;
            string n = item.m_dropPrefab.name;
            // Counts a food only if it is in the quest's target list and was not eaten before in
            // this quest.
            if (Array.IndexOf(q.Targets, n) >= 0 && s_eaten.Add(n)) SendProgress(s.Seq, 1);
        }

        private static void OnKilled(int seq, string prefab, int level, int biome, int skill, int dmg, bool tamed, int vskill, ZDOID vid)
        {
            try
            {
                OdynState s;
                var q = Active(out s);
                // Runs on the attacker's own peer; tamed victims and reports for another seq never
                // count.
                if (q == null || s.Seq != seq || tamed) return;
                // Kontekst trafienia ofiary zdejmowany przy każdym zabójstwie.
                HitCtx hh;
                s_hits.TryGetValue(vid, out hh);
                // The victim's hit snapshot is taken out on every kill, matching or not, so the
                // map does not keep dead victims.
                if (hh != null) s_hits.Remove(vid);
                bool match;
                switch (q.Kind)
                {
                    case OdynKind.Kill: case OdynKind.KillStar: case OdynKind.KillSkill: case OdynKind.KillDamage:
                        // Plain kill kinds are judged by MagiaOdynRules from prefab, level, biome,
                        // skill and damage bits.
                        match = MagiaOdynRules.MatchKill(q, prefab, level, biome, skill, dmg, false);
                        break;
                    case OdynKind.KillWeapon:
                        // Weapon, unarmoured, boat and airborne kinds need a recorded hit
                        // snapshot; without one the kill does not count.
                        match = hh != null && MagiaOdynRules.MatchWeaponKill(q, hh.Weapon, prefab);
                        break;
                    case OdynKind.KillNaked:   match = hh != null && hh.Naked; break;
                    case OdynKind.KillOnBoat:  match = hh != null && hh.Boat; break;
                    case OdynKind.KillAirborne: match = hh != null && hh.Air; break;
                    case OdynKind.KillStorm: match = StormNow(); break;    // deszcz/burza
                    case OdynKind.KillSameWeapon:
                        match = MagiaOdynRules.MatchSameWeapon(q, prefab, vskill, skill);
                        break;
                    case OdynKind.MultiKill:
                        // Próg = Targets[0], okno = Param sekund.
                        s_killTimes[s_killIdx] = Time.time;
                        s_killIdx = (s_killIdx + 1) % s_killTimes.Length;
                        // For example, with threshold 3 and Param 10, kills at 2 s, 5 s and 9 s
                        // give three in the window at the third kill.
                        int th; int.TryParse(q.Targets.Length > 0 ? q.Targets[0] : "3", out th);
                        match = MagiaOdynRules.KillsInWindow(s_killTimes, Time.time, q.Param) >= th;
                        // After a match all slots go back to -999, so the next streak starts from
                        // nothing.
                        if (match) for (int i = 0; i < s_killTimes.Length; i++) s_killTimes[i] = -999f;
                        break;
                    default: match = false; break;
                }
                // Each matching kill sends one progress point.
                if (match) SendProgress(s.Seq, 1);
            }
            catch (Exception e) { MagiaLog.Site("MagiaOdyn.OnKilled", e); }
        }
    }
}

/*
 * Adds world effects to support-rune wards: Harmony patches on game methods ask Covered whether a
 * point lies inside an active ward of a given rune, and Tick runs each ward's periodic rune work
 * on the ward's owner. Covered reads a list of switched-on wards with Zapas that RebuildCover
 * refreshes at most once per frame. The periodic work harvests pickables into the nearest chest,
 * broadcasts minimap pins for hostile creatures, repairs damaged building pieces, heals tamed
 * creatures and arms a short health floor for players near the ward. Costs are taken from the
 * Zapas value in the ward's ZDO. For a remote player, Pertho uses a two-step handshake: the ward
 * owner records a pending cost and sends an arm RPC, the player's client arms itself and acks, and
 * the ward owner charges on the ack. Apply must run once to install the patches, and RegisterWard
 * must run for each ward view so that pin and ack RPCs are received.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaWard736Fx
    {
        /// <summary>
        /// Incremented on every TickIngwaz pass so that the scan starts at a different overlap slot
        /// each time. When the 50 HP cap cuts a pass short, other pieces get the first turn on the
        /// next pass.
        /// </summary>
        private static int s_ingwazCursor;
        /// <summary>
        /// Cached layer mask; 0 means it has not been computed yet.
        /// </summary>
        private static int s_ingwazMask;
        /// <summary>
        /// Running totals over all wards since load. They count heals done locally and heals
        /// requested from a remote owner by RPC alike.
        /// </summary>
        internal static int IngwazHealedPieces;
        internal static float IngwazHealedHp;
        /// <summary>
        /// Snapshot of one active support ward, with its effective radius already multiplied by
        /// RangeMul.
        /// </summary>
        private struct Cover
        {
            internal Vector3 At;
            internal float Range;
            internal int Rune;
            internal MagiaWardGun Ward;
        }
        /// <summary>
        /// Rebuilt by RebuildCover at most once per frame and read by Covered.
        /// </summary>
        private static readonly List<Cover> s_cover = new List<Cover>(16);
        /// <summary>
        /// Starts at -1 so that the first Covered call in any frame rebuilds the list.
        /// </summary>
        private static int s_coverFrame = -1;
        private static readonly Collider[] s_overlap = new Collider[96];
        /// <summary>
        /// These three dictionaries are keyed by ward instance ID and hold the ScheduleAdvance
        /// result for the next Jeran, Ehwaz or Ingwaz pass. ScheduleDue compares that value with
        /// the current time.
        /// </summary>
        private static readonly Dictionary<int, float> s_jeranAt = new Dictionary<int, float>(8);
        private static readonly Dictionary<int, float> s_ehwazAt = new Dictionary<int, float>(8);
        private static readonly Dictionary<int, float> s_ingwazAt = new Dictionary<int, float>(8);
        /// <summary>
        /// OverlapSphereNonAlloc fills at most this many slots, so any colliders beyond 384 in
        /// range are not seen on that pass.
        /// </summary>
        private static readonly Collider[] s_ingwazOverlap = new Collider[384];
        /// <summary>
        /// A piece can have several colliders. This set lets each WearNTear be handled once per
        /// pass.
        /// </summary>
        private static readonly HashSet<WearNTear> s_ingwazSeen = new HashSet<WearNTear>();
        private const string RpcMannazPins = "MR_MannazPins";
        /// <summary>
        /// Upper bound on pins per message. The sender stops collecting at this count, and the
        /// receiver rejects larger counts.
        /// </summary>
        private const int MannazMaxPins = 24;
        internal const string RpcIngwazHeal = "MR_IngwazHeal";
        internal const string RpcIngwazPaid = "MR_IngwazPaid";
        /// <summary>
        /// Local time of the last Mannaz pulse per ward. It takes precedence over the timestamp
        /// stored in the ZDO.
        /// </summary>
        private static readonly Dictionary<int, float> s_mannazLocalAt = new Dictionary<int, float>(8);
        /// <summary>
        /// Pins created for each ward ID, so that the next message for that ward removes them
        /// before adding new ones.
        /// </summary>
        private static readonly Dictionary<int, List<Minimap.PinData>> s_mannazPins =
            new Dictionary<int, List<Minimap.PinData>>(8);
        /// <summary>
        /// Created on first use in FireWetPost. It gives write access to Fireplace.m_wet.
        /// </summary>
        private static AccessTools.FieldRef<Fireplace, bool> s_fireWet;
        /// <summary>
        /// Per character instance ID, the time until which SetHealthPost holds health at the floor.
        /// </summary>
        private static readonly Dictionary<int, float> s_perthoUntil = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> s_perthoCd = new Dictionary<int, float>();
        /// <summary>
        /// Per player ID on the ward owner, the time before which TickPertho will not arm that
        /// player again. It is set to 70 s after a charge, or to 2 s while an ack is awaited.
        /// </summary>
        private static readonly Dictionary<long, float> s_perthoCdPid = new Dictionary<long, float>();
        /// <summary>
        /// The four pending dictionaries describe one outstanding arm request per player ID. They
        /// are always filled and cleared together. WardU and WardI identify the ward ZDO that must
        /// pay.
        /// </summary>
        private static readonly Dictionary<long, float> s_perthoPendingCost = new Dictionary<long, float>();
        private static readonly Dictionary<long, float> s_perthoPendingAt = new Dictionary<long, float>();
        private static readonly Dictionary<long, long> s_perthoPendingWardU = new Dictionary<long, long>();
        private static readonly Dictionary<long, long> s_perthoPendingWardI = new Dictionary<long, long>();
        private const string RpcPerthoArm = "MR_PerthoArm";
        private const string RpcPerthoAck = "MR_PerthoAck";
        private static bool s_playerPerthoPatched;
        /// <summary>
        /// Postfix on Player.Awake. It registers the arm RPC on each valid player view, so that a
        /// ward owner can invoke it on that player's view.
        /// </summary>
        private static void PlayerAwakePertho(Player __instance)
        {
            try
            {
                if (__instance == null) return;
                var nv = __instance.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) return;
                nv.Register<float, float, long, long>(RpcPerthoArm, RPC_PerthoArm);
            }
            catch (Exception e) { MagiaLog.Site("MagiaWard736Fx.PlayerAwakePertho", e); }
        }
        /// <summary>
        /// Records the protection window and cooldown for this character and raises health to 5 at
        /// once if it is lower. Later drops are caught by SetHealthPost.
        /// </summary>
        private static void ArmPerthoLocal(Character ch, float until, float cdUntil)
        {
            if (ch == null) return;
            int cid = ch.GetInstanceID();
            s_perthoUntil[cid] = until;
            s_perthoCd[cid] = cdUntil;
            if (ch.GetHealth() < 5f)
            {
                ch.SetHealth(5f);
            }
        }
        /// <summary>
        /// Handles an arm request on a client. It arms the local player, not the sender, and only
        /// if this client owns that player. Arming happens before the ack is attempted. If the ward
        /// ZDO or its instance cannot be found, the player stays armed and no ack is sent, so the
        /// ward owner charges nothing and its pending entry later times out.
        /// </summary>
        private static void RPC_PerthoArm(long sender, float until, float cdUntil, long wardUser, long wardId)
        {
            try
            {
                // Times arriving from the network must be finite before they are stored as
                // deadlines.
                if (!MagiaTx.Finite(until) || !MagiaTx.Finite(cdUntil))
                {
                    return;
                }
                var p = Player.m_localPlayer;
                if (p == null)
                {
                    return;
                }
                var nv = p.GetComponent<ZNetView>();
                if (nv == null || !nv.IsOwner())
                {
                    return;
                }
                ArmPerthoLocal(p, until, cdUntil);
                if (ZDOMan.instance == null)
                {
                    return;
                }
                // wardId travelled as a long made from the ZDOID's uint ID, so it is cast back
                // here to rebuild the ZDOID.
                var wz = ZDOMan.instance.GetZDO(new ZDOID(wardUser, (uint)wardId));
                if (wz == null)
                {
                    return;
                }
                var wobj = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(wz) : null;
                var wv = wobj != null ? wobj.GetComponent<ZNetView>() : null;
                if (wv == null || !wv.IsValid())
                {
                    return;
                }
                wv.InvokeRPC(RpcPerthoAck, p.GetPlayerID());
            }
            catch (Exception e) { MagiaLog.Site("MagiaWard736Fx.RPC_PerthoArm", e); }
        }
        /// <summary>
        /// Runs on the ward owner when a player's client acks. It looks up the pending request by
        /// the pid argument, not by sender. An ack older than 8 s by ShouldClearTimedOut drops the
        /// request without charging.
        /// </summary>
        private static void RPC_PerthoAck(long sender, long pid)
        {
            try
            {
                float cost;
                if (!s_perthoPendingCost.TryGetValue(pid, out cost))
                {
                    return;
                }
                float at; float stampAt = s_perthoPendingAt.TryGetValue(pid, out at) ? at : 0f;
                if (MagiaWardPerthoPendingRules.ShouldClearTimedOut(true, stampAt, Time.time, 8f))
                {
                    s_perthoPendingCost.Remove(pid);
                    s_perthoPendingAt.Remove(pid);
                    s_perthoPendingWardU.Remove(pid);
                    s_perthoPendingWardI.Remove(pid);
                    return;
                }
                long wu; long wardU = s_perthoPendingWardU.TryGetValue(pid, out wu) ? wu : 0L;
                long wi; long wardI = s_perthoPendingWardI.TryGetValue(pid, out wi) ? wi : 0L;
                // The entries are removed before the ward search, so a repeated ack for the same
                // player finds nothing to charge.
                s_perthoPendingCost.Remove(pid);
                s_perthoPendingAt.Remove(pid);
                s_perthoPendingWardU.Remove(pid);
                s_perthoPendingWardI.Remove(pid);
                for (int i = 0; i < MagiaWardGun.All.Count; i++)
                {
                    var w = MagiaWardGun.All[i];
                    if (w == null || w.GunRune != 23)
                    {
                        continue;
                    }
                    var nv = w.GetComponent<ZNetView>();
                    if (nv == null || !nv.IsOwner() || nv.GetZDO() == null)
                    {
                        continue;
                    }
                    var wz = nv.GetZDO().m_uid;
                    // A stored ward ID of 0 matches any owned rune-23 ward. Otherwise the user and
                    // ID must both equal the ZDOID recorded when the request was sent.
                    if (wardI != 0 && !(wz.UserID == wardU && (long)(ulong)wz.ID == wardI))
                    {
                        continue;
                    }
                    // If the matching ward lacks the Zapas, the request is dropped uncharged. The
                    // 2 s cooldown set when the request was sent stays in place.
                    if (w.Zapas < cost)
                    {
                        return;
                    }
                    nv.GetZDO().Set(MagiaWardGun.KZapas, Mathf.Max(0f, w.Zapas - cost));
                    // A 10 s protection window plus a 60 s cooldown, the same value that cdUntil
                    // carried to the player.
                    s_perthoCdPid[pid] = Time.time + 10f + 60f;
                    return;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaWard736Fx.RPC_PerthoAck", e); }
        }
        /// <summary>
        /// Lists the wards that are switched on, hold more than 0.001 Zapas and have a rune that
        /// Is736Support accepts. The radius defaults to 15 when the gun range is 0.1 or less, then
        /// is scaled. For example, range 0 with RangeMul 1.2 gives 18.
        /// </summary>
        private static void RebuildCover()
        {
            int f = Time.frameCount;
            if (f == s_coverFrame)
            {
                return;
            }
            s_coverFrame = f;
            s_cover.Clear();
            for (int i = 0; i < MagiaWardGun.All.Count; i++)
            {
                MagiaWardGun w = MagiaWardGun.All[i];
                if (w == null || !w.WardOn || w.Zapas <= 0.001f)
                {
                    continue;
                }
                MagiaWardGunRules.Gun g = w.Gun;
                if (g == null || !MagiaWard736Rules.Is736Support(g.Rune))
                {
                    continue;
                }
                s_cover.Add(new Cover
                {
                    At = w.transform.position,
                    Range = (g.Range > 0.1f ? g.Range : 15f) * w.RangeMul,
                    Rune = g.Rune, Ward = w,
                });
            }
        }
        /// <summary>
        /// Returns true if any listed ward of the given rune reaches the point. extraRange widens
        /// each radius, and squared distances are compared. With range 18 and extra 2, a point 19.5
        /// m away gives 380.25 ≤ 400 and counts as covered.
        /// </summary>
        internal static bool Covered(Vector3 at, int rune, float extraRange = 0f)
        {
            RebuildCover();
            for (int i = 0; i < s_cover.Count; i++)
            {
                var c = s_cover[i];
                if (c.Rune != rune) continue;
                float r = c.Range + extraRange;
                if ((at - c.At).sqrMagnitude <= r * r) return true;
            }
            return false;
        }
        /// <summary>
        /// Payload is the ward ID, a count, then count pairs of position and name. A count outside
        /// 0..24 is ignored before anything changes. Otherwise the old pins for that ward are
        /// removed and replaced, so a count of 0 just clears them. An empty name becomes "Mannaz".
        /// </summary>
        private static void RPC_MannazPins(long sender, ZPackage pkg)
        {
            if (pkg == null || Minimap.instance == null)
            {
                return;
            }
            try
            {
                int wid = pkg.ReadInt(); int cnt = pkg.ReadInt();
                if (cnt < 0 || cnt > MannazMaxPins)
                {
                    return;
                }
                ClearMannazPins(wid);
                var made = new List<Minimap.PinData>(cnt);
                for (int n = 0; n < cnt; n++)
                {
                    var at = pkg.ReadVector3(); string name = pkg.ReadString();
                    var pin = MagiaOdynSite.AddPin(at, string.IsNullOrEmpty(name) ? "Mannaz" : name, Minimap.PinType.Icon3);
                    if (pin != null) made.Add(pin);
                }
                s_mannazPins[wid] = made;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWard736Fx.RPC_MannazPins", ex); }
        }
        /// <summary>
        /// Removes each pin in its own try block so that one failure does not leave the rest on the
        /// map. The emptied list stays in the dictionary.
        /// </summary>
        private static void ClearMannazPins(int wid)
        {
            List<Minimap.PinData> old;
            if (!s_mannazPins.TryGetValue(wid, out old) || old == null)
            {
                return;
            }
            for (int i = 0; i < old.Count; i++)
            {
                try { if (old[i] != null && Minimap.instance != null) Minimap.instance.RemovePin(old[i]); }
                catch (Exception e) { MagiaLog.Site("MagiaWard736Fx.ClearPin", e); }
            }
            old.Clear();
        }
        /// <summary>
        /// Postfix on HaveRoof. It only turns false into true, for pieces inside a rune-3 ward, and
        /// never removes a real roof.
        /// </summary>
        private static void RoofPost(WearNTear __instance, ref bool __result)
        {
            if (__result || __instance == null) return;
            try
            {
                if (!Covered(__instance.transform.position, 3)) return;
                __result = true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaWard736Fx.Roof", e); }
        }
        /// <summary>
        /// Postfix on CheckWet. Inside a rune-3 ward it forces the fireplace's wet flag back to
        /// false after the game has set it.
        /// </summary>
        private static void FireWetPost(Fireplace __instance)
        {
            if (__instance == null) return;
            try
            {
                if (!Covered(__instance.transform.position, 3)) return;
                if (s_fireWet == null) s_fireWet = AccessTools.FieldRefAccess<Fireplace, bool>("m_wet");
                if (s_fireWet != null) s_fireWet(__instance) = false;
            }
            catch (Exception e) { MagiaLog.Site("MagiaWard736Fx.FireWet", e); }
        }
        /// <summary>
        /// Postfix on GetGrowTime. Inside a rune-6 ward the grow time is divided by 1.5, for
        /// example 3000 s becomes 2000 s. Results of 0.01 or less are left alone.
        /// </summary>
        private static void GrowPost(Plant __instance, ref float __result)
        {
            if (__instance == null || __result <= 0.01f) return;
            try
            {
                if (!Covered(__instance.transform.position, 6)) return;
                __result = __result / 1.5f;
            }
            catch (Exception e) { MagiaLog.Site("MagiaWard736Fx.Grow", e); }
        }
        /// <summary>
        /// Guards against re-entry, since the SetHealth call inside SetHealthPost would trigger the
        /// same postfix again.
        /// </summary>
        private static bool s_perthoClamp;
        /// <summary>
        /// Postfix on SetHealth for players. While the Pertho window is open, health below 4.99 is
        /// pushed back to 5. After the window ends the entry is left in place but ignored because
        /// Time.time exceeds it.
        /// </summary>
        private static void SetHealthPost(Character __instance, float health)
        {
            if (s_perthoClamp || __instance == null || !__instance.IsPlayer()) return;
            try
            {
                int cid = __instance.GetInstanceID();
                float until;
                if (!s_perthoUntil.TryGetValue(cid, out until) || Time.time > until) return;
                const float floor = 5f;
                if (__instance.GetHealth() < floor - 0.01f)
                {
                    s_perthoClamp = true;
                    try { __instance.SetHealth(floor); }
                    finally { s_perthoClamp = false; }
                }
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaWard736Fx.PerthoHp", e);
                s_perthoClamp = false;
            }
        }
        /// <summary>
        /// Prefix on Flee. Returning false skips the game's flee logic for tamed characters inside
        /// a rune-22 ward. All other characters, and any case that throws, run it normally.
        /// </summary>
        private static bool FleePre(BaseAI __instance)
        {
            try
            {
                Character ch = __instance != null ? __instance.GetComponent<Character>() : null;
                if (ch == null || !ch.IsTamed()) return true;
                if (Covered(ch.transform.position, 22))
                {
                    return false;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaWard736Fx.Flee", e); }
            return true;
        }

        /// <summary>
        /// Installs the patches this class relies on. Each target is looked up by name, and in most
        /// cases the patch is applied only if the lookup found the method.
        /// </summary>
        internal static void Apply(Harmony h)
        {
            try
            {
                MethodInfo mRoof = AccessTools.Method(typeof(WearNTear), "HaveRoof");
                if (mRoof != null) h.Patch(mRoof, postfix: new HarmonyMethod(typeof(MagiaWard736Fx), nameof(RoofPost)));
                MethodInfo mWet = AccessTools.Method(typeof(Fireplace), "CheckWet");
                if (mWet != null) h.Patch(mWet, postfix: new HarmonyMethod(typeof(MagiaWard736Fx), nameof(FireWetPost)));
                MethodInfo mGrow = AccessTools.Method(typeof(Plant), "GetGrowTime");
                if (mGrow != null) h.Patch(mGrow, postfix: new HarmonyMethod(typeof(MagiaWard736Fx), nameof(GrowPost)));
                MethodInfo apply = AccessTools.Method(typeof(Character), "ApplyDamage");
                MethodInfo setH = AccessTools.Method(typeof(Character), "SetHealth");
                h.Patch(setH, postfix: new HarmonyMethod(typeof(MagiaWard736Fx), nameof(SetHealthPost)));
                MethodInfo flee = AccessTools.Method(typeof(BaseAI), "Flee");
                if (flee != null) h.Patch(flee, prefix: new HarmonyMethod(typeof(MagiaWard736Fx), nameof(FleePre)));
                MethodInfo pAwake = AccessTools.Method(typeof(Player), "Awake");
                if (pAwake != null)
                {
                    h.Patch(pAwake, postfix: new HarmonyMethod(typeof(MagiaWard736Fx), nameof(PlayerAwakePertho)));
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaWard736Fx.Apply", e); }
        }

        /// <summary>
        /// Called per ward with the frame delta. If the ward is off or empty, nothing runs; for
        /// rune 19 this pause is logged at most every 30 s per ward. Otherwise the rune number
        /// selects the handler. Rune 20 and unlisted runes do nothing here, and rune 21 only
        /// ensures hooks from another class.
        /// </summary>
        internal static void Tick(MagiaWardGun ward, MagiaWardGunRules.Gun g, float dt)
        {
            if (ward == null || g == null)
            {
                return;
            }
            try
            {
                if (!MagiaWard736Rules.MayRunSupportFx(ward.WardOn, ward.Zapas, 0.001f))
                {
                    if (g.Rune == 19
                        && IngwazLogDue(ward.GetInstanceID(), Time.time))
                    {
                        MagiaLog.Once(
                            "ingwaz.935.wstrzymana",
                            "Ingwaz 935: naprawa wstrzymana – kamień " + (ward.WardOn ? "włączony" : "wyłączony")
                            + ", Zapas " + ward.Zapas.ToString("0.0") + " Y (napełnij Zapas kamienia)",
                            LogLevel.Info);
                    }
                    return;
                }
                switch (g.Rune)
                {
                    case 6: TickJeranHarvest(ward, g); break;
                    case 14: TickMannaz(ward, g); break;
                    case 19: TickIngwaz(ward, g); break;
                    case 22: TickEhwaz(ward, g, dt); break;
                    case 23: TickPertho(ward, g); break;
                    case 21: MagiaWardGeboChest.EnsureHooks(ward); break;
                    case 20: break;
                }
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaWard736Fx.Tick", e);
            }
        }
        /// <summary>
        /// Must run on every ward view. Without it, pin messages are not shown on other clients and
        /// Pertho acks are not charged.
        /// </summary>
        internal static void RegisterWard(ZNetView nv)
        {
            if (nv == null)
            {
                return;
            }
            try
            {
                nv.Register<ZPackage>(RpcMannazPins, RPC_MannazPins);
                nv.Register<long>(RpcPerthoAck, RPC_PerthoAck);
            }
            catch (Exception e) { MagiaLog.Site("MagiaWard736Fx.Register", e); }
        }
        /// <summary>
        /// Every 8 s on the ward owner, it moves up to 2 ripe pickables within range that this
        /// client owns into the nearest container in range. The schedule is checked before
        /// ownership, and the next time is set only once the owner and Zapas checks pass.
        /// </summary>
        private static void TickJeranHarvest(MagiaWardGun ward, MagiaWardGunRules.Gun g)
        {
            int wid = ward.GetInstanceID(); float now = Time.time;
            float last;
            if (s_jeranAt.TryGetValue(wid, out last)
                && !MagiaWard736Rules.ScheduleDue(now, last))
                return;
            var nv = ward.GetComponent<ZNetView>();
            if (nv == null || !nv.IsOwner()) return;
            if (!MagiaWard736Rules.MayRunSupportFx(ward.WardOn, ward.Zapas, 0.001f)) return;
            s_jeranAt[wid] = MagiaWard736Rules.ScheduleAdvance(now, 8f);
            Vector3 at = ward.transform.position;
            float range = (g.Range > 0.1f ? g.Range : 15f) * ward.RangeMul;
            // Keeps the closest container from Nearby that lies within range. If there is none,
            // the pass harvests nothing.
            Container chest = null; float best = float.MaxValue;
            foreach (var c in MagiaCraftFromContainers.Nearby(at))
            {
                if (c == null) continue;
                float d = Vector3.Distance(at, c.transform.position);
                if (d > range || d >= best) continue;
                best = d; chest = c;
            }
            if (chest == null) return;
            var inv = chest.GetInventory(); if (inv == null) return;
            bool chestOk = MagiaWardFehuFeed.ChestWritable(chest, true);
            int picked = 0;
            foreach (var pk in MagiaObjRegistry.Pickables())
            {
                // Ends the pass after two successful picks.
                if (pk == null || picked >= 2) break;
                if (Vector3.Distance(at, pk.transform.position) > range) continue;
                if (!pk.CanBePicked()) continue;
                var nv2 = pk.GetComponent<ZNetView>();
                // Only pickables whose view this client owns are taken, so that the picked state
                // is changed by their owner.
                if (nv2 == null || !nv2.IsValid() || !nv2.IsOwner()) continue;
                try
                {
                    GameObject pref = pk.m_itemPrefab;
                    ItemDrop idp = pref != null ? pref.GetComponent<ItemDrop>() : null;
                    if (idp == null || idp.m_itemData == null) continue;
                    ItemDrop.ItemData data = idp.m_itemData.Clone();
                    // The pickable's amount sets the stack size. An amount of 0 or less still
                    // yields 1.
                    data.m_stack = Math.Max(1, pk.m_amount);
                    bool placedIntoChest = false;
                    // The item goes into the chest only if the chest is writable and has room.
                    // Otherwise it is dropped in the world 0.2 m above the pickable.
                    if (chestOk && MagiaWard736Rules.JeranMayPickIntoChest(true, inv.CanAddItem(data))
                        && inv.AddItem(data))
                    {
                        placedIntoChest = true;
                    }
                    if (!placedIntoChest)
                    {
                        try {
                            // Without a prefab or a scene there is nothing to drop, so the
                            // pickable is skipped and left unpicked.
                            if (pref != null && ZNetScene.instance != null) {
                                var drop = UnityEngine.Object.Instantiate(pref, pk.transform.position + Vector3.up*0.2f, Quaternion.identity);
                                var idd = drop != null ? drop.GetComponent<ItemDrop>() : null;
                                if (idd != null && idd.m_itemData != null) idd.m_itemData.m_stack = data.m_stack;
                            } else { continue; }
                        } catch (Exception ex) { MagiaLog.Site("MagiaWard736Fx.JeranDrop", ex); continue; }
                    }
                    // SetPicked correct netview + rollback inventory if fails
                    bool setPicked = false;
                    try { nv2.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", true); setPicked = true; }
                    catch (Exception e) { MagiaLog.Site("MagiaWard736Fx.JeranSetPicked", e); try { pk.SetPicked(true); setPicked = true; } catch (Exception e2) { MagiaLog.Site("MagiaWard736Fx.JeranSetPicked2", e2); } }
                    // If marking as picked failed, the stack is taken back out of the chest. A
                    // dropped item is not removed.
                    if (!setPicked && placedIntoChest)
                    {
                        try { inv.RemoveItem(data.m_shared.m_name, data.m_stack); }
                        catch (Exception e) { MagiaLog.Site("MagiaWard736Fx.JeranRollback", e); }
                        continue;
                    }
                    // Counts both chest and dropped pickups toward the limit of two.
                    picked++;
                }
                catch (Exception e) { MagiaLog.Site("MagiaWard736Fx.JeranPick", e); }
            }
        }
        /// <summary>
        /// Message with a count of 0, which makes every receiver clear the pins for this ward.
        /// </summary>
        private static ZPackage EmptyMannazPkg(int wid)
        {
            var pkg = new ZPackage();
            pkg.Write(wid);
            pkg.Write(0);
            return pkg;
        }

        /// <summary>
        /// Scratch list shared by the Mannaz and Ehwaz passes. Each pass clears it before use.
        /// </summary>
        private static readonly List<Character> s_chars = new List<Character>(64);
        /// <summary>
        /// Every 60 s on the owner of a ward holding at least 2 Zapas, it finds up to 24 live,
        /// untamed, non-player characters within a fixed 80 m whose kind Shoots accepts. It then
        /// broadcasts their positions as minimap pins. A pulse with targets costs 2 Zapas. A pulse
        /// with none still updates the timestamp and broadcasts a clearing message but costs
        /// nothing.
        /// </summary>
        private static void TickMannaz(MagiaWardGun ward, MagiaWardGunRules.Gun g)
        {
            int wid = ward.GetInstanceID(); float now = Time.time;
            float localAt;
            if (!s_mannazLocalAt.TryGetValue(wid, out localAt))
            {
                localAt = 0f;
            }
            var nv = ward.GetComponent<ZNetView>();
            if (nv == null || !nv.IsOwner())
            {
                return;
            }
            if (!MagiaWard736Rules.MayRunSupportFx(ward.WardOn, ward.Zapas, 2f))
            {
                return;
            }
            float last = 0f;
            try
            {
                last = MagiaWard736Rules.MannazNormalizeLast(now, nv.GetZDO().GetFloat("mr_mannaz_at", 0f));
            }
            catch (Exception e) { MagiaLog.Site("MagiaWard736Fx.MannazZdo", e); }
            // The local time wins once set. After a restart or ownership change it is 0, so the
            // ZDO time is used instead: local 0 with ZDO 120 gives since = 120.
            float since = localAt > 0f ? localAt : last;
            if (!MagiaWard736Rules.MannazPulseDue(now, since, 60f))
            {
                return;
            }
            s_chars.Clear();
            Character.GetCharactersInRange(ward.transform.position, 80f, s_chars);
            const int maxPin = MannazMaxPins;
            var list = new List<Character>(24);
            for (int i = 0; i < s_chars.Count && list.Count < maxPin; i++)
            {
                Character ch = s_chars[i];
                if (ch == null || ch.IsPlayer() || ch.IsTamed() || ch.IsDead()) continue;
                if (!MagiaWardGunRules.Shoots(MagiaWardGun.KindOf(ch))) continue;
                list.Add(ch);
            }
            if (list.Count == 0)
            {
                s_mannazLocalAt[wid] = now;
                try { nv.GetZDO().Set("mr_mannaz_at", now); }
                catch (Exception e) { MagiaLog.Site("MagiaWard736Fx.MannazEmptyAt", e); }
                ClearMannazPins(wid);
                try { nv.InvokeRPC(ZNetView.Everybody, RpcMannazPins, EmptyMannazPkg(wid)); }
                catch (Exception e) { MagiaLog.Site("MagiaWard736Fx.MannazEmptyPins", e); }
                return;
            }
            var pkg = new ZPackage();
            pkg.Write(wid); pkg.Write(list.Count);
            for (int i = 0; i < list.Count; i++)
            {
                Character ch = list[i];
                pkg.Write(ch.transform.position);
                try { pkg.Write(ch.GetHoverName() ?? ""); } catch (Exception e) { MagiaLog.Site("MagiaWard736Fx.MannazName", e); pkg.Write(""); }
            }
            // The charge is taken only once there is at least one target to send.
            nv.GetZDO().Set(MagiaWardGun.KZapas, Mathf.Max(0f, ward.Zapas - 2f));
            s_mannazLocalAt[wid] = now;
            try { nv.GetZDO().Set("mr_mannaz_at", now); }
            catch (Exception e) { MagiaLog.Site("MagiaWard736Fx.MannazSetAt", e); }
            try { nv.InvokeRPC(ZNetView.Everybody, RpcMannazPins, pkg); }
            catch (Exception e) { MagiaLog.Site("MagiaWard736Fx.MannazSend", e); }
            if (Minimap.instance != null && (ZNet.instance == null || !ZNet.instance.IsDedicated()))
            {
                // The local copy is read from a fresh package built from the written bytes.
                // Because each message first clears that ward's pins, a repeat replaces the pins
                // rather than duplicating them.
                RPC_MannazPins(0L, new ZPackage(pkg.GetArray()));
            }
            // Plays the gun's effect, or the default name, at the ward for everybody.
            try { nv.InvokeRPC(ZNetView.Everybody, "MR_WardShot", g.Fx != null ? g.Fx : "fx_guardstone_activate", ward.transform.position); }
            catch (Exception e) { MagiaLog.Site("MagiaWard736Fx.MannazFx", e); }
        }
        /// <summary>
        /// Built once from the listed layer names. If none resolve, it falls back to -1, which
        /// means all layers.
        /// </summary>
        internal static int IngwazPieceMask()
        {
            if (s_ingwazMask != 0) return s_ingwazMask;
            int m = LayerMask.GetMask("piece", "piece_nonsolid",
                "Default", "Default_small", "static_solid", "vehicle");
            s_ingwazMask = m != 0 ? m : -1;
            return s_ingwazMask;
        }
        /// <summary>
        /// Reads health from the ZDO, defaulting to max, adds a non-negative heal, caps it at max,
        /// then writes it back and broadcasts the change. For example, cur 80, heal 25, max 100
        /// gives 100. In this file it is called only when the piece's view is owned.
        /// </summary>
        internal static float IngwazApplyHeal(ZNetView wnv, ZDO tz, float max, float heal)
        {
            float cur = tz.GetFloat(ZDOVars.s_health, max);
            float hp = Mathf.Min(max, cur + Mathf.Max(0f, heal));
            tz.Set(ZDOVars.s_health, hp);
            try { wnv.InvokeRPC(ZNetView.Everybody, "RPC_HealthChanged", hp); }
            catch (Exception e) { MagiaLog.Site("MagiaWard736Fx.IngwazHealthChanged", e); }
            return hp;
        }
        /// <summary>
        /// Returns true at most once per 30 s for each ward and stores the next allowed time when
        /// it does. The pause message and the repair summary share this throttle.
        /// </summary>
        internal static bool IngwazLogDue(int wid, float now)
        {
            float next;
            if (s_ingwazLogAt.TryGetValue(wid, out next) && now < next) return false;
            s_ingwazLogAt[wid] = now + 30f;
            return true;
        }
        private static readonly Dictionary<int, float> s_ingwazLogAt = new Dictionary<int, float>(8);
        /// <summary>
        /// Every 2 s on the ward owner, it repairs damaged pieces in range, up to 25 HP per piece
        /// and about 50 HP per pass. Pieces owned here are healed and charged at once. Pieces owned
        /// elsewhere get an RPC, and their cost is reserved in skipZap rather than deducted.
        /// </summary>
        private static void TickIngwaz(MagiaWardGun ward, MagiaWardGunRules.Gun g)
        {
            int wid = ward.GetInstanceID(); float now = Time.time;
            float last;
            if (s_ingwazAt.TryGetValue(wid, out last)
                && !MagiaWard736Rules.ScheduleDue(now, last))
                return;
            var nv = ward.GetComponent<ZNetView>();
            if (nv == null || !nv.IsOwner()) return;
            if (!MagiaWard736Rules.MayRunSupportFx(ward.WardOn, ward.Zapas, 0.001f)) return;
            s_ingwazAt[wid] = MagiaWard736Rules.ScheduleAdvance(now, 2f);
            Vector3 at = ward.transform.position;
            float range = (g.Range > 0.1f ? g.Range : 15f) * ward.RangeMul;
            int n = Physics.OverlapSphereNonAlloc(at, range, s_ingwazOverlap, IngwazPieceMask(),
                QueryTriggerInteraction.Ignore);
            float healed = 0f, usedZap = 0f, skipZap = 0f;
            int found = 0, healedLocal = 0, rpcSent = 0;
            // Clamps the hit count to the buffer size. This is 0 when nothing overlaps.
            int limit = Math.Max(0, Math.Min(n, s_ingwazOverlap.Length));
            // Rotating start. With 10 hits and a cursor of 13, the scan begins at slot 3 and wraps
            // around.
            int start = limit > 0 ? (s_ingwazCursor % limit) : 0;
            s_ingwazCursor++;
            s_ingwazSeen.Clear();
            string demoName = null; bool cutBySkip = false;
            for (int s = 0; s < limit; s++)
            {
                int i = (start + s) % limit;
                Collider c = s_ingwazOverlap[i];
                if (c == null) continue;
                WearNTear wnt = c.GetComponentInParent<WearNTear>();
                if (wnt == null || !s_ingwazSeen.Add(wnt)) continue;
                // Pieces that belong to a container are never repaired.
                if (wnt.GetComponentInParent<Container>() != null) continue;
                ZNetView vn = wnt.GetComponent<ZNetView>()
                    ?? wnt.GetComponentInParent<ZNetView>();
                if (vn == null || !vn.IsValid()) continue;
                float max = wnt.m_health;
                if (max <= 1f) continue;
                ZDO zdo = vn.GetZDO();
                if (zdo == null) continue;
                float cur = zdo.GetFloat(ZDOVars.s_health, max);
                // Pieces within 0.5 HP of full count as undamaged.
                if (cur >= max - 0.5f) continue;
                found++;
                string pname = Utils.GetPrefabName(wnt.gameObject);
                // The cap is checked before a heal is added, so a pass can end above 50. For
                // example, at 40 healed a piece needing 25 still goes through, giving 65.
                if (healed >= 50f)
                {
                    try
                    {
                        MagiaRunicznaPlugin.Log?.LogInfo((object)("Ingwaz 4130: " + pname + " pominiety, limit kleski "
                            + 50f.ToString("0") + ", zdrowie " + cur.ToString("0") + "/" + max.ToString("0")));
                    }
                    catch (Exception e) { MagiaLog.Site("Ingwaz4130", e); }
                    continue;
                }
                // Caps the heal per piece. For example, max 400 with cur 100 heals 25, not 300.
                float need = Mathf.Min(25f, max - cur);
                if (need < 0.5f) continue;
                float ingwazCost = MagiaWard736Rules.IngwazCost(need);
                float zap = ward.Zapas;
                // Cost already promised to remote owners is subtracted, so RPC requests cannot
                // claim more than the ward holds.
                if (zap - skipZap < ingwazCost)
                {
                    cutBySkip = true;
                    try
                    {
                        MagiaRunicznaPlugin.Log?.LogInfo((object)("Ingwaz 4130: " + pname + " pominiety, brak zapasu, zdrowie " + cur.ToString("0") + "/" + max.ToString("0")));
                    }
                    catch (Exception e) { MagiaLog.Site("Ingwaz4130", e); }
                    continue;
                }
                if (vn.IsOwner())
                {
                    nv.GetZDO().Set(MagiaWardGun.KZapas, Mathf.Max(0f, zap - ingwazCost));
                    usedZap += ingwazCost;
                    IngwazApplyHeal(vn, zdo, max, need);
                    healedLocal++;
                }
                else
                {
                    try
                    {
                        nv.InvokeRPC(ZNetView.Everybody, RpcIngwazHeal, zdo.m_uid, need);
                        rpcSent++;
                        skipZap += ingwazCost;
                        // Adds the requested HP to the running total per owner ID in the ward's
                        // IngwazAsked map.
                        float asked; ward.IngwazAsked.TryGetValue(zdo.GetOwner(), out asked); ward.IngwazAsked[zdo.GetOwner()] = asked + need;
                    }
                    catch (Exception e) { MagiaLog.Site("MagiaWard736Fx.IngwazRpc", e); }
                }
                if (demoName == null)
                {
                    demoName = pname + " " + cur.ToString("0") + "→" + Mathf.Min(max, cur + need).ToString("0") + "/" + max.ToString("0");
                }
                try
                {
                    MagiaRunicznaPlugin.Log?.LogInfo((object)("Ingwaz 4130: " + pname + " naprawiony " + cur.ToString("0") + " -> " + Mathf.Min(max, cur + need).ToString("0") + " z " + max.ToString("0")));
                }
                catch (Exception e) { MagiaLog.Site("Ingwaz4130", e); }
                healed += need;
                IngwazHealedPieces++;
                IngwazHealedHp += need;
            }
            // One summary per 30 s per ward, and only when the pass found damage or ran short of
            // Zapas.
            if ((healed > 0f || found > 0 || cutBySkip) && IngwazLogDue(wid, now))
            {
                MagiaRunicznaPlugin.Log?.LogInfo((object)("Ingwaz 935: naprawa – kamień " + at.ToString("F0")
                    + ", promień " + range.ToString("0") + " m, kolizji " + limit.ToString() + "/" + n.ToString()
                    + ", uszkodzonych " + found.ToString() + ", łatane " + healed.ToString("0")
                    + " HP (u siebie " + healedLocal.ToString() + ", RPC do właściciela " + rpcSent.ToString() + ")"
                    + (demoName != null ? ", np. " + demoName : "")
                    + ", koszt " + usedZap.ToString("0.00") + " Y, Zapas " + ward.Zapas.ToString("0.0")
                    + (cutBySkip ? " – za mało Zapasu" : "")));
            }
        }
        /// <summary>
        /// Every 1 s on the ward owner, if EhwazShouldTick_NEW allows it, this heals every live,
        /// tamed, non-player character in range that is below max health by the EhwazHealPulse
        /// amount. No Zapas is deducted here.
        /// </summary>
        private static void TickEhwaz(MagiaWardGun ward, MagiaWardGunRules.Gun g, float dt)
        {
            var nv = ward.GetComponent<ZNetView>();
            if (nv == null || !nv.IsOwner()) return;
            if (!MagiaWard736Rules.MayRunSupportFx(ward.WardOn, ward.Zapas, 0.001f)) return;
            int wid = ward.GetInstanceID(); float now = Time.time;
            float last;
            if (s_ehwazAt.TryGetValue(wid, out last)
                && !MagiaWard736Rules.ScheduleDue(now, last))
                return;
            if (!MagiaWard736Rules.EhwazShouldTick_NEW(true))
                return;
            s_ehwazAt[wid] = MagiaWard736Rules.ScheduleAdvance(now, 1f);
            float heal = MagiaWard736Rules.EhwazHealPulse(1f, 2f);
            if (heal <= 0f) return;
            bool showText = MagiaWard736Rules.EhwazShowText(heal);
            Vector3 at = ward.transform.position;
            float range = (g.Range > 0.1f ? g.Range : 15f) * ward.RangeMul;
            s_chars.Clear();
            Character.GetCharactersInRange(at, range, s_chars);
            for (int i = 0; i < s_chars.Count; i++)
            {
                Character ch = s_chars[i];
                if (ch == null) continue;
                if (!ch.IsTamed() || ch.IsPlayer()) continue;
                if (ch.IsDead()) continue;
                if (ch.GetHealth() >= ch.GetMaxHealth() - 0.1f) continue;
                ch.Heal(heal, showText);
            }
        }
        /// <summary>
        /// Runs on every tick of the ward owner. For each live player in range who is off cooldown
        /// and has no fresh pending request, it arms protection when PerthoShouldArm accepts their
        /// health and the ward holds 5 Zapas. A pending request older than 8 s is cleared and
        /// retried.
        /// </summary>
        private static void TickPertho(MagiaWardGun ward, MagiaWardGunRules.Gun g)
        {
            var nv = ward.GetComponent<ZNetView>();
            if (nv == null || !nv.IsOwner()) return;
            float rad = (g.Range > 0.1f ? g.Range : 15f) * ward.RangeMul;
            float now = Time.time;
            var players = Player.GetAllPlayers();
            for (int p = 0; p < players.Count; p++)
            {
                Player pl = players[p];
                if (pl == null || pl.IsDead()) continue;
                if (Vector3.Distance(pl.transform.position, ward.transform.position) > rad) continue;
                long pid = pl.GetPlayerID();
                float cd;
                if (s_perthoCdPid.TryGetValue(pid, out cd) && now < cd) continue;
                if (s_perthoPendingCost.ContainsKey(pid))
                {
                    float pAt; float stampAt = s_perthoPendingAt.TryGetValue(pid, out pAt) ? pAt : 0f;
                    if (!MagiaWardPerthoPendingRules.ShouldClearTimedOut(true, stampAt, now, 8f)) continue;
                    s_perthoPendingCost.Remove(pid); s_perthoPendingAt.Remove(pid); s_perthoPendingWardU.Remove(pid); s_perthoPendingWardI.Remove(pid);
                }
                if (!MagiaWard736Rules.PerthoShouldArm(pl.GetHealth(), 5f)) continue;
                if (ward.Zapas < 5f) continue;
                float until = now + 10f;
                float cdUntil = now + 10f + 60f;
                var pnv = pl.GetComponent<ZNetView>();
                var wz = nv.GetZDO();
                // The ward owner's own player is armed and charged directly, with the full 70 s
                // cooldown.
                if (pnv != null && pnv.IsOwner() && pl == Player.m_localPlayer)
                {
                    ArmPerthoLocal(pl, until, cdUntil);
                    nv.GetZDO().Set(MagiaWardGun.KZapas, Mathf.Max(0f, ward.Zapas - 5f));
                    s_perthoCdPid[pid] = cdUntil;
                }
                else if (pnv != null && pnv.IsValid() && wz != null)
                {
                    s_perthoPendingCost[pid] = 5f;
                    s_perthoPendingAt[pid] = now;
                    s_perthoPendingWardU[pid] = wz.m_uid.UserID;
                    s_perthoPendingWardI[pid] = (long)wz.m_uid.ID;
                    // A short cooldown stops the arm RPC from being sent every tick while the ack
                    // is awaited. If sending throws, the pending entries are cleared.
                    s_perthoCdPid[pid] = now + 2f;
                    try
                    {
                        pnv.InvokeRPC(RpcPerthoArm, until, cdUntil, wz.m_uid.UserID, (long)wz.m_uid.ID);
                    }
                    catch (Exception e) { MagiaLog.Site("MagiaWard736Fx.PerthoInvoke", e); s_perthoPendingCost.Remove(pid); s_perthoPendingAt.Remove(pid); s_perthoPendingWardU.Remove(pid); s_perthoPendingWardI.Remove(pid); }
                }
            }
        }
    }
}

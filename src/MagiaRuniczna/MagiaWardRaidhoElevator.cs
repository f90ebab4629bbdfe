/*
 * A Harmony postfix on Character.UpdateMotion lets the local player ride upward inside the
 * vertical cylinder of an active ward with GunRune 9 and some Zapas left. Each jump press there
 * costs one unit of Zapas and adds upward speed, while descent is capped and a SlowFall status
 * effect is kept on. If the ward's ZDO owner is local, the cost is written straight to the ZDO and
 * the jump happens at once. Otherwise the client sends RpcPay and jumps only when the owner
 * answers with RpcJumpOk. After the player leaves the cylinder, slow fall stays until they touch
 * ground or water. Static fields hold this per-client state: the covering ward, the pay cooldown
 * and whether this class added the effect.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>Raido HOST-F2: Jump on client → RPC to ward owner (ZDO authoritative) → success bumps height + slow fall. Odporność ZapasN&lt;1 = mniej skoków. Nie używa blink.</summary>
    internal static class MagiaWardRaidhoElevator
    {
        /// <summary>
        /// Guards Apply so that a second call does not add a second postfix.
        /// </summary>
        static bool s_patched;
        /// <summary>
        /// Cached stable hash of "SlowFall"; 0 means it has not been computed yet.
        /// </summary>
        static int s_slowFall;
        static bool s_falling;
        /// <summary>
        /// True only after EnsureSlowFall added the effect itself, so ClearFall never removes a
        /// SlowFall that came from elsewhere.
        /// </summary>
        static bool s_seAdded;
        /// <summary>
        /// The ward that covered the player on the last covered update; when it is non-null while
        /// out of cover, the player is falling out of the elevator.
        /// </summary>
        static MagiaWardGun s_active;
        /// <summary>
        /// Earliest Time.time at which TryPayJump may try again.
        /// </summary>
        static float s_payAt;

        internal const string RpcPay = "MR_RaidhoPay";
        internal const string RpcJumpOk = "MR_RaidhoJumpOk";
        static float s_jumpAckUntil;
        static long s_jumpAckPid;

        internal static void Apply(Harmony h)
        {
            if (s_patched) return;
            s_patched = true;
            try
            {
                var upd = AccessTools.Method(typeof(Character), "UpdateMotion");
                if (upd != null)
                    h.Patch(upd, postfix: new HarmonyMethod(typeof(MagiaWardRaidhoElevator), nameof(MotionPost)));
                AccessTools.Method(typeof(Character), "UpdateGroundContact");
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardRaidhoElevator.Apply", e); }
        }

        /// <summary>
        /// Both handlers must be registered on every peer holding the ward's view. The owner
        /// handles RpcPay, and all peers receive RpcJumpOk because it is sent to everybody. The pay
        /// handler captures the view so RPC_Pay can reach the ward component.
        /// </summary>
        internal static void EnsureRpcs(ZNetView nv)
        {
            if (nv == null || !nv.IsValid()) return;
            try
            {
                var bound = nv;
                nv.Register<long>(RpcPay, (sender, pid) => RPC_Pay(bound, sender, pid));
                nv.Register<long>(RpcJumpOk, RPC_JumpOk);
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardRaidhoElevator.EnsureRpcs", e); }
        }

        static void RPC_Pay(ZNetView nv, long sender, long pid)
        {
            try
            {
                // Only the ZDO owner deducts Zapas, so payment is written from a single peer.
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
                var ward = nv.GetComponent<MagiaWardGun>();
                if (ward == null || !ward.WardOn || ward.GunRune != 9) return;
                Player p = null;
                foreach (var x in Player.GetAllPlayers())
                    if (x != null && x.GetPlayerID() == pid) { p = x; break; }
                if (p == null) return;
                var pnv = p.GetComponent<ZNetView>();
                // This is the owner of the paying player's ZDO, or 0 if it cannot be read.
                // SenderMayPay compares it with the RPC sender to decide whether this sender may
                // pay for this player.
                long ow = pnv != null && pnv.IsValid() && pnv.GetZDO() != null ? pnv.GetZDO().GetOwner() : 0;
                if (!MagiaRaidhoPayRules818F.SenderMayPay(sender, ow)) return;
                var area = ward.GetComponent<PrivateArea>();
                // Uses the same 15-unit fallback radius and 100-unit height as FindCover, so the
                // owner re-checks cover against the ward's current position.
                float rad = area != null ? area.m_radius : 15f;
                var ppos = p.transform.position;
                var wpos = ward.transform.position;
                if (!MagiaWard736Rules.InCylinder(ppos.x - wpos.x, ppos.y - wpos.y, ppos.z - wpos.z, rad, 100f))
                    return;
                HandlePayOnWard(ward, nv, pid);
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardRaidhoElevator.RPC_Pay", e); }
        }

        static void RPC_JumpOk(long sender, long pid)
        {
            try
            {
                var lp = Player.m_localPlayer;
                // RpcJumpOk is broadcast, so each client acts only when the id is its own local
                // player.
                if (lp == null || lp.GetPlayerID() != pid) return;
                s_jumpAckUntil = Time.time + 0.35f;
                s_jumpAckPid = pid;
                DoJump(lp);
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardRaidhoElevator.RPC_JumpOk", e); }
        }

        static void DoJump(Player lp)
        {
            if (lp == null) return;
            var pos = lp.transform.position;
            var rb = lp.GetComponent<Rigidbody>();
            if (rb != null)
            {
                var v = rb.linearVelocity;
                // Max keeps any faster upward speed and otherwise raises it to 8.8.
                v.y = Mathf.Max(v.y, 8.8f);
                rb.linearVelocity = v;
            }
            else
            {
                // Without a Rigidbody, the player is moved 4 units up instead of being given
                // speed.
                try { lp.transform.position = pos + Vector3.up * 4f; } catch (Exception e) { MagiaLog.Site("MagiaWardRaidhoElevator.Pos", e); }
            }
            EnsureSlowFall(lp);
        }

        /// <summary>
        /// Picks the nearest qualifying ward by horizontal squared distance (dx²+dz²); height
        /// affects only the cylinder test. For example, wards 3 and 4 units away score 9 and 16, so
        /// the first wins. The radius returned is the winner's radius, or 15 if none qualifies.
        /// </summary>
        static MagiaWardGun FindCover(Vector3 at, out float radius)
        {
            radius = 15f;
            MagiaWardGun best = null;
            float bestD = float.MaxValue;
            for (int i = 0; i < MagiaWardGun.All.Count; i++)
            {
                var w = MagiaWardGun.All[i];
                // Cover needs Zapas above 0.001, but paying for a jump still needs at least 1.
                if (w == null || !w.WardOn || w.Zapas <= 0.001f || w.GunRune != 9) continue;
                var area = w.GetComponent<PrivateArea>();
                float rad = area != null ? area.m_radius : 15f;
                var wp = w.transform.position;
                float dx = at.x - wp.x, dy = at.y - wp.y, dz = at.z - wp.z;
                if (!MagiaWard736Rules.InCylinder(dx, dy, dz, rad, 100f)) continue;
                float d = dx * dx + dz * dz;
                if (d >= bestD) continue;
                bestD = d;
                best = w;
                radius = rad;
            }
            return best;
        }

        static void MotionPost(Character __instance)
        {
            try
            {
                var lp = Player.m_localPlayer;
                // The postfix fires for every Character, so only the local player is handled.
                if (__instance == null || lp == null || __instance != lp) return;
                if (lp.IsDead() || lp.IsTeleporting() || lp.IsAttached())
                {
                    // Death, teleport or being attached ends the elevator state and removes the
                    // effect this class added.
                    ClearFall(lp);
                    return;
                }
                var pos = lp.transform.position;
                float rad;
                var cover = FindCover(pos, out rad);
                if (cover != null)
                {
                    s_active = cover;
                    bool jumpDown = false;
                    try { jumpDown = ZInput.GetButtonDown("Jump") || ZInput.GetButtonDown("JoyJump"); } catch (Exception e) { MagiaLog.Site("MagiaWardRaidhoElevator.Jump", e); }
                    if (jumpDown)
                    {
                        float ceil = cover.transform.position.y + 100f;
                        // Jumps are allowed only while at least 0.5 below the ceiling at the
                        // ward's height plus 100.
                        if (pos.y < ceil - 0.5f)
                        {
                            // TryPayJump returns false during the cooldown, with too little Zapas,
                            // or while waiting on a remote owner. This return also skips this
                            // frame's fall cap.
                            if (!TryPayJump(cover, lp))
                                return; // client czeka na RPC OK — bez darmowego skoku lokalnego
                            DoJump(lp);
                        }
                    }
                    var rb = lp.GetComponent<Rigidbody>();
                    if (rb != null)
                    {
                        var v = rb.linearVelocity;
                        // Downward speed is capped at 3 units per second while covered.
                        if (v.y < -3f) { v.y = -3f; rb.linearVelocity = v; }
                    }
                    EnsureSlowFall(lp);
                    try
                    {
                        // Keeps Character's private m_maxAirAltitude equal to the current height
                        // on every covered update.
                        var maxAlt = AccessTools.Field(typeof(Character), "m_maxAirAltitude");
                        if (maxAlt != null) maxAlt.SetValue(lp, pos.y);
                    }
                    catch (Exception e) { MagiaLog.Site("MagiaWardRaidhoElevator.AirAlt", e); }
                    return;
                }
                if (s_active != null)
                {
                    // The player was covered and has now left the cylinder, so slow fall is kept
                    // until ground or water is reached.
                    s_falling = true;
                    EnsureSlowFall(lp);
                    bool ground = false;
                    bool swim = false;
                    try { ground = lp.IsOnGround(); swim = lp.IsSwimming(); } catch (Exception e) { MagiaLog.Site("MagiaWardRaidhoElevator.Ground", e); }
                    if (ground || swim) ClearFall(lp);
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardRaidhoElevator.Motion", e); }
        }

        static bool TryPayJump(MagiaWardGun ward, Player lp)
        {
            // The 0.15 s cooldown is set before any other check, so failed attempts also use it
            // up.
            if (ward == null || lp == null || Time.time < s_payAt) return false;
            s_payAt = Time.time + 0.15f;
            try
            {
                var nv = ward.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) return false;
                if (nv.IsOwner())
                {
                    // Local owner path: with Zapas 2.5 the ZDO gets 1.5, and below 1 nothing is
                    // paid and no jump happens.
                    if (ward.Zapas < 1f) return false;
                    nv.GetZDO().Set(MagiaWardGun.KZapas, Mathf.Max(0f, ward.Zapas - 1f));
                    return true;
                }
                nv.InvokeRPC(RpcPay, lp.GetPlayerID());
                // Returns false so MotionPost does not jump locally; the jump waits for RpcJumpOk.
                return false; // wait RPC_JumpOk
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardRaidhoElevator.Pay", e); return false; }
        }

        internal static void HandlePayOnWard(MagiaWardGun ward, ZNetView nv, long pid)
        {
            if (ward == null || nv == null || !nv.IsOwner()) return;
            if (ward.Zapas < 1f) return;
            // Deducts first, then broadcasts the acknowledgement; only the client whose player id
            // matches jumps in RPC_JumpOk.
            nv.GetZDO().Set(MagiaWardGun.KZapas, Mathf.Max(0f, ward.Zapas - 1f));
            try { nv.InvokeRPC(ZNetView.Everybody, RpcJumpOk, pid); } catch (Exception e) { MagiaLog.Site("MagiaWardRaidhoElevator.AckJump", e); }
        }

        static void EnsureSlowFall(Player p)
        {
            try
            {
                if (s_slowFall == 0) s_slowFall = StringExtensionMethods.GetStableHashCode("SlowFall");
                var sem = p.GetSEMan();
                if (sem == null || ObjectDB.instance == null) return;
                // If ObjectDB has no SlowFall effect, nothing is added.
                if (ObjectDB.instance.GetStatusEffect(s_slowFall) == null) return;
                if (!sem.HaveStatusEffect(s_slowFall))
                {
                    // The effect is added only when missing, and s_seAdded is set only here.
                    sem.AddStatusEffect(s_slowFall, true);
                    s_seAdded = true;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardRaidhoElevator.SlowFall", e); }
        }

        static void ClearFall(Player p)
        {
            s_active = null;
            s_falling = false;
            // If this class did not add the effect, state is reset without touching the player's
            // effects.
            if (!s_seAdded || p == null) { s_seAdded = false; return; }
            try { p.GetSEMan()?.RemoveStatusEffect(s_slowFall, true); }
            catch (Exception e) { MagiaLog.Site("MagiaWardRaidhoElevator.Clear", e); }
            s_seAdded = false;
        }
    }
}

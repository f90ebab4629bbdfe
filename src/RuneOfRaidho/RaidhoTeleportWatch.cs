/*
 * Watches the local player's teleport once Started records it, and if the player is still
 * teleporting after 25 s, ends the teleport by hand. Started stores the target, a name, an
 * optional source position and the start time. Tick, called repeatedly, drops the watch when the
 * teleport has ended or no local player exists. Once the limit passes, it picks a destination:
 * ground at the target, or the source when WatchShouldRollback agrees and a source was given. It
 * then moves the player there and clears the player's private teleport fields. Only one watch
 * exists, so a new Started replaces the running one.
 */
using HarmonyLib;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfRaidho
{
    internal static class RaidhoTeleportWatch
    {
        internal const float StuckSec = 25f;
        /// <summary>
        /// Harmony field refs to Player's private teleport flag and timer, written only when a
        /// stuck teleport is ended.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, bool> s_tp = AccessTools.FieldRefAccess<Player, bool>("m_teleporting");
        private static readonly AccessTools.FieldRef<Player, float> s_timer = AccessTools.FieldRefAccess<Player, float>("m_teleportTimer");
        /// <summary>
        /// -1 means no teleport is being watched.
        /// </summary>
        private static float s_start = -1f;
        private static Vector3 s_target;
        private static Vector3 s_source;
        /// <summary>
        /// Separates "no source" from a real source at the origin, since the zero vector is a valid
        /// position.
        /// </summary>
        private static bool s_haveSource;
        private static string s_name;
        internal static void Started(Vector3 target, string name)
        {
            Started(target, name, default, false);
        }
        /// <summary>Wariant ze źródłem — gdy cel nie da gruntu, gracz wraca na start.</summary>
        internal static void Started(Vector3 target, string name, Vector3 source)
        {
            Started(target, name, source, true);
        }

        private static void Started(Vector3 target, string name, Vector3 source, bool haveSource)
        {
            s_start = Time.time;
            s_target = target;
            s_name = name;
            s_source = source;
            s_haveSource = haveSource;
        }
        /// <summary>
        /// Rescue needs an active teleport, an active watch (start &gt;= 0) and strictly more than
        /// 25 s elapsed. Example: with start 100, time 125 gives 25, which is not &gt; 25; time
        /// 125.1 triggers it.
        /// </summary>
        internal static bool ShouldRescue(bool teleporting, float now, float start)
        {
            return teleporting && start >= 0f && now - start > StuckSec;
        }

        internal static void Tick()
        {
            if (s_start < 0f) return;
            Player pl = Player.m_localPlayer;
            // Without a local player there is nothing to move, so the watch is dropped.
            if (pl == null) { s_start = -1f; return; }
            bool tp = pl.IsTeleporting();
            if (!tp)
            {
                RuneOfRaidhoPlugin.Log?.LogInfo("Raidho: przejście do „" + s_name + "” zakończone po " + (Time.time - s_start).ToString("0.0") + " s");
                s_start = -1f;
                return;
            }
            // Before the limit Tick returns and checks again on the next call.
            if (!ShouldRescue(tp, Time.time, s_start)) return;
            try
            {
                bool zone = ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(ZoneSystem.GetZone(s_target));
                bool area = ZNetScene.instance != null && ZNetScene.instance.IsAreaReady(s_target);
                bool grounded = false;
                Vector3 dest = s_target;
                if (ZoneSystem.instance != null)
                {
                    float gy;
                    // A found floor counts as ground. Otherwise the solid height plus 0.5 is used
                    // when it is nonzero or the zone is loaded, but counts as ground only if the
                    // zone is loaded. With neither, dest keeps the target height.
                    if (ZoneSystem.instance.FindFloor(s_target, out gy)) { dest.y = gy; grounded = true; }
                    else { float sy = ZoneSystem.instance.GetSolidHeight(s_target); if (sy != 0f || zone) { dest.y = sy + 0.5f; grounded = zone; } }
                }
                if (MagiaBifrostAudit923Rules.WatchShouldRollback(grounded, area, Time.time - s_start, StuckSec) && s_haveSource)
                {
                    dest = s_source; // cel nie dał gruntu → wracamy, skąd startowaliśmy
                    RuneOfRaidhoPlugin.Log?.LogWarning("Raidho: przejście do „" + s_name + "” utknęło " + StuckSec.ToString() + " s bez potwierdzonej ziemi (strefa=" + zone + ", obszar=" + area + ") – wracam do źródła");
                    pl.Message(MessageHud.MessageType.TopLeft, "Raidho: przejście nie potwierdzone — wrócono na start");
                }
                else
                {
                    RuneOfRaidhoPlugin.Log?.LogWarning("Raidho: przejście do „" + s_name + "” utknęło " + StuckSec.ToString() + " s (strefa wczytana=" + zone + ", obszar gotowy=" + area + ") – kończę je na ziemi celu (y " + dest.y.ToString("0.0") + ")");
                    pl.Message(MessageHud.MessageType.TopLeft, "Raidho: przejście dokończone awaryjnie");
                }
                pl.transform.position = dest;
                var rb = pl.GetComponent<Rigidbody>();
                // Zeroing velocity stops leftover motion from carrying the player off the new
                // spot.
                if (rb != null) rb.linearVelocity = Vector3.zero;
                // Clearing the flag and timer ends the game's teleport state, so IsTeleporting no
                // longer reports true.
                s_tp(pl) = false; s_timer(pl) = 0f;
                // ResetCloth is found by reflection and skipped if absent. Its own catch keeps a
                // failure there from reaching the outer handler.
                try { AccessTools.Method(typeof(Player), "ResetCloth")?.Invoke(pl, null); }
                catch (System.Exception ex) { MagiaRuniczna.MagiaLog.Site("RaidhoTeleportWatch.ResetCloth", ex); }
            }
            catch (System.Exception ex) { MagiaRuniczna.MagiaLog.Site("RaidhoTeleportWatch.Tick", ex); }
            // The watch ends after a rescue attempt even if that attempt threw.
            s_start = -1f;
        }
    }
}

/*
 * Watches the local player's teleport from a per-frame Tick and forces an end once it has run
 * longer than StuckSec. Tick keeps the start time in s_since and resets it whenever no teleport is
 * running. On rescue it reads and writes the player's private teleport fields through references
 * that Bind sets up once. Missing builds the log text by counting objects in the target zone that
 * have network data but no spawned instance.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace MagiaRuniczna
{
    /// Pilnuje teleportu lokalnego gracza. Gdy trwa dłużej niż StuckSec, kończy go awaryjnie:
    /// daleki na ziemi celu, bliski (np. drzwi krypty) powrotem na pozycję startową. Zeruje
    /// m_teleporting i licznik, woła ResetCloth i loguje prefaby strefy celu bez instancji.
    internal static class MagiaTeleportWatch
    {
        /// <summary>
        /// Time.time at which the current teleport was first seen; -1 means no start is recorded,
        /// and ShouldRescue never fires for a negative value.
        /// </summary>
        private static float s_since = -1f;
        internal const float StuckSec = 25f;             // po tylu sekundach teleport uznajemy za zawieszony

        /// <summary>
        /// Reused by Missing and cleared before each fill, so results never carry over between
        /// calls.
        /// </summary>
        private static readonly System.Collections.Generic.List<ZDO> s_buf = new System.Collections.Generic.List<ZDO>(256);

        private static AccessTools.FieldRef<Player, bool> s_tp;
        private static AccessTools.FieldRef<Player, bool> s_distant;
        private static AccessTools.FieldRef<Player, float> s_timer;
        private static AccessTools.FieldRef<Player, Vector3> s_from;
        private static AccessTools.FieldRef<Player, Vector3> s_target;
        private static AccessTools.FieldRef<Player, Quaternion> s_fromRot;

        private static void Bind()
        {
            // Only s_tp is checked because all six references are assigned together here.
            if (s_tp != null) return;
            s_tp = AccessTools.FieldRefAccess<Player, bool>("m_teleporting");
            s_distant = AccessTools.FieldRefAccess<Player, bool>("m_distantTeleport");
            s_timer = AccessTools.FieldRefAccess<Player, float>("m_teleportTimer");
            s_from = AccessTools.FieldRefAccess<Player, Vector3>("m_teleportFromPos");
            s_target = AccessTools.FieldRefAccess<Player, Vector3>("m_teleportTargetPos");
            s_fromRot = AccessTools.FieldRefAccess<Player, Quaternion>("m_teleportFromRot");
        }

        /// Ratunek, gdy teleport trwa od `since` dłużej niż StuckSec.
        internal static bool ShouldRescue(bool teleporting, float now, float since)
        {
            // The comparison is strict. With since=100, now=125 gives 25 and no rescue, while
            // now=125.1 gives 25.1 and a rescue.
            return teleporting && since >= 0f && (now - since) > StuckSec;
        }

        internal static void Tick()
        {
            Player p = Player.m_localPlayer;
            // Any frame without a running teleport restarts timing, so the 25 s count is per
            // teleport and not cumulative.
            if (p == null || (!p.IsTeleporting()))
            {
                s_since = -1f;
                return;
            }
            // The first teleporting frame only records the start; the check begins on the next
            // call.
            if (s_since < 0f) { s_since = Time.time; return; }
            if (!ShouldRescue(true, Time.time, s_since)) return;
            // Cleared before the rescue, so if anything below throws while the player is still
            // teleporting, the next Tick waits another 25 s instead of retrying every frame.
            s_since = -1f;
            try
            {
                Bind();
                Vector3 target = s_target(p);
                bool distant = s_distant(p);
                string pending = Missing(target);
                Vector3 dest;
                if (distant)
                {
                    // Daleki teleport: kończymy na ziemi w miejscu docelowym.
                    dest = target;
                    if (ZoneSystem.instance != null)
                    {
                        // A floor found at the target is used first; otherwise the player lands
                        // half a unit above the solid height. Without ZoneSystem the raw target
                        // height is kept.
                        if (ZoneSystem.instance.FindFloor(target, out var floor)) dest.y = floor;
                        else dest.y = ZoneSystem.instance.GetSolidHeight(target) + 0.5f;
                    }
                }
                else
                {
                    // Bliski teleport: powrót na pozycję i obrót startowy.
                    dest = s_from(p);
                    // Only the near case restores rotation; the distant case keeps the current
                    // facing.
                    p.transform.rotation = s_fromRot(p);
                }
                p.transform.position = dest;
                var rb = p.GetComponent<Rigidbody>();
                // Zeroed so the body does not carry velocity from the stalled transition into the
                // new position.
                if (rb != null) rb.linearVelocity = Vector3.zero;
                s_tp(p) = false;
                s_timer(p) = 0f;
                try
                {
                    // Looked up by name on each rescue; if not found, method is null and the call
                    // is skipped. Its own catch lets the warning and message below still run.
                    var method = AccessTools.Method(typeof(Player), "ResetCloth");
                    method?.Invoke(p, null);
                }
                catch (System.Exception ex) { MagiaLog.Site("MagiaTeleportWatch.ResetCloth", ex); }
                MagiaRunicznaPlugin.Log?.LogWarning($"Teleport utknął {StuckSec} s ({(distant ? "daleki" : "bliski, np. drzwi krypty")}, cel {target:F0}); obiekty bez instancji: {pending} – {(distant ? "kończę na ziemi celu" : "wracam do miejsca startu, spróbuj ponownie")}");
                p.Message(MessageHud.MessageType.Center, distant ? "Przejście dokończone awaryjnie" : "Przejście się zacięło – spróbuj ponownie");
            }
            catch (System.Exception ex) { MagiaLog.Site("MagiaTeleportWatch.Tick", ex); }
        }

        /// <summary>
        /// Returns a "name xCount" list of prefab types in the target's zone that have a ZDO and a
        /// known prefab but no scene instance. For example, two A and one B give "A x2, B x1".
        /// Fixed strings mark the other outcomes: "?" when a manager is absent, "strefa
        /// niewczytana" for an unloaded zone, "brak" for none, and "błąd" on exception.
        /// </summary>
        private static string Missing(Vector3 target)
        {
            try
            {
                if (ZoneSystem.instance == null || ZDOMan.instance == null || ZNetScene.instance == null) return "?";
                Vector2s zone = ZoneSystem.GetZone(target);
                if (!ZoneSystem.instance.IsZoneLoaded(zone)) return "strefa niewczytana";
                s_buf.Clear();
                ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(1, 0), s_buf, null);
                var miss = new System.Collections.Generic.Dictionary<string, int>();
                foreach (var z in s_buf)
                {
                    if (z == null) continue;
                    var prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
                    if (prefab == null) continue;
                    if (ZNetScene.instance.FindInstance(z) != null) continue;
                    miss.TryGetValue(prefab.name, out int n);
                    miss[prefab.name] = n + 1;
                }
                if (miss.Count == 0) return "brak";
                var b = new System.Text.StringBuilder();
                foreach (var kv in miss) b.Append(kv.Key).Append(" x").Append(kv.Value).Append(", ");
                // Every entry is appended with a trailing ", ", which is trimmed from the end.
                return b.ToString().TrimEnd(',', ' ');
            }
            catch (System.Exception ex) { MagiaLog.Site("MagiaTeleportWatch.Missing", ex); return "błąd"; }
        }
    }
}

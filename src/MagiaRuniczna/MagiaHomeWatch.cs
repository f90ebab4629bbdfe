/*
 * Once per second of game time, while the HomeRest amulet effect is active and the player is
 * alive, it scans the WearNTear pieces within 60 units that this player created and records each
 * piece's health percentage. A drop since the previous scan posts a top-left message with the
 * piece's name and compass direction, at most once every 5 s. Each scan stamps the entries it saw.
 * Entries left unstamped are removed, so pieces that leave range or vanish drop out of the table.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    // Amulet (HomeRest): pilnuje budowli gracza w pobliżu - spadek HP od ostatniego skanu
    // daje komunikat ze stroną świata.
    internal static class MagiaHomeWatch
    {
        /// <summary>
        /// Last observed health, the position where the piece was first seen, its name token, and
        /// the number of the scan that last saw it.
        /// </summary>
        private sealed class Seen
        {
            internal float Health;
            internal Vector3 Point;
            internal string Name;
            internal int Stamp;
        }

        private static readonly Dictionary<WearNTear, Seen> Pieces = new Dictionary<WearNTear, Seen>();
        private static readonly List<WearNTear> Gone = new List<WearNTear>();
        private static Player s_player;
        private static float s_next;
        private static float s_notice;
        private static int s_stamp;

        internal static void Tick(Player player)
        {
            // A different player, or any condition turning off, wipes the history so that damage
            // is never judged against old readings. The second check then lets an enabled new
            // player continue with an empty table.
            if (player == null || player != s_player || !MagiaEnchantReactions.On || !MagiaAmuletPassive.Eff(MagiaAmuletPassive.Fx.HomeRest) || player.IsDead())
            {
                Pieces.Clear();
                s_player = player;
                if (player == null || !MagiaEnchantReactions.On || !MagiaAmuletPassive.Eff(MagiaAmuletPassive.Fx.HomeRest) || player.IsDead()) return;
            }
            if (Time.time < s_next) return;
            s_next = Time.time + 1f;
            s_stamp++;
            const float range = 60f;
            foreach (WearNTear wear in WearNTear.GetAllInstances())
            {
                if (wear == null) continue;
                if ((wear.transform.position - player.transform.position).sqrMagnitude > range * range) continue;
                Piece piece = wear.GetComponent<Piece>();
                // Tylko elementy postawione przez gracza.
                if (piece == null || piece.GetCreator() != player.GetPlayerID()) continue;
                float now = wear.GetHealthPercentage();
                if (!MagiaItemEnergyRules.Finite(now)) continue;
                if (Pieces.TryGetValue(wear, out Seen seen))
                {
                    // The 0.0001 margin ignores float noise. A piece seen for the first time is
                    // only recorded and never reported.
                    if (now + 0.0001f < seen.Health) Notice(player, seen, "uszkodzono");
                    seen.Health = now;
                    seen.Stamp = s_stamp;
                }
                else if (Pieces.Count < 2048)
                {
                    Pieces[wear] = new Seen { Health = now, Point = wear.transform.position, Name = piece.m_name, Stamp = s_stamp };
                }
            }
            Gone.Clear();
            foreach (KeyValuePair<WearNTear, Seen> row in Pieces)
                if (row.Value.Stamp != s_stamp) Gone.Add(row.Key);
            foreach (WearNTear wear in Gone) Pieces.Remove(wear);
        }

        private static void Notice(Player player, Seen piece, string verb)
        {
            if (Time.time < s_notice) return;
            s_notice = Time.time + 5f;
            Vector3 delta = piece.Point - player.transform.position;
            // Picks the dominant horizontal axis. For example, a delta of (10, y, -3) gives
            // "wschód", because |x| > |z|.
            string bearing = Mathf.Abs(delta.x) > Mathf.Abs(delta.z)
                ? delta.x > 0f ? "wschód" : "zachód"
                : delta.z > 0f ? "północ" : "południe";
            string name = Localization.instance != null ? Localization.instance.Localize(piece.Name) : piece.Name;
            player.Message(MessageHud.MessageType.TopLeft, "Dom: " + verb + " " + name + " — " + bearing, 0, null, false);
        }
    }
}

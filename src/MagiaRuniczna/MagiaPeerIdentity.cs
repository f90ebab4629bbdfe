/*
 * Decides whether the peer that sent an RPC controls a network view or a player character, going
 * by ZDO ownership: on the server through the peer's character record, and elsewhere through
 * loaded player objects.
 */
namespace MagiaRuniczna
{
    internal static class MagiaPeerIdentity
    {
        internal static bool OwnsView(long sender, ZNetView view)
        {
            return sender != 0L && view != null && view.IsValid() && view.GetZDO() != null &&
                   view.GetZDO().GetOwner() == sender;
        }

        internal static bool ControlsCharacter(long sender, long playerId)
        {
            if (sender == 0L || playerId == 0L) return false;
            // On the server the peer's character record answers first; if it fails, or off the
            // server, loaded players with that ID are searched.
            if (ZNet.instance != null && ZNet.instance.IsServer() && OwnsCharacter(sender, playerId)) return true;
            foreach (var cand in Player.GetAllPlayers())
            {
                if (cand == null || cand.GetPlayerID() != playerId) continue;
                if (OwnsView(sender, cand.GetComponent<ZNetView>())) return true;
            }
            return false;
        }

        internal static bool OwnsCharacter(long sender, long playerId)
        {
            var net = ZNet.instance;
            if (net == null || !net.IsServer() || playerId == 0L) return false;
            // A zero sender or this machine's own UID means the host itself made the call, so the
            // host's local player is compared.
            if (sender == 0L || sender == ZNet.GetUID())
            {
                var own = Player.m_localPlayer;
                return own != null && own.GetPlayerID() == playerId;
            }
            var peer = net.GetPeer(sender);
            if (peer == null || peer.m_characterID == ZDOID.None || ZDOMan.instance == null)
                return false;
            var czd = ZDOMan.instance.GetZDO(peer.m_characterID);
            // The character ZDO must be owned by the sender and also carry the claimed player ID.
            return czd != null && czd.GetOwner() == sender
                   && czd.GetLong(ZDOVars.s_playerID, 0L) == playerId;
        }

        internal static bool Matches(long sender, long playerId, UnityEngine.Vector3 at, float range)
        {
            if (!MagiaBiomeRules.Finite(at.x) || !MagiaBiomeRules.Finite(at.y) || !MagiaBiomeRules.Finite(at.z))
                return false;
            foreach (var cand in Player.GetAllPlayers())
            {
                // Dead players are skipped, and the loop returns on the first live match, so a
                // later player with the same ID is never checked.
                if (cand == null || cand.GetPlayerID() != playerId || cand.IsDead()) continue;
                var view = cand.GetComponent<ZNetView>();
                // Compared squared: with range 5, a player 4 units away gives 16, which is within
                // 25.
                return view != null && view.IsValid() && view.GetZDO().GetOwner() == sender
                    && (cand.transform.position - at).sqrMagnitude <= range * range;
            }
            return false;
        }
    }
}

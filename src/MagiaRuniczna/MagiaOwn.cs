using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Bezpieczna własność obiektów (ZDO).
    /// Zmiany ZDO i Destroy wymagają IsOwner() – stąd ta klasa pilnuje właściwej kolejności.
    /// </summary>
    public static class MagiaOwn
    {
        /// <summary>
        /// Returns whether this client owns the object after trying to claim it; a failed claim
        /// still reports the real ownership.
        /// </summary>
        public static bool Claim(ZNetView nv)
        {
            if (nv == null || !nv.IsValid())
                return false;
            try
            {
                if (!nv.IsOwner())
                    nv.ClaimOwnership();
            }
            catch (System.Exception ex)
            {
                MagiaLog.Site("MagiaOwn.Claim#1", ex);
            }
            return nv.IsOwner();
        }

        /// <summary>
        /// Czysta reguła do testów offline.
        ///
        /// Zasady:
        ///  - słup trwały nigdy nie jest usuwany;
        ///  - obiekt z metką twórcy usuwa tylko twórca (ID gracza lub sesji);
        ///  - obiekt bez metki usuwa host albo właściciel ZDO.
        /// </summary>
        public static bool MayRemove(long creator, long myPid, long mySession, bool inPillar, bool isHost, bool zdoMine)
        {
            if (inPillar)
                return false;          // słup trwały
            // A tagged object matches either the player ID or the session ID; a session ID of 0
            // never matches.
            if (creator != 0)
                return creator == myPid || (mySession != 0 && creator == mySession);
            // bez metki twórcy: host lub właściciel ZDO
            return isHost || zdoMine;
        }

        public static bool MayRemoveLocal(ZNetView nv, string creatorKey)
        {
            try
            {
                Player local = Player.m_localPlayer;
                if (nv == null || !nv.IsValid() || local == null)
                    return false;
                ZDO zdo = nv.GetZDO();
                bool isHost = ZNet.instance != null && ZNet.instance.IsServer();
                // The persistent pillar flag is checked first in MayRemove, so pillars stay even
                // for host or creator.
                return MayRemove(zdo.GetLong(creatorKey, 0), local.GetPlayerID(), ZDOMan.GetSessionID(),
                    zdo.GetBool("magia_slup", false), isHost, nv.IsOwner());
            }
            catch (System.Exception ex)
            {
                MagiaLog.Site("MagiaOwn.L42", ex);
                return false;
            }
        }

        public static void Destroy(GameObject go)
        {
            if (go == null)
                return;
            ZNetView nv = go.GetComponent<ZNetView>();
            // Objects with no live network view are destroyed locally only; there is no ZDO to
            // own.
            if (nv == null || !nv.IsValid() || ZNetScene.instance == null)
            {
                Object.Destroy(go);
                return;
            }
            // Objects held by the ritual are kept, even when the caller asked for removal.
            if (MagiaStarRitual.Holds(nv.GetZDO()))
                return;            // obiekt trzymany przez rytuał – nie kasuj
            // Ownership is claimed before the networked destroy because the destroy needs this
            // client to own the object.
            Claim(nv);
            ZNetScene.instance.Destroy(go);
        }
    }
}

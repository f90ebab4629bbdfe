/*
 * Runs on each pillar to settle the case where two pillars end up on the same ship. Starting 3 s
 * after Awake and then every 1.5 s, the ZDO owner builds the ordering key of its own pillar and of
 * every other placed pillar verified on the same ship. It destroys its own pillar when there are
 * already enough older pillars to fill the limit. Only the owner acts, so each pillar is judged on
 * a single client.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// 0.40.113: strażnik na każdym słupie. Gdy dwóch graczy postawi słupy na tym samym
    /// statku jednocześnie, właściciel ZDO sprawdza kolejność (czas postawienia, potem ZDOID)
    /// i usuwa swój słup, jeśli starszych jest już tyle, ile wynosi limit.
    /// </summary>
    public sealed class MagiaPillarShipGuard : MonoBehaviour
    {
        private ZNetView _nv;
        private MagiaPillarPiece _piece;
        private float _nextAt;

        private void Awake()
        {
            _nv = GetComponent<ZNetView>();
            _piece = GetComponent<MagiaPillarPiece>();
            // The first check runs 3 s after Awake.
            _nextAt = Time.time + 3f;
        }

        private void LateUpdate()
        {
            if (Time.time < _nextAt) return;
            _nextAt = Time.time + 1.5f;
            try { Check(); }
            catch (Exception e) { MagiaLog.Site("MagiaPillarShipGuard.Check", e); }
        }

        /// <summary>
        /// One list is shared by all guards and is cleared at the start of each check. LateUpdate
        /// runs on Unity's main thread, so two checks never fill the list at the same time.
        /// </summary>
        private static readonly List<MagiaPillarShipRules.Key> s_keys =
            new List<MagiaPillarShipRules.Key>();

        private void Check()
        {
            // Non-owners return here, so only the client that owns the ZDO may remove the pillar.
            if (_nv == null || !_nv.IsValid() || _piece == null || !_nv.IsOwner()) return;
            long u, i;
            if (!_piece.ShipKey(out u, out i)) return;
            // Liczą się tylko słupy, których statek sprawdzono w tej sesji.
            if (!_piece.ShipVerified) return;
            ZDO z = _nv.GetZDO();
            // The own key is the placement time stored under mr_ps_t (0 when absent) plus this
            // pillar's ZDOID.
            MagiaPillarShipRules.Key me = new MagiaPillarShipRules.Key(z.GetLong("mr_ps_t", 0L), z.m_uid.UserID, z.m_uid.ID);
            s_keys.Clear();
            foreach (MagiaPillarPiece p in MagiaPillarPiece.All)
            {
                if (p == null || p == _piece || !p.Placed) continue;
                long pu, pi;
                if (!p.ShipKey(out pu, out pi) || pu != u || pi != i || !p.ShipVerified) continue;
                s_keys.Add(p.ShipOrderKey());
            }
            if (!MagiaPillarShipRules.IsExcess(me, s_keys, MagiaPillarShip.LimitNow)) return;
            MagiaRunicznaPlugin.Log?.LogWarning("Usuwam SŁUP " + gameObject.name + " w " + transform.position.ToString("F1") +
                " | powód: drugi słup na tym samym statku (wyścig dwóch graczy), młodszy znika, limit " + MagiaPillarShip.LimitNow +
                " | kto: " + MagiaShipPin.Who(z, true) +
                " | statek ZDOID " + u + ":" + i + " (sprawdzony w tej sesji), słupów starszych na statku: " + s_keys.Count);
            // The pillar's zones are removed before the network object is destroyed.
            _piece.RemoveAllZonesNow();
            if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        }
    }
}

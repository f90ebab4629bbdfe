using System;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// 0.40.1048 – wspólny model zerwania kręgu. Klient prosi trasą Everybody, właściciel ZDO
    /// wpisuje trwały stan, wraca do wszystkich, a lokalna animacja startuje od Time.time odebrania.
    /// Upływ czasu liczy się na każdym kliencie, bez replikowanego postępu. Kolejne retransmisje
    /// nie restartują już rozpoczętego zerwania.
    /// </summary>
    internal sealed class CircleBreak
    {
        private readonly string _rpc;
        private readonly string _zKey;
        private readonly Func<long, bool> _allowed;
        private readonly Action _onBreak;
        private readonly string _site;
        private ZNetView _nv;

        internal readonly float Seconds;
        internal bool Active { get; private set; }
        internal float Start { get; private set; }
        /// <summary>
        /// Seconds of zero or less count as finished at once. Otherwise, with Seconds 4, one second
        /// after Start gives 0.25.
        /// </summary>
        internal float Progress => Seconds <= 0f ? 1f : Mathf.Clamp01((Time.time - Start) / Seconds);

        internal CircleBreak(string rpc, string zKey, float seconds, Func<long, bool> allowed,
            Action onBreak, string site)
        {
            _rpc = rpc;
            _zKey = zKey;
            Seconds = seconds;
            _allowed = allowed;
            _onBreak = onBreak;
            _site = site;
        }

        internal static bool Allowed(bool enabled, bool ownOnly, long owner, long playerId)
            => enabled && (!ownOnly || owner == 0L || owner == playerId);

        internal void Register(ZNetView nv)
        {
            _nv = nv;
            nv?.Register<long>(_rpc, Rpc);
        }

        /// <summary>
        /// Once a break is active, requests and RPCs are ignored, so retransmissions never restart
        /// it.
        /// </summary>
        private bool Ready => !Active && _nv != null && _nv.IsValid();

        internal void Request(long playerId)
        {
            if (!Ready || !_allowed(playerId)) return;
            // 0.40.1048-P7: lokalny błysk jest TYLKO reakcją na pomyślne sprawdzenia.
            MagiaCircleBurst.FromObject(_nv.gameObject);
            // Właściciel zapisuje stan od razu; pozostali czekają na RPC.
            if (_nv.IsOwner())
            {
                _nv.GetZDO().Set(_zKey, true);
                Begin();
            }
            // This goes to everybody including the sender. On the owner it arrives with Active
            // already set and is dropped.
            _nv.InvokeRPC(ZNetView.Everybody, _rpc, playerId);
        }

        private void Rpc(long sender, long playerId)
        {
            if (!Ready || !_allowed(playerId)) return;
            // 0.40.1161-W2: zerwanie startuje wyłącznie, gdy nadawca steruje zgłoszoną postacią
            // albo (u nie-właściciela) jest właścicielem widoku kręgu.
            if (!MagiaCircleBreakRules818.Accept(
                    MagiaPeerIdentity.ControlsCharacter(sender, playerId),
                    MagiaPeerIdentity.OwnsView(sender, _nv), _nv.IsOwner()))
            {
                MagiaLog.Throttled("krag.zerwanie818", _site + ": odrzucono zerwanie kręgu – nadawca " +
                    sender + " nie steruje postacią " + playerId, 30f, BepInEx.Logging.LogLevel.Warning);
                return;
            }
            if (_nv.IsOwner())
            {
                _nv.GetZDO().Set(_zKey, true);
                // The owner re-broadcasts requests from other peers so every client starts. Its
                // own request was already broadcast by Request.
                if (sender != ZDOMan.GetSessionID())
                    _nv.InvokeRPC(ZNetView.Everybody, _rpc, playerId);
            }
            Begin();
        }

        internal void Begin()
        {
            // Begin is idempotent. If onBreak throws it is logged, and the break still stays
            // Active.
            if (Active) return;
            Active = true;
            Start = Time.time;
            try { _onBreak?.Invoke(); }
            catch (Exception e) { MagiaLog.Site(_site, e); }
        }
    }

    /// <summary>0.40.1161-W2 – czysta reguła przyjęcia żądania zerwania kręgu.</summary>
    internal static class MagiaCircleBreakRules818
    {
        internal static bool Accept(bool senderControlsPlayer, bool senderOwnsCircle, bool iAmOwner)
            => senderControlsPlayer || (!iAmOwner && senderOwnsCircle);
    }
}

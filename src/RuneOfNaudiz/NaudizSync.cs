/*
 * Shows one player's Naudiz field on the machines of other peers. The owning client calls
 * SendState for each heartbeat and SendEnd when the field closes, and both go to every peer
 * through one ZNetView RPC. Each receiving copy of this component checks the packet and keeps a
 * display-only NaudizField. Update hides that field when heartbeats stop, rescans for enemies
 * twice a second, and streams visuals at them from that local target list. A Harmony postfix on
 * Player.Awake attaches the component to each player, and Ensure covers any player the patch
 * missed.
 */
using HarmonyLib;
using UnityEngine;
using MagiaRuniczna;

namespace RuneOfNaudiz
{
    /// <summary>
    /// Multiplayer wire for the Naudiz field. Other peers cannot see the local player's buff,
    /// so only the owner's client broadcasts the field geometry; everyone else runs a
    /// NaudizField purely for display and re-derives the enemies inside it. No gameplay
    /// authority crosses the wire.
    /// A client without the mod never registers the RPC.
    /// </summary>
    internal class NaudizSync : MonoBehaviour
    {
        private const string RpcState = "RPC_NaudizState";
        private const float RemoteTimeout = 1.5f;  // silence longer than the longest heartbeat
        private const float RemoteScanSec = 0.5f;

        private ZNetView _nview;
        private Player _player;
        private bool _ready;

        private NaudizField _remote;
        /// <summary>
        /// Used as the target cap until a heartbeat brings a non-zero value.
        /// </summary>
        private int _remoteMax = 10;
        /// <summary>
        /// Starts far in the past so the timeout in Update already counts as expired before any
        /// heartbeat arrives.
        /// </summary>
        private float _lastHeard = -999f;
        private float _nextScan;
        private float _streamAcc;
        private readonly System.Collections.Generic.List<Character> _targets =
            new System.Collections.Generic.List<Character>(8);

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _player = GetComponent<Player>();
            TryRegister();
        }

        private void OnDestroy()
        {
            if (_remote != null)
            {
                try { UnityEngine.Object.Destroy(_remote.gameObject); }
                catch (System.Exception e) { MagiaLog.Site("NaudizSync.OnDestroy#1", e); }
                _remote = null;
            }
        }

        /// <summary>
        /// Does nothing once registration has succeeded. Update calls it again until it does,
        /// because the ZNetView may be missing during Awake.
        /// </summary>
        private void TryRegister()
        {
            if (_ready) return;
            if (_nview == null) _nview = GetComponent<ZNetView>();
            if (_nview == null) return;
            try
            {
                _nview.Register<ZPackage>(RpcState, RPC_State);
                _ready = true;
            }
            catch (System.Exception e) { MagiaLog.Site("NaudizSync.TryRegister#1", e); }
        }

        private void RPC_State(long sender, ZPackage pkg)
        {
            try
            {
                // InvokeRPC to Everybody also reaches the sending peer, so packets this peer sent
                // to itself are dropped here.
                if (ZNet.instance != null && sender == ZNet.GetUID()) return; // the host's own send is local
                if (pkg == null || !MagiaPeerIdentity.OwnsView(sender, _nview)) return;
                // Example: SendState with maxTargets 6 writes 1 | 6 << 8 = 1537. Here kind = 1537
                // >> 8 = 6 and packed = 1537 & 0xFF = 1, which is a heartbeat.
                int packed = pkg.ReadInt();      // kind | maxTargets << 8
                int kind = packed >> 8;
                if (kind < 0 || kind > 255) return;
                packed &= 0xFF;
                Vector3 c = pkg.ReadVector3();
                float r = pkg.ReadSingle();
                // packed is 1 for a heartbeat, 0 for an end and 2 for an end with a pulse. Any
                // other value, or a negative or non-finite radius or centre, drops the packet
                // before it touches the field.
                if (packed < 0 || packed > 2
                    || !MagiaTx.Finite(r) || r < 0f
                    || !MagiaTx.Finite(c.x) || !MagiaTx.Finite(c.y) || !MagiaTx.Finite(c.z)) return;
                // Only heartbeats carry a fresh maxTargets; end packets zero it, so the
                // remote's own enemy scan keeps the last known value until the fade-out.
                if (kind > 0) _remoteMax = kind;

                // The display field is created on the first valid packet and destroyed in
                // OnDestroy.
                if (_remote == null) _remote = NaudizField.Create("NaudizRemote");
                _remote.SetSource(_player);

                if (packed == 1)
                {
                    _remote.Show(c, r);
                    _lastHeard = Time.time;
                }
                else
                {
                    // closing beat: geometry is the last heartbeat; pulses at the wielder
                    _remote.SetTarget(c, r);
                    if (packed == 2 && _player != null) _remote.PlayPulse(_player.GetCenterPoint(), 42);
                    _remote.Hide();
                    _targets.Clear();
                }
            }
            catch (System.Exception e) { MagiaLog.Site("NaudizSync.RPC_State#1", e); }
        }

        private void Update()
        {
            if (!_ready) TryRegister();

            if (_remote == null || !_remote.Active) return;
            try
            {
                // If no heartbeat arrives for 1.5 s, the field hides. It also hides when the
                // wielder is gone or dead, so a lost end packet cannot leave it on screen.
                if (Time.time - _lastHeard > RemoteTimeout || _player == null || _player.IsDead())
                {
                    _remote.Hide();
                    _targets.Clear();
                    return;
                }
                if (Time.time >= _nextScan)
                {
                    _nextScan = Time.time + RemoteScanSec;
                    // If GetPlayerID throws, ownerPid stays 0 and the scan still runs.
                    long ownerPid = 0;
                    try { ownerPid = _player.GetPlayerID(); } catch (System.Exception e) { MagiaLog.Site("RuneOfNaudiz/NaudizSync.Update#1", e); }
                    NaudizTargets.Find(_remote.Center, _remote.Radius, ownerPid, _targets, _remoteMax);
                }
                // ~14 hits/s cadence, decided here from the replicated geometry.
                _streamAcc += Time.deltaTime * 14f;
                int budget = (int)_streamAcc;
                if (budget <= 0) return;
                _streamAcc -= budget;
                for (int i = 0; i < _targets.Count; i++)
                {
                    Character ch = _targets[i];
                    if (ch == null || ch.IsDead()) continue;
                    _remote.EmitStream(ch.GetCenterPoint(), budget);
                }
            }
            catch (System.Exception e) { MagiaLog.Site("RuneOfNaudiz/NaudizSync.Update#2", e); }
        }

        // ---- send (owner only) -------------------------------------------------

        private void Send(int kind, Vector3 c, float r)
        {
            TryRegister();
            // Only the ZNetView's owner broadcasts. On every other peer this returns quietly.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
            try
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(kind);
                pkg.Write(c);
                pkg.Write(r);
                _nview.InvokeRPC(ZNetView.Everybody, RpcState, pkg);
            }
            catch (System.Exception e) { MagiaLog.Site("NaudizSync.Send#1", e); }
        }

        internal static void SendState(Player p, Vector3 center, float radius, int maxTargets)
        {
            NaudizSync s = Ensure(p);
            // maxTargets is clamped to 0–255 so it fits in bits 8–15. A value of 0 makes receivers
            // keep their last cap.
            s?.Send(1 | Mathf.Clamp(maxTargets, 0, 255) << 8, center, radius);
        }

        internal static void SendEnd(Player p, Vector3 center, float radius, bool pulse)
        {
            NaudizSync s = Ensure(p);
            // End packets carry no target cap, so receivers keep their last _remoteMax.
            s?.Send(pulse ? 2 : 0, center, radius);
        }

        /// <summary>
        /// Adds the component when the Player.Awake postfix has not already done so, and registers
        /// the RPC before returning it.
        /// </summary>
        internal static NaudizSync Ensure(Player p)
        {
            if (p == null) return null;
            NaudizSync s = p.GetComponent<NaudizSync>();
            if (s == null) s = p.gameObject.AddComponent<NaudizSync>();
            s.TryRegister();
            return s;
        }

        // ---- attach on every player -------------------------------------------

        public static void TryApply(Harmony harmony)
        {
            try
            {
                System.Reflection.MethodInfo awake = AccessTools.Method(typeof(Player), "Awake");
                if (awake != null)
                    harmony.Patch(awake, postfix: new HarmonyMethod(typeof(NaudizSync), nameof(PlayerAwake)));
            }
            catch (System.Exception e) { RuneOfNaudizPlugin.Log?.LogWarning("NaudizSync patch: " + e.Message); }
        }

        private static void PlayerAwake(Player __instance)
        {
            try { if (__instance != null) Ensure(__instance); }
            catch (System.Exception e) { MagiaLog.Site("NaudizSync.PlayerAwake#1", e); }
        }
    }
}

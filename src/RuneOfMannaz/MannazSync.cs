/*
 * Network component that carries Mannaz mark packages between peers. It is attached to each Player
 * by a Harmony postfix on Player.Awake, or lazily through Ensure. Each instance registers one RPC
 * on the player's ZNetView and retries from Update until registration succeeds. Broadcast sends
 * from the local player's view to everybody, but only when that view is owned here. On receipt,
 * RPC_Mark drops the sender's own package and packages from a peer that does not own the view,
 * then passes the rest to MannazMark.ApplyRemotePackage.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;

namespace RuneOfMannaz
{
    // Komponent sieciowy znaczników Mannaza, dołączany do gracza. Rozsyła znaczniki
    // lokalnego gracza wszystkim i przyjmuje znaczniki od innych graczy.
    internal class MannazSync : MonoBehaviour
    {
        /// <summary>
        /// The RPC name must be identical on sender and receiver.
        /// </summary>
        private const string RpcMark = "RPC_MannazMark";

        private ZNetView _nview;
        private bool _ready;
        private static MannazSync s_local;
        public static MannazSync Local { get { return s_local; } }

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            // Local is assigned only here, and only when this component sits on the current local
            // player.
            if (Player.m_localPlayer != null && GetComponent<Player>() == Player.m_localPlayer)
                s_local = this;
            TryRegister();
        }

        private void OnDestroy() { if (s_local == this) s_local = null; }

        private void Update() { if (!_ready) TryRegister(); }

        private void TryRegister()
        {
            // Once _ready is set, later calls return at once, so Update, Ensure and
            // SendMarksEverybody can all call this freely.
            if (_ready) return;
            if (_nview == null) _nview = GetComponent<ZNetView>();
            if (_nview == null) return;
            try
            {
                _nview.Register<ZPackage>(RpcMark, RPC_Mark);
                // _ready is set only after Register returns; if Register throws, Update tries
                // again next frame.
                _ready = true;
            }
            catch (Exception e)
            {
                MagiaRuniczna.MagiaLog.Site("MannazSync.TryRegister#1", e);
            }
        }

        private void RPC_Mark(long sender, ZPackage pkg)
        {
            try
            {
                // The local player's own package is ignored here.
                if (ZNet.instance != null && sender == ZNet.GetUID()) return; // już własny
                // Marks are accepted only from the peer that owns this player's view.
                if (!MagiaRuniczna.MagiaPeerIdentity.OwnsView(sender, _nview)) return;
                MannazMark.ApplyRemotePackage(pkg);
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("MannazSync.RPC_Mark#1", e); }
        }

        // Wysyła pakiet znaczników wszystkim graczom przez NetView właściciela.
        internal void SendMarksEverybody(ZPackage pkg)
        {
            TryRegister();
            // Only the owner of the view sends, so a remote player's component never broadcasts.
            if (pkg == null || _nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
            // Rewinds the package to its start before sending, so a package that was already
            // written or read goes out whole.
            try { pkg.SetPos(0); } catch (Exception e) { MagiaRuniczna.MagiaLog.Site("MannazSync.SendMarksEverybody#1", e); }
            try { _nview.InvokeRPC(ZNetView.Everybody, RpcMark, pkg); }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("MannazSync.SendMarksEverybody#2", e); }
        }

        // Rozsyła pakiet znaczników przez komponent lokalnego gracza.
        public static void Broadcast(ZPackage pkg)
        {
            Player p = Player.m_localPlayer;
            MannazSync s = Ensure(p);
            if (s != null) s.SendMarksEverybody(pkg);
        }

        public static MannazSync Ensure(Player p)
        {
            if (p == null) return null;
            MannazSync s = p.GetComponent<MannazSync>();
            // Adding the component runs Awake, which registers the RPC. The explicit TryRegister
            // then covers a component whose earlier registration failed.
            if (s == null) s = p.gameObject.AddComponent<MannazSync>();
            s.TryRegister();
            return s;
        }

        public static void TryApply(Harmony harmony)
        {
            try
            {
                var m = AccessTools.Method(typeof(Player), "Awake");
                if (m != null)
                    harmony.Patch(m, postfix: new HarmonyMethod(typeof(MannazSync), "PlayerAwake"));
                MagiaRuniczna.MagiaLog.Once(RuneOfMannazPlugin.Log, "mannaz.sync.patch", "MannazSync Player.Awake attach OK (MP marks)", BepInEx.Logging.LogLevel.Info);
            }
            catch (Exception e) { RuneOfMannazPlugin.Log?.LogWarning("MannazSync patch: " + e.Message); }
        }

        private static void PlayerAwake(Player __instance)
        {
            try { if (__instance != null) Ensure(__instance); }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("MannazSync.PlayerAwake#1", e); }
        }
    }
}

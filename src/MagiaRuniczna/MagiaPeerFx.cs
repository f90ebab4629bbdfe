/*
 * Sends cosmetic effects between players over one RPC registered on each player's network view. A
 * caller gets a package from Begin that is tagged with an effect kind, appends its own data, and
 * passes it to Send, which broadcasts it from that player's view. On the receiving clients, RPC_Fx
 * reads the kind and hands the player and the rest of the package to the handler stored for that
 * kind by Register. A Harmony postfix on Player.Awake attaches the component to each player. The
 * local player's instance also drives the version and pour peer ticks.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    public class MagiaPeerFx : MonoBehaviour
    {
        /// <summary>
        /// Values are used as indexes into s_handlers, so each must stay below its length of 32;
        /// zero is rejected by both Register and RPC_Fx.
        /// </summary>
        public enum Kind : byte
        {
            None = 0,
            ThurisazCharge = 1,
            ThurisazVolley = 2,
            IsazBeam = 3,
            EihwazBack = 4,
            RaidhoFocus = 5,
            UruzAura = 6,
            EhwazRope = 7,
            EhwazMark = 8,
            LookStream = 9,
            LookBolt = 10,
            LookPulse = 11,
            LookShell = 12,
            LaguzWave = 13,
            KenazPatch = 14,
            KenazBurn = 15,
            TiwazPatch = 16,
            RuneDrawn = 17,
            BindRoots = 18,
            BindCage = 19,
            LookBolt2 = 20,
            LookBoltEnd = 21,
            TiwazPuff = 22,
            BindFog = 23,
            RuneSketch = 24,
            Version = 25,
            BindPozoga = 26,
            FormSfx = 27,
            PourStream = 28,
            EihwazStep626 = 29,
        }

        private const string Rpc = "RPC_MagiaPeerFx";
        /// <summary>
        /// Static, so one registration serves every player's component; slot zero is never used.
        /// </summary>
        private static readonly Action<Player, ZPackage>[] s_handlers = new Action<Player, ZPackage>[32];
        private ZNetView _nview;
        private Player _player;
        /// <summary>
        /// Set once the RPC is registered on the view, after which Update stops retrying.
        /// </summary>
        private bool _ready;

        public static void Register(Kind kind, Action<Player, ZPackage> handler)
        {
            int k = (byte)kind;
            // Out-of-range kinds are dropped silently, and registering the same kind again
            // replaces the earlier handler.
            if (k <= 0 || k >= s_handlers.Length) return;
            s_handlers[k] = handler;
        }

        public static ZPackage Begin(Kind kind)
        {
            var pkg = new ZPackage();
            // The kind goes first, as an int, because RPC_Fx reads it back with ReadInt before
            // passing the remaining data to the handler.
            pkg.Write((int)(byte)kind);
            return pkg;
        }

        public static void Send(Player p, ZPackage pkg)
        {
            if (p == null || pkg == null) return;
            try
            {
                if (ZNet.instance == null) return;
                var pf = Ensure(p);
                if (pf == null) return;
                // Covers a component whose view could not be found when Awake ran.
                pf.TryRegister();
                if (pf._nview == null || !pf._nview.IsValid()) return;
                // Everybody includes the sender, and RPC_Fx discards that copy.
                pf._nview.InvokeRPC(ZNetView.Everybody, Rpc, new object[] { pkg });
            }
            catch (Exception e) { MagiaLog.Once(MagiaRunicznaPlugin.Log, "peerfx.send", "PeerFx send: " + e.Message, LogLevel.Warning); }
        }

        internal static MagiaPeerFx Ensure(Player p)
        {
            if (p == null) return null;
            var pf = p.GetComponent<MagiaPeerFx>();
            return pf != null ? pf : p.gameObject.AddComponent<MagiaPeerFx>();
        }

        void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _player = GetComponent<Player>();
            TryRegister();
        }

        void Update()
        {
            if (!_ready) TryRegister();
            // Only the local player's component drives these ticks, so they run once per client
            // and not once per loaded player.
            if (_player != null && _player == Player.m_localPlayer)
            {
                MagiaVersionPeer.Tick(_player);
                MagiaPourPeer.TickRemotes();
            }
        }

        void TryRegister()
        {
            if (_ready) return;
            if (_nview == null) _nview = GetComponent<ZNetView>();
            if (_nview == null) return;
            try
            {
                _nview.Register<ZPackage>(Rpc, RPC_Fx);
                _ready = true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaPeerFx.TryRegister#1", e); }
        }

        void RPC_Fx(long sender, ZPackage pkg)
        {
            try
            {
                // Drops the echo of this client's own broadcast.
                if (ZNet.instance != null && sender == ZNet.GetUID()) return;
                // Only the owner of this player's ZDO may trigger effects on it, so one client
                // cannot play effects as another player.
                if (pkg == null || _player == null || _nview == null || !_nview.IsValid() || _nview.GetZDO().GetOwner() != sender) return;
                int k = pkg.ReadInt();
                if (k <= 0 || k >= s_handlers.Length) return;
                var h = s_handlers[k];
                if (h == null) return;
                h(_player, pkg);
            }
            catch (Exception e) { MagiaLog.Once(MagiaRunicznaPlugin.Log, "peerfx.recv", "PeerFx recv: " + e.Message, LogLevel.Warning); }
        }

        internal static void Apply(Harmony harmony)
        {
            try
            {
                // Looked up by name; if the method is not found, no patch is applied and a player
                // gets the component only when Send is called for it.
                var mAwake = AccessTools.Method(typeof(Player), "Awake");
                if (mAwake != null)
                    harmony.Patch(mAwake, postfix: new HarmonyMethod(typeof(MagiaPeerFx), "PlayerAwake"));
            }
            catch (Exception e) { MagiaRunicznaPlugin.Log?.LogWarning("MagiaPeerFx patch: " + e.Message); }
        }

        static void PlayerAwake(Player __instance)
        {
            try { if (__instance != null) Ensure(__instance); }
            catch (Exception e) { MagiaLog.Site("MagiaPeerFx.PlayerAwake#1", e); }
        }
    }
}

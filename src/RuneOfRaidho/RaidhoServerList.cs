/*
 * Keeps a guest's copy of the server's Raidho anchor list in step with the server over three
 * routed RPCs, and lets a player ask the server to remove that player's anchors. A guest calls
 * RequestIfDue, which sends at most one request every 4 seconds to the server peer. The server's
 * OnRequest scans every "RaidhoAnchor" object and replies with anchor data plus pillar keys. The
 * guest's OnList feeds these into RaidhoAnchorDest and forgets keys the server no longer reports.
 * LastCount and LastReply record the newest accepted reply so Fresh can judge its age, and
 * ResetForWorld clears this state and the request timer.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfRaidho
{
    internal static class RaidhoServerList
    {
        private const string RpcReq = "MR_RaidhoListaProsba2";
        private const string RpcList = "MR_RaidhoLista2";
        private const string RpcDelAll = "MR_RaidhoUsunWszystkie";
        /// <summary>
        /// Keys from the last accepted server list; OnList compares a new list against it to forget
        /// dropped anchors, then replaces its contents.
        /// </summary>
        private static readonly HashSet<long> s_fromServer = new HashSet<long>();
        internal static void ResetForWorld()
        {
            s_fromServer.Clear();
            // -1 means no list received yet, so Fresh stays false on a guest until the first reply
            // arrives.
            LastCount = -1;
            LastReply = -100f;
            s_nextReq = 0;
        }
        internal static bool IsGuest =>
            ZNet.instance != null && !ZNet.instance.IsServer();
        internal static int LastCount { get; private set; } = -1;
        internal static float LastReply { get; private set; } = -100f;
        internal static bool Fresh(float maxAge) => FreshRule(
            ZNet.instance != null && !ZNet.instance.IsServer(),
            LastCount,
            UnityEngine.Time.time,
            LastReply,
            maxAge);
        /// <summary>
        /// Hosts and non-networked play are always fresh. A guest is fresh only after at least one
        /// list (lastCount &gt;= 0) and only while that list is at most maxAge old. Example: reply
        /// at 10 s with maxAge 5 is fresh at 14 s (4 &lt;= 5) and stale at 16 s (6 &gt; 5).
        /// </summary>
        internal static bool FreshRule(bool guest, int lastCount, float now,
            float lastReply, float maxAge) =>
            !guest || (lastCount >= 0 && (now - lastReply) <= maxAge);

        /// <summary>
        /// Registers the handlers once per ZRoutedRpc instance; ReferenceEquals notices when the
        /// instance has been replaced, and the handlers are registered again on the new one.
        /// Returns false when there is no instance or when registration throws, which is logged.
        /// </summary>
        private static bool EnsureRegistered()
        {
            if (ZRoutedRpc.instance == null) return false;
            if (s_registered && ReferenceEquals(s_rpcFor, ZRoutedRpc.instance)) return true;
            // The flag is cleared before registering, so a throwing attempt leaves it false and
            // the next call tries again.
            s_registered = false; s_rpcFor = ZRoutedRpc.instance;
            try
            {
                ZRoutedRpc.instance.Register<ZPackage>(RpcReq, OnRequest);
                ZRoutedRpc.instance.Register<ZPackage>(RpcList, OnList);
                ZRoutedRpc.instance.Register<ZPackage>(RpcDelAll, OnDelAll);
                s_registered = true;
            }
            catch (System.Exception ex) { RuneOfRaidhoPlugin.Log?.LogWarning("Raidho lista z serwera: " + ex.Message); }
            return s_registered;
        }
        private static bool s_registered;
        private static ZRoutedRpc s_rpcFor;
        private static float s_nextReq;

        internal static void RequestIfDue()
        {
            try
            {
                // On the server, or with no network, only registration happens; the server answers
                // requests rather than sending them.
                if (ZNet.instance == null || ZNet.instance.IsServer()) { EnsureRegistered(); return; }
                if (!EnsureRegistered() || Time.time < s_nextReq) return;
                // The timer is advanced before the server peer lookup, so a missing peer also
                // waits 4 s before the next try.
                s_nextReq = Time.time + 4f;
                var sp = ZNet.instance.GetServerPeer();
                if (sp == null) return;
                ZRoutedRpc.instance.InvokeRoutedRPC(sp.m_uid, RpcReq, new ZPackage());
            }
            catch (System.Exception ex) { MagiaRuniczna.MagiaLog.Site("RaidhoServerList.RequestIfDue#1", ex); }
        }

        internal static void Init() => EnsureRegistered();

        internal static void ForceRequest()
        {
            // Zeroing the timer lets the following RequestIfDue send at once, regardless of the
            // 4-second spacing.
            s_nextReq = 0f;
            RequestIfDue();
        }

        internal static int LastServerRemoved { get; private set; }
        /// <summary>
        /// A pid of 0 is ignored. On the server the handler runs directly with sender 0; a guest
        /// sends the pid to the server peer.
        /// </summary>
        internal static void RequestDeleteAll(long pid)
        {
            try
            {
                if (pid == 0 || ZNet.instance == null) return;
                EnsureRegistered();
                var pkg = new ZPackage();
                pkg.Write(pid);
                // OnDelAll reads the pid back from a new package built from the written bytes.
                if (ZNet.instance.IsServer()) { OnDelAll(0L, new ZPackage(pkg.GetArray())); return; }
                var sp = ZNet.instance.GetServerPeer();
                if (sp == null) return;
                ZRoutedRpc.instance.InvokeRoutedRPC(sp.m_uid, RpcDelAll, pkg);
            }
            catch (System.Exception ex) { RuneOfRaidhoPlugin.Log?.LogWarning("Raidho Delete: " + ex.Message); }
        }

        /// <summary>
        /// Maps a routed-RPC sender to the player id stored on its character ZDO. Returns 0 when
        /// the peer, its character id or the ZDO is missing, or when anything throws.
        /// </summary>
        private static long SenderPid(long sender)
        {
            try
            {
                var peer = ZNet.instance != null ? ZNet.instance.GetPeer(sender) : null;
                if (peer == null || peer.m_characterID == ZDOID.None || ZDOMan.instance == null) return 0;
                var zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                return zdo != null ? zdo.GetLong(ZDOVars.s_playerID, 0L) : 0L;
            }
            catch (System.Exception ex) { MagiaRuniczna.MagiaLog.Site("RaidhoServerList.SenderPid", ex); return 0; }
        }

        /// <summary>
        /// Runs only on the server. DelAllAllowed decides whether the sender may remove anchors of
        /// that pid; a local call passes sender 0 with sender pid 0. Refusals go through
        /// MagiaLog.Throttled.
        /// </summary>
        private static void OnDelAll(long sender, ZPackage pkg)
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
                long pid = pkg.ReadLong();
                if (pid == 0) return;
                if (!MagiaTxRules.DelAllAllowed(MagiaTx.ValidationOn, sender, sender == 0 ? 0L : SenderPid(sender), pid))
                { MagiaRuniczna.MagiaLog.Throttled("raidho.delall.cudze", "Raidho Delete (serwer): odrzucono prośbę peer " + sender + " o zdjęcie portali gracza " + pid + " – pid nie należy do nadawcy", 30f, LogLevel.Warning); return; }
                // Pages through all anchor ZDOs until the iterative call reports it is done. The
                // guard caps this at 1024 passes, after which buf holds whatever was gathered so
                // far.
                var buf = new List<ZDO>(64); int cR = 0; int guard = 0; while (guard++ < 1024 && !ZDOMan.instance.GetAllZDOsWithPrefabIterative("RaidhoAnchor", buf, ref cR)) { }
                int n = 0; foreach (var z in buf)
                {
                    if (z == null || !z.IsValid()) continue;
                    if (z.GetLong("ror_owner_pid", 0L) != pid) continue;
                    // Pillar-anchored anchors are kept even when the owner matches.
                    if (CircleLifetime.IsPillarAnchored(z)) continue;
                    // The session takes ownership before it sets the dispelled flag and destroys
                    // the object.
                    z.SetOwner(ZDOMan.GetSessionID());
                    z.Set("ror_dispelled", true);
                    ZDOMan.instance.DestroyZDO(z);
                    n++;
                }
                // Number of anchors removed by the last call on this server.
                LastServerRemoved = n;
                RuneOfRaidhoPlugin.Log?.LogInfo("Raidho Delete (serwer): zdjęto portali gracza " + pid + ": " + n);
            }
            catch (System.Exception ex) { MagiaRuniczna.MagiaLog.Once(RuneOfRaidhoPlugin.Log, "raidho.delall", "Raidho Delete (serwer): " + ex.Message, LogLevel.Warning); }
        }

        /// <summary>
        /// Scan buffer reused by OnRequest and cleared at the start of each call.
        /// </summary>
        private static readonly List<ZDO> s_buf = new List<ZDO>(64);

        private static void OnRequest(long sender, ZPackage a)
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
                s_buf.Clear(); int cursor = 0; int _guard = 0; while (_guard++ < 1024 && !ZDOMan.instance.GetAllZDOsWithPrefabIterative("RaidhoAnchor", s_buf, ref cursor)) { }
                var pkg = new ZPackage();
                var kept = new List<ZDO>();
                foreach (ZDO z in s_buf)
                {
                    // Dispelled anchors and anchors without an owner pid are left out of the
                    // reply.
                    if (z == null || !z.IsValid() || z.GetBool("ror_dispelled", false)
                        || z.GetLong("ror_owner_pid", 0L) == 0L) continue;
                    kept.Add(z);
                }
                // Layout read back by OnList: count, then for each anchor its key, position, owner
                // pid, owner name, level (at least 1) and title. After that come the pillar count
                // and the pillar keys.
                pkg.Write(kept.Count);
                foreach (ZDO z in kept)
                {
                    pkg.Write(RaidhoAnchorDest.KeyOf(z));
                    pkg.Write(z.GetPosition());
                    pkg.Write(z.GetLong("ror_owner_pid", 0L));
                    pkg.Write(z.GetString("ror_owner_name", "?"));
                    pkg.Write(Mathf.Max(1, z.GetInt("ror_level", 1)));
                    pkg.Write(z.GetString("ror_name", "Kotwica"));
                }
                // Pillars are a subset of kept, so every pillar key also appears in the main
                // section.
                var pillars = kept.FindAll(z => CircleLifetime.IsPillarAnchored(z));
                pkg.Write(pillars.Count);
                foreach (ZDO z in pillars) pkg.Write(RaidhoAnchorDest.KeyOf(z));
                // The reply goes only to the peer that asked.
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcList, pkg);
            }
            catch (System.Exception ex) { MagiaRuniczna.MagiaLog.Once(RuneOfRaidhoPlugin.Log, "raidho.list.srv", "Raidho lista (serwer): " + ex.Message, LogLevel.Warning); }
        }

        /// <summary>
        /// Accepts a list only on a guest, and only when the sender is nonzero and equals the
        /// server peer's uid. The server itself, an unknown peer uid of 0 and any other sender are
        /// rejected.
        /// </summary>
        internal static bool AcceptListFrom(long sender, bool weAreServer, long serverUid)
            => !weAreServer && sender != 0 && serverUid != 0 && sender == serverUid;

        private static void OnList(long sender, ZPackage pkg)
        {
            try
            {
                // Akceptujemy wyłącznie listę od peera serwera.
                if (ZNet.instance == null) return;
                var sp = ZNet.instance.IsServer() ? null : ZNet.instance.GetServerPeer();
                if (!AcceptListFrom(sender, ZNet.instance.IsServer(), sp != null ? sp.m_uid : 0L)) return;
                // The count is clamped to 0..4096. A package shorter than its count throws during
                // reading and ends in the catch, leaving LastCount and LastReply unchanged.
                int n = Mathf.Clamp(pkg.ReadInt(), 0, 4096);
                RaidhoAnchorDest.EnsureWorld();
                // Remembered positions are lowered by the glyph height, 1.05 when the config entry
                // is missing; a server y of 30.0 becomes 28.95.
                float h = RuneOfRaidhoPlugin.GlyphHeight != null ? RuneOfRaidhoPlugin.GlyphHeight.Value : 1.05f;
                var seen = new HashSet<long>();
                for (int i = 0; i < n; i++)
                {
                    long key = pkg.ReadLong(); Vector3 pos = pkg.ReadVector3(); long pid = pkg.ReadLong();
                    string name = pkg.ReadString(); int lv = pkg.ReadInt(); string title = pkg.ReadString();
                    seen.Add(key);
                    RaidhoAnchorDest.Remember(key, pos - Vector3.up * h, pid, name, lv, title);
                }
                // Checks that the 4 bytes of one int remain before reading the pillar count.
                if (pkg.GetPos() + 4 <= pkg.Size()) // starszy host nie wysyła sekcji pomników
                { int p = Mathf.Clamp(pkg.ReadInt(), 0, 4096);
                    for (int i = 0; i < p; i++) RaidhoAnchorDest.MarkPillar(pkg.ReadLong()); }
                // kotwice, których serwer już nie podaje, są zapominane
                foreach (long old in s_fromServer) if (!seen.Contains(old)) RaidhoAnchorDest.Forget(old);
                s_fromServer.Clear(); foreach (long key in seen) s_fromServer.Add(key);
                if (LastCount != n) RuneOfRaidhoPlugin.Log?.LogInfo("Raidho: lista kotwic z serwera: " + n);
                // LastCount stores the clamped count, and LastReply the time of this reply.
                LastCount = n; LastReply = Time.time;
            }
            catch (System.Exception ex) { MagiaRuniczna.MagiaLog.Once(RuneOfRaidhoPlugin.Log, "raidho.list.cli", "Raidho lista (klient): " + ex.Message, LogLevel.Warning); }
        }
    }
}

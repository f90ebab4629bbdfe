/*
 * Keeps one trail set per world in step between a server and its clients over two routed RPCs.
 * Clients serialize each operation into a byte array and send it on RpcOp. The server applies it
 * to Store in Handle and broadcasts each resulting change on RpcSync, numbered by revision. Tick
 * runs the lifecycle: it resets on session change, registers handlers, loads and debounce-saves
 * the world file on the server, and on clients sends hellos until a chunked snapshot arrives or
 * falls back to local-only mode. Save swaps in a temp file and keeps a .bak, and Load chooses
 * between the main file and the .bak by world uid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    // Warstwa sieci szlaków: wysyłanie operacji do serwera, wznowienie po wejściu na
    // serwer, zapis/odczyt pliku świata.
    //
    // Jedynym źródłem prawdy jest serwer. Klient po powitaniu dostaje pełny zrzut,
    // potem tylko delty.
    internal static class MagiaTrailNet
    {
        /// <summary>
        /// Both ends register the same two names: operations travel on RpcOp and are handled by
        /// OnOp on the server, while state updates travel on RpcSync and are handled by OnSync on
        /// clients.
        /// </summary>
        internal const string RpcOp = "MR_SzlakiOp";
        internal const string RpcSync = "MR_Szlaki";

        // typy wiadomości C→S
        private const byte OpHello = 1, OpAdd = 2, OpAppend = 3, OpUndo = 4,
                           OpErase = 5, OpMeta = 6;
        // typy wiadomości S→C
        private const byte MsgSnap = 1, MsgPut = 2, MsgDel = 3;

        /// <summary>
        /// Authoritative on the server; on a client it mirrors the last snapshot plus the deltas
        /// applied since, or holds only local edits when offline.
        /// </summary>
        internal static readonly TrailStore Store = new TrailStore();
        /// <summary>
        /// Shared random source passed into Store.Add and Store.Erase.
        /// </summary>
        private static readonly System.Random s_rnd = new System.Random();
        /// <summary>
        /// Incremented on every content change and on Reset, so a reader can compare it with a
        /// remembered value to see that the trails changed.
        /// </summary>
        internal static int Version;
        /// <summary>
        /// Compared by reference, so the handlers are registered again for each new ZRoutedRpc
        /// instance and only once per instance.
        /// </summary>
        private static object s_reg;
        /// <summary>
        /// The ZNet instance of the current session; when it changes or disappears, Tick calls
        /// Reset.
        /// </summary>
        private static object s_znet;
        /// <summary>
        /// Set only when a client's snapshot completes, and cleared again on a revision gap.
        /// </summary>
        private static bool s_online;
        /// <summary>
        /// Server only: true once Load has run for this session; Save refuses to write until then.
        /// </summary>
        private static bool s_loaded;
        private static bool s_dirty;
        /// <summary>
        /// Set after three unanswered hellos; from then on Send applies operations locally through
        /// Handle.
        /// </summary>
        private static bool s_offline;
        /// <summary>
        /// Earliest time for the next hello; it is zero after Reset or a revision gap, so a hello
        /// goes out on the next Tick.
        /// </summary>
        private static float s_helloAt;
        private static float s_dirtyAt;
        private static int s_hellos;

        // zrzut od serwera złożony z kawałków
        private static List<TrailData> s_snapBuf;
        private static int s_snapRev;

        /// <summary>
        /// Diagnostic counters: trails read by the last Load, successful saves, and sync messages
        /// applied on a client.
        /// </summary>
        internal static int Loaded, Saved, Received;
        internal static string FilePathUsed = "";

        /// <summary>
        /// A chunk is cut once its buffer reaches this size, so one chunk can exceed it by the last
        /// trail written.
        /// </summary>
        private const int ChunkBytes = 48 * 1024;

        internal static bool Online => IsServer || s_online;
        internal static bool Offline => s_offline;

        private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        /// <summary>
        /// Returns 0 when there is no local player or the lookup throws.
        /// </summary>
        internal static long Me()
        {
            try { return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L; }
            catch (Exception e) { MagiaLog.Site("MagiaTrailNet#L33", e); return 0; }
        }

        internal static bool MeAdmin()
        {
            try { return ZNet.instance != null && ZNet.instance.LocalPlayerIsAdminOrHost(); }
            catch (Exception e) { MagiaLog.Site("MagiaTrailNet#L34", e); return false; }
        }

        // --- Cykl życia ---

        internal static void Tick()
        {
            // With no ZNet, the scene has changed; Reset runs once and sets s_znet to null, so
            // later calls return straight away.
            if (ZNet.instance == null)
            {
                if (s_znet != null) Reset();   // zmiana sceny: nic z poprzedniej sesji
                return;
            }
            // Reset clears s_znet, so it is assigned after the call and not before.
            if (s_znet != ZNet.instance) { Reset(); s_znet = ZNet.instance; }

            if (ZRoutedRpc.instance != null && s_reg != (object)ZRoutedRpc.instance)
            {
                ZRoutedRpc.instance.Register<ZPackage>(RpcOp, OnOp);
                ZRoutedRpc.instance.Register<ZPackage>(RpcSync, OnSync);
                s_reg = ZRoutedRpc.instance;
            }

            if (IsServer)
            {
                // The world file can be read only after ZNet.World exists; a failed Save leaves
                // s_dirty set, and it is retried on the next Tick.
                if (!s_loaded && ZNet.World != null) { s_loaded = true; Load(); }
                if (s_dirty && Time.realtimeSinceStartup >= s_dirtyAt && Save()) s_dirty = false;
                return;
            }

            // Clients do nothing once synced or offline, and nothing until the RPC system and the
            // local player exist.
            if (s_online || s_offline || ZRoutedRpc.instance == null || Player.m_localPlayer == null)
                return;
            if (Time.realtimeSinceStartup < s_helloAt) return;
            // Hellos go out at t, t+5 and t+10 s; at the first Tick after t+15 s the count is 3
            // and the session switches to offline.
            if (s_hellos >= 3)
            {
                // serwer nie odpowiada: szlaki tylko lokalnie
                s_offline = true;
                MagiaLog.Once("szlaki.offline",
                    "Szlaki: serwer nie odpowiada (brak moda?) – szlaki tylko lokalnie w tej sesji",
                    BepInEx.Logging.LogLevel.Warning);
                return;
            }
            s_hellos++;
            s_helloAt = Time.realtimeSinceStartup + 5f;
            // A hello carries only the op byte; the server answers it with SendSnapshot.
            Send(OpHello, w => { });
        }

        internal static void Reset()
        {
            // Saving has to come before the flags are cleared, because Save needs IsServer and
            // s_loaded, and s_loaded is reset below.
            if (s_dirty && Save()) s_dirty = false;
            Store.Clear();
            Store.Rev = 0;
            Version++;
            s_online = false;
            s_loaded = false;
            s_offline = false;
            s_hellos = 0;
            s_helloAt = 0f;
            s_snapBuf = null;
            s_znet = null;
            FilePathUsed = "";
        }

        // --- Operacje (C→S) ---

        private static void Send(byte op, Action<BinaryWriter> body)
        {
            // Layout: one op byte, then the body written by the caller.
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms)) { w.Write(op); body(w); }
            var bytes = ms.ToArray();

            // The server and an offline client apply the operation directly as a local one, using
            // their own session ID as the sender.
            if (IsServer || s_offline)
            {
                Handle(ZRoutedRpc.instance != null ? ZDOMan.GetSessionID() : 0L, bytes, true);
                return;
            }
            var pkg = new ZPackage();
            pkg.Write(bytes);
            try { ZRoutedRpc.instance.InvokeRoutedRPC(RpcOp, new object[] { pkg }); }
            catch (Exception e) { MagiaLog.Site("MagiaTrailNet.Send", e); }
        }

        /// <summary>
        /// The Owner written here is not used for ownership, because Handle passes the sender's ID
        /// to Store.Add instead.
        /// </summary>
        internal static void AddStroke(uint id, byte style, byte color, byte width, byte flags, List<TrailPt> pts)
        {
            Send(OpAdd, w => TrailRules.WriteTrail(w, new TrailData
            {
                Owner = Me(), Id = id, Style = style, Color = color, Width = width, Flags = flags,
                Pts = pts
            }));
        }

        internal static void SetMeta(TrailKey k, byte flags, string label)
        {
            // The label is cleaned here, and Handle also cuts it to 200 characters on receipt.
            Send(OpMeta, w => { w.Write(k.Owner); w.Write(k.Id); w.Write(flags);
                                w.Write(TrailRules.CleanLabel(label)); });
        }

        internal static void Append(TrailKey k, List<TrailPt> pts)
        {
            Send(OpAppend, w => TrailRules.WriteTrail(w, new TrailData { Owner = k.Owner, Id = k.Id, Pts = pts }));
        }

        internal static void Undo(TrailKey k, int expect, ushort rev, int prev)
        {
            Send(OpUndo, w => { w.Write(k.Owner); w.Write(k.Id); w.Write(expect); w.Write(rev); w.Write(prev); });
        }

        /// <summary>
        /// Sends the target key plus a circle, with centre x,z and radius r; the server adds the
        /// sender's admin flag.
        /// </summary>
        internal static void Erase(TrailKey k, float x, float z, float r)
        {
            Send(OpErase, w => { w.Write(k.Owner); w.Write(k.Id); w.Write(x); w.Write(z); w.Write(r); });
        }

        private static void OnOp(long sender, ZPackage pkg)
        {
            try
            {
                // Remote operations are accepted only on the server; exceptions from malformed
                // payloads are caught and logged here.
                if (!IsServer || pkg == null) return;
                Handle(sender, pkg.ReadByteArray(), false);
            }
            catch (Exception e) { MagiaLog.Site("MagiaTrailNet.OnOp", e); }
        }

        // Kto wysłał operację. W sesji lokalnej nadawcą jest lokalny gracz; dla
        // połączenia zdalnego ID gracza z peera albo z ZDO jego postaci.
        private static long SenderPlayer(long sender, bool local)
        {
            // Operations from this machine belong to the local player.
            if (local || sender == ZDOMan.GetSessionID()) return Me();
            var peer = ZNet.instance != null ? ZNet.instance.GetPeer(sender) : null;
            if (peer == null)
            {
                MagiaLog.Once("szlaki.peer0", "Szlaki: operacja od nieznanego połączenia " + sender + " – odrzucona",
                    BepInEx.Logging.LogLevel.Warning);
                // An unknown connection yields 0, the same value used for an unresolved player.
                return 0;
            }
            long zdo = 0;
            try
            {
                // Reads the player ID stored on the peer's character ZDO, used when the peer
                // itself carries none.
                var z = ZDOMan.instance != null && !peer.m_characterID.IsNone()
                    ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
                if (z != null) zdo = z.GetLong(ZDOVars.s_playerID, 0L);
            }
            catch (Exception e) { MagiaLog.Site("MagiaTrailNet.SenderZdo", e); }
            // Per the log below, a peer m_playerID of 0 with a nonzero result means the ID came
            // from the ZDO.
            long who = TrailRules.SenderPlayerId(peer.m_playerID, zdo);
            if (who == 0)
                MagiaLog.Once("szlaki.who0", "Szlaki: nie znam ID gracza " + peer.m_playerName
                    + " (postać " + peer.m_characterID + ") – operacja odrzucona", BepInEx.Logging.LogLevel.Warning);
            else if (peer.m_playerID == 0)
                MagiaLog.Once("szlaki.whozdo", "Szlaki: ID gracza " + peer.m_playerName + " z ZDO postaci (serwer dedykowany)",
                    BepInEx.Logging.LogLevel.Info);
            return who;
        }

        // Uprawnienie do cudzego szlaku (gumka). Host w sesji lokalnej – zawsze admin.
        private static bool SenderAdmin(long sender, bool local)
        {
            try
            {
                // Locally, the server host always counts as admin; a non-host checks its own admin
                // status.
                if (local || sender == ZDOMan.GetSessionID()) return IsServer || MeAdmin();
                var peer = ZNet.instance.GetPeer(sender);
                // Remote admin status is looked up by the socket's host name; a peer without a
                // socket is not admin.
                return peer != null && peer.m_socket != null
                    && ZNet.instance.IsAdmin(peer.m_socket.GetHostName());
            }
            catch (Exception e) { MagiaLog.Site("MagiaTrailNet.SenderAdmin", e); return false; }
        }

        private static void Handle(long sender, byte[] bytes, bool local)
        {
            // Empty payloads and payloads over 256 KB are dropped before parsing.
            if (bytes == null || bytes.Length == 0 || bytes.Length > 256 * 1024) return;
            List<TrailStore.Change> ch = null;
            using (var r = new BinaryReader(new MemoryStream(bytes)))
            {
                byte op = r.ReadByte();
                // Only remote hellos get a snapshot; a local hello has no peer to answer.
                if (op == OpHello) { if (!local) SendSnapshot(sender); return; }

                // The acting player comes from the connection, not from the payload, and payload
                // keys only name the target trail.
                long who = SenderPlayer(sender, local);
                switch (op)
                {
                    case OpAdd:
                        var t = TrailRules.ReadTrail(r);
                        ch = Store.Add(who, t.Id, t.Style, t.Color, t.Width, t.Flags, t.Pts, s_rnd);
                        break;
                    case OpAppend:
                        var a = TrailRules.ReadTrail(r);
                        ch = Store.Append(who, a.Key, a.Pts);
                        break;
                    case OpUndo:
                        var ku = new TrailKey(r.ReadInt64(), r.ReadUInt32());
                        int eu = r.ReadInt32();
                        ushort ru = r.ReadUInt16();
                        int pu = r.ReadInt32();
                        ch = Store.Undo(who, ku, eu, ru, pu);
                        break;
                    case OpErase:
                        var ke = new TrailKey(r.ReadInt64(), r.ReadUInt32());
                        float x = r.ReadSingle(), z = r.ReadSingle(), rr = r.ReadSingle();
                        ch = Store.Erase(who, SenderAdmin(sender, local), ke, x, z, rr, s_rnd);
                        break;
                    case OpMeta:
                        var km = new TrailKey(r.ReadInt64(), r.ReadUInt32());
                        byte fl = r.ReadByte();
                        string lb = r.ReadString();
                        // Labels are capped at 200 characters whatever the client sent.
                        ch = Store.SetMeta(who, SenderAdmin(sender, local), km, fl, lb.Length > 200 ? lb.Substring(0, 200) : lb);
                        break;
                    // Unknown op codes are ignored without touching Version.
                    default: return;
                }
            }

            if (ch == null || ch.Count == 0) return;
            Version++;

            // An offline client keeps its changes in memory only, with no save and no broadcast.
            if (!IsServer) return;       // tylko serwer zapisuje i rozsyła; klient offline trzyma lokalnie
            s_dirty = true;
            // Every change pushes the save deadline 2 s further, so a steady stream of edits is
            // saved after a 2 s pause, or by Flush.
            s_dirtyAt = Time.realtimeSinceStartup + 2f;

            // Numbers the changes so the last one carries Store.Rev; with Rev 10 and three
            // changes, first starts at 7 and the deltas go out as 8, 9 and 10.
            int first = Store.Rev - ch.Count;
            foreach (var c in ch)
            {
                first++;
                var ms = new MemoryStream();
                using (var w = new BinaryWriter(ms))
                {
                    // Delta layout: kind byte, revision int, then the key for a delete or the
                    // whole trail for a put.
                    w.Write(c.Del ? MsgDel : MsgPut);
                    w.Write(first);
                    if (c.Del) { w.Write(c.Key.Owner); w.Write(c.Key.Id); }
                    else TrailRules.WriteTrail(w, c.Trail);
                }
                var pkg = new ZPackage();
                pkg.Write(ms.ToArray());
                // Sent to everybody; the server's own OnSync returns at its IsServer check.
                try { ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcSync, new object[] { pkg }); }
                catch (Exception e) { MagiaLog.Site("MagiaTrailNet.Broadcast", e); }
            }
        }

        private static void SendSnapshot(long to)
        {
            // pełny stan, po kawałku ok. 48 KB
            var chunks = new List<byte[]>();
            int n = 0;
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // Trails are written back to back, and each chunk body is later prefixed by Pack with
            // its trail count.
            foreach (var t in Store.All.Values)
            {
                TrailRules.WriteTrail(w, t);
                n++;
                if (ms.Length >= ChunkBytes)
                {
                    chunks.Add(Pack(n, ms.ToArray()));
                    ms = new MemoryStream();
                    w = new BinaryWriter(ms);
                    n = 0;
                }
            }
            // An empty store still yields one chunk with zero trails, so the client completes a
            // snapshot and goes online.
            if (n > 0 || chunks.Count == 0) chunks.Add(Pack(n, ms.ToArray()));

            for (int i = 0; i < chunks.Count; i++)
            {
                var body = new MemoryStream();
                using (var b = new BinaryWriter(body))
                {
                    // Chunk header: kind, revision, chunk index, total chunk count, then the
                    // packed chunk; OnSync reads them in this order.
                    b.Write(MsgSnap);
                    b.Write(Store.Rev);
                    b.Write(i);
                    b.Write(chunks.Count);
                    b.Write(chunks[i]);
                }
                var pkg = new ZPackage();
                pkg.Write(body.ToArray());
                try { ZRoutedRpc.instance.InvokeRoutedRPC(to, RpcSync, new object[] { pkg }); }
                catch (Exception e) { MagiaLog.Site("MagiaTrailNet.Snapshot", e); }
            }
        }

        /// <summary>
        /// BinaryWriter.Write(byte[]) adds no length, so the reader relies on the count n to know
        /// how many trails follow.
        /// </summary>
        private static byte[] Pack(int n, byte[] body)
        {
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms)) { w.Write(n); w.Write(body); }
            return ms.ToArray();
        }

        private static void OnSync(long sender, ZPackage pkg)
        {
            try
            {
                if (ZNet.instance == null || pkg == null || IsServer) return;
                var sp = ZNet.instance.GetServerPeer();
                // Sync messages are accepted only from the server peer.
                if (sp == null || sender != sp.m_uid) return;
                using (var r = new BinaryReader(new MemoryStream(pkg.ReadByteArray())))
                {
                    byte kind = r.ReadByte();
                    int rev = r.ReadInt32();
                    if (kind == MsgSnap)
                    {
                        // i is the chunk index, n the total chunk count, and cnt the number of
                        // trails in this chunk.
                        int i = r.ReadInt32(), n = r.ReadInt32(), cnt = r.ReadInt32();
                        // A first chunk or a new revision discards any partial buffer, so a
                        // snapshot sent after a newer revision replaces an older, unfinished one.
                        if (i == 0 || s_snapBuf == null || s_snapRev != rev)
                        {
                            s_snapBuf = new List<TrailData>();
                            s_snapRev = rev;
                        }
                        for (int k = 0; k < cnt; k++) s_snapBuf.Add(TrailRules.ReadTrail(r));
                        // The final chunk replaces the client's trails wholesale and adopts the
                        // server revision.
                        if (i == n - 1)
                        {
                            Store.All.Clear();
                            foreach (var t in s_snapBuf) Store.All[t.Key] = t;
                            Store.Rev = rev;
                            s_snapBuf = null;
                            s_online = true;
                            s_offline = false;
                            Version++;
                            Received++;
                            MagiaLog.Once("szlaki.snap", "Szlaki: od serwera " + Store.All.Count + " szlaków",
                                BepInEx.Logging.LogLevel.Warning);
                        }
                        return;
                    }
                    // Deltas that arrive before the first snapshot are dropped; the snapshot
                    // covers them.
                    if (!s_online) return;   // delty sprzed zrzutu (nietypowe); zrzut je zastąpi
                    // Deltas must arrive in consecutive revisions; with Rev 5, a delta numbered 7
                    // is a gap.
                    bool gap = rev != Store.Rev + 1;
                    if (kind == MsgPut)
                    {
                        var t = TrailRules.ReadTrail(r);
                        Store.All[t.Key] = t;
                    }
                    else if (kind == MsgDel)
                    {
                        var key = new TrailKey(r.ReadInt64(), r.ReadUInt32());
                        Store.All.Remove(key);
                    }
                    Store.Rev = rev;
                    Version++;
                    Received++;
                    // After a gap the delta is still applied, but the client leaves online mode
                    // with cleared hello counters, so the next Tick asks for a fresh snapshot.
                    if (gap) { s_online = false; s_hellos = 0; s_helloAt = 0f; }
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaTrailNet.OnSync", e); }
        }

        // --- Zapis / odczyt ---

        internal static string FilePath()
        {
            var w = ZNet.World;
            if (w == null) return null;
            string root = null;
            try
            {
                // Local worlds keep trails beside their save files; cloud worlds, an empty root or
                // an exception fall back to the BepInEx config folder.
                if (w.m_fileSource != FileHelpers.FileSource.Cloud)
                    root = SaveSystem.GetWorldsSaveRootPath(w.m_fileSource);
            }
            catch (Exception e) { MagiaLog.Site("MagiaTrailNet.Root", e); }
            if (string.IsNullOrEmpty(root))
                root = Path.Combine(Paths.ConfigPath, "MagiaRuniczna");
            // An unnamed world uses "swiat_" plus its uid as the file name.
            string name = string.IsNullOrEmpty(w.m_worldName) ? "swiat_" + w.m_uid : w.m_worldName;
            return Path.Combine(root, name + ".mr_szlaki");
        }

        // Zwraca, czy plik istnieje; ok – czy dał się odczytać.
        private static bool TryDecode(string path, out List<TrailData> list, out long uid, out bool ok)
        {
            // Returns false only when the file is missing; a file that throws or decodes to null
            // returns true with ok false.
            list = null; uid = 0; ok = false;
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
                list = TrailRules.DecodeFile(File.ReadAllBytes(path), out uid);
                ok = list != null;
                return true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaTrailNet.Decode", e); list = null; uid = 0; ok = false; return true; }
        }

        private static void Load()
        {
            try
            {
                var path = FilePath();
                FilePathUsed = path ?? "";
                if (path == null) return;

                List<TrailData> list; long fileUid; bool hasMain = TryDecode(path, out list, out fileUid, out bool okMain);
                // Plik innego świata: nie wczytuję go, odkładam kopię jako .inny.
                if (hasMain && fileUid != 0 && ZNet.World != null && fileUid != ZNet.World.m_uid)
                {
                    MagiaRunicznaPlugin.Log?.LogWarning(
                        "Szlaki: plik " + path + " należy do innego świata (uid " + fileUid + ") – odłożony jako .inny");
                    try { File.Copy(path, path + ".inny", true); } catch (Exception e) { MagiaLog.Site("MagiaTrailNet.Other", e); }
                    hasMain = false;
                }
                List<TrailData> bak; long bakUid;
                bool haveBak = TryDecode(path + ".bak", out bak, out bakUid, out bool okBak);
                // A backup belonging to another world is ignored without a copy.
                if (haveBak && bakUid != 0 && ZNet.World != null && bakUid != ZNet.World.m_uid) haveBak = false;
                // The choice between main and backup is made from existence and readability alone;
                // None leaves the store empty.
                var pick = MagiaTrailFile4165Rules.PickLoad(okMain && hasMain, hasMain, okBak && haveBak, haveBak);
                if (pick == MagiaTrailFile4165Rules.LoadPick.None)
                {
                    MagiaLog.Once("szlaki.load0", "Szlaki: brak pliku " + path + " (nowy zbiór)",
                        BepInEx.Logging.LogLevel.Warning);
                    return;
                }
                if (pick == MagiaTrailFile4165Rules.LoadPick.Bak)
                {
                    list = bak; fileUid = bakUid; path += ".bak";
                    MagiaRunicznaPlugin.Log?.LogWarning("Szlaki: wczytano kopię zapasową " + path);
                }
                Store.All.Clear();
                foreach (var t in list) Store.All[t.Key] = t;
                // The revision moves on after loading, so the loaded state counts as a new
                // revision.
                Store.Rev++;
                Version++;
                Loaded = list.Count;
                FilePathUsed = path;
                MagiaRunicznaPlugin.Log?.LogInfo("Szlaki: wczytano " + list.Count + " szlaków z " + path);
            }
            catch (Exception e) { MagiaLog.Site("MagiaTrailNet.Load", e); }
        }

        // Zapis przed zapisem świata lub zamknięciem: szlak narysowany chwilę
        // wcześniej (debounce 2 s) też trafia do pliku.
        internal static void Flush()
        {
            try
            {
                // Writes only on the server and only when there are unsaved changes.
                if (s_dirty && IsServer && Save()) s_dirty = false;
            }
            catch (Exception e) { MagiaLog.Site("MagiaTrailNet.Flush", e); }
        }

        /// <summary>
        /// Puts the same prefix on each ZNet method that exists; a missing one is only logged, and
        /// the others are still patched.
        /// </summary>
        internal static void Apply(Harmony h)
        {
            // Patchuję te metody ZNet, które istnieją; Flush można wołać wielokrotnie.
            foreach (string m in new[] { "Save", "Shutdown", "OnDestroy" })
            {
                try
                {
                    var mi = AccessTools.Method(typeof(ZNet), m);
                    if (mi != null)
                        h.Patch(mi, prefix: new HarmonyMethod(typeof(MagiaTrailNet), nameof(PreFlush)));
                    else
                        MagiaRunicznaPlugin.Log?.LogWarning("Szlaki: brak ZNet." + m);
                }
                catch (Exception e) { MagiaLog.Site("MagiaTrailNet.Apply." + m, e); }
            }
        }

        /// <summary>
        /// A void prefix, so the patched ZNet method always runs after the flush.
        /// </summary>
        private static void PreFlush() => Flush();

        internal static bool Save()
        {
            try
            {
                // Before Load has run, the store may be empty, and writing it would overwrite the
                // file on disk.
                if (!IsServer || !s_loaded) return false;   // nie nadpisuję pliku pustym stanem
                var path = FilePath();
                if (path == null) return false;
                FilePathUsed = path;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                long uid = ZNet.World != null ? ZNet.World.m_uid : 0L;
                var data = TrailRules.EncodeFile(uid, Store.All.Values);
                // najpierw plik tymczasowy, potem podmiana
                var tmp = path + ".tmp";
                // Until the swap succeeds, the existing file stays untouched.
                File.WriteAllBytes(tmp, data);
                if (File.Exists(path))
                {
                    // podmiana z kopią zapasową w jednym wywołaniu; gdy się nie uda – kopiowanie
                    try { File.Replace(tmp, path, path + ".bak"); }
                    catch (Exception)
                    {
                        File.Copy(path, path + ".bak", true);
                        File.Copy(tmp, path, true);
                        try { File.Delete(tmp); } catch (Exception e) { MagiaLog.Site("MagiaTrailNet.SaveTmp", e); }
                    }
                }
                else
                {
                    if (File.Exists(path)) File.Delete(path);
                    File.Move(tmp, path);
                }
                Saved++;
                return true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaTrailNet.Save", e); return false; }
        }
    }
}

/*
 * Lists, locates and deletes the runic circles, pillars and shape glyphs that a player owns, over
 * the game's routed RPCs. Open shows an empty panel and sends the player ID to the server. OnReq
 * scans ZDOs by prefab for circles, pillars and glyphs, and replies with rows of seven fields
 * each, which OnList turns into panel rows. Deletion uses the plain OnDel RPC, or, when the config
 * switch is on, OnDelV2 with an acknowledgement that is tracked in s_delete and timed out by
 * PollDeletes. EnsureRpc runs before any send, and registering on a new RPC instance resets all
 * delete state.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    public static class MagiaMyCircles
    {
        /// <summary>
        /// Each entry's array index is the kind code sent on the wire, so reordering or inserting
        /// entries changes what older rows decode to. Prefab names must be distinct because lookups
        /// are keyed by prefab hash. Owner and pour keys may be shared between entries (Tiwaz and
        /// Thurisaz, the two Berkano entries), since each ZDO is matched by prefab first.
        /// </summary>
        static readonly Kind[] s_kinds = new Kind[]
        {
            new Kind { Prefab = "RuneOfKenaz_Zone",    Pour = "rok_sat",   Key = "rok_owner_pid", Id = MagiaRuneId.Kenaz },
            new Kind { Prefab = "RuneOfTiwaz_Zone",    Pour = "rot_sat",   Key = "rot_owner_pid", Id = MagiaRuneId.Tiwaz },
            new Kind { Prefab = "RuneOfHealing_Zone",  Pour = "roh_sat",   Key = "roh_owner_pid", Id = MagiaRuneId.Berkano },
            new Kind { Prefab = "RuneOfHealing_Link",  Key = "roh_owner_pid", Id = MagiaRuneId.Berkano, Extra = "więź" },
            new Kind { Prefab = "RuneOfJeran_Zone",    Pour = "roj_sat",   Key = "roj_owner_pid", Id = MagiaRuneId.Jeran },
            new Kind { Prefab = "RuneOfFehu_Zone",     Pour = "rof_sat",   Key = "rof_owner_pid", Id = MagiaRuneId.Fehu },
            new Kind { Prefab = "RuneOfCalming_Circle",Key = "roc_owner_pid", Id = MagiaRuneId.Wunjo },
            new Kind { Prefab = "RuneOfShelter_Zone",    Key = "ros_owner_pid", Id = MagiaRuneId.Shelter },
            new Kind { Prefab = "RuneOfLight_Light",   Key = "rol_owner_pid", Id = MagiaRuneId.Light },
            new Kind { Prefab = "RuneOfLaguz_Zone",    Pour = "laguz_sat", Key = "laguz_owner", Id = MagiaRuneId.Laguz },
            new Kind { Prefab = "RuneOfIngwaz_Zone",   Pour = "ingwaz_eitr", Key = "ingwaz_owner", Id = MagiaRuneId.Ingwaz },
            new Kind { Prefab = "RuneOfDagaz_Zone",    Pour = "dagaz_eitr", Key = "dagaz_owner", Id = MagiaRuneId.Dagaz },
            new Kind { Prefab = "RuneOfGebo_Zone",     Pour = "gebo_eitr",  Key = "gebo_owner",  Id = MagiaRuneId.Gebo },
            new Kind { Prefab = "RuneOfThurisaz_Wall", Pour = "rot_sat", Key = "rot_owner_pid", Id = MagiaRuneId.Thurisaz, Extra = "ściana" },
            new Kind { Prefab = "PerthoSign",               Pour = "PerthoPoured", Key = "PerthoOwner", Id = MagiaRuneId.Pertho },
            new Kind { Prefab = "RaidhoAnchor",             Key = "ror_owner_pid", Id = MagiaRuneId.Raidho, Extra = "kotwica" },
            new Kind { Prefab = "MagiaZaklecieObiektu",     Key = "mr_zo_p", Id = MagiaRuneId.Ingwaz, Extra = "zaklęcie obiektu" },
        };
        /// <summary>
        /// Number of entries in the kinds table; valid circle kind codes run from 0 to KindCount -
        /// 1.
        /// </summary>
        internal static int KindCount => s_kinds.Length;

        /// <summary>
        /// One row of the kinds table, binding a prefab to the ZDO key holding its owner and to the
        /// rune it shows as.
        /// </summary>
        struct Kind
        {
            public string Prefab;
            public string Key;
            public MagiaRuneId Id;
            /// <summary>
            /// Optional suffix shown in brackets after "Krąg"; when null, the row shows just
            /// "Krąg".
            /// </summary>
            public string Extra;
            /// <summary>
            /// ZDO float key with the poured amount; when null, the row is sent with fill -1 and
            /// cap 0.
            /// </summary>
            public string Pour;
        }

        /// <summary>
        /// Reads ZNetScene's private instance map, which holds only ZDOs that currently have a
        /// loaded view, so OwnerNear never sees unloaded circles.
        /// </summary>
        static readonly HarmonyLib.AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> s_inst =
            HarmonyLib.AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");
        /// <summary>
        /// Built lazily on the first OwnerNear call: prefab hash to owner key.
        /// </summary>
        static Dictionary<int, string> s_keyByHash;

        // Właściciel najbliższego załadowanego kręgu w promieniu 1,5 m (w poziomie) od pozycji.
        internal static long OwnerNear(Vector3 pos)
        {
            try
            {
                if (!ZNetScene.instance) return 0L;
                if (s_keyByHash == null)
                {
                    s_keyByHash = new Dictionary<int, string>();
                    foreach (Kind k in s_kinds) s_keyByHash[k.Prefab.GetStableHashCode()] = k.Key;
                }
                // 2.25 is 1.5 squared, so the comparison works on squared distances and needs no
                // square root.
                long best = 0; float d2max = 2.25f;
                foreach (KeyValuePair<ZDO, ZNetView> kv in s_inst(ZNetScene.instance))
                {
                    ZDO z = kv.Key; string key;
                    if (z == null || !s_keyByHash.TryGetValue(z.GetPrefab(), out key)) continue;
                    // Height is zeroed so that a circle above or below the position still counts
                    // as near.
                    Vector3 dd = z.GetPosition() - pos; dd.y = 0f;
                    float d2 = dd.sqrMagnitude;
                    if (d2 > d2max) continue;
                    // Shrinking d2max makes later candidates beat this one only if they are at
                    // least as close. For example, hits at 1.2 m (1.44) and then 0.9 m (0.81)
                    // leave the 0.9 m owner. A circle without the key gives 0, which reads as no
                    // owner.
                    d2max = d2; best = z.GetLong(key, 0L);
                }
                return best;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaMyCircles.OwnerNear", ex); return 0L; }
        }

        // Sprawdzamy wprost wiązanie prefab → klucz właściciela → runa dla kotwic Raidho.
        internal static bool RaidhoRegistered
        {
            get
            {
                // Checks the exact prefab, owner key and rune triple, so a table entry with the
                // wrong key or rune reports false.
                return Array.Exists(s_kinds, k => k.Prefab == "RaidhoAnchor"
                    && k.Key == "ror_owner_pid" && k.Id == MagiaRuneId.Raidho);
            }
        }

        const string RpcReq = "MR_MojeKregiProsba";
        const string RpcList = "MR_MojeKregiLista2";
        const string RpcDel = "MR_MojeKregiUsun";
        /// <summary>
        /// RPC instance that the handlers were last registered on; a new instance means a new
        /// session that needs fresh registration.
        /// </summary>
        static ZRoutedRpc s_reg;

        public static void EnsureRpc()
        {
            // Registers at most once per ZRoutedRpc instance, so EnsureRpc can be called before
            // every send.
            if (ZRoutedRpc.instance == null || s_reg == ZRoutedRpc.instance) return;
            ZRoutedRpc.instance.Register<ZPackage>(RpcReq, new Action<long, ZPackage>(OnReq));
            ZRoutedRpc.instance.Register<ZPackage>(RpcList, new Action<long, ZPackage>(OnList));
            ZRoutedRpc.instance.Register<ZPackage>(RpcDel, new Action<long, ZPackage>(OnDel));
            RegisterDelete(ZRoutedRpc.instance);
            s_reg = ZRoutedRpc.instance;
        }

        // Wysyłka do serwera; na serwerze (host) wywołanie idzie lokalnie na kopii pakietu.
        static void ToServer(string rpc, ZPackage pkg, Action<long, ZPackage> local)
        {
            EnsureRpc();
            if ((UnityEngine.Object)ZNet.instance == (UnityEngine.Object)null) return;
            // On a host there is no server peer, so the handler runs directly. It gets a new
            // package built from the bytes, so it reads from the start independently of the
            // caller's package.
            if (ZNet.instance.IsServer()) { local(ZNet.GetUID(), new ZPackage(pkg.GetArray())); return; }
            ZNetPeer sp = ZNet.instance.GetServerPeer();
            // A client with no server peer yet drops the request silently.
            if (sp != null) ZRoutedRpc.instance.InvokeRoutedRPC(sp.m_uid, rpc, pkg);
        }

        public static void Open()
        {
            Player pl = Player.m_localPlayer;
            if ((UnityEngine.Object)pl == (UnityEngine.Object)null) return;
            EnsureRpc();
            // Panel od razu (pusty); lista dochodzi z serwera.
            try { MagiaMyCirclesPanel.Show(new List<MagiaMyCirclesPanel.Row>()); }
            catch (Exception ex) { MagiaLog.Site("MagiaMyCircles.OpenShow", ex); }
            ZPackage pkg = new ZPackage();
            pkg.Write(pl.GetPlayerID());
            // The reply comes back asynchronously through OnList, which replaces the empty panel
            // with the real rows.
            ToServer(RpcReq, pkg, new Action<long, ZPackage>(OnReq));
        }

        // Skan per prefab jest kosztowny, więc odwzorowanie prefab → ZDO trzymamy przez 5 s.
        internal static bool CacheFresh(bool has, float at, float now, float ttl) { return has && now >= at && now - at < ttl; }
        static readonly Dictionary<string, List<ZDO>> s_prefabCache = new Dictionary<string, List<ZDO>>();
        static readonly Dictionary<string, float> s_prefabAt = new Dictionary<string, float>();
        internal const float ScanCacheSec = 5f;
        /// <summary>
        /// Counts scans that missed the cache.
        /// </summary>
        internal static int FullScans;
        // Licznik usunięć wykonanych na serwerze.
        internal static int LastServerRemoved;

        /// <summary>
        /// The cached list is shared between callers until it expires, so callers only read it and
        /// never modify it.
        /// </summary>
        static List<ZDO> AllWithPrefab(string prefab)
        {
            float now = Time.unscaledTime;
            List<ZDO> c;
            if (s_prefabCache.TryGetValue(prefab, out c) && CacheFresh(s_prefabAt.TryGetValue(prefab, out float at), at, now, ScanCacheSec))
                return c;
            c = new List<ZDO>(32);
            if (ZDOMan.instance != null)
            {
                int skip = 0, guard = 0;
                // The iterative call fills c across calls and advances skip until it reports
                // completion. The guard caps this at 1024 rounds, so an unfinished scan is still
                // cached for ttl.
                while (guard++ < 1024 && !ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, c, ref skip)) { }
                FullScans++;
            }
            s_prefabCache[prefab] = c;
            s_prefabAt[prefab] = now;
            return c;
        }

        // Znaki kształtów gracza, trzymane przez 5 s.
        static readonly Dictionary<long, GlyphEntry> s_glyphCache = new Dictionary<long, GlyphEntry>();
        sealed class GlyphEntry { public float At; public List<ZDO> List; }
        /// <summary>
        /// Results of MagiaGlyphLimits.OwnedBy, keyed by player ID only. The session and host
        /// arguments of a cache hit are not compared.
        /// </summary>
        static List<ZDO> GlyphsOf(long pid, long session, bool host)
        {
            float now = Time.unscaledTime;
            if (s_glyphCache.TryGetValue(pid, out GlyphEntry e) && CacheFresh(true, e.At, now, ScanCacheSec))
                return new List<ZDO>(e.List); // kopia — wywołujący ją filtruje
            List<ZDO> l = MagiaGlyphLimits.OwnedBy(pid, session, host);
            // Clears the whole cache once it holds more than 64 players, then adds the new entry.
            if (s_glyphCache.Count > 64) s_glyphCache.Clear(); // cache nie rośnie w nieskończoność
            s_glyphCache[pid] = new GlyphEntry { At = now, List = l };
            return new List<ZDO>(l);
        }

        /// <summary>
        /// Returns matching ZDOs. When kindIdx is given, it receives, in parallel, the table index
        /// of each result, so res[i] belongs to s_kinds[kindIdx[i]].
        /// </summary>
        static List<ZDO> Scan(long pid, List<int> kindIdx, long session = 0, bool host = false)
        {
            List<ZDO> res = new List<ZDO>();
            if (ZDOMan.instance == null) return res;
            HashSet<ZDOID> seen = new HashSet<ZDOID>();
            for (int i = 0; i < s_kinds.Length; i++)
            {
                List<ZDO> lst = AllWithPrefab(s_kinds[i].Prefab);
                int hash = s_kinds[i].Prefab.GetStableHashCode();
                foreach (ZDO z in lst)
                {
                    // The prefab check guards against lists that hold ZDOs whose prefab no longer
                    // matches.
                    if (z == null || !z.IsValid() || z.GetPrefab() != hash) continue;
                    // Dispelled Raidho anchors stay as ZDOs until destroyed, so the flag hides
                    // them from the list.
                    if (!Mine(z, s_kinds[i].Key, pid, session, host) || z.GetBool("ror_dispelled", false)) continue;
                    if (s_kinds[i].Prefab == "MagiaZaklecieObiektu" && MagiaObjSpellRules.Expired(CircleLifetime.AgeSeconds(z))) continue;
                    if (s_serverDeleted.Contains(z.m_uid)) continue; // już usunięty przez serwer
                    // De-duplicates by ZDO ID, so a ZDO is listed once even if seen twice.
                    if (!seen.Add(z.m_uid)) continue;
                    res.Add(z);
                    kindIdx?.Add(i);
                }
            }
            return res;
        }

        // Słupy runiczne postawione przez gracza idą osobnymi wierszami (PillarKind).
        static List<ZDO> ScanPillars(long pid)
        {
            List<ZDO> res = new List<ZDO>();
            if (ZDOMan.instance == null || pid == 0L) return res;
            List<ZDO> all = AllWithPrefab("MagiaRuniczna_SlupRuniczny");
            int hash = "MagiaRuniczna_SlupRuniczny".GetStableHashCode();
            foreach (ZDO z in all)
            {
                if (z == null || !z.IsValid() || z.GetPrefab() != hash) continue;
                // Pillars match only when the creator equals the player ID exactly; the session
                // and host rules used for circles do not apply.
                if (z.GetLong(ZDOVars.s_creator, 0L) != pid) continue;
                if (s_serverDeleted.Contains(z.m_uid)) continue;
                res.Add(z);
            }
            return res;
        }

        /// <summary>
        /// Circle codes are 0 or more, -1 marks a pillar, and -10 or less marks a glyph, so the
        /// three ranges never overlap.
        /// </summary>
        internal const int PillarKind = -1; // sentinel wiersza serwer→klient
        internal const int GlyphCodeBase = -10;

        /// <summary>
        /// -1 until the first list reply has been processed.
        /// </summary>
        internal static int LastListCount = -1;

        static void OnReq(long sender, ZPackage pkg)
        {
            try
            {
                if ((UnityEngine.Object)ZNet.instance == (UnityEngine.Object)null || !ZNet.instance.IsServer()) return;
                long pid = pkg.ReadLong();
                // The request is dropped unless the sender's peer plays the character whose ID it
                // claims.
                if (!MagiaPeerIdentity.OwnsCharacter(sender, pid)) return;
                List<int> idx = new List<int>();
                List<ZDO> found = Scan(pid, idx, SessionOf(sender), IsHostSender(sender));
                ZPackage outp = new ZPackage();
                List<ZDO> pillars = ScanPillars(pid); // sloty/zasoby słupów (PillarKind-wiersze)
                List<ZDO> glyphs = GlyphsOf(pid, SessionOf(sender), IsHostSender(sender)); // znaki kształtów gracza
                // Glyphs are filtered here rather than in GlyphsOf, so cached entries may still
                // contain removed ZDOs.
                glyphs.RemoveAll(z => z == null || !z.IsValid());
                glyphs.RemoveAll(z => s_serverDeleted.Contains(z.m_uid));
                // The count covers all three groups, and every row below writes the same seven
                // fields: ID, code, position, fill, cap, r0 and r1.
                outp.Write(found.Count + pillars.Count + glyphs.Count);
                for (int i = 0; i < found.Count; i++)
                {
                    Kind k = s_kinds[idx[i]];
                    outp.Write(found[i].m_uid);
                    outp.Write(idx[i]);
                    outp.Write(found[i].GetPosition());
                    // The fill cap is a fixed 400 for every kind that has a pour key.
                    outp.Write(k.Pour != null ? found[i].GetFloat(k.Pour, 0f) : -1f);
                    outp.Write(k.Pour != null ? 400f : 0f);
                    // For object spells, r0 is the stored rune and r1 the whole seconds left,
                    // rounded up. Other circles send -1 for both.
                    outp.Write(k.Prefab == "MagiaZaklecieObiektu" ? found[i].GetInt("mr_zo_r", -1) : -1);
                    outp.Write(k.Prefab == "MagiaZaklecieObiektu" ? (int)Math.Ceiling(MagiaObjSpellRules.Left(CircleLifetime.AgeSeconds(found[i]))) : -1);
                }
                foreach (ZDO sl in pillars)
                {
                    // r0 and r1 are the runes in sockets 0 and 1, or -1 if empty.
                    int a = sl.GetInt(PillarSockets.Key("mr_slup_rune", 0), -1), b = sl.GetInt(PillarSockets.Key("mr_slup_rune", 1), -1);
                    // Selects the larger pool cap when either socket holds Ingwaz.
                    bool fut = a == (int)MagiaRuneId.Ingwaz || b == (int)MagiaRuneId.Ingwaz;
                    outp.Write(sl.m_uid);
                    outp.Write(PillarKind);
                    outp.Write(sl.GetPosition());
                    outp.Write(sl.GetFloat("mr_slup_pool", 0f));
                    outp.Write(MagiaPillarPiece.CapFor(fut));
                    outp.Write(a); outp.Write(b);
                }
                foreach (ZDO g in glyphs)
                {
                    outp.Write(g.m_uid);
                    outp.Write(GlyphCode(g.GetInt("mr_gl_k", 0)));
                    outp.Write(g.GetPosition());
                    // Glyph rows carry no fill (-1, 0). r0 is 1 when the mr_gl_u value is 0 or
                    // less, which OnList shows as a permanent sign, and r1 is unused (-1).
                    outp.Write(-1f); outp.Write(0f); outp.Write(g.GetLong("mr_gl_u", 0L) <= 0L ? 1 : 0); outp.Write(-1);
                }
                // Replies locally when the request came from the host's own loop (its UID or 0);
                // otherwise replies to the requesting peer.
                if (sender == ZNet.GetUID() || sender == 0L) OnList(sender, outp); // serwer = host: lokalnie
                else ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcList, outp);
            }
            catch (Exception ex)
            {
                MagiaLog.Once(MagiaRunicznaPlugin.Log, "mojekregi.srv", "Moje kręgi (serwer): " + ex.Message, LogLevel.Warning);
            }
        }

        static void OnList(long sender, ZPackage pkg)
        {
            ZNet net = ZNet.instance;
            if ((UnityEngine.Object)net == (UnityEngine.Object)null) return;
            // The sender checks keep list rows from coming from any peer other than the server, or
            // the host itself.
            if (net.IsServer()) { if (sender != ZNet.GetUID() && sender != 0L) return; } // host odbiera tylko swoją pętlę
            else { ZNetPeer serverPeer = net.GetServerPeer(); if (serverPeer == null || sender != serverPeer.m_uid) return; } // do klienta tylko od serwera
            try
            {
                // A package reused from a local call may already be read past the start.
                if (pkg.GetPos() != 0) pkg.SetPos(0);
                // The clamp bounds the loop to 2000 rows. A negative count gives an empty list.
                int n = Mathf.Clamp(pkg.ReadInt(), 0, 2000);
                List<MagiaMyCirclesPanel.Row> rows = new List<MagiaMyCirclesPanel.Row>(n);
                for (int i = 0; i < n; i++)
                {
                    // Każdy wiersz ma te same pola — czytamy wszystkie, zanim zdecydujemy o rodzaju.
                    MagiaMyCirclesPanel.Row row = new MagiaMyCirclesPanel.Row();
                    row.Id = pkg.ReadZDOID();
                    int k = pkg.ReadInt();
                    row.Pos = pkg.ReadVector3();
                    row.Fill = pkg.ReadSingle();
                    row.Cap = pkg.ReadSingle();
                    int r0 = pkg.ReadInt();
                    int r1 = pkg.ReadInt();
                    if (k == PillarKind)
                    {
                        row.Pillar = true;
                        // Uses socket 0's rune, else socket 1's, else rune 0 for an empty pillar.
                        row.Rune = (MagiaRuneId)(byte)(r0 < 0 ? (r1 < 0 ? 0 : (byte)r1) : (byte)r0);
                        row.Name = PillarName(r0, r1);
                        row.Where = "Słup";
                    }
                    else if (k <= GlyphCodeBase)
                    {
                        // Inverts GlyphCode: code -12 gives 10 - (-12)... more precisely -10 -
                        // (-12) = 2.
                        row.Glyph = (GlyphKind)(byte)(GlyphCodeBase - k);
                        row.Name = GlyphName(row.Glyph);
                        row.Where = r0 == 1 ? "Znak na stałe" : "Znak czasowy";
                    }
                    else
                    {
                        // Skipping here is safe because all seven fields of the row were already
                        // read, keeping the stream aligned for the next row.
                        if (k < 0 || k >= s_kinds.Length) continue; // nieznany rodzaj nie może zrywać pętli
                        Kind kind = s_kinds[k];
                        row.Rune = kind.Id;
                        row.Name = MagiaBookAccess.DisplayName(kind.Id);
                        row.Where = kind.Extra != null ? "Krąg (" + kind.Extra + ")" : "Krąg";
                        if (kind.Prefab == "MagiaZaklecieObiektu")
                        {
                            // Only rune values from 0 to 63 replace the table's default rune;
                            // others keep the table entry's name.
                            if (r0 >= 0 && r0 < 64) { row.Rune = (MagiaRuneId)(byte)r0; row.Name = MagiaObjSpellRules.RuneName(row.Rune); }
                            row.Where = MagiaLang.T("obj.where");
                            // Converts the seconds left into a local unscaled-time deadline. For
                            // example, r1 = 30 at time 100 gives Until = 130.
                            if (r1 >= 0) row.Until = Time.unscaledTime + r1;
                        }
                    }
                    rows.Add(row);
                }
                LastListCount = rows.Count;
                MagiaMyCirclesPanel.Show(rows);
            }
            catch (Exception ex)
            {
                MagiaLog.Once(MagiaRunicznaPlugin.Log, "mojekregi.cli", "Moje kręgi (lista): " + ex.Message, LogLevel.Warning);
            }
        }

        /// <summary>
        /// Maps glyph kinds 0, 1 and 2 to codes -10, -11 and -12, below PillarKind.
        /// </summary>
        internal static int GlyphCode(int kind) { return GlyphCodeBase - kind; } // 0..2 → -10..-12
        internal static string GlyphName(GlyphKind k) { return k == GlyphKind.Circle ? "Koło" : k == GlyphKind.Square ? "Kwadrat" : k == GlyphKind.Pentagram ? "Pentagram" : "Znak"; }
        internal static string PillarName(int r0, int r1)
        {
            string a = r0 < 0 ? null : MagiaBookAccess.DisplayName((MagiaRuneId)(byte)r0);
            string b = r1 < 0 ? null : MagiaBookAccess.DisplayName((MagiaRuneId)(byte)r1);
            // Example: r0 set and r1 = -1 gives only r0's name. Both set gives "A + B". Both -1
            // gives the empty-pillar label.
            return a != null && b != null ? a + " + " + b : a ?? b ?? "Słup (pusty)";
        }

        static long SessionOf(long sender)
        {
            // Sender 0 marks a local call, which is attributed to this machine's own ZDO session.
            return sender == 0L ? ZDOMan.GetSessionID() : sender;
        }

        static bool IsHostSender(long sender)
        {
            return sender == 0L || sender == ZDOMan.GetSessionID();
        }

        static bool Mine(ZDO z, string key, long pid, long session, bool host)
        {
            // Ownership is decided by MagiaOwn.MayRemove from the stored owner, the requester and
            // the ZDO's magia_slup flag.
            return MagiaOwn.MayRemove(z.GetLong(key, 0L), pid, session, z.GetBool("magia_slup", false), host, false);
        }

        public static void RequestRemove(ZDOID id)
        {
            Player pl = Player.m_localPlayer;
            if ((UnityEngine.Object)pl == (UnityEngine.Object)null) return;
            // With confirmed deletion on, removal goes through the acknowledged path; the legacy
            // path below sends without any reply.
            if (DeleteConfirmedOn) { RequestConfirmedDelete(id, pl); return; }
            ZPackage pkg = new ZPackage();
            pkg.Write(pl.GetPlayerID());
            pkg.Write(id);
            ToServer(RpcDel, pkg, new Action<long, ZPackage>(OnDel));
            // Re-requests the list right after the delete is sent, so on a client the new list may
            // still include the circle.
            Open(); // listę odświeży serwer
        }

        // To samo potwierdzone usuwanie co z panelu, bez ponownego otwierania listy.
        internal static void RemoveForFlow(ZDOID id)
        {
            Player pl = Player.m_localPlayer;
            // An empty ID is ignored.
            if ((UnityEngine.Object)pl == (UnityEngine.Object)null || id == ZDOID.None) return;
            RequestConfirmedDelete(id, pl);
        }

        static void OnDel(long sender, ZPackage pkg)
        {
            try
            {
                if ((UnityEngine.Object)ZNet.instance == (UnityEngine.Object)null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
                long pid = pkg.ReadLong();
                ZDOID id = pkg.ReadZDOID();
                if (!MagiaPeerIdentity.OwnsCharacter(sender, pid)) return;
                ZDO z = ZDOMan.instance.GetZDO(id);
                if (z == null) return;
                bool owned = false;
                // Glyphs are checked first against their own owner key, because their prefab has
                // no entry in the kinds table.
                if (z.GetPrefab() == "MR_ZnakKsztaltu".GetStableHashCode() && pid != 0L
                    && MagiaOwn.MayRemove(z.GetLong("mr_gl_o", 0L), pid, SessionOf(sender), false, IsHostSender(sender), false))
                    owned = true; // znak własny, niezależnie od wpisów s_kinds
                else foreach (Kind k in s_kinds)
                {
                    if (z.GetPrefab() != k.Prefab.GetStableHashCode() || pid == 0L) continue;
                    if (!Mine(z, k.Key, pid, SessionOf(sender), IsHostSender(sender))) continue;
                    owned = true; break;
                }
                if (!owned) return; // nie twoja własność
                // A ZDO held by the star ritual is never removed from here.
                if (MagiaStarRitual.Holds(z)) return;
                if (z.GetPrefab() == StringExtensionMethods.GetStableHashCode("RaidhoAnchor"))
                {
                    // The server takes ownership before flagging the anchor dispelled, then drops
                    // its stored destination.
                    z.SetOwner(ZDOMan.GetSessionID());
                    z.Set("ror_dispelled", true);
                    RuneOfRaidho.RaidhoAnchorDest.Forget(RuneOfRaidho.RaidhoAnchorDest.KeyOf(z));
                }
                MagiaGlyphLimits.Destroy(z);
                // OnDelV2 compares this counter before and after calling OnDel to learn whether
                // the delete succeeded, so every successful path must increment it.
                LastServerRemoved++;
                MagiaCircleUpkeep.Recount();
            }
            catch (Exception ex)
            {
                MagiaLog.Once(MagiaRunicznaPlugin.Log, "mojekregi.del", "Moje kręgi (usuń): " + ex.Message, LogLevel.Warning);
            }
        }

        // Potwierdzone usuwanie: stara lista nie przywraca usuwanego kręgu; brak odpowiedzi pozwala ponowić.
        static readonly MagiaMapDeleteState<ZDOID> s_delete = new MagiaMapDeleteState<ZDOID>();
        /// <summary>
        /// Server-side IDs already destroyed. Scans skip them, and repeated delete requests for
        /// them are answered as successful.
        /// </summary>
        static readonly HashSet<ZDOID> s_serverDeleted = new HashSet<ZDOID>();
        /// <summary>
        /// Defaults to on when Bind has not run yet.
        /// </summary>
        internal static bool DeleteConfirmedOn => s_deleteCfg == null || s_deleteCfg.Value;
        static BepInEx.Configuration.ConfigEntry<bool> s_deleteCfg;
        internal static void Bind(BepInEx.Configuration.ConfigFile cfg)
        {
            s_deleteCfg = cfg.Bind("1 - Grimuar", "MapaUsuwaniePotwierdzoneV1", true, "0.40.486: usuwanie z mapy z potwierdzeniem serwera. Stara lista nie przywraca usuwanego kręgu; brak odpowiedzi przywraca możliwość ponowienia. Lokalny klucz; serwer i klient wymagają wersji 0.40.486 lub nowszej.");
        }
        /// <summary>
        /// True only while confirmed deletion is on and the delete state reports the ID as hidden.
        /// </summary>
        internal static bool HideDeleted(ZDOID id) { return DeleteConfirmedOn && s_delete.Hidden(id); }
        static float s_nextDeletePoll;
        const string RpcDelV2 = "MR_MojeKregiUsun2", RpcDelAck = "MR_MojeKregiUsunOk2";
        static void RegisterDelete(ZRoutedRpc rpc)
        {
            // Runs from EnsureRpc on each new RPC instance, so pending client deletes and the
            // server's deleted set do not carry across sessions.
            s_delete.Clear(); s_serverDeleted.Clear(); // nowa sesja RPC — stan usuwania od zera
            rpc.Register<ZPackage>(RpcDelV2, new Action<long, ZPackage>(OnDelV2));
            rpc.Register<ZPackage>(RpcDelAck, new Action<long, ZPackage>(OnDelAck));
        }
        static void RequestConfirmedDelete(ZDOID id, Player player)
        {
            EnsureRpc();
            // When Begin refuses the ID, nothing is sent; this avoids duplicate requests for the
            // same ID.
            if (!s_delete.Begin(id, Time.unscaledTime)) return;
            ZPackage pkg = new ZPackage(); pkg.Write(player.GetPlayerID()); pkg.Write(id);
            ToServer(RpcDelV2, pkg, new Action<long, ZPackage>(OnDelV2));
        }
        static void OnDelV2(long sender, ZPackage pkg)
        {
            if ((UnityEngine.Object)ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
            try
            {
                // The raw bytes are copied into two packages, because this handler and OnDel each
                // read the player ID and ZDO ID from the start.
                byte[] raw = pkg.GetArray(); ZPackage p = new ZPackage(raw);
                long pid = p.ReadLong(); ZDOID id = p.ReadZDOID();
                if (!MagiaPeerIdentity.OwnsCharacter(sender, pid)) return;
                bool ok = s_serverDeleted.Contains(id);
                if (!ok) // jeszcze nieusunięty: próbujemy teraz
                {
                    int before = LastServerRemoved;
                    OnDel(sender, new ZPackage(raw));
                    ok = LastServerRemoved != before;
                    if (ok) s_serverDeleted.Add(id);
                }
                ZPackage outPackage = new ZPackage(); outPackage.Write(id); outPackage.Write(ok);
                // The host acknowledges itself with its own UID, which is the only sender OnDelAck
                // accepts on a server.
                if (sender == 0L || sender == ZNet.GetUID()) OnDelAck(ZNet.GetUID(), outPackage);
                else ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcDelAck, outPackage);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaMyCircles.Delete.Server", ex); }
        }
        static void OnDelAck(long sender, ZPackage pkg)
        {
            ZNet net = ZNet.instance; if ((UnityEngine.Object)net == (UnityEngine.Object)null) return;
            if (net.IsServer()) { if (sender != ZNet.GetUID()) return; }
            else { ZNetPeer peer = net.GetServerPeer(); if (peer == null || sender != peer.m_uid) return; }
            try
            {
                if (pkg.GetPos() != 0) pkg.SetPos(0);
                ZDOID id = pkg.ReadZDOID(); bool ok = pkg.ReadBool();
                // Acknowledgements that the delete state rejects change nothing.
                if (!s_delete.Acknowledge(id, ok)) return;
                if (ok)
                {
                    // Cel usuniętej kotwicy Raidho znika; lista i pinezki odświeżają się od razu.
                    RuneOfRaidho.RaidhoAnchorDest.Forget(RuneOfRaidho.RaidhoAnchorDest.KeyOf(id));
                    RuneOfRaidho.RaidhoServerList.ForceRequest();
                    RuneOfRaidho.RaidhoMapPins.RequestRefresh(); // zapalone pinezki mapy znikają razem z usuniętym Raidho
                }
                // The flow that started the delete handles the result first; the panel is updated
                // and reloaded only if the flow did not claim it and the panel is open.
                if (!MagiaCircleUpkeep.OnFlowDeleteResult(id, ok) && MagiaMyCirclesPanel.IsOpen)
                { MagiaMyCirclesPanel.DeleteResult(ok, false); Open(); }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaMyCircles.Delete.Ack", ex); }
        }
        internal static void PollDeletes()
        {
            // Polls at most every 0.5 s.
            if (!DeleteConfirmedOn || Time.unscaledTime < s_nextDeletePoll) return;
            s_nextDeletePoll = Time.unscaledTime + 0.5f;
            // Takes the pending deletes still without an acknowledgement after 8 seconds and
            // reports each as failed.
            List<ZDOID> due = s_delete.Expire(Time.unscaledTime, 8d);
            if (due.Count == 0) return;
            bool flowOk = true;
            // Every expired ID is passed to the flow, even after one was not claimed.
            foreach (ZDOID d in due) if (!MagiaCircleUpkeep.OnFlowDeleteResult(d, false)) flowOk = false;
            if (flowOk) return;
            { MagiaMyCirclesPanel.DeleteResult(false, true); Open(); }
        }
    }
}

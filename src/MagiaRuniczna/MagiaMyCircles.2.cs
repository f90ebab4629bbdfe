/*
 * Lists every circle, pillar and shape glyph a player owns anywhere in the world, and lets the
 * player remove them through routed RPCs. Open sends the local player ID to the server, or calls
 * OnReq directly on a host. OnReq scans ZDOs by prefab, filters them by owner, packs one row per
 * entry and returns them to OnList, which builds the panel rows. Removal either goes straight to
 * OnDel through RpcDel or, with confirmed deletion on, through OnDelV2, which wraps OnDel, records
 * removed IDs in s_serverDeleted and answers with an acknowledgement handled by OnDelAck.
 * EnsureRpc must have run on the current ZRoutedRpc instance before any of this, and PollDeletes
 * must be called regularly to expire unanswered deletes.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// „Moje kręgi”: lista wszystkich własnych kręgów, słupów i znaków gracza niezależnie od zasięgu.
    /// Serwer wyszukuje ZDO należące do gracza i odsyła listę. Usunięcie z listy niszczy ZDO po stronie
    /// serwera, a gdy włączone jest potwierdzanie, serwer odsyła wynik i usunięty wpis nie wraca na listę.
    /// </summary>
    public static class MagiaMyCircles
    {
        /// <summary>
        /// Client and server register the same handlers under these route names, so a name must
        /// match on both sides.
        /// </summary>
        const string RpcReq = "MR_MojeKregiProsba";
        const string RpcList = "MR_MojeKregiLista2";
        const string RpcDel = "MR_MojeKregiUsun";
        /// <summary>
        /// Holds the ZRoutedRpc instance the handlers were registered on; EnsureRpc compares it so
        /// that a newly created instance gets its own registrations.
        /// </summary>
        static ZRoutedRpc s_reg;
        /// <summary>Licznik kręgów zdjętych przez serwer.</summary>
        internal static int LastServerRemoved;
        /// <summary>Rodzaj pozycji „słup” w pakiecie listy.</summary>
        internal const int PillarKind = -1;
        /// <summary>Podstawa kodu znaku kształtu w pakiecie listy: kod = GlyphCodeBase - rodzaj znaku.</summary>
        internal const int GlyphCodeBase = -10;
        const string RpcDelV2 = "MR_MojeKregiUsun2";
        const string RpcDelAck = "MR_MojeKregiUsunOk2";
        /// <summary>Przełącznik usuwania z potwierdzeniem serwera.</summary>
        static ConfigEntry<bool> s_deleteCfg;
        /// <summary>
        /// Holds the earliest unscaled time at which PollDeletes checks again, which throttles it
        /// to one check every half second.
        /// </summary>
        static float s_nextDeletePoll;

        /// <summary>
        /// Describes one listable circle type: the prefab to scan for, the ZDO key holding the
        /// owner, the rune to show and an optional suffix for the place column.
        /// </summary>
        struct Kind
        {
            public string Prefab, Key;
            public MagiaRuneId Id;
            public string Extra;   // suffiksy
            /// <summary>Klucz zapasu w ZDO; null, gdy rodzaj go nie ma.</summary>
            public string Pour;
        }

        /// <summary>
        /// The index into this array is the kind code sent in the list packet, so client and server
        /// must hold the same table in the same order. Several entries share a rune (Berkano twice,
        /// Ingwaz for the object spell), and Thurisaz reuses Tiwaz's reserve and owner keys, so the
        /// prefab, not the rune, identifies a kind.
        /// </summary>
        static readonly Kind[] s_kinds =
        {
            new Kind { Prefab = "RuneOfKenaz_Zone",      Pour = "rok_sat",              Key = "rok_owner_pid", Id = MagiaRuneId.Kenaz },
            new Kind { Prefab = "RuneOfTiwaz_Zone",      Pour = "rot_sat",              Key = "rot_owner_pid", Id = MagiaRuneId.Tiwaz },
            new Kind { Prefab = "RuneOfHealing_Zone",    Pour = "roh_sat",              Key = "roh_owner_pid", Id = MagiaRuneId.Berkano },
            new Kind { Prefab = "RuneOfHealing_Link",                                   Key = "roh_owner_pid", Id = MagiaRuneId.Berkano, Extra = "więź" },
            new Kind { Prefab = "RuneOfJeran_Zone",      Pour = "roj_sat",              Key = "roj_owner_pid", Id = MagiaRuneId.Jeran },
            new Kind { Prefab = "RuneOfFehu_Zone",       Pour = "rof_sat",              Key = "rof_owner_pid", Id = MagiaRuneId.Fehu },
            new Kind { Prefab = "RuneOfCalming_Circle",                                 Key = "roc_owner_pid", Id = MagiaRuneId.Wunjo },
            new Kind { Prefab = "RuneOfShelter_Zone",                                    Key = "ros_owner_pid", Id = MagiaRuneId.Shelter },
            new Kind { Prefab = "RuneOfLight_Light",                                    Key = "rol_owner_pid", Id = MagiaRuneId.Light },
            new Kind { Prefab = "RuneOfLaguz_Zone",      Pour = "laguz_sat",            Key = "laguz_owner",   Id = MagiaRuneId.Laguz },
            new Kind { Prefab = "RuneOfIngwaz_Zone",     Pour = "ingwaz_eitr",          Key = "ingwaz_owner",  Id = MagiaRuneId.Ingwaz },
            new Kind { Prefab = "RuneOfDagaz_Zone",      Pour = "dagaz_eitr",           Key = "dagaz_owner",   Id = MagiaRuneId.Dagaz },
            new Kind { Prefab = "RuneOfGebo_Zone",       Pour = "gebo_eitr",            Key = "gebo_owner",    Id = MagiaRuneId.Gebo },
            new Kind { Prefab = "RuneOfThurisaz_Wall",   Pour = "rot_sat",              Key = "rot_owner_pid", Id = MagiaRuneId.Thurisaz, Extra = "ściana" },
            new Kind { Prefab = "PerthoSign",            Pour = "PerthoPoured",         Key = "PerthoOwner",   Id = MagiaRuneId.Pertho },
            new Kind { Prefab = "RaidhoAnchor",                                         Key = "ror_owner_pid", Id = MagiaRuneId.Raidho, Extra = "kotwica" },
            // Zaklęcie obiektu (poziom 2) jest częścią tej wspólnej listy.
            new Kind { Prefab = "MagiaZaklecieObiektu",  Key = "mr_zo_p",                Id = MagiaRuneId.Ingwaz, Extra = "zaklęcie obiektu" },
        };

        /// <summary>Liczba rodzajów kręgów.</summary>
        internal static int KindCount { get { return s_kinds.Length; } }
        /// <summary>Czy kotwica Raidho (z ror_owner_pid) jest wśród rodzajów w s_kinds.</summary>
        internal static bool RaidhoRegistered
        {
            get
            {
                // True only if an entry matches all three fields exactly: prefab, owner key and
                // rune.
                return System.Array.Exists(s_kinds, delegate (Kind k)
                {
                    return k.Prefab == "RaidhoAnchor" && k.Key == "ror_owner_pid" && k.Id == MagiaRuneId.Raidho;
                });
            }
        }

        /// <summary>
        /// Registers the five handlers once per ZRoutedRpc instance; with no instance yet it
        /// returns and tries again on a later call. RegisterDelete also empties both
        /// delete-tracking sets, so they start clean with each new instance.
        /// </summary>
        public static void EnsureRpc()
        {
            if (ZRoutedRpc.instance == null || s_reg == ZRoutedRpc.instance) return;
            ZRoutedRpc.instance.Register<ZPackage>(RpcReq, OnReq);
            ZRoutedRpc.instance.Register<ZPackage>(RpcList, OnList);
            ZRoutedRpc.instance.Register<ZPackage>(RpcDel, OnDel);
            RegisterDelete(ZRoutedRpc.instance);
            s_reg = ZRoutedRpc.instance;
        }

        /// <summary>
        /// On the server, including a host, the handler runs immediately with a new package built
        /// from pkg's bytes, so it reads from the start. On a client the package is routed to the
        /// server peer. With no ZNet, or with no server peer, nothing is sent and no reply will
        /// come.
        /// </summary>
        static void ToServer(string rpc, ZPackage pkg, Action<long, ZPackage> local)
        {
            EnsureRpc();
            if (ZNet.instance == null) return;
            if (ZNet.instance.IsServer())
            {
                local(ZNet.GetUID(), new ZPackage(pkg.GetArray()));
            }
            else
            {
                var sp = ZNet.instance.GetServerPeer();
                if (sp != null) ZRoutedRpc.instance.InvokeRoutedRPC(sp.m_uid, rpc, pkg);
            }
        }

        /// <summary>Prosi serwer o listę (również sam siebie).</summary>
        public static void Open()
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            // The request carries only the player ID; the server checks that the sender owns that
            // character before scanning.
            var req = new ZPackage();
            req.Write(p.GetPlayerID());
            ToServer(RpcReq, req, OnReq);
        }

        /// <summary>
        /// Returns the valid ZDOs the player may remove across all kinds, skipping dispelled
        /// anchors, expired object spells and IDs already confirmed deleted. When kindIdx is given,
        /// it receives the s_kinds index of each returned ZDO at the same position, and OnReq uses
        /// those indices to choose fields per row.
        /// </summary>
        static List<ZDO> Scan(long pid, List<int> kindIdx, long session = 0, bool host = false)
        {
            var zones = new List<ZDO>();
            if (ZDOMan.instance == null) return zones;
            // Odsiew po ID, by żaden ZDO nie trafił na listę dwa razy.
            var seen = new HashSet<ZDOID>();
            for (int ki = 0; ki < s_kinds.Length; ki++)
            {
                var list = new List<ZDO>(32);
                int pos = 0;
                // The iterative call fills the list in steps and returns true when finished; the
                // loop keeps calling until then, but stops after 1024 calls, which bounds the work
                // of one scan.
                for (int g = 0; g < 1024 && !ZDOMan.instance.GetAllZDOsWithPrefabIterative(s_kinds[ki].Prefab, list, ref pos); g++) { }
                foreach (var z in list)
                {
                    if (z == null || !z.IsValid()) continue;
                    if (!Mine(z, s_kinds[ki].Key, pid, session, host)) continue;
                    // OnDel sets this flag on a removed Raidho anchor, so the anchor drops off the
                    // list even while its ZDO still exists.
                    if (z.GetBool("ror_dispelled", false)) continue;
                    // Wygasłe zaklęcia obiektu nie trafiają na listę.
                    if (s_kinds[ki].Prefab == "MagiaZaklecieObiektu"
                        && MagiaObjSpellRules.Expired(CircleLifetime.AgeSeconds(z))) continue;
                    // OnDelV2 adds confirmed removals to this set, which keeps them off the list
                    // even if the ZDO is still present.
                    if (s_serverDeleted.Contains(z.m_uid)) continue;
                    // kindIdx is appended only after the ID is accepted, so it stays aligned with
                    // zones.
                    if (!seen.Add(z.m_uid)) continue;
                    zones.Add(z);
                    if (kindIdx != null) kindIdx.Add(ki);
                }
            }
            return zones;
        }

        /// <summary>Słupy postawione przez [pid].</summary>
        static List<ZDO> ScanPillars(long pid)
        {
            // Pillars are matched on the standard creator field rather than a per-kind owner key.
            // A pid of 0 returns an empty list, so unowned pillars never appear.
            var found = new List<ZDO>();
            if (ZDOMan.instance == null || pid == 0) return found;
            var list = new List<ZDO>(32);
            int pos = 0;
            for (int g = 0; g < 1024 && !ZDOMan.instance.GetAllZDOsWithPrefabIterative(
                "MagiaRuniczna_SlupRuniczny", list, ref pos); g++) { }
            foreach (var z in list)
            {
                if (z != null && z.IsValid() && z.GetLong(ZDOVars.s_creator, 0) == pid) found.Add(z);
            }
            return found;
        }

        /// <summary>
        /// Server side of Open. Each row is written as ZDOID, kind code, position, fill, cap, then
        /// two ints whose meaning depends on the kind, and OnList reads them in exactly this order.
        /// Circles come first, then pillars, then glyphs, and the leading count covers all three.
        /// </summary>
        static void OnReq(long sender, ZPackage pkg)
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                var pid = pkg.ReadLong();
                // A request for a character the sender does not own gets no reply at all.
                if (!MagiaPeerIdentity.OwnsCharacter(sender, pid)) return;
                var kindIdx = new List<int>();
                var found = Scan(pid, kindIdx, SessionOf(sender), IsHostSender(sender));
                var rep = new ZPackage();
                // Słupy i znaki obok zwykłych kręgów: jedna lista, jeden RPC.
                var pillars = ScanPillars(pid);
                var glyphs = MagiaGlyphLimits.OwnedBy(pid, SessionOf(sender), IsHostSender(sender));
                // Glyphs that were confirmed deleted are dropped here, as Scan does for circles.
                glyphs.RemoveAll(z => s_serverDeleted.Contains(z.m_uid));
                rep.Write(found.Count + pillars.Count + glyphs.Count);
                for (int i = 0; i < found.Count; i++)
                {
                    var k = s_kinds[kindIdx[i]];
                    rep.Write(found[i].m_uid);
                    rep.Write(kindIdx[i]);
                    rep.Write(found[i].GetPosition());
                    // Zapas (roh/roj/fehu/rof/kenaz/tiwaz...) - lista pokazuje jego stan.
                    // Rodzaj bez zapasu wysyla -1.
                    rep.Write(k.Pour != null ? found[i].GetFloat(k.Pour, 0) : -1f);
                    // Cap is a fixed 400 for every kind with a reserve key and 0 otherwise; a
                    // Kenaz zone with rok_sat at 100 is sent as 100 of 400.
                    rep.Write(k.Pour != null ? 400f : 0f);
                    // Zaklęcie obiektu: runa (mr_zo_r) i pozostałe sekundy życia (oba -1 dla zwykłego kręgu).
                    rep.Write(k.Prefab == "MagiaZaklecieObiektu" ? found[i].GetInt("mr_zo_r", -1) : -1);
                    // Ceiling rounds the remaining life up, so 12.2 seconds left is sent as 13.
                    rep.Write(k.Prefab == "MagiaZaklecieObiektu"
                        ? (int)Math.Ceiling(MagiaObjSpellRules.Left(CircleLifetime.AgeSeconds(found[i]))) : -1);
                }
                foreach (var z in pillars)
                {
                    int r0 = z.GetInt(PillarSockets.Key("mr_slup_rune", 0), -1);
                    int r1 = z.GetInt(PillarSockets.Key("mr_slup_rune", 1), -1);
                    // If either socket holds the value 21, the ingwaz flag is set, and that flag
                    // selects the capacity CapFor returns.
                    bool ingwaz = r0 == 21 || r1 == 21;
                    rep.Write(z.m_uid);
                    // PillarKind (-1) cannot collide with s_kinds indices, which start at 0, or
                    // with glyph codes, which are -10 and below.
                    rep.Write(PillarKind);
                    rep.Write(z.GetPosition());
                    rep.Write(z.GetFloat("mr_slup_pool", 0));
                    rep.Write(MagiaPillarPiece.CapFor(ingwaz));
                    rep.Write(r0);
                    rep.Write(r1);
                }
                foreach (var z in glyphs)
                {
                    rep.Write(z.m_uid);
                    // GlyphCode maps glyph kind k to -10 - k; kind 2 becomes -12.
                    rep.Write(GlyphCode(z.GetInt("mr_gl_k", 0)));
                    rep.Write(z.GetPosition());
                    rep.Write(-1f);
                    rep.Write(0f);       // znak nie ma zapasu
                    // The first int is 1 when mr_gl_u is zero or negative, which OnList shows as a
                    // permanent glyph, and 0 otherwise, which it shows as a timed one.
                    rep.Write(z.GetLong("mr_gl_u", 0) <= 0L ? 1 : 0);
                    rep.Write(-1);
                }
                // A local or host request goes straight to OnList; any other request is routed
                // back to the peer that sent it.
                if (sender == ZNet.GetUID() || sender == 0)
                    OnList(sender, rep);
                else
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcList, rep);
            }
            catch (Exception ex) { MagiaLog.Once(MagiaRunicznaPlugin.Log, "mojekregi.srv", "Moje kręgi (serwer): " + ex.Message, LogLevel.Warning); }
        }

        /// <summary>Liczba pozycji ostatniej listy odebranej przez klienta.</summary>
        internal static int LastListCount = -1;

        /// <summary>
        /// Client side. It decodes rows in the order OnReq wrote them, picks the row type from the
        /// kind code (-1 pillar, -10 or less glyph, 0 up to the table length for a circle), and
        /// hands the rows to the panel. A code outside these ranges still produces a row with only
        /// ID, position, fill and cap.
        /// </summary>
        static void OnList(long sender, ZPackage pkg)
        {
            try
            {
                // When OnReq calls this directly, the reply's position sits at the end of what was
                // written, so it must be rewound before reading.
                if (pkg.GetPos() != 0) pkg.SetPos(0);
                // Liczba wierszy ograniczona, by uszkodzony pakiet nie alokował bez końca.
                int n = Mathf.Clamp(pkg.ReadInt(), 0, 2000);
                var rows = new List<MagiaMyCirclesPanel.Row>(n);
                for (int i = 0; i < n; i++)
                {
                    var row = new MagiaMyCirclesPanel.Row();
                    row.Id = pkg.ReadZDOID();
                    int ki = pkg.ReadInt();
                    row.Pos = pkg.ReadVector3();
                    row.Fill = pkg.ReadSingle();
                    row.Cap = pkg.ReadSingle();
                    int r0 = pkg.ReadInt();
                    int r1 = pkg.ReadInt();
                    if (ki == PillarKind)
                    {
                        row.Pillar = true;
                        // r0/r1 to runy w gniazdach słupa; -1 = gniazdo puste.
                        row.Rune = (MagiaRuneId)(r0 >= 0 ? (byte)r0 : (r1 >= 0 ? (byte)r1 : (byte)0));
                        row.Name = PillarName(r0, r1);
                        row.Where = "Słup";
                    }
                    else if (ki <= GlyphCodeBase)
                    {
                        // Reverses GlyphCode: code -12 gives -10 - (-12) = 2.
                        row.Glyph = (GlyphKind)(byte)(GlyphCodeBase - ki);
                        row.Name = GlyphName(row.Glyph);
                        row.Where = r0 == 1 ? "Znak na stałe" : "Znak czasowy";
                    }
                    else if (ki >= 0 && ki < s_kinds.Length)
                    {
                        var k = s_kinds[ki];
                        row.Rune = k.Id;
                        row.Name = MagiaBookAccess.DisplayName(k.Id);
                        row.Where = k.Extra != null ? "Krąg (" + k.Extra + ")" : "Krąg";
                    }
                    // Zaklęcie obiektu: r0 niesie runę, r1 pozostałe sekundy życia.
                    if (ki >= 0 && ki < s_kinds.Length && s_kinds[ki].Prefab == "MagiaZaklecieObiektu")
                    {
                        if (r0 >= 0 && r0 < 64) { row.Rune = (MagiaRuneId)(byte)r0; row.Name = MagiaObjSpellRules.RuneName(row.Rune); }
                        row.Where = MagiaLang.T("obj.where");
                        // Remaining seconds become an absolute unscaled-time deadline; 30 received
                        // at time 100 gives Until 130.
                        if (r1 >= 0) row.Until = Time.unscaledTime + r1;
                    }
                    rows.Add(row);
                }
                // Records the number of rows actually decoded, which can be smaller than the count
                // the server sent.
                LastListCount = rows.Count;
                MagiaMyCirclesPanel.Show(rows);
            }
            catch (Exception ex) { MagiaLog.Once(MagiaRunicznaPlugin.Log, "mojekregi.cli", "Moje kręgi (lista): " + ex.Message, LogLevel.Warning); }
        }

        internal static int GlyphCode(int kind) { return GlyphCodeBase - kind; }
        /// <summary>
        /// Any glyph kind without its own case gets the generic name.
        /// </summary>
        internal static string GlyphName(GlyphKind k)
        {
            switch (k)
            {
                case GlyphKind.Circle: return "Koło";
                case GlyphKind.Square: return "Kwadrat";
                case GlyphKind.Pentagram: return "Pentagram";
                default: return "Znak";
            }
        }

        /// <summary>
        /// Joins both socket rune names with " + ", uses the single filled socket's name, or labels
        /// the pillar empty.
        /// </summary>
        internal static string PillarName(int r0, int r1)
        {
            string a = r0 >= 0 ? MagiaBookAccess.DisplayName((MagiaRuneId)(byte)r0) : null;
            string b = r1 >= 0 ? MagiaBookAccess.DisplayName((MagiaRuneId)(byte)r1) : null;
            if (a != null && b != null) return a + " + " + b;
            return a ?? b ?? "Słup (pusty)";
        }

        /// <summary>Sesja nadawcy RPC; nadawca 0 to lokalny host, któremu odpowiada sesja ZDOMan.</summary>
        static long SessionOf(long sender) { return sender != 0 ? sender : ZDOMan.GetSessionID(); }

        /// <summary>
        /// Sender 0, which means a direct local call, and the host's own session both count as the
        /// host.
        /// </summary>
        static bool IsHostSender(long sender) { return sender == 0 || sender == ZDOMan.GetSessionID(); }

        /// <summary>
        /// Ownership is decided by MagiaOwn.MayRemove from the owner ID stored under the kind's
        /// key, the requesting player and session, the magia_slup flag and the host flag.
        /// </summary>
        static bool Mine(ZDO z, string key, long pid, long session, bool host)
        {
            return MagiaOwn.MayRemove(z.GetLong(key, 0), pid, session,
                z.GetBool("magia_slup", false), host, false);
        }

        /// <summary>
        /// With confirmed deletion on, this hands off to the tracked path and returns. Otherwise it
        /// sends the plain delete and requests the list again at once; on a host OnDel runs
        /// synchronously, so that list already reflects the removal.
        /// </summary>
        public static void RequestRemove(ZDOID id)
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            if (DeleteConfirmedOn) { RequestConfirmedDelete(id, p); return; }
            var pkg = new ZPackage();
            pkg.Write(p.GetPlayerID());
            pkg.Write(id);
            ToServer(RpcDel, pkg, OnDel);
            Open();
        }

        /// <summary>Usunięcie tą samą trasą co RequestRemove, bez potwierdzenia i bez
        /// odświeżenia listy (serwer i tak odrzuca wszystko poza własnymi kręgami właściciela).</summary>
        internal static void RemoveForFlow(ZDOID id)
        {
            var p = Player.m_localPlayer;
            // Unlike RequestRemove, this also refuses ZDOID.None before sending.
            if (p == null || id == ZDOID.None) return;
            var pkg = new ZPackage();
            pkg.Write(p.GetPlayerID());
            pkg.Write(id);
            ToServer(RpcDel, pkg, OnDel);
        }

        /// <summary>
        /// Runs on the server only. The sender must own pid, the ZDO must exist, and pid 0 is
        /// refused on both ownership paths. A shape glyph is checked against its mr_gl_o owner; any
        /// other object must match an s_kinds prefab and pass Mine with that kind's owner key.
        /// </summary>
        static void OnDel(long sender, ZPackage pkg)
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
                var pid = pkg.ReadLong();
                var id = pkg.ReadZDOID();
                if (!MagiaPeerIdentity.OwnsCharacter(sender, pid)) return;
                var z = ZDOMan.instance.GetZDO(id);
                if (z == null) return;
                var sess = SessionOf(sender);
                var host = IsHostSender(sender);
                bool allowed = false;
                // Znak kreslony ma wlasne pole wlasciciela (mr_gl_o): prywatny znak dopuszcza
                // tylko tego nadawce, a nie kazdego, kto zna jego ZDOID. Atrapa bez pola wraca na sciezke
                // ogolna i dostaje odmowe.
                if (z.GetPrefab() == "MR_ZnakKsztaltu".GetStableHashCode()
                    && pid != 0 && MagiaOwn.MayRemove(z.GetLong("mr_gl_o", 0), pid, sess, false, host, false))
                {
                    allowed = true;
                }
                else
                {
                    foreach (var k in s_kinds)
                    {
                        if (z.GetPrefab() != k.Prefab.GetStableHashCode()) continue;
                        if (pid == 0 || !Mine(z, k.Key, pid, sess, host)) continue;
                        allowed = true;
                        break;
                    }
                }
                // An object held by MagiaStarRitual is kept even when its owner asks to remove it.
                if (!allowed || MagiaStarRitual.Holds(z)) return;
                // Raidho: serwer przejmuje kotwicę, oznacza ją jako rozwiązaną i zapomina jej cel.
                if (z.GetPrefab() == "RaidhoAnchor".GetStableHashCode())
                {
                    // The server claims the ZDO before setting ror_dispelled, the flag Scan checks
                    // to hide the anchor.
                    z.SetOwner(ZDOMan.GetSessionID());
                    z.Set("ror_dispelled", true);
                    RuneOfRaidho.RaidhoAnchorDest.Forget(RuneOfRaidho.RaidhoAnchorDest.KeyOf(z));
                }
                // Every permitted kind is destroyed through MagiaGlyphLimits.Destroy, not only
                // glyphs.
                MagiaGlyphLimits.Destroy(z);
                // OnDel returns nothing, so this counter is the only success signal: it grows only
                // after a real removal, and OnDelV2 compares it before and after the call.
                LastServerRemoved++;
                MagiaCircleUpkeep.Recount();
            }
            catch (Exception ex) { MagiaLog.Once(MagiaRunicznaPlugin.Log, "mojekregi.del", "Moje kręgi (usuń): " + ex.Message, LogLevel.Warning); }
        }

        /// <summary>
        /// A null entry, before Bind has run, counts as on, matching the default of true.
        /// </summary>
        internal static bool DeleteConfirmedOn
        {
            get { return s_deleteCfg == null || s_deleteCfg.Value; }
        }
        internal static void Bind(ConfigFile cfg)
        {
            s_deleteCfg = cfg.Bind("1 - Grimuar", "MapaUsuwaniePotwierdzoneV1", true,
                "0.40.486: usuwanie z mapy z potwierdzeniem serwera. Stara lista nie przywraca usuwanego kręgu; brak odpowiedzi przywraca możliwość ponowienia. Lokalny klucz; serwer i klient wymagają wersji 0.40.486 lub nowszej.");
        }
        /// <summary>
        /// Other views can call this to skip IDs that s_delete marks hidden while confirmed
        /// deletion is on.
        /// </summary>
        internal static bool HideDeleted(ZDOID id) { return DeleteConfirmedOn && s_delete.Hidden(id); }
        /// <summary>
        /// Client-side tracker of deletes waiting for an acknowledgement; s_serverDeleted below is
        /// the server's set of IDs it has confirmed removed.
        /// </summary>
        static readonly MagiaMapDeleteState<ZDOID> s_delete = new MagiaMapDeleteState<ZDOID>();
        static readonly HashSet<ZDOID> s_serverDeleted = new HashSet<ZDOID>();
        static void RegisterDelete(ZRoutedRpc rpc)
        {
            // Clearing both sets on registration drops any state left from an earlier RPC
            // instance.
            s_delete.Clear(); s_serverDeleted.Clear();
            rpc.Register<ZPackage>(RpcDelV2, OnDelV2);
            rpc.Register<ZPackage>(RpcDelAck, OnDelAck);
        }
        static void RequestConfirmedDelete(ZDOID id, Player player)
        {
            EnsureRpc();
            // Begin records the ID with the current time, and Expire later measures from that
            // time; when Begin returns false, no request is sent.
            if (!s_delete.Begin(id, Time.unscaledTime)) return;
            var pkg = new ZPackage();
            pkg.Write(player.GetPlayerID());
            pkg.Write(id);
            ToServer(RpcDelV2, pkg, OnDelV2);
        }
        /// <summary>
        /// Reads pid and id through a separate package over the same bytes, then passes a fresh
        /// package of the untouched bytes to OnDel, so OnDel parses from the start. A repeated
        /// request for an ID already removed answers ok without touching the world.
        /// </summary>
        static void OnDelV2(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
            try
            {
                byte[] raw = pkg.GetArray();
                var probe = new ZPackage(raw);
                long pid = probe.ReadLong();
                var id = probe.ReadZDOID();
                if (!MagiaPeerIdentity.OwnsCharacter(sender, pid)) return;
                bool ok;
                if (s_serverDeleted.Contains(id)) ok = true;
                else
                {
                    int before = LastServerRemoved;
                    OnDel(sender, new ZPackage(raw));
                    // A counter of 5 before and 6 after means OnDel destroyed the ZDO; if it is
                    // still 5, the request was refused or the ZDO was missing, and ok is false.
                    ok = LastServerRemoved != before;
                    if (ok) s_serverDeleted.Add(id);
                }
                var ack = new ZPackage(); ack.Write(id); ack.Write(ok);
                // The host acknowledges itself directly; a remote sender gets the acknowledgement
                // routed back.
                if (sender == 0 || sender == ZNet.GetUID()) OnDelAck(ZNet.GetUID(), ack);
                else ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcDelAck, ack);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaMyCircles.Delete.Server", ex); }
        }
        /// <summary>
        /// Accepts an acknowledgement only from the server peer, or on the host only from itself.
        /// Acknowledge returns false for IDs not waiting for an answer, so a stale or duplicate
        /// acknowledgement changes nothing.
        /// </summary>
        static void OnDelAck(long sender, ZPackage pkg)
        {
            var net = ZNet.instance; if (net == null) return;
            if (net.IsServer()) { if (sender != ZNet.GetUID()) return; }
            else { var peer = net.GetServerPeer(); if (peer == null || sender != peer.m_uid) return; }
            try
            {
                if (pkg.GetPos() != 0) pkg.SetPos(0);
                var id = pkg.ReadZDOID(); bool ok = pkg.ReadBool();
                if (!s_delete.Acknowledge(id, ok)) return;
                if (ok)
                {
                    // On success the Raidho destination for this ID is forgotten and the anchor
                    // list and map pins are refreshed, whatever kind the ID was.
                    RuneOfRaidho.RaidhoAnchorDest.Forget(RuneOfRaidho.RaidhoAnchorDest.KeyOf(id));
                    // Wymuszone odświeżenie listy kotwic i pinezek mapy.
                    RuneOfRaidho.RaidhoServerList.ForceRequest();
                    RuneOfRaidho.RaidhoMapPins.RequestRefresh();
                }
                // The panel gets the result and a fresh list only while it is open.
                if (MagiaMyCirclesPanel.IsOpen) { MagiaMyCirclesPanel.DeleteResult(ok, false); Open(); }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaMyCircles.Delete.Ack", ex); }
        }
        /// <summary>
        /// Checks at most every 0.5 seconds. Deletes left unacknowledged for 8 seconds expire, and
        /// if any did, the panel gets a failed result with its second flag set and the list is
        /// requested again.
        /// </summary>
        internal static void PollDeletes()
        {
            if (!DeleteConfirmedOn || Time.unscaledTime < s_nextDeletePoll) return;
            s_nextDeletePoll = Time.unscaledTime + 0.5f;
            if (s_delete.Expire(Time.unscaledTime, 8.0).Count == 0) return;
            MagiaMyCirclesPanel.DeleteResult(false, true); Open();
        }
    }
}

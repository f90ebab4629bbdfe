/*
 * Lowers water height inside timed circular dips for both physics and rendering. The local
 * player's dips are kept in s_mine and serialized into that player's ZDO. Tick runs once per
 * frame: it prunes them, rereads every visible player's ZDO into s_all every 0.2 s, turns dips of
 * players no longer seen into fading ghosts, and flattens everything into s_arr with a bounding
 * box through Rebuild. SurfacePostfix and the nested Visual class both query that array through
 * Lowered. Load charges the local dips' volume against the flow energy system and recedes dips on
 * overload.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace MagiaRuniczna
{
    // =====================================================================
    // Rozstąpione Wody – obniżenie powierzchni wody w dołkach wzdłuż ścieżki.
    //
    // Powierzchnię zwraca postfiks `WaterVolume.GetWaterSurface`: w punkcie wygrywa najniższy
    // z nakładających się dołków (`MagiaWodaSciezkaRules.Surface`). Dołki gracza są zapisywane
    // w jego ZDO pod `ZKey` i odczytywane u wszystkich; dołki graczy, którzy zniknęli, wygasają
    // jako „duchy”. Wygląd (osobna kopia siatki wody) robi klasa `Visual`.
    // =====================================================================
    static class MagiaWodaSciezkaFx
    {
        /// <summary>Klucz w ZDO gracza z zapisanymi dołkami.</summary>
        internal const string ZKey = "mr_woda_dolki";

        /// <summary>
        /// Only the local player's own dips. Changes here reach the lowering only after Save writes
        /// them to the ZDO and Read decodes them back into s_all.
        /// </summary>
        static readonly List<MagiaWodaSciezkaRules.Hole> s_mine = new List<MagiaWodaSciezkaRules.Hole>();
        /// <summary>
        /// All dips from every read ZDO plus live ghosts. This list is rebuilt from scratch on each
        /// Read.
        /// </summary>
        static readonly List<MagiaWodaSciezkaRules.Hole> s_all  = new List<MagiaWodaSciezkaRules.Hole>();
        /// <summary>
        /// Flat copy of s_all that Lowered, Touches and the Visual class iterate. It only grows, so
        /// entries past s_n are stale and must not be read.
        /// </summary>
        static MagiaWodaSciezkaRules.Hole[] s_arr = new MagiaWodaSciezkaRules.Hole[0];
        /// <summary>
        /// Number of valid entries in s_arr. Every query checks it for zero first.
        /// </summary>
        static int s_n;
        static float s_minX, s_maxX, s_minZ, s_maxZ;    // pudło obejmujące wszystkie dołki
        /// <summary>
        /// ZDO ids already decoded in the current Read. This prevents a player reached both as a
        /// loaded Player and as a server peer from being counted twice.
        /// </summary>
        static readonly HashSet<ZDOID> s_seen = new HashSet<ZDOID>();
        /// <summary>
        /// Network time in milliseconds, refreshed once per Tick. All Born/Until comparisons use
        /// it.
        /// </summary>
        static long s_now;
        static float s_readAt;
        static float s_pruneAt;
        /// <summary>
        /// Time.time when the flow backlog started. A value of -1 means there is no backlog at the
        /// moment.
        /// </summary>
        static float s_needSince = -1f;
        /// <summary>
        /// Per-thread flag set only while Visual samples the unlowered wave height. It makes
        /// SurfacePostfix return the game's own value.
        /// </summary>
        [ThreadStatic] static bool s_bypass;
        static readonly List<MagiaWodaSciezkaRules.Hole> s_ghosts = new List<MagiaWodaSciezkaRules.Hole>();
        /// <summary>
        /// Dips per player id from the previous Read. A player missing from the next Read turns
        /// their still-live dips into ghosts.
        /// </summary>
        static Dictionary<ZDOID, List<MagiaWodaSciezkaRules.Hole>> s_prev = new Dictionary<ZDOID, List<MagiaWodaSciezkaRules.Hole>>();
        /// <summary>
        /// Collects the current Read's per-player dips. It is swapped with s_prev at the end of
        /// Read, so neither dictionary is reallocated.
        /// </summary>
        static Dictionary<ZDOID, List<MagiaWodaSciezkaRules.Hole>> s_prevNext = new Dictionary<ZDOID, List<MagiaWodaSciezkaRules.Hole>>();
        static float s_vol;
        /// <summary>
        /// Time.time of the next volume recount. Setting it to 0 forces Recount on the next Load.
        /// </summary>
        static float s_volAt;
        /// <summary>
        /// Volume used for the live load rate in the backlog test. It is computed with different
        /// flags than s_vol.
        /// </summary>
        static float s_activeVol;
        /// <summary>
        /// Earliest Time.time at which Load may recede another dip, giving at most one per 0.5 s.
        /// </summary>
        static float s_recedeAt;
        /// <summary>
        /// True while a Hold is registered with MagiaEnergyWoda. Unload releases it only when this
        /// is set, so Release is not called repeatedly.
        /// </summary>
        static bool s_holding;
        static float s_heldYps;
        static bool s_overloaded;


        internal static int Count => s_n;
        internal static int MineCount => s_mine.Count;
        internal static long NowMs => s_now;
        internal static bool Overloaded => s_overloaded;
        internal static float HeldYps => s_holding ? s_heldYps : 0f;
        internal static List<MagiaWodaSciezkaRules.Hole> MineList => s_mine;
        internal static float FullVolume() => MagiaWodaSciezkaRules.Volume(s_mine, s_now, false);
        internal static float Volume => s_vol;
        /// <summary>
        /// Load rate derived from the cached s_vol. It returns 0 when the player has no dips.
        /// </summary>
        internal static float LoadYps => s_mine.Count > 0
            ? MagiaWodaSciezkaRules.LoadYps(s_vol, MagiaBindrune.WodaLoadNow) : 0f;

        static long NetMs()
        {
            // Converts network seconds to whole milliseconds by truncation, so 12.3456 s becomes
            // 12345 ms. It yields 0 when there is no ZNet or the call throws.
            try { return ZNet.instance != null ? (long)(ZNet.instance.GetTimeSeconds() * 1000.0) : 0L; }
            catch (Exception ex) { MagiaLog.Site("MagiaWodaSciezkaFx.NetMs", ex); return 0L; }
        }


        /// <summary>Zwalnia najstarsze własne dołki, zanim dołoży się nowe.</summary>
        internal static void MakeRoom(Player p)
        {
            // A non-negative return means a dip was receded. That forces a volume recount and
            // saves the list so other clients see the change.
            if (MagiaWodaSciezkaRules.RecedeOldest(s_mine, s_now, 48) >= 0) { s_volAt = 0f; Save(p); }
        }

        /// <summary>
        /// 64 matches the largest count Decode accepts from a ZDO.
        /// </summary>
        internal static bool HasRoom => MagiaWodaSciezkaRules.HasRoom(s_mine, s_now, 64);

        /// <summary>Dodaje własny dołek i zapisuje listę.</summary>
        internal static void AddMine(Player p, MagiaWodaSciezkaRules.Hole h)
        {
            // Prune runs right after the add with the same 64 limit, so the saved list never
            // exceeds what Decode will read.
            s_mine.Add(h);
            MagiaWodaSciezkaRules.Prune(s_mine, s_now, 64);
            s_volAt = 0f;
            Save(p);
        }

        /// <summary>Czy nowy dołek jest dość daleko od już postawionych.</summary>
        internal static bool ShouldPlace(float x, float z, float r)
            => MagiaWodaSciezkaRules.ShouldPlace(s_mine, x, z, MagiaWodaSciezkaRules.SpacingFor(r));

        /// <summary>
        /// Tests only the local dips, and only those still alive at s_now.
        /// </summary>
        internal static bool InsideMine(Vector3 pos)
            => MagiaWodaSciezkaRules.InsideAny(s_mine, pos.x, pos.z, s_now);

        /// <summary>
        /// Przedłuża (lub skraca) czas własnych dołków w zasięgu; zwraca ich liczbę,
        /// a w <paramref name="leftSec"/> najdłuższy pozostały czas.
        /// </summary>
        internal static int AdjustMine(Player p, Vector3 pos, float reach, float stepSec, float capSec, out float leftSec)
        {
            // maxLeft stays in milliseconds until the final conversion to seconds.
            int n = 0; long maxLeft = 0;
            float r2 = reach * reach;
            for (int i = 0; i < s_mine.Count; i++)
            {
                var h = s_mine[i];
                float dx = h.X - pos.x, dz = h.Z - pos.z;
                // A dip qualifies when its centre is within reach of pos, or when pos lies inside
                // the dip's own radius. It is skipped only when both tests fail.
                if (dx * dx + dz * dz > r2 && dx * dx + dz * dz >= h.R * h.R) continue;
                // Expired dips are never revived.
                if (h.Until <= s_now) continue;
                // Positive steps, which lengthen time, are subject to CanExtend. Non-positive
                // steps always apply.
                if (stepSec > 0f && !MagiaWodaSciezkaRules.CanExtend(h, s_now)) continue;
                h.Until = MagiaWodaSciezkaRules.Adjust(h.Until, s_now, stepSec, capSec);
                n++;
                if (h.Until - s_now > maxLeft) maxLeft = h.Until - s_now;
            }
            // With reach 3 and dips at distances 2 and 5 (radius 1), only the first counts. If it
            // has 4500 ms left, leftSec becomes 4.5.
            leftSec = maxLeft / 1000f;
            if (n > 0)
            {
                // Pruning at s_now + 1 also drops dips whose Until now lies at or before the
                // current instant, such as dips cut to zero.
                MagiaWodaSciezkaRules.Prune(s_mine, s_now + 1, 64);
                Save(p);
            }
            return n;
        }

        /// <summary>Najdłuższy pozostały czas własnych dołków w zasięgu; 0, gdy brak.</summary>
        internal static float MineLeft(Vector3 pos, float reach)
        {
            // Unlike AdjustMine, only the centre distance against reach counts here; standing
            // inside a dip is not enough.
            long maxLeft = 0;
            float r2 = reach * reach;
            for (int i = 0; i < s_mine.Count; i++)
            {
                var h = s_mine[i];
                float dx = h.X - pos.x, dz = h.Z - pos.z;
                // Expired dips give a negative remainder and so never raise maxLeft above 0.
                if (dx * dx + dz * dz <= r2 && h.Until - s_now > maxLeft) maxLeft = h.Until - s_now;
            }
            return maxLeft / 1000f;
        }

        /// <summary>Zapis własnych dołków w ZDO gracza (tylko właściciel).</summary>
        static void Save(Player p)
        {
            try
            {
                if (p == null) return;
                var nview = p.GetComponent<ZNetView>();
                // Only the owning client writes, so each player's ZDO carries that player's own
                // list and nobody else's.
                if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
                var pkg = new ZPackage();
                // The leading 1 is the format marker that Decode checks before trusting the rest.
                pkg.Write(1);
                pkg.Write(s_mine.Count);
                foreach (var h in s_mine)
                {
                    // The field order here must match the read order in Decode exactly. Changing
                    // one side without the other misreads every later value.
                    pkg.Write(h.X); pkg.Write(h.Z); pkg.Write(h.R);
                    pkg.Write(h.Edge); pkg.Write(h.Depth);
                    pkg.Write(h.Born); pkg.Write(h.Until);
                }
                // An empty list is stored as an empty array, which Decode rejects by length. Other
                // clients then drop this player's dips.
                nview.GetZDO().Set(ZKey, s_mine.Count == 0 ? new byte[0] : pkg.GetArray());
                // Forces a Read on the next Tick, so the local change reaches s_all and the
                // visuals without waiting 0.2 s.
                s_readAt = 0f;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWodaSciezkaFx.Save", ex); }
        }

        /// <summary>Odczyt zapisanych dołków; pomija niepoprawne i wygasłe.</summary>
        static void Decode(byte[] b, List<MagiaWodaSciezkaRules.Hole> into)
        {
            // Arrays too short for the marker and count, including the empty array written for no
            // dips, are ignored.
            if (b == null || b.Length < 8) return;
            var pkg = new ZPackage(b);
            if (pkg.ReadInt() != 1) return;
            int n = pkg.ReadInt();
            // Negative or oversized counts reject the whole package before any per-dip read.
            if (n < 0 || n > 64) return;
            for (int i = 0; i < n; i++)
            {
                float x = pkg.ReadSingle(), z = pkg.ReadSingle(), r = pkg.ReadSingle();
                float edge = pkg.ReadSingle(), depth = pkg.ReadSingle();
                long born = pkg.ReadLong(), until = pkg.ReadLong();
                // A rejected entry is still fully read first, so the following entries stay
                // aligned.
                if (!MagiaWodaSciezkaRules.Sane(x, z, r, edge, depth)) continue;
                // Expired dips are filtered here, so s_all never holds dead entries from ZDOs.
                if (until <= s_now) continue;
                into.Add(new MagiaWodaSciezkaRules.Hole
                { X = x, Z = z, R = r, Edge = edge, Depth = depth, Born = born, Until = until });
            }
        }

        // =====================================================================
        // Co klatkę: przycinanie własnych, odczyt wszystkich (co 0,2 s), obciążenie i wygląd.
        // =====================================================================
        internal static void Tick()
        {
            // The wheel idle hook runs even outside a world and is isolated so a failure cannot
            // stop the rest of Tick.
            try { MagiaBindrune.WodaWheelIdle(); }
            catch (Exception ex) { MagiaLog.Site("MagiaWodaSciezkaFx.Tick#kolko", ex); }
            // Poza światem: wszystko czyścimy.
            if (ZNet.instance == null)
            {
                // Clearing is done only when something is left, so Rebuild and ForgetFailed do not
                // run on every frame in the menu.
                if (s_n > 0 || s_mine.Count > 0 || s_ghosts.Count > 0)
                {
                    s_mine.Clear(); s_all.Clear(); s_ghosts.Clear(); s_prev.Clear();
                    Rebuild();
                    // Lets water meshes that failed to copy be tried again in the next world.
                    Visual.ForgetFailed();
                }
                // Unload and Visual.Tick still run here so a held energy reservation is released
                // and modified meshes are restored once s_n is 0.
                Unload();
                Visual.Tick();
                return;
            }
            s_now = NetMs();
            Player p = Player.m_localPlayer;
            // Local dips are pruned at most once a second. They are saved only when Prune reports
            // a change.
            if (s_mine.Count > 0 && Time.time >= s_pruneAt)
            {
                s_pruneAt = Time.time + 1f;
                if (MagiaWodaSciezkaRules.Prune(s_mine, s_now, 64)) Save(p);
            }
            if (Time.time >= s_readAt)
            {
                // The next read time is set before the call, so a throwing Read still waits 0.2 s
                // before retrying.
                s_readAt = Time.time + 0.2f;
                try { Read(p); }
                catch (Exception ex) { MagiaLog.Site("MagiaWodaSciezkaFx.Read", ex); }
            }
            try { Load(p); }
            catch (Exception ex) { MagiaLog.Site("MagiaWodaSciezkaFx.Load", ex); }
            Visual.Tick();
        }

        /// <summary>
        /// Obciążenie przepływu przez własne dołki; przy przeciążeniu najnowszy dołek wraca.
        /// </summary>
        static void Load(Player me)
        {
            // Without a local player the own dips are dropped, which leads straight into the empty
            // branch below.
            if (me == null) s_mine.Clear();
            if (s_mine.Count == 0)
            {
                s_vol = 0f; s_activeVol = 0f; s_overloaded = false; s_needSince = -1f;
                Unload();
                return;
            }
            // Volume is recounted at most every 0.25 s unless s_volAt was zeroed by a change.
            if (Time.time >= s_volAt) Recount();
            // Outside flow mode the dips carry no load, so any hold is released and overload is
            // cleared.
            if (!MagiaEnergyWoda.FlowMode)
            {
                s_overloaded = false; s_needSince = -1f;
                Unload();
                return;
            }
            s_holding = true;
            s_heldYps = LoadYps;
            // Hold registers the current rate. Its true result marks an immediate overload that
            // skips the one-second wait.
            bool needFull = MagiaEnergyWoda.Hold(s_heldYps);
            float liveYps = MagiaWodaSciezkaRules.LoadYps(s_activeVol, MagiaBindrune.WodaLoadNow);
            bool backlog = MagiaWodaSciezkaRules.NeedRecede(MagiaEnergyWoda.Flow, MagiaEnergyWoda.BurdenTotal, s_heldYps, liveYps);
            // s_needSince keeps the first frame of an unbroken backlog. Any frame without backlog
            // resets it.
            if (backlog) { if (s_needSince < 0f) s_needSince = Time.time; }
            else s_needSince = -1f;
            s_overloaded = needFull || MagiaEnergyWoda.FreeRaw < -0.001f;
            // Example: a backlog starting at t=10.0 first counts as sustained at t=11.0, and a
            // recede can happen then and again from t=11.5.
            bool sustained = backlog && Time.time - s_needSince >= 1f;
            if ((needFull || sustained) && Time.time >= s_recedeAt)
            {
                s_recedeAt = Time.time + 0.5f;
                // A negative result means nothing was receded, so nothing is saved or logged.
                if (MagiaWodaSciezkaRules.Recede(s_mine, s_now) >= 0)
                {
                    s_volAt = 0f; Save(me);
                    try
                    {
                        MagiaRunicznaPlugin.Log.LogInfo("0.42.50 " +
                            "Rozstąpione Wody: przeciążenie przepływu – najnowsze obniżenie wraca (" +
                            (needFull ? "po łasce rejestru" : "najpierw woda") + ", " + LoadYps.ToString("0.00") + " Y/s, wolne " +
                            MagiaEnergyWoda.FreeRaw.ToString("0.00") + ")");
                    }
                    catch (Exception ex) { MagiaLog.Site("MagiaWodaSciezkaFx.Load#log", ex); }
                }
            }
        }


        static void Recount()
        {
            // Recount schedules its own next run, 0.25 s ahead.
            s_volAt = Time.time + 0.25f;
            s_vol = MagiaWodaSciezkaRules.Volume(s_mine, s_now, true);
            s_activeVol = MagiaWodaSciezkaRules.Volume(s_mine, s_now, false, null, true);
        }

        static void Unload()
        {
            if (!s_holding) return;
            s_holding = false;
            try { MagiaEnergyWoda.Release(); }
            catch (Exception ex) { MagiaLog.Site("MagiaWodaSciezkaFx.Unload", ex); }
        }

        // =====================================================================
        // Odczyt dołków wszystkich graczy (do 10 z dołkami) i duchów po tych, którzy zniknęli.
        // =====================================================================
        static void Read(Player me)
        {
            // s_all and s_seen are rebuilt on every Read. Nothing from the previous pass survives
            // except s_prev and s_ghosts.
            s_all.Clear();
            s_seen.Clear();
            int scanned = 0;
            var players = Player.GetAllPlayers();
            // The limit of 10 counts only players whose ZDO actually produced dips. Players
            // without dips do not use up a slot.
            for (int i = 0; i < players.Count && scanned < 10; i++)
            {
                var q = players[i];
                if (q == null) continue;
                var nview = q.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid()) continue;
                var zdo = nview.GetZDO();
                if (!s_seen.Add(zdo.m_uid)) continue;
                int before = s_all.Count;
                Decode(zdo.GetByteArray(ZKey, null), s_all);
                // Only players with dips are remembered, so a player who clears their dips is not
                // turned into ghosts.
                if (s_all.Count > before) { scanned++; Remember(zdo.m_uid, before); }
            }
            // Serwer widzi też graczy spoza zasięgu przez ich ZDO.
            if (ZNet.instance.IsServer())
            {
                foreach (var peer in ZNet.instance.GetPeers())
                {
                    if (scanned >= 10) break;
                    if (peer == null || peer.m_characterID.IsNone() || ZDOMan.instance == null) continue;
                    // Peers already handled as loaded players are skipped through the shared
                    // s_seen set.
                    if (!s_seen.Add(peer.m_characterID)) continue;
                    var pzdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                    if (pzdo == null) continue;
                    int before = s_all.Count;
                    Decode(pzdo.GetByteArray(ZKey, null), s_all);
                    if (s_all.Count > before) { scanned++; Remember(peer.m_characterID, before); }
                }
            }
            // Dołki graczy, których już nie widać, wygasają jako duchy.
            foreach (var kv in s_prev)
            {
                // Players seen in this pass are skipped. Only those present last time and missing
                // now produce ghosts.
                if (s_seen.Contains(kv.Key)) continue;
                foreach (var h in kv.Value)
                    if (h.Until > s_now) s_ghosts.Add(MagiaWodaSciezkaRules.Ghost(h, s_now));
            }
            // After the swap s_prev holds only players seen now. A vanished player therefore
            // spawns ghosts once, on the first Read without them, and not on later reads.
            var tmp = s_prev; s_prev = s_prevNext; s_prevNext = tmp;
            s_prevNext.Clear();
            // Ghosts are appended to s_all after the expiry sweep, so dead ghosts never reach
            // Rebuild.
            for (int i = s_ghosts.Count - 1; i >= 0; i--)
                if (s_ghosts[i].Until <= s_now) s_ghosts.RemoveAt(i);
            s_all.AddRange(s_ghosts);
            Rebuild();
        }

        static void Remember(ZDOID id, int from)
        {
            // Copies the slice that Decode just appended for this player, from index from to the
            // end of s_all.
            var mine = new List<MagiaWodaSciezkaRules.Hole>(s_all.Count - from);
            for (int i = from; i < s_all.Count; i++) mine.Add(s_all[i]);
            s_prevNext[id] = mine;
        }

        static void Rebuild()
        {
            s_n = s_all.Count;
            // The array grows to the next power of two, so 5 dips allocate 8 slots and later
            // growth up to 8 reuses it.
            if (s_arr.Length < s_n) s_arr = new MagiaWodaSciezkaRules.Hole[Mathf.NextPowerOfTwo(s_n)];
            s_minX = s_minZ = float.MaxValue;
            s_maxX = s_maxZ = float.MinValue;
            for (int i = 0; i < s_n; i++)
            {
                var h = s_all[i];
                s_arr[i] = h;
                // The box is widened by each radius. With dips at x=10 r=2 and x=30 r=3, the x
                // range is 8 to 33.
                s_minX = Mathf.Min(s_minX, h.X - h.R); s_maxX = Mathf.Max(s_maxX, h.X + h.R);
                s_minZ = Mathf.Min(s_minZ, h.Z - h.R); s_maxZ = Mathf.Max(s_maxZ, h.Z + h.R);
            }
        }

        /// <summary>
        /// <paramref name="surface"/> = najniższa powierzchnia spośród dołków obejmujących punkt
        /// (<paramref name="orig"/>, gdy żaden nie obniża).
        /// </summary>
        internal static bool Lowered(Vector3 point, float orig, float calm, out float surface)
        {
            surface = orig;
            // A quick reject against the shared box keeps the common case, far from every dip, to
            // four comparisons.
            if (s_n == 0 || point.x < s_minX || point.x > s_maxX || point.z < s_minZ || point.z > s_maxZ) return false;
            bool any = false;
            for (int i = 0; i < s_n; i++)
            {
                var h = s_arr[i];
                float dx = point.x - h.X, dz = point.z - h.Z;
                // A per-dip square test runs before the more expensive Weight call.
                if (dx >= h.R || dx <= -h.R || dz >= h.R || dz <= -h.R) continue;
                float w = MagiaWodaSciezkaRules.Weight(dx, dz, h.R, h.Edge);
                if (w <= 0f) continue;
                // Weight depends on position and Strength on time. Either one reaching zero leaves
                // the dip out.
                w *= MagiaWodaSciezkaRules.Strength(s_now, h.Born, h.Until);
                if (w <= 0f) continue;
                float y = MagiaWodaSciezkaRules.Surface(orig, calm, h.Depth, w);
                // The lowest candidate wins, so overlapping dips never add their depths together.
                if (y < surface) { surface = y; any = true; }
            }
            return any;
        }

        /// <summary>Czy punkt leży w kolistym polu któregoś dołka.</summary>
        internal static bool Touches(float x, float z)
        {
            if (s_n == 0 || x < s_minX || x > s_maxX || z < s_minZ || z > s_maxZ) return false;
            for (int i = 0; i < s_n; i++)
            {
                var h = s_arr[i]; float dx = x - h.X, dz = z - h.Z;
                // This is a strict circular test, unlike the square test in Lowered and the box
                // test in TouchesRect.
                if (dx * dx + dz * dz < h.R * h.R) return true;
            }
            return false;
        }

        /// <summary>Czy prostokąt zachodzi na pudło któregoś dołka.</summary>
        internal static bool TouchesRect(float x0, float x1, float z0, float z1)
        {
            // There is no shared-box early exit here. Each dip's square box is compared against
            // the rectangle.
            for (int i = 0; i < s_n; i++)
            {
                var h = s_arr[i];
                if (h.X + h.R >= x0 && h.X - h.R <= x1 && h.Z + h.R >= z0 && h.Z - h.R <= z1) return true;
            }
            return false;
        }

        /// <summary>Postfiks <c>WaterVolume.GetWaterSurface</c>: obniża zwróconą powierzchnię w dołkach.</summary>
        internal static void SurfacePostfix(WaterVolume __instance, Vector3 point, ref float __result)
        {
            // s_bypass lets Visual read the unlowered surface through the same game method without
            // being lowered itself.
            if (s_n == 0 || s_bypass || __instance == null) return;
            try
            {
                // The calm level is the volume's position plus its surface offset. Visual.Update
                // and CalmAt derive it the same way.
                float calm = __instance.transform.position.y + __instance.m_surfaceOffset;
                float s;
                if (Lowered(point, __result, calm, out s)) __result = s;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWodaSciezkaFx.SurfacePostfix", ex); }
        }

        /// <summary>Spokojny poziom wody, w której pudle leży punkt.</summary>
        internal static bool CalmAt(Vector3 point, out float calm)
        {
            calm = 0f;
            var vols = WaterVolume.Instances;
            for (int i = 0; i < vols.Count; i++)
            {
                var v = vols[i];
                if (v == null) continue;
                var col = v.GetComponent<Collider>();
                if (col == null) continue;
                var b = col.bounds;
                // Only the collider bounds in x and z are tested, and the first matching volume in
                // Instances wins.
                if (point.x >= b.min.x && point.x <= b.max.x && point.z >= b.min.z && point.z <= b.max.z)
                {
                    calm = v.transform.position.y + v.m_surfaceOffset;
                    return true;
                }
            }
            return false;
        }

        // =====================================================================
        // Wygląd: kopia siatki wody z wierzchołkami obniżonymi w dołkach; oryginał wraca, gdy dołków brak.
        // =====================================================================
        static class Visual
        {
            /// <summary>
            /// Edge length in world units of the grid cells that bucket vertices. A vertex at world
            /// x=-3 falls in cell -1.
            /// </summary>
            const float CellSize = 8f;
            /// <summary>
            /// Cached only once ZNet exists, so a check made in the menu is repeated after joining.
            /// </summary>
            static bool? s_headless;

            static readonly Dictionary<WaterVolume, Vol> s_vols = new Dictionary<WaterVolume, Vol>();
            static readonly List<WaterVolume> s_drop = new List<WaterVolume>();
            /// <summary>
            /// Instance ids of water volumes whose mesh could not be copied. They are not tried
            /// again until ForgetFailed.
            /// </summary>
            static readonly HashSet<int> s_failed = new HashSet<int>();
            /// <summary>
            /// Keys already logged, so each message appears once per key.
            /// </summary>
            static readonly HashSet<string> s_logged = new HashSet<string>();
            /// <summary>
            /// Shared scratch list of candidate vertex indices, reused by every Update call.
            /// </summary>
            static readonly List<int> s_cand = new List<int>();

            /// <summary>Stan jednej wody: oryginalna siatka, kopia i wierzchołki podzielone na kratki.</summary>
            sealed class Vol
            {
                public WaterVolume V;
                public MeshFilter F;
                public Mesh Orig;
                public Mesh Read;
                public Mesh Inst;
                /// <summary>
                /// Base holds the untouched vertices, and Work holds what is written to the copy. A
                /// restored vertex is set back from Base.
                /// </summary>
                public Vector3[] Base;
                public Vector3[] Work;
                /// <summary>
                /// World x and z of each vertex, computed once in Make. Moving the water afterwards
                /// is not reflected.
                /// </summary>
                public float[] Wx;
                public float[] Wz;
                /// <summary>
                /// True for vertices currently lowered in Work. DirtyList holds the same indices so
                /// they can be restored later.
                /// </summary>
                public bool[] Dirty;
                public bool Any;
                public float NormAt;
                public Bounds B;
                public Dictionary<long, List<int>> Cells;
                /// <summary>
                /// Per-vertex stamp used to add each vertex to the candidates at most once per
                /// Update.
                /// </summary>
                public int[] Mark;
                public int Stamp;
                public List<int> DirtyList = new List<int>();
                public List<int> NextDirty = new List<int>();
            }

            static bool Headless()
            {
                if (s_headless.HasValue) return s_headless.Value;
                bool headless = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
                try { headless |= ZNet.instance != null && ZNet.instance.IsDedicated(); }
                catch (Exception ex) { MagiaLog.Site("MagiaWodaSciezkaFx.Headless", ex); }
                // A false result from before a world exists is not cached, so a dedicated server
                // is still detected later.
                if (ZNet.instance != null) s_headless = headless;
                return headless;
            }

            static void Note(string key, string line)
            {
                if (!s_logged.Add(key)) return;
                try { MagiaRunicznaPlugin.Log?.LogInfo(line); }
                catch (Exception ex) { MagiaLog.Site("MagiaWodaSciezkaFx.Note", ex); }
            }

            internal static void Tick()
            {
                try
                {
                    if (Headless()) return;
                    if (s_n > 0)
                    {
                        var vols = WaterVolume.Instances;
                        for (int i = 0; i < vols.Count; i++)
                        {
                            var v = vols[i];
                            // Volumes already tracked are skipped, so each water volume gets at
                            // most one Vol.
                            if (v == null || v.m_waterSurface == null || s_vols.ContainsKey(v)) continue;
                            var b = v.m_waterSurface.bounds;
                            // A Vol is built only for water whose mesh bounds overlap some dip
                            // box. Volumes that failed before are skipped.
                            if (!TouchesRect(b.min.x, b.max.x, b.min.z, b.max.z) || s_failed.Contains(v.GetInstanceID())) continue;
                            var st = Make(v);
                            if (st != null) s_vols[v] = st;
                            else s_failed.Add(v.GetInstanceID());
                        }
                    }
                    if (s_vols.Count == 0) return;
                    s_drop.Clear();
                    foreach (var kv in s_vols)
                        if (kv.Key == null || kv.Value.F == null || !Update(kv.Value)) s_drop.Add(kv.Key);
                    for (int i = 0; i < s_drop.Count; i++)
                    {
                        Vol st;
                        // Restore puts the original mesh back before the entry is dropped, so no
                        // modified copy stays on screen.
                        if (s_vols.TryGetValue(s_drop[i], out st)) Restore(st);
                        s_vols.Remove(s_drop[i]);
                    }
                }
                catch (Exception ex) { MagiaLog.Site("MagiaWodaSciezkaFx.Visual", ex); }
            }

            /// <summary>
            /// cx fills the high 32 bits and cz the low 32. The uint cast keeps a negative cz from
            /// sign-extending over cx: cx=-1, cz=2 gives 0xFFFFFFFF00000002.
            /// </summary>
            static long Key(int cx, int cz) => ((long)cx << 32) ^ (uint)cz;

            static Vol Make(WaterVolume v)
            {
                var filter = v.m_waterSurface.GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null)
                {
                    Note("brak", "0.42.50 Rozstąpione Wody: powierzchnia wody bez MeshFilter/siatki – obniżenie bez wyglądu (fizyka działa)");
                    return null;
                }
                Mesh orig = filter.sharedMesh;
                Mesh read = null;
                // Readable is expected to return the mesh or a readable copy of it. Any failure
                // leaves read null and is handled below.
                try { read = MagiaMeshRead951.Readable(orig); }
                catch (Exception ex) { MagiaLog.Site("MagiaWodaSciezkaFx.Make#read", ex); }
                if (read == null || !read.isReadable)
                {
                    Note("fail|" + orig.name, "0.42.50 Rozstąpione Wody: siatka wody '" + orig.name + "' nieczytelna (isReadable = " +
                        orig.isReadable + ") i kopia z GPU (MagiaMeshRead951) nieudana – obniżenie bez wyglądu, fizyka działa");
                    return null;
                }
                var st = new Vol { V = v, F = filter, Orig = orig, Read = read };
                st.Base = read.vertices;
                // Work starts as an exact clone, so nothing differs from the original until Update
                // lowers a vertex.
                st.Work = (Vector3[])st.Base.Clone();
                int n = st.Base.Length;
                st.Wx = new float[n];
                st.Wz = new float[n];
                st.Dirty = new bool[n];
                st.Mark = new int[n];
                st.Cells = new Dictionary<long, List<int>>();
                Transform tr = filter.transform;
                for (int i = 0; i < n; i++)
                {
                    Vector3 w = tr.TransformPoint(st.Base[i]);
                    st.Wx[i] = w.x;
                    st.Wz[i] = w.z;
                    // Vertices are bucketed by world position, so Update only visits cells covered
                    // by a dip box.
                    long key = Key(Mathf.FloorToInt(w.x / CellSize), Mathf.FloorToInt(w.z / CellSize));
                    List<int> cell;
                    if (!st.Cells.TryGetValue(key, out cell)) st.Cells[key] = cell = new List<int>();
                    cell.Add(i);
                }
                Note("ok|" + orig.name, "0.42.50 Rozstąpione Wody: siatka wody '" + orig.name + "' – " + n + " wierzchołków, " +
                    (orig.isReadable ? "czytelna" : "kopia z GPU") + ", rozmiar " +
                    read.bounds.size.x.ToString("0") + "×" + read.bounds.size.z.ToString("0") + " (lokalnie)");
                return st;
            }

            /// <summary>Odświeża kopię siatki; false, gdy wodę można oddać oryginałowi.</summary>
            static bool Update(Vol st)
            {
                Transform tr = st.F.transform;
                WaterVolume v = st.V;
                float calm = v.transform.position.y + v.m_surfaceOffset;
                bool changed = false;
                // A fresh stamp per call makes older Mark values stale without clearing the array.
                int stamp = ++st.Stamp;
                s_cand.Clear();
                for (int i = 0; i < s_n; i++)
                {
                    var h = s_arr[i];
                    // Cells covering the dip's square box are visited. Vertices inside are
                    // candidates, whether or not they fall in the circle.
                    int cx0 = Mathf.FloorToInt((h.X - h.R) / CellSize);
                    int cx1 = Mathf.FloorToInt((h.X + h.R) / CellSize);
                    int cz0 = Mathf.FloorToInt((h.Z - h.R) / CellSize);
                    int cz1 = Mathf.FloorToInt((h.Z + h.R) / CellSize);
                    for (int cx = cx0; cx <= cx1; cx++)
                        for (int cz = cz0; cz <= cz1; cz++)
                        {
                            List<int> cell;
                            if (!st.Cells.TryGetValue(Key(cx, cz), out cell)) continue;
                            for (int k = 0; k < cell.Count; k++)
                            {
                                int vi = cell[k];
                                if (st.Mark[vi] != stamp) { st.Mark[vi] = stamp; s_cand.Add(vi); }
                            }
                        }
                }
                // Previously lowered vertices are always candidates, so one left behind by a
                // vanished dip can be restored.
                for (int i = 0; i < st.DirtyList.Count; i++)
                {
                    int vi = st.DirtyList[i];
                    if (st.Mark[vi] != stamp) { st.Mark[vi] = stamp; s_cand.Add(vi); }
                }
                st.NextDirty.Clear();
                for (int i = 0; i < s_cand.Count; i++)
                {
                    int vi = s_cand[i];
                    float x = st.Wx[vi], z = st.Wz[vi];
                    float dy = 0f;
                    // Touches filters candidates to the circles before the cost of sampling waves.
                    if (Touches(x, z))
                    {
                        var point = new Vector3(x, calm, z);
                        s_bypass = true;
                        float wave;
                        // The wave offset is sampled with the bypass on, then lowered through the
                        // same Lowered call as physics. dy is the negative difference.
                        try { wave = v.GetWaterSurface(point, 1f) - calm; }
                        finally { s_bypass = false; }
                        float lowered;
                        // Example: calm 30, wave 0.5, and a lowered surface of 28 give dy = 28 -
                        // 30.5 = -2.5.
                        if (Lowered(point, calm + wave, calm, out lowered)) dy = lowered - (calm + wave);
                    }
                    if (dy < 0f)
                    {
                        // The world drop is turned into the mesh's local space, so scaled or
                        // rotated water sinks by the right amount.
                        float local = tr.InverseTransformVector(new Vector3(0f, dy, 0f)).y;
                        var target = new Vector3(st.Base[vi].x, st.Base[vi].y + local, st.Base[vi].z);
                        // changed is set only when the target really differs, so an unchanged
                        // frame does not re-upload vertices.
                        if (!st.Dirty[vi] || st.Work[vi] != target) { st.Work[vi] = target; changed = true; }
                        st.Dirty[vi] = true;
                        st.NextDirty.Add(vi);
                    }
                    else if (st.Dirty[vi])
                    {
                        st.Work[vi] = st.Base[vi];
                        st.Dirty[vi] = false;
                        changed = true;
                    }
                }
                // After the swap DirtyList holds exactly the vertices lowered in this pass.
                var swap = st.DirtyList; st.DirtyList = st.NextDirty; st.NextDirty = swap;
                bool any = st.DirtyList.Count > 0;
                // Nothing lowered now or before: the entry is kept only while the water still
                // overlaps a dip box, which avoids rebuilding it each frame.
                if (!any && !st.Any)
                {
                    Bounds wb = v.m_waterSurface != null ? v.m_waterSurface.bounds : default(Bounds);
                    return s_n > 0 && v.m_waterSurface != null && TouchesRect(wb.min.x, wb.max.x, wb.min.z, wb.max.z);
                }
                // The copy is made only when a first vertex is actually lowered. Until then the
                // original mesh stays in use.
                if (any && st.Inst == null)
                {
                    st.Inst = UnityEngine.Object.Instantiate(st.Read);
                    st.Inst.name = "MR_WodaSciezka_" + st.Orig.name;
                    Bounds b = st.Orig.bounds;
                    // Bounds are extended 12 world units downward, converted to local space.
                    // Lowered vertices then stay inside them and are not culled.
                    float down = tr.InverseTransformVector(new Vector3(0f, 12f, 0f)).y;
                    b.Encapsulate(new Vector3(b.center.x, b.min.y - Mathf.Abs(down), b.center.z));
                    st.Inst.bounds = b;
                    st.B = b;
                    st.F.sharedMesh = st.Inst;
                    changed = true;
                }
                if (st.Inst != null && changed)
                {
                    st.Inst.vertices = st.Work;
                    // Bounds are reassigned after the vertex upload so the extended box is kept.
                    st.Inst.bounds = st.B;
                    // Normals are recalculated at most every 0.25 s, while vertices update every
                    // frame.
                    if (Time.time >= st.NormAt)
                    {
                        st.NormAt = Time.time + 0.25f;
                        st.Inst.RecalculateNormals();
                    }
                }
                st.Any = any;
                // False here after earlier lowering means all vertices were just reset. Tick then
                // drops the entry and restores the original.
                return any;
            }

            static void Restore(Vol st)
            {
                try
                {
                    if (st.F != null && st.Orig != null) st.F.sharedMesh = st.Orig;
                    // The copy this code instantiated is destroyed. The original shared mesh is
                    // only reassigned and never destroyed.
                    if (st.Inst != null) UnityEngine.Object.Destroy(st.Inst);
                    st.Inst = null;
                }
                catch (Exception ex) { MagiaLog.Site("MagiaWodaSciezkaFx.Restore", ex); }
            }

            internal static void ForgetFailed()
            {
                // Called when leaving a world, so volumes that failed there are tried again later.
                s_failed.Clear();
            }
        }
    }
}

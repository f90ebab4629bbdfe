/*
 * Carries out the world effects of a request: Precheck reports why a request cannot run at a
 * target, and Execute performs it and returns a message for the player. Weather, calm-water and
 * repel effects become networked zone objects whose ZDO stores radius, end time, environment,
 * group and kind. Herd and hunt effects spawn creatures around the target, and a boulder is
 * spawned and its rise sent to every peer through a routed RPC. Purge, regrow, terrain restore and
 * the instant part of repel are packed into a ZPackage, and each receiving peer applies them only
 * to objects it owns. Harmony patches installed by Apply read the active zones through
 * MagiaNornZone to replace weather, change wind, steer or block creatures, and re-tag hunters
 * after a reload. EnsureRpc and SetZonePrefab must have run first, or the RPCs are not received
 * and every zone effect fails.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaNornWorld
    {
        /// <summary>
        /// Both the sender and every receiver use these names, so they must be identical on all
        /// peers.
        /// </summary>
        internal const string RpcEffect = "MR_Norn937EfektSwiat";
        internal const string RpcRise = "MR_Norn937Glaz";

        /// <summary>
        /// Effect codes are compared with Request.Effect and sent as the first int of the broadcast
        /// package, so they must match MagiaNornRules and OnEffect on every peer.
        /// </summary>
        private const int FxWeather = 0;
        private const int FxHerd = 1;
        private const int FxHunt = 2;
        private const int FxRepel = 3;
        private const int FxPurge = 4;
        private const int FxRegrow = 5;
        private const int FxTerrain = 6;
        private const int FxRock = 7;
        private const int FxCalm = 8;

        /// <summary>
        /// Zone kinds are written into the zone ZDO by SpawnZone, and whatever reads the zones
        /// interprets them by these values.
        /// </summary>
        private const int ZoneWeather = 1;
        private const int ZoneRepel = 2;
        private const int ZoneCalm = 3;

        /// <summary>
        /// ZDO key that marks hunt spawns with an expiry time; HuntAwakePostfix treats any nonzero
        /// value as the mark.
        /// </summary>
        private const string HuntKey = "mr_norn937_lowy";

        /// <summary>
        /// The RPC instance the handlers were registered on is compared by reference, so a new
        /// instance gets registered again and repeated calls on the same one do nothing.
        /// </summary>
        private static ZRoutedRpc s_reg;
        /// <summary>
        /// While this is null, every zone effect fails in SpawnZone, and Precheck reports the
        /// missing prefab.
        /// </summary>
        private static GameObject s_zonePrefab;

        internal static void EnsureRpc()
        {
            // Nothing is registered before the routed RPC system exists, so this has to be called
            // again once it does.
            if (ZRoutedRpc.instance == null || s_reg == ZRoutedRpc.instance) return;
            ZRoutedRpc.instance.Register<ZPackage>(RpcEffect, OnEffect);
            ZRoutedRpc.instance.Register<ZDOID, Vector3>(RpcRise, OnRise);
            s_reg = ZRoutedRpc.instance;
        }
        // `WorldGenerator.GetBiome` z ostrzeżeniem, przy błędzie zwraca 0 (Meadows).
        internal static int BiomeAt(Vector3 p)
        {
            try
            {
                if (WorldGenerator.instance != null) return (int)WorldGenerator.instance.GetBiome(p);
            }
            catch (System.Exception e) { MagiaLog.Site("Norn.Biome", e); }
            // Zero is also returned when the world generator does not exist yet.
            return 0;
        }
        // Podpora pod `ZoneSystem.GetSolidHeight`, bez niej ze samego `WorldGenerator`.
        internal static float Ground(Vector3 p)
        {
            try
            {
                // Solid height is probed with 1000 as the last argument; if nothing solid is
                // found, the generator's raw height is used, and if neither system exists or an
                // exception is thrown, the input's own y comes back.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(p, out float h, 1000))
                {
                    return h;
                }
                if (WorldGenerator.instance != null)
                {
                    return WorldGenerator.instance.GetHeight(p.x, p.z);
                }
            }
            catch (System.Exception e) { MagiaLog.Site("Norn.Ground", e); }
            return p.y;
        }
        /// <summary>
        /// Without a zone system the level falls back to 30, so the underwater checks still have a
        /// threshold.
        /// </summary>
        internal static float WaterLevel => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        internal static void SetZonePrefab(GameObject go) { s_zonePrefab = go; }
        internal static bool ZoneReady => s_zonePrefab != null;
        /// <summary>
        /// Network time is truncated to whole seconds and is 0 without ZNet, so end times set then
        /// count from zero.
        /// </summary>
        internal static long NowSec() { return ZNet.instance != null ? (long)ZNet.instance.GetTimeSeconds() : 0L; }

        // Pogoda szukana w środowiskach gry, żeby nie wpisywać nazwy tego, czego nie ma w grze.
        internal static string FindEnv(int biome, int kind)
        {
            // Wanted names are in order of preference, and the outer loop makes the first wanted
            // name the game knows win, matched exactly and case-sensitively; null means no match,
            // no rule list or no EnvMan.
            string[] want = MagiaNornRules.WeatherEnvs(biome, kind);
            if (want == null || EnvMan.instance == null) return null;
            for (int i = 0; i < want.Length; i++)
            {
                foreach (EnvSetup e in EnvMan.instance.m_environments)
                    if (e != null && string.Equals(e.m_name, want[i], System.StringComparison.Ordinal))
                        return want[i];
            }
            return null;
        }

        /// <summary>
        /// A null result lets the request go ahead, and a string is the reason shown to the player;
        /// purge, regrow and terrain need no check here.
        /// </summary>
        internal static string Precheck(MagiaNornRules.Request r, Vector3 target)
        {
            switch (r.Effect)
            {
                case FxWeather:
                    if (FindEnv(r.Biome, r.Option) == null)
                        return "gra nie zna tej pogody w krainie " + MagiaNornRules.BiomeName(r.Biome);
                    if (!ZoneReady) return "brak strefy (prefab)";
                    return null;
                case FxRepel:
                case FxCalm:
                    if (!ZoneReady) return "brak strefy (prefab)";
                    return null;
                case FxHerd:
                case FxHunt:
                case FxRock:
                {
                    // Cel pod wodą odpada, a głaz także za blisko budowli.
                    float g = Ground(target);
                    // Example: with water at 30 the ground must be at least 30.3, so a target at
                    // 30.2 is rejected.
                    if (g < WaterLevel + 0.3f) return "cel jest pod wodą";
                    if (r.Effect == FxRock)
                    {
                        var pcs = new List<Piece>();
                        // Any piece placed by a player within 6 m of the target at ground height
                        // blocks the boulder, while pieces not placed by a player are ignored.
                        Piece.GetAllPiecesInRadius(new Vector3(target.x, g, target.z), 6f, pcs);
                        foreach (Piece pc in pcs)
                        {
                            if (pc != null && pc.IsPlacedByPlayer() == true) return "za blisko budowli (" + MagiaNornRules.Num(6f) + " m)";
                        }
                        if (BoulderPrefab() == null) return "gra nie ma prefabu głazu";
                    }
                    return null;
                }
            }
            return null;
        }

        internal static string Execute(MagiaNornRules.Request r, Vector3 target, string who,
                                       out int requested, out int made, out bool failed)
        {
            // Outputs are set first so every path returns them defined; requested and made change
            // only for herd and hunt, and failed only for zones and the boulder.
            requested = 0; made = 0; failed = false;
            // The target is moved to ground height so zones and spawns are centred on the surface.
            Vector3 p = new Vector3(target.x, Ground(target), target.z);
            switch (r.Effect)
            {
                case FxWeather:
                {
                    string env = FindEnv(r.Biome, r.Option);
                    // Minutes become seconds, so 5 minutes gives 300 and the zone ends at
                    // NowSec()+300; the environment is looked up again because Precheck does not
                    // pass it on.
                    if (!SpawnZone(p, ZoneWeather, r.Radius, r.Minutes * 60, env, ""))
                    {
                        failed = true; return "strefa pogody nie powstała";
                    }
                    return "pogoda „" + MagiaNornRules.WeatherNames[r.Option] + "” (" + env + ") na " + r.Minutes + " min, koło " + r.Radius + " m";
                }
                case FxCalm:
                {
                    if (!SpawnZone(p, ZoneCalm, r.Radius, r.Minutes * 60, "", ""))
                    {
                        failed = true; return "strefa spokojnej wody nie powstała";
                    }
                    return "spokojna woda na " + r.Minutes + " min, koło " + r.Radius + " m";
                }
                case FxRepel:
                {
                    // The zone stores the group's Key string, while the broadcast below sends the
                    // group index.
                    MagiaNornRules.Group g = MagiaNornRules.Groups[r.Group];
                    if (!SpawnZone(p, ZoneRepel, r.Radius, r.Minutes * 60, "", g.Key))
                    {
                        failed = true; return "strefa odpędzenia nie powstała";
                    }
                    // Repel works in two parts: the lasting zone steers AI and blocks spawns
                    // through the patches, and the broadcast makes peers switch off player hunting
                    // at once in RepelNow.
                    Broadcast(r, p);
                    return "odpędzenie: " + g.Name + " na " + r.Minutes + " min, koło " + r.Radius + " m";
                }
                case FxHerd:
                {
                    string prefab; int n;
                    prefab = MagiaNornRules.AnimalPrefab(r.Biome, r.Option, out n);
                    // A negative count is reported as 0 requested, and SpawnGroup's loop makes
                    // nothing for it.
                    requested = Mathf.Max(0, n);
                    made = SpawnGroup(p, prefab, n, 3.0f, 9.0f, false);
                    // The suffix shows a shortfall: if 4 are requested and one point lands in
                    // water, the message reads "×3 z 4".
                    return "zwierzyna: " + prefab + " ×" + made + (made < requested ? " z " + requested : "");
                }
                case FxHunt:
                {
                    var sb = new System.Text.StringBuilder();
                    List<MagiaNornRules.Spawn> grp = MagiaNornRules.HuntGroup(r.Biome, r.Option);
                    for (int i = 0; i < grp.Count; i++)
                    {
                        // Each entry of the hunt group is spawned separately, with hunt tagging
                        // and in a tighter ring of 2 to 7 m, and the counts are summed across
                        // entries.
                        requested += Mathf.Max(0, grp[i].Count);
                        int n = SpawnGroup(p, grp[i].Prefab, grp[i].Count, 2.0f, 7.0f, true);
                        made += n;
                        sb.Append(grp[i].Prefab).Append(" ×").Append(n).Append(' ');
                    }
                    return "łowy (" + MagiaNornRules.BiomeName(r.Biome) + "): " + sb.ToString().Trim() + " = " + made + (made < requested ? " z " + requested : "");
                }
                case FxRock:
                {
                    bool ok;
                    string o = RaiseBoulder(p, out ok);
                    failed = !ok;
                    return o;
                }
                case FxPurge:
                case FxRegrow:
                case FxTerrain:
                {
                    // Nothing changes here; the effect happens in OnEffect wherever the routed
                    // call is received.
                    Broadcast(r, p);
                    return MagiaNornRules.Get(r.Effect).Name + ": rozesłano do graczy (koło " + r.Radius + " m)";
                }
                default: return "nic";
            }
        }

        /// <summary>
        /// Creates one networked zone object and writes its parameters into its ZDO; without a
        /// valid ZNetView and ZDO the copy is destroyed and false returned, so no half-built zone
        /// remains.
        /// </summary>
        private static bool SpawnZone(Vector3 at, int kind, float radius, int seconds, string env, string group)
        {
            if (s_zonePrefab == null) return false;
            GameObject go = Object.Instantiate(s_zonePrefab, at, Quaternion.identity);
            ZNetView nv = go != null ? go.GetComponent<ZNetView>() : null;
            if (nv == null || !nv.IsValid() || nv.GetZDO() == null)
            {
                if (go != null) Object.Destroy(go);
                MagiaRunicznaPlugin.Log?.LogWarning("Stół Norn: strefa (rodzaj " + kind + ") nie powstała – bez ważnego obiektu sieciowego");
                return false;
            }
            ZDO z = nv.GetZDO();
            z.Set("mr_norn937_promien", radius);
            // The end time is absolute in network seconds: now 1000 plus 600 seconds gives 1600.
            z.Set("mr_norn937_koniec", NowSec() + seconds);
            // A null environment or group is stored as an empty string, so these keys always hold
            // a string.
            z.Set("mr_norn937_pogoda", env ?? "");
            z.Set("mr_norn937_grupa", group ?? "");
            z.Set("mr_norn937_rodzaj", kind);
            return true;
        }

        /// <summary>
        /// Places up to count copies at random points of a ring around the position and returns how
        /// many were actually instantiated.
        /// </summary>
        private static int SpawnGroup(Vector3 at, string prefab, int count, float rMin, float rMax, bool hunt)
        {
            if (string.IsNullOrEmpty(prefab) || ZNetScene.instance == null) return 0;
            GameObject pf = ZNetScene.instance.GetPrefab(prefab);
            if (pf == null)
            {
                MagiaRunicznaPlugin.Log?.LogWarning("Stół Norn: brak prefabu " + prefab);
                return 0;
            }
            int made = 0;
            for (int i = 0; i < count; i++)
            {
                // The angle and distance pick a point in the ring: angle 0 and distance 3 give
                // (at.x+3, at.z).
                float a = Random.Range(0f, Mathf.PI * 2f);
                float d = Random.Range(rMin, rMax);
                var pos = new Vector3(at.x + Mathf.Cos(a) * d, 0f, at.z + Mathf.Sin(a) * d);
                // The point is lifted 0.3 m above ground, and points below water+0.2 are skipped
                // without a retry, so made can be lower than count.
                pos.y = Ground(pos) + 0.3f;
                if (pos.y < WaterLevel + 0.2f) continue;
                GameObject nob = Object.Instantiate(pf, pos, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
                made++;
                if (hunt)
                {
                    ZNetView nv = nob.GetComponent<ZNetView>();
                    // The mark holds an expiry 600 s from now in the ZDO, which lets
                    // HuntAwakePostfix restore the hunter when the creature is loaded again.
                    if (nv != null && nv.IsValid()) nv.GetZDO().Set(HuntKey, NowSec() + 600L);
                    TagHunter(nob);
                    // The hunter component goes only on creatures with MonsterAI, and only once.
                    if (nob.GetComponent<MonsterAI>() != null && nob.GetComponent<MagiaNornHunter>() == null)
                        nob.AddComponent<MagiaNornHunter>();
                }
            }
            return made;
        }

        // Polują na gracza, nie na budowle.
        internal static void TagHunter(GameObject go)
        {
            try
            {
                MonsterAI m = go.GetComponent<MonsterAI>();
                if (m == null) return;
                m.m_attackPlayerObjects = false;
                ZNetView nv = go.GetComponent<ZNetView>();
                // m_attackPlayerObjects is cleared on any peer that runs this, but the hunt flag
                // is set only by the owner of the ZNetView.
                if (nv != null && nv.IsValid() && nv.IsOwner()) m.SetHuntPlayer(true);
            }
            catch (System.Exception e) { MagiaLog.Site("Norn.Lowy.Znacznik", e); }
        }

        internal static GameObject BoulderPrefab()
        {
            if (ZNetScene.instance == null) return null;
            // The configured comma list or the fallback list is used; entries are trimmed, blanks
            // skipped, and the first name ZNetScene knows wins, with null when none is known.
            string[] names = (MagiaNornBoot.BoulderList ?? "HeathRockPillar,rock4_heath,rock3_mountain,Rock_7").Split(',');
            for (int i = 0; i < names.Length; i++)
            {
                string n = names[i].Trim();
                if (n.Length == 0) continue;
                GameObject go = ZNetScene.instance.GetPrefab(n);
                if (go != null) return go;
            }
            return null;
        }
        // Głaz powstaje nieco zakopany w ziemi, a wzniesienie u wszystkich rusza przez RPC.
        private static string RaiseBoulder(Vector3 at, out bool ok)
        {
            ok = false;
            GameObject prefab = BoulderPrefab();
            if (prefab == null) return "brak głazu";
            // The boulder starts 0.4 m below the target, while the RPC carries the target itself
            // as the end point.
            Vector3 start = at + Vector3.down * 0.4f;
            GameObject go = Object.Instantiate(prefab, start, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            ZNetView nv = go != null ? go.GetComponent<ZNetView>() : null;
            // Success depends only on the instantiate; the rise RPC is sent only with a valid net
            // view and RPC system.
            ok = go != null;
            if (nv != null && nv.IsValid() && ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcRise, nv.GetZDO().m_uid, at);
            }
            return "głaz " + prefab.name + " w " + MagiaNornZone.Fmt(at);
        }

        // ===================== Efekty u wszystkich graczy ===========================

        private static void Broadcast(MagiaNornRules.Request r, Vector3 at)
        {
            // Without the routed RPC system nothing is sent and nothing is reported.
            if (ZRoutedRpc.instance == null) return;
            var w = new ZPackage();
            // The write order is the wire format: OnEffect reads int, Vector3, float, int, int in
            // exactly this order.
            w.Write(r.Effect);
            w.Write(at);
            w.Write((float)r.Radius);
            w.Write(r.Option);
            w.Write(r.Group);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcEffect, w);
        }
        // MR_Norn937EfektSwiat
        private static void OnEffect(long sender, ZPackage pkg)
        {
            try
            {
                int kind = pkg.ReadInt();
                Vector3 at = pkg.ReadVector3();
                float r = pkg.ReadSingle();
                int arg = pkg.ReadInt();
                int grp = pkg.ReadInt();
                // The radius is checked before anything is touched: non-finite, zero, negative or
                // above 500 m (for example 600) cancels the effect, and codes other than the four
                // below are ignored.
                if (!MagiaTx.Finite(r) || r <= 0f || r > 500f) return;
                switch (kind)
                {
                    case FxPurge: Purge(at, r, grp); break;
                    case FxRepel: RepelNow(at, r, grp); break;
                    case FxRegrow: Regrow(at, r, arg == 1); break;
                    case FxTerrain: RestoreTerrain(at, r); break;
                }
            }
            catch (System.Exception e) { MagiaLog.Site("Norn.Efekt", e); }
        }

        /// <summary>
        /// An object passes only with a valid net view owned here, so a broadcast effect handles
        /// each object on the one peer that owns it.
        /// </summary>
        private static bool Owned(Component c)
        {
            ZNetView nv = c != null ? c.GetComponent<ZNetView>() : null;
            return nv != null && nv.IsValid() && nv.IsOwner();
        }
        /// <summary>
        /// Only horizontal distance counts, so height is ignored; squares avoid a root: centre
        /// (0,0), point (3,4), radius 5 gives 25 &lt;= 25, inside.
        /// </summary>
        private static bool Inside(Vector3 at, Vector3 p, float r)
        {
            float dx = p.x - at.x, dz = p.z - at.z;
            return dx * dx + dz * dz <= r * r;
        }

        // Oczyszczenie zabija moje istoty z wybranej grupy w kole.
        private static void Purge(Vector3 at, float r, int grp)
        {
            int n = 0;
            // A copy is iterated, so the loop stays stable if killing changes the shared character
            // list.
            var all = new List<Character>(Character.GetAllCharacters());
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (c == null || c.IsDead()) continue;
                if (!Owned(c)) continue;
                if (!Inside(at, c.transform.position, r)) continue;
                // Characters whose player, boss and tamed flags MayTouch rejects are left alone.
                if (!MagiaNornRules.MayTouch(c.IsPlayer(), c.IsBoss(), c.IsTamed())) continue;
                if (!MagiaNornRules.InGroup(grp, Utils.GetPrefabName(c.gameObject))) continue;
                HitData h = new HitData();
                // The damage is far above the creature's health: a maximum of 200 gives
                // 200*10+1000 = 3000, with an undefined hit type and no attacker.
                h.m_damage.m_damage = c.GetMaxHealth() * 10f + 1000f;
                h.m_point = c.GetCenterPoint();
                h.m_hitType = HitData.HitType.Undefined;
                c.Damage(h);
                n++;
            }
            // The group name is read only when the index is in range, and "?" is shown otherwise.
            if (n > 0) MagiaRunicznaPlugin.Log?.LogInfo("Stół Norn: oczyszczenie u mnie: " + n + " × " +
                                                        (grp >= 0 && grp < MagiaNornRules.Groups.Length ? MagiaNornRules.Groups[grp].Name : "?"));
        }

        // Odpędzenie od razu wyłącza polowanie na gracza u moich istot z grupy.
        private static void RepelNow(Vector3 at, float r, int grp)
        {
            int n = 0;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead()) continue;
                if (!Owned(c)) continue;
                if (!Inside(at, c.transform.position, r)) continue;
                if (!MagiaNornRules.MayTouch(c.IsPlayer(), c.IsBoss(), c.IsTamed())) continue;
                if (!MagiaNornRules.InGroup(grp, Utils.GetPrefabName(c.gameObject))) continue;
                MonsterAI m = c.GetComponent<MonsterAI>();
                // Hunting is switched off only for MonsterAI creatures, but every matching
                // character is counted.
                if (m != null) m.SetHuntPlayer(false);
                n++;
            }
            if (n > 0) MagiaRunicznaPlugin.Log?.LogInfo("Stół Norn: odpędzenie u mnie: " + n);
        }

        // Odrost zamienia zniszczalne obiekty na sadzonki albo dorosłe drzewa.
        private static void Regrow(Vector3 at, float r, bool grown)
        {
            // Without ZNetScene no sapling prefab can be found, so nothing is replaced.
            if (ZNetScene.instance == null) return;
            int n = 0;
            foreach (Destructible d in Object.FindObjectsByType<Destructible>(FindObjectsSortMode.None))
            {
                // At most 40 objects are replaced per received call, which limits the work a large
                // radius can cause.
                if (n >= 40) break;
                if (d == null) continue;
                if (!Owned(d)) continue;
                if (!Inside(at, d.transform.position, r)) continue;
                // Only destructibles for which the rules name a sapling are replaced.
                string sapling = MagiaNornRules.SaplingFor(Utils.GetPrefabName(d.gameObject));
                if (sapling == null) continue;
                GameObject prefab = ZNetScene.instance.GetPrefab(sapling);
                if (prefab == null) continue;
                GameObject put = prefab;
                if (grown)
                {
                    Plant pl = prefab.GetComponent<Plant>();
                    // With grown set, a random grown prefab of the sapling's Plant is used;
                    // without a grown list or with a null first entry the sapling itself is
                    // placed.
                    if (pl != null && pl.m_grownPrefabs != null && pl.m_grownPrefabs.Length > 0 && pl.m_grownPrefabs[0] != null)
                        put = pl.m_grownPrefabs[Random.Range(0, pl.m_grownPrefabs.Length)];
                }
                Vector3 pos = d.transform.position;
                // The position is kept before the networked destroy, and the replacement gets a
                // random rotation around the vertical axis.
                ZNetScene.instance.Destroy(d.gameObject);
                Object.Instantiate(put, pos, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
                n++;
            }
            if (n > 0) MagiaRunicznaPlugin.Log?.LogInfo("Stół Norn: odrost u mnie: " + n + (grown ? " drzew" : " sadzonek"));
        }

        // Ziemia zostaje przywrócona z tablic TerrainComp.
        private static FieldInfo s_fMod, s_fLev, s_fSmo, s_fPaint, s_fHmap, s_fInit;
        private static MethodInfo s_mSave;

        private static bool ReflectTc()
        {
            // A non-null s_mSave marks a finished successful lookup; after a failure it is reset
            // to null, so the lookup runs again on the next call.
            if (s_mSave != null) return true;
            System.Type t = typeof(TerrainComp);
            s_fMod = AccessTools.Field(t, "m_modifiedHeight");
            s_fLev = AccessTools.Field(t, "m_levelDelta");
            s_fSmo = AccessTools.Field(t, "m_smoothDelta");
            s_fPaint = AccessTools.Field(t, "m_modifiedPaint");
            s_fHmap = AccessTools.Field(t, "m_hmap");
            s_fInit = AccessTools.Field(t, "m_initialized");
            s_mSave = AccessTools.Method(t, "Save", new[] { typeof(bool) });
            bool ok = s_fMod != null && s_fLev != null && s_fSmo != null && s_fPaint != null
                   && s_fHmap != null && s_fInit != null && s_mSave != null;
            if (!ok)
            {
                MagiaLog.Once("norn.tc", "Stół Norn: brak pól TerrainComp – przywracanie ziemi wyłączone", LogLevel.Warning);
                s_mSave = null;
            }
            return ok;
        }

        private static void RestoreTerrain(Vector3 at, float r)
        {
            if (!ReflectTc()) return;
            // Ziemia nie zostanie przywrócona pod budowlą ani tuż przy niej (margines 1,5 m).
            var pieces = new List<Piece>();
            var keep = new List<Bounds>();
            // Pieces are collected within r+6 so buildings whose edges reach into the circle from
            // outside still protect the ground.
            Piece.GetAllPiecesInRadius(at, r + 6f, pieces);
            for (int i = 0; i < pieces.Count; i++)
            {
                Piece pc = pieces[i];
                if (pc == null || pc.IsPlacedByPlayer() != true) continue;
                bool any = false;
                // Bounds are grown from every non-trigger collider, and a piece without one gets a
                // 1 m cube at its position.
                Bounds bb = new Bounds(pc.transform.position, Vector3.zero);
                Collider[] cols = pc.GetComponentsInChildren<Collider>();
                for (int k = 0; k < cols.Length; k++)
                {
                    if (cols[k] == null || cols[k].isTrigger) continue;
                    if (!any) { bb = cols[k].bounds; any = true; }
                    else bb.Encapsulate(cols[k].bounds);
                }
                if (!any) bb = new Bounds(pc.transform.position, Vector3.one);
                keep.Add(bb);
            }

            var maps = new List<Heightmap>();
            Heightmap.FindHeightmap(at, r, maps);
            int cleared = 0, kept = 0, touched = 0;
            for (int i = 0; i < maps.Count; i++)
            {
                Heightmap hm = maps[i];
                if (hm == null) continue;
                TerrainComp tc = TerrainComp.FindTerrainCompiler(hm.transform.position);
                // Only the owner of an initialized terrain compiler edits its arrays, so each
                // patch is written by one peer.
                if (tc == null || !tc.IsOwner() || !(bool)s_fInit.GetValue(tc)) continue;
                var mod = (bool[])s_fMod.GetValue(tc);
                var lev = (float[])s_fLev.GetValue(tc);
                var smo = (float[])s_fSmo.GetValue(tc);
                var paint = (bool[])s_fPaint.GetValue(tc);
                Heightmap h = (Heightmap)s_fHmap.GetValue(tc);
                if (mod == null || h == null) continue;
                // The grid has w+1 points per side, row by row; with w=64, wt is 65, point xi=3,
                // zi=2 is idx 133 at world x = o.x + (3-32)*sc.
                int w = h.m_width, wt = w + 1;
                float sc = h.m_scale;
                Vector3 o = tc.transform.position;
                bool any = false;
                for (int zi = 0; zi < wt; zi++)
                {
                    for (int xi = 0; xi < wt; xi++)
                    {
                        int idx = zi * wt + xi;
                        if (idx >= mod.Length) continue;
                        float wx = o.x + (xi - w / 2) * sc;
                        float wz = o.z + (zi - w / 2) * sc;
                        float ddx = wx - at.x, ddz = wz - at.z;
                        if (ddx * ddx + ddz * ddz > r * r) continue;
                        // Points that are neither modified nor painted are already original and
                        // are left alone.
                        if (!mod[idx] && !(paint != null && idx < paint.Length && paint[idx])) continue;
                        bool building = false;
                        for (int k = 0; k < keep.Count; k++)
                            if (MagiaNornRules.Protected(wx, wz, keep[k].min.x, keep[k].min.z, keep[k].max.x, keep[k].max.z, 1.5f))
                            { building = true; break; }
                        if (building) { kept++; continue; }
                        // Clearing the flag and both deltas returns the point to generated height,
                        // and clearing paint returns its generated look.
                        mod[idx] = false;
                        lev[idx] = 0f;
                        smo[idx] = 0f;
                        if (paint != null && idx < paint.Length) paint[idx] = false;
                        cleared++;
                        any = true;
                    }
                }
                if (any)
                {
                    touched++;
                    // Save(false) and Poke(false) run once per changed compiler, after all its
                    // points are cleared.
                    s_mSave.Invoke(tc, new object[] { false });
                    h.Poke(false);
                }
            }

            // Trawa w kole zostaje odświeżona.
            try { if (ClutterSystem.instance != null) ClutterSystem.instance.ResetGrass(at, r); }
            catch (System.Exception e) { MagiaLog.Site("Norn.Trawa", e); }
            if (cleared > 0 || kept > 0) MagiaRunicznaPlugin.Log?.LogInfo(
                "Stół Norn: ziemia u mnie: przywrócono " + cleared + " punktów w " + touched + " polach, pod budowlami zostało " + kept);
        }

        // --- wzniesienie głazu u wszystkich ------------------------------------------
        private static void OnRise(long sender, ZDOID id, Vector3 at)
        {
            try
            {
                // A dedicated server has no camera or visuals, so it skips the whole effect.
                if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
                if (!MagiaTx.Finite(at.x) || !MagiaTx.Finite(at.y) || !MagiaTx.Finite(at.z)) return;
                GameCamera cam = GameCamera.instance;
                // The shake is placed at the target, with 90 and 4 passed as its size and strength
                // arguments.
                if (cam != null) cam.AddShake(at, 90f, 4.0f, false);
                // Pierwszy dostępny efekt pyłu.
                string[] fx = { "vfx_RockDestroyed_large", "vfx_RockDestroyed", "vfx_RockHit" };
                for (int i = 0; i < fx.Length; i++)
                {
                    GameObject pre = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(fx[i]) : null;
                    if (pre == null) continue;
                    Object.Instantiate(pre, at, Quaternion.identity);
                    break;
                }
                // A temporary object hands the boulder's ZDOID and target to MagiaNornRise, which
                // does the rest.
                var go = new GameObject("MR_NornWznoszenie");
                MagiaNornRise rise = go.AddComponent<MagiaNornRise>();
                rise.Id = id; rise.At = at;
            }
            catch (System.Exception e) { MagiaLog.Site("Norn.Glaz", e); }
        }

        // ===================== Łatki ================================================

        internal static void Apply(Harmony h)
        {
            // Each patch is applied only if its target method is found; an exception stops the
            // remaining patches, since all of them share one try.
            try
            {
                // Pogoda strefy, gdy gra nie ustawia własnej.
                MethodInfo mEnv = AccessTools.Method(typeof(EnvMan), "GetEnvironmentOverride");
                if (mEnv != null)
                    h.Patch(mEnv, postfix: new HarmonyMethod(typeof(MagiaNornWorld), nameof(EnvPostfix)));

                // Odpędzenie: prefix na UpdateAI w MonsterAI i AnimalAI.
                foreach (System.Type t in new[] { typeof(MonsterAI), typeof(AnimalAI) })
                {
                    MethodInfo ai = AccessTools.Method(t, "UpdateAI", new[] { typeof(float) });
                    if (ai != null)
                        h.Patch(ai, prefix: new HarmonyMethod(typeof(MagiaNornWorld), nameof(AiPrefix)));
                }
                // Pojawianie: punkty w strefie odpędzenia są odrzucane.
                MethodInfo mSpawn = AccessTools.Method(typeof(SpawnSystem), "IsSpawnPointGood");
                if (mSpawn != null)
                    h.Patch(mSpawn, prefix: new HarmonyMethod(typeof(MagiaNornWorld), nameof(SpawnPrefix)));

                // Łowy: znacznik z ZDO zostaje odczytany w Awake.
                MethodInfo mAwake = AccessTools.Method(typeof(MonsterAI), "Awake");
                if (mAwake != null)
                    h.Patch(mAwake, postfix: new HarmonyMethod(typeof(MagiaNornWorld), nameof(HuntAwakePostfix)));

                // Spokojna woda: prefix na SetTargetWind.
                MethodInfo mCalm = AccessTools.Method(typeof(EnvMan), "SetTargetWind");
                if (mCalm != null)
                    h.Patch(mCalm, prefix: new HarmonyMethod(typeof(MagiaNornWorld), nameof(CalmWindPrefix)));

                MagiaRunicznaPlugin.Log?.LogInfo("Stół Norn: łatki: pogoda=" + (mEnv != null) + " ucieczka=ok pojawianie=" + (mSpawn != null)
                                               + " łowy=" + (mAwake != null) + " spokojna woda=" + (mCalm != null));
            }
            catch (System.Exception e) { MagiaLog.Site("Norn.Apply", e); }
        }

        /// <summary>
        /// The game's own override always wins; the zone weather is used only when it is empty, at
        /// the local player's position and never indoors.
        /// </summary>
        private static void EnvPostfix(ref string __result)
        {
            try
            {
                if (!string.IsNullOrEmpty(__result)) return;
                if (MagiaNornZone.WeatherCount == 0) return;
                Player p = Player.m_localPlayer;
                if (p == null || p.InInterior()) return;
                string e = MagiaNornZone.WeatherAt(p.transform.position);
                if (!string.IsNullOrEmpty(e)) __result = e;
            }
            catch (System.Exception e) { MagiaLog.Site("Norn.Pogoda", e); }
        }

        /// <summary>
        /// As a prefix this changes the intensity argument before SetTargetWind uses it, and only
        /// while the local player is in a calm zone.
        /// </summary>
        private static void CalmWindPrefix(ref float intensity)
        {
            if (MagiaNornZone.CalmCount == 0) return;
            try
            {
                Player p = Player.m_localPlayer;
                if (p == null || p.InInterior()) return;
                if (MagiaNornZone.CalmAt(p.transform.position)) intensity = MagiaNorn942Rules.CalmIntensity(intensity);
            }
            catch (System.Exception e) { MagiaLog.Site("Norn.SpokojnaWoda", e); }
        }

        /// <summary>
        /// Prefab names cached by instance id, so the per-call AI patch avoids looking up the name
        /// each time.
        /// </summary>
        private static readonly Dictionary<int, string> s_names = new Dictionary<int, string>();

        private static bool AiPrefix(BaseAI __instance, ref bool __result)
        {
            // With no repel zone active, true lets the original UpdateAI run unchanged.
            if (MagiaNornZone.RepelCount == 0 || __instance == null) return true;
            try
            {
                int key = __instance.GetInstanceID();
                string nm;
                if (!s_names.TryGetValue(key, out nm))
                {
                    nm = Utils.GetPrefabName(__instance.gameObject);
                    // The cache is emptied completely past 4000 entries, since ids of destroyed
                    // objects would otherwise stay in it.
                    if (s_names.Count > 4000) s_names.Clear();
                    s_names[key] = nm;
                }
                Vector3 from;
                if (!MagiaNornZone.Repelled(nm, __instance.transform.position, out from)) return true;
                Character ch = __instance.GetComponent<Character>();
                if (ch == null || !MagiaNornRules.MayTouch(ch.IsPlayer(), ch.IsBoss(), ch.IsTamed())) return true;
                // The creature moves toward the point Repelled returned, and false skips the
                // original UpdateAI for this call, with __result set true.
                __instance.MoveTowards(from, true);
                __result = true;
                return false;
            }
            catch (System.Exception e) { MagiaLog.Site("Norn.Ucieczka", e); return true; }
        }

        /// <summary>
        /// A spawn point where the prefab would be repelled is rejected by forcing false and
        /// skipping the original check.
        /// </summary>
        private static bool SpawnPrefix(SpawnSystem.SpawnData spawn, ref Vector3 spawnPoint, ref bool __result)
        {
            if (MagiaNornZone.RepelCount == 0 || spawn == null || spawn.m_prefab == null) return true;
            try
            {
                Vector3 from;
                if (MagiaNornZone.Repelled(spawn.m_prefab.name, spawnPoint, out from)) { __result = false; return false; }
            }
            catch (System.Exception e) { MagiaLog.Site("Norn.Pojawianie", e); }
            return true;
        }

        /// <summary>
        /// Any nonzero mark, without comparing its expiry, clears attacks on player objects and
        /// adds the hunter component once when the creature's AI wakes.
        /// </summary>
        private static void HuntAwakePostfix(MonsterAI __instance)
        {
            try
            {
                ZNetView nv = __instance != null ? __instance.GetComponent<ZNetView>() : null;
                if (nv == null || !nv.IsValid()) return;
                if (nv.GetZDO().GetLong(HuntKey, 0L) == 0L) return;
                __instance.m_attackPlayerObjects = false;
                if (__instance.gameObject.GetComponent<MagiaNornHunter>() == null)
                    __instance.gameObject.AddComponent<MagiaNornHunter>();
            }
            catch (System.Exception e) { MagiaLog.Site("Norn.Lowy", e); }
        }
    }
}

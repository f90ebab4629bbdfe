/*
 * Starts a well event of a given kind near a well position and reports success, or a reason text
 * through the out parameter. Start sends each kind down one path. Summon, Drakes and unlisted
 * kinds pick a point with PointFor and spread prefabs around it with SpawnGroup and Spawn. Raid,
 * Wolves, Serpent, Bear and Gon use their own placement or starter. Point searches go outward from
 * 40 m and filter candidates by terrain, player-built pieces and a base check. A successful spawn
 * records its point in LastHasPoint/LastPoint through Hit.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaStudnia963Events
    {

        // Gdzie wyszło ostatnie wydarzenie.
        internal static bool LastHasPoint;
        internal static Vector3 LastPoint;

        /// <summary>
        /// An unknown kind (IndexOf below zero) fails here, before the other overload runs, so
        /// LastHasPoint is not reset in that case.
        /// </summary>
        internal static bool Start(MagiaStudnia963Rules.Kind kind, Vector3 well, string trophy, out string why)
        {
            var ix = MagiaStudnia963Rules.IndexOf(kind);
            if (ix < 0) { why = "nieznane wydarzenie"; return false; }
            return Start(MagiaStudnia963Rules.Events[ix], well, trophy, out why);
        }

        internal static bool Start(MagiaStudnia963Rules.EventSpec ev, Vector3 well, string trophy, out string why)
        {
            why = null;
            // Cleared before dispatch so a failed or pointless event (Gon, server-only kinds)
            // never leaves the previous point looking current.
            LastHasPoint = false;
            try
            {
                // Summon takes its prefab, count and placement from the event entry itself rather
                // than from a kind-specific routine.
                if (ev.Kind == MagiaStudnia963Rules.Kind.Summon) return Summon(ev, well, out why);
                switch (ev.Kind)
                {
                    case MagiaStudnia963Rules.Kind.Raid: return Raid(well, trophy, out why);
                    case MagiaStudnia963Rules.Kind.Wolf: return Wolves(well, out why);
                    case MagiaStudnia963Rules.Kind.Sea: return Serpent(well, out why);
                    case MagiaStudnia963Rules.Kind.Gon: return Gon(well, out why);
                    case MagiaStudnia963Rules.Kind.Bear: return Bear(well, out why);
                    // Drakes are placed in the air; every kind not named in the switch falls to
                    // default and becomes a land Host event.
                    case MagiaStudnia963Rules.Kind.Drakes: return Host(ev, well, MagiaStudnia963Rules.Place.Sky, out why);
                    // te wydarzenia startuje serwer, a nie studnia — tu ma być jasny powód
                    case MagiaStudnia963Rules.Kind.Fate:
                    case MagiaStudnia963Rules.Kind.Ulv:
                    case MagiaStudnia963Rules.Kind.Giant: why = "to wydarzenie startuje serwer"; return false;
                    default: return Host(ev, well, MagiaStudnia963Rules.Place.Land, out why);
                }
            }
            catch (Exception e) { MagiaLog.Site("Studnia963.Start", e); why = e.Message; return false; }
        }

        // jedno miejsce do wyszukiwania ziemi/wody Zjaw
        static float H(float x, float z) { return MagiaZjawy.Height(x, z); }
        /// <summary>
        /// Read once into a local by each point search, so the candidate filter compares against
        /// one water level for the whole search.
        /// </summary>
        static float Water { get { return MagiaZjawy.Water; } }

        /// <summary>
        /// Uniform value in [0,1] from Unity's generator, handed to the ring pickers as their
        /// random source.
        /// </summary>
        static double Rnd() { return UnityEngine.Random.value; }

        // studnia 968: najlepiej tam, gdzie nikt nie postawił budowli.
        static readonly List<Piece> s_pieces = new List<Piece>();
        /// <summary>
        /// True when no piece within r of the point has a nonzero creator, so pieces with creator 0
        /// do not block the spot. On an exception it logs and returns true, letting placement go
        /// on. s_pieces is one shared buffer, cleared at the start of every call.
        /// </summary>
        static bool NoPieces(float x, float z, float r)
        {
            try
            {
                s_pieces.Clear();
                Piece.GetAllPiecesInRadius(new Vector3(x, H(x, z), z), r, s_pieces);
                foreach (Piece pc in s_pieces)
                    if (pc != null && pc.GetCreator() != 0L) return false;
                return true;
            }
            catch (Exception e) { MagiaLog.Site("Studnia968.NoPieces", e); return true; }
        }
        // studnia 969: z dala od baz
        static bool OutsideBase(float x, float z) { return MagiaStudnia969Bazy.Clear(x, z); }

        internal static string LastWhy = "";

        // ziemia i woda jedną zasadą (968).
        internal static bool LandPoint(Vector3 well, out Vector3 at)
        {
            // Captured so the delegate below uses the same water level for every candidate.
            float water = Water;
            at = well;
            // 969: zewnętrzny koniec pierścienia; do 180 m tylko w bazie
            System.Func<float, float, bool> value = delegate (float px, float pz) {
                return MagiaStudnia968Rules.LandOk(px, pz, water, new System.Func<float, float, float>(H))
                    && NoPieces(px, pz, 8f) && OutsideBase(px, pz);
            };
            {
                float x, z, won;
                // Search from the well with 40 and 96 and the LandRings table; won is only used
                // for the log line when it exceeds 180.
                if (MagiaStudnia969Rules.PickOutward(well.x, well.z, 40f, Rnd, value, 96,
                        MagiaStudnia969Rules.LandRings, out x, out z, out won))
                { at = new Vector3(x, H(x, z), z);
                  if (won > 180f) MagiaRunicznaPlugin.Log?.LogInfo("Studnia 963: 969: do 180 m tylko bazy – miejsce w pierścieniu do " + won.ToString("0") + " m");
                  return true; }
            }
            // Land has no fallback search, unlike water.
            return false;
        }

        internal static bool WaterPoint(Vector3 well, out Vector3 at)
        {
            float water = Water;
            at = well;
            System.Func<float, float, bool> value = delegate (float px, float pz) {
                // Water candidates skip the piece check; only the water rule and the base check
                // apply.
                return MagiaStudnia968Rules.WaterOk(px, pz, water, new System.Func<float, float, float>(H))
                    && OutsideBase(px, pz);
            };
            float x, z, won;
            // This overload gets no ring table, unlike the land search.
            if (MagiaStudnia969Rules.PickOutward(well.x, well.z, 40f, Rnd, value, 96, out x, out z, out won))
            { at = new Vector3(x, water - 0.4f, z); return true; }
            // bez miejsca w pierścieniu — najbliższa woda poza bazami
            return NearestWater(well, 600f, out at, MagiaStudnia969Bazy.ClearV);
        }

        internal static bool SkyPoint(Vector3 well, out Vector3 at)
        {
            at = well;
            // Sky only needs a finite terrain height and a spot outside bases; land, water and
            // pieces are not checked.
            System.Func<float, float, bool> value = delegate (float px, float pz) {
                float g = H(px, pz);
                return !float.IsNaN(g) && !float.IsInfinity(g) && OutsideBase(px, pz);
            };
            float x, z, won;
            if (!MagiaStudnia969Rules.PickOutward(well.x, well.z, 40f, Rnd, value, 96,
                    out x, out z, out won)) return false;
            // 30 m nad terenem albo wodą
            at = new Vector3(x, Mathf.Max(H(x, z), Water) + 30f, z);
            return true;
        }

        /// <summary>
        /// Chooses the search by placement; Land and any other value use LandPoint. On failure the
        /// reason comes from NoPlaceText, flagged as water only for Water, so Sky shares the land
        /// text.
        /// </summary>
        static bool PointFor(MagiaStudnia963Rules.Place place, Vector3 well, out Vector3 at, out string why)
        {
            why = null;
            bool ok;
            switch (place)
            {
                case MagiaStudnia963Rules.Place.Sky: ok = SkyPoint(well, out at); break;
                case MagiaStudnia963Rules.Place.Water: ok = WaterPoint(well, out at); break;
                default: ok = LandPoint(well, out at); break;
            }
            if (!ok)
                why = MagiaStudnia969Rules.NoPlaceText(place == MagiaStudnia963Rules.Place.Water,
                      MagiaStudnia963Piece.En());
            return ok;
        }

        /// <summary>
        /// Spawns every unit of the group on a shared circle around at and returns how many spawns
        /// succeeded. n totals the non-negative counts; a negative count adds nothing and its inner
        /// loop never runs. Slot k sits at angle k·360/n + 15 and radius 4, 5 or 6 by k % 3, or at
        /// the centre when n ≤ 1. For n = 6: k=0 at 15° r4, k=1 at 75° r5, k=2 at 135° r6, k=3 at
        /// 195° r4.
        /// </summary>
        static int SpawnGroup(KeyValuePair<string, int>[] group, Vector3 at,
                              MagiaStudnia963Rules.Place place)
        {
            int n = 0;
            foreach (KeyValuePair<string, int> kv in group) n += Math.Max(0, kv.Value);
            int made = 0, k = 0;
            foreach (KeyValuePair<string, int> kv in group)
            {
                for (int i = 0; i < kv.Value; i++)
                {
                    float ring = n <= 1 ? 0f : 4f + k % 3;
                    Vector3 p = at + Quaternion.Euler(0f, k * 360f / Math.Max(1, n) + 15f, 0f)
                              * Vector3.forward * ring;
                    // On land each unit gets its own ground height (falling back to at.y) plus
                    // 0.3, so a sloped ring does not bury or float units.
                    if (place == MagiaStudnia963Rules.Place.Land) p.y = Ground(p, at.y) + 0.3f;
                    else p.y = at.y; // w locie/pod wodą stwory same korygują wysokość
                    if (Spawn(kv.Key, p)) made++;
                    k++;
                }
            }
            return made;
        }

        /// <summary>
        /// Records a successful event point for readers of LastHasPoint/LastPoint.
        /// </summary>
        static void Hit(Vector3 at) { LastHasPoint = true; LastPoint = at; }

        // ---------- Dzikie zastępy: najeźdźca wzięty z trofeum ----------
        static bool Raid(Vector3 well, string trophy, out string why)
        {
            // The trophy decides prefabs and size before a point is searched, so a bad spot still
            // fails after that choice.
            string[] group; int size; RaidOf(trophy, out group, out size);
            Vector3 at; if (!PointFor(MagiaStudnia963Rules.Place.Land, well, out at, out why)) return false;
            var list = new List<KeyValuePair<string, int>>();
            // Prefabs are used in turn by i % length, e.g. size 8 over three prefabs gives
            // A,B,C,A,B,C,A,B.
            for (int i = 0; i < size; i++) list.Add(new KeyValuePair<string, int>(group[i % group.Length], 1));
            int made = SpawnGroup(list.ToArray(), at, MagiaStudnia963Rules.Place.Land);
            if (made == 0) { why = "nie udało się wezwać najeźdźców"; return false; }
            why = null;
            Hit(at);
            MagiaRunicznaPlugin.Log?.LogInfo("Studnia 963: najazd " + made + " z trofeum " + (trophy ?? "?") +
                " w " + at.ToString("0") + " (" + Utils.DistanceXZ(well, at).ToString("0") + " m od studni)");
            return true;
        }

        /// <summary>
        /// Case-insensitive substring tests in order, first match wins; count stays 8 unless a
        /// branch sets it. A null trophy is treated as empty and reaches the final default.
        /// </summary>
        static void RaidOf(string trophy, out string[] prefabs, out int count)
        {
            count = 8;
            string t = trophy ?? "";
            if (t.IndexOf("Boar", StringComparison.OrdinalIgnoreCase) >= 0)
            { prefabs = new[] { "Boar" }; count = 10; return; }
            if (t.IndexOf("Neck", StringComparison.OrdinalIgnoreCase) >= 0)
            { prefabs = new[] { "Neck" }; count = 10; return; }
            // A Brute trophy goes to the greydwarf set only if it mentions neither Goblin nor
            // Seeker; those fall through to their own later branches.
            if (t.IndexOf("Greydwarf_Elite", StringComparison.OrdinalIgnoreCase) >= 0
                || (t.IndexOf("Brute", StringComparison.OrdinalIgnoreCase) >= 0
                    && t.IndexOf("Goblin", StringComparison.OrdinalIgnoreCase) < 0
                    && t.IndexOf("Seeker", StringComparison.OrdinalIgnoreCase) < 0))
            { prefabs = new[] { "Greydwarf", "Greydwarf_Elite", "Greydwarf_Shaman" }; return; }
            // Must stay after the Greydwarf_Elite test, since that name also contains "Greydwarf".
            if (t.IndexOf("Greydwarf", StringComparison.OrdinalIgnoreCase) >= 0)
            { prefabs = new[] { "Greydwarf", "Greydwarf_Shaman" }; count = 9; return; }
            if (t.IndexOf("Skeleton", StringComparison.OrdinalIgnoreCase) >= 0
                || t.IndexOf("Bone", StringComparison.OrdinalIgnoreCase) >= 0)
            { prefabs = new[] { "Skeleton", "Skeleton_Poison" }; count = 9; return; }
            if (t.IndexOf("Troll", StringComparison.OrdinalIgnoreCase) >= 0)
            { prefabs = new[] { "Troll" }; count = 2; return; }
            if (t.IndexOf("Ghost", StringComparison.OrdinalIgnoreCase) >= 0
                || t.IndexOf("Wraith", StringComparison.OrdinalIgnoreCase) >= 0)
            { prefabs = new[] { "Ghost", "Wraith" }; count = 5; return; }
            if (t.IndexOf("Draugr", StringComparison.OrdinalIgnoreCase) >= 0)
            { prefabs = new[] { "Draugr", "Draugr_Elite" }; count = 7; return; }
            if (t.IndexOf("Surtling", StringComparison.OrdinalIgnoreCase) >= 0)
            { prefabs = new[] { "Surtling" }; return; }
            if (t.IndexOf("Blob", StringComparison.OrdinalIgnoreCase) >= 0)
            { prefabs = new[] { "Blob", "BlobElite" }; count = 6; return; }
            if (t.IndexOf("Wolf", StringComparison.OrdinalIgnoreCase) >= 0)
            { prefabs = new[] { "Wolf" }; return; }
            if (t.IndexOf("Fenring", StringComparison.OrdinalIgnoreCase) >= 0)
            { prefabs = new[] { "Fenring" }; count = 3; return; }
            if (t.IndexOf("Goblin", StringComparison.OrdinalIgnoreCase) >= 0
                || t.IndexOf("Fuling", StringComparison.OrdinalIgnoreCase) >= 0)
            { prefabs = new[] { "Goblin", "GoblinShaman", "GoblinBrute" }; return; }
            if (t.IndexOf("Lox", StringComparison.OrdinalIgnoreCase) >= 0)
            { prefabs = new[] { "Lox" }; count = 2; return; }
            if (t.IndexOf("Deathsquito", StringComparison.OrdinalIgnoreCase) >= 0)
            { prefabs = new[] { "Deathsquito" }; count = 6; return; }
            if (t.IndexOf("Hatchling", StringComparison.OrdinalIgnoreCase) >= 0
                || t.IndexOf("Drake", StringComparison.OrdinalIgnoreCase) >= 0)
            { prefabs = new[] { "Hatchling" }; count = 5; return; }
            if (t.IndexOf("Cultist", StringComparison.OrdinalIgnoreCase) >= 0)
            { prefabs = new[] { "Fenring_Cultist" }; count = 3; return; }
            if (t.IndexOf("Seeker", StringComparison.OrdinalIgnoreCase) >= 0)
            { prefabs = new[] { "Seeker", "SeekerBrute" }; count = 6; return; }
            if (t.IndexOf("Tick", StringComparison.OrdinalIgnoreCase) >= 0)
            { prefabs = new[] { "Tick" }; count = 8; return; }
            if (t.IndexOf("Gjall", StringComparison.OrdinalIgnoreCase) >= 0)
            { prefabs = new[] { "Gjall" }; count = 2; return; }
            if (t.IndexOf("Serpent", StringComparison.OrdinalIgnoreCase) >= 0)
            { prefabs = new[] { "Neck", "Serpent" }; count = 1; return; }
            // Reached when no keyword matched; count remains 8.
            prefabs = new[] { "Greydwarf", "Skeleton", "Greyling" };
        }

        /// <summary>
        /// Three spawns 120° apart at 5 m from the point, each on its own ground height.
        /// </summary>
        static bool Wolves(Vector3 well, out string why)
        {
            Vector3 at; if (!PointFor(MagiaStudnia963Rules.Place.Land, well, out at, out why)) return false;
            int made = 0;
            for (int i = 0; i < 3; i++)
            {
                Vector3 p = at + Quaternion.Euler(0f, i * 120f, 0f) * Vector3.forward * 5f;
                p.y = Ground(p, at.y) + 0.3f;
                // The second prefab is tried only when the first spawn fails, so each slot yields
                // at most one creature.
                if (Spawn("Fenring", p) || Spawn("Fenring_Cultist", p)) made++;
            }
            if (made == 0) { why = "nie udało się wezwać Fenringów"; return false; }
            why = null;
            Hit(at);
            MagiaRunicznaPlugin.Log?.LogInfo("Studnia 963: Dzieci Fenrira ×" + made + " w " + at.ToString("0"));
            return true;
        }

        static bool Serpent(Vector3 well, out string why)
        {
            // Calls WaterPoint directly, so the ring search and its 600 m fallback both apply; on
            // failure the reason uses the water text.
            Vector3 at; if (!WaterPoint(well, out at)) { why = MagiaStudnia969Rules.NoPlaceText(true, MagiaStudnia963Piece.En()); return false; }
            if (!Spawn("Serpent", at)) { why = "nie udało się wezwać węża"; return false; }
            why = null;
            Hit(at);
            MagiaRunicznaPlugin.Log?.LogInfo("Studnia 963: Zew Jörmungandra – wąż przy " + at.ToString("0") +
                " (" + Utils.DistanceXZ(well, at).ToString("0") + " m od studni)");
            return true;
        }

        // Upiorny Gon ma własny start przy studni.
        static bool Gon(Vector3 well, out string why)
        {
            // The Gon starter picks its own position; an empty reason is replaced with a default.
            // Success does not call Hit, so LastHasPoint stays false.
            if (!UpiornyGon.StartFromWell(well, out why))
            {
                if (string.IsNullOrEmpty(why)) why = "Upiorny Gon nie wystartował";
                return false;
            }
            why = null;
            return true;
        }

        static bool Bear(Vector3 well, out string why)
        {
            Vector3 at;
            // A point is chosen first; the bear spawn may still fail and fill why itself.
            if (!BearPoint970(well, out at, out why)) return false;
            if (!MagiaNiedzwiedz.SpawnFromWell968(Player.m_localPlayer, at, out why)) return false;
            Hit(at);
            return true;
        }

        // 970: pierścień 40–180 m od studni i w aktywnym obszarze wokół gracza.
        static bool BearPoint970(Vector3 well, out Vector3 at, out string why)
        {
            // Without a local player it falls back to the plain land search. Otherwise a candidate
            // must also be in the active area around the player, plus the land, piece and base
            // checks, inside a 40–180 m ring with 288 as the pick argument.
            why = null; at = well;
            Player pl = Player.m_localPlayer;
            if (pl == null)
                return PointFor(MagiaStudnia963Rules.Place.Land, well, out at, out why);
            Vector3 me = pl.transform.position;
            float water = Water;
            System.Func<float, float, bool> ok = delegate (float px, float pz) {
                bool area = true;
                // With no ZNet instance the area test is skipped; if the test throws, it is logged
                // and area stays true.
                try { area = ZNet.instance == null
                           || ZNetScene.InActiveArea(new Vector3(px, 0f, pz), me); }
                catch (Exception e) { MagiaLog.Site("Studnia970.BearArea", e); }
                return area
                    && MagiaStudnia968Rules.LandOk(px, pz, water, new System.Func<float, float, float>(H))
                    && NoPieces(px, pz, 8f) && OutsideBase(px, pz);
            };
            float x, z;
            if (MagiaStudnia968Rules.PickRing(well.x, well.z, 40f, 180f, Rnd, ok, 288, out x, out z))
            { at = new Vector3(x, H(x, z), z); return true; }
            why = MagiaStudnia969Rules.NoPlaceText(false, MagiaStudnia963Piece.En());
            return false;
        }

        /// <summary>
        /// The creature list comes from the rules by kind. An empty list fails before any point
        /// search, and zero successful spawns also fails.
        /// </summary>
        static bool Host(MagiaStudnia963Rules.EventSpec ev, Vector3 well,
                         MagiaStudnia963Rules.Place place, out string why)
        {
            KeyValuePair<string, int>[] group = MagiaStudnia968Rules.Host(ev.Kind);
            if (group.Length == 0) { why = "nieznane wydarzenie"; return false; }
            Vector3 at; if (!PointFor(place, well, out at, out why)) return false;
            int made = SpawnGroup(group, at, place);
            if (made == 0) { why = "nie udało się wezwać stworów"; return false; }
            why = null;
            Hit(at);
            MagiaRunicznaPlugin.Log?.LogInfo("Studnia 963: " + ev.Pl + " ×" + made + " w " + at.ToString("0") +
                " (" + Utils.DistanceXZ(well, at).ToString("0") + " m od studni)");
            return true;
        }

        static bool Summon(MagiaStudnia963Rules.EventSpec ev, Vector3 well, out string why)
        {
            // ziemia i woda stają tą samą zasadą (968)
            Vector3 at; if (!PointFor(ev.Place, well, out at, out why)) return false;
            // A count of zero or less is raised to one, so a Summon always tries at least one
            // spawn.
            int made = SpawnGroup(new[] { new KeyValuePair<string, int>(ev.Prefab, Math.Max(1, ev.Count)) },
                                  at, ev.Place);
            if (made == 0) { why = "nie udało się przywołać: " + ev.Pl; return false; }
            why = null;
            Hit(at);
            MagiaRunicznaPlugin.Log?.LogInfo("Studnia 963: przywołanie " + ev.Prefab + " ×" + made + " w " + at.ToString("0") +
                " (" + Utils.DistanceXZ(well, at).ToString("0") + " m od studni)");
            return true;
        }

        /// <summary>
        /// Finds the prefab in ZNetScene and instantiates it with a random yaw. A missing prefab or
        /// missing scene returns false and logs once per prefab name; exceptions are logged and
        /// return false.
        /// </summary>
        static bool Spawn(string prefab, Vector3 pos)
        {
            try
            {
                GameObject g = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
                if (g == null)
                {
                    MagiaLog.Once("studnia963.brak." + prefab, "Studnia 963: brak prefabu " + prefab, LogLevel.Warning);
                    return false;
                }
                return UnityEngine.Object.Instantiate(g, pos, Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f)) != null;
            }
            catch (Exception e) { MagiaLog.Site("Studnia963.Spawn " + prefab, e); return false; }
        }

        /// <summary>
        /// Terrain height, or the fallback when the lookup gives NaN or infinity.
        /// </summary>
        static float Ground(Vector3 p, float fallback)
        {
            float g = H(p.x, p.z);
            return float.IsNaN(g) || float.IsInfinity(g) ? fallback : g;
        }

        // najbliższa woda wokoło: dno co najmniej 1.2 m pod poziomem wody, opcjonalnie z dodatkowym warunkiem.
        internal static bool NearestWater(Vector3 from, float max, out Vector3 waterPos)
        { return NearestWater(from, max, out waterPos, null); }

        /// <summary>
        /// Scans rings from 12 m in 10 m steps up to max, with max(10, r·0.35) points per ring:
        /// r=12 gives 10, r=102 gives 35. The first point whose ground lies more than 1.2 m below
        /// water level and passes ok wins, returned 0.4 m under the surface. Without a ZoneSystem
        /// instance it fails at once.
        /// </summary>
        internal static bool NearestWater(Vector3 from, float max, out Vector3 waterPos,
            System.Func<Vector3, bool> ok)
        {
            waterPos = from;
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null) return false;
            float lvl = zs.m_waterLevel;
            for (float r = 12f; r <= max; r += 10f)
            {
                int n = Mathf.Max(10, (int)(r * 0.35f));
                for (int i = 0; i < n; i++)
                {
                    float ang = i * Mathf.PI * 2f / n;
                    Vector3 p = from + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * r;
                    // An unreadable height falls back to from.y, so such a point counts as water
                    // only if the start is itself that deep.
                    float g = Ground(p, from.y);
                    if (g < lvl - 1.2f)
                    {
                        if (ok != null && !ok(p)) continue; // dno w ostoi — dalej
                        waterPos = new Vector3(p.x, lvl - 0.4f, p.z);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Runs the full water search, including its fallback scan, and keeps only whether it
        /// succeeded.
        /// </summary>
        internal static bool HasWater(Vector3 well) { Vector3 p; return WaterPoint(well, out p); }
    }
}

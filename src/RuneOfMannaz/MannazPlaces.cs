/*
 * Finds points of interest around an origin for the Mannaz rune and adds them as marks to a
 * MagiaMarkSet. Scan takes one category (ores, places, plants or stones) and collects positions
 * and labels into parallel lists. MannazPlaceRules then picks a subset, and depending on charge
 * each point is blurred by a seeded offset before it is added. ScanQuiet and CopyVision gather
 * several categories at once and record a category number for each point. Ores and plants come
 * from the scene's private instance dictionary, resolved once through Harmony and shared via
 * s_instTried and s_inst. Places and camps come from Location's static list by reflection, stones
 * come from a scene cache, and the stone skip counters are static and accumulate across calls.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace RuneOfMannaz
{
    // Miejsca wykrywane runą Mannaz: złoża rud i rośliny (z ZDO w m_instances),
    // lokacje (Location.s_allLocations) oraz kamienie runiczne i Vegvisiry.
    internal static class MannazPlaces
    {
        // 0 brak · 1 złoża rud · 2 miejsca · 3 kamienie runiczne · 4 rośliny
        internal static int Selected;

        /// <summary>
        /// Reads the plugin's PlacesOn setting on every access, so toggling it takes effect with no
        /// caching here.
        /// </summary>
        internal static bool On
        {
            get { return RuneOfMannazPlugin.PlacesOn; }
        }

        internal static int Current
        {
            // The effective category is 0 whenever the mode is off, otherwise Selected passed
            // through MannazPlaceRules.Clamp.
            get { return On ? MagiaRuniczna.MannazPlaceRules.Clamp(Selected) : 0; }
        }

        /// <summary>
        /// Returns the number of marks added, or 0 without collecting anything when set is null or
        /// cat is 0.
        /// </summary>
        internal static int Scan(MagiaRuniczna.MagiaMarkSet set, Vector3 origin, float radius,
            float charge01, float dur, int cat)
        {
            if (set == null || cat == 0) return 0;
            List<Vector3> pos = new List<Vector3>(64);
            List<string> labels = new List<string>(64);
            try
            {
                // Category 1 takes ores, 2 places and 4 plants, while 3 and any other non-zero
                // value fall through to stones. A collector that throws is logged, and whatever it
                // had already appended is still used below.
                if (cat == 1) CollectOres(origin, radius, pos, labels);
                else if (cat == 2) CollectPlaces(origin, radius, pos, labels);
                else if (cat == 4) CollectPlants(origin, radius, pos, labels);
                else CollectStones(origin, radius, pos, labels);
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("MannazPlaces.Scan", e); }

            // Pick works on separate x and z lists, so only the horizontal coordinates decide
            // which points are kept. The result is a list of indices into pos and labels.
            List<float> xs = new List<float>(pos.Count);
            List<float> zs = new List<float>(pos.Count);
            foreach (Vector3 v in pos) { xs.Add(v.x); zs.Add(v.z); }
            List<int> pick = MagiaRuniczna.MannazPlaceRules.Pick(xs, zs, labels, origin.x, origin.z, radius, 32);

            // plantsAll is true only for category 3 and only controls the extra stone summary
            // logged after the loop.
            bool plantsAll = cat == 3;
            float fuzz = MagiaRuniczna.MannazPlaceRules.Fuzz(charge01);
            // A fuzz of zero or less means points are placed exactly, with no offset and no ground
            // snapping.
            bool exact = fuzz <= 0f;
            // One random seed is drawn per scan and mixed with each point's x and z by Seed. Each
            // point therefore gets its own offset, and a repeated scan of the same spot gives
            // different offsets.
            int seed = UnityEngine.Random.Range(1, int.MaxValue);
            int n = 0;
            string stepName = MagiaRuniczna.MannazPlaceRules.StepName(MagiaRuniczna.MannazPlaceRules.Step(charge01));
            foreach (int i in pick)
            {
                float jx = 0f, jz = 0f;
                if (!exact) MagiaRuniczna.MannazPlaceRules.Offset(MagiaRuniczna.MannazPlaceRules.Seed(pos[i].x, pos[i].z, seed), fuzz, out jx, out jz);
                Vector3 at = new Vector3(pos[i].x + jx, pos[i].y, pos[i].z + jz);
                try
                {
                    float gy;
                    // Only a shifted point needs a new height, because the offset may move it off
                    // the original surface. y is taken from the ground at the new x,z, and if no
                    // ground height is found or the call throws, the source y is kept.
                    if (!exact && ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out gy)) at.y = gy;
                }
                catch (Exception e) { MagiaRuniczna.MagiaLog.Site("MannazPlaces.Ground", e); }
                // fuzz is handed to the mark together with the category and label, so exact points
                // pass 0 or less.
                set.AddPoint(at, fuzz, cat, labels[i], dur);
                n++;
            }
            if (plantsAll)
            {
                System.Text.StringBuilder b = new System.Text.StringBuilder();
                foreach (int i in pick) { b.Append(labels[i]).Append(" (").Append(pos[i].x.ToString("0")).Append(", ").Append(pos[i].z.ToString("0")).Append(") "); }
                // The skip counts in this line are session totals from the static counters, not
                // counts for this scan.
                MannazLog("[Mannaz] Kamienie runiczne (0.40.580): " + n.ToString() + " – " + (b?.ToString()??"") + "| pominięte w obozie " + StonesSkippedCamp.ToString() + ", bez widocznej bryły " + StonesSkippedHidden.ToString() + " (łącznie w sesji)");
            }
            MannazLog("[Mannaz] " + MagiaRuniczna.MannazPlaceRules.Name(cat) + " (0.40.582): " + n.ToString() + " w " + radius.ToString("0") + " m, nasycenie " + (charge01 * 100f).ToString("0") +
                "% – stopień „" + stepName + "”, strefa " + (exact ? "dokładnie" : "±" + fuzz.ToString("0") + " m"));
            return n;
        }

        // Ciche odnotowanie miejsc i kamieni runicznych, dokładnie i bez komunikatu w logu.
        internal static int ScanQuiet(MagiaRuniczna.MagiaMarkSet set, Vector3 origin, float radius, float dur)
        {
            // Places and stones are always exact here: AddPoint gets a fuzz of 0, no offset or
            // ground snap is applied, and nothing is logged.
            if (set == null) return 0;
            List<Vector3> pos = new List<Vector3>(32);
            List<string> labels = new List<string>(32);
            // Miejsca dostają kategorię 2, kamienie runiczne kategorię 3.
            List<int> cats = new List<int>(32);
            try
            {
                // Padding cats after each collector keeps cats[i] aligned with pos[i]. For
                // example, 3 places give cats [2,2,2], then 2 stones extend it to [2,2,2,3,3].
                // Both collectors share one try, so if places throw, stones are not collected.
                CollectPlaces(origin, radius, pos, labels); while (cats.Count < pos.Count) cats.Add(2);
                CollectStones(origin, radius, pos, labels); while (cats.Count < pos.Count) cats.Add(3);
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("MannazPlaces.ScanQuiet", e); }
            List<float> xs = new List<float>(pos.Count);
            List<float> zs = new List<float>(pos.Count);
            foreach (Vector3 v in pos) { xs.Add(v.x); zs.Add(v.z); }
            int n = 0;
            foreach (int i in MagiaRuniczna.MannazPlaceRules.Pick(xs, zs, labels, origin.x, origin.z, radius, 32))
            {
                set.AddPoint(pos[i], 0f, cats[i], labels[i], dur);
                n++;
            }
            return n;
        }

        private static void MannazLog(string m)
        {
            // Null-safe on the shared plugin logger; a failure while logging is only reported
            // through MagiaLog.Site.
            try { MagiaRuniczna.MagiaRunicznaPlugin.Log?.LogInfo(m); }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("MannazPlaces.Log", e); }
        }

        private static bool InRange(Vector3 o, Vector3 p, float r)
        {
            // Distance is horizontal only and height is ignored; comparing squares avoids a square
            // root. For example, origin (0,0,0), point (3,100,4) and r 5 give 9+16 = 25 <= 25, so
            // the point is in range.
            float dx = p.x - o.x, dz = p.z - o.z;
            return dx * dx + dz * dz <= r * r;
        }

        private static void CollectOres(Vector3 o, float r, List<Vector3> pos, List<string> labels)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return;
            // The private field is looked up only once per session. If that fails, s_inst stays
            // null and ore and plant scans return nothing from then on. The flag is shared with
            // CollectPlants, so whichever runs first does the lookup.
            if (!s_instTried)
            {
                s_instTried = true;
                try
                {
                    if (AccessTools.Field(typeof(ZNetScene), "m_instances") != null)
                        s_inst = AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");
                }
                catch (Exception e) { MagiaRuniczna.MagiaLog.Site("MannazPlaces.Instances", e); s_inst = null; }
            }
            if (s_inst == null) return;
            Dictionary<ZDO, ZNetView> all = s_inst(scene);
            if (all == null) return;
            foreach (KeyValuePair<ZDO, ZNetView> kv in all)
            {
                ZDO zdo = kv.Key;
                // Only entries with a live view are considered, which means objects currently
                // instantiated in the scene.
                if (zdo == null || kv.Value == null) continue;
                Vector3 p = zdo.GetPosition();
                if (!InRange(o, p, r)) continue;
                // The ZDO holds a prefab hash, and GetPrefab maps it back to the prefab whose name
                // the ore rules match. An unknown hash yields an empty name.
                GameObject pf = scene.GetPrefab(zdo.GetPrefab());
                string nm = pf != null ? pf.name : "";
                if (MagiaRuniczna.MannazPlaceRules.IsOre(nm))
                {
                    pos.Add(p);
                    labels.Add(MagiaRuniczna.MannazPlaceRules.OreLabel(nm));
                }
            }
        }

        // Rośliny do zebrania. Pokazujemy tylko te, których s_picked nie jest ustawione,
        // czyli takie, które można teraz zerwać.
        private static void CollectPlants(Vector3 o, float r, List<Vector3> pos, List<string> labels)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return;
            if (!s_instTried)
            {
                s_instTried = true;
                try
                {
                    if (AccessTools.Field(typeof(ZNetScene), "m_instances") != null)
                        s_inst = AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");
                }
                catch (Exception e) { MagiaRuniczna.MagiaLog.Site("MannazPlaces.Instances2", e); s_inst = null; }
            }
            if (s_inst == null) return;
            Dictionary<ZDO, ZNetView> all = s_inst(scene);
            if (all == null) return;
            foreach (KeyValuePair<ZDO, ZNetView> kv in all)
            {
                ZDO zdo = kv.Key;
                if (zdo == null || kv.Value == null) continue;
                Vector3 p = zdo.GetPosition();
                if (!InRange(o, p, r)) continue;
                GameObject pf = scene.GetPrefab(zdo.GetPrefab());
                if (pf == null || !MagiaRuniczna.MannazPlaceRules.IsPlant(pf.name)) continue;
                Pickable pk = pf.GetComponent<Pickable>();
                // The picked flag on the ZDO, defaulting to false, marks a harvested plant, and
                // those are left out.
                if (pk == null || zdo.GetBool(ZDOVars.s_picked, false)) continue; // puste gniazdo – nie ma czego zrywać
                string label = PlantLabel(pk, pf.name);
                // The mark is raised 0.2 units above the plant's position.
                pos.Add(p + Vector3.up * 0.2f);
                labels.Add(label);
            }
        }

        // Etykieta rośliny: zlokalizowana nazwa plonu (najwyżej 40 znaków); ikona plonu
        // zostaje zapamiętana pod tą nazwą.
        internal static string PlantLabel(Pickable pk, string fallback)
        {
            try
            {
                ItemDrop drop = (pk != null && pk.m_itemPrefab != null) ? pk.m_itemPrefab.GetComponent<ItemDrop>() : null;
                if (drop != null)
                {
                    // Without a Localization instance, the item object's name is used instead of
                    // the translated token.
                    string nm = Localization.instance != null ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name) : drop.name;
                    if (!string.IsNullOrEmpty(nm))
                    {
                        // Labels are cut to 40 characters, and the icon is stored under that same
                        // cut label so later lookups by label find it.
                        if (nm.Length > 40) nm = nm.Substring(0, 40);
                        MagiaRuniczna.MagiaMarkSet.RememberPlantIcon(nm, drop.m_itemData.GetIcon());
                        return nm;
                    }
                }
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("MannazPlaces.PlantLabel", e); }
            // Any failure or empty name falls back to the prefab name, cut to 40 characters the
            // same way.
            return fallback.Length > 40 ? fallback.Substring(0, 40) : fallback;
        }

        private static void CollectPlaces(Vector3 o, float r, List<Vector3> pos, List<string> labels)
        {
            System.Collections.IEnumerable locs = null;
            try
            {
                // s_allLocations is read as a static field by reflection and iterated as a plain
                // IEnumerable, so entries that are not a Location are skipped.
                FieldInfo fi = AccessTools.Field(typeof(Location), "s_allLocations");
                locs = fi != null ? fi.GetValue(null) as System.Collections.IEnumerable : null;
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("MannazPlaces.Locations", e); }
            if (locs == null) return;
            foreach (object u in locs)
            {
                Location loc = u as Location;
                if (loc == null) continue;
                Vector3 p = loc.transform.position;
                if (!InRange(o, p, r)) continue;
                string nm = Utils.GetPrefabName(loc.gameObject) ?? "";
                // Only prefab names accepted by IsPlace are marked, and the label comes from
                // PlaceLabel for that name.
                if (!MagiaRuniczna.MannazPlaceRules.IsPlace(nm)) continue;
                pos.Add(p);
                labels.Add(MagiaRuniczna.MannazPlaceRules.PlaceLabel(nm));
            }
        }

        // Kamienie runiczne i Vegvisiry. Pomijamy te wewnątrz obozów oraz te bez
        // widocznej bryły.
        private static void CollectStones(Vector3 o, float r, List<Vector3> pos, List<string> labels)
        {
            // Camps are gathered 80 units beyond the scan radius. A camp centred just outside the
            // radius can then still count when its area covers a stone inside it.
            List<Vector3> camps = Camps(o, r + 80f);
            // seen keeps one GameObject from being added twice across the rune stone and Vegvisir
            // loops.
            HashSet<GameObject> seen = new HashSet<GameObject>();
            foreach (RuneStone st in MagiaRuniczna.MagiaSceneCache.RuneStones())
            {
                if (st == null) continue;
                // Rune stones under a Vegvisir are skipped here, so that object is handled only in
                // the Vegvisir loop and gets the Vegvisir label.
                if (st.GetComponentInParent<Vegvisir>() != null) continue; // Vegvisiry liczone są niżej
                // Kamienie runiczne zbudowane przez gracza niosą znacznik – reguła decyduje,
                // czy Mannaz je pomija.
                if (MagiaRuniczna.MagiaRules930.MannazSkips(st.GetComponentInParent<MagiaRuniczna.MagiaBuiltRuneStone>() != null)) continue;
                AddStone(st.gameObject, o, r, camps, seen, pos, labels, false);
            }
            foreach (Vegvisir v in MagiaRuniczna.MagiaSceneCache.Vegvisirs())
                if (v != null) AddStone(v.gameObject, o, r, camps, seen, pos, labels, true);
            // Throttled under a fixed key with 300 as its interval argument; the numbers logged
            // are session totals.
            MagiaRuniczna.MagiaLog.Throttled("mannaz.stones.skip",
                "[Mannaz] Kamienie: pominięte w obozach " + StonesSkippedCamp.ToString() + ", bez bryły " + StonesSkippedHidden.ToString(),
                300f, BepInEx.Logging.LogLevel.Info);
        }

        private static void AddStone(GameObject go, Vector3 o, float r, List<Vector3> camps, HashSet<GameObject> seen,
            List<Vector3> pos, List<string> labels, bool vegvisir)
        {
            // Checks run in this order: duplicate, visible body, range, camp. Because the body
            // check comes before the range check, hidden stones outside the radius also raise
            // StonesSkippedHidden.
            if (go == null || !seen.Add(go)) return;
            Vector3 p;
            if (!StoneBody(go, out p)) { StonesSkippedHidden++; return; }
            // Range is tested on the body's position, not on the object's root transform.
            if (!InRange(o, p, r)) return;
            if (InCamp(go, p, camps)) { StonesSkippedCamp++; return; }
            pos.Add(p);
            labels.Add(MagiaRuniczna.MannazPlaceRules.StoneLabel(vegvisir));
        }

        // Bryła kamienia: największy włączony MeshRenderer lub SkinnedMeshRenderer
        // (bez cząsteczek, linii i smug). Punkt leży na środku, na dole bryły.
        internal static bool StoneBody(GameObject go, out Vector3 at)
        {
            // at is always assigned: the object's position, or the zero vector for a null object.
            at = go != null ? go.transform.position : Vector3.zero;
            if (go == null) return false;
            Renderer main = null;
            float size = 0f;
            // The false argument excludes inactive children. The renderer with the largest single
            // bounds extent wins; for example, extents 2×6×3 count as 6.
            foreach (Renderer rd in go.GetComponentsInChildren<Renderer>(false))
            {
                if (rd == null || !rd.enabled) continue;
                if (rd is ParticleSystemRenderer || rd is LineRenderer || rd is TrailRenderer) continue;
                if (!(rd is MeshRenderer || rd is SkinnedMeshRenderer)) continue;
                Bounds b = rd.bounds;
                float s = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
                if (s > size) { size = s; main = rd; }
            }
            // RealStone decides from the object's active state, whether a renderer was found, and
            // its size. A false result counts the stone as hidden.
            if (!MagiaRuniczna.MannazPlaceRules.RealStone(go.activeInHierarchy, main != null, size)) return false;
            Bounds bb = main.bounds;
            Vector3 c = bb.center;
            // The mark point is the centre of the chosen body in x and z and its lowest y, so it
            // sits at the foot of the visible stone.
            at = new Vector3(c.x, bb.min.y, c.z);
            return true;
        }

        private static List<Vector3> Camps(Vector3 o, float r)
        {
            List<Vector3> list = new List<Vector3>();
            System.Collections.IEnumerable locs = null;
            try
            {
                FieldInfo fi = AccessTools.Field(typeof(Location), "s_allLocations");
                locs = fi != null ? fi.GetValue(null) as System.Collections.IEnumerable : null;
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("MannazPlaces.Camps", e); }
            if (locs == null) return list;
            foreach (object u in locs)
            {
                Location loc = u as Location;
                if (loc == null || !InRange(o, loc.transform.position, r)) continue;
                string nm = Utils.GetPrefabName(loc.gameObject) ?? "";
                if (!MagiaRuniczna.MannazPlaceRules.IsCamp(nm)) continue;
                Vector3 p = loc.transform.position;
                // Each camp is packed into a Vector3: x and z are the centre, and y holds the camp
                // radius, at least 20. For example, an exterior radius of 12 becomes 20, and 35
                // stays 35.
                list.Add(new Vector3(p.x, Mathf.Max(20f, loc.m_exteriorRadius), p.z));
            }
            return list;
        }

        /// <summary>
        /// Appends ores, places and stones to the caller's lists with categories 1, 2 and 3. The
        /// lists may already hold entries, and cats is only padded up to pos.Count.
        /// </summary>
        internal static void CopyVision(Vector3 origin, float radius, List<Vector3> pos, List<int> cats, List<string> labels)
        {
            if (pos == null || cats == null || labels == null) return;
            // Each collector has its own try, so one failing does not stop the others.
            try { CollectOres(origin, radius, pos, labels); }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("MannazPlaces.VisionOre", e); }
            while (cats.Count < pos.Count) cats.Add(1);
            try { CollectPlaces(origin, radius, pos, labels); }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("MannazPlaces.VisionPlace", e); }
            while (cats.Count < pos.Count) cats.Add(2);
            // Stones are collected last. Afterwards labels and cats are trimmed so neither holds
            // more entries than pos.
            try { CollectStones(origin, radius, pos, labels); }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("MannazPlaces.VisionStone", e); }
            while (cats.Count < pos.Count) cats.Add(3);
            while (labels.Count > pos.Count) labels.RemoveAt(labels.Count - 1);
            while (cats.Count > pos.Count) cats.RemoveAt(cats.Count - 1);
        }

        // Kamień leży w obozie, gdy jego Location jest obozem albo gdy mieści się
        // w promieniu któregoś z pobliskich obozów (promień zapisany w y).
        private static bool InCamp(GameObject go, Vector3 at, List<Vector3> camps)
        {
            try
            {
                // A stone that is part of a camp Location is inside the camp regardless of
                // distance.
                Location loc = go.GetComponentInParent<Location>();
                if (loc != null)
                {
                    string nm = Utils.GetPrefabName(loc.gameObject) ?? "";
                    if (MagiaRuniczna.MannazPlaceRules.IsCamp(nm)) return true;
                }
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("MannazPlaces.InCamp", e); }
            // Otherwise the stone's x,z offset from each nearby camp is tested against that camp's
            // radius stored in y.
            foreach (Vector3 c in camps)
            {
                if (MagiaRuniczna.MannazPlaceRules.InCamp(at.x - c.x, at.z - c.z, c.y))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Set on the first attempt, so a failed lookup is never retried.
        /// </summary>
        private static bool s_instTried;

        // Pole m_instances jest prywatne – dostęp przez referencję pola z Harmony.
        private static AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> s_inst;

        /// <summary>
        /// Session totals of stones skipped for lying in a camp and for having no visible body;
        /// nothing here resets them.
        /// </summary>
        internal static int StonesSkippedCamp;
        internal static int StonesSkippedHidden;
    }
}

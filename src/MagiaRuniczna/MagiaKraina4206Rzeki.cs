/*
 * Decides whether a plant or mushroom spot must stay clear of water by combining three checks:
 * river and lake geometry read by reflection from the RiversAndLakes assembly, ground below sea
 * level, and the game's own liquid level. Init looks up the reflection handles once. Near calls
 * Refresh, which polls the body list at most every two seconds and rebuilds a shared Waters set
 * only when the bodies' ids or revisions change, then returns the part of that set within reach of
 * a point. The rules class holds the pure id tests and geometry used by Why, and SelfTest checks
 * them against small worked cases.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaKraina4206Rzeki
    {
        /// <summary>
        /// s_tried makes Init run once even when it fails. s_probeOff switches the liquid probe off
        /// for good after its first exception.
        /// </summary>
        static bool s_tried, s_probeOff;
        static MethodInfo s_getBodies;
        static Type s_river, s_lake, s_ring;
        static PropertyInfo s_rKnots, s_lKnots, s_bodyId, s_bodyRev;
        /// <summary>
        /// Plan registry instance and its Find(Guid) method, used only to read river widths; when
        /// either is null, every river uses DefaultHalf.
        /// </summary>
        static object s_registry;
        static MethodInfo s_find;
        /// <summary>
        /// Full set of waters from the last rebuild. Refresh replaces it with a new object rather
        /// than changing it in place.
        /// </summary>
        static MagiaKraina4206RzekiRules.Waters s_all = new MagiaKraina4206RzekiRules.Waters();
        /// <summary>
        /// long.MinValue means no set has been built yet, which forces the first Refresh past the
        /// two-second throttle.
        /// </summary>
        static long s_sig = long.MinValue;
        static float s_next;
        /// <summary>
        /// Diagnostic counters: the Skip* values are filled by Count, and Rivers and Lakes by
        /// Refresh.
        /// </summary>
        internal static int Skipped, SkipSea, SkipRal, SkipLiquid, Rivers, Lakes;

        static void Init()
        {
            if (s_tried) return;
            s_tried = true;
            try
            {
                Assembly ral = null;
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    string n = a.FullName;
                    // The trailing comma matches the exact simple assembly name, so an assembly
                    // whose name only starts with the same letters is not taken.
                    if (n != null && n.StartsWith("RiversAndLakes,", StringComparison.Ordinal)) { ral = a; break; }
                }
                if (ral == null)
                {
                    MagiaRunicznaPlugin.Log?.LogInfo("[Kraina 4177] rzeki: brak RiversAndLakes – rośliny/grzyby omijają tylko wodę na poziomie morza i wodę widzianą przez grę");
                    return;
                }
                Type api = ral.GetType("RiversAndLakes.Api.RiversAndLakesApi", false);
                s_getBodies = api == null ? null : api.GetMethod("GetBodies", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
                s_river = ral.GetType("RiversAndLakes.Api.RiverInfo", false);
                s_lake = ral.GetType("RiversAndLakes.Api.LakeInfo", false);
                s_ring = ral.GetType("RiversAndLakes.Api.RingRiverInfo", false);
                Type body = ral.GetType("RiversAndLakes.Api.BodyInfo", false);
                s_rKnots = s_river == null ? null : s_river.GetProperty("Knots");
                s_lKnots = s_lake == null ? null : s_lake.GetProperty("Knots");
                s_bodyId = body == null ? null : body.GetProperty("PlanId");
                s_bodyRev = body == null ? null : body.GetProperty("Revision");
                // All five handles are required. Setting s_getBodies to null is the single switch
                // that Near checks to turn RiversAndLakes avoidance off.
                if (s_getBodies == null || s_rKnots == null || s_lKnots == null || s_bodyId == null || s_bodyRev == null)
                {
                    s_getBodies = null;
                    MagiaLog.Once("kraina4206.api", "[Kraina 4177] rzeki: RiversAndLakes bez zgodnego API GetBodies – rzeki RAL nie są omijane przez rośliny/grzyby (tylko woda widziana przez grę)", LogLevel.Warning);
                    return;
                }
                // The registry is optional and has its own try, so a failure here loses only
                // per-river widths, not river avoidance.
                try
                {
                    Type plans = ral.GetType("RiversAndLakes.Networking.PlanNetwork", false);
                    FieldInfo reg = plans == null ? null : plans.GetField("Registry", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                    s_registry = reg == null ? null : reg.GetValue(null);
                    s_find = s_registry == null ? null : s_registry.GetType().GetMethod("Find", new Type[] { typeof(Guid) });
                }
                catch (Exception e) { MagiaLog.Site("Kraina4206.Registry", e); s_registry = null; s_find = null; }
                if (s_find == null) MagiaLog.Once("kraina4206.width", "[Kraina 4177] rzeki: brak szerokości rzek RiversAndLakes – przyjęte " + MagiaKraina4206RzekiRules.DefaultHalf + " m połowy szerokości", LogLevel.Warning);
                MagiaRunicznaPlugin.Log?.LogInfo("[Kraina 4177] rzeki: RiversAndLakes – rośliny/grzyby Krainy omijają rzeki i jeziora (pas brzegu " + MagiaKraina4206RzekiRules.Bank + " m)");
            }
            catch (Exception e) { MagiaLog.Site("Kraina4206.Init", e); s_getBodies = null; }
        }

        /// <summary>Rzeki i jeziora RiversAndLakes w zasięgu rośliny/grzyba; null gdy brak moda lub błąd.</summary>
        internal static MagiaKraina4206RzekiRules.Waters Near(double cx, double cz, double reach)
        {
            // After the first call, Init returns at once on the s_tried flag.
            Init();
            if (s_getBodies == null) return null;
            try
            {
                Refresh();
                // Narrows the full set down to the segments and lakes whose bounding boxes reach
                // the query point.
                return s_all.Near(cx, cz, reach);
            }
            catch (Exception e) { MagiaLog.Site("Kraina4206.Near", e); return null; }
        }

        /// <summary>
        /// Throttled rebuild. It polls at most every two seconds and builds a signature from each
        /// body's PlanId hash, its Revision and the body count. It rebuilds the segments and lakes
        /// only when that signature changes. With no bodies the signature is 17*31+0 = 527.
        /// </summary>
        static void Refresh()
        {
            float now = Time.realtimeSinceStartup;
            if (s_sig != long.MinValue && now < s_next) return;
            // The next poll time is set before the reflective call, so if GetBodies throws, the
            // call is not retried until two seconds later.
            s_next = now + 2f;
            IEnumerable bodies = s_getBodies.Invoke(null, null) as IEnumerable;
            // A null result keeps the previous set.
            if (bodies == null) return;
            List<object> list = new List<object>();
            long sig = 17;
            foreach (object b in bodies)
            {
                if (b == null) continue;
                list.Add(b);
                // The signature depends on body order as well as content, so a reordered list also
                // triggers a rebuild.
                sig = sig * 31 + ((Guid)s_bodyId.GetValue(b, null)).GetHashCode() * 7L + (int)s_bodyRev.GetValue(b, null);
            }
            sig = sig * 31 + list.Count;
            if (sig == s_sig) return;
            s_sig = sig;
            MagiaKraina4206RzekiRules.Waters w = new MagiaKraina4206RzekiRules.Waters();
            int lakes = 0;
            List<double> xs = new List<double>(), zs = new List<double>(), hw = new List<double>();
            foreach (object b in list)
            {
                Type t = b.GetType();
                // Lakes are tested first. Their knots are read as Vector2, with y used as the
                // world z coordinate.
                if (s_lake != null && s_lake.IsAssignableFrom(t))
                {
                    IEnumerable ks = s_lKnots.GetValue(b, null) as IEnumerable;
                    if (ks == null) continue;
                    List<double> pts = new List<double>();
                    foreach (Vector2 v in ks) { pts.Add(v.x); pts.Add(v.y); }
                    w.AddLake(pts.ToArray());
                    lakes++;
                    continue;
                }
                // Ring rivers are checked before plain rivers. They read Knots from their own type
                // and are added as closed, so the last knot joins the first.
                bool ring = s_ring != null && s_ring.IsAssignableFrom(t);
                PropertyInfo pi = ring ? s_ring.GetProperty("Knots") : (s_river != null && s_river.IsAssignableFrom(t) ? s_rKnots : null);
                if (pi == null) continue;
                IEnumerable knots = pi.GetValue(b, null) as IEnumerable;
                if (knots == null) continue;
                xs.Clear(); zs.Clear(); hw.Clear();
                foreach (object k in knots)
                {
                    // Vector3 knots give x and z, and Vector2 knots give x and y. Knots of any
                    // other type are skipped, so the width list may then fail the count check
                    // below.
                    if (k is Vector3) { Vector3 v = (Vector3)k; xs.Add(v.x); zs.Add(v.z); }
                    else if (k is Vector2) { Vector2 v = (Vector2)k; xs.Add(v.x); zs.Add(v.y); }
                }
                Widths((Guid)s_bodyId.GetValue(b, null), xs.Count, hw);
                // Widths are used only when there is exactly one per collected knot. Otherwise
                // AddRiver falls back to DefaultHalf for each knot.
                w.AddRiver(xs, zs, hw.Count == xs.Count ? hw : null, ring);
            }
            s_all = w;
            Rivers = w.Rivers;
            Lakes = lakes;
            // Each segment takes five entries in Segs, so Count/5 is the number of segments.
            MagiaRunicznaPlugin.Log?.LogInfo("[Kraina 4177] rzeki: wody RiversAndLakes do omijania – rzeki " + w.Rivers + " (odcinków " + (w.Segs.Count / 5) + "), jeziora " + lakes);
        }

        /// <summary>
        /// Reflection handles are taken from the first plan document and knot seen. Once s_widthBad
        /// is set, width lookup stops for the rest of the session.
        /// </summary>
        static PropertyInfo s_docKnots, s_docHalf, s_knotW;
        static bool s_widthBad;
        /// <summary>
        /// Fills outHalf with one half-width per knot of the plan document with this id. The
        /// document HalfWidth is the default, and a positive, finite per-knot Width replaces it.
        /// For example, with HalfWidth 3, a knot Width of 0 gives 3 and a knot Width of 5 gives 5.
        /// </summary>
        static void Widths(Guid id, int n, List<double> outHalf)
        {
            if (s_find == null || s_widthBad) return;
            try
            {
                object doc = s_find.Invoke(s_registry, new object[] { id });
                if (doc == null) return;
                Type dt = doc.GetType();
                if (s_docKnots == null) { s_docKnots = dt.GetProperty("Knots"); s_docHalf = dt.GetProperty("HalfWidth"); }
                if (s_docKnots == null || s_docHalf == null) { s_widthBad = true; MagiaLog.Once("kraina4206.doc", "[Kraina 4177] rzeki: dokument planu RiversAndLakes bez Knots/HalfWidth – połowa szerokości " + MagiaKraina4206RzekiRules.DefaultHalf + " m", LogLevel.Warning); return; }
                float half = (float)s_docHalf.GetValue(doc, null);
                // The negated comparison also catches NaN, which then falls back to DefaultHalf
                // along with zero, negative and infinite values.
                if (!(half > 0f) || float.IsInfinity(half)) half = (float)MagiaKraina4206RzekiRules.DefaultHalf;
                IList ks = s_docKnots.GetValue(doc, null) as IList;
                // A knot count different from the caller's leaves outHalf empty, so widths never
                // shift onto the wrong knots.
                if (ks == null || ks.Count != n) return;
                foreach (object k in ks)
                {
                    if (s_knotW == null) s_knotW = k.GetType().GetProperty("Width");
                    float h = half;
                    object v = s_knotW == null ? null : s_knotW.GetValue(k, null);
                    if (v is float) { float kw = (float)v; if (kw > 0f && !float.IsInfinity(kw)) h = kw; }
                    outHalf.Add(h);
                }
            }
            catch (Exception e) { MagiaLog.Site("Kraina4206.Widths", e); s_widthBad = true; outHalf.Clear(); }
        }

        // Poziom wody gry nad podłożem; NoLiquid, gdy sonda wyłączona po błędzie.
        internal static float Liquid(double x, double z, double ground)
        {
            // The probe point sits half a metre above the ground. NoLiquid is the sentinel that
            // LiquidWet treats as no water.
            if (s_probeOff) return MagiaKraina4206RzekiRules.NoLiquid;
            try { return Floating.GetLiquidLevel(new Vector3((float)x, (float)ground + 0.5f, (float)z), 0f, LiquidType.All); }
            catch (Exception e) { MagiaLog.Site("Kraina4206.Liquid", e); s_probeOff = true; return MagiaKraina4206RzekiRules.NoLiquid; }
        }

        /// <summary>
        /// why follows the codes returned by Why: 1 is sea and 2 is RiversAndLakes. Any other value
        /// is counted as game liquid.
        /// </summary>
        internal static void Count(int why)
        {
            Skipped++;
            if (why == 1) SkipSea++; else if (why == 2) SkipRal++; else SkipLiquid++;
        }
    }

    /// <summary>Czysta logika Krainy 4206: które miejsca to rośliny/grzyby i które wody je odgradzają.</summary>
    internal static class MagiaKraina4206RzekiRules
    {
        /// <summary>
        /// Bank is the shore band added around every river segment and lake edge. SplineSlack is an
        /// extra margin added for river segments only.
        /// </summary>
        internal const double Bank = 4.0;
        internal const double SeaEps = 0.3;
        internal const double RalDeep = 4.0;
        /// <summary>
        /// Sentinel returned by Liquid; LiquidWet accepts only values strictly above it.
        /// </summary>
        internal const float NoLiquid = -1000f;
        internal const double DefaultHalf = 4.0;
        internal const double SplineSlack = 2.0;
        internal const int Ring = 8;
        internal static readonly double[] RingR = { 2.0, 4.0 };
        static HashSet<string> s_plantNames;
        /// <summary>
        /// Numeric spot ids compared as exact ordinal strings, so "1" does not match "01".
        /// </summary>
        static readonly HashSet<string> s_plantIds = new HashSet<string>(
            "01,02,03,04,05,06,07,08,09,10,11,13,14,15,16,18,19,20,21,22,23,24,25,42,43,55,64,65,66,67,68,69,70,71,85,86,87,88,89,90,91,92,93,94,95,96,97,98,99,100,101,102,103,104,105,109,110,111,112".Split(','),
            StringComparer.Ordinal);

        /// <summary>
        /// One centre sample plus eight per ring radius, which gives 1 + 8*2 = 17.
        /// </summary>
        internal static int Samples { get { return 1 + 8 * RingR.Length; } }

        /// <summary>Wszystkie nazwy prefabów roślinno-grzybowych.</summary>
        static HashSet<string> PlantNames()
        {
            // Built lazily once from the placement lists. Entries prefixed "T:" are stored without
            // the prefix, and entries starting with a digit are left out because numeric ids are
            // checked against s_plantIds.
            if (s_plantNames != null) return s_plantNames;
            HashSet<string> s = new HashSet<string>(StringComparer.Ordinal);
            string[][] all =
            {
                MagiaKraina4179PlaceRules.WoodTrees, MagiaKraina4179PlaceRules.Under, MagiaKraina4179PlaceRules.OasisTrees,
                MagiaKraina4179PlaceRules.Riparian, MagiaKraina4179PlaceRules.Moist, MagiaKraina4179PlaceRules.OpenFloor,
                MagiaKraina4179PlaceRules.Dry, MagiaKraina4179PlaceRules.RimFlora, MagiaKraina4179PlaceRules.Dead,
                MagiaKraina4179PlaceRules.Trees, MagiaKraina4179PlaceRules.FillTrees, MagiaKraina4198OlbrzymieRules.Shoots,
            };
            foreach (string[] list in all)
                foreach (string raw in list)
                {
                    if (string.IsNullOrEmpty(raw)) continue;
                    if (raw.StartsWith("T:", StringComparison.Ordinal)) s.Add(raw.Substring("T:".Length));
                    else if (!char.IsDigit(raw[0])) s.Add(raw);
                }
            s.Add("Bush01"); s.Add("Beech_small1"); s.Add("Birch2");
            s.Add("MagiaRuniczna_FioletowaCzapka192_Rosnie");
            s_plantNames = s;
            return s;
        }

        /// <summary>Miejsca Krainy: kulki, ozdoby, grzyby (moduł) i ręcznie zdefiniowane rośliny – NIE skały/ruiny/mosty.</summary>
        internal static bool IsPlant(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            // "T:" ids are looked up by prefab name; all other ids are looked up in the numeric
            // set.
            if (id.StartsWith("T:", StringComparison.Ordinal)) return PlantNames().Contains(id.Substring("T:".Length));
            return s_plantIds.Contains(id);
        }

        /// <summary>Pozycja z tej Krainy, którą trzeba odgrodzić od wody (rośliny/grzyby, nie gotowe sceny/filary/pierścienie).</summary>
        internal static bool Applies(MagiaKraina4179PlaceRules.Spot s)
        {
            // Excludes bridges, spots with a nonzero Wall and spots in cluster -41. It accepts ids
            // that pass IsPlant or MagiaKraina4209SkalyRules.IsSpot.
            return s != null && !s.Bridge && s.Wall == 0 && s.Cluster != -41 && (IsPlant(s.Id) || MagiaKraina4209SkalyRules.IsSpot(s.Id));
        }

        /// <summary>k-ty punkt pomiaru: środek + po 8 punktów na promieniach 2 i 4 m (co 45°, drugi pierścień przesunięty o 22,5°).</summary>
        internal static void Offset(int k, out double dx, out double dz)
        {
            // k = 0 is the centre. For k = 9, ring = 1 and the angle is (0 + 0.5)*45° = 22.5°, so
            // dx ≈ 3.70 and dz ≈ 1.53 on the 4 m ring.
            if (k <= 0) { dx = 0; dz = 0; return; }
            int ring = (k - 1) / 8;
            double ang = ((k - 1) % 8 + 0.5 * ring) * (Math.PI / 4);
            dx = Math.Cos(ang) * RingR[ring];
            dz = Math.Sin(ang) * RingR[ring];
        }

        /// <summary>Czy podłoże jest pod poziomem morza (z małym zapasem)?</summary>
        internal static bool SeaWet(double ground) { return !Double.IsNaN(ground) && ground < Watermap.Place.Sea + SeaEps; }

        /// <summary>Czy woda gry sięga podłoża (najwyżej 4 m pod nim)?</summary>
        internal static bool LiquidWet(double ground, float liquid)
        {
            // Ground at 40 with liquid at 38 is wet, because 38 >= 36. Liquid at 30 is not wet,
            // which the self-test uses as sea far below the ground.
            return liquid > NoLiquid && !Double.IsNaN(ground) && liquid >= ground - 4.0;
        }

        /// <summary>Odległość punktu (px,pz) od odcinka.</summary>
        internal static double SegDist(double px, double pz, double ax, double az, double bx, double bz)
        {
            double dx = bx - ax, dz = bz - az;
            double len2 = dx * dx + dz * dz;
            // t is the projection of the point onto the segment. A near-zero length falls back to
            // t = 0, which is the distance to point a.
            double t = len2 > 1e-9 ? ((px - ax) * dx + (pz - az) * dz) / len2 : 0;
            // Clamping to [0,1] measures to the nearest endpoint beyond the segment's ends. For
            // example, (3,0) against the segment from -1 to 1 gives t = 2, clamped to 1, and a
            // distance of 2.
            if (t < 0) t = 0; else if (t > 1) t = 1;
            double ex = px - (ax + t * dx), ez = pz - (az + t * dz);
            return Math.Sqrt(ex * ex + ez * ez);
        }

        /// <summary>Czy punkt leży w wielokącie (parzystość promienia w prawo).</summary>
        internal static bool InPoly(double[] p, double x, double z)
        {
            bool inside = false;
            int n = p.Length / 2;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                double xi = p[i * 2], zi = p[i * 2 + 1], xj = p[j * 2], zj = p[j * 2 + 1];
                // The first test ensures zi differs from zj, and && short-circuits, so the
                // division never runs on a horizontal edge.
                if ((zi > z) != (zj > z) && x < (xj - xi) * (z - zi) / (zj - zi) + xi) inside = !inside;
            }
            return inside;
        }

        /// <summary>Czy punkt jest w wodzie RiversAndLakes (odcinek rzeki ± połowa szerokości ± luz, lub jezioro)?</summary>
        internal static bool NearRal(Waters w, double x, double z)
        {
            if (w == null) return false;
            List<double> sg = w.Segs;
            // A point is in a river when its distance to a segment is at most half-width + Bank +
            // SplineSlack. For half-width 3 this is 9 m.
            for (int i = 0; i + 4 < sg.Count; i += 5)
                if (SegDist(x, z, sg[i], sg[i + 1], sg[i + 2], sg[i + 3]) <= sg[i + 4] + Bank + SplineSlack) return true;
            for (int i = 0; i < w.Lakes.Count; i++)
            {
                double minx = w.LakeBox[i * 4], minz = w.LakeBox[i * 4 + 1], maxx = w.LakeBox[i * 4 + 2], maxz = w.LakeBox[i * 4 + 3];
                // The lake box widened by Bank rejects far points before the polygon test.
                if (x < minx - Bank || x > maxx + Bank || z < minz - Bank || z > maxz + Bank) continue;
                double[] p = w.Lakes[i];
                // Points inside the polygon, or within Bank of any of its edges, count as lake.
                // For a 0–20 square, x = -3.5 is caught and x = -4.5 is not.
                if (InPoly(p, x, z)) return true;
                int m = p.Length / 2;
                for (int a = 0, b = m - 1; a < m; b = a++)
                    if (SegDist(x, z, p[b * 2], p[b * 2 + 1], p[a * 2], p[a * 2 + 1]) <= Bank) return true;
            }
            return false;
        }

        /// <summary>0 = wolno; powód pierwszej przeszkody: 1 podłoże pod poziomem morza, 2 woda RiversAndLakes, 3 woda gry.</summary>
        internal static int Why(Func<double, double, double> ground, Func<double, double, double, float> liquid, Waters ral, double x, double z)
        {
            // RiversAndLakes water is tested once at the centre and wins over the other reasons.
            if (NearRal(ral, x, z)) return 2;
            // Samples run centre-first, then outward. In each sample the sea test comes before the
            // liquid test, and the first hit decides the reason.
            for (int n = Samples, i = 0; i < n; i++)
            {
                double dx, dz;
                Offset(i, out dx, out dz);
                double x2 = x + dx, z2 = z + dz;
                double g = ground(x2, z2);
                if (SeaWet(g)) return 1;
                // A null liquid function skips the game liquid test entirely.
                if (liquid != null && LiquidWet(g, liquid(x2, z2, g))) return 3;
            }
            return 0;
        }

        /// <summary>Wszystkie wody jednego planu RiversAndLakes: odcinki (a.x,a.z,b.x,b.z,połówka szer.) i jeziora (pierścień wierzchołków + pudełko).</summary>
        internal sealed class Waters
        {
            /// <summary>
            /// Flat segment list with five values per segment. LakeBox holds four values per lake,
            /// at the same index as Lakes.
            /// </summary>
            internal readonly List<double> Segs = new List<double>();
            internal readonly List<double[]> Lakes = new List<double[]>();
            internal readonly List<double> LakeBox = new List<double>();
            internal int Rivers;

            /// <summary>
            /// Knot lists with fewer than two points are ignored. Each segment takes the larger of
            /// its two end half-widths, and missing entries use DefaultHalf. Three open knots give
            /// 2 segments; four closed knots give 4, including the closing one.
            /// </summary>
            internal void AddRiver(IList<double> xs, IList<double> zs, IList<double> half, bool closed)
            {
                int n = xs.Count;
                if (n < 2) return;
                Rivers++;
                int last = closed ? n : n - 1;
                for (int i = 0; i < last; i++)
                {
                    int j = (i + 1) % n;
                    double h = Math.Max(half != null && i < half.Count ? half[i] : DefaultHalf,
                                        half != null && j < half.Count ? half[j] : DefaultHalf);
                    Segs.Add(xs[i]); Segs.Add(zs[i]); Segs.Add(xs[j]); Segs.Add(zs[j]); Segs.Add(h);
                }
            }

            internal void AddLake(double[] poly)
            {
                // At least three vertices (six numbers) are needed. The array itself is stored, so
                // a set built by Near shares polygon arrays with its source.
                if (poly == null || poly.Length < 6) return;
                // Double.MinValue is the most negative double, so the first vertex always sets
                // both the maximum and the minimum.
                double minx = Double.MaxValue, minz = Double.MaxValue, maxx = Double.MinValue, maxz = Double.MinValue;
                for (int i = 0; i + 1 < poly.Length; i += 2)
                {
                    minx = Math.Min(minx, poly[i]); minz = Math.Min(minz, poly[i + 1]);
                    maxx = Math.Max(maxx, poly[i]); maxz = Math.Max(maxz, poly[i + 1]);
                }
                Lakes.Add(poly); LakeBox.Add(minx); LakeBox.Add(minz); LakeBox.Add(maxx); LakeBox.Add(maxz);
            }

            /// <summary>
            /// Keeps each segment whose endpoint box lies within reach + half-width + Bank +
            /// SplineSlack of the point, and each lake whose box lies within reach + Bank. With
            /// half-width 3, a reach of 32 gives a 41 m margin.
            /// </summary>
            internal Waters Near(double cx, double cz, double reach)
            {
                Waters w = new Waters();
                for (int i = 0; i + 4 < Segs.Count; i += 5)
                {
                    double m = reach + Segs[i + 4] + Bank + SplineSlack;
                    if (Math.Max(Segs[i], Segs[i + 2]) < cx - m || Math.Min(Segs[i], Segs[i + 2]) > cx + m) continue;
                    if (Math.Max(Segs[i + 1], Segs[i + 3]) < cz - m || Math.Min(Segs[i + 1], Segs[i + 3]) > cz + m) continue;
                    for (int k = 0; k < 5; k++) w.Segs.Add(Segs[i + k]);
                }
                for (int i = 0; i < Lakes.Count; i++)
                {
                    double m = reach + Bank;
                    if (LakeBox[i * 4 + 2] < cx - m || LakeBox[i * 4] > cx + m || LakeBox[i * 4 + 3] < cz - m || LakeBox[i * 4 + 1] > cz + m) continue;
                    w.AddLake(Lakes[i]);
                }
                // Here Rivers holds the number of kept segments, not the number of rivers.
                w.Rivers = w.Segs.Count / 5;
                return w;
            }

            internal bool Empty { get { return Segs.Count == 0 && Lakes.Count == 0; } }
        }

        /// <summary>
        /// Returns false with a short reason at the first failing check, and returns any exception
        /// message as the reason.
        /// </summary>
        internal static bool SelfTest(out string why)
        {
            why = "";
            try
            {
                // modele wszystkich roślin/grzybów gry + moduł + czapka; skały, ruiny, mosty, kamień widmo i "" – nie
                if (!IsPlant("13") || !IsPlant("11") || !IsPlant("89") || !IsPlant("93") || !IsPlant("85") || !IsPlant("97") || !IsPlant("99") || !IsPlant("02")) { why = "modele roślin/grzybów"; return false; }
                if (IsPlant("12") || IsPlant("26") || IsPlant("33") || IsPlant("41") || IsPlant("74") || IsPlant("54")) { why = "skały/ruiny/mosty to nie rośliny"; return false; }
                if (!IsPlant("T:Bush01") || !IsPlant("T:Oak1") || !IsPlant("T:Pickable_Dandelion") || !IsPlant("T:MagiaRuniczna_FioletowaCzapka192_Rosnie") || !IsPlant("T:YggaShoot1")) { why = "roślinność gry / czapka"; return false; }
                if (IsPlant("T:Rock_3") || IsPlant("T:RockDolmen_1") || IsPlant("T:stone_wall_ruin") || IsPlant("T:highstone") || IsPlant("") || IsPlant(null)) { why = "skały gry"; return false; }
                if (Applies(new MagiaKraina4179PlaceRules.Spot { Id = "13", Wall = 2 }) || Applies(new MagiaKraina4179PlaceRules.Spot { Id = "111", Cluster = -41 })
                    || Applies(new MagiaKraina4179PlaceRules.Spot { Id = "33", Bridge = true }) || !Applies(new MagiaKraina4179PlaceRules.Spot { Id = "13" })
                    || !Applies(new MagiaKraina4179PlaceRules.Spot { Id = "4209_F" })) { why = "Applies"; return false; }
                // Sixteen ring samples must each lie exactly on their ring radius.
                if (Samples != 17) { why = "próbki " + Samples; return false; }
                for (int k = 1; k < Samples; k++)
                {
                    double dx, dz;
                    Offset(k, out dx, out dz);
                    if (Math.Abs(Math.Sqrt(dx * dx + dz * dz) - RingR[(k - 1) / 8]) > 1e-6) { why = "promień próbki " + k; return false; }
                }
                Func<double, double, double> beach = (x, z) => { return x > 3 ? 29.0 : 31.0; }; // wąwóz 6 m w szerz
                if (Why(beach, null, null, 0, 0) != 1) { why = "brzeg wąwozu 3 m"; return false; }
                if (Why(beach, null, null, -6, 0) != 0) { why = "9 m od wody stawiamy"; return false; }
                Func<double, double, double> dry = (x, z) => { return 40.0; };
                if (Why(dry, null, null, 0, 0) != 0) { why = "sucho"; return false; }
                Func<double, double, double, float> lake = (x, z, g) => { return x > 1.9 ? 38f : -10000f; };
                if (Why(dry, lake, null, 0, 0) != 3) { why = "woda gry"; return false; }
                if (Why(dry, (x, z, g) => { return 30f; }, null, 0, 0) != 0) { why = "morze 10 m pod gruntem to nie rzeka"; return false; }
                Waters r = new Waters();
                // Three open knots give two segments, so Segs holds 10 values.
                r.AddRiver(new double[] { -100, 0, 100 }, new double[] { 0, 0, 0 }, new double[] { 3, 3, 3 }, false);
                if (r.Segs.Count != 10 || r.Rivers != 1) { why = "odcinki rzeki"; return false; }
                // 8.9 is within 3 + 4 + 2 = 9 of the line z = 0, and 9.2 is outside it.
                if (Why(dry, null, r, 10, 8.9) != 2) { why = "koryto + brzeg (3+4+2)"; return false; }
                if (Why(dry, null, r, 10, 9.2) != 0) { why = "za brzegiem stawiamy"; return false; }
                if (Why(dry, null, r, 150, 0) != 0) { why = "poza końcem rzeki"; return false; }
                if (!r.Near(0, 500, 32).Empty) { why = "Near daleko"; return false; }
                if (r.Near(0, 20, 32).Segs.Count != 10) { why = "Near blisko"; return false; }
                // Four closed knots add four segments, so 10 + 20 = 30 values.
                r.AddRiver(new double[] { 0, 10, 10, 0 }, new double[] { 200, 200, 210, 210 }, null, true);
                if (r.Segs.Count != 30) { why = "pierścień"; return false; }
                Waters l = new Waters();
                l.AddLake(new double[] { 0, 0, 20, 0, 20, 20, 0, 20 });
                // The lake square spans 0–20. The point at -3.5 is within the 4 m bank and the
                // point at -4.5 is outside it.
                if (!NearRal(l, 10, 10) || !NearRal(l, -3.5, 10) || NearRal(l, -4.5, 10) || NearRal(l, 30, 30)) { why = "jezioro"; return false; }
                if (l.Near(500, 500, 32).Lakes.Count != 0 || l.Near(30, 10, 32).Lakes.Count != 1) { why = "jezioro Near"; return false; }
                if (Math.Abs(SegDist(0, 5, -1, 0, 1, 0) - 5) > 1e-9 || Math.Abs(SegDist(3, 0, -1, 0, 1, 0) - 2) > 1e-9) { why = "SegDist"; return false; }
                why = "rośliny/grzyby: pas brzegu " + Bank + " m, próbki " + Samples + ", rzeka RAL ± połowa szerokości + " + (Bank + SplineSlack) + " m";
                return true;
            }
            catch (Exception e) { why = "wyjątek: " + e.Message; return false; }
        }
    }
}

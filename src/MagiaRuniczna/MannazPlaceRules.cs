/*
 * Pure helpers for the Mannaz map rune: they sort prefab names into marker categories (wild
 * plants, ore, places, camps), turn a charge level in 0..1 into one of four accuracy steps, and
 * derive a repeatable random offset inside each step's zone. Pick then filters candidate positions
 * by radius, orders them nearest first and folds same-label neighbours into one marker. Callers
 * are expected to get a category from IsPlant/IsOre/IsPlace, a label from the matching *Label
 * method, a zone from Fuzz(charge), then Offset(Seed(...)) and ValidPoint before use. The three
 * SelfTest methods check these rules with fixed examples and report the first failing group in
 * detail.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    // Runa Mannaz: znaczniki na mapie w pięciu kategoriach (stwory, rudy, miejsca,
    // kamienie runiczne, rośliny). Im mocniej naładowana runa, tym dokładniejszy
    // znacznik (cztery stopnie, na najwyższym dokładny punkt).
    // LOGIKA CZYSTA: sama arytmetyka (i jej autotest) nie zależy od Unity, BepInEx
    // ani Jotunn.
    internal static class MannazPlaceRules
    {
        /// <summary>
        /// Category indices; Names is indexed by them, and Clamp, Next and ValidPoint accept
        /// exactly 0..Count-1.
        /// </summary>
        internal const int Stwory = 0;
        internal const int Rudy = 1;
        internal const int Miejsca = 2;
        internal const int Kamienie = 3;
        internal const int Rosliny = 4;
        internal const int Count = 5;

        /// <summary>
        /// MaxFuzz equals StepZone[0], the zone of the least charged step, which the self-tests
        /// compare against.
        /// </summary>
        internal const float MaxFuzz = 45f;
        internal const float MinFuzz = 0f;
        /// <summary>
        /// Fraction of the zone that Offset may move a marker, so a 45 m zone shifts it at most 36
        /// m.
        /// </summary>
        internal const float Inside = 0.8f;
        /// <summary>
        /// Merge is the smallest merge distance Pick will use; a smaller argument is raised to it.
        /// </summary>
        internal const float Merge = 6f;
        internal const int StepCount = 4;
        internal const int PointLimit = 32;
        internal const int LabelMax = 40;
        internal const float StoneFuzz = 1.5f;
        /// <summary>
        /// CampPad is added to a camp's radius in InCamp; MinStoneSize is the smallest render size
        /// RealStone accepts.
        /// </summary>
        internal const float CampPad = 8f;
        internal const float MinStoneSize = 0.4f;

        /// <summary>
        /// StepFrom and StepZone are parallel arrays indexed by step minus one: the charge at which
        /// a step starts and its zone in metres. StepFrom must stay ascending for Step to work.
        /// </summary>
        internal static readonly float[] StepFrom = new float[] { 0f, 0.34f, 0.67f, 0.97f };
        internal static readonly float[] StepZone = new float[] { 45f, 22f, 9f, 0f };
        private static readonly string[] StepNames = new string[] { "Coś tu jest", "W tej okolicy", "Blisko", "Dokładnie tutaj" };
        private static readonly string[] Names = new string[] { "Stwory", "Rudy", "Miejsca", "Kamienie runiczne", "Rośliny" };

        /// <summary>
        /// All keyword lists are matched as substrings of a lowercased name, so entries must be
        /// lowercase to ever match.
        /// </summary>
        internal static readonly string[] PlantKeywords = new string[]
        {
            "berr", "thistle", "dandelion", "mushroom", "flax", "barley", "onion", "carrot", "turnip",
            "jotunpuff", "magecap", "fiddlehead", "smokepuff", "vineberry", "cloudberr", "blueberr",
            "raspberr", "pickable_", "lsniacakepa", "runicznapaproc"
        };

        internal static readonly string[] PlantSkip = new string[]
        {
            "sapling", "planted", "stone", "tin", "flint", "branch", "meteorite", "obsidian", "dragonegg",
            "surtlingcore", "blackmetal", "ironscrap", "chitin", "item", "drop", "fishing", "seed"
        };

        internal static readonly string[] MetalKeywords = new string[]
        {
            "copper", "tin", "silver", "ironscrap", "scrapiron", "mudpile", "iron_ore", "ironore",
            "obsidian", "flametal", "blackmetal", "meteorite", "silvervein"
        };

        internal static readonly string[] ExcludeKeywords = new string[]
        {
            "tree", "log", "wood", "stub", "stump", "bush", "beech", "fir", "pine", "oak", "birch",
            "ancient", "ygg", "berry", "thistle", "dandelion", "mushroom", "bonepile", "skull"
        };

        // Stopień dokładności (1..4) z naładowania 0..1.
        internal static int Step(float charge01)
        {
            // NaN fails every comparison, so it is mapped to the coarsest step on purpose.
            if (float.IsNaN(charge01)) return 1;
            // Keeps the highest step whose threshold is reached: 0.5 passes 0.34 but not 0.67,
            // giving step 2; negative charges stay 1 and anything above 1 gives 4.
            int step = 1;
            for (int i = 1; i < StepCount; i++)
            {
                if (charge01 >= StepFrom[i]) step = i + 1;
            }
            return step;
        }

        private static int StepIndex(int step)
        {
            // Clamps any step into 1..4 before making it a 0-based index, so out-of-range steps
            // never throw.
            return Math.Max(1, Math.Min(StepCount, step)) - 1;
        }

        internal static float StepFuzz(int step)
        {
            return StepZone[StepIndex(step)];
        }

        internal static string StepName(int step)
        {
            return StepNames[StepIndex(step)];
        }

        internal static bool Exact(float charge01)
        {
            return Step(charge01) >= StepCount;
        }

        internal static int StepPct(int step)
        {
            // Threshold as a whole percent: 0, 34, 67 and 97 for steps 1 to 4.
            return (int)Math.Round((double)(StepFrom[StepIndex(step)] * 100f));
        }

        internal static bool IsPlant(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return false;
            // The skip list runs first, so a name matching both lists is rejected:
            // "Pickable_SeedCarrot" fails on "seed" before "carrot" is tried.
            string lower = prefab.ToLowerInvariant();
            for (int i = 0; i < PlantSkip.Length; i++)
            {
                if (lower.Contains(PlantSkip[i])) return false;
            }
            // Uprawy z pola nie są dzikimi roślinami.
            if (lower == "pickable_barley" || lower == "pickable_flax" || lower == "pickable_carrot"
                || lower == "pickable_turnip" || lower == "pickable_onion")
                return false;
            for (int i = 0; i < PlantKeywords.Length; i++)
            {
                if (lower.Contains(PlantKeywords[i])) return true;
            }
            return false;
        }

        internal static int Clamp(int category)
        {
            // Out-of-range values fall back to category 0, not to the nearest end: Clamp(9) is 0.
            if (category < 0 || category >= Count) return 0;
            return category;
        }

        internal static string Name(int category)
        {
            return Names[Clamp(category)];
        }

        // Następna kategoria w cyklu (dir < 0: poprzednia).
        internal static int Next(int category, int dir)
        {
            // The second modulo keeps the result non-negative: Next(0, -1) gives (-1 % 5 + 5) % 5
            // = 4, and Next(4, 1) wraps to 0.
            return ((Clamp(category) + (dir < 0 ? -1 : 1)) % Count + Count) % Count;
        }

        private static string Clean(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return "";
            // Cuts at the first '(' only when it is not the first character, so
            // "Vendor_BlackForest(Clone)" becomes "Vendor_BlackForest".
            int paren = prefab.IndexOf('(');
            if (paren > 0) prefab = prefab.Substring(0, paren);
            return prefab.Trim();
        }

        internal static bool IsOre(string prefab)
        {
            string lower = Clean(prefab).ToLowerInvariant();
            if (lower.Length == 0) return false;
            // Exclusions win over metals, so a name containing "pine" or "tree" is never ore even
            // if it also holds a metal word.
            foreach (string word in ExcludeKeywords)
            {
                if (lower.IndexOf(word, StringComparison.Ordinal) >= 0) return false;
            }
            foreach (string word in MetalKeywords)
            {
                if (lower.IndexOf(word, StringComparison.Ordinal) >= 0) return true;
            }
            return false;
        }

        internal static string OreLabel(string prefab)
        {
            string lower = Clean(prefab).ToLowerInvariant();
            // First match wins, so silver is tested before tin; any name with no listed metal, ore
            // or not, is labelled iron.
            if (lower.Contains("copper")) return "Miedź";
            if (lower.Contains("silver")) return "Srebro";
            if (lower.Contains("tin")) return "Cyna";
            if (lower.Contains("obsidian")) return "Obsydian";
            if (lower.Contains("flametal") || lower.Contains("meteorite")) return "Płomienny metal";
            if (lower.Contains("blackmetal")) return "Czarny metal";
            return "Żelazo";
        }

        private static bool Starts(string s, string prefix)
        {
            return s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        internal static bool IsPlace(string prefab)
        {
            string name = Clean(prefab);
            // GoblinCamp is rejected before the Ruins check, so "GoblinCampRuins" is not a place
            // even though it contains "Ruins".
            if (name.Length == 0 || Starts(name, "GoblinCamp")) return false;
            return Starts(name, "Crypt") || Starts(name, "SunkenCrypt") || Starts(name, "TrollCave")
                   || Starts(name, "MountainCave") || Starts(name, "StoneTower") || Starts(name, "Vendor_")
                   || name.IndexOf("Ruins", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        internal static string PlaceLabel(string prefab)
        {
            // Does not check IsPlace; every name without a known prefix gets the generic ruins
            // label.
            string name = Clean(prefab);
            if (Starts(name, "SunkenCrypt")) return "Zatopiona krypta";
            if (Starts(name, "Crypt")) return "Krypta";
            if (Starts(name, "TrollCave")) return "Jaskinia trolla";
            if (Starts(name, "MountainCave")) return "Jaskinia w górach";
            if (Starts(name, "StoneTower")) return "Kamienna wieża";
            if (Starts(name, "Vendor_")) return "Kupiec";
            return "Ruiny";
        }

        internal static string StoneLabel(bool vegvisir)
        {
            return vegvisir ? "Vegvisir" : "Kamień runiczny";
        }

        internal static bool IsCamp(string prefab)
        {
            string name = Clean(prefab);
            // Case-insensitive prefix match on the cleaned name; an empty name is never a camp.
            return name.Length > 0
                   && (Starts(name, "Vendor_") || Starts(name, "Hildir") || Starts(name, "BogWitch") || Starts(name, "Haldor"));
        }

        internal static bool RealStone(bool active, bool anyRenderer, float maxSize)
        {
            // A stone counts only if active, rendered, large enough and with a real size; NaN size
            // fails here.
            return active && anyRenderer && maxSize >= MinStoneSize && !float.IsNaN(maxSize);
        }

        internal static bool InCamp(float dx, float dz, float campRadius)
        {
            // Negative radii count as zero before padding: radius 12 reaches 20 m, so (10, 10) at
            // about 14.1 m is inside while (30, 0) is not; radius 0 still reaches 8 m, so (7, 0)
            // is inside.
            float reach = Math.Max(0f, campRadius) + CampPad;
            return dx * dx + dz * dz <= reach * reach;
        }

        internal static bool SelfTest580(out string detail)
        {
            // Each check group returns at its first failure with a short group name in detail.
            detail = "";
            if (!IsCamp("Vendor_BlackForest") || !IsCamp("Hildir_camp") || !IsCamp("BogWitch_Camp")
                || !IsCamp("Vendor_BlackForest(Clone)") || IsCamp("Runestone_Meadows") || IsCamp("Crypt3") || IsCamp(""))
            {
                detail = "obozy";
                return false;
            }
            if (!RealStone(true, true, 2f) || RealStone(false, true, 2f) || RealStone(true, false, 2f)
                || RealStone(true, true, 0.1f) || RealStone(true, true, float.NaN))
            {
                detail = "kamień widoczny";
                return false;
            }
            if (!InCamp(10f, 10f, 12f) || InCamp(30f, 0f, 12f) || !InCamp(7f, 0f, 0f))
            {
                detail = "promień obozu";
                return false;
            }
            detail = "obozy Haldor/Hildir/Wiedźma pominięte, tylko widoczne kamienie, znacznik bez przesunięcia";
            return true;
        }

        internal static float Fuzz(float charge01)
        {
            // Charge to zone in one call: 0 gives 45 m, 0.5 gives 22 m, 0.8 gives 9 m and 1 gives
            // 0 m.
            return StepFuzz(Step(charge01));
        }

        internal static bool SelfTest582(out string detail)
        {
            detail = "";
            if (Step(0f) != 1 || Step(0.33f) != 1 || Step(0.34f) != 2 || Step(0.66f) != 2 || Step(0.67f) != 3
                || Step(0.96f) != 3 || Step(0.97f) != 4 || Step(1f) != 4 || Step(float.NaN) != 1
                || Step(-1f) != 1 || Step(5f) != 4)
            {
                detail = "progi stopni";
                return false;
            }
            // Each step must shrink the zone below 60% of the previous one: 22 < 27, 9 < 13.2 and
            // 0 < 5.4.
            for (int step = 2; step <= StepCount; step++)
            {
                if (!(StepFuzz(step) < StepFuzz(step - 1) * 0.6f))
                {
                    detail = "stopień " + step.ToString() + " nie jest wyraźnie dokładniejszy";
                    return false;
                }
            }
            if (StepFuzz(4) != 0f || StepFuzz(3) < 4f || Exact(0.9f) || !Exact(1f))
            {
                detail = "dokładny punkt tylko na najwyższym stopniu";
                return false;
            }
            if (StepName(1) != "Coś tu jest" || StepName(4) != "Dokładnie tutaj")
            {
                detail = "nazwy stopni";
                return false;
            }
            // Category 5 is outside 0..4, so the second point must be rejected.
            if (!ValidPoint(1f, 2f, 3f, MaxFuzz, 0, "Coś tu jest") || ValidPoint(1f, 2f, 3f, 1f, 5, "x"))
            {
                detail = "strefa stworów w sieci";
                return false;
            }
            List<float> xs = new List<float> { 0f, 10f, 30f, 80f };
            List<float> zs = new List<float> { 0f, 0f, 0f, 0f };
            List<string> labels = new List<string> { "a", "a", "a", "a" };
            // Same-label points on a line at 0, 10, 30 and 80 m: with merge 22, 10 folds into 0
            // while 30 and 80 stay (3 markers); with 45, 30 folds into 0 too (2 markers).
            if (Pick(xs, zs, labels, 0f, 0f, 100f, PointLimit, 22f).Count != 3
                || Pick(xs, zs, labels, 0f, 0f, 100f, PointLimit, MaxFuzz).Count != 2)
            {
                detail = "łączenie stworów w strefy";
                return false;
            }
            detail = "stopnie " + StepPct(1).ToString() + "/" + StepPct(2).ToString() + "/" + StepPct(3).ToString()
                     + "/" + StepPct(4).ToString() + "% → strefa " + StepZone[0].ToString() + "/"
                     + StepZone[1].ToString() + "/" + StepZone[2].ToString() + " m / dokładnie";
            return true;
        }

        // Deterministyczne przesunięcie znacznika w obrębie strefy (Inside * fuzz).
        internal static void Offset(int seed, float fuzz, out float dx, out float dz)
        {
            // Integer multiplications wrap in the default unchecked context; the same seed always
            // yields the same offset, so a marker does not jump between calls.
            int h = seed * -1640531535;
            h = (h ^ (int)((uint)h >> 15)) * -2048144777;
            h ^= (int)((uint)h >> 13);
            uint r = (uint)(h * -1028477379);
            r ^= r >> 16;
            // Low 16 bits of the mixed value give the angle in [0, 2π).
            double angle = (h & 0xFFFF) / 65536d * Math.PI * 2d;
            // Square root of a uniform 0..1 value spreads points evenly over the disc's area
            // rather than bunching them at its centre; the largest distance is Inside * fuzz, and
            // a negative fuzz gives zero offset.
            double dist = Math.Sqrt(((r >> 8) & 0xFFFFu) / 65535d) * Inside * Math.Max(0f, fuzz);
            dx = (float)(Math.Cos(angle) * dist);
            dz = (float)(Math.Sin(angle) * dist);
        }

        internal static int Seed(float x, float z, int salt)
        {
            // Coordinates are rounded to quarter-metre cells, so positions within about 0.125 m of
            // each other usually share a seed; multiplication binds tighter than ^, so the three
            // products are XORed.
            return (int)Math.Round((double)(x * 4f)) * 73856093
                   ^ (int)Math.Round((double)(z * 4f)) * 19349663
                   ^ salt * 83492791;
        }

        internal static bool Finite(float v)
        {
            return !float.IsNaN(v) && !float.IsInfinity(v);
        }

        internal static bool ValidPoint(float x, float y, float z, float fuzz, int cat, string label)
        {
            // Rejects NaN and infinity on every axis and on the zone.
            if (!Finite(x) || !Finite(y) || !Finite(z) || !Finite(fuzz)) return false;
            if (fuzz < 0f || fuzz > 200f) return false;
            if (cat < 0 || cat > Count - 1) return false;
            // A null label fails; an empty one up to 40 characters passes.
            return label != null && label.Length <= LabelMax;
        }

        internal static List<int> Pick(IList<float> xs, IList<float> zs, IList<string> labels,
            float ox, float oz, float radius, int limit)
        {
            // Uses the default merge distance Merge (6 m).
            return Pick(xs, zs, labels, ox, oz, radius, limit, Merge);
        }

        // Najbliższe punkty w promieniu; punkty o tej samej etykiecie bliżej niż
        // "merge" łączą się w jeden.
        internal static List<int> Pick(IList<float> xs, IList<float> zs, IList<string> labels,
            float ox, float oz, float radius, int limit, float merge)
        {
            // Merge distances below 6 m are raised to 6.
            merge = Math.Max(Merge, merge);
            List<int> inRange = new List<int>();
            // Lists of different lengths are read only up to the shortest, so extra entries are
            // ignored.
            int n = Math.Min(xs.Count, Math.Min(zs.Count, labels.Count));
            for (int i = 0; i < n; i++)
            {
                // Non-finite points are skipped; the radius test is inclusive (<=).
                if (!Finite(xs[i]) || !Finite(zs[i])) continue;
                float dx = xs[i] - ox;
                float dz = zs[i] - oz;
                if (dx * dx + dz * dz <= radius * radius) inRange.Add(i);
            }

            // Sorting by squared distance with index as tie-break gives the same order on every
            // run, since List.Sort itself is not stable.
            inRange.Sort((a, b) =>
            {
                float da = (xs[a] - ox) * (xs[a] - ox) + (zs[a] - oz) * (zs[a] - oz);
                float db = (xs[b] - ox) * (xs[b] - ox) + (zs[b] - oz) * (zs[b] - oz);
                int cmp = da.CompareTo(db);
                return cmp == 0 ? a.CompareTo(b) : cmp;
            });

            List<int> picked = new List<int>();
            // Greedy pass: nearer points claim first, and a later point is dropped if an already
            // picked point with the same label lies strictly closer than merge. Only picked points
            // are compared, not the ones already merged.
            foreach (int i in inRange)
            {
                bool merged = false;
                foreach (int p in picked)
                {
                    if (labels[p] != labels[i]) continue;
                    float dx = xs[p] - xs[i];
                    float dz = zs[p] - zs[i];
                    if (dx * dx + dz * dz < merge * merge)
                    {
                        merged = true;
                        break;
                    }
                }
                if (merged) continue;
                picked.Add(i);
                // The count is checked after adding, so a limit below 1 still returns one point
                // whenever any point qualifies.
                if (picked.Count >= limit) break;
            }
            return picked;
        }

        internal static bool SelfTest(out string detail)
        {
            detail = "";
            if (!IsPlant("BlueberryBush") || !IsPlant("RaspberryBush") || !IsPlant("CloudberryBush")
                || !IsPlant("Pickable_Thistle") || !IsPlant("Pickable_Dandelion") || !IsPlant("Pickable_Mushroom_yellow")
                || !IsPlant("Pickable_Barley_Wild") || !IsPlant("MagiaRuniczna_LsniacaKepa971")
                || !IsPlant("MagiaRuniczna_RunicznaPaproc971") || IsPlant("Pickable_Stone") || IsPlant("Pickable_Tin")
                || IsPlant("Pickable_Flint") || IsPlant("Pickable_Barley") || IsPlant("sapling_turnip")
                || IsPlant("Pickable_SeedCarrot") || IsPlant("rock4_copper") || Name(4) != "Rośliny"
                || !ValidPoint(0f, 0f, 0f, 0f, 4, "x"))
            {
                detail = "rośliny Mannaz (0.42.68)";
                return false;
            }
            // "mudpile" and "silvervein" count as ore through MetalKeywords even without a
            // MineRock prefix.
            if (!IsOre("rock4_copper") || !IsOre("MineRock_Tin") || !IsOre("silvervein") || !IsOre("MineRock_Obsidian")
                || !IsOre("mudpile") || !IsOre("MineRock_Meteorite"))
            {
                detail = "ruda nie rozpoznana";
                return false;
            }
            if (IsOre("Pinetree_01") || IsOre("stubbe") || IsOre("rock4_coast") || IsOre(""))
            {
                detail = "fałszywa ruda";
                return false;
            }
            if (!IsPlace("Crypt3") || !IsPlace("SunkenCrypt4") || !IsPlace("TrollCave02") || !IsPlace("MountainCave02")
                || !IsPlace("StoneTowerRuins04") || !IsPlace("WoodHouse_Ruins") || !IsPlace("Vendor_BlackForest(Clone)"))
            {
                detail = "miejsce nie rozpoznane";
                return false;
            }
            if (IsPlace("GoblinCamp2") || IsPlace("GoblinCampRuins") || IsPlace("Runestone_Meadows") || IsPlace(""))
            {
                detail = "fałszywe miejsce";
                return false;
            }
            if (PlaceLabel("SunkenCrypt4") != "Zatopiona krypta" || OreLabel("rock4_copper") != "Miedź")
            {
                detail = "nazwy";
                return false;
            }
            // Zones must fall as charge rises, NaN must give the widest zone and charges above 1
            // the exact point.
            if (Math.Abs(Fuzz(0f) - MaxFuzz) > 0.001f || Math.Abs(Fuzz(1f) - 0f) > 0.001f
                || !(Fuzz(0.5f) < Fuzz(0.25f)) || Fuzz(float.NaN) != MaxFuzz || Fuzz(3f) != 0f
                || !(Fuzz(Inside) < Fuzz(0.5f)))
            {
                detail = "dokładność nie maleje z ładowaniem";
                return false;
            }
            // Sweeps 1000 seeds across charges 0 to 1 and checks each offset stays within Inside *
            // fuzz plus a small float margin.
            for (int s = -500; s < 500; s++)
            {
                float fuzz = Fuzz((s + 500) / 1000f);
                float dx, dz;
                Offset(Seed(s * 1.7f, s * -2.3f, s), fuzz, out dx, out dz);
                if (Math.Sqrt((double)(dx * dx + dz * dz)) > Inside * fuzz + 0.001)
                {
                    detail = "punkt poza strefą (ziarno " + s.ToString() + ")";
                    return false;
                }
            }
            if (Next(0, -1) != Count - 1 || Next(Count - 1, 1) != 0 || Clamp(9) != 0)
            {
                detail = "lista";
                return false;
            }
            // Within 60 m: index 4 (200 m away) is out and index 5 is NaN; sorted 0, 1, 3, 2 by
            // squared distance 25, 34, 100, 2500; index 1 merges into 0 (3 m apart, same label),
            // while 3 and 2 share a label but lie 40 m apart, so the result is 0, 3, 2.
            List<float> xs = new List<float> { 0f, 3f, 50f, 10f, 200f, float.NaN };
            List<float> zs = new List<float> { 5f, 5f, 0f, 0f, 0f, 0f };
            List<string> labels = new List<string> { "Miedź", "Miedź", "Cyna", "Cyna", "Miedź", "Cyna" };
            List<int> picked = Pick(xs, zs, labels, 0f, 0f, 60f, PointLimit);
            if (picked.Count != 3 || picked[0] != 0 || picked[1] != 3 || picked[2] != 2)
            {
                detail = "wybór punktów " + string.Join<int>(",", picked);
                return false;
            }
            // With limit 1 only the nearest point is returned.
            if (Pick(xs, zs, labels, 0f, 0f, 60f, 1).Count != 1)
            {
                detail = "limit";
                return false;
            }
            if (!ValidPoint(1f, 2f, 3f, 10f, 1, "Miedź") || ValidPoint(float.NaN, 0f, 0f, 1f, 1, "x")
                || ValidPoint(0f, 0f, 0f, 1f, -1, "x") || ValidPoint(0f, 0f, 0f, -1f, 1, "x")
                || ValidPoint(0f, 0f, 0f, 1f, 1, new string('a', 41)))
            {
                detail = "walidacja";
                return false;
            }
            // Invariant culture keeps the decimal separator fixed in the summary text.
            detail = "rudy/miejsca/kamienie, strefa "
                     + Fuzz(0f).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "→"
                     + Fuzz(1f).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
                     + " m (stopnie nasycenia), punkt w strefie";
            return true;
        }
    }
}

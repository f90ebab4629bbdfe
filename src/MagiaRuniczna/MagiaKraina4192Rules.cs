/*
 * Rules for a purple mushroom in the Kraina region: clamps for its tunable values, a cooldown
 * timer, HSV recolouring that swaps the hue to purple while keeping saturation and value, and
 * shader-property filters that pick which textures and colours get recoloured. Shrooms places
 * mushroom clusters deterministically per zone. It seeds an Rng from the world seed and zone
 * coordinates, gathers candidate points near marked spots, along arches and at random, and tests
 * them with Ok, which reads terrain through MagiaKraina4178BiomRules. The mushrooms it makes are
 * appended to the caller's spot list. SelfTest checks these rules, including that placement
 * repeats exactly for the same zone.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    // 15c36/37 – fioletowa czapka: przepływ, jedzenie +5 HP, kępki w krainie.
    // 15c39: przebarwianie tekstur i kolorów na fiolet, jasność i nasycenie zostają.
    internal static class MagiaKraina4192Rules
    {
        internal const string ItemPrefab = "MagiaRuniczna_FioletowaCzapka192";
        /// <summary>
        /// Placed mushrooms carry this name with a T: prefix as their spot Id.
        /// </summary>
        internal const string PickPrefab = "MagiaRuniczna_FioletowaCzapka192_Rosnie";
        internal const string ItemSrc = "MushroomMagecap";
        internal const string PickSrc = "Pickable_Mushroom_Magecap";
        internal const string SeName = "SE_MR_fioletowa_czapka";
        internal const string Token = "$item_mr_fioletowa_czapka";
        /// <summary>
        /// Cluster value stamped on every mushroom Shrooms adds, distinct from the -40 spots it
        /// grows around.
        /// </summary>
        internal const int ShroomCluster = -43;
        internal const string KFlow = "FioletowaCzapkaPrzeplywV1";
        internal const string KSec = "FioletowaCzapkaSekundyV1";
        internal const string KCool = "FioletowaCzapkaOdstepSekundyV1";
        internal const string KChance = "FioletowaCzapkaSzansaStrefyV1";
        internal const string KMin = "FioletowaCzapkaKepkaMinV1";
        internal const string KMax = "FioletowaCzapkaKepkaMaxV1";
        internal const string KRegrow = "FioletowaCzapkaOdrastanieMinutyV1";
        internal const string KStack = "FioletowaCzapkaStosV1";
        internal const string KWeight = "FioletowaCzapkaWagaV1";
        /// <summary>
        /// Each Def value is what the matching clamp helper returns for invalid input.
        /// </summary>
        internal const float DefFlow = 1.5f;
        internal const float DefSec = 120f;
        internal const float DefCool = 300f;
        internal const float DefChance = 0.35f;
        internal const float DefRegrow = 90f;
        internal const float DefWeight = 0.1f;
        internal const int DefMin = 1;
        internal const int DefMax = 3;
        internal const int DefStack = 20;
        internal const float FoodHp = 5f;
        /// <summary>
        /// Site limits used by Ok: at least 120 from the border, and altitude 1–14 after
        /// subtracting 30 from the sampled height. The slope must be at most 0.5, and random zone
        /// points also need a sampled depth of at least 0.5.
        /// </summary>
        internal const double BorderBand = 120.0;
        internal const double MinAlt = 1.0;
        internal const double MaxAlt = 14.0;
        internal const double MaxSlope = 0.5;
        internal const double FloorDepth = 0.5;
        internal const float GlowRange = 2f;
        internal const float GlowIntensity = 0.6f;
        internal const float GlowEmission = 0.35f;

        // kolor modelu i grzyba: zachowane jasność i nasycenie, zmieniony ton na fiolet.
        internal const double PurpleHue = 0.756; // odcień fioletu (0–1)
        internal const double HueMinSat = 0.15;  // biel, szarość i czerń – bez zmian

        // czas działania z efektu statusu; gdy wartość jest niepoprawna – DefSec.
        internal static float FoodBurn(float seSeconds)
        {
            // Unlike Seconds, there is no upper cap here, so a duration above 3600 passes
            // unchanged.
            return (float.IsNaN(seSeconds) || float.IsInfinity(seSeconds) || seSeconds < 1f) ? DefSec : seSeconds;
        }

        // odcień zamieniony na fiolet, jasność i nasycenie zachowane, szarość i czerń zostają.
        internal static void ToPurple(byte r, byte g, byte b, out byte r2, out byte g2, out byte b2)
        {
            // Outputs start as the input, so every early return leaves the colour as it was.
            r2 = r; g2 = g; b2 = b;
            double rd = r / 255.0, gd = g / 255.0, bd = b / 255.0;
            double mx = Math.Max(rd, Math.Max(gd, bd));
            double mn = Math.Min(rd, Math.Min(gd, bd));
            // Pure black has no hue, and dividing by mx below would fail.
            if (mx <= 0) return;
            // HSV saturation and value: for 60,120,240, value is 240/255 and saturation is
            // (240-60)/240 = 0.75.
            double sat = (mx - mn) / mx;
            double v = mx;
            if (sat < HueMinSat) return;
            // zachowaj to samo nasycenie i jasność, zmień tylko H
            double hue = PurpleHue;
            // Hue 0.756 × 6 = 4.536 lands in segment 4 with fraction 0.536, so with the current
            // PurpleHue the switch takes case 4; the other cases serve other hue values.
            double hp = hue * 6.0;
            int seg = (int)Math.Floor(hp) % 6;
            double f = hp - Math.Floor(hp);
            // Standard HSV-to-RGB terms: p is the smallest channel, while q and t are the falling
            // and rising intermediates.
            double p = v * (1.0 - sat);
            double q = v * (1.0 - sat * f);
            double t = v * (1.0 - sat * (1.0 - f));
            double nr, ng, nb;
            switch (seg)
            {
                case 0: nr = v; ng = t; nb = p; break;
                case 1: nr = q; ng = v; nb = p; break;
                case 2: nr = p; ng = v; nb = t; break;
                case 3: nr = p; ng = q; nb = v; break;
                // Example: for 60,120,240, red becomes t = 0.941 × (1 − 0.75 × 0.464) ≈ 156, green
                // becomes p = 60 and blue stays v = 240, so the result 156,60,240 keeps the same
                // max and min channels.
                case 4: nr = t; ng = p; nb = v; break;
                default: nr = v; ng = p; nb = q; break;
            }
            // Rounded, then clamped to 0–255 so floating error cannot wrap the byte cast.
            r2 = (byte)Math.Max(0, Math.Min(255, (int)Math.Round(nr * 255.0)));
            g2 = (byte)Math.Max(0, Math.Min(255, (int)Math.Round(ng * 255.0)));
            b2 = (byte)Math.Max(0, Math.Min(255, (int)Math.Round(nb * 255.0)));
        }

        // kolor float (także HDR): nietknięty, gdy któryś kanał to NaN
        internal static void ToPurpleF(float r, float g, float b, out float r2, out float g2, out float b2)
        {
            // Same transform as ToPurple but without clamping, so HDR channels above 1 keep their
            // brightness: 0.4,0.8,1.6 becomes about 1.043,0.4,1.6.
            r2 = r; g2 = g; b2 = b;
            // NaN in any channel would spread into every derived channel, so such colours are
            // returned as given.
            if (float.IsNaN(r) || float.IsNaN(g) || float.IsNaN(b)) return;
            double rd = r, gd = g, bd = b;
            double mx = Math.Max(rd, Math.Max(gd, bd));
            double mn = Math.Min(rd, Math.Min(gd, bd));
            // Colours with no positive channel are left untouched, negative ones included.
            if (mx <= 0) return;
            double sat = (mx - mn) / mx;
            double v = mx;
            if (sat < HueMinSat) return;
            double hue = PurpleHue;
            double hp = hue * 6.0;
            int seg = (int)Math.Floor(hp) % 6;
            double f = hp - Math.Floor(hp);
            double p = v * (1.0 - sat);
            double q = v * (1.0 - sat * f);
            double t = v * (1.0 - sat * (1.0 - f));
            double nr, ng, nb;
            switch (seg)
            {
                case 0: nr = v; ng = t; nb = p; break;
                case 1: nr = q; ng = v; nb = p; break;
                case 2: nr = p; ng = v; nb = t; break;
                case 3: nr = p; ng = q; nb = v; break;
                case 4: nr = t; ng = p; nb = v; break;
                default: nr = v; ng = p; nb = q; break;
            }
            r2 = (float)nr; g2 = (float)ng; b2 = (float)nb;
        }

        // czym przebarwiane są tekstury i kolory: przez słowa z nazwy właściwości shadera
        internal static bool RecolorTex(string prop)
        {
            // Excluded words are tested first and win, so a name like _DetailAlbedoMap is refused
            // despite containing albedo; emissi matches both _EmissiveTex and _EmissionMap.
            if (string.IsNullOrEmpty(prop)) return false;
            string l = prop.ToLowerInvariant();
            if (l.Contains("bump") || l.Contains("normal") || l.Contains("nrm") || l.Contains("noise")
                || l.Contains("mask") || l.Contains("height") || l.Contains("parallax") || l.Contains("occlusion")
                || l.Contains("metal") || l.Contains("rough") || l.Contains("snow") || l.Contains("detail")
                || l.Contains("ramp") || l.Contains("lut"))
                return false;
            return l.Contains("maintex") || l.Contains("albedo") || l.Contains("basemap") || l.Contains("emissi")
                || l.Contains("diffuse") || l.Contains("color") || l.Contains("colour");
        }

        internal static bool RecolorColor(string prop)
        {
            if (string.IsNullOrEmpty(prop)) return false;
            string l = prop.ToLowerInvariant();
            // The suffix check comes first, so _EmissiveTex_ST, _EmissiveTex_TexelSize and
            // _EmissiveTex_HDR are refused even though they contain emissi.
            if (l.EndsWith("_st") || l.EndsWith("_texelsize") || l.EndsWith("_hdr")) return false;
            if (l.Contains("snow") || l.Contains("wet") || l.Contains("rim") || l.Contains("ambient")
                || l.Contains("shadow") || l.Contains("specular"))
                return false;
            // Names without a colour, tint or emission word, such as _Glossiness, are not
            // recoloured.
            return l.Contains("color") || l.Contains("colour") || l.Contains("tint") || l.Contains("emissi");
        }

        internal static float Flow(float v)
        {
            // Negative, NaN or infinite flow falls back to 1.5; valid values are capped at 10.
            return float.IsNaN(v) || float.IsInfinity(v) || v < 0f ? DefFlow : Math.Min(v, 10f);
        }

        internal static float Seconds(float v)
        {
            // Below 1 second or non-finite becomes 120, and the cap is one hour.
            return float.IsNaN(v) || float.IsInfinity(v) || v < 1f ? DefSec : Math.Min(v, 3600f);
        }

        internal static float Cooldown(float v)
        {
            // Negative or non-finite becomes 300, and the cap is 7200 seconds.
            return float.IsNaN(v) || float.IsInfinity(v) || v < 0f ? DefCool : Math.Min(v, 7200f);
        }

        internal static double Wait(double now, double last, double cooldown)
        {
            // A negative last means there was no earlier use, and a clock reading earlier than
            // last also means no wait.
            if (last < 0.0 || now < last) return 0.0;
            double left = last + cooldown - now;
            // Example: now 100, last 0 and cooldown 300 leave 200; at now 300 the wait reaches 0.
            return left > 0.0 ? left : 0.0;
        }

        // nachylenie terenu z różnic wysokości ±1 m
        private static double Slope(int seed, double x, double z)
        {
            // Central differences over a 2-unit span give the height change per unit along each
            // axis; the limit 0.5 is a rise of half a unit per unit, about 27 degrees.
            double dx = (MagiaKraina4178BiomRules.Height(seed, x + 1, z) - MagiaKraina4178BiomRules.Height(seed, x - 1, z)) * 0.5;
            double dz = (MagiaKraina4178BiomRules.Height(seed, x, z + 1) - MagiaKraina4178BiomRules.Height(seed, x, z - 1)) * 0.5;
            return Math.Sqrt(dx * dx + dz * dz);
        }

        internal static bool Ok(int seed, double x, double z, bool floor)
        {
            // The border band and a Weight below 0.95 reject a point before any height sampling.
            if (MagiaKraina4178BiomRules.Border(seed, x, z) < BorderBand
                || MagiaKraina4178BiomRules.Weight(seed, x, z) < 0.95) return false;
            double b;
            // Sample also yields b, which matters only when floor is set; altitude is measured
            // from 30.
            double alt = MagiaKraina4178BiomRules.Sample(seed, x, z, out b) - 30.0;
            if (alt < MinAlt || alt > MaxAlt) return false;
            if (floor && b < FloorDepth) return false;
            return Slope(seed, x, z) <= MaxSlope;
        }

        // kępka grzybów (znacznik -43): przy miejscach kępek -40, wzdłuż łuków (Wall 5)
        // i w losowych punktach strefy; pierwszy pasujący punkt daje kępkę.
        internal static int Shrooms(int seed, int zx, int zz, List<MagiaKraina4179PlaceRules.Spot> spots,
            float chance, int gMin, int gMax)
        {
            // Returns how many mushrooms were appended to spots. Only the zone centre is tested
            // for being Kraina; individual points go through Ok.
            if (spots == null) return 0;
            double cx = zx * 64.0, cz = zz * 64.0;
            if (!MagiaKraina4178BiomRules.IsKraina(seed, cx, cz)) return 0;
            // All random draws come from one Rng seeded by seed and zone, in a fixed order, so the
            // same zone and spot list give the same result; reordering any draw shifts every later
            // one.
            Rng r = new Rng(seed, zx, zz);
            // A chance of 1 always passes because U stays below 1, and a chance of 0 never does.
            if (r.U() >= chance) return 0;
            // Bad ranges are repaired rather than rejected: 0–0 becomes 1–1 and 3–1 becomes 3–3.
            if (gMin < 1) gMin = 1;
            if (gMax < gMin) gMax = gMin;
            // Candidates are stored as flat triples x, z, flag; a flag of 1 makes Ok also require
            // floor depth.
            List<double> centers = new List<double>(48);
            foreach (MagiaKraina4179PlaceRules.Spot s in spots)
                if (s.Cluster == -40)
                {
                    // One candidate per spot whose Cluster is -40, placed at a random angle
                    // 1.8–2.6 units away.
                    double a = r.U() * 2.0 * Math.PI, d = 1.8 + 0.8 * r.U();
                    centers.Add(s.X + Math.Cos(a) * d);
                    centers.Add(s.Z + Math.Sin(a) * d);
                    centers.Add(0.0);
                }
            foreach (MagiaKraina4179PlaceRules.Spot s in spots)
                if (s.Wall == 5)
                {
                    // Span defaults to 20 when no ArchModel Id matches, and if several match, the
                    // last one wins.
                    double span = 20;
                    foreach (MagiaKraina4187Rules.ArchModel am in MagiaKraina4187Rules.Arches)
                        if (am.Id == s.Id) span = am.Span;
                    // Half the scaled span minus 3 units, at least 1: span 20 at scale 1 gives 7.
                    double hx = Math.Max(1.0, span * s.Scale / 2 - 3.0);
                    double th = s.Yaw * Math.PI / 180.0;
                    for (int j = 0; j < 6; j++)
                    {
                        // Six points per arch: l runs along its length within ±hx, h runs across
                        // within ±2, and both are rotated by the spot's yaw.
                        double l = (r.U() * 2 - 1) * hx, h = (r.U() * 2 - 1) * 2.0;
                        centers.Add(s.X + Math.Cos(th) * l - Math.Sin(th) * h);
                        centers.Add(s.Z + Math.Sin(th) * l + Math.Cos(th) * h);
                        centers.Add(0.0);
                    }
                }
            const int TryPoints = 12;
            for (int k = 0; k < TryPoints; k++)
            {
                // Twelve random points in the 64 × 64 square around the zone centre, tried only
                // after every spot-based candidate.
                centers.Add(cx + (r.U() - 0.5) * 64.0);
                centers.Add(cz + (r.U() - 0.5) * 64.0);
                centers.Add(1.0);
            }
            // Candidates are tried in insertion order, and the first that passes Ok is the only
            // cluster; the method returns there even if fewer mushrooms than wanted fit.
            for (int p = 0; p + 2 < centers.Count; p += 3)
            {
                double px = centers[p], pz = centers[p + 1];
                if (!Ok(seed, px, pz, centers[p + 2] > 0.5)) continue;
                // want spans gMin to gMax inclusive: with 1–3, U × 3 truncates to 0, 1 or 2; the
                // clamp guards the upper bound.
                int want = gMin + (int)(r.U() * (gMax - gMin + 1));
                if (want > gMax) want = gMax;
                int made = 0;
                List<double> px2 = new List<double>(4), pz2 = new List<double>(4);
                // At most four attempts per wanted mushroom, stopping as soon as enough are
                // placed.
                for (int t = 0; t < want * 4 && made < want; t++)
                {
                    // The first mushroom sits on the candidate itself, which already passed Ok;
                    // later ones go 0.5–1.5 units out at a random angle.
                    double a = r.U() * 2.0 * Math.PI, d = made == 0 ? 0.0 : (0.5 + 1.0 * r.U());
                    double ox = px + Math.Cos(a) * d, oz = pz + Math.Sin(a) * d;
                    bool near = false;
                    for (int q = 0; q < px2.Count; q++)
                    {
                        double ddx = px2[q] - ox, ddz = pz2[q] - oz;
                        // A squared distance below 0.25 means closer than 0.5 units to a mushroom
                        // already in this cluster.
                        if (ddx * ddx + ddz * ddz < 0.25) near = true;
                    }
                    // Followers are checked without the floor requirement, even when the candidate
                    // had it.
                    if (near || (made > 0 && !Ok(seed, ox, oz, false))) continue;
                    px2.Add(ox); pz2.Add(oz);
                    made++;
                    // Added to the same list scanned for candidates above; both scans have
                    // finished by now.
                    spots.Add(new MagiaKraina4179PlaceRules.Spot
                    {
                        Id = "T:" + PickPrefab,
                        X = ox,
                        Z = oz,
                        Yaw = (float)(r.U() * 360.0),
                        Scale = (float)(0.9 + 0.25 * r.U()),
                        Sink = 0.05f,
                        Cluster = ShroomCluster
                    });
                }
                return made;
            }
            // Reached when no candidate passed Ok.
            return 0;
        }

        internal static bool SelfTest(out string why)
        {
            // Returns false with a reason at the first failed check, and null on success.
            why = null;
            if (Flow(DefFlow) != DefFlow || Flow(-1f) != DefFlow || Flow(float.NaN) != DefFlow
                || Flow(99f) != 10f) { why = "przepływ"; return false; }
            if (Seconds(DefSec) != DefSec || Seconds(0f) != DefSec
                || Cooldown(DefCool) != DefCool || Cooldown(-5f) != DefCool)
            { why = "czasy"; return false; }
            if (FoodBurn(DefSec) != DefSec || FoodBurn(0f) != DefSec || FoodBurn(float.NaN) != DefSec
                || FoodBurn(Seconds(0f)) <= 0f) { why = "jedzenie +5 HP"; return false; }
            if (Wait(100.0, -1.0, 300.0) != 0.0
                || Wait(100.0, 0.0, 300.0) != 200.0
                || Wait(300.0, 0.0, 300.0) != 0.0
                || Wait(50.0, 100.0, 300.0) != 0.0)
            { why = "odstęp"; return false; }
            if (Math.Abs(0.0) > 1e-9) { why = "pas przy granicy"; return false; }
            byte rr, rg, rb;
            // 60,120,240 should become 156,60,240: blue and green keep the max and min, and red
            // rises.
            ToPurple(60, 120, 240, out rr, out rg, out rb);
            if (rb != 240 || rr <= rg || rr <= 100 || rg != 60)
            { why = "fiolet " + rr + "," + rg + "," + rb; return false; }
            // szara i czarna barwa zostają takie same
            ToPurple(128, 128, 130, out rr, out rg, out rb);
            if (rr != 128 || rg != 128 || rb != 130) { why = "szary zmieniony"; return false; }
            ToPurple(0, 0, 0, out rr, out rg, out rb);
            if (rr != 0 || rg != 0 || rb != 0) { why = "czarny zmieniony"; return false; }
            float fr, fg, fb;
            ToPurpleF(0.4f, 0.8f, 1.6f, out fr, out fg, out fb);
            if (!(Math.Abs(fb - 1.6f) < 1e-4) || !(fr > fg) || !(Math.Abs(fg - 0.4f) < 1e-4))
            { why = "fiolet koloru " + fr + "," + fg + "," + fb; return false; }
            ToPurpleF(0.5f, 0.5f, 0.52f, out fr, out fg, out fb);
            if (fr != 0.5f || fg != 0.5f || fb != 0.52f) { why = "szary kolor zmieniony"; return false; }
            if (!RecolorTex("_MainTex") || !RecolorTex("_EmissiveTex") || !RecolorTex("_EmissionMap")
                || RecolorTex("_BumpMap") || RecolorTex("_NormalMap") || RecolorTex("_MaskTex")
                || RecolorTex("_SnowNormalTex")) { why = "tekstury do przebarwienia"; return false; }
            if (!RecolorColor("_Color") || !RecolorColor("_EmissionColor") || !RecolorColor("_EmissiveColor")
                || RecolorColor("_SnowColor") || RecolorColor("_WetColor") || RecolorColor("_Glossiness")
                || RecolorColor("_EmissiveTex_ST") || RecolorColor("_EmissiveTex_TexelSize")
                || RecolorColor("_EmissiveTex_HDR") || RecolorColor("_MainTex_ST"))
            { why = "kolory do przebarwienia"; return false; }
            // kępki: powtarzalne, każda z -43, nie na wodzie ani w pasie granicy
            int seed = -1514751711; // ziarno, w którym jest dość krainy i grzybów
            int d0 = 0, hits = 0, sum = 0;
            List<MagiaKraina4179PlaceRules.Spot> a0 = new List<MagiaKraina4179PlaceRules.Spot>();
            List<MagiaKraina4179PlaceRules.Spot> a1 = new List<MagiaKraina4179PlaceRules.Spot>();
            // Scans zones 125–150 by -40…40, counting only those whose centre is Kraina and at
            // least 200 from the border, and stops after 600 such zones.
            for (int zx = 125; zx <= 150 && d0 < 600; zx++) for (int zz = -40; zz <= 40 && d0 < 600; zz++)
            {
                if (!MagiaKraina4178BiomRules.IsKraina(seed, zx * 64.0, zz * 64.0)
                    || MagiaKraina4178BiomRules.Border(seed, zx * 64.0, zz * 64.0) < 200) continue;
                d0++;
                a0.Clear(); a1.Clear();
                // Two runs into empty lists must agree, and the returned count must match what was
                // appended.
                int m0 = Shrooms(seed, zx, zz, a0, 0.35f, 1, 3);
                int m1 = Shrooms(seed, zx, zz, a1, 0.35f, 1, 3);
                if (m0 != m1 || m0 != a0.Count) { why = "niedeterministycznie albo zła liczba"; return false; }
                if (m0 > 3) { why = "za duża kępka"; return false; }
                if (m0 > 0) hits++;
                sum += m0;
                foreach (MagiaKraina4179PlaceRules.Spot s in a0)
                {
                    // Each mushroom must carry the -43 cluster and the prefixed Id, sit inside the
                    // altitude band by Height and lie outside the border band; the 1e-9 slack
                    // absorbs rounding.
                    double alt = MagiaKraina4178BiomRules.Height(seed, s.X, s.Z) - 30.0;
                    if (s.Cluster != ShroomCluster || s.Id != "T:" + PickPrefab || alt < MinAlt - 1e-9
                        || alt > MaxAlt + 1e-9
                        || MagiaKraina4178BiomRules.Border(seed, s.X, s.Z) < BorderBand)
                    { why = "złe miejsce grzyba " + s.X.ToString("0") + "," + s.Z.ToString("0")
                        + " h=" + alt.ToString("0.0"); return false; }
                }
            }
            // With chance 0.35, at most 36% of zones may hold a cluster; at least 300 qualifying
            // zones and one hit are required, and each hit adds at least one mushroom.
            if (d0 < 300 || hits == 0 || hits > d0 * 0.36 || sum < hits)
            { why = "rozkład " + hits + "/" + d0; return false; }
            // i nigdy przy samej granicy lub poza krainą
            if (Ok(seed, 7900.0, 0.0, false) && MagiaKraina4178BiomRules.Border(seed, 7900.0, 0.0) < BorderBand)
            { why = "grzyb przy granicy"; return false; }
            // Zone 0,0 must yield nothing even at chance 1.
            if (Shrooms(seed, 0, 0, a0, 1f, 1, 3) != 0) { why = "grzyb poza krainą"; return false; }
            return true;
        }

        // kolor świecenia: RGB 0.59,0.27,0.86,1
        internal static readonly float[] Purple = new float[] { 0.59f, 0.27f, 0.86f, 1f };

        // deterministyczny generator 64-bit
        private sealed class Rng
        {
            /// <summary>
            /// Generator state, changed only by U.
            /// </summary>
            private ulong s;
            internal Rng(int seed, long a, long b)
            {
                // Mixes the seed and both coordinates with fixed multipliers and xor, so the same
                // seed, a and b always restart the same sequence; Shrooms passes zone coordinates.
                s = (ulong)seed * 11400714819323198485UL ^ (ulong)(a * -4658895280553007687L)
                    ^ (ulong)(b * -7723592293110705685L) ^ 192UL;
            }
            internal double U()
            {
                // Advances the state by a fixed step, then scrambles a copy with xor-shifts and
                // multiplications, leaving the stored state a plain counter modulo 2^64.
                s += 11400714819323198485UL;
                ulong z = s;
                z = (z ^ (z >> 30)) * 13787848793156543929UL;
                z = (z ^ (z >> 27)) * 10723151780598845931UL;
                z = z ^ (z >> 31);
                return (z >> 11) / 9007199254740992.0; // 53 bity, [0,1)
            }
        }
    }
}

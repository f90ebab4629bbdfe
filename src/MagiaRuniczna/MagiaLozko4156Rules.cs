// MagiaRuniczna — LOZKO RUNICZNE 4156: dopasowanie i receptura w czystych
// funkcjach (bez grafiki).
using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    /// <summary>Logika czysta Łoża 4156.</summary>
    internal static class MagiaLozko4156Rules
    {
        internal const string Prefab = "MagiaRuniczna_LozkoRuniczne";
        internal const string Token = "mr4156_lozko";
        internal const string DescToken = "mr4156_lozko_desc";
        internal const string NamePl = "Runiczne łoże";
        internal const string NameEn = "Runic Bed";
        internal const string DescPl = "Łoże z ciemnego drewna z rzeźbionym wezgłowiem, pasami świecących run i wilczym futrem. Miejsce odrodzenia jak zwykłe łóżko.";
        internal const string DescEn = "A dark-wood bed with a carved headboard, bands of softly glowing runes and a wolf-fur blanket. Sets your spawn point like any bed.";

        internal const string Resource = "MagiaRuniczna.Lozko4156.lozko_runiczne.glb";
        internal const string LogPrefix = "[Łoże 4156] ";
        internal const string Station = "piece_workbench";
        internal const string IconToken = "mr4156";
        internal const string RuneTex = "MagiaRuniczna.Palisada971.rune_band.png";
        /// <summary>
        /// These equal the base emission colour that the glow component multiplies by Pulse.
        /// </summary>
        internal const float RuneEmitR = 0.10f;
        internal const float RuneEmitG = 0.18f;
        internal const float RuneEmitB = 0.36f;
        internal const float PulsePeriod = 7f;
        internal const float PulseAmp = 0.25f;
        /// <summary>
        /// These match the glow component's 0.125 s refresh step and its 1600 squared-metre (40 m)
        /// distance check.
        /// </summary>
        internal const float PulseHz = 8f;
        internal const float PulseRange = 40f;
        /// <summary>
        /// These are the model's own dimensions in metres. Fit divides donor measurements by them
        /// to get scales.
        /// </summary>
        internal const float ModelWidth = 1.86f;
        internal const float ModelLength = 2.58f;
        internal const float MattressTop = 0.60f;
        internal const float HeadboardTop = 1.30f;
        internal const float ScaleSpread = 0.20f;
        internal const float ScaleMin = 0.7f;
        internal const float ScaleMax = 1.4f;

        internal static readonly string[] Donors = { "piece_bed02", "bed" };
        internal static readonly string[] WoodSrc = { "darkwood_beam", "darkwood_pole", "darkwood_beam4x4" };
        internal static readonly string[] FurSrc = { "rug_wolf", "rug_fur", "rug_deer" };
        internal static readonly string[] LinenSrc = { "jute_carpet", "jute_carpet_blue", "rug_straw" };
        internal static readonly string[] IronSrc = { "iron_floor_1x1", "iron_wall_1x1", "iron_grate" };
        internal static readonly string[] RuneBaseSrc = { "iron_floor_1x1", "darkwood_beam", "woodwall" };
        /// <summary>
        /// SelfTest requires at least one FineWood entry, a WolfPelt or LoxPelt entry, and an item
        /// whose name starts with "MagiaRuniczna_", so changing the recipe must keep all three.
        /// </summary>
        internal static readonly Cost[] Costs = {
            new Cost("FineWood", 10), new Cost("WolfPelt", 4),
            new Cost("Iron", 2), new Cost("MagiaRuniczna_Esencja", 2)
        };

        /// <summary>Część dekoracji po nazwie materiału meshu (".NNN" zjadane).</summary>
        internal static Part PartOf(string mat)
        {
            // A null name becomes empty and ends up as Unknown. Matching below is exact and
            // case-sensitive.
            var m = (mat ?? "").Trim();
            var dot = m.IndexOf('.');
            // Only a dot after the first character cuts the suffix, so "Futro.001" becomes
            // "Futro". A name starting with a dot is kept whole and falls to Unknown.
            if (dot > 0)
            {
                m = m.Substring(0, dot);
            }
            switch (m)
            {
                case "Drewno":
                    return Part.Wood;
                case "Futro":
                    return Part.Fur;
                case "Len":
                    return Part.Linen;
                case "Zelazo":
                    return Part.Iron;
                case "Runy":
                    return Part.Rune;
                default:
                    return Part.Unknown;
            }
        }

        /// <summary>
        /// Wood and any unmatched part, Unknown included, share the dark-wood source list.
        /// </summary>
        internal static string[] SourceOf(Part p)
        {
            switch (p)
            {
                case Part.Fur:
                    return FurSrc;
                case Part.Linen:
                    return LinenSrc;
                case Part.Iron:
                    return IronSrc;
                case Part.Rune:
                    return RuneBaseSrc;
                default:
                    return WoodSrc;
            }
        }

        /// <summary>
        /// Dopasowanie rozmiaru do donora: skala długości z donora
        /// (clamp 0.7–1.4); szerokość i wysokość w ±20% skali długości; flaga
        /// yFromSpawn gdy wysokość wzięta z punktu spawna mieści się w tym zakresie.
        /// </summary>
        internal static void Fit(float donorLen, float donorWid, float spawnY, out float sLen, out float sWid, out float sY, out bool yFromSpawn)
        {
            // A donor length of 0.3 or less counts as unusable and gives scale 1. Otherwise, for
            // example, 2.0 / 2.58 ≈ 0.775, which is inside the 0.7–1.4 clamp.
            sLen = donorLen > 0.3f ? Clamp(donorLen / ModelLength, ScaleMin, ScaleMax) : 1f;
            // A missing or tiny width falls back to the length scale, so sWid then equals sLen.
            var wfit = donorWid > 0.3f ? donorWid / ModelWidth : sLen;
            sWid = Clamp(wfit, sLen * 0.8f, sLen * 1.2f);
            // Spawn height is only trusted strictly between 0.20 and 1.20 m. Note that ScaleSpread
            // is used here as a height in metres.
            yFromSpawn = spawnY > ScaleSpread && spawnY < MattressTop * 2f;
            var yfit = yFromSpawn ? spawnY / MattressTop : sLen;
            // Example: spawnY 0.9 with sLen 1 gives yfit 1.5, which is clamped to 1.2. Because sY
            // then differs from yfit, the check below clears yFromSpawn.
            sY = Clamp(yfit, sLen * 0.8f, sLen * 1.2f);
            if (Math.Abs(sY - yfit) > 0.001f)
            {
                yFromSpawn = false; // skala wysokości przycięta — nie pochodzi ze spawna
            }
        }

        /// <summary>Obrót wokół Y według osi długiego boku i strony wezgłowia.</summary>
        internal static float Yaw(bool longAlongX, int headSign)
        {
            if (longAlongX)
            {
                // A headSign of zero is treated like a positive side.
                return headSign < 0 ? -90f : 90f;
            }
            return headSign < 0 ? 180f : 0f;
        }

        /// <summary>Puls emisji run: średnia 1.0, ±25 %, okres 7 s.</summary>
        internal static float Pulse(double t)
        {
            // The phase is t wrapped to the 7 s period and turned into radians. t = 0 gives 1.0,
            // and t = 1.75 s (a quarter period) gives the peak of 1.25.
            var ph = (t % PulsePeriod) / PulsePeriod * 2d * Math.PI;
            return (float)(1d + PulseAmp * Math.Sin(ph));
        }

        /// <summary>
        /// This assumes a &lt;= b. Every caller here passes bounds in that order.
        /// </summary>
        private static float Clamp(float v, float a, float b) => v < a ? a : (v > b ? b : v);

        /// <summary>Samotest czystej logiki (bez grafiki).</summary>
        internal static bool SelfTest(out string why)
        {
            var bad = new List<string>();
            if (PartOf("Drewno") != Part.Wood || PartOf("Futro.001") != Part.Fur
                || PartOf("Runy") != Part.Rune || PartOf("x") != Part.Unknown)
            {
                bad.Add("części");
            }

            float sL, sW, sY;
            bool yFromSpawn;
            // With the model's own size and mattress height, every scale must come out as 1 and
            // the height must count as taken from the spawn point.
            Fit(ModelLength, ModelWidth, MattressTop, out sL, out sW, out sY, out yFromSpawn);
            if (Math.Abs(sL - 1f) > 0.001f || Math.Abs(sW - 1f) > 0.001f
                || Math.Abs(sY - 1f) > 0.001f || !yFromSpawn)
            {
                bad.Add("dopasowanie 1:1");
            }
            // 2.40 / 2.58 ≈ 0.930 for length. 3.00 / 1.86 ≈ 1.613 for width, clamped to 0.930 ×
            // 1.2 ≈ 1.116. A spawnY of 0.10 is below 0.20, so yFromSpawn must be false.
            Fit(2.40f, 3.00f, RuneEmitR, out sL, out sW, out sY, out yFromSpawn); // skan szerszy niż długi
            if (sW > sL * 1.2001f || yFromSpawn)
            {
                bad.Add("szerokość / wysokość poza ±20%");
            }

            if (Yaw(longAlongX: false, headSign: 1) != 0f || Yaw(longAlongX: false, headSign: -1) != 180f
                || Yaw(longAlongX: true, headSign: 1) != 90f)
            {
                bad.Add("obrót");
            }
            // Pulse(0) should be 1.0, and a quarter period should peak at no more than about 1.25.
            if (Pulse(0) < 0.99f || Pulse(PulsePeriod * 0.25) > 1.251f)
            {
                bad.Add("puls");
            }

            var hasFineWood = false;
            var hasPelt = false;
            var hasCrystal = false;
            foreach (var c in Costs)
            {
                if (c.Item == "FineWood")
                {
                    hasFineWood = true;
                }
                if (c.Item == "WolfPelt" || c.Item == "LoxPelt")
                {
                    hasPelt = true;
                }
                if (c.Item.StartsWith("MagiaRuniczna_", StringComparison.Ordinal))
                {
                    hasCrystal = true;
                }
            }
            if (!hasFineWood || !hasPelt || !hasCrystal)
            {
                bad.Add("przepis");
            }
            // Both names are checked against a 24-character limit.
            if (NamePl.Length > 24 || NameEn.Length > 24)
            {
                bad.Add("nazwa za długa");
            }

            // The reason string joins every failed check label, and it stays empty when all checks
            // pass.
            why = string.Join("; ", bad.ToArray());
            return bad.Count == 0;
        }

        /// <summary>Czy punkt (across, along, up w metrach od donora-meshu) leży we wnętrzu pościeli.</summary>
        internal static bool InCloth(float across, float along, float up, float wid, float len)
        {
            // A degenerate donor size never counts as bedding.
            if (wid <= 0f || len <= 0f)
            {
                return false;
            }
            // wewnętrzne 12–88 % szerokości
            if (across < wid * 0.12f || across > wid * 0.88f)
            {
                return false;
            }
            // The outer 8% at each end along the length is excluded.
            if (along < len * 0.08f || along > len * 0.92f)
            {
                return false; // wezgłowie i skraj
            }
            // The height must lie strictly between 0.18 and 0.7 m. Those bounds come from the
            // RuneEmitG and ScaleMin constants.
            return up > RuneEmitG && up < ScaleMin;
        }

        /// <summary>
        /// This is one recipe line: an item name and its amount.
        /// </summary>
        internal struct Cost
        {
            internal string Item;
            internal int Amount;

            internal Cost(string i, int a)
            {
                Item = i;
                Amount = a;
            }
        }

        internal enum Part
        {
            Wood,
            Fur,
            Linen,
            Iron,
            Rune,
            Unknown
        }
    }
}

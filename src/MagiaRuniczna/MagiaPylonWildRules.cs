using System;

namespace MagiaRuniczna
{
    /// <summary>
    /// Czysta logika ładunku pylonu dzikiego – zero zależności od gry (testowalne w
    /// proc-runie). Pylon: 300 Y, 30 Y/s, zegar rozładowania 600 s (widoczny na pylonie),
    /// >40 m od innego pylonu dzikiego.
    /// </summary>
    internal static class MagiaPylonWildRules
    {
        internal const float ChargeNeed = 300f;   // Y potrzebne do utworzenia pylonu
        internal const float PourPerSec = 30f;    // Y/s wlewane do pylonu
        internal const float CooldownSec = 600f;  // 600 s aż ładunek zejdzie do zera i usunie się pylon
        internal const float NoStackM = 40f;      // minimalny odstęp od innego pylonu dzikiego
        internal const float BaseElemental = 0.1f; // 1.1.B: stały element bazy 10%, cap 90% moc
        internal const float MaxBonus = 0.9f;
        internal const float SpawnMin = 20f;
        internal const float SpawnMax = 40f;
        internal const int Fire = 0, Water = 1, Air = 2, Earth = 3;
        // Klucze Z jako stałe.
        internal const string ZCharge = "mr_pyl_ladunek";
        internal const string ZNextMs = "mr_pyl_nast";
        /// <summary>
        /// Both arrays are indexed by the Fire..Earth constants, so their order must match 0..3.
        /// </summary>
        internal static readonly string[] ElemNames = { "ognia", "wody", "powietrza", "ziemi" };
        internal static readonly string[] ZBonus = { "mr_pyl_b_ogien", "mr_pyl_b_woda", "mr_pyl_b_powietrze", "mr_pyl_b_ziemia" };

        /// <summary>Wielkość premii materiału: rdzeń 15%, gruczoły i podobne 5%, węgiel 0.5%,
        /// metale wg kategorii – true i (elem,%/szt).</summary>
        internal static bool Bonus(string prefab, out int elem, out float per)
        {
            elem = -1; per = 0f;
            switch (prefab)
            {
                case "SurtlingCore": elem = Fire; per = 0.05f; break;
                case "Coal": elem = Fire; per = 0.005f; break;
                case "MagiaRuniczna_ZarzacyRdzen": elem = Fire; per = 0.15f; break;
                case "FreezeGland": elem = Water; per = 0.05f; break;
                case "MagiaRuniczna_LodoweSerce": elem = Water; per = 0.15f; break;
                case "Bilebag": elem = Air; per = 0.05f; break;
                case "QueenBee": elem = Air; per = 0.05f; break;
                case "MagiaRuniczna_IskraBurzy": elem = Air; per = 0.15f; break;
                case "Copper": case "Tin": elem = Earth; per = 0.02f; break;
                case "Bronze": elem = Earth; per = 0.03f; break;
                case "Iron": elem = Earth; per = 0.05f; break;
                case "Silver": elem = Earth; per = 0.06f; break;
                case "BlackMetal": elem = Earth; per = 0.08f; break;
                // Flametal in either prefab name gives the same share as the constant base, 10%
                // per piece.
                case "FlametalNew": case "Flametal": elem = Earth; per = BaseElemental; break; // flamet 10%
                case "MagiaRuniczna_RdzenZiemi": elem = Earth; per = 0.15f; break;
            }
            // An unknown prefab leaves elem at -1, so the return is false and per stays 0.
            return elem >= 0;
        }

        /// <summary>Ile sztuk PRZYJĄĆ: premia nie może przekroczyć 90%.</summary>
        internal static int Accept(float[] bonus, float per, int have)
        {
            float total = 0f;
            foreach (float b in bonus) total += b;
            // The sum runs first but is only used after this guard, so zero or negative per or
            // have always accepts nothing, even on an already full bonus.
            if (per <= 0f || have <= 0) return 0;
            // The 0.0001 nudge keeps float error from dropping a piece that fits exactly: from
            // 0.85 with 0.05 per piece, 0.05/0.05 may come out just under 1 and floor to 0 without
            // it.
            int fit = (int)Math.Floor((MaxBonus - total) / per + 0.0001);
            return Math.Max(0, Math.Min(have, fit));
        }

        /// <summary>1.1.B/1.1.6: wybór jako suma progów, nie kolejka ukrytych losów.
        /// u wybiera próg premii; v wybiera element w bazowych 10%.</summary>
        internal static int Roll(float[] bonus, float u, float v)
        {
            float sum = 0f;
            foreach (float b in bonus) sum += Math.Max(0f, b);
            // Negative entries are treated as zero and the total is capped, so the base band never
            // starts past 0.9.
            sum = Math.Min(sum, MaxBonus);
            // Bonus bands are laid end to end from index 0, capped at 90%, then the 10% base band
            // follows, so u up to 1.0 covers every outcome.
            if (u < sum)
            {
                float acc = 0f;
                for (int i = 0; i < 4; i++)
                {
                    acc += Math.Max(0f, bonus[i]);
                    if (u < acc) return i;
                }
                // Reached only when float rounding leaves u just under sum but not under the last
                // accumulated band; Earth takes the remainder.
                return 3;
            }
            // With no bonus at all u in [0, 0.1) still yields an element, spread evenly by v; the
            // Min keeps v = 1 from indexing past Earth.
            if (u < sum + BaseElemental) return Math.Min(3, (int)(v * 4f)); // bonus 0 też rzuca równo
            return -1; // poza progami: brak elementu
        }

        /// <summary>Ciche twarde testy (pylon::dryrun); false + treść przy pierwszym błędzie.</summary>
        internal static bool SelfTest(out string d)
        {
            d = null;
            int el; float per;
            if (!Bonus("FreezeGland", out el, out per) || el != Water || Math.Abs(per - 0.05f) > 0.00001f) { d = "gruczoł"; return false; }
            if (!Bonus("Iron", out el, out per) || el != Earth || Bonus("IronOre", out el, out per)
                || !Bonus("Bilebag", out el, out per) || el != Air || !Bonus("QueenBee", out el, out per) || el != Air) { d = "materiały"; return false; }
            // bez premii: tylko bazowe 10% daje element.
            var b = new float[4];
            // Empty bonus: u 0.05 falls in the base band and v 0.6 gives (int)2.4 = Air; u 0.5 is
            // past 0.1, so no element.
            if (Roll(b, 0.05f, 0.6f) != Air || Roll(b, 0.50f, 0f) != -1) { d = "bez premii"; return false; }
            b[Water] = 0.25f;
            // Water 0.25: u 0.20 lands in Water's band, 0.30 in the base band with v 0.99 giving
            // Earth, 0.40 beyond 0.35 gives none.
            if (Roll(b, 0.20f, 0f) != Water || Roll(b, 0.30f, 0.99f) != Earth || Roll(b, 0.40f, 0f) != -1) { d = "premia wody"; return false; }
            // limit materiału: przy 85% przyjmie jeszcze jedną sztukę 5%; z 30 gruczołów przyjmie 18 (90%).
            var full = new float[] { 0.85f, 0f, 0f, 0f };
            if (Accept(full, 0.05f, 10) != 1 || Accept(new float[4], 0.05f, 30) != 18) { d = "limit premii"; return false; }
            // Coal at 0.5% per piece fits 0.9 / 0.005 = 180 pieces out of 500.
            if (!Bonus("Coal", out el, out per) || el != Fire || Accept(new float[4], per, 500) != 180) { d = "węgiel"; return false; }
            return true;
        }
    }
}

/*
 * Pure geometry rules for picking a spot around the well. Ward zones, bases and built pieces
 * become circular discs, and points and segments are tested against them. Build merges piece
 * coordinates into grid cells, doubling the cell size until the disc count fits or the cell
 * reaches MaxCell. PickOutward walks ring radii outward from minR and hands each annulus to
 * MagiaStudnia968Rules.PickRing with the caller's random source and acceptance test. The class
 * also supplies candidate start points and the player-facing "no place" messages.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    // =====================================================================
    // Reguły czyste (bez silnika) wyboru miejsca wokół Studni:
    // strefy ochronne, bazy, budowle i pierścienie zewnętrzne.
    // =====================================================================
    internal static class MagiaStudnia969Rules
    {
        // ===== Stałe ==========================================================
        internal const float PieceClear = 30f;     // zapas wokół budowli
        internal const float WardMargin = 8f;      // ponad promień strefy ochronnej
        internal const float DefaultWardR = 32f;   // promień strefy, gdy nieznany
        internal const float DefaultBaseR = 20f;   // promień bazy, gdy nieznany
        internal const float BaseMargin = 10f;     // ponad promień bazy
        internal const float Cell = 8f;            // początkowy rozmiar kratki budowli
        internal const float MaxCell = 128f;
        internal const int MaxDiscs = 2500;
        internal const int TriesPerRing = 96;      // próby w jednym pierścieniu zewnętrznym
        internal const int DiscVer = 969;
        internal const float MaxR = 500f;
        internal static readonly float[] Rings = new float[] { 250f, 325f, 400f, 500f };
        internal static readonly float[] LandRings = new float[] { 180f, 325f, 400f, 500f };
        internal const float ScanR = 650f;
        internal const float GonFromStep = 120f;
        internal const float GonMargin = 30f;

        internal struct Disc
        {
            public float X, Z, R;
            public Disc(float x, float z, float r) { X = x; Z = z; R = r; }
        }

        /// <summary>
        /// Rejects NaN and both infinities, so bad radii or coordinates can be replaced or refused
        /// before any distance math.
        /// </summary>
        private static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
        internal static float WardR(float radius)
        {
            // A missing, zero, negative or non-finite radius uses the default, so 0 gives 32+8=40
            // and 50 gives 58.
            return (Finite(radius) && radius > 0f ? radius : DefaultWardR) + WardMargin;
        }
        internal static float BaseR(float radius)
        {
            // Same fallback as WardR with base values: an unknown radius gives 20+10=30.
            return (Finite(radius) && radius > 0f ? radius : DefaultBaseR) + BaseMargin;
        }
        internal static float PieceR(float cell)
        {
            // 0.70711 is about √2/2, so cell*0.70711 is half the cell diagonal and the disc covers
            // the whole square plus PieceClear. Cell 8 gives about 30+5.657+0.01=35.67.
            return PieceClear + cell * 0.70711f + 0.01f;
        }

        // ===== Kolizja (promień dysku + margines) ============================
        internal static bool Blocked(float x, float z, IList<Disc> discs) { return Blocked(x, z, discs, 0f); }
        /// <summary>
        /// A non-finite point counts as blocked, a null list blocks nothing, and a bad or negative
        /// margin becomes 0. The strict &lt; leaves a point exactly on a disc edge free.
        /// </summary>
        internal static bool Blocked(float x, float z, IList<Disc> discs, float margin)
        {
            if (!Finite(x) || !Finite(z)) return true;
            if (discs == null) return false;
            if (!Finite(margin) || margin < 0f) margin = 0f;
            for (int i = 0; i < discs.Count; i++)
            {
                var d = discs[i];
                float dx = x - d.X, dz = z - d.Z, r = d.R + margin;
                // Squared distances are compared, so no square root is needed.
                if (dx * dx + dz * dz < r * r) return true;
            }
            return false;
        }
        internal static bool InWard(float x, float z, float wx, float wz, float wr)
        {
            float dx = x - wx, dz = z - wz, rr = WardR(wr);
            return dx * dx + dz * dz < rr * rr;
        }
        internal static bool NearPiece(float x, float z, float px, float pz)
        {
            float dx = x - px, dz = z - pz;
            // Uses bare PieceClear, without the cell half-diagonal that PieceR adds.
            return dx * dx + dz * dz < PieceClear * PieceClear;
        }
        internal static bool InBase(float x, float z, float bx, float bz, float br)
        {
            float dx = x - bx, dz = z - bz, rr = BaseR(br);
            return dx * dx + dz * dz < rr * rr;
        }

        // ===== Dyski budowli (kratka rośnie, gdy dysków za dużo) ============
        internal static List<Disc> Build(IList<float> pieceXZ, IList<Disc> fixedDiscs, int max, out float cellUsed)
        {
            // Each pass starts fresh at the current cell size. The passes are 8, 16, 32, 64 and
            // 128, so the loop runs at most five times.
            float cell = Cell;
            while (true)
            {
                var discs = new List<Disc>();
                // Fixed discs are copied on every pass and count toward max. If they alone exceed
                // max, only the MaxCell limit ends the loop.
                if (fixedDiscs != null) discs.AddRange(fixedDiscs);
                var occ = new HashSet<long>();
                // pieceXZ is read as flat x,z pairs, and a trailing odd value is ignored.
                int pn = pieceXZ != null ? pieceXZ.Count / 2 : 0;
                for (int i = 0; i < pn; i++)
                {
                    float px = pieceXZ[2 * i], pz = pieceXZ[2 * i + 1];
                    if (!Finite(px) || !Finite(pz)) continue;
                    // Floor keeps negative coordinates in the correct cell: px=-3 with cell 8
                    // gives cx=-1, not 0.
                    long cx = (long)Math.Floor(px / cell), cy = (long)Math.Floor(pz / cell);
                    // Cell x goes in the high 32 bits and cell y in the low 32. The mask stops a
                    // negative cy from overwriting the high half.
                    long key = (cx << 32) ^ (cy & 0xFFFFFFFFL);
                    // Pieces sharing a cell produce one disc.
                    if (!occ.Add(key)) continue;
                    discs.Add(new Disc((cx + 0.5f) * cell, (cy + 0.5f) * cell, PieceR(cell)));
                }
                // Once the cell reaches MaxCell, the list is returned even if it still exceeds
                // max.
                if (discs.Count <= max || cell >= MaxCell) { cellUsed = cell; return discs; }
                cell *= 2f;
            }
        }

        // ===== Pierścienie zewnętrzne 250–500 m ==============================
        internal static bool PickOutward(float cx, float cz, float minR,
                                         Func<double> rnd, Func<float, float, bool> ok, int tries,
                                         out float x, out float z, out float ringUsed)
        {
            return PickOutward(cx, cz, minR, rnd, ok, tries, Rings, out x, out z, out ringUsed);
        }
        internal static bool PickOutward(float cx, float cz, float minR,
                                         Func<double> rnd, Func<float, float, bool> ok, int tries,
                                         float[] rings,
                                         out float x, out float z, out float ringUsed)
        {
            // On failure the outputs stay at the centre, with ringUsed 0.
            x = cx; z = cz; ringUsed = 0f;
            float prev = minR;
            // A null or empty ring array falls back to the default Rings.
            float[] src = rings != null && rings.Length > 0 ? rings : Rings;
            for (int i = 0; i < src.Length; i++)
            {
                float R = src[i];
                // Rings not beyond the current inner bound are skipped. For minR 300 with Rings,
                // 250 is skipped and the annuli tried are 300–325, 325–400 and 400–500.
                if (R <= prev) continue;
                float px, pz;
                if (MagiaStudnia968Rules.PickRing(cx, cz, prev, R, rnd, ok, tries, out px, out pz))
                { x = px; z = pz; ringUsed = R; return true; }
                // The next annulus starts at this ring's outer edge, so the bands do not overlap.
                prev = R;
            }
            x = cx; z = cz;
            return false;
        }

        // Segment ax,az→bx,bz: samples+1 punktów, żaden nie może być Blocked.
        internal static bool SegmentClear(float ax, float az, float bx, float bz, int samples, IList<Disc> discs, float margin = 0f)
        {
            // The divisor below is kept at least 1, which avoids a division by zero.
            if (samples < 1) samples = 1;
            for (int i = 0; i <= samples; i++)
            {
                // t runs from 0 to 1 inclusive, so both endpoints are tested. With samples 4, t is
                // 0, 0.25, 0.5, 0.75 and 1, giving five points.
                float t = (float)i / samples;
                float x = ax + (bx - ax) * t;
                float z = az + (bz - az) * t;
                if (Blocked(x, z, discs, margin)) return false;
            }
            return true;
        }

        // gracz + 8 kierunków na 120 m i 240 m od Studni
        internal static List<float> GonFroms(float px, float pz, float wx, float wz)
        {
            var v = new List<float>();
            // The first pair is the player position. Sixteen well-centred pairs follow, for 34
            // floats in all.
            v.Add(px); v.Add(pz);
            for (int ring = 1; ring <= 2; ring++)
            {
                for (int k = 0; k < 8; k++)
                {
                    // Angles step by 45° from the +x axis. Ring 1 places points at 120 m and ring
                    // 2 at 240 m.
                    double a = k * Math.PI / 4.0;
                    v.Add(wx + (float)Math.Cos(a) * GonFromStep * ring);
                    v.Add(wz + (float)Math.Sin(a) * GonFromStep * ring);
                }
            }
            return v;
        }

        // teksty „brak miejsca” (PL/EN)
        internal static string NoPlaceText(bool water, bool en)
        {
            // The water flag chooses between the land message and the water message, and en
            // chooses English or Polish.
            if (!water) return en
                ? "No free place outside bases within 500 m of the well."
                : "Brak wolnego miejsca poza bazami do 500 m od Studni.";
            return en
                ? "No water outside bases within 600 m of the well."
                : "Brak wody poza bazami do 600 m od Studni.";
        }
        internal static string NoDiscsText(bool en)
        {
            // Shown when base positions are absent from the server, as the message itself states.
            return en
                ? "The server did not send base positions (older Rune World on the server – restart it)."
                : "Serwer nie przysłał położenia baz (starsza wersja Rune World na serwerze – potrzebny restart).";
        }
    }
}

/*
 * Geometry rules for laying a circle, its glyph and its boundary ring flat on a surface given by a
 * normal, which may be a floor, a wall, a slope or a ceiling. Normal and Basis/Frame turn the
 * normal into an in-plane frame whose "up" leans toward world up; RingPoint, FootSample, GlyphPos
 * and RingCenter place points in that plane. GlyphClear, LineOff, VisualLift and ObbEntry work out
 * how far each element is lifted along the normal. ProbeMatches, FreshProbe, FloorProbeStart and
 * AimOnDisc decide when a probe or an aim ray counts. The three SelfTest methods run worked cases
 * and return false with a reason at the first failing check.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    // Powierzchnia tylko na świeżym ZDO (po SetPrefab), stare kręgi zostają up.
    // Znak na normalnej, pierścień w jej płaszczyźnie (wspólny środek).
    public static class MagiaSurfaceRules
    {
        public const string ZNormal = "mr_srf_n";
        public const string ZLift = "mr_srf_h";
        /// <summary>
        /// A normal counts as steep when its normalised y is below 0.6, that is, tilted more than
        /// about 53° from world up; walls and ceilings both qualify.
        /// </summary>
        public const float SteepY = 0.6f;
        /// <summary>
        /// ProbeMatches accepts a hit within 0.35 horizontally of the circle, with the circle from
        /// 0.2 below to MaxLift above it.
        /// </summary>
        public const float MatchXZ = 0.35f;
        public const float MaxLift = 6f;
        /// <summary>
        /// Distances along the normal; the ...591 constants are read only when SelfTest592 formats
        /// its summary string.
        /// </summary>
        public const float RingLift = 0.02f;
        public const float GlyphOff = 0.03f;
        public const float ChildOff = 0.025f;
        public const float RingLift591 = 0.006f;
        public const float GlyphOff591 = 0.008f;
        public const float ChildOff591 = 0.01f;
        public const float VisualGap591 = 0.012f;
        /// <summary>
        /// FootSample uses this count per ring; FootCount is 1 + 2 × 8 = 17 (centre, half-radius
        /// ring, full ring).
        /// </summary>
        public const int FootSamples = 8;
        /// <summary>
        /// GlyphClear adds 4 cm per metre of radius, and its total is capped at 35 cm.
        /// </summary>
        public const float GlyphTiltK = 0.04f;
        public const float GlyphClearMax = 0.35f;
        public const float LineGap = 0.01f;
        public const float LineOffMax = 0.15f;
        public const float FootRadiusMax = 1.5f;
        public const float LightOff = 0.3f;
        public const float FlatMax = 0.12f;
        public const string ZVisual = "mr_srf_v";
        /// <summary>
        /// VisualLift clamps a mesh entry depth to this value, then adds VisualGap and, on upward
        /// faces, UpHover.
        /// </summary>
        public const float VisualMax = 0.15f;
        public const float VisualGap = 0.02f;
        public const float VisualProbe = 0.6f;
        public const float UpHover = 0.02f;
        /// <summary>
        /// Highest data revision that FreshProbe still treats as a newly created object.
        /// </summary>
        public const uint FreshRevisionMax = 4u;

        // zapas znaku: bazowy + pochylenie z promienia + najwyższa wypukłość pod obrysem, z górnym limitem
        public static float GlyphClear(float radius, IList<float> bumps)
        {
            // Starts at zero, so dips (negative bumps) never lower the clearance; NaN and infinite
            // samples are skipped.
            float highest = 0f;
            if (bumps != null)
            {
                foreach (float bump in bumps)
                {
                    if (!float.IsNaN(bump) && !float.IsInfinity(bump) && bump > highest)
                        highest = bump;
                }
            }
            // NaN radius counts as 0, and the radius is clamped to [0, FootRadiusMax].
            float r = float.IsNaN(radius) ? 0f : Math.Max(0f, Math.Min(FootRadiusMax, radius));
            // Example: radius 0.5 with bumps {0.05, NaN, -0.2, 0.01} gives 0.03 + 0.04·0.5 + 0.05
            // = 0.10; radius 9 with a bump of 5 hits the 0.35 cap.
            return Math.Min(GlyphClearMax, GlyphOff + GlyphTiltK * r + highest);
        }

        // próbka 0 = środek, potem pierścień w pół promienia, potem pełny promień
        public static Vector3 FootSample(Vector3 centre, Vector3 n, float radius, int i)
        {
            if (i <= 0) return centre;
            // Slot wraps every 8, so i = 1 and i = 9 share angle 0 on the two rings.
            int slot = (i - 1) % FootSamples;
            // Indices 1–8 sit at half radius; 9 and above sit at full radius.
            float r = i <= FootSamples ? radius * 0.5f : radius;
            return RingPoint(centre, n, r, slot, FootSamples);
        }

        public static int FootCount
        {
            get { return 1 + 2 * FootSamples; }
        }

        public static float LineOff(float baseOff, float halfWidth)
        {
            // A NaN or negative half-width counts as zero, which leaves the result at baseOff, or
            // at LineOffMax if baseOff is larger.
            float half = float.IsNaN(halfWidth) ? 0f : Math.Max(0f, halfWidth);
            // Example: baseOff 0.02, halfWidth 0.04 gives max(0.02, 0.05) = 0.05; the 0.15 cap
            // applies even when baseOff itself is larger.
            return Math.Min(LineOffMax, Math.Max(baseOff, half + LineGap));
        }

        public static Vector3 Flatten(Vector3 pos, Vector3 surfacePoint, Vector3 n, float off)
        {
            n = Normal(n);
            Vector3 d = pos - surfacePoint;
            // Removes the part of d along n, which keeps the in-plane offset, then places the
            // point exactly off above the surface plane.
            return surfacePoint + (d - n * Vector3.Dot(d, n)) + n * off;
        }

        public static bool ThinEnough(float thicknessAlongNormal)
        {
            // NaN thickness fails the comparison and counts as not thin.
            return thicknessAlongNormal <= FlatMax;
        }

        // wejście promienia (z punktu nad trafieniem, wzdłuż -normalnej) w obrócony prostopadłościan
        public static float ObbEntry(Vector3 hit, Vector3 n, Vector3 c, Vector3 ax, Vector3 ay, Vector3 az, Vector3 half)
        {
            n = Normal(n);
            // The ray starts VisualProbe above the hit along the normal and is expressed relative
            // to the box centre c; the axes are treated as unit vectors.
            Vector3 origin = hit + n * VisualProbe - c;
            Vector3 dir = -n;
            // Slab test: the entry/exit interval is intersected across all three box axes.
            float tNear = -1e9f;
            float tFar = 1e9f;
            for (int axis = 0; axis < 3; axis++)
            {
                Vector3 a = axis == 0 ? ax : axis == 1 ? ay : az;
                float extent = axis == 0 ? half.x : axis == 1 ? half.y : half.z;
                float o = Vector3.Dot(origin, a);
                float d = Vector3.Dot(dir, a);
                // A ray parallel to a slab misses unless its origin already lies within that slab.
                if (Math.Abs(d) < 1e-6f)
                {
                    if (Math.Abs(o) > extent) return float.NaN;
                }
                else
                {
                    float t0 = (-extent - o) / d;
                    float t1 = (extent - o) / d;
                    if (t0 > t1)
                    {
                        float swap = t0;
                        t0 = t1;
                        t1 = swap;
                    }
                    if (t0 > tNear) tNear = t0;
                    if (t1 < tFar) tFar = t1;
                    // Slabs no longer overlap, so the ray misses the box.
                    if (tNear > tFar) return float.NaN;
                }
            }
            if (tFar < 0f) return float.NaN;
            // A box behind the start or one containing the start both yield NaN.
            if (tNear < 0f) return float.NaN;
            // Height of the box's entry face above the hit. Example: n = up, box centred on the
            // hit with half-height 0.1: tNear = 0.5, result 0.6 − 0.5 = 0.1.
            return VisualProbe - tNear;
        }

        public static bool ExactClosest(bool boxSphereCapsule, bool isMesh, bool convex)
        {
            // Only primitive shapes or convex meshes count as exact.
            return boxSphereCapsule || (isMesh && convex);
        }

        public static float VisualLift(float maxEntry, Vector3 n)
        {
            float entry = float.IsNaN(maxEntry) ? 0f : Math.Max(0f, Math.Min(VisualMax, maxEntry));
            // Example: entry 0.3 on an upward face gives 0.15 + 0.02 + 0.02 = 0.19; on a wall it
            // gives 0.17. NaN entry gives just the gap.
            return entry + VisualGap + (Normal(n).y > 0.7f ? UpHover : 0f);
        }

        public static Vector3 Normal(Vector3 stored)
        {
            // Vectors shorter than 0.1, including a stored zero, read as world up, so circles
            // without a stored normal stay flat.
            if (stored.sqrMagnitude < 0.01f) return Vector3.up;
            return stored.normalized;
        }

        public static bool Steep(Vector3 n)
        {
            // A zero-length normal is never steep.
            return n.sqrMagnitude > 0.01f && n.normalized.y < SteepY;
        }

        public static bool ProbeMatches(Vector3 circlePos, Vector3 hitPoint)
        {
            float dx = circlePos.x - hitPoint.x;
            float dz = circlePos.z - hitPoint.z;
            float dy = circlePos.y - hitPoint.y;
            // Horizontal distance is tested squared to avoid a square root.
            return dx * dx + dz * dz <= MatchXZ * MatchXZ && dy >= -0.2f && dy <= MaxLift;
        }

        public static void Basis(Vector3 n, Vector3 fwd, out Vector3 right, out Vector3 up)
        {
            n = Normal(n);
            // In-plane "up" is world up projected onto the surface, so on walls and slopes the
            // glyph top points as high as possible.
            up = Vector3.ProjectOnPlane(Vector3.up, n);
            // Below length 0.05 (floor or ceiling), fwd is used instead, then world right as a
            // last fallback.
            if (up.sqrMagnitude < 0.0025f)
                up = Vector3.ProjectOnPlane(fwd.sqrMagnitude > 0.01f ? fwd : Vector3.forward, n);
            if (up.sqrMagnitude < 0.0025f)
                up = Vector3.ProjectOnPlane(Vector3.right, n);
            up = up.normalized;
            // Example: wall normal +Z gives up = (0,1,0) and right = +Z × up = (-1,0,0).
            right = Vector3.Cross(n, up).normalized;
        }

        public static void Frame(Vector3 n, out Vector3 newY, out Vector3 newZ, out Vector3 newX)
        {
            Vector3 right, up;
            // Always uses world forward as the fallback, so on a ceiling the frame's Z becomes +Z.
            Basis(n, Vector3.forward, out right, out up);
            newY = Normal(n);
            newZ = up;
            // X follows from the normal (Y) and the in-plane up (Z), matching Basis's axes.
            newX = Vector3.Cross(newY, newZ).normalized;
        }

        public static Vector3 Rotate(Vector3 v, Vector3 n)
        {
            Vector3 newY, newZ, newX;
            Frame(n, out newY, out newZ, out newX);
            // Maps a local vector into the surface frame; Rotate(up, n) returns n.
            return newX * v.x + newY * v.y + newZ * v.z;
        }

        public static Vector3 SurfacePoint(Vector3 circlePos, float lift)
        {
            // Drops straight down in world space by lift, regardless of the normal.
            return circlePos - Vector3.up * lift;
        }

        public static Vector3 RingCenter(Vector3 surfacePoint, Vector3 n)
        {
            // Ring centre sits VisualGap (2 cm) off the surface along the normal.
            return surfacePoint + Normal(n) * VisualGap;
        }

        public static Vector3 RingPoint(Vector3 center, Vector3 n, float radius, int i, int count)
        {
            Vector3 right, up;
            Basis(n, Vector3.forward, out right, out up);
            // Count below 3 is spaced as if 3, so points never collapse onto one angle.
            float angle = i * (Mathf.PI * 2f / Math.Max(3, count));
            return center + (right * (float)Math.Cos(angle) + up * (float)Math.Sin(angle)) * radius;
        }

        public static Vector3 GlyphPos(Vector3 surfacePoint, Vector3 n, float lift)
        {
            return surfacePoint + Normal(n) * lift;
        }

        public static Vector3 FloorProbeStart(Vector3 surfacePoint, Vector3 n)
        {
            n = Normal(n);
            // Normals pointing down (ceilings) start the probe 0.4 below the surface along the
            // normal.
            if (n.y < -0.3f) return surfacePoint + n * 0.4f;
            // Example: wall n = +Z gives surfacePoint + (0, 0.5, 0.6); a floor starts 0.6 + 2
            // above it.
            return surfacePoint + n * 0.6f + Vector3.up * (n.y < SteepY ? 0.5f : 2f);
        }

        public static bool FreshProbe(bool owner, uint dataRevision, long bornMs)
        {
            // Fresh means owned locally, with no birth time set and revision at most 4.
            return owner && bornMs <= 0L && dataRevision <= FreshRevisionMax;
        }

        public static Vector3 ObjCirclePos(Vector3 hit, float glyphHeight) { return hit + Vector3.up * glyphHeight; }

        public static Vector3 SurfacePointAt(Vector3 circlePos, Vector3 objUp, float lift, Vector3 n, float visual)
        {
            // With lift equal to circle height above the hit and objUp = up, this returns hit +
            // n·visual.
            return circlePos - objUp * lift + Normal(n) * visual;
        }

        // przechwyt promienia w płaszczyźnie powierzchni, w granicach promienia
        public static bool AimOnDisc(Vector3 origin, Vector3 dir, Vector3 centre, Vector3 n, float radius, float maxDist)
        {
            n = Normal(n);
            float denom = Vector3.Dot(dir, n);
            // A ray almost parallel to the plane never counts.
            if (Math.Abs(denom) < 0.0001f) return false;
            // Signed distance along dir to the plane through centre; negative means the plane is
            // behind the origin.
            float distance = Vector3.Dot(centre - origin, n) / denom;
            if (distance < 0f || distance > maxDist) return false;
            // Accepts only if the plane crossing lies within radius of centre.
            return (origin + dir * distance - centre).sqrMagnitude <= radius * radius;
        }

        // zapas znaku, odsunięcie linii granicy i próbki obrysu
        public static bool SelfTest592(out string detail)
        {
            // znak: zapas z promienia i najwyższej wypukłości pod obrysem, do 35 cm
            Func<float, float, bool> close = (a, b) => Math.Abs(a - b) < 0.0001f;
            // Each case checks one GlyphClear rule: base, tilt term, bump filtering, cap, and
            // NaN/infinity handling.
            if (!close(GlyphClear(0f, null), GlyphOff) || !close(GlyphClear(0.5f, null), 0.05f)
                || !close(GlyphClear(0.5f, new float[] { 0.05f, float.NaN, -0.2f, 0.01f }), 0.10f)
                || !close(GlyphClear(9f, new float[] { 5f }), GlyphClearMax) || !close(GlyphClear(float.NaN, new float[] { float.PositiveInfinity }), GlyphOff))
            {
                detail = "znak: zapas z promienia i najwyższej wypukłości pod obrysem";
                return false;
            }
            // granica: pół grubości linii + 1 cm, do 15 cm
            if (!close(LineOff(0.02f, 0f), 0.02f) || !close(LineOff(0.02f, GlyphTiltK), GlyphTiltK + LineGap)
                || !close(LineOff(0.02f, 3f), LineOffMax) || !close(LineOff(ChildOff, float.NaN), ChildOff))
            {
                detail = "linia: pół grubości + 1 cm";
                return false;
            }
            // próbki obrysu w płaszczyźnie, w promieniu 0.6 m, pierwsza w środku
            Vector3 c = new Vector3(2f, 30f, -1f);
            // Wall, ceiling and an oblique normal; every one of the 17 samples must lie in the
            // plane within 0.6 of c.
            foreach (Vector3 nRaw in new[] { Vector3.right, Vector3.down, new Vector3(0.3f, 0.1f, -0.9f) })
            {
                Vector3 n = nRaw.normalized;
                float md = 0f;
                for (int i = 0; i < FootCount; i++)
                {
                    Vector3 d = FootSample(c, n, 0.6f, i) - c;
                    if (Math.Abs(Vector3.Dot(d, n)) > 0.0001f || d.magnitude > 0.601f)
                    {
                        detail = "próbki obrysu w płaszczyźnie, w promieniu znaku " + n;
                        return false;
                    }
                    md = Math.Max(md, d.magnitude);
                }
                // The furthest sample must reach exactly the full radius, and sample 0 must be the
                // centre.
                if (!close(md, 0.6f) || (FootSample(c, n, 0.6f, 0) - c).sqrMagnitude > 1e-8f)
                {
                    detail = "próbki: środek i pełny promień";
                    return false;
                }
            }
            // Success text formats the constants into centimetre and millimetre figures.
            detail = "znak " + (GlyphOff591 * 1000).ToString("0") + " mm → " + (GlyphOff * 100).ToString("0.#")
                + " cm + 4 cm/m promienia + wypukłości pod obrysem (do "
                + (GlyphClearMax * 100).ToString("0") + " cm); granica " + (RingLift591 * 1000).ToString("0")
                + " mm → " + (RingLift * 100).ToString("0.#") + " cm (+ pół grubości linii); elementy "
                + (ChildOff591 * 1000).ToString("0") + " mm → " + (ChildOff * 100).ToString("0.#")
                + " cm; szczelina przed siatką " + (VisualGap591 * 1000).ToString("0") + " mm → "
                + (VisualGap * 100).ToString("0.#") + " cm";
            return true;
        }

        // świeże ZDO: właściciel, bez czasu narodzin, rewizja ≤ 4; zaklęcie obiektu jak zwykły krąg
        public static bool SelfTest579(out string detail)
        {
            Func<Vector3, Vector3, bool> eq = (a, b) => (a - b).sqrMagnitude < 0.000001f;
            // Owner with revisions 0–2 passes; non-owner, a set birth time or revision 40 each
            // fail.
            if (!FreshProbe(true, 0u, 0L) || !FreshProbe(true, 1u, 0L) || !FreshProbe(true, 2u, 0L)
                || FreshProbe(false, 1u, 0L) || FreshProbe(true, 1u, 123L) || FreshProbe(true, 40u, 0L))
            {
                detail = "świeże ZDO (rewizja 1 po SetPrefab)";
                return false;
            }
            // For each normal, an object circle built from the aim point must project back to that
            // point, its ring must lie in the plane, and aim rays must hit from 5 m in front but
            // miss when sideways, beyond 12 m or from behind.
            foreach (Vector3 raw in new[] { Vector3.right, Vector3.back, new Vector3(0.6f, 0.2f, -0.77f), Vector3.down })
            {
                Vector3 n = raw.normalized;
                Vector3 hit = new Vector3(5f, 31f, -7f);
                // zaklęcie obiektu: punkt kręgu = punkt celownika, znak i granica w płaszczyźnie powierzchni
                Vector3 circle = ObjCirclePos(hit, 1.15f);
                // sonda przechwytuje zaklęcie samo
                if (!ProbeMatches(circle, hit)) { detail = "sonda kręgu trafia w punkt celownika " + n; return false; }
                // Lift equals glyph height, so SurfacePointAt cancels it and lands on the hit plus
                // the 2 cm visual offset.
                float lift = circle.y - hit.y;
                float visual = 0.02f;
                Vector3 surface = SurfacePointAt(circle, Vector3.up, lift, n, visual);
                Vector3 glyph = GlyphPos(surface, n, GlyphOff);
                Vector3 marker = RingCenter(surface, n);
                if (!eq(surface - n * VisualGap, hit)) { detail = "punkt kręgu = punkt celownika " + n; return false; }
                // Removing the normal component from the glyph and marker positions must leave the
                // hit, so both share one centre.
                if (!eq(glyph - n * Vector3.Dot(glyph - hit, n), hit) || !eq(marker - n * Vector3.Dot(marker - hit, n), hit))
                { detail = "znak i granica: wspólny środek = punkt celownika " + n; return false; }
                for (int i = 0; i < 16; i++)
                {
                    Vector3 p = RingPoint(marker, n, 2f, i, 16);
                    if (Math.Abs(Vector3.Dot(p - marker, n)) > 0.0001f || Math.Abs((p - marker).magnitude - 2f) > 0.001f)
                    { detail = "granica 2 m w płaszczyźnie powierzchni " + n; return false; }
                }
                // celownik: trafia w środek, nie obok kręgu, nie z daleka, nie od tyłu
                if (!AimOnDisc(hit + n * 5f, -n, marker, n, 2f, 12f)
                    || AimOnDisc(hit + n * 5f + Vector3.Cross(n, Vector3.up).normalized * 3f
                        + (Math.Abs(n.y) > 0.9f ? Vector3.right * 3f : Vector3.zero), -n, marker, n, 2f, 12f)
                    || AimOnDisc(hit + n * 20f, -n, marker, n, 2f, 12f)
                    || AimOnDisc(hit - n * 5f, -n, marker, n, 2f, 12f))
                { detail = "celownik na kręgu (jaśniej)"; return false; }
            }
            detail = "świeże ZDO zapisuje normalną; zaklęcie obiektu jak zwykły krąg – znak i granica w punkcie celownika, "
                + "w płaszczyźnie powierzchni; celownik na kręgu";
            return true;
        }

        // stare kręgi = up, góra glifu = góra świata (ściana/sufit/stok), bez wiszących elementów, promień BEZ ZMIAN
        public static bool SelfTest566(out string detail)
        {
            Func<Vector3, Vector3, bool> eq = (a, b) => (a - b).sqrMagnitude < 0.0001f;

            // A zero normal must fall back to world up.
            if (!eq(Normal(Vector3.zero), Vector3.up)) { detail = "stromo/płasko, stare kręgi = up"; return false; }
            if (Steep(Vector3.up) || Steep(new Vector3(0.5f, 0.85f, 0f).normalized)
                || !Steep(Vector3.forward) || !Steep(Vector3.down))
            { detail = "stromo/płasko, stare kręgi = up"; return false; }

            // ściana z +Z: góra glifu = góra świata
            Basis(new Vector3(0f, 0f, 1f), Vector3.forward, out Vector3 right, out Vector3 up);
            // Wall facing +Z: glyph up is world up and right is -X.
            if (!eq(up, Vector3.up) || !eq(right, new Vector3(-1f, 0f, 0f)))
            { detail = "ściana: góra glifu = góra świata, prawo dla patrzącego"; return false; }

            // sufit
            Basis(Vector3.down, new Vector3(0f, 0f, 1f), out right, out up);
            // Ceiling: up comes from the supplied +Z forward, and right lies in the ceiling plane.
            if (!eq(up, new Vector3(0f, 0f, 1f)) || Math.Abs(Vector3.Dot(right, Vector3.down)) > 0.001f)
            { detail = "sufit: góra glifu w płaszczyźnie"; return false; }

            // stok: góra możliwie w górę, nigdy w dół
            Vector3 slope = new Vector3(0.6f, 0.8f, 0f);
            Basis(slope, Vector3.forward, out right, out up);
            // Slope (0.6, 0.8, 0): up becomes (-0.8, 0.6, 0), which lies in the plane and has
            // positive y.
            if (Math.Abs(Vector3.Dot(up, slope)) > 0.001f || Math.Abs(Vector3.Dot(right, slope)) > 0.001f || up.y <= 0f)
            { detail = "stok: układ w płaszczyźnie, góra pod górę"; return false; }

            // obrót odpowiada osiom kręgu, promień bez zmian
            foreach (Vector3 nRaw in new[] { Vector3.forward, Vector3.down, slope.normalized, new Vector3(-1f, 0.2f, 0.3f).normalized })
            {
                // Frame Y must equal the normal for each of the four test normals.
                if (!eq(Rotate(Vector3.up, nRaw), nRaw)) { detail = "obrót Y → normalna"; return false; }
                for (int i = 0; i < 12; i++)
                {
                    Vector3 c0 = new Vector3(3f, 40f, -2f);
                    Vector3 p = RingPoint(c0, nRaw, 4f, i, 12);
                    if (Math.Abs(Vector3.Dot(p - c0, nRaw)) > 0.001f || Math.Abs((p - c0).magnitude - 4f) > 0.001f)
                    { detail = "granica w płaszczyźnie, promień bez zmian"; return false; }
                }
            }

            // glif podniesiony w kierunku normalnej, elementy spłaszczone na CHILD_OFF po normalnej
            Vector3 surf = new Vector3(10f, 30f, 10f);
            // Checks the glyph offset along the normal, the vertical drop in SurfacePoint and the
            // 2 cm ring centre.
            if (!eq(GlyphPos(surf, Vector3.forward, GlyphOff), surf + Vector3.forward * GlyphOff)
                || !eq(SurfacePoint(surf + Vector3.up * 1.2f, 1.2f), surf)
                || !eq(RingCenter(surf, Vector3.forward), surf + Vector3.forward * VisualGap))
            { detail = "znak i granica płasko 2–3 cm od powierzchni (0.40.592)"; return false; }
            // A point 1.2 off a +Z wall and LightOff higher must end ChildOff from the wall at the
            // same height.
            Vector3 child = Flatten(surf + Vector3.forward * 1.2f + Vector3.up * LightOff, surf, Vector3.forward, ChildOff);
            if (Math.Abs(Vector3.Dot(child - surf, Vector3.forward) - ChildOff) > 0.0001f
                || !eq(child - Vector3.forward * ChildOff, surf + Vector3.up * LightOff)
                || ThinEnough(0.5f) || !ThinEnough(0.02f))
            { detail = "spłaszczanie: nic nie odstaje od ściany"; return false; }

            // dopasowanie sondy: promień kamery
            if (!ProbeMatches(surf + Vector3.up * 1.2f, surf) || ProbeMatches(surf + new Vector3(1f, 1.2f, 0f), surf)
                || ProbeMatches(surf + Vector3.up * 9f, surf) || !ProbeMatches(surf + Vector3.up * 0.15f, surf))
            { detail = "dopasowanie promienia kamery"; return false; }

            // start sondy podłogi: pod sufitem, przed ścianą
            if (!(FloorProbeStart(surf, Vector3.down).y < surf.y) || !(FloorProbeStart(surf, Vector3.forward).z > surf.z))
            { detail = "przywołańce: podłoga pod sufitem, przed ścianą"; return false; }

            // Success text summarises the rules checked above.
            detail = "stare kręgi = up, stromo < 0,6 (stok i dach jak dotąd), ściana/sufit: znak i granica "
                + "płasko 2–3 cm od powierzchni (0.40.592), góra znaku = góra świata, bez wiszących "
                + "elementów, promień bez zmian";
            return true;
        }
    }
}

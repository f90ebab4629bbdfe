/*
 * Pure math helpers and a stats window for diagnosing jitter of a pillar carried by a ship. Pose7
 * holds a position and a rotation quaternion. ShipJitter compares poses against small thresholds,
 * moves world points into a root pose's local frame and checks them for closeness. It also decides
 * when a ring needs rebuilding, packs three counts into one comparable signature, and places
 * points on a circle. ShipJitterStats gathers maxima and counts after Begin, reports through Due
 * once a second has passed, and Flush turns them into one line and restarts the window.
 */
using System;
using System.Globalization;
using System.Text;

namespace MagiaRuniczna
{
    internal struct Pose7
    {
        internal float X, Y, Z, Qx, Qy, Qz, Qw;

        internal Pose7(float x, float y, float z, float qx, float qy, float qz, float qw)
        {
            X = x; Y = y; Z = z; Qx = qx; Qy = qy; Qz = qz; Qw = qw;
        }
    }

    internal static class ShipJitter
    {
        internal const float PoseEpsM = 0.0001f;
        internal const float PoseEpsQ = 0.000002f;
        internal const float LiftSameM = 0.005f;
        internal const float RingRadiusStep = 0.05f;
        internal const float ApartPollSeconds = 1f;
        internal const float LogEverySeconds = 1f;

        internal static bool PoseChanged(Pose7 a, Pose7 b)
        {
            float dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z;
            // Squared distance is compared with squared 0.1 mm to avoid a square root.
            if (dx * dx + dy * dy + dz * dz > PoseEpsM * PoseEpsM) return true;
            float dot = a.Qx * b.Qx + a.Qy * b.Qy + a.Qz * b.Qz + a.Qw * b.Qw;
            // q and -q are the same rotation, so b is flipped to a's hemisphere before comparing
            // components one by one.
            float sign = dot < 0f ? -1f : 1f;
            return Math.Abs(a.Qx - sign * b.Qx) > PoseEpsQ
                || Math.Abs(a.Qy - sign * b.Qy) > PoseEpsQ
                || Math.Abs(a.Qz - sign * b.Qz) > PoseEpsQ
                || Math.Abs(a.Qw - sign * b.Qw) > PoseEpsQ;
        }

        /// <summary>
        /// Applies the inverse root rotation to the offset from the root; example: root at (10,0,0)
        /// with identity rotation and world point (12,0,0) gives local (2,0,0).
        /// </summary>
        internal static void LocalOf(Pose7 root, float wx, float wy, float wz,
                                     out float lx, out float ly, out float lz)
        {
            float tx = wx - root.X, ty = wy - root.Y, tz = wz - root.Z;
            // The conjugate is used as the inverse, which holds only for unit quaternions.
            float qx = -root.Qx, qy = -root.Qy, qz = -root.Qz, qw = root.Qw;
            // Computes q×t + w·t, then v' = t + 2·q×(that), the standard way of rotating a vector
            // by a quaternion.
            float ix = qy * tz - qz * ty + qw * tx;
            float iy = qz * tx - qx * tz + qw * ty;
            float iz = qx * ty - qy * tx + qw * tz;
            lx = tx + 2f * (qy * iz - qz * iy);
            ly = ty + 2f * (qz * ix - qx * iz);
            lz = tz + 2f * (qx * iy - qy * ix);
        }

        internal static bool SameLocal(float ax, float ay, float az, float bx, float by, float bz)
        {
            float dx = ax - bx, dy = ay - by, dz = az - bz;
            // True when the two local points are within 5 mm of each other.
            return dx * dx + dy * dy + dz * dz <= LiftSameM * LiftSameM;
        }

        internal static bool UseDeck(bool verified, bool rigid)
        {
            return verified && rigid;
        }

        internal static bool RingNeedsRebuild(bool built, float builtRadius, float radius)
        {
            // Rebuilds on the first call and whenever the radius moves more than 0.05 from the
            // built radius; e.g. 3.00 built and 3.04 now keeps the ring.
            return !built || Math.Abs(radius - builtRadius) > RingRadiusStep;
        }

        internal static long ApartSig(int mine, int theirs, int enabledSolid)
        {
            // Keeps the low 20 bits of each value in its own field at bit 40, 20 or 0; example: 1,
            // 2, 3 gives (1<<40)|(2<<20)|3, and any change in one field changes the result.
            return ((long)(mine & 0xFFFFF) << 40) | ((long)(theirs & 0xFFFFF) << 20) | (enabledSolid & 0xFFFFF);
        }

        internal static bool ApartNeeded(long last, long now)
        {
            return last != now;
        }

        internal static void CirclePoint(int i, int count, float radius, float lift,
                                         out float x, out float y, out float z)
        {
            // Example: i 1 of count 4 with radius 2 gives angle π/2 and the point (≈0, lift, 2).
            float a = (float)i * (2f * (float)Math.PI / (float)count);
            x = (float)Math.Cos(a) * radius;
            y = lift;
            z = (float)Math.Sin(a) * radius;
        }
    }

    internal sealed class ShipJitterStats
    {
        /// <summary>
        /// A negative start means no window is open: Started and Due stay false until Begin.
        /// </summary>
        private float _start = -1f;
        private int _frames;
        private float _maxJumpMm;
        private float _maxLagM;
        private int _reproj;
        private int _lifts;
        private int _poseSets;
        private int _apart;

        internal bool Started { get { return _start >= 0f; } }
        internal int Frames { get { return _frames; } }
        internal float MaxJumpMm { get { return _maxJumpMm; } }
        internal float MaxLagM { get { return _maxLagM; } }

        internal void Begin(float now)
        {
            _start = now;
            _frames = 0;
            _maxJumpMm = 0f;
            _maxLagM = 0f;
            _reproj = 0;
            _lifts = 0;
            _poseSets = 0;
            _apart = 0;
        }

        internal void Frame() { _frames++; }
        internal void Jump(float mm) { if (mm > _maxJumpMm) _maxJumpMm = mm; }
        internal void Lag(float m) { if (m > _maxLagM) _maxLagM = m; }
        /// <summary>
        /// Zero and negative counts are ignored, so totals only grow.
        /// </summary>
        internal void Reprojects(int n) { if (n > 0) _reproj += n; }
        internal void Lifts(int n) { if (n > 0) _lifts += n; }
        internal void PoseSets(int n) { if (n > 0) _poseSets += n; }
        internal void Apart(int n) { if (n > 0) _apart += n; }

        internal bool Due(float now)
        {
            return _start >= 0f && (now - _start) >= ShipJitter.LogEverySeconds;
        }

        internal string Flush(float now, bool owner)
        {
            // The 1 ms floor keeps the per-second rates finite when Flush is called at the start
            // time.
            float secs = Math.Max(0.001f, now - _start);
            CultureInfo ci = CultureInfo.InvariantCulture;
            StringBuilder sb = new StringBuilder(256);
            sb.Append("Statek: drżenie słupa | rola: ").Append(owner ? "właściciel" : "gość")
              .Append(" | max skok pozycji słupa w układzie statku: ")
              .Append(_maxJumpMm.ToString("F2", ci)).Append(" mm")
              .Append(" | max odległość środka granicy od słupa: ")
              .Append(_maxLagM.ToString("F2", ci)).Append(" m")
              .Append(" | przerzuty granicy/fal na s: ")
              .Append((_reproj / secs).ToString("F1", ci))
              .Append(" | podniesienia RaiseGlyph na s: ")
              .Append((_lifts / secs).ToString("F1", ci))
              .Append(" | ustawienia pozycji słupa na klatkę: ")
              .Append(((float)_poseSets / (float)Math.Max(1, _frames)).ToString("F2", ci))
              .Append(" | przebudowy zderzeń KeepApart: ")
              .Append(_apart.ToString(ci))
              .Append(" | fps: ")
              .Append((_frames / secs).ToString("F0", ci));
            // Resets the counters and opens the next window at now, so each line covers the time
            // since the previous flush.
            Begin(now);
            return sb.ToString();
        }
    }
}

/*
 * Pure numeric rules for a leap-and-land move: flight time from distance and arc height, a
 * shrunken path radius, slope checks and lift from a surface normal's Y, target range, and yaw
 * turning at a capped rate. Nothing keeps state beyond the constants and the Nudges table. The two
 * self-test methods check these rules against fixed cases and return false on any mismatch.
 */
using System;

namespace RuneOfAnsuz;

internal static class AnsuzSeekerRules {
    internal const float MinNormalY = 0.5f;
    internal const float PathShrink = 0.1f;
    internal const float TurnRate    = 1800f; // °/s
    internal const float LandHold     = 0.4f;

    internal static float FlightTime(float distance) {
        return FlightTime(distance, 0f, 9.81f);
    }

    // Czas lotu: co najmniej wznoszenie i opadanie łuku o wysokości height + 2 m.
    internal static float FlightTime(float distance, float height, float gravity) {
        const float floor   = 18f;
        const float ceiling = 2.4f;
        // Gravity is floored at 0.1 so the square roots never divide by zero.
        float g    = Math.Max(PathShrink, Math.Abs(gravity));
        float apex = Math.Max(0f, height) + 2f;
        float arc  = (float)(Math.Sqrt(2f * apex / g) + Math.Sqrt(2f * (apex - height) / g));
        // Result is the largest of 1.2 s, distance/18 capped at 2.4 s, and the arc time; e.g.
        // distance 0, height 0, g 9.81 gives arc 2·√(4/9.81) ≈ 1.28 s.
        return Math.Max(Math.Max(1.2f, Math.Min(ceiling, distance / floor)), arc);
    }

    internal static float PathRadius(float r) {
        // Never below 0.05, so very small radii still give a usable path.
        return Math.Max(0.05f, r - PathShrink);
    }

    internal static bool StartOverlap(float distance) {
        return distance <= 0.0001f;
    }

    // Waga podniesienia: stały klirens 0.12 plus r·(1/ny-1).
    internal static float Lift(float normalY, float radius) {
        // Clamping ny to [0.5, 1] caps lift at 0.12 + r; ny 0.71 with r 0.4 gives 0.12 + 0.4·0.408
        // ≈ 0.283.
        float ny = Math.Max(MinNormalY, Math.Min(1f, normalY));
        return 0.12f + radius * (1f / ny - 1f);
    }
    internal static bool Landable(float normalY) {
        return normalY >= MinNormalY;
    }

    internal static readonly float[] Nudges =
        { 0f, 0.5f, 1f, -0.5f, 1.6f };

    internal static bool SelfTest() {
        bool ok = Landable(0.71f) && Landable(0.9f) && !Landable(0.3f);
        ok = ok && Math.Abs(Lift(1f, AnsuzSeekerRules.LandHold) - 0.12f) < 1e-4
                  && Lift(0.71f, AnsuzSeekerRules.LandHold) > 0.25f;
        ok = ok && StartOverlap(0f) && !StartOverlap(0.2f);
        ok = ok && PathRadius(AnsuzSeekerRules.LandHold) < AnsuzSeekerRules.LandHold
                  && Nudges[0] == 0f;
        return ok;
    }

    internal static float FaceYaw(float currentYaw, float dirX, float dirZ, float dt) {
        // A NaN or near-zero direction leaves the heading unchanged, only normalised.
        if (float.IsNaN(dirX) || float.IsNaN(dirZ)
                || dirX * dirX + dirZ * dirZ < 1e-6f)
            return Norm(currentYaw);
        // Yaw = 0 na +Z, rośnie w stronę +X.
        float tgt  = (float)(Math.Atan2(dirX, dirZ) * 180.0 / Math.PI);
        float diff = Delta(currentYaw, tgt);
        float step = TurnRate * Math.Max(0f, dt);
        // Snaps to the target once it is within one step; at dt 0.02 a step is 36°, so five calls
        // turn 0° to exactly 90°.
        return Norm(Math.Abs(diff) <= step
            ? tgt : currentYaw + Math.Sign(diff) * step);
    }

    internal static float Delta(float from, float to) {
        // C# % keeps the dividend's sign, so d starts in (-360, 360) and is folded into [-180,
        // 180]; 350→10 gives -340, then 20.
        float d = (to - from) % 360f;
        if (d > 180f)  d -= 360f;
        if (d < -180f) d += 360f;
        return d;
    }

    internal static float Norm(float a) {
        a %= 360f;
        // Maps any angle into [0, 360).
        if (a < 0f) a += 360f;
        return a;
    }

    internal static bool FaceDone(bool leapOver, bool landed, float sinceLand,
                                  float moveSq) {
        // Needs the leap finished, plus either movement (moveSq over 0.01) or landing held for at
        // least LandHold seconds.
        return leapOver
            && (moveSq > 0.01f || (landed && sinceLand >= LandHold));
    }

    internal static bool SelfTest540() {
        bool ok = Math.Abs(FaceYaw(0f, 1f, 0f, 0.02f) - 36f) < 0.01f;
        float yaw = 0f;
        for (int i = 0; i < 5; i++) yaw = FaceYaw(yaw, 1f, 0f, 0.02f);
        ok = ok && Math.Abs(yaw - 90f) < 0.01f;      // dokładnie w cel
        yaw = 0f;
        for (int i = 0; i < 5; i++) yaw = FaceYaw(yaw, 0f, -1f, 0.02f);
        ok = ok && Math.Abs(Delta(yaw, 180f)) < 0.01f;
        ok = ok && Math.Abs(FaceYaw(350f, 0.1736f, 0.9848f, 0.02f) - 10f)
                       < AnsuzSeekerRules.PathShrink; // skrót przez 0/360
        ok = ok && Math.Abs(FaceYaw(45f, 0f, 0f, 0.02f) - 45f) < 1e-4; // bez kursu
        ok = ok && !FaceDone(false, true, 1f, 1f)
          && !FaceDone(true,  true, 0.2f, 0f)
          && FaceDone(true,  true, AnsuzSeekerRules.LandHold, 0f)
          && FaceDone(true, false, 0f, 1f)
          && !FaceDone(true, false, 5f, 0f);
        return ok;
    }

    internal static bool Target(float x, float y, float z, float range) {
        if (float.IsNaN(x) || float.IsNaN(y) || float.IsNaN(z)
         || float.IsInfinity(x) || float.IsInfinity(y) || float.IsInfinity(z))
            return false;

        float dsq = x * x + y * y + z * z;
        // Compares squared lengths, so points closer than 1 unit or beyond range are rejected.
        return dsq >= 1f && dsq <= range * range;

    }
}

/*
 * Pure, stateless flight rules for a Raidho cloud, each taking plain floats and returning a
 * result, with NaN or infinite inputs turned into defaults, zero or a refusal. It covers how
 * carried weight and Shift scale speed, and how WSAD input relative to the look vector becomes a
 * velocity. It also bounds vertical speed between a floor over ground or water and a ceiling above
 * the higher of the two. The rest limits acceleration and derives bank angle, prices flight as
 * hover cost or accumulated growth scaled by height, and derives the cloud's size from one scale
 * factor. SelfTest runs fixed numeric cases through these rules and reports the first one that
 * fails.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna
{
  // Chmura Raidho (907): pełne WSAD względem kierunku spojrzenia.
  internal static class RaidhoCloudRules
  {
    /// <summary>
    /// DefSpeed is the base speed in m/s that SelfTest scales, for example 20 × 0.8 = 16;
    /// DefShiftMul is the Shift factor that SpeedMul applies before the weight floor.
    /// </summary>
    internal const float DefSpeed = 20f, DefShiftMul = 1.6f;
    // 933: chmura wolniej; Shift ×1,8.
    internal const float DefSpeed933 = 13f, DefShiftMul933 = 1.8f;
    // Klucze V2 — nie mieszaj z dawnymi wpisami 20/1.6 w BepInEx (stare wartości by zostały przy Reload).
    internal const string SpeedKey933 = "RaidhoChmuraPredkoscV2", ShiftMulKey933 = "RaidhoChmuraShiftMnozV2", HeightKey965 = "RaidhoChmuraWysokoscMaxV2";
    /// <summary>
    /// Defaults for hover cost per second, growth per minute without and with Shift, and the
    /// ceiling height above the reference surface; GrowLoad and CeilingY fall back to these when
    /// given non-finite values.
    /// </summary>
    internal const float DefHoverYps = 1f, DefLoadPerMin = 1f, DefShiftLoadPerMin = 1.5f, DefHeightCap = 45f;
    /// <summary>
    /// The range that SizeScale clamps every size setting into; BodyWidth, BodyThickness and
    /// WispTrail all go through it.
    /// </summary>
    internal const float DefSizeScale = 1f, DefSizeScaleMin = 0.5f, DefSizeScaleMax = 2.5f;
    /// <summary>
    /// Body shape inputs: BodyWidth adds twice DefBodyRadius, and BodyThickness adds
    /// DefBodyShapeHeight, to the largest particle size at end of life.
    /// </summary>
    internal const float DefBodyRadius = 0.82f, DefBodyShapeHeight = 0.06f;
    internal const float DefBodySizeMin = 0.42f, DefBodySizeMax = 0.56f, DefSizeOverLifeMax = 1.05f, DefBodyStartSpeedMax = 0.06f, DefBodyLifeMax = 1.4f;
    internal const float DefCloudOffsetY = -0.28f;
    internal const float DefWispRadius = 0.25f, DefWispSizeMax = 0.35f, DefWispSpeedMax = 1.8f, DefWispLifeMax = 1.2f;
    /// <summary>
    /// Legacy shape values kept next to the current ones; the shown methods compare only against
    /// LegacyWidthCore and LegacyWidthEnvelope.
    /// </summary>
    internal const float LegacyBodyRadius = 0.55f, LegacySizeMax = 1.6f, LegacySizeOverLifeMax = 1.15f, LegacyStartSpeedMax = 0.35f, LegacyLifeMax = 1.6f;
    /// <summary>
    /// Weight penalty defaults: 5% per 100 kg under the limit capped at 25%, 20% per 100 kg over,
    /// and a 20% speed floor. DefPer100Under (0.05) also serves as the dt cap in seconds in
    /// Approach and BankDegrees.
    /// </summary>
    internal const float DefPer100Under = 0.05f, DefUnderCap = 0.25f, DefPer100Over = 0.2f, DefMinFrac = 0.2f;
    /// <summary>
    /// DefAccel is the velocity change limit per second for Approach, DefFallSpeed is the FallVy
    /// limit, and DefGroundClear and DefWaterHover are the FloorY clearances used when the given
    /// ones are not finite.
    /// </summary>
    internal const float DefAccel = 14f, DefFallSpeed = 2.5f, DefGroundClear = 0.2f, DefWaterHover = 0.35f, DefHoldStart = 0.2f;
    internal const float DefBankScale = 18f, DefBankMax = 28f;
    internal const float DefRiseSpeed = 4f;
    internal const bool YawFromCameraForward = false;
    internal const float YawDeadzone = 0.4f;
    // Cięższe wysoko; do 15 m bez dopłaty.
    internal const float HeightLow = 15f, HeightHigh = 25f, MulMid = 1.15f, MulHigh = 1.3f;
    /// <summary>
    /// Maximum unpiloted sink in m/s while above the ceiling, applied by CeilVy.
    /// </summary>
    internal const float GlideSink = 1.5f;

    /// <summary>Shift: wystarczy dowolne ze źródeł (ZInput, pad, lewy lub prawy Shift).</summary>
    internal static bool ShiftAny(bool zinputRun, bool joyRun, bool rawLeftShift, bool rawRightShift)
    {
      // Any one true source is enough; no source overrides another.
      return zinputRun || joyRun || rawLeftShift || rawRightShift;
    }

    /// <summary>
    /// Absolute tolerance of 1e-5, so it suits values near the constants' scale, not very large
    /// magnitudes.
    /// </summary>
    internal static bool Eq(float a, float b)
    {
      return Math.Abs(a - b) <= 1e-5f;
    }

    internal static bool Finite(float v)
    {
      return !float.IsNaN(v) && !float.IsInfinity(v);
    }

    /// <summary>
    /// A finite value is clamped into [min, max]; a NaN or infinite value returns fallback as
    /// given, without clamping it.
    /// </summary>
    internal static float Setting(float value, float fallback, float min, float max)
    {
      return Finite(value) ? Math.Max(min, Math.Min(max, value)) : fallback;
    }

    /// <summary>Kara ciężaru udźwigu (per 100 kg). Pod limitem: 5% za 100 kg, najwyżej 25%; powyżej: +20% za 100 kg ponad.</summary>
    internal static float WeightPenalty(float carried, float limit, float per100Under, float underCap, float per100Over)
    {
      // Any non-finite argument yields no penalty rather than propagating NaN, which SelfTest
      // checks with NaN carried weight.
      if (!Finite(carried) || !Finite(limit) || !Finite(per100Under) || !Finite(underCap) || !Finite(per100Over))
        return 0f;
      carried = Math.Max(0f, carried);
      // The under-limit part counts weight only up to the limit and is clamped to [0, underCap];
      // for example 200 kg with limit 400 gives 0.05 × 2 = 0.10, and 500 kg with limit 600 gives
      // 0.25 (capped). A negative limit makes this part 0.
      float under = Math.Max(0f, Math.Min(Math.Max(0f, underCap), Math.Max(0f, per100Under) * (Math.Min(carried, limit) / 100f)));
      if (carried <= limit)
        return under;
      // Over the limit the excess adds 20% per 100 kg with no cap on top of the under-limit
      // part at the limit; for example 600 kg with limit 300 gives 0.15 + 0.6 = 0.75.
      return under + Math.Max(0f, per100Over) * ((carried - limit) / 100f);
    }

    /// <summary>Mnożnik prędkości: 1 − kara ciężaru (podłoga minFrac), × Shift.</summary>
    internal static float SpeedMul(float carried, float limit, bool shift, float shiftMul,
      float per100Under, float underCap, float per100Over, float minFrac)
    {
      // A non-positive or non-finite Shift factor is treated as no boost rather than stopping the
      // cloud.
      if (!Finite(shiftMul) || shiftMul <= 0f)
        shiftMul = 1f;
      if (!Finite(minFrac))
        minFrac = DefMinFrac;
      minFrac = Math.Max(0f, Math.Min(1f, minFrac));

      float wMul = shift ? shiftMul : 1f;
      float penalty = WeightPenalty(carried, limit, per100Under, underCap, per100Over);
      // The penalty can exceed 1 over the limit, so the fraction is held at 0 before the floor;
      // for example 100 kg with limit 300 and no Shift gives 1 − 0.05 = 0.95.
      float speedFrac = Math.Max(0f, 1f - penalty);
      float mul = wMul * speedFrac;
      // The minFrac floor is applied after the Shift multiplier; for example 3000 kg with limit
      // 300 gives a penalty of 5.55 and speed clamps to 0.2 even with Shift.
      return Math.Max(minFrac, mul);
    }

    /// <summary>Prędkość bazowa × mnożnik; 0 przy niepoprawnych danych.</summary>
    internal static float Speed(float baseSpeed, float mul)
    {
      // Both factors must be positive and finite; otherwise speed is 0, so the callers' velocity
      // functions get a zero speed and return zero velocity.
      return !Finite(baseSpeed) || baseSpeed <= 0f || !Finite(mul) || mul <= 0f ? 0f : baseSpeed * mul;
    }

    internal static float SizeScale(float v)
    {
      return Setting(v, DefSizeScale, DefSizeScaleMin, DefSizeScaleMax);
    }

    /// <summary>
    /// Heading in degrees measured from +Z toward +X: (0, 1) gives 0 and (1, 0) gives 90. A vector
    /// shorter than about 3e-4 gives 0, so no heading is derived from near-zero motion.
    /// </summary>
    internal static float YawDegrees(float vx, float vz)
    {
      if (!Finite(vx))
        vx = 0f;
      if (!Finite(vz))
        vz = 0f;
      if (vx * vx + vz * vz < 1e-7f)
        return 0f;
      return (float)(Math.Atan2(vx, vz) * (180.0 / Math.PI));
    }

    /// <summary>
    /// Exponential approach along the shorter arc. The difference is wrapped into [−180, 180]
    /// first; for example current 170 and target −170 gives diff +20, not −340.
    /// </summary>
    internal static float SmoothYaw(float current, float target, float dt, float rate)
    {
      float diff = target - current;
      while (diff > 180f)
        diff -= 360f;
      while (diff < -180f)
        diff += 360f;
      // The blend factor e = 1 − exp(−rate·dt) does not depend on frame rate; a non-positive rate
      // uses 8 and a negative dt freezes the yaw. Example: rate 8 and dt 0.1 give e ≈ 0.551, so
      // 170 moves to about 181, and the result is not wrapped back into [−180, 180].
      float e = 1f - (float)Math.Exp(-(rate <= 0f ? 8f : rate) * (dt < 0f ? 0f : dt));
      return current + diff * e;
    }

    internal static float BodyWidth(float scale)
    {
      float s = SizeScale(scale);
      // At scale 1: 2 × 0.82 + 0.56 × 1.05 = 2.228 m. The width grows linearly with the clamped
      // scale, so scale 2 doubles it, as SelfTest checks.
      return 2f * DefBodyRadius * s + DefBodySizeMax * s * DefSizeOverLifeMax;
    }

    internal static float BodyThickness(float scale)
    {
      float s = SizeScale(scale);
      // At scale 1: 0.06 + 0.56 × 1.05 = 0.648 m, inside the 0.5 to 0.7 m range that SelfTest
      // expects.
      return DefBodyShapeHeight * s + DefBodySizeMax * s * DefSizeOverLifeMax;
    }

    internal static float WispTrail(float scale)
    {
      float s = SizeScale(scale);
      // A fixed length per unit of scale: 2.59375 m at scale 1 and about 6.48 m at the 2.5
      // maximum. SelfTest checks only the scale 1 value against the 3 m limit.
      return 2.59375f * s;
    }

    /// <summary>Dawny obrys chmury (bez smug), do porównania.</summary>
    internal static float LegacyWidthCore() { return 2.94f; }
    internal static float LegacyWidthEnvelope() { return 4.06f; }

    /// <summary>Narost: dt sekund × load/min (z Shift osobna wartość) / 60.</summary>
    internal static float GrowLoad(float grow, float dt, bool shift, float perMin, float shiftPerMin)
    {
      // Negative or non-finite growth restarts from 0. A non-positive dt returns that cleaned
      // value without adding anything.
      if (!Finite(grow) || grow < 0f)
        grow = 0f;
      if (!Finite(dt) || dt <= 0f)
        return grow;
      // The per-minute rates are clamped to [0, 20], with defaults used for non-finite values; for
      // example 30 s without Shift adds 30 × 1 / 60 = 0.5, and 60 s with Shift adds 1.5.
      float m = shift
        ? Setting(shiftPerMin, DefShiftLoadPerMin, 0f, 20f)
        : Setting(perMin, DefLoadPerMin, 0f, 20f);
      return grow + dt * m / 60f;
    }

    internal static float HeightMul(float altitude)
    {
      // Three bands: up to and including 15 m costs ×1, above 15 m up to and including 25 m costs
      // ×1.15, and above 25 m costs ×1.3. A non-finite altitude counts as low.
      if (!Finite(altitude) || altitude <= HeightLow)
        return 1f;
      if (altitude <= HeightHigh)
        return MulMid;
      return MulHigh;
    }

    /// <summary>Koszt lotu: w zawisie stałe hoverYps, w ruchu narosły wzrost.</summary>
    internal static float FlightBurden(bool moving, float grow, float hoverYps)
    {
      // Moving charges only the accumulated growth and hovering charges only the fixed hover rate;
      // the two are never added. A negative or non-finite value costs 0.
      return moving
        ? (!Finite(grow) || grow <= 0f ? 0f : grow)
        : (!Finite(hoverYps) || hoverYps <= 0f ? 0f : hoverYps);
    }

    /// <summary>WSAD steruje dopiero powyżej martwej strefy 0,02.</summary>
    internal static bool IsSteering(float forward, float strafe)
    {
      // The 0.02 threshold matches the release check in the WSAD DesiredVelocity, so input counted
      // as steering here also produces motion there.
      return Finite(forward) && Finite(strafe)
        && (Math.Abs(forward) >= 0.02f || Math.Abs(strafe) >= 0.02f);
    }

    internal static bool CanStartCloud(float freeY, float hoverYps)
    {
      // A non-positive or non-finite hover cost falls back to DefHoverYps, so there is always a
      // positive amount required to start.
      float c = Finite(hoverYps) && hoverYps > 0f ? hoverYps : DefHoverYps;
      // The 0.0005 slack absorbs rounding: 0.9996 + 0.0005 ≥ 1 passes, while 0.9 fails. A NaN free
      // amount never passes.
      return Finite(freeY) && freeY + 0.0005f >= c;
    }

    internal static bool CanAfford(float freeY, float costYps)
    {
      // A cost that is non-finite, zero or negative is always affordable, even with NaN free
      // resource; a positive cost needs finite freeY of at least that cost.
      return !Finite(costYps) || costYps <= 0f || (Finite(freeY) && freeY >= costYps);
    }

    /// <summary>Trzymanie chmury: przy starcie wystarczy dodatni zapas; w locie nie przerywa, dopóki freeY nie spadnie poniżej −0,01.</summary>
    internal static bool KeepFlying(float freeY, bool alreadyHeld)
    {
      // Before the cloud is held, any free amount of at least 0.0001 is enough. Once held, flight
      // continues down to −0.01, so small overspending in a frame does not end it.
      return !alreadyHeld ? (CanAfford(freeY, 0.0001f) && Finite(freeY)) : (Finite(freeY) && freeY >= -0.01f);
    }

    internal static bool KeepFlying(float freeY, bool alreadyHeld, float costYps)
    {
      // Same hold rule, but the start check uses the real cost, so with cost 2 a free amount of 1
      // cannot start and −0.005 can keep an existing flight.
      return !alreadyHeld ? CanAfford(freeY, costYps) : (Finite(freeY) && freeY >= -0.01f);
    }

    /// <summary>Wysokość lotu i sufit liczymy od terenu gracza, nie od morza.</summary>
    internal static float Altitude(float y, float groundY)
    {
      // Returns 0 when either height is not finite, which HeightMul treats as the lowest band.
      return !Finite(y) || !Finite(groundY) ? 0f : y - groundY;
    }

    /// <summary>Lądujemy na gruncie; nad wodą robimy zawis nad powierzchnią, żeby nie wchodzić w falę.</summary>
    internal static float FloorY(float groundY, float waterY, float groundClear, float waterHover)
    {
      if (!Finite(groundY))
        groundY = 0f;
      // Clearance defaults to DefGroundClear when not finite and is never negative; a NaN ground
      // height counts as 0.
      float g = groundY
        + (Finite(groundClear) ? Math.Max(0f, groundClear) : DefGroundClear);
      // Water only raises the floor when its surface is more than 0.05 above the ground; for
      // example ground 2 and water 10 give max(2.2, 10.35) = 10.35, while water 0 over ground 10
      // gives 10.2.
      return !Finite(waterY) || waterY <= groundY + 0.05f ? g : Math.Max(g, waterY + (Finite(waterHover) ? Math.Max(0f, waterHover) : DefWaterHover));
    }

    /// <summary>Punkt odniesienia sufitu i pasma: grunt albo morze — wyżej (nad falą ma mieć ten sam dystans co nad lądem).</summary>
    internal static float HeightRefY(float groundY, float waterY)
    {
      if (!Finite(groundY)) groundY = 0f;
      // A NaN ground height becomes 0 before the comparison, so HeightRefY(NaN, 30) returns 30,
      // and a NaN water height leaves the ground height.
      return Finite(waterY) && waterY > groundY ? waterY : groundY;
    }

    /// <summary>Sufit: wysokość cap nad podaną powierzchnią odniesienia.</summary>
    internal static float CeilingY(float groundY, float cap)
    {
      // The cap is at least 1 m, so a zero or negative cap setting still leaves some room above
      // the reference surface.
      return (Finite(groundY) ? groundY : 0f) + Math.Max(1f, Finite(cap) ? cap : DefHeightCap);
    }

    /// <summary>Nad sufitem nie pozwalamy na dalszy wznos, pilot sam schodzi; pod sufitem pion wynosi 0.</summary>
    internal static float CeilVy(float fromY, float ceil, float vy, float dt, bool pilotDown)
    {
      // NaN vertical speed becomes 0; when either height is not finite, the speed passes through
      // with no ceiling rule.
      if (!Finite(vy)) vy = 0f;
      if (!Finite(fromY) || !Finite(ceil)) return vy;
      // When fromY ≤ ceil, the quotient is non-negative, so this branch returns 0 for any vy;
      // SelfTest checks this at 39.9 and 40 with vy 9.
      if (fromY <= ceil)
        return Math.Min(0f, (ceil - fromY) / Math.Max(dt, 1e-4f)); // nie przestrzelić capu
      vy = Math.Min(vy, 0f); // w górę już nie wchodzimy
      // Ponad sufitem bez pilota: opad najwyżej GlideSink m/s.
      return pilotDown ? vy : Math.Max(vy, -GlideSink);
    }

    /// <summary>Pion klampujemy do pasma podłoga..sufit, żeby spojrzenie nie wyrzucało poza granicę.</summary>
    internal static float ClampVertical(float y, float groundY, float waterY, float desiredVy, float cap, float groundClear, float waterHover)
    {
      if (!Finite(desiredVy))
        desiredVy = 0f;
      // A non-finite position gives 0 vertical speed whatever was requested.
      if (!Finite(y))
        return 0f;
      float floor = FloorY(groundY, waterY, groundClear, waterHover);
      // The ceiling is measured from the higher of ground and water. Over sea with ground −40,
      // water 30 and cap 30, the ceiling is 60, so at 55 a climb of 2 passes.
      float ceil = CeilingY(HeightRefY(groundY, waterY), cap);
      if (y >= ceil && desiredVy > 0f)
        desiredVy = 0f;
      // The 0.25 band above the ceiling only blocks climbing; beyond it the result is at most
      // −1.5, so y 61 with ceiling 60 is pushed down.
      if (y > ceil + 0.25f)
        desiredVy = Math.Min(desiredVy, -1.5f);
      // At or below the floor only descent is removed, so climbing out is still allowed; for
      // example y 10.2 over ground 10 turns −4 into 0.
      if (y <= floor && desiredVy < 0f)
        desiredVy = 0f;
      return desiredVy;
    }

    /// <summary>Płaski kierunek ze spojrzenia, zapasowo z kierunku body. Bez obu → +Z.</summary>
    internal static void FlatLook(float lookX, float lookY, float lookZ, float bodyX, float bodyZ, out float x, out float z)
    {
      x = 0f;
      z = 1f;
      // The horizontal part of the look must be at least 0.05 long, so a nearly vertical look is
      // not used for a heading and falls back to the body direction.
      float h = Finite(lookX) && Finite(lookZ) ? (float)Math.Sqrt(lookX * lookX + lookZ * lookZ) : 0f;
      if (h >= 0.05f)
      {
        x = lookX / h;
        z = lookZ / h;
        return;
      }

      // The body direction only needs length 0.001. If it is shorter or not finite, the +Z default
      // set above is left.
      float h2 = Finite(bodyX) && Finite(bodyZ) ? (float)Math.Sqrt(bodyX * bodyX + bodyZ * bodyZ) : 0f;
      if (h2 >= 0.001f)
      {
        x = bodyX / h2;
        z = bodyZ / h2;
      }
    }

    /// <summary>Wektor spojrzenia przeskalowany do zadanej prędkości.</summary>
    internal static void DesiredVelocity(float lookX, float lookY, float lookZ, float speed, out float vx, out float vy, out float vz)
    {
      vx = vy = vz = 0f;
      if (!Finite(lookX) || !Finite(lookY) || !Finite(lookZ) || !Finite(speed) || speed <= 0f) return;
      float len = (float)Math.Sqrt(lookX * lookX + lookY * lookY + lookZ * lookZ);
      // A look vector shorter than 0.001 gives no motion instead of dividing by a tiny length.
      if (len < 1e-3f) return;
      // The look direction is rescaled to exactly speed; for example look (3, 0, 4) at speed 10
      // has length 5, so s = 2 and the velocity is (6, 0, 8).
      float s = speed / len;
      vx = lookX * s; vy = lookY * s; vz = lookZ * s;
    }

    /// <summary>Ruch WSAD względem spojrzenia: W/S wzdłuż, A/D bokiem w poziomie, W+D po skosie bez przekraczania prędkości.</summary>
    internal static void DesiredVelocity(float lookX, float lookY, float lookZ, float forward, float strafe, float speed, out float vx, out float vy, out float vz)
    {
      vx = vy = vz = 0f;
      if (!Finite(lookX) || !Finite(lookY) || !Finite(lookZ) || !Finite(speed) || speed <= 0f)
        return;
      if (!Finite(forward)) forward = 0f;
      if (!Finite(strafe)) strafe = 0f;
      // Inputs are clamped to [−1, 1] so keyboard or pad values above 1 cannot exceed the base
      // speed.
      forward = forward > 1f ? 1f : forward < -1f ? -1f : forward;
      strafe = strafe > 1f ? 1f : strafe < -1f ? -1f : strafe;
      // puść klawisze — zostajemy gdzie jesteśmy, żaden dryf do przodu
      if (Math.Abs(forward) < 0.02f && Math.Abs(strafe) < 0.02f)
        return;

      float lenLook = (float)Math.Sqrt(lookX * lookX + lookY * lookY + lookZ * lookZ);
      if (lenLook < 1e-3f)
        return;
      float lx = lookX / lenLook;
      float lyLook = lookY / lenLook;
      float lz = lookZ / lenLook;
      // The strafe axis (lookZ, −lookX), normalised, is horizontal and perpendicular to the look;
      // looking along +Z gives +X, which SelfTest treats as D to the right.
      float flat = (float)Math.Sqrt(lookX * lookX + lookZ * lookZ);
      float tx;
      float tz;
      if (flat >= 1e-3f)
      {
        tx = lookZ / flat;
        tz = -lookX / flat;
      }
      else
      {
        // When looking almost straight up or down, the horizontal look vanishes, so strafe uses
        // +X.
        tx = 1f;
        tz = 0f;
      }
      float wx = lx * forward + tx * strafe;
      // Only forward input carries the look's vertical part, so W climbs when looking up, while
      // A/D stay level.
      float wy = lyLook * forward;
      float wz = lz * forward + tz * strafe;
      float len = (float)Math.Sqrt(wx * wx + wy * wy + wz * wz);
      if (len < 1e-3f)
        return;
      // The input magnitude is capped at 1, so diagonals are not faster. For example, W+D looking
      // at +Z gives w = (1, 0, 1) of length √2 and mag 1, so each component is 20/√2 ≈ 14.14 and
      // the total is 20. Half forward alone gives mag 0.5 and speed 10.
      float mag = (float)Math.Sqrt(forward * forward + strafe * strafe);
      if (mag > 1f)
        mag = 1f;
      float k = speed * mag / len;
      vx = wx * k;
      vy = wy * k;
      vz = wz * k;
    }

    /// <summary>Ruch przyspiesza/hamuje do zadanej prędkości o ograniczony przyrost na sekundę, żeby start i nagłe zmiany kierunku nie szarpały chmurą.</summary>
    internal static void Approach(ref float vx, ref float vy, ref float vz, float dx, float dy, float dz, float accel, float dt)
    {
      if (!Finite(dt) || dt <= 0f)
        return;
      // A non-positive or non-finite acceleration means no smoothing, so velocity jumps to the
      // target.
      if (!Finite(accel) || accel <= 0f)
      {
        vx = dx; vy = dy; vz = dz;
        return;
      }
      // dt is capped at 0.05 s, so a long frame cannot make one large jump. SelfTest uses accel 10
      // and dt 1, which becomes 10 × 0.05 = 0.5 m/s toward the target of 20.
      dt = Math.Min(dt, DefPer100Under);
      float maxStep = accel * dt;
      float ex = dx - vx;
      float ey = dy - vy;
      float ez = dz - vz;
      if (!Finite(ex) || !Finite(ey) || !Finite(ez))
        return;
      float err = (float)Math.Sqrt(ex * ex + ey * ey + ez * ez);
      // Within one step of the target, or practically on it, the velocity snaps exactly; for
      // example 19.9 toward 20 with step 14 × 0.02 = 0.28 lands on 20.
      if (err <= maxStep || err < 1e-4f)
      {
        vx = dx; vy = dy; vz = dz;
        return;
      }
      // The step is along the error vector, so all three axes reach the target together instead of
      // each axis being limited on its own.
      float k = maxStep / err;
      vx += ex * k; vy += ey * k; vz += ez * k;
    }

    /// <summary>Przechył lotu z przyspieszenia poprzecznego do kierunku ruchu, ograniczony do maxDeg.</summary>
    internal static float BankDegrees(float vx, float vz, float prevVx, float prevVz, float dt, float scale, float maxDeg)
    {
      if (!Finite(dt) || dt < 1e-4f || !Finite(vx) || !Finite(vz) || !Finite(prevVx) || !Finite(prevVz))
        return 0f;
      // The same 0.05 s dt cap as in Approach keeps a long frame from shrinking the computed
      // acceleration.
      dt = Math.Min(dt, DefPer100Under);
      float ax = (vx - prevVx) / dt;
      float az = (vz - prevVz) / dt;
      float spd = (float)Math.Sqrt(vx * vx + vz * vz);
      // Below 0.15 m/s the heading is unreliable, so there is no bank.
      if (spd < 0.15f)
        return 0f;
      float rx = -vz / spd;
      float rz = vx / spd;
      // side is the acceleration along the perpendicular (−vz, vx)/spd, which is the turning
      // component; acceleration along the motion does not bank.
      float side = ax * rx + az * rz;
      if (!Finite(scale))
        scale = DefBankScale;
      if (!Finite(maxDeg) || maxDeg <= 0f)
        maxDeg = DefBankMax;
      // Dividing by at least 1 keeps low speeds from inflating the angle. In the SelfTest case, v
      // (10, 0) from (8, 2) over 0.05 s gives a = (40, −40), side −40, and −40 / 10 × 18 = −72,
      // which is clamped to −28.
      float deg = (side / Math.Max(1f, spd)) * scale;
      if (deg > maxDeg)
        deg = maxDeg;
      if (deg < -maxDeg)
        deg = -maxDeg;
      return deg;
    }

    /// <summary>Krok ruchu skrócony do wolnej drogi przed kolizją.</summary>
    internal static float Step(float wanted, float clear)
    {
      // A non-positive wanted step or clear distance gives no movement, so a blocked path stops
      // motion and never reverses it.
      if (!Finite(wanted) || wanted <= 0f)
        return 0f;
      if (!Finite(clear) || clear <= 0f)
        return 0f;
      return Math.Min(wanted, clear);
    }

    /// <summary>Opadanie nie szybsze niż fallSpeed m/s.</summary>
    internal static float FallVy(float vy, float fallSpeed)
    {
      // A non-positive or non-finite limit uses DefFallSpeed. A NaN vy returns the full permitted
      // fall, while upward speed passes unchanged.
      if (!Finite(fallSpeed) || fallSpeed <= 0f)
        fallSpeed = DefFallSpeed;
      if (!Finite(vy)) return -fallSpeed;
      return Math.Max(vy, -fallSpeed);
    }

    /// <summary>
    /// Checks run in order. The first mismatch stores its description in detail and returns false;
    /// only when all pass does detail get the summary text and the result become true.
    /// </summary>
    internal static bool SelfTest(out string detail)
    {
      detail = "";
      // Weight penalty cases: zero weight, under the limit, at the under-limit cap, exactly at the
      // limit (still the under-limit rule, 0.15), and over it (0.75).
      if (Math.Abs(WeightPenalty(0f, 300f, DefPer100Under, DefUnderCap, DefPer100Over)) > 1e-6f) { detail = "0 kg = bez kary"; return false; }
      if (Math.Abs(WeightPenalty(200f, 400f, DefPer100Under, DefUnderCap, DefPer100Over) - 0.10f) > 1e-5f) { detail = "200 kg pod limitem = −10%"; return false; }
      if (Math.Abs(WeightPenalty(500f, 600f, DefPer100Under, DefUnderCap, DefPer100Over) - 0.25f) > 1e-5f) { detail = "500 kg pod limitem, cap −25%"; return false; }
      if (Math.Abs(WeightPenalty(300f, 300f, DefPer100Under, DefUnderCap, DefPer100Over) - 0.15f) > 1e-5f) { detail = "na limicie 300 kg = −15% (jeszcze pod/równe)"; return false; }
      if (Math.Abs(WeightPenalty(600f, 300f, DefPer100Under, DefUnderCap, DefPer100Over) - 0.75f) > 1e-5f) { detail = "300 nad limitem = −15% −60%"; return false; }
      if (Math.Abs(SpeedMul(0f, 300, false, DefShiftMul, DefPer100Under, DefUnderCap, DefPer100Over, DefMinFrac) - 1f) > 1e-5f) { detail = "pusty = 100%"; return false; }
      if (Math.Abs(SpeedMul(0f, 300, true, DefShiftMul, DefPer100Under, DefUnderCap, DefPer100Over, DefMinFrac) - DefShiftMul) > 1e-5f) { detail = "Shift ×1,6"; return false; }
      if (Math.Abs(Speed(DefSpeed, 0.8f) - 16f) > 1e-5f) { detail = "20 m/s × 0,8"; return false; }
      // 3000 kg over a 300 kg limit drives the fraction to 0, so the result must equal the 0.2
      // floor exactly.
      float heavy = SpeedMul(3000f, 300, false, DefShiftMul, DefPer100Under, DefUnderCap, DefPer100Over, DefMinFrac);
      if (Math.Abs(heavy - DefMinFrac) > 1e-5f) { detail = "przeciążenie: prędkość nie poniżej 20% (jest " + heavy.ToString("0.###") + ")"; return false; }
      if (SpeedMul(100f, 300f, false, DefShiftMul, DefPer100Under, DefUnderCap, DefPer100Over, DefMinFrac) < DefMinFrac - 1e-5f) { detail = "podłoga 20%"; return false; }
      if (WeightPenalty(float.NaN, 300f, DefPer100Under, DefUnderCap, DefPer100Over) != 0f) { detail = "NaN ciężar"; return false; }
      // Hover costs the fixed rate while moving costs only growth; with zero growth, moving costs
      // nothing, and hovering ignores growth.
      if (Math.Abs(FlightBurden(false, 0f, 1f) - DefHoverYps) > 1e-6f || FlightBurden(true, 0f, DefHoverYps) != 0f)
      { detail = "zawis 1 Y/s, ruch start 0"; return false; }
      if (Math.Abs(FlightBurden(true, 2.5f, DefHoverYps) - 2.5f) > 1e-6f || Math.Abs(FlightBurden(false, 2.5f, DefHoverYps) - DefHoverYps) > 1e-6f)
      { detail = "zawis nie sumuje naroslego; ruch = wzrost"; return false; }
      // Growth is linear in time: 60 s → 1 (1.5 with Shift), 120 s → 2 and 30 s → 0.5.
      if (Math.Abs(GrowLoad(0f, 60f, false, DefLoadPerMin, DefShiftLoadPerMin) - DefLoadPerMin) > 1e-4f) { detail = "1 min bez Shift = 1 Y/s"; return false; }
      if (Math.Abs(GrowLoad(0f, 60f, true, DefLoadPerMin, DefShiftLoadPerMin) - DefShiftLoadPerMin) > 1e-4f) { detail = "1 min z Shift = 1,5 Y/s"; return false; }
      if (Math.Abs(GrowLoad(0f, 120f, false, DefLoadPerMin, DefShiftLoadPerMin) - 2f) > 1e-4f) { detail = "2 min bez Shift = 2 Y/s"; return false; }
      if (Math.Abs(GrowLoad(0f, 30f, false, DefLoadPerMin, DefShiftLoadPerMin) - 0.5f) > 1e-4f) { detail = "wzrost plynie w polowie minuty"; return false; }
      if (IsSteering(0f, 0f) || !IsSteering(1f, 0f) || IsSteering(0.01f, 0f)) { detail = "IsSteering martwa strefa"; return false; }
      if (!CanStartCloud(1f, 1f) || CanStartCloud(0.9f, 1f) || !CanStartCloud(0.9996f, 1f) || CanStartCloud(float.NaN, 1f))
      { detail = "start chmury: 1 Y/s wolnego"; return false; }
      if (!CanAfford(1f, 1f) || !CanAfford(10f, 1f) || CanAfford(0.99f, 1f) || !CanAfford(0f, 0f)) { detail = "stać na start"; return false; }
      // A held flight survives −0.005 but not −0.02 given the −0.01 tolerance; a new flight with
      // cost 2 needs free ≥ 2.
      if (!KeepFlying(-0.005f, true, 2f) || KeepFlying(-0.02f, true, 2f) || !KeepFlying(2f, false, 2f) || KeepFlying(1f, false, 2f))
      { detail = "utrzymanie / wyczerpanie przepływu"; return false; }
      // The band edges are inclusive: exactly 15 stays ×1, and exactly 25 stays ×1.15.
      if (HeightMul(10f) != 1f || HeightMul(HeightLow) != 1f || HeightMul(20f) != MulMid || HeightMul(HeightHigh) != MulMid || HeightMul(30f) != MulHigh || HeightMul(float.NaN) != 1f)
      { detail = "koszt lotu wg wysokości 1 / 1,15 / 1,3"; return false; }
      if (Math.Abs(Altitude(40f, 10f) - 30f) > 1e-5f) { detail = "wysokość nad gruntem"; return false; }
      if (Math.Abs(FloorY(10f, 0f, DefGroundClear, DefWaterHover) - (10f + DefGroundClear)) > 1e-5f) { detail = "podłoga na lądzie"; return false; }
      if (Math.Abs(FloorY(2f, 10f, DefGroundClear, DefWaterHover) - 10f - DefWaterHover) > 1e-5f) { detail = "zawis nad wodą"; return false; }
      if (Math.Abs(CeilingY(10f, 30f) - 40f) > 1e-5f) { detail = "sufit 30 m nad gruntem"; return false; }
      // The vertical band over land with ground 10 and cap 30 has its ceiling at 40 and its floor
      // at 10.2; the four calls test no climb at the cap, forced descent above it, no descent at
      // the floor, and free climbing inside.
      if (ClampVertical(40f, 10f, 0f, 5f, 30f, DefGroundClear, DefWaterHover) != 0f) { detail = "na capie nie wznosi"; return false; }
      if (ClampVertical(41f, 10f, 0f, 2f, 30f, DefGroundClear, DefWaterHover) >= 0f) { detail = "ponad capem schodzi"; return false; }
      if (ClampVertical(10.2f, 10f, 0f, -4f, 30f, DefGroundClear, DefWaterHover) != 0f) { detail = "nie wchodzi w grunt"; return false; }
      if (ClampVertical(20f, 10f, 0f, 3f, 30f, DefGroundClear, DefWaterHover) != 3f) { detail = "w pasie swobodny pion"; return false; }
      if (CeilVy(70f, 40f, -1.2f, 0.02f, false) != -1.2f || CeilVy(70f, 40f, 2f, 0.02f, false) != 0f || CeilVy(70f, 40f, -40f, 0.02f, false) != -GlideSink)
      { detail = "nad klifem szybowanie, bez skoku do sufitu"; return false; }
      if (CeilVy(70f, 40f, -6f, 0.02f, true) != -6f) { detail = "pilot sam schodzi szybciej"; return false; }
      if (CeilVy(39.9f, 40f, 9f, 0.02f, false) != 0f || CeilVy(40f, 40f, 9f, 0.02f, false) != 0f) { detail = "pod sufitem jak dotąd"; return false; }
      // Over sea with ground −40 and water 30, the ceiling is 60: climbing is allowed at 55,
      // blocked at 60, and replaced by descent at 61.
      if (HeightRefY(-40f, 30f) != 30f || HeightRefY(10f, 0f) != 10f || HeightRefY(10f, float.NaN) != 10f || HeightRefY(float.NaN, 30f) != 30f) { detail = "odniesienie = max(grunt, woda)"; return false; }
      // nad morzem sufit liczony od wody, nie od dna
      if (ClampVertical(55f, -40f, 30f, 2f, 30f, DefGroundClear, DefWaterHover) != 2f)
      { detail = "nad morzem wznosi do 30 m nad wodą"; return false; }
      if (ClampVertical(60f, -40f, 30f, 2f, 30f, DefGroundClear, DefWaterHover) != 0f || ClampVertical(61f, -40f, 30f, 2f, 30f, DefGroundClear, DefWaterHover) >= 0f)
      { detail = "nad morzem sufit od powierzchni"; return false; }
      // DesiredVelocity: na wprost / w górę / po skosie zachowuje długość speed
      const float eps = 1e-4f;
      float vx;
      float vy;
      float vz;
      DesiredVelocity(0f, 0f, 1f, DefSpeed, out vx, out vy, out vz);
      if (Math.Abs(vx) > 1e-5f || Math.Abs(vy) > 1e-5f || Math.Abs(vz - DefSpeed) > eps)
      { detail = "spojrzenie poziomo"; return false; }
      DesiredVelocity(0f, 1f, 0f, 10f, out vx, out vy, out vz);
      if (Math.Abs(vx) > 1e-5f || Math.Abs(vy - 10f) > eps || Math.Abs(vz) > 1e-5f)
      { detail = "spojrzenie w górę"; return false; }
      DesiredVelocity(3f, 0f, 4f, 10f, out vx, out vy, out vz);
      if (Math.Abs(vx - 6f) > eps || Math.Abs(vz - 8f) > eps) { detail = "yaw 3-4-5"; return false; }
      DesiredVelocity(0f, 0f, 0f, 10f, out vx, out vy, out vz);
      if (vx != 0f || vy != 0f || vz != 0f) { detail = "zerowy wektor spojrzenia"; return false; }
      // Zero input must give zero velocity even with a valid look, so the cloud hovers instead of
      // drifting forward.
      DesiredVelocity(0f, 0f, 1f, 0f, 0f, DefSpeed, out vx, out vy, out vz);
      if (vx != 0f || vy != 0f || vz != 0f) { detail = "bez WSAD zawis, nie leci sam"; return false; }
      // W/S: wzdłuż spojrzenia; A/D: bokiem; W+D: przekątnie nie szybciej niż speed
      DesiredVelocity(0f, 0f, 1f, 1f, 0f, DefSpeed, out vx, out vy, out vz);
      if (Math.Abs(vz - DefSpeed) > eps) { detail = "W wzdłuż spojrzenia"; return false; }
      DesiredVelocity(0f, 0f, 1f, -1f, 0f, DefSpeed, out vx, out vy, out vz);
      if (Math.Abs(vz + DefSpeed) > eps) { detail = "S do tyłu"; return false; }
      DesiredVelocity(0f, 0f, 1f, 0f, 1f, DefSpeed, out vx, out vy, out vz);
      if (Math.Abs(vx - DefSpeed) > eps || Math.Abs(vy) > 1e-5f || Math.Abs(vz) > eps) { detail = "D straf w prawo"; return false; }
      DesiredVelocity(0f, 0f, 1f, 0f, -1f, DefSpeed, out vx, out vy, out vz);
      if (Math.Abs(vx + DefSpeed) > eps) { detail = "A straf w lewo"; return false; }
      DesiredVelocity(0f, 0f, 1f, 1f, 1f, DefSpeed, out vx, out vy, out vz);
      if (Math.Abs((float)Math.Sqrt(vx * vx + vy * vy + vz * vz) - DefSpeed) > 1e-3f) { detail = "W+D nie szybsze niż baza"; return false; }
      // Approach: duży dt nie przyspiesza szybciej
      float ax = 0f, ay = 0f, az = 0f;
      // Approach is called from rest, so ay and az stay 0 and only ax is checked.
      Approach(ref ax, ref ay, ref az, DefSpeed, 0f, 0f, 10f, 1f);
      if (Math.Abs(ax - 0.5f) > eps) { detail = "accel 10 m/s², dt ograniczony do 0,05 s → 0,5 m/s"; return false; }
      ax = 19.9f;
      Approach(ref ax, ref ay, ref az, DefSpeed, 0f, 0f, DefAccel, 0.02f);
      if (Math.Abs(ax - DefSpeed) > eps) { detail = "dobicie do zadanej"; return false; }
      // Step cases: a 1.2 m step is cut to 0.4 m of clearance, a 0.5 m step fits within 2 m, and
      // no clearance gives 0.
      if (Step(DefWispLifeMax, YawDeadzone) != YawDeadzone || Step(0.5f, 2f) != 0.5f || Step(1f, 0f) != 0f) { detail = "kolizja skraca krok"; return false; }
      if (FallVy(-9f, DefFallSpeed) != -DefFallSpeed || FallVy(-1f, DefFallSpeed) != -1f) { detail = "łagodny opad"; return false; }
      // Only range is checked: the −72° raw bank must be clamped within ±28°.
      float bank = BankDegrees(10f, 0f, 8f, 2f, DefPer100Under, DefBankScale, DefBankMax);
      if (!Finite(bank) || Math.Abs(bank) > DefBankMax + 1e-6f) { detail = "bank"; return false; }
      if (!Eq(DefSpeed, 20f) || !Eq(DefShiftMul, 1.6f) || !Eq(DefHoverYps, 1f) || !Eq(DefLoadPerMin, 1f) || !Eq(DefShiftLoadPerMin, 1.5f) || !Eq(DefHeightCap, DefHeightCap) || !Eq(DefPer100Under, DefPer100Under) || !Eq(DefUnderCap, 0.25f) || !Eq(DefPer100Over, 0.2f) || !Eq(DefMinFrac, 0.2f)) { detail = "domyślne liczby 907"; return false; }
      // The fixed legacy widths must sit near 2.9 m and 4.1 m for comparison with the current
      // shape.
      if (LegacyWidthCore() < 2.8f || LegacyWidthCore() > 3.1f || LegacyWidthEnvelope() < 3.9f || LegacyWidthEnvelope() > 4.3f) { detail = "dawny obrys ~2,9 / ~4,1 m"; return false; }
      float w = BodyWidth(DefSizeScale);
      float t = BodyThickness(DefSizeScale);
      float trail = WispTrail(DefSizeScale);
      if (w < 2f || w > 2.5f) { detail = "szerokosc 2-2,5 m (jest " + w.ToString("0.###") + ")"; return false; }
      if (t < 0.5f || t > 0.7f) { detail = "grubosc 0,5-0,7 m (jest " + t.ToString("0.###") + ")"; return false; }
      if (trail > 3.0001f || trail < 1f) { detail = "smugi max 3 m (jest " + trail.ToString("0.###") + ")"; return false; }
      // Scale checks: doubling the scale doubles the width, and values of 0.1 and 9 must be
      // clamped into [0.5, 2.5].
      if (Math.Abs(BodyWidth(2f) - w * 2f) > 1e-4f || !Eq(SizeScale(DefSizeScale), DefSizeScale) || SizeScale(0.1f) < DefSizeScaleMin - 1e-5f || SizeScale(9f) > DefSizeScaleMax + 1e-5f)
      { detail = "skala rozmiaru"; return false; }
      detail = "chmura Raidho: kara ciężaru, WSAD, zawis 1 Y/s, wzrost 1/1,5 na minutę, obrys 2,3×0,6 m, cap 45 m";
      return true;
    }
  }
}

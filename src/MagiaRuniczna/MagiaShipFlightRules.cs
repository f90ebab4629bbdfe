/*
 * Pure ship-flight rules with no game dependencies, so every rule works on plain floats, strings
 * and booleans. Ship level picks vertical speed, upkeep and height limit, and the other rules
 * build on these. Timer functions such as LandedStep, RestStep, IdleStep, StallStep and OrderStep
 * take the previous accumulator and return the next one, so the caller must store each result and
 * pass it back on the next frame. Touching, Settled and the IsX predicates compare those
 * accumulators and measured heights against the thresholds here to decide landing and the end of
 * flight. The Smoke methods run fixed cases and return true only if every check holds.
 */
using System;

namespace MagiaRuniczna
{
    // czysta matematka lotu statkiem - zero zaleznosci od gry; tablica kluczy powyzej wszystkiego
    internal static class MagiaShipFlightRules
    {
        /// <summary>
        /// Immutable binding entry: the config entry name, the default key name, the role it serves
        /// (KeyRoleUp or KeyRoleDown), and whether ActiveKey may pick it.
        /// </summary>
        internal sealed class FlightKey
        {
            internal readonly string Config;
            internal readonly string Default;
            internal readonly string Role; // "gora" / "dol"
            internal readonly bool Active;
            internal FlightKey(string config, string def, string role, bool active)
            {
                Config = config; Default = def; Role = role; Active = active;
            }
        }

        /// <summary>
        /// ActiveKey scans this array in order and returns the first entry that is Active for a
        /// role, so only the two V4 rows are used now. Static initializers run in textual order, so
        /// this field must stay above the default-key fields below; otherwise ActiveKey would read
        /// a null array during type initialization.
        /// </summary>
        internal static readonly FlightKey[] KeyTable = new FlightKey[]
        {
            new FlightKey("StatekLotGoraV4", "PageUp", KeyRoleUp, true),
            new FlightKey("StatekLotDolV4", "PageDown", KeyRoleDown, true),
            new FlightKey("StatekLotGoraV3", "Insert", KeyRoleUp, false),
            new FlightKey("StatekLotDolV3", "End", KeyRoleDown, false),
            new FlightKey("StatekLotGoraV2", "PageUp", KeyRoleUp, false),
            new FlightKey("StatekLotDolV2", "PageDown", KeyRoleDown, false)
        };
        /// <summary>
        /// If no active entry exists for a role, ActiveKey returns null and this read throws while
        /// the type initializes, so each role needs at least one active row.
        /// </summary>
        internal static readonly string DefaultUpKeyName = ActiveKey(KeyRoleUp).Default;
        internal static readonly string DefaultDownKeyName = ActiveKey(KeyRoleDown).Default;

        internal const string ZLot = "mr_lot";     // lot wlaczony? (float 1/0)
        internal const string ZLotN = "mr_lot_n";
        internal const string ZLotH = "mr_lot_h";
        internal const string ZLotOk = "mr_lot_ok";
        internal const string ZLotT = "mr_lot_t";
        internal const string ZLotPaid = "mr_lot_paid";
        internal const string RpcKeys = "MR_LotKlawisze";
        /// <summary>
        /// Each flag is a distinct power of two, so several keys fit in one int; for example, up
        /// plus Shift is 1 | 8 = 9.
        /// </summary>
        internal const int KeyUp = 1, KeyDown = 2, KeyStart = 4, KeyShift = 8, KeyEnd = 16; // maska klawiszy

        internal const string ZLotAir = "mr_lot_air";

        internal const string ZLotShift = "mr_lot_s";
        /// <summary>
        /// LevelFlies lets levels at or above this fly. Upkeep, MaxHeight and VertSpeed treat every
        /// level below 4 with the L3 values, including levels below MinLevel.
        /// </summary>
        internal const int MinLevel = 3;
        internal const float StartCost = 50f;
        internal const float UpkeepL3 = 3f;
        internal const float UpkeepL4 = 2.5f;
        internal const float MinHeight = 3f;
        internal const float MaxHeightL3 = 25f;
        internal const float MaxHeightL4 = 45f;
        /// <summary>
        /// Absolute limit measured from sea level. ClampHeight and CeilingMax subtract the surface
        /// height from it, so over ground 220 m above sea only 30 m of clearance is left.
        /// </summary>
        internal const float AbsCeiling = 250f;

        /// <summary>
        /// CeilingFor clamps the configured altar ceiling into the Min..Max range below.
        /// </summary>
        internal const float AltarCeilingDefault = 100f;
        internal const float AltarCeilingMin = 10f;
        internal const float AltarCeilingMax = 250f;

        internal const float VertSpeedL3 = 3f;     // m/s wznoszenie/opadanie
        internal const float VertSpeedL4 = 5f;

        internal const float StartHold = 0.6f;     // sekundy przytrzymania klawisza startu
        /// <summary>
        /// HorizontalSpeed maps settings 1 to 4 onto these four values in m/s; setting 1 is the
        /// only reverse speed.
        /// </summary>
        internal const float SpeedBack = -2f;
        internal const float SpeedSlow = 3f;
        internal const float SpeedHalf = 6f;
        internal const float SpeedFull = 9f;

        /// <summary>
        /// EdgePull grows linearly from 0 at EdgeSoft to 6 at EdgeLimit and stays at 6 beyond it.
        /// </summary>
        internal const float EdgeSoft = 9300f;
        internal const float EdgeLimit = 9500f;
        /// <summary>
        /// StartRefusal checks this height first and then checks that the depth under the root is
        /// above StartMinDepth.
        /// </summary>
        internal const float StartMaxAbove = 2.5f; // m nad lustrem: start tylko na wodzie
        internal const float StartMinDepth = 0f;
        internal const float GrantStaleMs = 2500f;
        /// <summary>
        /// Step ends flight once the GrantLost timer reaches this many seconds of consecutive
        /// frames without GrantOk.
        /// </summary>
        internal const float GrantLossSeconds = 3f; // tak dlugi brak zgody slupa konczy lot
        internal const float StartGraceSeconds = 4f;

        /// <summary>
        /// On water, Settled needs the hull clearance to fall to this value or lower, which puts
        /// the hull 0.6 m below the surface.
        /// </summary>
        internal const float WaterEnd = -0.6f;
        internal const float SeaLevelDefault = 30f;

        internal const float HAccel = 2.5f;        // m/s2
        internal const float VAccelUp = 4f;
        internal const float VAccelDown = 5f;
        internal const float YawRate = 0.35f;      // rad/s
        internal const float MaxSpeed = 14f;
        /// <summary>
        /// Besides its use as a time constant, ObstacleRayLength adds the distance covered in
        /// VelTau seconds to the ray.
        /// </summary>
        internal const float VelTau = 0.3f;        // s
        internal const float JerkV = 10f, JerkH = 6f, JerkYaw = 3f;
        internal const float BrakeDecel = 1.6f;    // m/s2
        internal const float ObstacleBrakeDistance = 2f; // m

        // poziomowanie statku w locie
        internal const bool LevelDefault = true;
        /// <summary>
        /// LevelTorque uses these values as a proportional-derivative pair, then scales the result
        /// down so its magnitude does not exceed LevelMaxAccel.
        /// </summary>
        internal const float LevelGain = 3f;       // P
        internal const float LevelDamp = 2.5f;     // D
        internal const float LevelMaxAccel = 2f;

        // szybkosc lotu z klawisza Shift
        internal const float ShiftSpeedMultDefault = 1.5f;
        /// <summary>
        /// BoostedTarget, UpkeepCost and HorizontalLimit clamp the configured multipliers into the
        /// Min/Max ranges declared on the next two lines.
        /// </summary>
        internal const float ShiftCostMultDefault = 2f;
        internal const float ShiftSpeedMultMin = 1f, ShiftSpeedMultMax = 2f;
        internal const float ShiftCostMultMin = 1f, ShiftCostMultMax = 5f;

        internal const string KeyRoleUp = "gora";
        internal const string KeyRoleDown = "dol";

        // podpowiedz klawiszy na sterze
        internal const string HintHold = "przytrzymaj ";
        internal const string HintStart = "start lotu";
        internal const string HintUp = "wznosi";
        internal const string HintDown = "schodzi";
        internal const string HintSailKey = "W / S";
        internal const string HintSail = "prędkość";
        internal const string HintShiftKey = "Shift";
        internal const string HintShift = "szybciej";
        internal const string HintTitle = "Lot";
        /// <summary>
        /// State codes for HelmHintLines; any other value produces no hint.
        /// </summary>
        internal const int HintNone = 0, HintCanStart = 1, HintFlying = 2;

        // dziennik prob startu
        internal const int AttemptLogMax = 12;
        internal const float AttemptLogEvery = 2f;
        internal const float ReleaseStopSpeed = 0.15f; // m/s
        internal const bool GroundKeepDefault = true;
        internal const string GroundKeepKey = "StatekLotGruntNieKonczyV1";
        /// <summary>
        /// GroundKeeps holds only when the hull surface is more than this many metres above sea.
        /// </summary>
        internal const float GroundKeepMargin = 1f;   // ponad lustrem

        internal const float EndOrderSeconds = 1f;
        internal const float GroundLandSeconds = 1f;
        internal const string EndKeyConfig = "StatekLotKoniecV1";
        internal const string DefaultEndKeyName = "Backspace";

        internal const string UpAltConfig = "StatekLotGoraDodatkowyV1";
        internal const string DefaultUpAltName = "PageUp";
        internal const string DownAltConfig = "StatekLotDolDodatkowyV1";
        internal const string DefaultDownAltName = "PageDown";

        /// <summary>
        /// Touching uses WaterTakeover to enter contact and WaterRelease to leave it; this
        /// hysteresis stops flicker near the waterline.
        /// </summary>
        internal const float WaterTakeover = 0.5f;
        /// <summary>
        /// LandedStep resets unless vertical speed stays below LandedVertSpeed, and IsLanded needs
        /// LandedSeconds of that.
        /// </summary>
        internal const float LandedSeconds = 1f;
        internal const float LandedVertSpeed = 0.6f;
        internal const float ContactHold = 0.25f;
        internal const float WaterRelease = 1.1f;
        /// <summary>
        /// Both IsRested and IsStalled use this threshold.
        /// </summary>
        internal const float RestSeconds = 3f;
        internal const float SoftLandClear = 1.5f;
        internal const float SoftLandIdle = 3f;
        internal const float SoftLandSpeed = 1f;
        internal const bool WaterGapDefault = true;
        /// <summary>
        /// TouchingGap enters contact at GapEntry and releases above GapEntry + 0.6.
        /// </summary>
        internal const float GapEntry = 0.1f;

        internal const bool PilotOnlyDefault = true;
        internal const string PilotOnlyKey = "StatekLotBezAutoWysokosciV1";
        internal const string DiagKey = "StatekLotDziennikZderzenV1";
        internal const bool DiagDefault = true;
        internal const string ZHealth = "health";
        internal const float HealthPollSeconds = 0.25f;
        internal const int DiagMaxLines = 30;
        internal const float CollisionBigSpeed = 2f;

        internal const bool LateralDampDefault = true;
        /// <summary>
        /// LateralDampAccel clamps tau into Min..Max and caps the resulting acceleration at
        /// LateralMaxAccel.
        /// </summary>
        internal const float LateralTauDefault = 0.4f;
        internal const float LateralTauMin = 0.1f;
        internal const float LateralTauMax = 3f;
        internal const float LateralMaxAccel = 10f;
        /// <summary>
        /// Step returns this exact string and IsPoolEmpty compares against it ordinally, so both
        /// stay in step as long as both use this constant.
        /// </summary>
        internal const string WhyPoolEmpty = "pusta pula słupa";

        /// <summary>
        /// Gives a leveling torque that tips (ux,uy,uz) back toward +Y. The tilt is
        /// atan2(horizontal length, uy), in 0..π, and it acts about the horizontal axis (-uz,
        /// ux)/horiz, minus damping from the x/z angular rates; ty stays 0, so yaw is never
        /// touched. Example: u = (0.6, 0.8, 0) gives horiz 0.6, tilt 0.6435, axis (0, 1), so tz = 3
        /// × 0.6435 = 1.93 with no spin, which is under the 2.0 cap.
        /// </summary>
        internal static void LevelTorque(float ux, float uy, float uz, float fx, float fz, float wx, float wz, out float tx, out float ty, out float tz)
        {
            ty = 0f;
            tx = 0f;
            tz = 0f;
            float horiz = (float)Math.Sqrt(ux * ux + uz * uz);
            float tilt = (float)Math.Atan2(horiz, uy);
            float axisX = 0f;
            float axisZ = 0f;
            // When the horizontal part is almost zero the axis is undefined. Upright (uy ≥ 0), the
            // axis stays zero and only damping acts. Fully inverted, the axis comes from the
            // forward vector, or from +X if that is degenerate too.
            if (horiz > 0.0001f)
            {
                axisX = -uz / horiz;
                axisZ = ux / horiz;
            }
            else if (uy < 0f)
            {
                float fwd = (float)Math.Sqrt(fx * fx + fz * fz);
                if (fwd > 0.0001f)
                {
                    axisX = fx / fwd;
                    axisZ = fz / fwd;
                }
                else
                {
                    axisX = 1f;
                    axisZ = 0f;
                }
            }
            tx = axisX * LevelGain * tilt - wx * LevelDamp;
            tz = axisZ * LevelGain * tilt - wz * LevelDamp;
            float mag = (float)Math.Sqrt(tx * tx + tz * tz);
            // Inverted with no spin, the raw torque is 3 × π ≈ 9.42, which is scaled down to
            // length 2.
            if (mag > LevelMaxAccel)
            {
                float scale = LevelMaxAccel / mag;
                tx *= scale;
                tz *= scale;
            }
        }

        /// <summary>
        /// Each line is "key|label". The start hint has one line and the flying hint has four; any
        /// other state returns null.
        /// </summary>
        internal static string[] HelmHintLines(int state, string upKey, string downKey)
        {
            if (state == HintCanStart)
                return new string[] { HintHold + upKey + "|" + HintStart };
            if (state == HintFlying)
                return new string[] { upKey + "|" + HintUp, downKey + "|" + HintDown, HintSailKey + "|" + HintSail, HintShiftKey + "|" + HintShift };
            return null;
        }

        /// <summary>
        /// Returns the first active entry for the role, compared by exact string, or null if none
        /// matches.
        /// </summary>
        internal static FlightKey ActiveKey(string role)
        {
            for (int i = 0; i < KeyTable.Length; i++)
            {
                if (KeyTable[i].Active && KeyTable[i].Role == role)
                    return KeyTable[i];
            }
            return null;
        }

        internal static bool KeyUsedByKnownMods(string keyName)
        {
            return keyName == "Home" || keyName == "Delete";
        }

        /// <summary>
        /// Fires only on the frame the key goes from released to held, so holding it logs one
        /// attempt, and only until AttemptLogMax entries exist.
        /// </summary>
        internal static bool AttemptLogDue(bool wasHeld, bool held, int loggedSoFar)
        {
            return held && !wasHeld && loggedSoFar < AttemptLogMax;
        }

        /// <summary>
        /// Exact, case-sensitive key names; a name spelled any other way counts as free.
        /// </summary>
        internal static bool KeyUsedByGameAtHelm(string keyName)
        {
            switch (keyName)
            {
                case "Space":
                case "Comma":
                case "LeftControl":
                case "LeftShift":
                case "Tab":
                case "Return":
                case "Escape":
                case "Period":
                case "Alpha1":
                case "Mouse1":
                case "Alpha2":
                case "Mouse2":
                case "Alpha3":
                case "Alpha4":
                case "Alpha5":
                case "Alpha6":
                case "Alpha7":
                case "Alpha8":
                case "Mouse0":
                case "A":
                case "C":
                case "D":
                case "E":
                case "F":
                case "G":
                case "M":
                case "Q":
                case "R":
                case "S":
                case "T":
                case "V":
                case "W":
                case "X":
                    return true;
                default:
                    return false;
            }
        }

        internal static bool KeyDetachesHelm(string keyName)
        {
            return keyName == "Space" || keyName == "E" || keyName == "Mouse0" || keyName == "Mouse2";
        }

        /// <summary>
        /// Checks run in a fixed order and return the first failing reason; null means the flight
        /// keys are owned. The altar/pillar check applies only when not already flying.
        /// </summary>
        internal static string WhyKeysNotOwned(bool enabled, bool bookInHand, bool takesInput, bool userIsMe, bool flying, bool pillarFound)
        {
            if (!enabled)
                return "lot wyłączony w ustawieniach";
            if (!bookInHand)
                return "brak Księgi w ręce";
            if (!takesInput)
                return "gra nie przyjmuje sterowania (menu, czat, ekwipunek)";
            if (!userIsMe)
                return "to nie ty jesteś sternikiem statku";
            if (!flying && !pillarFound)
                return "na statku nie ma ołtarza lotu (ani słupa z Ansuz L3/L4, gdy lot ze słupa jest włączony kluczem LotZeSlupaAnsuzV1)";
            return null;
        }

        /// <summary>
        /// If v is NaN both comparisons are false, so NaN comes back unchanged.
        /// </summary>
        internal static float Clamp(float v, float lo, float hi)
        {
            if (v < lo) return lo;
            if (v > hi) return hi;
            return v;
        }

        internal static float Clamp01(float v)
        {
            return Clamp(v, 0f, 1f);
        }

        /// <summary>
        /// Steps at most maxDelta toward target and snaps once within reach; for example, cur 0,
        /// target 5, maxDelta 2 gives 2, then 4, then 5.
        /// </summary>
        internal static float MoveTowards(float cur, float target, float maxDelta)
        {
            if (Math.Abs(target - cur) <= maxDelta)
                return target;
            return cur + Math.Sign(target - cur) * maxDelta;
        }

        /// <summary>
        /// Gives MaxValue when the deficit is tiny. Otherwise 0.8 × VertSpeed × max(dist, 1) /
        /// deficit; for example, level 3, dist 10, deficit 4 gives 0.8 × 3 × 10 / 4 = 6.
        /// </summary>
        internal static float ClimbLimit(float deficit, float dist, int level)
        {
            if (deficit <= 0.01f)
                return float.MaxValue;
            return 0.8f * VertSpeed(level) * Math.Max(dist, 1f) / deficit;
        }

        /// <summary>
        /// Level 3 gives 3 / 1.2 + 1 = 3.5; level 4 gives about 5.17.
        /// </summary>
        internal static float LeadLimit(int level)
        {
            return VertSpeed(level) / 1.2f + 1f;
        }

        /// <summary>
        /// Negative (reverse) speed and a negative brake distance count as 0. For example, halfLen
        /// 5, brake 2, speed 9 gives 5 + 2 + 1 + 9 × 0.3 = 10.7.
        /// </summary>
        internal static float ObstacleRayLength(float forwardSpeed, float halfLen, float brakeDistance)
        {
            float speed = Math.Max(0f, forwardSpeed);
            return halfLen + Math.Max(0f, brakeDistance) + 1f + speed * VelTau;
        }

        /// <summary>
        /// Null or empty names are rejected, as is any name containing "raft" in any letter case.
        /// </summary>
        internal static bool IsFlyableName(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName))
                return false;
            return prefabName.IndexOf("raft", StringComparison.OrdinalIgnoreCase) < 0;
        }

        /// <summary>
        /// Height above sea is checked before depth. Depth only counts when groundKnown is true,
        /// and a depth of exactly 0 counts as land.
        /// </summary>
        internal static string StartRefusal(float comAboveSea, bool groundKnown, float depthUnderRoot)
        {
            if (comAboveSea > StartMaxAbove)
                return "statek nie stoi na wodzie (za wysoko)";
            if (groundKnown && depthUnderRoot <= StartMinDepth)
                return "statek stoi na lądzie (pod sterem nie ma wody)";
            return null;
        }

        internal static bool LevelFlies(int level)
        {
            return level >= MinLevel;
        }

        internal static float Upkeep(int level)
        {
            return level < 4 ? UpkeepL3 : UpkeepL4;
        }

        internal static float MaxHeight(int level)
        {
            return level < 4 ? MaxHeightL3 : MaxHeightL4;
        }

        /// <summary>
        /// Without an altar the level's MaxHeight applies; with one, the config value clamped to
        /// 10..250 applies.
        /// </summary>
        internal static float CeilingFor(bool altar, int level, float altarCeilingCfg)
        {
            if (!altar)
                return MaxHeight(level);
            return Clamp(altarCeilingCfg, AltarCeilingMin, AltarCeilingMax);
        }

        internal static float VertSpeed(int level)
        {
            return level < 4 ? VertSpeedL3 : VertSpeedL4;
        }

        /// <summary>
        /// Start cost plus two seconds of upkeep: 56 at level 3 and 55 at level 4.
        /// </summary>
        internal static float ReadyPool(int level)
        {
            return StartCost + Upkeep(level) * 2f;
        }

        internal static float HorizontalSpeed(int setting)
        {
            switch (setting)
            {
                case 1: return SpeedBack;
                case 2: return SpeedSlow;
                case 3: return SpeedHalf;
                case 4: return SpeedFull;
                default: return 0f;
            }
        }

        /// <summary>
        /// At the helm every setting maps through HorizontalSpeed. Away from it only settings 3 and
        /// 4 keep their speed and the rest give 0.
        /// </summary>
        internal static float TargetSpeed(int setting, bool helm)
        {
            if (helm)
                return HorizontalSpeed(setting);
            if (setting == 3 || setting == 4)
                return HorizontalSpeed(setting);
            return 0f;
        }

        /// <summary>
        /// Requires a positive base target, so reverse and stop are never boosted.
        /// </summary>
        internal static bool BoostActive(bool shiftHeld, bool helm, bool grantOk, float baseTarget)
        {
            return shiftHeld && helm && grantOk && baseTarget > 0f;
        }

        /// <summary>
        /// For example, a base of 9 with the default multiplier 1.5 gives 13.5; a multiplier of 3
        /// is clamped to 2, giving 18.
        /// </summary>
        internal static float BoostedTarget(float baseTarget, bool boost, float speedMult)
        {
            if (!boost)
                return baseTarget;
            return baseTarget * Clamp(speedMult, ShiftSpeedMultMin, ShiftSpeedMultMax);
        }

        /// <summary>
        /// Per-frame cost. Level 3, dt 0.5, boost with multiplier 2 gives 3 × 0.5 × 2 = 3; without
        /// boost the multiplier is 1.
        /// </summary>
        internal static float UpkeepCost(int level, float dt, bool boost, float costMult)
        {
            return Upkeep(level) * dt * (boost ? Clamp(costMult, ShiftCostMultMin, ShiftCostMultMax) : 1f);
        }

        /// <summary>
        /// Never below MaxSpeed. The default 1.5 gives 9 × 1.5 + 0.5 = 14, equal to MaxSpeed;
        /// multiplier 2 gives 18.5.
        /// </summary>
        internal static float HorizontalLimit(float speedMult)
        {
            return Math.Max(MaxSpeed, SpeedFull * Clamp(speedMult, ShiftSpeedMultMin, ShiftSpeedMultMax) + 0.5f);
        }

        internal static float StepHeight(float h, bool up, bool down, float dt, int level, float surfaceAboveSea)
        {
            return StepHeight(h, up, down, dt, level, surfaceAboveSea, MaxHeight(level));
        }

        /// <summary>
        /// Pressing up and down together cancels to no change. ClampHeight only applies the upper
        /// bound, so the result is not raised to MinHeight.
        /// </summary>
        internal static float StepHeight(float h, bool up, bool down, float dt, int level, float surfaceAboveSea, float ceiling)
        {
            float speed = VertSpeed(level);
            float delta = ((up ? 1f : 0f) - (down ? 1f : 0f)) * speed * dt;
            return ClampHeight(h + delta, level, surfaceAboveSea, ceiling);
        }

        internal static float ClampHeight(float h, int level, float surfaceAboveSea)
        {
            return ClampHeight(h, level, surfaceAboveSea, MaxHeight(level));
        }

        /// <summary>
        /// The limit is the lower of the ceiling and AbsCeiling minus the surface height, raised to
        /// at least MinHeight. Ceiling 45 over a surface at 220 gives min(45, 30) = 30; a surface
        /// at 249 gives 1, which is raised to 3.
        /// </summary>
        internal static float ClampHeight(float h, int level, float surfaceAboveSea, float ceiling)
        {
            float max = Math.Min(ceiling, AbsCeiling - surfaceAboveSea);
            if (max < MinHeight)
                max = MinHeight;
            return h > max ? max : h;
        }

        /// <summary>
        /// Proportional climb rate with gain 1.2, clamped to ±VertSpeed. Target 49.1 and clearance
        /// 31 at level 3 give 21.72, clamped to 3.
        /// </summary>
        internal static float VerticalTarget(float targetH, float clearance, int level)
        {
            float speed = VertSpeed(level);
            return Clamp((targetH - clearance) * 1.2f, -speed, speed);
        }

        /// <summary>
        /// Being stuck for 1.5 s always settles. Otherwise water needs clearance ≤ WaterEnd and
        /// ground needs ≤ 0.2.
        /// </summary>
        internal static bool Settled(float hullClearance, bool surfaceIsGround, float stuckSeconds)
        {
            if (stuckSeconds >= 1.5f)
                return true;
            if (!surfaceIsGround)
                return hullClearance <= WaterEnd;
            return hullClearance <= 0.2f;
        }

        /// <summary>
        /// True for the listed names and for any name that KeyUsedByGameAtHelm or KeyDetachesHelm
        /// accepts.
        /// </summary>
        internal static bool KeyTakenElsewhere(string keyName)
        {
            return keyName == "H" || keyName == "U" || keyName == "BackQuote" || keyName == "Tilde" || keyName == "LeftAlt"
                || keyName == "R" || keyName == "Delete" || keyName == "Home" || keyName == "Return" || keyName == "KeypadEnter"
                || keyName == "Escape" || KeyUsedByGameAtHelm(keyName) || KeyDetachesHelm(keyName);
        }

        internal static bool GroundKeeps(bool keyOn, float hullSurfAboveSea)
        {
            return keyOn && hullSurfAboveSea > GroundKeepMargin;
        }

        /// <summary>
        /// Same as the three-argument overload unless groundKeeps is set. Then a stuck ship settles
        /// only on a down order, and ground clearance alone never settles it; water is unaffected.
        /// </summary>
        internal static bool Settled(float hullClearance, bool surfaceIsGround, float stuckSeconds, bool groundKeeps, bool downOrder)
        {
            if (stuckSeconds >= 1.5f)
                return !groundKeeps || downOrder;
            if (!surfaceIsGround)
                return hullClearance <= WaterEnd;
            return !groundKeeps && hullClearance <= 0.2f;
        }

        internal static bool RestEndsFlight(bool landedRestedOrStalled, bool groundKeeps)
        {
            return landedRestedOrStalled && !groundKeeps;
        }

        internal static bool SoftLandAllowed(bool groundKeeps)
        {
            return !groundKeeps;
        }

        internal static bool GroundResting(bool groundContact, float hullClearance)
        {
            return groundContact || hullClearance <= 0.2f;
        }

        /// <summary>
        /// The accumulator resets to 0 whenever the order is released, so OrderDone needs an
        /// unbroken hold.
        /// </summary>
        internal static float OrderStep(bool order, float acc, float dt)
        {
            return order ? acc + dt : 0f;
        }

        internal static bool OrderDone(float acc, float seconds)
        {
            return acc >= seconds;
        }

        /// <summary>
        /// Only removes downward speed while the ship is being kept on ground and in contact;
        /// upward speed passes through.
        /// </summary>
        internal static float GroundVy(float vyT, bool groundKeeps, bool groundContact)
        {
            if (groundKeeps && groundContact && vyT < 0f)
                return 0f;
            return vyT;
        }

        /// <summary>
        /// Single-threshold form with no hysteresis; compare the overload that takes wasTouching.
        /// </summary>
        internal static bool Touching(float comAboveSea, bool groundContact)
        {
            return groundContact || comAboveSea <= WaterTakeover;
        }

        /// <summary>
        /// Resets when not touching or when |vy| is not below LandedVertSpeed. The negated form
        /// also resets on a NaN vy.
        /// </summary>
        internal static float LandedStep(float acc, bool touching, float vy, float dt)
        {
            if (!touching || !(Math.Abs(vy) < LandedVertSpeed))
                return 0f;
            return acc + dt;
        }

        internal static bool IsLanded(float acc)
        {
            return acc >= LandedSeconds;
        }

        /// <summary>
        /// Enters contact at ≤ 0.5 above sea and releases only above 1.1. At 0.8 the result is
        /// false for a ship that was not touching and true for one that was.
        /// </summary>
        internal static bool Touching(bool wasTouching, float comAboveSea, bool groundContact)
        {
            if (groundContact)
                return true;
            return comAboveSea <= (wasTouching ? WaterRelease : WaterTakeover);
        }

        /// <summary>
        /// Holding up resets rest, so climbing off the surface is never treated as resting.
        /// </summary>
        internal static float RestStep(float acc, bool touching, bool upKey, float dt)
        {
            if (!touching || upKey)
                return 0f;
            return acc + dt;
        }

        internal static bool IsRested(float acc)
        {
            return acc >= RestSeconds;
        }

        /// <summary>
        /// Any altitude key resets the timer. Otherwise it grows and is capped at 600 s so the
        /// float cannot grow without bound.
        /// </summary>
        internal static float IdleStep(float idle, bool altitudeKey, float dt)
        {
            if (altitudeKey)
                return 0f;
            return idle + dt > 600f ? 600f : idle + dt;
        }

        /// <summary>
        /// Soft landing needs 3 s without altitude keys, hull within 1.5 m, and a nearly stopped
        /// vertical speed.
        /// </summary>
        internal static bool WantsSoftLand(float idle, float hullClearance, float vy)
        {
            return idle >= SoftLandIdle && hullClearance <= SoftLandClear && Math.Abs(vy) < LandedVertSpeed;
        }

        internal static float SoftLandVy(bool touchingWater)
        {
            return touchingWater ? 0f : -SoftLandSpeed;
        }

        /// <summary>
        /// Plain difference of the inputs; it can be negative and passes NaN through.
        /// </summary>
        internal static float BuoyancyGap(float comY, float avgWater, float waterOffset, float disableLevel)
        {
            return comY - avgWater - waterOffset - disableLevel;
        }

        /// <summary>
        /// A NaN gap never counts as contact. Contact starts at ≤ 0.1 and, once touching, holds up
        /// to 0.7.
        /// </summary>
        internal static bool TouchingGap(bool wasTouching, float gap)
        {
            if (float.IsNaN(gap))
                return false;
            return gap <= (wasTouching ? GapEntry + 0.6f : GapEntry);
        }

        internal static bool Touching(bool wasTouching, float comAboveSea, bool groundContact, float gap)
        {
            return Touching(wasTouching, comAboveSea, groundContact) || TouchingGap(wasTouching, gap);
        }

        /// <summary>
        /// Resets when no descent is wanted or the hull is above SoftLandClear. It grows while
        /// nearly stopped and otherwise shrinks by dt instead of resetting, so a brief bounce does
        /// not lose all progress.
        /// </summary>
        internal static float StallStep(float acc, bool wantsDown, float hullClearance, float vy, float dt)
        {
            if (!wantsDown || hullClearance > SoftLandClear)
                return 0f;
            if (Math.Abs(vy) < LandedVertSpeed)
                return acc + dt;
            return acc > dt ? acc - dt : 0f;
        }

        internal static bool IsStalled(float acc)
        {
            return acc >= RestSeconds;
        }

        /// <summary>
        /// Zero, negative or NaN dt gives 0 steps. Otherwise ceil(seconds / dt) plus 10 extra, so 3
        /// s at 0.02 s gives about 160 steps, enough to pass a 3 s threshold despite float
        /// rounding.
        /// </summary>
        internal static int StepsFor(float seconds, float dt)
        {
            if (!(dt > 0f))
                return 0;
            return (int)Math.Ceiling(seconds / dt) + 10;
        }

        /// <summary>
        /// Checks the water hysteresis thresholds, rest accumulation at two frame rates, the reset
        /// by the up key, the exact RestSeconds boundary, and level 3 upkeep.
        /// </summary>
        internal static bool SmokeRest()
        {
            float rested = 0f;
            for (int i = 0, n = StepsFor(3f, 0.02f); i < n; i++)
                rested = RestStep(rested, Touching(true, 0.8f, false), false, 0.02f);

            float heldUp = 0f;
            for (int i = 0, n = StepsFor(3f, 0.02f); i < n; i++)
                heldUp = RestStep(heldUp, Touching(true, 0.8f, false), true, 0.02f);

            float fastFrames = 0f;
            for (int i = 0, n = StepsFor(3f, 0.016f); i < n; i++)
                fastFrames = RestStep(fastFrames, true, false, 0.016f);

            return Touching(false, 0.5f, false) && !Touching(false, 0.8f, false)
                && Touching(true, 0.8f, false) && !Touching(true, 1.2f, false)
                && Touching(false, 9f, true)
                && IsRested(rested) && IsRested(fastFrames) && heldUp == 0f
                && !IsRested(2.9f) && IsRested(3f)
                && Upkeep(3) == 3f;
        }

        /// <summary>
        /// Checks the gap hysteresis, NaN handling, stall accumulation at 0.1 m/s, and the stall
        /// reset when no descent is wanted.
        /// </summary>
        internal static bool SmokeGap()
        {
            float stall = 0f;
            for (int i = 0, n = StepsFor(3f, 0.02f); i < n; i++)
                stall = StallStep(stall, true, 1f, 0.1f, 0.02f);

            return TouchingGap(false, 0.1f) && !TouchingGap(false, 0.3f)
                && TouchingGap(true, 0.6f) && !TouchingGap(true, 0.9f)
                && !TouchingGap(false, float.NaN)
                && Touching(false, 0.9f, false, 0.05f) && !Touching(false, 0.9f, false, float.NaN)
                && IsStalled(stall) && StallStep(2.9f, false, 1f, 0f, 0.2f) == 0f
                && Upkeep(3) == 3f && Upkeep(4) == 2.5f;
        }

        /// <summary>
        /// Upkeep is charged only while airborne; otherwise the cost is zero.
        /// </summary>
        internal static float UpkeepCostAir(int level, float dt, bool boost, float costMult, bool air)
        {
            if (!air)
                return 0f;
            return UpkeepCost(level, dt, boost, costMult);
        }

        /// <summary>
        /// Up and down pressed together, or neither, give 0; otherwise full VertSpeed in the chosen
        /// direction.
        /// </summary>
        internal static float PilotVertical(bool up, bool down, int level)
        {
            if (up == down)
                return 0f;
            float speed = VertSpeed(level);
            return up ? speed : -speed;
        }

        /// <summary>
        /// The same bound ClampHeight uses, exposed for CapAtCeiling.
        /// </summary>
        internal static float CeilingMax(float ceiling, float surfaceAboveSea)
        {
            float max = Math.Min(ceiling, AbsCeiling - surfaceAboveSea);
            return max < MinHeight ? MinHeight : max;
        }

        /// <summary>
        /// Descent passes through. A climb is capped at 1.2 × the remaining distance, and at 0 once
        /// at or above the ceiling. Clearance 99.5 under ceiling 100 gives a cap of 0.6, so 3
        /// becomes 0.6.
        /// </summary>
        internal static float CapAtCeiling(float vy, float clearance, float ceilingMax)
        {
            if (vy <= 0f)
                return vy;
            float cap = (ceilingMax - clearance) * 1.2f;
            if (cap < 0f)
                cap = 0f;
            return vy < cap ? vy : cap;
        }

        /// <summary>
        /// In pilot-only mode, keys drive the vertical speed and targetH is ignored; otherwise the
        /// automatic height target is used, without the ceiling cap.
        /// </summary>
        internal static float VerticalCommand(bool pilotOnly, bool up, bool down, float targetH, float clearance, int level, float ceilingMax)
        {
            if (!pilotOnly)
                return VerticalTarget(targetH, clearance, level);
            return CapAtCeiling(PilotVertical(up, down, level), clearance, ceilingMax);
        }

        /// <summary>
        /// Pilot-only mode disables the external climb cap by returning MaxValue.
        /// </summary>
        internal static float ClimbCapFor(bool pilotOnly, float cap)
        {
            return pilotOnly ? float.MaxValue : cap;
        }

        /// <summary>
        /// Checks pilot key mapping, slowing near the ceiling and stopping at it, descent above it,
        /// and that auto mode equals VerticalTarget.
        /// </summary>
        internal static bool SmokePilot()
        {
            float speed = VertSpeed(3);
            bool keys = VerticalCommand(true, true, false, 49.1f, 31f, 3, AltarCeilingDefault) == speed
                && VerticalCommand(true, false, true, 49.1f, 31f, 3, AltarCeilingDefault) == -speed
                && VerticalCommand(true, false, false, 49.1f, 5f, 3, AltarCeilingDefault) == 0f
                && VerticalCommand(true, false, false, 49.1f, 55.3f, 3, AltarCeilingDefault) == 0f
                && VerticalCommand(true, true, true, 49.1f, 31f, 3, AltarCeilingDefault) == 0f;
            bool ceiling = VerticalCommand(true, true, false, 0f, AltarCeilingDefault, 3, AltarCeilingDefault) == 0f
                && VerticalCommand(true, true, false, 0f, 90f, 3, AltarCeilingDefault) == speed
                && VerticalCommand(true, false, true, 0f, 120f, 3, AltarCeilingDefault) == -speed
                && CapAtCeiling(speed, 99.5f, AltarCeilingDefault) > 0f
                && CapAtCeiling(speed, 99.5f, AltarCeilingDefault) < speed
                && CapAtCeiling(-speed, 120f, AltarCeilingDefault) == -speed;
            bool auto = VerticalCommand(false, false, false, 49.1f, 31f, 3, AltarCeilingDefault) == VerticalTarget(49.1f, 31f, 3)
                && VerticalCommand(false, false, false, 49.1f, 31f, 3, AltarCeilingDefault) == speed
                && ClimbCapFor(true, 1f) == float.MaxValue
                && ClimbCapFor(false, 1f) == 1f;
            return keys && ceiling && auto && Upkeep(3) == 3f && Upkeep(4) == 2.5f;
        }

        /// <summary>
        /// A negative reading on either side means unknown and gives 0. Gains and drops of 0.01 or
        /// less also give 0.
        /// </summary>
        internal static float HealthDrop(float prev, float now)
        {
            if (prev < 0f || now < 0f)
                return 0f;
            float drop = prev - now;
            return drop > 0.01f ? drop : 0f;
        }

        /// <summary>
        /// Tried in a fixed order, with the first match winning. A negative secSinceCollision means
        /// no recorded collision and skips the first case.
        /// </summary>
        internal static string SuspectOf(float secSinceCollision, bool upsideDown, bool inWaterZone, float vy, float ashGradient)
        {
            if (secSinceCollision >= 0f && secSinceCollision <= 0.6f)
                return "zderzenie (ImpactEffect gry)";
            if (upsideDown)
                return "statek do góry nogami (Ship.UpdateUpsideDmg)";
            if (inWaterZone && vy < -2.5f)
                return "uderzenie w wodę (Ship.UpdateWaterForce)";
            if (ashGradient > 0f)
                return "Ashlands (Ship.TakeAshlandsDamage)";
            return "nieustalone (brak zderzenia w 0,6 s, statek nie do góry nogami, brak szybkiego opadania w strefie wody gry, poza Ashlands)";
        }

        /// <summary>
        /// Subtracts the part of the velocity along (fx, fz). This removes exactly the forward part
        /// only when (fx, fz) has unit length.
        /// </summary>
        internal static void LateralVelocity(float vx, float vz, float fx, float fz, out float lx, out float lz)
        {
            float along = vx * fx + vz * fz;
            lx = vx - fx * along;
            lz = vz - fz * along;
        }

        /// <summary>
        /// Acceleration opposes the sideways velocity with size speed / tau, capped at 10. For
        /// example, 2 m/s with tau 0.4 gives 5 m/s². Near-zero speed returns zero to avoid dividing
        /// by it.
        /// </summary>
        internal static void LateralDampAccel(float lx, float lz, float tau, out float ax, out float az)
        {
            ax = 0f;
            az = 0f;
            float speed = (float)Math.Sqrt(lx * lx + lz * lz);
            if (speed < 0.0001f)
                return;
            float accel = speed / Clamp(tau, LateralTauMin, LateralTauMax);
            if (accel > LateralMaxAccel)
                accel = LateralMaxAccel;
            ax = -lx / speed * accel;
            az = -lz / speed * accel;
        }

        /// <summary>
        /// A negative hit distance means no hit. Braking applies only while moving forward and the
        /// hit is within brakeDistance.
        /// </summary>
        internal static bool ObstacleBraking(float hitDistance, float desired, float brakeDistance)
        {
            return desired > 0f && hitDistance >= 0f && hitDistance <= brakeDistance;
        }

        /// <summary>
        /// Radius 9400 gives 0.5 × 6 = 3; 9300 or less gives 0.
        /// </summary>
        internal static float EdgePull(float radius)
        {
            return Clamp01((radius - EdgeSoft) / (EdgeLimit - EdgeSoft)) * 6f;
        }

        internal static bool IsPoolEmpty(string why)
        {
            return string.Equals(why, WhyPoolEmpty, StringComparison.Ordinal);
        }

        /// <summary>
        /// GrantLost is updated before any early return, so it keeps counting even when nobody is
        /// aboard. Reasons are checked in this order: nobody aboard, empty pool, grant timeout;
        /// null means flight continues.
        /// </summary>
        internal static string Step(State s, Input i, float dt)
        {
            s.GrantLost = i.GrantOk ? 0f : s.GrantLost + dt;
            if (!i.Aboard)
                return "nikogo na pokładzie";
            if (i.Denied)
                return WhyPoolEmpty;
            if (s.GrantLost >= GrantLossSeconds)
                return "brak zgody słupa";
            return null;
        }

        /// <summary>
        /// Jerk-limited acceleration filter. A holds the current acceleration across calls, and
        /// Reset zeroes it.
        /// </summary>
        internal sealed class Slew
        {
            internal float A;

            internal void Reset()
            {
                A = 0f;
            }

            /// <summary>
            /// Returns an acceleration, not a speed. The wanted acceleration is (vTarget - v) / tau
            /// clamped to [-aNeg, aPos], and A moves toward it by at most jerk × dt. For example, v
            /// 0, target 9, tau 0.3 wants 30, clamped to 2.5; with jerk 6 and dt 0.1, A becomes
            /// 0.6.
            /// </summary>
            internal float Step(float v, float vTarget, float dt, float aPos, float aNeg, float jerk, float tau)
            {
                float wanted = Clamp((vTarget - v) / tau, -aNeg, aPos);
                A = MoveTowards(A, wanted, jerk * dt);
                return A;
            }
        }

        internal sealed class State
        {
            /// <summary>
            /// Seconds without grant, accumulated and reset only by Step.
            /// </summary>
            internal float GrantLost;
        }

        internal sealed class Input
        {
            internal bool GrantOk;
            internal bool Denied;
            internal bool Aboard;
        }
    }
}

/*
 * Holds tuning numbers and pure rules for several weapons, each picked by an integer kind; the
 * switches below handle kinds 1, 2, 4 and 5. The rules cover aim-pose blending, shot direction,
 * charge and spread curves, scaling by quality, the damage ramp for kind 5, recoil, shield-wall
 * contact and the choice of sound lists. Each rule takes plain floats, ints and bools and returns
 * a value or out parameters, and nothing here writes to the static arrays, so callers can use any
 * rule in any order. Scaling by quality always passes through ClampQuality, QualitySteps and
 * AtQuality, and the ramp chain runs GromRampT into GromDpsBetween before multiplying by
 * GromTickSec. SelfTest runs these rules on fixed inputs and returns the failures as text.
 */
using System;
using System.Text;

namespace MagiaRuniczna
{
    /// <summary>
    /// Static and stateless: every member is a constant, a read-only array or a pure function of
    /// its arguments.
    /// </summary>
    internal static class MagiaEngineer957Rules
    {
        internal const float RojNeedleScale = 2.75f;
        internal const float ZadloStingerScale = 3.3f;
        internal const float RojNeedleLen956 = 0.15f;
        internal const float RojNeedleRad956 = 0.01f;
        internal const float RojTrailWidth956 = 0.035f;
        internal const float ZadloLen956 = 0.32f;
        internal const float ZadloRad956 = 0.014f;
        internal const float RojTrailStart = 0.11f;
        internal const float RojTrailEnd = 0.028f;
        internal const float RojTrailTime = 0.22f;
        internal const float RojLightIntensity = 2.2f;
        internal const float RojLightRange = 4f;
        internal const float RojEmitR = 2.4f;
        internal const float RojEmitG = 1.7f;
        internal const float RojEmitB = 0.45f;
        internal const float ZadloTrailStart = 0.24f;
        internal const float ZadloTrailEnd = 0.06f;
        internal const float ZadloTrailTime = 0.42f;
        internal const float ZadloLightIntensity = 5.5f;
        internal const float ZadloLightRange = 6.5f;
        internal const float ZadloEmitR = 4.8f;
        internal const float ZadloEmitG = 2f;
        internal const float ZadloEmitB = 0.2f;
        /// <summary>
        /// StepToward raises a weight at 1/AimRaiseSec per second, which is 10 per second and a
        /// full raise in 0.1 s. It lowers at 1/AimLowerSec, about 5.56 per second, so a drop from 1
        /// to 0 takes 0.18 s.
        /// </summary>
        internal const float AimRaiseSec = 0.1f;
        internal const float AimLowerSec = 0.18f;
        /// <summary>
        /// WantAim keeps the aim pose for up to this many seconds after a shot, and SelfTest
        /// expects 0.17 s to have already dropped it.
        /// </summary>
        internal const float AimHoldAfter = 0.16f;
        /// <summary>
        /// Idle aim weight returned by AimIdleWeight, for kind 5 only.
        /// </summary>
        internal const float AimIdleGrom = 1f;
        /// <summary>
        /// ShotDir ignores a hit point closer than this to the camera and aims at the far point on
        /// the camera ray instead.
        /// </summary>
        internal const float AimMinRange = 2.5f;
        /// <summary>
        /// Distance along the normalised camera forward to the fallback aim point that ShotDir uses
        /// when there is no usable hit.
        /// </summary>
        internal const float AimSky = 60f;
        internal const string ZadloRpsKey = "ZadloStrzalyNaSekundeV2";
        internal const string SzronCdKey = "SzronnicaOdstepV2";
        internal const string TarczaOffsetKey = "TarczaOdlegloscV2";
        /// <summary>
        /// The default rate has a min and max on either side, and SelfTest checks that 1/ZadloRps
        /// is about 0.25 s between shots.
        /// </summary>
        internal const float ZadloRps = 4f;
        internal const float ZadloRpsMin = 3.5f;
        internal const float ZadloRpsMax = 4.5f;
        internal const float SzronInterval = 0.75f;
        /// <summary>
        /// ChargeCount reaches RojMaxCount once the button has been held for RojChargeSec. A tap
        /// yields RojTapCount.
        /// </summary>
        internal const float RojChargeSec = 1.2f;
        internal const int RojTapCount = 4;
        internal const int RojMaxCount = 16;
        /// <summary>
        /// SpreadDeg starts at RojSpreadTap and adds up to 3.3 degrees, so a full volley ends at
        /// 5.5, the same value as RojSpreadFull.
        /// </summary>
        internal const float RojSpreadTap = 2.2f;
        internal const float RojSpreadFull = 5.5f;
        internal const float RojHeatPerNeedle = 0.16f;
        internal const float RojSeriesSec = 0.05f;
        internal const float RojSeriesSecMin = 0.04f;
        internal const float RojSeriesSecMax = 0.06f;
        internal const int ToolTier = 2;
        /// <summary>
        /// Chop amounts returned by ChopOf for kinds 1, 2 and 4.
        /// </summary>
        internal const float ZadloChop = 32f;
        internal const float SzronChop = 22f;
        internal const float RojChop = 8f;
        internal const float WorldHitRadius = 0.4f;
        /// <summary>
        /// ChargeT returns 0 at or below GromTapSec and reaches 1 at GromChargeSec, which gives a
        /// 0.45 s charge window.
        /// </summary>
        internal const float GromTapSec = 0.25f;
        internal const float GromChargeSec = 0.7f;
        /// <summary>
        /// GromHeatPerSecond divides a per-shot heat value by this interval.
        /// </summary>
        internal const float GromInterval = 0.65f;
        /// <summary>
        /// Converts the per-second rates of the kind-5 ramp into per-tick amounts, for example 20
        /// per second × 0.2 = 4 per tick.
        /// </summary>
        internal const float GromTickSec = 0.2f;
        internal const float GromRange = 45f;
        internal const float GromBeamRadius = 0.38f;
        internal const float GromLightningTap = 42f;
        internal const float GromLightningFull = 78f;
        /// <summary>
        /// GromRampT grows linearly from 0 to 1 over this many seconds of holding.
        /// </summary>
        internal const float GromRampSec = 5f;
        /// <summary>
        /// Each start or cap pair gets its per-level addition through AtQuality. At Q1 the
        /// lightning rate therefore ramps from 20 to 70 per second, and at Q4 from 20+3·3=29 to
        /// 70+10·3=100.
        /// </summary>
        internal const float GromLightningDpsStart = 20f;
        internal const float GromLightningDpsStartPerLevel = 3f;
        internal const float GromLightningDpsCap = 70f;
        internal const float GromLightningDpsCapPerLevel = 10f;
        internal const float GromChopDpsStart = 10f;
        internal const float GromChopDpsStartPerLevel = 1.5f;
        internal const float GromChopDpsCap = 35f;
        internal const float GromChopDpsCapPerLevel = 5f;
        internal const float GromPickaxeDpsStart = 12f;
        internal const float GromPickaxeDpsStartPerLevel = 1.8f;
        internal const float GromPickaxeDpsCap = 43f;
        internal const float GromPickaxeDpsCapPerLevel = 6f;
        internal const float GromLightningDps = 20f;
        internal const float GromLightningDpsPerLevel = 3f;
        internal const float GromChop = 35f;
        internal const float GromPickaxe = 43f;
        /// <summary>
        /// GromNearMax compares the ramp fraction with this value, which is reached after 0.85 × 5
        /// = 4.25 s of holding.
        /// </summary>
        internal const float GromAffixRampT = 0.85f;
        /// <summary>
        /// Slow values chosen by GromSlowOf: the full value for normal targets and half of it for
        /// bosses.
        /// </summary>
        internal const float GromSlowNormal = -0.35f;
        internal const float GromSlowBoss = -0.175f;
        internal const float GromAffixTtl = 0.55f;
        internal const float GromStaggerSec = 1.5f;
        internal const float GromStaggerForce = 0.85f;
        internal const string SE_GromnicaShockName = "SE_GromnicaShock";
        internal const int GromToolTier = 2;
        internal const int GromBoltSeg = 28;
        internal const int GromForks = 3;
        internal const float GromBoltLife = 0.4f;
        internal const float GromBoltFlicker = 0.04f;
        internal const float GromBeamFade = 0.12f;
        /// <summary>
        /// Bounds that BoltAmp applies to its length-based amplitude before scaling it by charge.
        /// </summary>
        internal const float GromBoltAmpMin = 0.28f;
        internal const float GromBoltAmpMax = 1.05f;
        /// <summary>
        /// Offset that SelfTest rotates by the back rotation of kind 5 to check where the orb sits
        /// when stowed.
        /// </summary>
        internal const float GromHoverX = 0.16f;
        internal const float GromHoverY = -0.06f;
        internal const float GromHoverZ = 0f;
        internal const float GromCoreR = 0.048f;
        internal const float GromSparkSize = 0.045f;
        internal const float GromSparkIdle = 36f;
        internal const float GromSparkCharge = 140f;
        /// <summary>
        /// The rotation components are a unit quaternion (x, y, z, w) = (0, √½, 0, √½), a 90° turn
        /// about Y. SelfTest checks its length and checks that it maps −X onto +Z.
        /// </summary>
        internal const float BackRojPosX = 0.06f;
        internal const float BackRojPosY = 0.02f;
        internal const float BackRojPosZ = 0.42f;
        internal const float BackRojRotX = 0f;
        internal const float BackRojRotY = 0.70710677f;
        internal const float BackRojRotZ = 0f;
        internal const float BackRojRotW = 0.70710677f;
        /// <summary>
        /// The same shape as the rotation above with Y negated, a −90° turn about Y; SelfTest also
        /// checks that it has unit length.
        /// </summary>
        internal const float BackGromPosX = 0.08f;
        internal const float BackGromPosY = 0.06f;
        internal const float BackGromPosZ = 0.28f;
        internal const float BackGromRotX = 0f;
        internal const float BackGromRotY = -0.70710677f;
        internal const float BackGromRotZ = 0f;
        internal const float BackGromRotW = 0.70710677f;
        /// <summary>
        /// Per-level additions that callers pass to AtQuality, so each quality step above Q1 adds
        /// one of these.
        /// </summary>
        internal const float ZadloPiercePerLevel = 2f;
        internal const float ZadloFirePerLevel = 3f;
        internal const float RojPiercePerLevel = 1f;
        internal const float SzronFrostPerLevel = 3f;
        internal const float SzronBluntPerLevel = 1f;
        internal const float GromLightningPerLevel = 10f;
        internal const float GromChopPerLevel = 5f;
        internal const float GromPickaxePerLevel = 6f;
        internal const float TarczaBlockPerLevel = 1.5f;
        internal const float TarczaDpsPerLevel = 1f;
        /// <summary>
        /// Highest quality that ClampQuality allows, which gives at most three steps above Q1.
        /// </summary>
        internal const int QualityCap = 4;
        internal const float TarczaOffset = 2.4f;
        internal const float TarczaTickSec = 1f;
        /// <summary>
        /// The pierce and slash fractions sum to 1, and SelfTest checks this.
        /// </summary>
        internal const float TarczaPierceFrac = 0.55f;
        internal const float TarczaSlashFrac = 0.45f;
        /// <summary>
        /// Padding that WallTouches adds on every side of the wall box: width, thickness, below the
        /// base and above the top.
        /// </summary>
        internal const float TarczaContactPad = 0.35f;
        internal const float ExpiryFlashLife = 0.32f;
        internal const float ExpiryFlashReach = 1.45f;
        internal const string OdrzutKameraKey = "OdrzutKameraV1";
        internal const string OdrzutZadloKey = "OdrzutZadloV1";
        internal const string OdrzutSzronKey = "OdrzutSzronnicaV1";
        internal const string OdrzutRojKey = "OdrzutRojV1";
        internal const string OdrzutGromKey = "OdrzutGromnicaV1";
        internal const string OdrzutPchniecieKey = "OdrzutPchniecieV1";
        internal const string DzwiekiGlosnoscKey = "DzwiekiGlosnoscV1";
        internal const float OdrzutKamera = 1f;
        internal const float OdrzutZadlo = 1f;
        internal const float OdrzutSzron = 1f;
        internal const float OdrzutRoj = 1f;
        internal const float OdrzutGrom = 1f;
        internal const float OdrzutPchniecie = 1f;
        internal const float DzwiekiGlosnosc = 1f;
        internal const float TarczaVolMul = 0.25f;
        internal const float GromVolMul = 0.22f;
        internal const float GromChargeVolMul = 0.12f;
        internal const float KickZadloDeg = 1.45f;
        internal const float KickSzronDeg = 0.7f;
        internal const float KickRojBaseDeg = 0.4f;
        internal const float KickRojPerNeedle = 0.11f;
        internal const float KickGromDeg = 0.9f;
        internal const float KickPitchMax = 6f;
        internal const float KickZadloM = 0.055f;
        internal const float KickSzronM = 0.042f;
        internal const float KickRojBaseM = 0.022f;
        internal const float KickRojPerNeedleM = 0.0022f;
        internal const float KickGromM = 0.028f;
        internal const float KickGromChargeM = 0f;
        internal const float ArmZadloDeg = 9f;
        internal const float ArmRojBaseDeg = 5f;
        internal const float ArmRojPerNeedle = 0.35f;
        internal const float ArmGromDeg = 6f;
        internal const float PushGrom = 18f;
        /// <summary>
        /// PushForce gives at most PushRojFull, and only for volleys of at least PushRojMinNeedles.
        /// </summary>
        internal const float PushRojFull = 12f;
        internal const int PushRojMinNeedles = 12;
        internal const string TarczaGasniecieDmgKey = "TarczaGasniecieObrazeniaV1";
        internal const string TarczaGasnieciePushKey = "TarczaGasniecieOdpychanieV1";
        internal const string TarczaGasniecieRadKey = "TarczaGasnieciePromienV1";
        internal const float ExpiryDamage = 4f;
        internal const float ExpiryPush = 55f;
        /// <summary>
        /// ExpiryRadius uses a configured radius of 0.5 or more as it stands; otherwise it uses
        /// half of the larger wall dimension plus ExpiryRadiusPad.
        /// </summary>
        internal const float ExpiryRadiusPad = 1.6f;
        internal const float ExpiryRadiusDefault = 3.2f;

        /// <summary>
        /// ShotNames and ImpactNames return these same array instances, so writing to an element
        /// changes it for every caller.
        /// </summary>
        internal static readonly string[] SfxZadloShot = new string[] { "sfx_bow_fire", "sfx_bow_fire_heavy", "sfx_atgeir_attack", "sfx_knife_swing" };
        internal static readonly string[] SfxZadloHit = new string[] { "sfx_arrow_hit", "sfx_arrow_hit_wood", "sfx_dagger_hit", "sfx_club_hit" };
        internal static readonly string[] SfxSzronShot = new string[] { "sfx_frost_cast", "sfx_ice_destroyed", "sfx_iceshards_destroyed" };
        internal static readonly string[] SfxSzronHit = new string[] { "sfx_ice_destroyed", "sfx_iceblock_destroyed", "sfx_frost_cast" };
        internal static readonly string[] SfxSzronVfx = new string[] { "vfx_frost_projectile_hit", "vfx_ice_destroyed" };
        internal static readonly string[] SfxRojCharge = new string[] { "sfx_portal", "sfx_wisp_changed", "sfx_fenring_idle", "sfx_greydwarfshaman_attack" };
        internal static readonly string[] SfxRojBurst = new string[] { "sfx_bow_fire", "sfx_bow_fire_heavy", "sfx_atgeir_second" };
        internal static readonly string[] SfxRojHit = new string[] { "sfx_arrow_hit", "sfx_dagger_hit", "sfx_unarmed_hit" };
        internal static readonly string[] SfxGromIdle = new string[] { "sfx_lightning", "sfx_thunder", "sfx_eikthyr_charge" };
        internal static readonly string[] SfxGromSpark = new string[] { "sfx_lightning", "sfx_thunder", "sfx_eikthyr_charge" };
        internal static readonly string[] SfxGromCharge = new string[] { "sfx_lightning", "sfx_eikthyr_charge", "sfx_thunder" };
        internal static readonly string[] SfxGromBolt = new string[] { "sfx_lightning", "sfx_eikthyr_attack", "sfx_thunder", "sfx_batch_thunder" };
        internal static readonly string[] SfxTarczaRaise = new string[] { "sfx_portal", "sfx_wisp_changed", "sfx_frost_cast", "sfx_eikthyr_charge" };
        internal static readonly string[] SfxTarczaHit = new string[] { "sfx_wisp_changed", "sfx_frost_cast", "sfx_portal", "sfx_iceshards_destroyed" };
        internal static readonly string[] SfxTarczaEnd = new string[] { "sfx_portal", "sfx_wisp_changed", "sfx_frost_cast" };
        /// <summary>
        /// Empty on purpose; SelfTest fails if any entry is added.
        /// </summary>
        internal static readonly string[] VfxTarczaEnd = new string[0];

        /// <summary>
        /// Kinds 1, 4 and 5 raise the arm; any other kind, 2 and 3 included, returns false.
        /// </summary>
        internal static bool AimsArm(int kind)
        {
            return kind == 1 || kind == 4 || kind == 5;
        }

        /// <summary>
        /// A negative sinceShot counts as no recent shot. Otherwise both ends of the 0 to
        /// AimHoldAfter window are inclusive, so 0.16 s still aims.
        /// </summary>
        internal static bool WantAim(bool fireHeld, float sinceShot)
        {
            return fireHeld || (sinceShot >= 0f && sinceShot <= AimHoldAfter);
        }

        /// <summary>
        /// Kind 5 rests fully raised (weight 1); every other kind rests at 0.
        /// </summary>
        internal static float AimIdleWeight(int kind)
        {
            return kind == 5 ? AimIdleGrom : 0f;
        }

        /// <summary>
        /// Holding fire always targets 1. Otherwise the idle weight applies, so kind 5 targets 1
        /// either way and the other kinds drop to 0.
        /// </summary>
        internal static float AimTarget(int kind, bool fireHeld)
        {
            return fireHeld ? 1f : AimIdleWeight(kind);
        }

        /// <summary>
        /// Maps the wanted flag to a target of 1 or 0 and lets StepToward move toward it at the
        /// raise or lower rate.
        /// </summary>
        internal static float StepWeight(float current, bool want, float dt)
        {
            return StepToward(current, want ? 1f : 0f, dt);
        }

        /// <summary>
        /// Moves current toward a target clamped to [0,1] without overshooting. A negative dt is
        /// treated as 0, and current itself is not clamped. For example, from 0 with dt = 1/60 the
        /// raise rate of 10 per second adds about 0.167 a frame, reaching 1 on the sixth frame.
        /// </summary>
        internal static float StepToward(float current, float target, float dt)
        {
            if (dt < 0f) dt = 0f;
            if (target < 0f) target = 0f;
            if (target > 1f) target = 1f;
            // The rate is picked before the branch. When current equals target, the lower rate is
            // chosen and Math.Max returns the target unchanged.
            float rate = 1f / (current < target ? AimRaiseSec : AimLowerSec);
            if (current < target)
                return Math.Min(target, current + rate * dt);
            return Math.Max(target, current - rate * dt);
        }

        /// <summary>
        /// Gives a unit direction from the muzzle (m) toward what the camera (c, forward f) looks
        /// at. It aims at the hit point h when that point passes three checks, and otherwise at a
        /// point AimSky metres along the camera ray. All outputs are written on every path.
        /// </summary>
        internal static void ShotDir(float mx, float my, float mz, float cx, float cy, float cz, float fx, float fy, float fz, bool hasHit, float hx, float hy, float hz, out float dx, out float dy, out float dz)
        {
            // A near-zero forward vector is replaced by +Z so the later division never divides by
            // zero.
            float fLen = (float)Math.Sqrt(fx * fx + fy * fy + fz * fz);
            if (fLen < 1e-06f)
            {
                fx = 0f;
                fy = 0f;
                fz = 1f;
                fLen = 1f;
            }
            fx /= fLen;
            fy /= fLen;
            fz /= fLen;
            // Default target: AimSky metres in front of the camera, used whenever the hit point is
            // missing or rejected.
            float tx = cx + fx * AimSky;
            float ty = cy + fy * AimSky;
            float tz = cz + fz * AimSky;
            if (hasHit)
            {
                // The hit point is kept only if it is at least AimMinRange from the camera, at
                // least 0.35 m from the muzzle and more than 0.1 m ahead of the muzzle along the
                // camera forward. For example, a hit 1.13 m from the camera is rejected, and the
                // shot then heads at the far point and keeps nearly straight along the camera
                // axis.
                float camX = hx - cx;
                float camY = hy - cy;
                float camZ = hz - cz;
                float camDist = (float)Math.Sqrt(camX * camX + camY * camY + camZ * camZ);
                float muzX = hx - mx;
                float muzY = hy - my;
                float muzZ = hz - mz;
                float muzDist = (float)Math.Sqrt(muzX * muzX + muzY * muzY + muzZ * muzZ);
                float ahead = muzX * fx + muzY * fy + muzZ * fz;
                if (camDist >= AimMinRange && muzDist >= 0.35f && ahead > 0.1f)
                {
                    tx = hx;
                    ty = hy;
                    tz = hz;
                }
            }
            // The direction runs from the muzzle, not the camera, so the projectile converges on
            // the crosshair point from the side the weapon sits on.
            dx = tx - mx;
            dy = ty - my;
            dz = tz - mz;
            float len = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
            // If the target sits on the muzzle, the normalised camera forward is returned instead
            // of dividing by a near-zero length.
            if (len < 1e-05f)
            {
                dx = fx;
                dy = fy;
                dz = fz;
                return;
            }
            dx /= len;
            dy /= len;
            dz /= len;
        }

        /// <summary>
        /// Converts hold time into a needle count. NaN or up to 0.08 s gives the tap count of 4.
        /// Beyond that the hold fraction runs through smoothstep, 12 × smooth is rounded, and 4 is
        /// added. For example, 0.6 s gives t = 0.5, smooth = 0.5, and 4 + 6 = 10 needles; 1.2 s or
        /// more gives 16.
        /// </summary>
        internal static int ChargeCount(float heldSec)
        {
            if (float.IsNaN(heldSec) || heldSec <= 0.08f)
                return RojTapCount;
            float t = heldSec / RojChargeSec;
            if (t >= 1f)
                return RojMaxCount;
            if (t < 0f) t = 0f;
            float smooth = t * t * (3f - 2f * t);
            // Math.Round on a double rounds halves to even, so an exact x.5 can round down.
            return RojTapCount + (int)Math.Round((double)((RojMaxCount - RojTapCount) * smooth));
        }

        /// <summary>
        /// Counts at or below the tap count get the tap spread. Larger counts add 3.3 degrees
        /// scaled by their position between 4 and 16, for example 10 needles gives 2.2 + 1.65 =
        /// 3.85 degrees. Counts above 16 are clamped to 5.5.
        /// </summary>
        internal static float SpreadDeg(int count)
        {
            if (count <= RojTapCount)
                return RojSpreadTap;
            float t = (count - RojTapCount) / (float)(RojMaxCount - RojTapCount);
            if (t < 0f) t = 0f;
            if (t > 1f) t = 1f;
            return RojSpreadTap + 3.3f * t;
        }

        /// <summary>
        /// Returns the chop amount for kinds 5, 4, 2 and 1, and 0 for any other kind.
        /// </summary>
        internal static float ChopOf(int kind)
        {
            switch (kind)
            {
                case 5: return GromChop;
                case 4: return RojChop;
                case 2: return SzronChop;
                case 1: return ZadloChop;
            }
            return 0f;
        }

        /// <summary>
        /// The bolt amplitude grows with length as 0.18 + 0.018·len, clamped to [0.28, 1.05], then
        /// scaled from 0.75 at no charge to 1.2 at full charge. For example, len 45 with charge 1
        /// gives 0.99 × 1.2 = 1.188, and len 8 with charge 0 gives 0.324 × 0.75 = 0.243.
        /// </summary>
        internal static float BoltAmp(float len, float charge)
        {
            if (len < 0f) len = 0f;
            if (charge < 0f) charge = 0f;
            if (charge > 1f) charge = 1f;
            float amp = 0.18f + 0.018f * len;
            if (amp < GromBoltAmpMin) amp = GromBoltAmpMin;
            if (amp > GromBoltAmpMax) amp = GromBoltAmpMax;
            return amp * (0.75f + 0.45f * charge);
        }

        /// <summary>
        /// Rotates vector v by quaternion q as q·v·q*, using the conjugate in place of the inverse,
        /// so q must have unit length. For example, (0, √½, 0, √½) maps (−1, 0, 0) to (0, 0, 1).
        /// </summary>
        internal static void RotVec(float qx, float qy, float qz, float qw, float vx, float vy, float vz, out float ox, out float oy, out float oz)
        {
            float ix = qw * vx + qy * vz - qz * vy;
            float iy = qw * vy + qz * vx - qx * vz;
            float iz = qw * vz + qx * vy - qy * vx;
            float iw = -qx * vx - qy * vy - qz * vz;
            ox = ix * qw + iw * -qx + iy * -qz - iz * -qy;
            oy = iy * qw + iw * -qy + iz * -qx - ix * -qz;
            oz = iz * qw + iw * -qz + ix * -qy - iy * -qx;
        }

        /// <summary>
        /// Charge fraction for kind 5. NaN or up to GromTapSec gives 0. After that the time past
        /// the tap runs through smoothstep over the charge window, so 0.475 s gives t = 0.5 and a
        /// result of 0.5, and 0.7 s or more gives 1.
        /// </summary>
        internal static float ChargeT(float heldSec)
        {
            if (float.IsNaN(heldSec) || heldSec <= GromTapSec)
                return 0f;
            float span = GromChargeSec - GromTapSec;
            // Guards the division if the tap and charge times are ever tuned to the same value;
            // the result is then 1 right after the tap.
            if (span < 1e-05f)
                return 1f;
            float t = (heldSec - GromTapSec) / span;
            if (t >= 1f)
                return 1f;
            if (t < 0f) t = 0f;
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Forces quality into 1 to QualityCap, so 0 and negative values count as Q1 and anything
        /// above 4 counts as Q4.
        /// </summary>
        internal static int ClampQuality(int q)
        {
            if (q < 1) return 1;
            if (q > QualityCap) return QualityCap;
            return q;
        }

        /// <summary>
        /// Number of steps above Q1, always 0 to 3.
        /// </summary>
        internal static int QualitySteps(int q)
        {
            return ClampQuality(q) - 1;
        }

        /// <summary>
        /// Linear scaling by quality: base plus perLevel for each step above Q1. For example, base
        /// 25 and 2 per level at Q4 gives 25 + 2·3 = 31.
        /// </summary>
        internal static float AtQuality(float bas, float perLevel, int quality)
        {
            return bas + perLevel * QualitySteps(quality);
        }

        /// <summary>
        /// Pierce part of kind 1: 25 at Q1, rising by ZadloPiercePerLevel to 31 at Q4.
        /// </summary>
        internal static float ZadloPierceAt(int quality)
        {
            return AtQuality(25f, ZadloPiercePerLevel, quality);
        }

        /// <summary>
        /// Fire part of kind 1: 30 at Q1, rising by ZadloFirePerLevel to 39 at Q4.
        /// </summary>
        internal static float ZadloFireAt(int quality)
        {
            return AtQuality(30f, ZadloFirePerLevel, quality);
        }

        /// <summary>
        /// The argument is the hold time in seconds, not a fraction; this overload uses quality 1,
        /// so 2.5 s gives 45 per second × 0.2 = 9 per tick.
        /// </summary>
        internal static float LightningOf(float t)
        {
            return LightningOf(t, 1);
        }

        /// <summary>
        /// Linear ramp fraction over GromRampSec: NaN or non-positive gives 0, 5 s or more gives 1,
        /// and 2 s gives 0.4.
        /// </summary>
        internal static float GromRampT(float heldSec)
        {
            if (float.IsNaN(heldSec) || heldSec <= 0f)
                return 0f;
            if (heldSec >= GromRampSec)
                return 1f;
            return heldSec / GromRampSec;
        }

        /// <summary>
        /// Interpolates linearly from start to cap by the ramp fraction, so the cap is reached at 5
        /// s and held after that.
        /// </summary>
        internal static float GromDpsBetween(float start, float cap, float heldSec)
        {
            float t = GromRampT(heldSec);
            return start + (cap - start) * t;
        }

        internal static float LightningDpsStartOf(int quality)
        {
            return AtQuality(GromLightningDpsStart, GromLightningDpsStartPerLevel, quality);
        }

        internal static float LightningDpsCapOf(int quality)
        {
            return AtQuality(GromLightningDpsCap, GromLightningDpsCapPerLevel, quality);
        }

        /// <summary>
        /// Gives the starting rate only, with no ramp: 20 at Q1 and 29 at Q4.
        /// </summary>
        internal static float LightningDps(int quality)
        {
            return LightningDpsStartOf(quality);
        }

        /// <summary>
        /// Ramped lightning rate per second, for example Q2 at 5 s gives the cap 70 + 10 = 80.
        /// </summary>
        internal static float LightningDps(float heldSec, int quality)
        {
            return GromDpsBetween(LightningDpsStartOf(quality), LightningDpsCapOf(quality), heldSec);
        }

        /// <summary>
        /// Per-tick lightning amount, the ramped rate times GromTickSec; Q4 goes from 5.8 per tick
        /// at the start to 20 at the cap.
        /// </summary>
        internal static float LightningOf(float t, int quality)
        {
            return LightningDps(t, quality) * GromTickSec;
        }

        internal static float GromChopStartOf(int quality)
        {
            return AtQuality(GromChopDpsStart, GromChopDpsStartPerLevel, quality);
        }

        internal static float GromChopCapOf(int quality)
        {
            return AtQuality(GromChopDpsCap, GromChopDpsCapPerLevel, quality);
        }

        internal static float GromPickaxeStartOf(int quality)
        {
            return AtQuality(GromPickaxeDpsStart, GromPickaxeDpsStartPerLevel, quality);
        }

        internal static float GromPickaxeCapOf(int quality)
        {
            return AtQuality(GromPickaxeDpsCap, GromPickaxeDpsCapPerLevel, quality);
        }

        /// <summary>
        /// With a hold time of 0 this gives the starting per-tick chop, 10 × 0.2 = 2 at Q1.
        /// </summary>
        internal static float GromChopOf(int quality)
        {
            return GromChopOf(quality, 0f);
        }

        /// <summary>
        /// For example, Q4 at 5 s gives a cap of 35 + 5·3 = 50 per second, which is 10 per tick.
        /// </summary>
        internal static float GromChopOf(int quality, float heldSec)
        {
            return GromDpsBetween(GromChopStartOf(quality), GromChopCapOf(quality), heldSec) * GromTickSec;
        }

        internal static float GromPickaxeOf(int quality)
        {
            return GromPickaxeOf(quality, 0f);
        }

        /// <summary>
        /// For example, Q1 at 5 s gives 43 × 0.2 = 8.6 per tick, and Q4 at 5 s gives (43 + 18) ×
        /// 0.2 = 12.2.
        /// </summary>
        internal static float GromPickaxeOf(int quality, float heldSec)
        {
            return GromDpsBetween(GromPickaxeStartOf(quality), GromPickaxeCapOf(quality), heldSec) * GromTickSec;
        }

        /// <summary>
        /// True from about 4.25 s of holding. The 0.0001 margin keeps float rounding of 4.25/5 from
        /// falling just short of 0.85.
        /// </summary>
        internal static bool GromNearMax(float heldSec)
        {
            return GromRampT(heldSec) + 0.0001f >= GromAffixRampT;
        }

        /// <summary>
        /// Fixed per-tick amount; SelfTest pins it between 0.3 and 0.45.
        /// </summary>
        internal static float GromWearTick()
        {
            return 0.3692308f;
        }

        /// <summary>
        /// Returns true if any blocking state is set or there is no player, and otherwise returns
        /// true only when input is not taken. The non-short-circuit | has no side effects here
        /// because every argument is already evaluated.
        /// </summary>
        internal static bool CombatBlocked(bool hasPlayer, bool dead, bool placeMode, bool teleport, bool sleeping, bool inBed, bool attached, bool cutscene, bool takesInput)
        {
            if (!hasPlayer | dead | placeMode | teleport)
                return true;
            if (sleeping | inBed | attached | cutscene)
                return true;
            return !takesInput;
        }

        /// <summary>
        /// Any one of the three flags makes the target friendly.
        /// </summary>
        internal static bool IsFriendlyTarget(bool player, bool tamed, bool petOrSummon)
        {
            return player | tamed | petOrSummon;
        }

        internal static float GromSlowOf(bool boss)
        {
            return boss ? GromSlowBoss : GromSlowNormal;
        }

        /// <summary>
        /// Negative heat per shot is treated as 0. For example, 1.7 per shot gives 1.7 / 0.65 ≈
        /// 2.615 per second.
        /// </summary>
        internal static float GromHeatPerSecond(float heatPerShot)
        {
            if (heatPerShot < 0f) heatPerShot = 0f;
            return heatPerShot / GromInterval;
        }

        /// <summary>
        /// Only terrain or a solid wall stops the beam; the character and tree/rock flags do not
        /// affect the result, so the beam passes through both.
        /// </summary>
        internal static bool BeamStops(bool isTerrain, bool isCharacter, bool isTreeOrRock, bool isSolidWall)
        {
            return isTerrain | isSolidWall;
        }

        /// <summary>
        /// Tests whether point e lies inside a box around the wall base w. The box faces the
        /// horizontal direction (fx, fz), is padded by TarczaContactPad on each side, and spans
        /// from just below the base to just above height. A zero-length facing always returns
        /// false.
        /// </summary>
        internal static bool WallTouches(float ex, float ey, float ez, float wx, float wy, float wz, float fx, float fz, float width, float height, float thick)
        {
            float len = (float)Math.Sqrt(fx * fx + fz * fz);
            if (len < 1e-05f)
                return false;
            fx /= len;
            fz /= len;
            // The side axis is the facing turned 90° in the horizontal plane, so along and across
            // are the point's coordinates in the wall's own frame.
            float sideX = fz;
            float sideZ = -fx;
            float relX = ex - wx;
            float relY = ey - wy;
            float relZ = ez - wz;
            float along = relX * fx + relZ * fz;
            float across = relX * sideX + relZ * sideZ;
            // For example, a thickness of 0.55 gives a half-thickness of 0.625. A point 0.2 m in
            // front of the wall plane still touches, while a point 2.2 m behind it does not.
            float halfWidth = width * 0.5f + TarczaContactPad;
            float halfThick = thick * 0.5f + TarczaContactPad;
            if (along < -halfThick || along > halfThick)
                return false;
            if (across < -halfWidth || across > halfWidth)
                return false;
            // The vertical test is measured from the wall's base height wy, not from zero.
            if (relY < -TarczaContactPad || relY > height + TarczaContactPad)
                return false;
            return true;
        }

        /// <summary>
        /// Kinds 5, 4 and 2 get their own shot lists; every other kind, 1 included, gets
        /// SfxZadloShot.
        /// </summary>
        internal static string[] ShotNames(int kind)
        {
            switch (kind)
            {
                case 5: return SfxGromBolt;
                case 4: return SfxRojBurst;
                case 2: return SfxSzronShot;
            }
            return SfxZadloShot;
        }

        /// <summary>
        /// Kinds 4 and 2 get their own impact lists; every other kind gets SfxZadloHit.
        /// </summary>
        internal static string[] ImpactNames(int kind)
        {
            switch (kind)
            {
                case 4: return SfxRojHit;
                case 2: return SfxSzronHit;
            }
            return SfxZadloHit;
        }

        /// <summary>
        /// The needle count is clamped to 1–16 and mapped linearly, giving a pitch from 0.875 to
        /// 1.7.
        /// </summary>
        internal static float RojChargePitch(float needles)
        {
            if (needles < 1f) needles = 1f;
            if (needles > RojMaxCount) needles = RojMaxCount;
            return 0.82f + 0.055f * needles;
        }

        /// <summary>
        /// The same clamp with a gentler slope gives a volume from 0.172 at one needle to 0.352 at
        /// sixteen.
        /// </summary>
        internal static float RojChargeVol(float needles)
        {
            if (needles < 1f) needles = 1f;
            if (needles > RojMaxCount) needles = RojMaxCount;
            return 0.16f + 0.012f * needles;
        }

        /// <summary>
        /// Camera pitch kick per kind: the kind-4 kick grows by 0.11° a needle, so 16 needles give
        /// 2.16°. The master and weapon scales are floored at 0, and the result is capped at
        /// KickPitchMax. Any kind without an entry gives 0.
        /// </summary>
        internal static float KickPitchDeg(int kind, int needles, float charge, float master, float weapon)
        {
            if (master < 0f) master = 0f;
            if (weapon < 0f) weapon = 0f;
            if (charge < 0f) charge = 0f;
            if (charge > 1f) charge = 1f;
            if (needles < 0) needles = 0;
            float deg = 0f;
            if (kind == 1)
                deg = KickZadloDeg;
            else if (kind == 2)
                deg = KickSzronDeg;
            else if (kind == 4)
                deg = KickRojBaseDeg + KickRojPerNeedle * needles;
            else if (kind == 5)
                deg = KickGromDeg;
            // Either scale at 0 removes the kick entirely, which SelfTest checks with a master
            // scale of 0.
            deg *= master * weapon;
            if (deg < 0f)
                return 0f;
            return deg > KickPitchMax ? KickPitchMax : deg;
        }

        /// <summary>
        /// Weapon pushback in metres; kind 4 with 16 needles gives 0.022 + 0.0352 = 0.0572, and
        /// kinds without an entry give 0.
        /// </summary>
        internal static float WeaponKickMeters(int kind, int needles, float charge)
        {
            if (charge < 0f) charge = 0f;
            if (charge > 1f) charge = 1f;
            if (needles < 0) needles = 0;
            if (kind == 1) return KickZadloM;
            if (kind == 2) return KickSzronM;
            if (kind == 4) return KickRojBaseM + KickRojPerNeedleM * needles;
            if (kind == 5) return KickGromM + KickGromChargeM * charge;
            return 0f;
        }

        /// <summary>
        /// Arm kick in degrees; kind 4 with 16 needles gives 5 + 5.6 = 10.6. Kind 2 and any other
        /// kind without an entry give 0.
        /// </summary>
        internal static float ArmKickDeg(int kind, int needles, float charge)
        {
            if (charge < 0f) charge = 0f;
            if (charge > 1f) charge = 1f;
            if (needles < 0) needles = 0;
            if (kind == 1) return ArmZadloDeg;
            if (kind == 4) return ArmRojBaseDeg + ArmRojPerNeedle * needles;
            if (kind == 5) return ArmGromDeg;
            return 0f;
        }

        /// <summary>
        /// Only kind 4 pushes, and only from 12 needles upward, in proportion to the needle count
        /// out of 16: 12 needles give 9 and 16 give 12. Every other case returns 0.
        /// </summary>
        internal static float PushForce(int kind, int needles, float charge)
        {
            if (charge < 0f) charge = 0f;
            if (charge > 1f) charge = 1f;
            if (kind == 5)
                return 0f;
            if (kind == 4 && needles >= PushRojMinNeedles)
                return PushRojFull * (needles / (float)RojMaxCount);
            return 0f;
        }

        /// <summary>
        /// For example, width 3 and height 2.6 with nothing configured give 1.5 + 1.6 = 3.1. Any
        /// configured value of 0.5 or more is returned unchanged.
        /// </summary>
        internal static float ExpiryRadius(float width, float height, float configured)
        {
            if (configured >= 0.5f)
                return configured;
            return (width > height ? width : height) * 0.5f + ExpiryRadiusPad;
        }

        /// <summary>
        /// True only when none of the excluding flags is set.
        /// </summary>
        internal static bool CanExpiryHit(bool isPlayer, bool isTamed, bool isPetOrSummon, bool isDead, bool isSelf)
        {
            return !(isPlayer | isTamed | isPetOrSummon | isDead | isSelf);
        }

        /// <summary>
        /// Runs every rule on fixed inputs and keeps going past failures. It returns true with "OK"
        /// in detail, or false with each failed check's label in detail, separated by semicolons.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            int fail = 0;
            StringBuilder sb = new StringBuilder();
            // Records a failure by counting it and appending its label; checks that pass leave no
            // trace.
            void T(bool ok, string what)
            {
                if (!ok)
                {
                    fail++;
                    sb.Append("FAIL ").Append(what).Append("; ");
                }
            }

            T(AimsArm(1) && AimsArm(4) && AimsArm(5) && !AimsArm(2) && !AimsArm(3), "uniesienie ręki: Żądło, Rój i Gromnica, nie Szronnica");
            T(WantAim(true, 99f) && WantAim(false, 0f) && !WantAim(false, 0.17f), "poza przy spuście i krótko po strzale");
            T(AimIdleWeight(5) == 1f && AimIdleWeight(1) == 0f && AimIdleWeight(4) == 0f && AimTarget(5, false) == AimTarget(5, true) && AimTarget(5, true) == 1f && AimTarget(1, false) == 0f, "Gromnica: pełne uniesienie w spoczynku i przy strzale, bez zamachu");

            // Simulates 60 fps frames: twelve raise steps cover 0.2 s, more than the 0.1 s raise
            // needs, and twenty lower steps cover about 0.33 s, more than the 0.18 s drop.
            const float frame = 1f / 60f;
            float arm = 0f;
            for (int i = 0; i < 12; i++)
                arm = StepWeight(arm, true, frame);
            T(Math.Abs(arm - 1f) < 0.0001f, "ramię unosi się w ok. 0,10 s");
            for (int i = 0; i < 20; i++)
                arm = StepWeight(arm, false, frame);
            T(arm == 0f, "ramię opada po strzale");
            float gromArm = 0f;
            for (int i = 0; i < 20; i++)
                gromArm = StepToward(gromArm, 1f, frame);
            T(Math.Abs(gromArm - 1f) < 0.0001f, "ramię Gromnicy dochodzi do poza spoczynku");

            // Measures the projectile geometry for kinds 4 and 1 by its bounds: length along Z and
            // the largest absolute X or Y as its radius.
            MagiaEngineer956Geom.V3 rojMin, rojMax;
            MagiaEngineer956Geom.Projectile(4).Bounds(out rojMin, out rojMax);
            float rojLen = rojMax.Z - rojMin.Z;
            float rojRad = Math.Max(Math.Max(Math.Abs(rojMin.X), rojMax.X), Math.Max(Math.Abs(rojMin.Y), rojMax.Y));
            T(rojLen >= 0.4f && rojLen <= 0.55f && rojRad >= 0.02f && rojRad <= 0.07f, "siatka igły Roju (" + rojLen.ToString("0.000") + " x r " + rojRad.ToString("0.000") + ")");
            MagiaEngineer956Geom.V3 zadloMin, zadloMax;
            MagiaEngineer956Geom.Projectile(1).Bounds(out zadloMin, out zadloMax);
            float zadloLen = zadloMax.Z - zadloMin.Z;
            float zadloRad = Math.Max(Math.Max(Math.Abs(zadloMin.X), zadloMax.X), Math.Max(Math.Abs(zadloMin.Y), zadloMax.Y));
            T(zadloLen >= 0.95f && zadloLen <= 1.4f && zadloRad >= 0.04f && zadloRad <= 0.13f, "siatka żądła (" + zadloLen.ToString("0.000") + " x r " + zadloRad.ToString("0.000") + ")");

            float dx, dy, dz;
            // Three direction cases: no hit, a far hit under the crosshair, and a hit only 1.13 m
            // from the camera, which must be rejected in favour of the far point.
            ShotDir(0f, 1f, 0f, 0f, 1.6f, -2f, 0f, 0f, 1f, false, 0f, 0f, 0f, out dx, out dy, out dz);
            T(Math.Abs(dx) < 0.02f && Math.Abs(dz - 1f) < 0.02f, "bez trafienia: lot wzdłuż osi kamery");
            ShotDir(0.3f, 1.2f, 0.2f, 0f, 1.6f, -2f, 0f, 0f, 1f, true, 0f, 1.4f, 20f, out dx, out dy, out dz);
            T(dz > 0.95f && Math.Abs(dx) < 0.08f, "wylot celuje w punkt pod celownikiem");
            ShotDir(0f, 1f, 0f, 0f, 1.6f, -2f, 0f, 0f, 1f, true, 0.8f, 1.6f, -1.2f, out dx, out dy, out dz);
            T(Math.Abs(dx) < 0.08f && dz > 0.95f, "trafienie <2,5 m nie zrzuca strzału w bok");
            T(Math.Abs(1f / ZadloRps - 0.25f) < 0.01f, "Żądło ok. 4/s (0,25 s)");

            // Needle count checks at the tap, mid-hold and full hold, plus spread and chop floors
            // for each kind.
            T(ChargeCount(0f) == RojTapCount && ChargeCount(0.05f) == RojTapCount && ChargeCount(1.2f) == RojMaxCount && ChargeCount(2f) == RojMaxCount, "Rój: stuk 4 igły, pełne 16");
            T(ChargeCount(0.6f) > RojTapCount && ChargeCount(0.6f) < RojMaxCount, "Rój nabija się w trakcie trzymania");
            T(SpreadDeg(RojMaxCount) > SpreadDeg(RojTapCount), "pełna salwa ma szerszy stożek");
            T(ChopOf(1) >= 25f && ChopOf(4) >= 6f && ChopOf(2) >= 18f && ChopOf(5) >= 30f, "rąbanie drzew i krzaków (tier ≥ 2), Gromnica też skały");
            T(ChargeT(0f) == 0f && ChargeT(0.25f) == 0f && Math.Abs(ChargeT(0.7f) - 1f) < 1e-05f && ChargeT(2f) == 1f, "Gromnica: stuk 0, pełne 1");
            T(ChargeT(0.26f) > 0f && ChargeT(0.475f) < 1f, "Gromnica ładuje się między 0,25 a 0,70 s");
            // Pins the lightning ramp at several times and qualities; each expected value follows
            // from start + (cap − start) × t/5, times 0.2 for ticks.
            T(Math.Abs(LightningDps(0f, 1) - 20f) < 1e-05f && Math.Abs(LightningOf(0f) - 4f) < 1e-05f && Math.Abs(LightningDps(5f, 1) - 70f) < 1e-05f && Math.Abs(LightningOf(5f) - 14f) < 1e-05f, "błyskawica: Q1 20→70/s w 5 s, tyk 4→14");
            T(Math.Abs(LightningDps(1f, 1) - 30f) < 1e-05f && Math.Abs(LightningDps(2f, 1) - 40f) < 1e-05f && Math.Abs(LightningOf(2.5f) - 9f) < 1e-05f && Math.Abs(LightningDps(6f, 1) - 70f) < 1e-05f, "błyskawica: +10/s co sekundę, po 5 s cap");
            T(Math.Abs(LightningDps(0f, 2) - 23f) < 1e-05f && Math.Abs(LightningDps(5f, 2) - 80f) < 1e-05f && Math.Abs(LightningDps(0f, 3) - 26f) < 1e-05f && Math.Abs(LightningDps(5f, 3) - 90f) < 1e-05f && Math.Abs(LightningDps(0f, 4) - 29f) < 1e-05f && Math.Abs(LightningDps(5f, 4) - 100f) < 1e-05f, "błyskawica: Q2 23→80, Q3 26→90, Q4 29→100, cap w 5 s");
            T(!GromNearMax(4.2f) && GromNearMax(4.25f) && GromNearMax(5f) && Math.Abs(GromSlowNormal + 0.35f) < 1e-05f && Math.Abs(GromSlowBoss + 0.175f) < 1e-05f && Math.Abs(GromStaggerSec - 1.5f) < 1e-05f, "efekt przy T≥0,85: spowolnienie 35/17,5, ogłuszenie co 1,5 s");
            T(Math.Abs(GromWearTick() - 0.3692308f) < 1e-05f && GromWearTick() < 0.45f && GromWearTick() > 0.3f, "Gromnica: zużycie ~1,2/0,65 s na tyk, nie 1,2 na 0,2 s");
            // Each call sets one blocking flag at a time, then clears input taking, then checks
            // that the all-clear case is unblocked.
            T(CombatBlocked(false, false, false, false, false, false, false, false, true) && CombatBlocked(true, true, false, false, false, false, false, false, true) && CombatBlocked(true, false, true, false, false, false, false, false, true) && CombatBlocked(true, false, false, true, false, false, false, false, true) && CombatBlocked(true, false, false, false, true, false, false, false, true) && CombatBlocked(true, false, false, false, false, false, false, false, false) && !CombatBlocked(true, false, false, false, false, false, false, false, true), "blokada: śmierć, budowa, teleport, sen, UI; w boju wolno strzelać");
            T(IsFriendlyTarget(true, false, false) && IsFriendlyTarget(false, true, false) && IsFriendlyTarget(false, false, true) && !IsFriendlyTarget(false, false, false), "sojusznicy: gracz, oswojony, przywołanie — nie dziki jeleń");
            T(QualitySteps(1) == 0 && QualitySteps(0) == 0 && QualitySteps(4) == 3 && QualitySteps(9) == 3, "jakość Q1–Q4, bez ujemnych kroków");
            T(Math.Abs(ZadloPierceAt(1) - 25f) < 1e-05f && Math.Abs(ZadloFireAt(1) - 30f) < 1e-05f && Math.Abs(ZadloPierceAt(4) - 31f) < 1e-05f && Math.Abs(ZadloFireAt(4) - 39f) < 1e-05f && Math.Abs(ZadloPierceAt(1) + ZadloFireAt(1) - 55f) < 1e-05f, "Żądło: Q1 25+30, Q4 31+39");
            T(Math.Abs(AtQuality(30f, SzronFrostPerLevel, 1) - 30f) < 1e-05f && Math.Abs(AtQuality(30f, SzronFrostPerLevel, 4) - 39f) < 1e-05f && Math.Abs(AtQuality(10f, SzronBluntPerLevel, 1) - 10f) < 1e-05f && Math.Abs(AtQuality(10f, SzronBluntPerLevel, 4) - 13f) < 1e-05f, "Szronnica: 30+10 mróz/tępe → 39+13 na Q4");
            T(Math.Abs(AtQuality(10f, RojPiercePerLevel, 1) - 10f) < 1e-05f && Math.Abs(AtQuality(10f, RojPiercePerLevel, 4) - 13f) < 1e-05f, "Rój: 10 przebicia na igłę → 13 na Q4");
            T(Math.Abs(LightningDps(0f, 4) - 29f) < 1e-05f && Math.Abs(LightningOf(0f, 4) - 5.8f) < 1e-05f && Math.Abs(LightningOf(5f, 4) - 20f) < 1e-05f, "Gromnica Q4: 29→100 pioruna/s, tyk 5,8→20");
            T(Math.Abs(GromChopOf(1, 0f) - 2f) < 1e-05f && Math.Abs(GromChopOf(1, 5f) - 7f) < 1e-05f && Math.Abs(GromChopOf(4, 0f) - 2.9f) < 1e-05f && Math.Abs(GromChopOf(4, 5f) - 10f) < 1e-05f && Math.Abs(GromPickaxeOf(1, 0f) - 2.4f) < 0.0001f && Math.Abs(GromPickaxeOf(1, 5f) - 8.6f) < 0.0001f && Math.Abs(GromPickaxeOf(4, 5f) - 12.2f) < 0.0001f, "Gromnica: rąb 10→35/s, kilof 12→43/s, Q4 cap + przyrost");
            T(Math.Abs(AtQuality(9f, TarczaDpsPerLevel, 4) - 12f) < 1e-05f && Math.Abs(TarczaDpsPerLevel - 1f) < 1e-05f && Math.Abs(TarczaBlockPerLevel - 1.5f) < 1e-05f, "Tarcza: +1 kontakt i +1,5 bloku na poziom");
            T(BoltAmp(GromRange, 1f) >= 0.7f && BoltAmp(8f, 0f) >= 0.196f && BoltAmp(GromRange, 1f) > BoltAmp(10f, 0f), "załamania pioruna wyraźne na pełnym zasięgu");

            // Both back rotations must have unit length, since RotVec relies on that.
            double rojNorm = Math.Sqrt(BackRojRotX * BackRojRotX + BackRojRotY * BackRojRotY + BackRojRotZ * BackRojRotZ + BackRojRotW * BackRojRotW);
            double gromNorm = Math.Sqrt(BackGromRotX * BackGromRotX + BackGromRotY * BackGromRotY + BackGromRotZ * BackGromRotZ + BackGromRotW * BackGromRotW);
            T(Math.Abs(rojNorm - 1d) < 1e-05 && Math.Abs(gromNorm - 1d) < 1e-05, "obroty attach_back Roju i Gromnicy znormalizowane");
            float elbowX, elbowY, elbowZ;
            RotVec(BackRojRotX, BackRojRotY, BackRojRotZ, BackRojRotW, -1f, 0f, 0f, out elbowX, out elbowY, out elbowZ);
            T(elbowZ > 0.9f && Math.Abs(elbowX) < 0.1f && Math.Abs(elbowY) < 0.1f, "Rój: łokieć/karwasz (−X) na plecach idzie w dół (+Z)");
            float orbX, orbY, orbZ;
            // Checks that the hover offset, rotated by the back rotation, lands at least 0.35
            // along Z once the back position is added.
            RotVec(BackGromRotX, BackGromRotY, BackGromRotZ, BackGromRotW, GromHoverX, GromHoverY, GromHoverZ, out orbX, out orbY, out orbZ);
            T(BackGromPosZ + orbZ >= 0.35f, "Gromnica schowana: kula ok. 35 cm w dół od stawu, przy biodrze");
            T(BeamStops(true, false, false, false) && BeamStops(false, false, false, true) && !BeamStops(false, true, false, false) && !BeamStops(false, false, true, false), "promień: stój na terenie/ścianie, pruj wrogów i drzewa/skały");
            // Passes the same requirement string twice to MagiaEngineer946Rules.ParseReqs and
            // expects four entries, the last with the item Silver.
            var reqs = MagiaEngineer946Rules.ParseReqs("Iron:8:4,Copper:6:2,Crystal:4:2,Silver:3:1", "Iron:8:4,Copper:6:2,Crystal:4:2,Silver:3:1");
            T(reqs.Length == 4 && reqs[3].Item == "Silver", "receptura Gromnicy w regułach 946");
            // Same 3 × 2.6 × 0.55 wall at z = 2.4 facing +Z. A point in the plane touches, one 2.2
            // m behind does not, and one 0.2 m in front touches because of the padding.
            T(WallTouches(0f, 1f, 2.4f, 0f, 0f, 2.4f, 0f, 1f, 3f, 2.6f, 0.55f), "kontakt: wróg w ścianie");
            T(!WallTouches(0f, 1f, 0.2f, 0f, 0f, 2.4f, 0f, 1f, 3f, 2.6f, 0.55f), "za plecami gracza nie liczy się jako kontakt");
            T(WallTouches(0f, 1f, 2.2f, 0f, 0f, 2.4f, 0f, 1f, 3f, 2.6f, 0.55f), "wróg po stronie gracza płyty (wchodzi w osłonę) też dostaje cios");
            T(Math.Abs(TarczaPierceFrac + TarczaSlashFrac - 1f) < 1e-05f, "tyk tarczy: kłucie+cięcie jak Thurisaz L2");
            // Checks the first entry of several sound lists and that none of those entries
            // contains "metal".
            T(SfxZadloShot.Length >= 2 && SfxSzronShot[0] == "sfx_frost_cast" && SfxGromBolt[0] == "sfx_lightning" && SfxGromSpark[0] == "sfx_lightning" && SfxTarczaEnd[0] == "sfx_portal" && SfxTarczaRaise[0] == "sfx_portal" && SfxTarczaEnd[0].IndexOf("metal") < 0 && SfxGromSpark[0].IndexOf("metal") < 0, "listy dźwięków: żądło, szron, Gromnica piorun, Tarcza magiczna (bez kuźni)");
            T(VfxTarczaEnd.Length == 0, "gaśnięcie: bez waniliowych vfx, krótki błysk przy ścianie");
            T(Math.Abs(GromHeatPerSecond(1.7f) - 2.6153848f) < 1e-05f && GromHeatPerSecond(0f) == 0f, "żar Gromnicy narasta na sekundę z dawnego kosztu strzału");
            T(ShotNames(1)[0] != ShotNames(2)[0] && ShotNames(4) != null && ImpactNames(2)[0].IndexOf("ice") >= 0, "każda broń ma osobny strzał i trafienie");
            T(RojChargePitch(16f) > RojChargePitch(4f) && RojChargeVol(16f) > RojChargeVol(4f) && RojChargePitch(16f) <= 2f && RojChargeVol(16f) <= 0.45f, "Rój: pętla ładowania wznosi się z liczbą igieł, głos umiarkowany");

            // Compares camera kicks across the kinds at unit scales, and checks that the kick for
            // kind 5 does not depend on charge.
            float kickZadlo = KickPitchDeg(1, 1, 0f, 1f, 1f);
            float kickSzron = KickPitchDeg(2, 1, 0f, 1f, 1f);
            float kickRoj = KickPitchDeg(4, RojMaxCount, 0f, 1f, 1f);
            float kickGrom = KickPitchDeg(5, 0, 1f, 1f, 1f);
            T(kickZadlo > kickSzron && kickRoj > kickZadlo && kickGrom > 0f && kickGrom < kickZadlo && kickGrom <= KickPitchMax && KickPitchDeg(1, 1, 0f, 0f, 1f) == 0f && KickPitchDeg(5, 0, 0f, 1f, 1f) == KickPitchDeg(5, 0, 1f, 1f, 1f), "odrzut kamery: Szronnica lekki, Żądło średni, Rój z igieł, Gromnica jeden łagodny kop (bez narastania)");
            T(WeaponKickMeters(1, 1, 0f) >= 0.045f && WeaponKickMeters(2, 1, 0f) < WeaponKickMeters(1, 1, 0f) && WeaponKickMeters(4, RojMaxCount, 0f) > WeaponKickMeters(4, 4, 0f), "widoczny odrzut broni, Rój rośnie z salwą");
            T(ArmKickDeg(1, 1, 0f) >= 8f && ArmKickDeg(2, 1, 0f) == 0f && ArmKickDeg(5, 0, 0f) > 0f && ArmKickDeg(5, 0, 0f) < ArmKickDeg(1, 1, 0f), "kopnięcie ramienia: Żądło mocniejsze, Gromnica łagodna na start, nie Szronnica");
            T(PushForce(1, 1, 0f) == 0f && PushForce(2, 1, 0f) == 0f && PushForce(4, 8, 0f) == 0f && PushForce(4, RojMaxCount, 0f) >= 11f && PushForce(5, 0, 0f) == 0f, "pchnięcie gracza tylko przy pełnej salwie Roju, nie przy wiązce Gromnicy");
            T(ExpiryRadius(3f, 2.6f, ExpiryRadiusDefault) == ExpiryRadiusDefault && ExpiryRadius(3f, 2.6f, 0f) >= 2.8f, "promień gaśnięcia z klucza albo z rozmiaru ściany");
            T(CanExpiryHit(false, false, false, false, false) && !CanExpiryHit(true, false, false, false, false) && !CanExpiryHit(false, true, false, false, false) && !CanExpiryHit(false, false, true, false, false) && !CanExpiryHit(false, false, false, true, false) && !CanExpiryHit(false, false, false, false, true), "gaśnięcie nie rani graczy, oswojonych, przywołańców ani siebie");
            T(OdrzutKameraKey.IndexOf("V1") > 0, "klucze configu odrzutu i gaśnięcia");

            // A pass needs a zero failure count; the builder text is returned only when at least
            // one check failed.
            detail = fail == 0 ? "OK" : sb.ToString();
            return fail == 0;
        }
    }
}

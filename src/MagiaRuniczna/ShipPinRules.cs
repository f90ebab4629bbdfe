/*
 * Holds ZDO key names and distance and time limits for pinning an object to a ship, plus pure
 * predicates that turn measured positions, yaws, masses and timers into decisions. Nothing here
 * keeps state; callers measure values and pass them in. The box tests share one pattern: a squared
 * horizontal radius check first, then an inclusive vertical band relative to the reference point.
 * The yaw helpers wrap into -180..180, so a yaw stored relative to the ship converts back to world
 * yaw.
 */
using HarmonyLib;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace MagiaRuniczna
{
    internal static class ShipPinRules
    {
        internal const string ZUser = "mr_ps_u";
        internal const string ZId = "mr_ps_i";
        internal const string ZOff = "mr_ps_off";
        internal const string ZYaw = "mr_ps_yaw";
        internal const string ZRot = "mr_ps_rot";
        internal const string ZTime = "mr_ps_t";
        internal const string ZChk = "mr_ps_chk";
        internal const string ZShipGuid = "mr_ship_guid";
        internal const float GoneAfter = 3f;
        internal const float MinAliveBeforeGone = 8f;
        internal const float RayUp = 1f;
        internal const float RayLen = 9f;
        internal const float MoveThreshold = 1f;
        internal const float OrphanAfter = 5f;
        internal const float OrphanNearPlayer = 48f;
        internal const float PillarNearHorizontal = 1.2f;
        internal const float PillarNearBelow = 0.8f;
        internal const float PillarNearAbove = 3.2f;
        internal const float ShipNearHorizontal = 16f;
        internal const float ShipNearBelow = 3f;
        internal const float ShipNearAbove = 12f;
        internal const float SeaBand = 12f;

        /// <summary>
        /// Takes its alive threshold from ShipPinWatch.OrphanMinAlive (60) rather than from a
        /// constant in this class.
        /// </summary>
        internal static bool IsOrphanCircle(bool anchored, bool pillarNear,
            bool playerNear, float missingSeconds, float aliveSeconds)
        {
            return anchored && !pillarNear && playerNear
                && missingSeconds >= OrphanAfter
                && aliveSeconds >= ShipPinWatch.OrphanMinAlive;
        }

        internal static bool PillarOwnsCircle(Vector3 pillar, Vector3 circle)
        {
            float dx = circle.x - pillar.x, dz = circle.z - pillar.z;
            if (dx * dx + dz * dz > PillarNearHorizontal * PillarNearHorizontal)
                return false;
            float dy = circle.y - pillar.y;
            return dy >= -PillarNearBelow && dy <= PillarNearAbove;
        }

        /// <summary>
        /// Pinned when either key is non-zero; only both zero means no pin.
        /// </summary>
        internal static bool IsPinned(long user, long id)
        {
            return user != 0L || id != 0L;
        }

        internal static bool IsGone(bool shipZdoKnown, float missingSeconds, float aliveSeconds)
        {
            return !shipZdoKnown
                && missingSeconds >= GoneAfter
                && aliveSeconds >= MinAliveBeforeGone;
        }

        internal static bool UnderIsShip(bool anyHit, bool nearestIsShip)
        {
            return anyHit && nearestIsShip;
        }

        /// <summary>
        /// C# % keeps the sign of deg, so one correction step in either direction lands the result
        /// in -180..180. For example, 540 gives 180 and -540 gives -180.
        /// </summary>
        internal static float WrapYaw(float deg)
        {
            float a = deg % 360f;
            if (a > 180f)
                a -= 360f;
            if (a < -180f)
                a += 360f;
            return a;
        }

        internal static float RelativeYaw(float circleYaw, float shipYaw)
        {
            return WrapYaw(circleYaw - shipYaw);
        }

        internal static float WorldYaw(float shipYaw, float relativeYaw)
        {
            return WrapYaw(shipYaw + relativeYaw);
        }

        /// <summary>
        /// Compared squared, so a move of exactly 1 is not enough.
        /// </summary>
        internal static bool NeedsZdoMove(Vector3 zdoPos, Vector3 now)
        {
            return (zdoPos - now).sqrMagnitude > MoveThreshold * MoveThreshold;
        }

        /// <summary>
        /// The 0.0001 floor keeps the reference positive when the old mass is zero, so any
        /// measurable change then counts. With an old mass of 1000, the limit is 20.
        /// </summary>
        internal static bool BodyChanged(float massBefore, float massNow,
            Vector3 comBefore, Vector3 comNow)
        {
            float reference = Mathf.Max(0.0001f, Mathf.Abs(massBefore));
            bool mass = Mathf.Abs(massNow - massBefore) > 0.02f * reference;
            bool com = (comNow - comBefore).sqrMagnitude > 0.05f * 0.05f;
            return mass || com;
        }

        internal static bool NearShipPoint(Vector3 station, Vector3 shipPos)
        {
            float dx = station.x - shipPos.x, dz = station.z - shipPos.z;
            if (dx * dx + dz * dz > ShipNearHorizontal * ShipNearHorizontal)
                return false;
            float dy = station.y - shipPos.y;
            return dy >= -ShipNearBelow && dy <= ShipNearAbove;
        }

        /// <summary>
        /// Terrain must lie more than MoveThreshold (1) below the water, and the object at most
        /// SeaBand (12) above it.
        /// </summary>
        internal static bool OnSea(float y, float terrainY, float waterLevel)
        {
            return terrainY < waterLevel - MoveThreshold
                && y <= waterLevel + SeaBand;
        }

        internal static bool CleanupSpares(bool hasPinKeys, bool nearShip,
            bool onSea)
        {
            return hasPinKeys || nearShip || onSea;
        }
    }
}

/*
 * Decides how a saved object finds and keeps its ship. It scores candidate ships by position
 * error, picks strictly or with a wider legacy tolerance, reconciles GUIDs between object and
 * ship, and times when an unresolved object may be removed or logged. Every member is static, so
 * the caller gathers errors, ownership flags and timers and passes them in. Effective feeds both
 * pickers, and ShouldRemoveG and WhyG add GUID cases on top of ShouldRemove and Why. Each Why
 * variant follows its ShouldRemove branches, so the logged text matches the decision.
 */
using HarmonyLib;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace MagiaRuniczna
{
    internal static class ShipPinWatch
    {
        internal const float ResolveTolerance = 4f;
        internal const float IdMatchBonus = 3f;
        internal const float LoadGrace = 90f;
        internal const float OrphanMinAlive = 60f;
        internal const float OrphanLooseHorizontal = 4f;
        internal const float OrphanLooseBelow = 2f;
        internal const float OrphanLooseAbove = 5f;
        internal const float GoneAfter = 3f;
        internal const float MinAliveBeforeGone = 8f;
        internal const float ScanEvery = 2f;
        internal const float LegacyTolerance = 40f;
        internal const float CorrectAbove = 1f;
        internal const float WaitLogFirst = 10f;
        internal const float WaitLogEvery = 60f;
        internal const float GuardEvery = 1f;

        /// <summary>
        /// Result kinds reported through PickLegacy's out parameter.
        /// </summary>
        internal const int PickNone = 0;
        internal const int PickStrict = 1;
        internal const int PickWide = 2;
        internal const int PickAmbiguous = 3;

        /// <summary>
        /// Bit flags, so GuidAction can return GuidMintObj and GuidShipFromObj together.
        /// </summary>
        internal const int GuidNothing = 0;
        internal const int GuidObjFromShip = 1;
        internal const int GuidShipFromObj = 2;
        internal const int GuidMintObj = 4;

        /// <summary>
        /// Returns the index with the lowest effective error that is at most ResolveTolerance, or
        /// -1. On a tie the earlier index stays, because an equal score is skipped. Both arrays
        /// need at least count entries.
        /// </summary>
        internal static int Pick(int count, float[] error, bool[] idMatch)
        {
            int best = -1;
            float bestEffective = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                float effective = Effective(error[i], idMatch[i]);
                if (effective > ResolveTolerance || effective >= bestEffective)
                    continue;
                bestEffective = effective;
                best = i;
            }
            return best;
        }

        /// <summary>
        /// Widens to 40 only when the strict pick finds nothing, and then accepts only a single
        /// candidate. Two or more within 40 give PickAmbiguous and -1 rather than a guess, and the
        /// wide pass does not prefer the lowest error.
        /// </summary>
        internal static int PickLegacy(int count, float[] error, bool[] idMatch, out int kind)
        {
            int strict = Pick(count, error, idMatch);
            if (strict >= 0)
            {
                kind = PickStrict;
                return strict;
            }
            int onlyWide = -1;
            int wideCount = 0;
            for (int i = 0; i < count; i++)
            {
                if (Effective(error[i], idMatch[i]) > LegacyTolerance)
                    continue;
                wideCount++;
                onlyWide = i;
            }
            if (wideCount == 1)
            {
                kind = PickWide;
                return onlyWide;
            }
            kind = wideCount > 1 ? PickAmbiguous : PickNone;
            return -1;
        }

        internal static bool GuidMatches(long objectGuid, long shipGuid)
        {
            return objectGuid != 0L && objectGuid == shipGuid;
        }

        internal static bool UnguidedFallbackOk(long shipGuid, float effectiveError)
        {
            return shipGuid == 0L && effectiveError <= ResolveTolerance;
        }

        /// <summary>
        /// The ship's GUID takes precedence: when it is set, only the object side may change. When
        /// only the object has a GUID, it goes to the ship. When neither has one, minting and
        /// copying each depend on their own owner flag.
        /// </summary>
        internal static int GuidAction(long objectGuid, long shipGuid,
            bool objectOwner, bool shipOwner)
        {
            if (shipGuid != 0L)
            {
                if (!objectOwner || objectGuid == shipGuid)
                    return GuidNothing;
                return GuidObjFromShip;
            }
            if (objectGuid != 0L)
            {
                if (!shipOwner)
                    return GuidNothing;
                return GuidShipFromObj;
            }
            return (objectOwner ? GuidMintObj : GuidNothing)
                | (shipOwner ? GuidShipFromObj : GuidNothing);
        }

        /// <summary>
        /// A GUID whose ship ZDO is known, or a GUID never bound since load, keeps the object
        /// regardless of time. Everything else falls through to ShouldRemove.
        /// </summary>
        internal static bool ShouldRemoveG(bool hasGuid, bool guidShipKnown, bool everBound,
            bool boundZdoKnown, bool shipZdoNearby, float missingSeconds, float aliveSeconds)
        {
            if (hasGuid && guidShipKnown)
                return false;
            if (hasGuid && !everBound)
                return false;
            return ShouldRemove(everBound, boundZdoKnown, shipZdoNearby,
                missingSeconds, aliveSeconds);
        }

        /// <summary>
        /// Uses the same branch order as ShouldRemoveG, so the reason matches the decision.
        /// </summary>
        internal static string WhyG(bool hasGuid, bool guidShipKnown, bool everBound,
            bool boundZdoKnown, bool shipZdoNearby, float missingSeconds, float aliveSeconds)
        {
            if (hasGuid && guidShipKnown)
                return "statek o tym GUID istnieje (jego ZDO jest znane), obiekt zamrożony i czeka";
            if (hasGuid && !everBound)
                return "obiekt ma GUID statku, statku jeszcze nie widziano po wczytaniu – nie usuwam, czekam";
            return Why(everBound, boundZdoKnown, shipZdoNearby, missingSeconds, aliveSeconds);
        }

        internal static bool NeedsCorrection(float errorMeters)
        {
            return errorMeters > CorrectAbove;
        }

        /// <summary>
        /// The first log is due after WaitLogFirst of missing time; later logs are due every
        /// WaitLogEvery since the last.
        /// </summary>
        internal static bool WaitLogDue(bool everLogged, float missingSeconds, float sinceLastLog)
        {
            if (!everLogged)
                return missingSeconds >= WaitLogFirst;
            return sinceLastLog >= WaitLogEvery;
        }

        /// <summary>
        /// An ID match lowers the error by 3, so a match 6.9 away still passes the 4 tolerance at
        /// 3.9. The result can go negative.
        /// </summary>
        internal static float Effective(float error, bool idMatch)
        {
            return idMatch ? error - IdMatchBonus : error;
        }

        internal static bool Acceptable(float error, bool idMatch)
        {
            return Effective(error, idMatch) <= ResolveTolerance;
        }

        /// <summary>
        /// A bound object is removed after 3 s missing once it has been alive 8 s. An unbound
        /// object gets a 90 s grace on both clocks and is kept while a matching ship ZDO is nearby.
        /// </summary>
        internal static bool ShouldRemove(bool everBound, bool boundZdoKnown, bool shipZdoNearby,
            float missingSeconds, float aliveSeconds)
        {
            if (everBound)
                return !boundZdoKnown
                    && missingSeconds >= GoneAfter
                    && aliveSeconds >= MinAliveBeforeGone;
            if (shipZdoNearby)
                return false;
            return missingSeconds >= LoadGrace && aliveSeconds >= LoadGrace;
        }

        /// <summary>
        /// Calls ShouldRemove with the branch's fixed flags, so the wording switches at the same
        /// thresholds.
        /// </summary>
        internal static string Why(bool everBound, bool boundZdoKnown, bool shipZdoNearby,
            float missingSeconds, float aliveSeconds)
        {
            if (everBound)
            {
                if (!boundZdoKnown)
                    return ShouldRemove(true, false, false, missingSeconds, aliveSeconds)
                        ? "statek zniszczony w grze (ZDO nie istnieje)"
                        : "statek zniknął przed chwilą, czekam";
                return "statek poza zasięgiem (ZDO istnieje), czekam";
            }
            if (shipZdoNearby)
                return "ZDO statku pasuje do zapisu, statek jeszcze nie wczytany, czekam";
            return ShouldRemove(false, false, false, missingSeconds, aliveSeconds)
                ? "po wczytaniu świata nie znaleziono statku ani jego ZDO przez "
                    + LoadGrace.ToString("F0") + " s"
                : "szukam statku po wczytaniu świata";
        }

        /// <summary>
        /// True when the second point lies within 4 horizontally of the first (compared squared)
        /// and from 2 below to 5 above it.
        /// </summary>
        internal static bool LooseOwns(float px, float py, float pz,
            float cx, float cy, float cz)
        {
            float dx = cx - px, dz = cz - pz;
            if (dx * dx + dz * dz > OrphanLooseHorizontal * OrphanLooseHorizontal)
                return false;
            float dy = cy - py;
            return dy >= -OrphanLooseBelow && dy <= OrphanLooseAbove;
        }

        internal static bool KeysStale(long storedUser, long storedId,
            long actualUser, long actualId)
        {
            return storedUser != actualUser || storedId != actualId;
        }
    }
}

/*
 * Chooses where to scan for a ring around a pedestal being placed, and keeps the player's body
 * upright when its physics state goes wrong. ChooseSearchPos prefers the placement ghost, then the
 * placed piece, then the player. It discards non-finite points and, while the player is known, any
 * point more than 40 m from them on the ground plane. PickBestAnyDistance classifies candidates
 * with MagiaBifrostAudit908Rules.LooksLikeRing and returns the nearest ring at any distance, so a
 * distant ring reads as a placement problem rather than as no ring. For the body,
 * RestoreConstraints always freezes rotation, RestoreYawOnly keeps only yaw, and ShouldHeal is
 * gated by cloud, permission and busy flags. SelfTest runs fixed cases for each of these.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaBifrostAudit909Rules
    {
        /// <summary>
        /// While the player's position is known, the ghost or piece must lie within this XZ
        /// distance of the player to be used as the search origin.
        /// </summary>
        internal const float GhostNearPlayer = 40f;
        /// <summary>
        /// ShouldHeal triggers when the Visual local offset is above VisualOffsetHeal or when upY
        /// falls below UprightMinY.
        /// </summary>
        internal const float VisualOffsetHeal = 0.25f;
        internal const float UprightMinY = 0.95f;

        // Stałe, nie ConstraintsBeforeCloud — po restarcie moduł wieży potrafił zostać na Any
        // przy pustym cloudBusy i znów pluć BodyCollider na Ground.
        internal const int FreezeRotation = (int)(
            RigidbodyConstraints.FreezeRotationX |
            RigidbodyConstraints.FreezeRotationZ |
            RigidbodyConstraints.FreezeRotationY); // 112

        /// <summary>
        /// Ring position that SelfTest uses for its distant, adjacent and too-close ring cases.
        /// </summary>
        internal const float RingX = 813.2f;

        internal const float RingZ = 4227.4f;

        /// <summary>
        /// Returns true only when none of the three values is NaN or infinite. ChooseSearchPos uses
        /// it to skip bad positions before any distance is measured.
        /// </summary>
        internal static bool Finite3(float x, float y, float z)
        {
            return !float.IsNaN(x) && !float.IsNaN(y) && !float.IsNaN(z)
                && !float.IsInfinity(x) && !float.IsInfinity(y) && !float.IsInfinity(z);
        }

        /// <summary>
        /// Measures ground-plane distance and ignores height; for example, (0,0) to (3,4) gives 5.
        /// </summary>
        internal static float XzDist(float ax, float az, float bx, float bz)
        {
            float dx = ax - bx;
            float dz = az - bz;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Search origin for ring scan: ghost the player just placed beats stale prefab/instance.
        /// </summary>
        internal static bool ChooseSearchPos(
            float pieceX,
            float pieceY,
            float pieceZ,
            bool pieceActive,
            float ghostX,
            float ghostY,
            float ghostZ,
            bool ghostPresent,
            float playerX,
            float playerY,
            float playerZ,
            bool havePlayer,
            out float x,
            out float y,
            out float z)
        {
            // The ghost is used first, when it is finite and either no player is known or it lies
            // within GhostNearPlayer on XZ. In SelfTest, a ghost at (815.04, 4223.48) beats a
            // piece left at the world origin.
            if (ghostPresent && Finite3(ghostX, ghostY, ghostZ))
            {
                if (!havePlayer || XzDist(ghostX, ghostZ, playerX, playerZ) <= GhostNearPlayer)
                {
                    x = ghostX;
                    y = ghostY;
                    z = ghostZ;
                    return true;
                }
            }
            // The piece comes next under the same 40 m rule, so a piece still sitting at the
            // origin is skipped when the player stands far from it. SelfTest also expects a piece
            // beside the player to be accepted.
            if (pieceActive && Finite3(pieceX, pieceY, pieceZ))
            {
                if (!havePlayer || XzDist(pieceX, pieceZ, playerX, playerZ) <= GhostNearPlayer)
                {
                    x = pieceX;
                    y = pieceY;
                    z = pieceZ;
                    return true;
                }
            }
            // The player's own position is the fallback. The far ghost and far piece are still
            // tried afterward, for when the player is unknown or non-finite.
            if (havePlayer && Finite3(playerX, playerY, playerZ))
            {
                x = playerX;
                y = playerY;
                z = playerZ;
                return true;
            }
            // Last resort: still prefer ghost over prefab when player is far/unknown.
            if (ghostPresent && Finite3(ghostX, ghostY, ghostZ))
            {
                x = ghostX;
                y = ghostY;
                z = ghostZ;
                return true;
            }
            if (pieceActive && Finite3(pieceX, pieceY, pieceZ))
            {
                x = pieceX;
                y = pieceY;
                z = pieceZ;
                return true;
            }
            // With no usable point the outputs are zero and the method returns false, so callers
            // must check the result before scanning.
            x = 0f;
            y = 0f;
            z = 0f;
            return false;
        }

        /// <summary>
        /// Selects the same way as MagiaBifrostAudit908Rules.PickBest: the nearest ring-like
        /// candidate wins at any distance, and its CheckPlace result becomes issue. A far ring
        /// therefore reports TooFar with its real distance instead of NoRing and 999. n must not
        /// exceed cands.Length. A null array, or no ring-like candidate, gives -1, dist 999 and
        /// issue 1.
        /// </summary>
        internal static int PickBestAnyDistance(
            MagiaBifrostAudit908Rules.Cand[] cands,
            int n,
            float ax,
            float az,
            long selfUser,
            long selfId,
            float minLink,
            float maxLink,
            out float dist,
            out int issue)
        {
            dist = 999f;
            issue = 1;
            if (cands == null)
            {
                return -1;
            }
            int best = -1;
            float bestD = 1e9f;
            int bestIssue = 1;
            var anyRing = false;
            for (var i = 0; i < n; i++)
            {
                var ring = MagiaBifrostAudit908Rules.LooksLikeRing(
                    cands[i].PrefabHash,
                    MagiaBifrostAudit908Rules.Hash(MagiaBifrostAudit908Rules.RingPrefab),
                    MagiaBifrostAudit908Rules.Hash(MagiaBifrostAudit908Rules.PedestalPrefab),
                    cands[i].Name,
                    cands[i].HasRingKeys,
                    cands[i].FromLive);
                if (!ring)
                {
                    continue;
                }
                anyRing = true;
                var d = MagiaBifrostPedestalRules.LinkDistance(ax, az, cands[i].X, cands[i].Z);
                var taken = cands[i].Taken;
                // The caller's own linked ring is not counted as taken when its User and Id match
                // a non-zero selfUser and selfId.
                if (taken && selfUser != 0L
                    && cands[i].User == selfUser && cands[i].Id == selfId)
                {
                    taken = false;
                }
                var p = MagiaBifrostPedestalRules.CheckPlace(true, d, taken);
                var placeIssue = (int)p;
                // Because the comparison is strict less-than, the earlier candidate is kept on
                // equal distances.
                if (d < bestD)
                {
                    bestD = d;
                    best = i;
                    bestIssue = placeIssue;
                }
            }
            if (!anyRing)
            {
                issue = 1; // NoRing
                dist = 999f;
                return -1;
            }
            dist = bestD;
            issue = bestIssue;
            return best;
        }

        /// <summary>
        /// Returns FreezeRotation for any saved value, so a restore leaves all three rotation axes
        /// frozen rather than reopening them.
        /// </summary>
        internal static int RestoreConstraints(int saved)
        {
            return FreezeRotation;
        }

        /// <summary>Yaw-only restore.</summary>
        internal static void RestoreYawOnly(
            float pitch,
            float yaw,
            float roll,
            out float outPitch,
            out float outYaw,
            out float outRoll)
        {
            // Pitch and roll are zeroed and yaw passes through, so (18, 90, -40) becomes (0, 90,
            // 0).
            outPitch = 0f;
            outRoll = 0f;
            outYaw = yaw;
        }

        /// <summary>
        /// The blocking conditions are checked first: being on the cloud, not being allowed to
        /// touch, or being busy elsewhere means no heal, even in a bad state. Otherwise, open
        /// constraints, upY below 0.95, a Visual offset above 0.25 or a tilted Visual each trigger
        /// healing. For example, upY 1.0 with offset 1.5 heals, while upY 1.0 with offset 0 and no
        /// other flag does not.
        /// </summary>
        internal static bool ShouldHeal(
            bool onCloud,
            bool mayTouch,
            float upY,
            float visualLocalOffset,
            bool visualTilted,
            bool constraintsOpen,
            bool busyElsewhere)
        {
            if (onCloud || !mayTouch || busyElsewhere)
            {
                return false;
            }
            if (constraintsOpen)
            {
                return true;
            }
            if (upY < UprightMinY)
            {
                return true;
            }
            if (visualLocalOffset > VisualOffsetHeal || visualTilted)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs fixed cases in sequence and returns false with a Polish reason at the first
        /// mismatch. The cases cover the search-origin choice, far, near and too-close ring
        /// distances, constraint and rotation restore, and heal gating.
        /// </summary>
        internal static bool SelfTest(out string why)
        {
            why = "";

            // ── ghost beats prefab at world origin ──
            float ghostX = 815.04f, ghostY = 35.04f, ghostZ = 4223.48f;
            float playerX = 815.04f, playerY = 38.51f, playerZ = 4223.48f;
            float ox, oy, oz;
            if (!ChooseSearchPos(0f, 0f, 0f, true, ghostX, ghostY, ghostZ, true,
                    playerX, playerY, playerZ, true, out ox, out oy, out oz)
                || Math.Abs(ox - ghostX) > 1e-3f || Math.Abs(oz - ghostZ) > 1e-3f)
            {
                why = "szukaj od ducha, nie od prefabu w (0,0,0)";
                return false;
            }
            if (!ChooseSearchPos(0f, 0f, 0f, true, 0f, 0f, 0f, false,
                    playerX, playerY, playerZ, true, out ox, out oy, out oz)
                || Math.Abs(ox - playerX) > 1e-3f || Math.Abs(oz - playerZ) > 1e-3f)
            {
                why = "bez ducha: pozycja gracza, nie początek świata";
                return false;
            }
            if (!ChooseSearchPos(ghostX, ghostY, ghostZ, true, 0f, 0f, 0f, false,
                    playerX, playerY, playerZ, true, out ox, out oy, out oz)
                || Math.Abs(ox - ghostX) > 1e-3f)
            {
                why = "sztuka w scenie koło gracza jest OK";
                return false;
            }

            // The single candidate is a ring at RingX, RingZ, and each later case moves the search
            // origin to produce a different CheckPlace outcome.
            int rh = MagiaBifrostAudit908Rules.Hash(MagiaBifrostAudit908Rules.RingPrefab);
            var cands = new[]
            {
                new MagiaBifrostAudit908Rules.Cand
                {
                    User = 1L,
                    Id = 176238L,
                    X = RingX,
                    Z = RingZ,
                    PrefabHash = rh,
                    Name = MagiaBifrostAudit908Rules.RingPrefab,
                    HasRingKeys = true,
                    FromLive = false,
                },
            };

            // ── far from config ring: must be TooFar NOT NoRing/999 ──
            float farD;
            int farIssue;
            // From the origin the ring lies well over 100 m away. The test requires index 0 and
            // TooFar with the true distance, not a missing result.
            int biF = PickBestAnyDistance(cands, 1, 0f, 0f, 0L, 0L,
                2.2f, 6f,
                out farD, out farIssue);
            float expectedFar = MagiaBifrostPedestalRules.LinkDistance(0f, 0f, RingX, RingZ);
            if (biF != 0 || farIssue != (int)MagiaBifrostPedestalRules.PlaceIssue.TooFar
                || Math.Abs(farD - expectedFar) > 0.05f || farD < 100f)
            {
                why = "krąg z Birkheim vs prefab (0,0,0) ma być TooFar (było NoRing/999): d="
                    + farD.ToString("0.00") + " issue=" + farIssue;
                return false;
            }

            // ── at ghost: Ok ──
            float fromGhost;
            int issueG;
            int biG = PickBestAnyDistance(cands, 1, ghostX, ghostZ, 0L, 0L,
                2.2f, 6f,
                out fromGhost, out issueG);
            float expectedLink = MagiaBifrostPedestalRules.LinkDistance(ghostX, ghostZ, RingX, RingZ);
            if (biG != 0 || issueG != (int)MagiaBifrostPedestalRules.PlaceIssue.Ok
                || Math.Abs(fromGhost - expectedLink) > 0.05f)
            {
                why = "duch koło kręgu Birkheim ma być Ok: d=" + fromGhost.ToString("0.00")
                    + " issue=" + issueG;
                return false;
            }

            // Origins offset along X from the ring give exact distances: the test expects 1 m to
            // be TooClose and 2.21 m to be Ok.
            float okD;
            int okIssue;

            // ── too close ──
            if (PickBestAnyDistance(cands, 1, RingX + 1f, RingZ, 0L, 0L,
                    2.2f, 6f,
                    out okD, out okIssue) != 0
                || okIssue != (int)MagiaBifrostPedestalRules.PlaceIssue.TooClose
                || Math.Abs(okD - 1f) > 1e-3f)
            {
                why = "1 m od środka = TooClose, nie NoRing";
                return false;
            }

            // ── audit 910: min link lowered so standing next to ring counts (2.21 m) ──
            if (PickBestAnyDistance(cands, 1, RingX + 2.21f, RingZ, 0L, 0L,
                    2.2f, 6f,
                    out okD, out okIssue) != 0
                || okIssue != (int)MagiaBifrostPedestalRules.PlaceIssue.Ok
                || Math.Abs(okD - 2.21f) > 1e-3f)
            {
                why = "2,21 m XZ od środka ma być Ok po obniżeniu min do 2,2";
                return false;
            }

            // ── no candidates at all → NoRing 999 ──
            if (PickBestAnyDistance(Array.Empty<MagiaBifrostAudit908Rules.Cand>(), 0, ghostX, ghostZ, 0L, 0L,
                    2.2f, 6f,
                    out okD, out okIssue) != -1
                || okIssue != (int)MagiaBifrostPedestalRules.PlaceIssue.NoRing || okD < 900f)
            {
                why = "brak kandydatów = NoRing / 999";
                return false;
            }

            // ── freeze/restore + rotation ──
            if (RestoreConstraints(0) != FreezeRotation || RestoreConstraints(0) != FreezeRotation)
            {
                why = "restore constraints = FreezeRotation (112), nie None";
                return false;
            }
            float outPitch, outYaw, outRoll;
            RestoreYawOnly(18f, 90f, -40f, out outPitch, out outYaw, out outRoll);
            if (Math.Abs(outPitch) > 1e-3f || Math.Abs(outRoll) > 1e-3f || Math.Abs(outYaw - 90f) > 1e-3f)
            {
                why = "restore rotacji tylko yaw";
                return false;
            }

            // ── heal only solo + bad state ──
            if (ShouldHeal(true, true, 0.10f, 2f, true, true, false))
            {
                why = "na chmurze failsafe nie rusza postaci";
                return false;
            }
            if (!ShouldHeal(false, true, 0.10f, 0f, false, false, false)
                || !ShouldHeal(false, true, 1.00f, 1.50f, false, false, false)
                || !ShouldHeal(false, true, 1.00f, 0f, false, true, false))
            {
                why = "leżeć / zbity Visual / constraints None = leczyć";
                return false;
            }
            if (ShouldHeal(false, true, 1.00f, 0f, false, false, false)
                || ShouldHeal(false, false, 0.10f, 2f, true, true, false)
                || ShouldHeal(false, true, 0.10f, 2f, true, true, true))
            {
                why = "zdrowa / nie wolno ruszać / zajęta = bez leczenia";
                return false;
            }

            why = "ok: 909 duch zamiast prefabu, Birkheim TooFar≠brak, za blisko, min 2,2 m, "
                + "chmura FreezeRotation+pion";
            return true;
        }
    }
}

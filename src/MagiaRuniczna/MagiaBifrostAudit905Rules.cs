/*
 * Rules for the scout map preview, pedestal crediting, remote charge use and finding a safe
 * landing spot, with a SelfTest that checks each on fixed inputs. SkipNearEnough lists the kind
 * values that bypass the NearEnough step, while MayConsumeChargeRemote and the pedestal checks
 * decide when a server-side action counts. The scout rules keep the preview temporary: it expires
 * after its length, and fog is put back only on pixels that were not already explored. SpotSafe
 * joins the landing checks (known height, lava, water above knee depth, overlap with solid or a
 * close roof), and LandSearchRadii lists the rings searched out to 12 m.
 */
using System;
using Jotunn.Managers;
using Jotunn.Extensions;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>905: kind 21 bez NearEnough; piedestał tylko po zdjęciu itemu na serwerze; zwiad 15 s bez Explored;
    /// lądowanie — szukanie do 12 m co 2 m.</summary>
    internal static class MagiaBifrostAudit905Rules
    {
        /// <summary>
        /// Kind values 35–38, listed by SkipNearEnough alongside 21, 23 and 39.
        /// </summary>
        internal const int KindSetFx = 35;
        internal const int KindWriteWindow = 36;
        internal const int KindTempOpen = 37;
        internal const int KindCloseWindow = 38;

        /// <summary>Zwiad przez kompas — trwały odkryty = 0.</summary>
        internal const float ScoutPreviewSeconds = 15f;

        /// <summary>
        /// WaterTooDeep and ShallowWaterOk split exactly at this depth over solid ground.
        /// </summary>
        internal const float KneeDepthMeters = 0.5f;
        internal const float LandSearchMaxMeters = 12f;
        /// <summary>
        /// Must equal LandSearchRadii.Length, which SelfTest checks.
        /// </summary>
        internal const int LandSearchRings = 6;
        internal const int LandSearchSteps = 12;
        /// <summary>
        /// Rings every 2 m from 2 to 12 m; SelfTest requires the last entry to match
        /// LandSearchMaxMeters within 0.01.
        /// </summary>
        internal static readonly float[] LandSearchRadii =
            { 2f, 4f, 6f, 8f, 10f, 12f };
        internal const float LandHeadroomMeters = 2.2f;
        internal const float LandCapsuleRadius = 0.35f;

        internal static bool SkipNearEnough(int kind)
        {
            // True for 21, 23, 35–38 and 39; every other kind keeps the NearEnough step, e.g. 20,
            // 22, 31 and 34 give false.
            if (kind == 21 || kind == 23) return true;
            if (kind == KindSetFx || kind == KindWriteWindow || kind == KindTempOpen ||
                kind == KindCloseWindow) return true;
            if (kind == 39) return true;
            return false;
        }

        /// <summary>Kind 21 tylko z nonce posługi albo poprawnym płatnikiem.</summary>
        internal static bool MayConsumeChargeRemote(bool nonceLive, bool payerMatches, bool alreadyDone)
        {
            // A request already done returns true without looking at nonce or payer, so a repeat
            // does not turn into a refusal.
            if (alreadyDone) return true; // idempotentny
            // Otherwise a live nonce or a matching payer is enough; with neither the charge is
            // refused.
            return nonceLive || payerMatches;
        }

        internal static bool PedestalMayCreditWithoutItem(bool itemRemovedOnServer)
        {
            return itemRemovedOnServer;
        }

        internal static bool ServerAlreadyCollectedEssence(int code, bool isMountPath)
        {
            // Code 1 counts as already collected for essence only off the mount path; any other
            // code, e.g. 10, gives false.
            return code == 1 && !isMountPath;
        }

        internal static bool ServerAlreadyCollectedHeart(int code, bool isMountPath)
        {
            // Same code 1 test, but for a heart it holds only on the mount path.
            return code == 1 && isMountPath;
        }

        /// <summary>Zwiad kompasem: nigdy nie zapisuje odkrytego terenu.</summary>
        internal static bool ScoutWritesExplored()
        {
            return false;
        }

        internal static bool ScoutIsTemporary(float previewSeconds)
        {
            // Temporary means a positive preview length and no explored write, so a length of 0
            // fails here.
            return previewSeconds > 0f && !ScoutWritesExplored();
        }

        internal static bool ScoutExpired(float startedAt, float now, float previewSeconds)
        {
            // A length of 0 or less counts as already expired; otherwise expiry is inclusive, e.g.
            // started at 0 with 15 s: now 14.9 is live, now 15 is expired.
            return previewSeconds <= 0f || now >= startedAt + previewSeconds;
        }

        /// <summary>Przywrócić mgłę po zwiadzie tylko gdy piksel NIE był odkryty.</summary>
        internal static bool RestoreFogPixel(bool permanentlyExplored)
        {
            // Pixels explored by walking keep their state; only pixels that were unexplored get
            // fog back.
            return !permanentlyExplored;
        }

        /// <summary>Odczyt odkrytego piksela z BitArray albo bool[].</summary>
        internal static bool ExploredAt(object explored, int idx)
        {
            // A negative index or null source gives false before any type check.
            if (idx < 0 || explored == null) return false;
            var b = explored as System.Collections.BitArray;
            // For a BitArray, an index at or past Length gives false instead of throwing, e.g.
            // index 8 in an 8-bit array.
            if (b != null) return idx < b.Length && b[idx];
            var arr = explored as bool[];
            // Any other type, such as int[], fails the cast and gives false.
            return arr != null && idx < arr.Length && arr[idx];
        }

        /// <summary>Lądowanie nie używa promienia zwiadu.</summary>
        internal static bool ArrivalRevealIsVanillaWalk(float usedRadius, float vanillaWalkRadius, float scoutRadius)
        {
            // Passes when the radius used is at most the walk radius (0.01 slack) and clearly
            // below the scout radius, e.g. 20 with walk 20 and scout 100 passes, 100 fails.
            return usedRadius <= vanillaWalkRadius + 0.01f && usedRadius + 0.01f < scoutRadius;
        }

        internal static string ScoutRevealMessage(int pointCost, float seconds)
        {
            // Rounded to whole seconds with no decimals, e.g. 15 gives "15".
            string t = seconds.ToString("0");
            // A negative pointCost leaves the essence count out; 0 or more is shown in brackets.
            if (pointCost >= 0)
            {
                return "Zwiad: podgląd na " + t + " s, potem znika (nie zapisuje się jako odkryty). Przytrzymaj LMB, aby skoczyć (" +
                    pointCost + " esencji) — tylko na już odkryty teren.";
            }

            return "Zwiad: podgląd na " + t + " s, potem znika (nie zapisuje się jako odkryty). Przytrzymaj LMB, aby skoczyć — tylko na już odkryty teren.";
        }

        /// <summary>Woda powyżej kolana.</summary>
        internal static bool WaterTooDeep(float solidY, float waterY, float knee)
        {
            // Depth is waterY minus solidY and must be strictly above knee, e.g. ground at 1 and
            // water at 2 gives 1 > 0.5, too deep.
            return (waterY - solidY) > knee;
        }

        internal static bool ShallowWaterOk(float solidY, float waterY, float knee)
        {
            // Exact opposite of WaterTooDeep: water at 1.4 over ground at 1 gives 0.4, fine, while
            // 1.6 gives 0.6, not.
            return (waterY - solidY) <= knee;
        }

        internal static bool LavaUnsafe(bool isLava)
        {
            return isLava;
        }

        internal static bool InsideSolidUnsafe(bool overlapsSolid, bool underRoofClose)
        {
            // Either overlap with solid or a roof close overhead makes the spot unsafe.
            return overlapsSolid || underRoofClose;
        }

        /// <summary>Bez załadowanego terenu nie ma odczytu wysokości — czekaj na chunk.</summary>
        internal static bool TerrainReady(bool heightKnown)
        {
            return heightKnown;
        }

        internal static bool SpotSafe(bool heightKnown, bool lava, bool waterTooDeep,
            bool insideSolid, bool underRoofClose)
        {
            // Checks run from unknown height through lava and deep water to solid overlap or close
            // roof; any one returns false, and only all clear returns true.
            if (!heightKnown) return false;
            if (lava) return false;
            if (waterTooDeep) return false;
            if (insideSolid || underRoofClose) return false;
            return true;
        }

        internal static string UnsafeLandMessage()
        {
            return "Brak bezpiecznego lądowania — esencja wróciła.";
        }

        internal static string SearchingLandMessage()
        {
            return "Szukam bezpiecznego lądowania…";
        }

        /// <summary>Testy kontraktów 905 (bez mutacji żywego stanu Bifrostu).</summary>
        internal static bool SelfTest(out string why)
        {
            // Checks run in order and return at the first failure, so why names only that group.
            why = "";
            if (!SkipNearEnough(21) || !SkipNearEnough(23) ||
                !SkipNearEnough(KindSetFx) || !SkipNearEnough(KindWriteWindow) ||
                !SkipNearEnough(KindTempOpen) || !SkipNearEnough(KindCloseWindow))
            {
                why = "skip NearEnough 21/23/35–37"; return false;
            }
            if (SkipNearEnough(20) || SkipNearEnough(22) || SkipNearEnough(31) || SkipNearEnough(34))
            {
                why = "NearEnough zostaje dla rezerwy/fill"; return false;
            }
            if (!MayConsumeChargeRemote(true, false, false) ||
                !MayConsumeChargeRemote(false, true, false) ||
                !MayConsumeChargeRemote(false, false, true))
            {
                why = "kind 21 autoryzacja nonce/płatnik"; return false;
            }
            if (MayConsumeChargeRemote(false, false, false))
            {
                why = "kind 21 bez nonce i płatnika — odmowa"; return false;
            }
            if (PedestalMayCreditWithoutItem(false) || !PedestalMayCreditWithoutItem(true))
            {
                why = "fill/mount tylko po zdjęciu itemu na serwerze"; return false;
            }
            if (!ServerAlreadyCollectedEssence(1, false) ||
                ServerAlreadyCollectedEssence(1, true) ||
                ServerAlreadyCollectedEssence(10, false))
            {
                why = "Accept nie zdejmuje esencji drugi raz"; return false;
            }
            if (!ScoutIsTemporary(ScoutPreviewSeconds) || ScoutWritesExplored())
            {
                why = "zwiad 15 s bez trwałego Explore"; return false;
            }
            if (ScoutExpired(0f, 14.9f, ScoutPreviewSeconds) ||
                !ScoutExpired(0f, ScoutPreviewSeconds, ScoutPreviewSeconds))
            {
                why = "wygaśnięcie zwiadu"; return false;
            }
            if (RestoreFogPixel(true) || !RestoreFogPixel(false))
            {
                why = "przywróć mgłę tylko gdy nie odkryte chodzeniem"; return false;
            }
            // An 8-bit array with only bit 3 set covers a hit, a miss, a past-end index and a
            // negative index.
            var ba = new System.Collections.BitArray(8);
            ba[3] = true;
            if (!ExploredAt(ba, 3) || ExploredAt(ba, 2) || ExploredAt(ba, 8) || ExploredAt(ba, -1) ||
                !ExploredAt(new bool[] { false, true }, 1) ||
                ExploredAt(new bool[] { true }, 1) ||
                ExploredAt(null, 0) ||
                ExploredAt(new int[] { 1 }, 0))
            {
                why = "odkryte piksele: BitArray z gry (i bool[])"; return false;
            }
            if (!ArrivalRevealIsVanillaWalk(20f, 20f, 100f) ||
                ArrivalRevealIsVanillaWalk(100f, 20f, 100f))
            {
                why = "lądowanie nie używa promienia zwiadu"; return false;
            }
            // The text must contain the cost 5, the 15 s length and the hold hint, and must not
            // contain the click wording.
            string msgP = ScoutRevealMessage(5, ScoutPreviewSeconds);
            if (msgP.IndexOf("Zwiad", StringComparison.Ordinal) < 0 ||
                msgP.IndexOf("15", StringComparison.Ordinal) < 0 ||
                msgP.IndexOf("Przytrzymaj", StringComparison.Ordinal) < 0 ||
                msgP.IndexOf("Kliknij", StringComparison.Ordinal) >= 0 ||
                msgP.IndexOf("nie zapisuje", StringComparison.Ordinal) < 0 ||
                msgP.IndexOf("5", StringComparison.Ordinal) < 0)
            {
                why = "komunikat zwiadu 15 s"; return false;
            }
            if (!WaterTooDeep(1f, 2f, KneeDepthMeters))
            {
                why = "woda 1 m ponad kolano"; return false;
            }
            if (WaterTooDeep(1f, 1.4f, KneeDepthMeters))
            {
                why = "płytsza od kolana jest OK"; return false;
            }
            if (!ShallowWaterOk(1f, 1.4f, KneeDepthMeters) ||
                ShallowWaterOk(1f, 1.6f, KneeDepthMeters))
            {
                why = "próg kolana 0,5 m"; return false;
            }
            if (!LavaUnsafe(true) || LavaUnsafe(false)) { why = "lawa"; return false; }
            if (!InsideSolidUnsafe(true, false) || !InsideSolidUnsafe(false, true) ||
                InsideSolidUnsafe(false, false))
            {
                why = "skała/budynek"; return false;
            }
            if (SpotSafe(false, false, false, false, false) ||
                !SpotSafe(true, false, false, false, false) ||
                SpotSafe(true, true, false, false, false) ||
                SpotSafe(true, false, true, false, false) ||
                SpotSafe(true, false, false, true, false))
            {
                why = "SpotSafe"; return false;
            }
            // The ring count and the last radius must agree with the search constants.
            if (LandSearchRadii.Length != LandSearchRings ||
                Math.Abs(LandSearchRadii[LandSearchRadii.Length - 1] - LandSearchMaxMeters) > 0.01f)
            {
                why = "siatka poszukiwania lądowania"; return false;
            }
            if (TerrainReady(false) || !TerrainReady(true))
            {
                why = "czekaj na teren"; return false;
            }
            why = "ok: kind 21 bez NearEnough, zapłata na serwerze, zwiad 15 s bez Explore, lądowanie suche/nie w lawie/nie w skale";
            return true;
        }
    }
}

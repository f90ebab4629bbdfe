/*
 * Decides which nearby object counts as a Bifrost ring, picks the nearest one for a pedestal and
 * formats the distance line shown to the player. Each candidate arrives as a Cand record. PickBest
 * passes each one to LooksLikeRing, which compares its PrefabHash with Hash of the ring and
 * pedestal prefab names and then falls back on name text, ring keys and whether it came from a
 * live piece. The nearest ring's distance goes to MagiaBifrostPedestalRules.CheckPlace, and
 * DistanceText and StatusWithDistance turn that distance into the "Krąg: X m" text.
 * ServerMayAcceptClientRing settles whether the server takes a ring the client reported, and
 * SelfTest checks all of these on fixed inputs.
 */
using System;
using System.Globalization;
using MagiaRuniczna;

namespace MagiaRuniczna
{
    internal static class MagiaBifrostAudit908Rules
    {
        internal const string RingPrefab = "MagiaRuniczna_Bifrost";
        internal const string PedestalPrefab = "MagiaRuniczna_BifrostPiedestal";
        internal const string DistancePrefix = "Krąg: ";
        internal const string DistanceMissing = "Krąg: brak";
        internal const string DistanceUnit = " m";
        internal const float SearchRadius = 24f;
        /// <summary>
        /// Distance reported when no ring is found. DistanceText treats anything from 998.5 upward
        /// as missing, so this value prints as DistanceMissing.
        /// </summary>
        internal const float NoRingSentinel = 999f;

        /// <summary>
        /// One object found near the pedestal. PickBest compares User and Id with the caller's
        /// selfUser and selfId, and X and Z are its ground-plane position. PrefabHash, Name,
        /// HasRingKeys and FromLive feed LooksLikeRing.
        /// </summary>
        internal struct Cand
        {
            public long User;
            public long Id;
            public float X;
            public float Z;
            /// <summary>
            /// Marks a ring that is already claimed. PickBest clears it when User and Id match the
            /// caller's own pair.
            /// </summary>
            public bool Taken;
            public int PrefabHash;
            public string Name;
            public bool HasRingKeys;
            public bool FromLive;
        }

        /// <summary>
        /// Pedestal names are rejected first because the pedestal prefab name itself contains
        /// "Bifrost" and would otherwise pass the final test. Any name containing "Piedesta" in any
        /// letter case is rejected, and that also covers "Piedestal".
        /// </summary>
        internal static bool NameLooksLikeRing(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            if (name.IndexOf(PedestalPrefab, StringComparison.Ordinal) >= 0)
            {
                return false;
            }
            if (name.IndexOf("Piedestal", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Piedesta", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }
            // "MagiaRuniczna_Bifrost(Clone)" passes the ordinal prefab check, while a name like
            // "bifrost_gate" passes only the case-insensitive "Bifrost" test.
            return name.IndexOf(RingPrefab, StringComparison.Ordinal) >= 0
                || name.IndexOf("Bifrost", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        internal static bool NameLooksLikePedestal(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            return name.IndexOf(PedestalPrefab, StringComparison.Ordinal) >= 0
                || name.IndexOf("Piedestal", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Piedesta", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Runs ordered checks and the first one that decides wins. A live piece counts unless its
        /// name looks like a pedestal. Next, a pedestal hash or name excludes, then a ring hash or
        /// ring-like name includes, and only after that do ring keys alone decide. For example, a
        /// "stone_pillar" with a foreign hash is a ring when hasRingKeys is true and is not a ring
        /// without keys.
        /// </summary>
        internal static bool LooksLikeRing(
            int prefabHash,
            int ringHash,
            int pedHash,
            string prefabName,
            bool hasRingKeys,
            bool fromLivePiece)
        {
            if (fromLivePiece && !NameLooksLikePedestal(prefabName))
            {
                return true;
            }
            // The pedestal exclusions come before the ring inclusions, so a pedestal that carries
            // ring keys or a ring-like hash is still refused.
            if (prefabHash == pedHash)
            {
                return false;
            }
            if (NameLooksLikePedestal(prefabName))
            {
                return false;
            }
            if (prefabHash == ringHash)
            {
                return true;
            }
            if (NameLooksLikeRing(prefabName))
            {
                return true;
            }
            return hasRingKeys;
        }

        /// <summary>
        /// Negative distances, and anything within 0.5 of NoRingSentinel, print as DistanceMissing.
        /// Other distances are formatted to one decimal with the invariant culture and the point is
        /// swapped for a comma, so 3.2 gives "Krąg: 3,2 m" whatever the machine's locale.
        /// </summary>
        internal static string DistanceText(float dist)
        {
            if (dist < 0f || dist >= (NoRingSentinel - 0.5f))
            {
                return DistanceMissing;
            }
            var s = dist.ToString("0.0", CultureInfo.InvariantCulture).Replace('.', ',');
            return DistancePrefix + s + DistanceUnit;
        }

        /// <summary>
        /// Appends the distance line to a status on a new line. If the status already holds
        /// DistancePrefix it is returned unchanged, so repeated calls do not stack the line. An
        /// empty status yields the distance line alone. For example, "Za daleko od kręgu (maks. 6
        /// m)" with 9.4 becomes that text, a newline, then "Krąg: 9,4 m".
        /// </summary>
        internal static string StatusWithDistance(string status, float dist)
        {
            if (string.IsNullOrEmpty(status))
            {
                return DistanceText(dist);
            }
            var line = DistanceText(dist);
            if (status.IndexOf(DistancePrefix, StringComparison.Ordinal) >= 0)
            {
                return status;
            }
            return status + "\n" + line;
        }

        /// <summary>
        /// Returns the index of the nearest candidate that LooksLikeRing accepts, puts its link
        /// distance in dist and puts its CheckPlace result in issue. A placement problem does not
        /// make a ring lose to a farther one. Only the first n entries are read, so n must not
        /// exceed cands.Length. A null array, or no ring among the candidates, gives -1, dist
        /// NoRingSentinel and issue 1, which SelfTest compares with PlaceIssue.NoRing.
        /// </summary>
        internal static int PickBest(
            Cand[] cands,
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
            dist = NoRingSentinel;
            issue = 1;
            int best = -1;
            float bestD = 1e9f;
            int bestIssue = 1;
            var anyRing = false;
            if (cands == null)
            {
                return -1;
            }
            for (var i = 0; i < n; i++)
            {
                var ring = LooksLikeRing(
                    cands[i].PrefabHash,
                    Hash(RingPrefab),
                    Hash(PedestalPrefab),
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
                // The caller's own ring (a non-zero selfUser plus a matching Id) is not treated as
                // taken, so re-checking an existing link does not report it as occupied.
                if (taken && selfUser != 0L
                    && cands[i].User == selfUser && cands[i].Id == selfId)
                {
                    taken = false;
                }
                var placeIssue = (int)MagiaBifrostPedestalRules.CheckPlace(true, d, taken);
                // Because the comparison is strict less-than, the earliest candidate wins when
                // distances tie.
                if (d < bestD)
                {
                    bestD = d;
                    best = i;
                    bestIssue = placeIssue;
                }
            }
            if (!anyRing)
            {
                dist = NoRingSentinel;
                issue = 1;
                return -1;
            }
            dist = bestD;
            issue = bestIssue;
            return best;
        }

        /// <summary>
        /// A ring the server found itself is accepted outright. Otherwise the client must have sent
        /// an id. If the server holds that ZDO, its own range check decides, and only when it lacks
        /// the ZDO does the client's in-range claim count.
        /// </summary>
        internal static bool ServerMayAcceptClientRing(
            bool serverFoundOk,
            bool clientSentId,
            bool serverHasZdo,
            float serverDist,
            bool serverDistInRange,
            bool clientClaimsInRange)
        {
            if (serverFoundOk)
            {
                return true;
            }
            if (!clientSentId)
            {
                return false;
            }
            if (serverHasZdo)
            {
                return serverDistInRange;
            }
            return clientClaimsInRange;
        }

        /// <summary>
        /// Two accumulators start from the same seed. One runs over the even-indexed characters and
        /// the other over the odd-indexed ones; on an odd-length string the odd one stops one step
        /// early. The two are combined at the end. SelfTest pins the ring prefab's result to a
        /// fixed constant, so any change to the mixing fails that check. Null returns 0.
        /// </summary>
        internal static int Hash(string s)
        {
            if (s == null)
            {
                return 0;
            }
            uint num = 5381u;
            uint num2 = 5381u;
            for (var i = 0; i < s.Length; i += 2)
            {
                num = ((num << 5) + num) ^ s[i];
                if (i == s.Length - 1)
                {
                    break;
                }
                num2 = ((num2 << 5) + num2) ^ s[i + 1];
            }
            return (int)num + (int)num2 * 1566083941;
        }

        /// <summary>
        /// Gives a heading in degrees from the XZ look direction only, measured from +Z toward +X.
        /// (0,1) gives 0, (1,0) gives 90, and (0,-1) gives 180 or -180. A direction shorter than
        /// 1e-4 returns 0, which is the same as facing +Z.
        /// </summary>
        internal static float YawDegrees(float lookX, float lookZ)
        {
            if (lookX * lookX + lookZ * lookZ < 1e-8f)
            {
                return 0f;
            }
            return (float)(Math.Atan2(lookX, lookZ) * 180.0 / Math.PI);
        }

        /// <summary>
        /// Runs fixed cases in order and stops at the first failure, putting its Polish reason in
        /// why; on success why holds a summary. The blocks cover the ring hash constant,
        /// classification by hash, name, keys and live flag, nearest-ring selection, text
        /// formatting, server acceptance and yaw.
        /// </summary>
        internal static bool SelfTest(out string why)
        {
            why = "";
            var rh = Hash(RingPrefab);
            var ph = Hash(PedestalPrefab);
            if (rh != 730164973)
            {
                why = "hash MagiaRuniczna_Bifrost != 730164973 (zapis świata)";
                return false;
            }
            if (!LooksLikeRing(rh, rh, ph, RingPrefab, false, false))
            {
                why = "właściwy hash kręgu";
                return false;
            }
            if (LooksLikeRing(ph, rh, ph, PedestalPrefab, true, false) ||
                LooksLikeRing(1, rh, ph, PedestalPrefab + "(Clone)", true, true))
            {
                why = "piedestał nie jest kręgiem";
                return false;
            }
            // regression: clone of stone /prefab hash wrong but name+keys → must find
            var stoneHash = Hash("stone_pillar");
            if (!LooksLikeRing(stoneHash, rh, ph, "stone_pillar", true, false))
            {
                why = "klon stone_* z kluczami mr_bf_* to krąg";
                return false;
            }
            if (LooksLikeRing(stoneHash, rh, ph, "stone_pillar", false, false))
            {
                why = "goły stone_pillar bez kluczy to nie krąg";
                return false;
            }
            if (!LooksLikeRing(123, rh, ph, RingPrefab + "(Clone)", false, false))
            {
                why = "nazwa prefabu zawiera Bifrost";
                return false;
            }
            if (!LooksLikeRing(0, rh, ph, "", false, true))
            {
                why = "żywy MagiaBifrostPiece";
                return false;
            }
            // pick closest in range
            var cands = new[]
            {
                new Cand {User=1, Id=10, X=100f, Z=0f, PrefabHash=Hash("stone_pillar"), Name="stone_pillar", HasRingKeys=true, FromLive=false},
                new Cand {User=2, Id=20, X=3.2f, Z=0f, PrefabHash=rh, Name=RingPrefab, HasRingKeys=true, FromLive=true},
                new Cand {User=3, Id=30, X=50f, Z=0f, PrefabHash=rh, Name=RingPrefab, FromLive=false},
            };
            float d;
            int iss;
            // Candidate 0 is a keyed stone_pillar at 100 m and candidate 2 is a plain ring at 50
            // m. The live ring at 3.2 m (index 1) must therefore win, with issue Ok.
            var bi = PickBest(cands, 3, 0f, 0f, 0L, 0L, 2.4f, 6f, out d, out iss);
            if (bi != 1 || Math.Abs(d - 3.2f) > 1e-3f || iss != (int)MagiaBifrostPedestalRules.PlaceIssue.Ok)
            {
                why = "najbliższy krąg 3,2 m w oknie 2,4–6 m";
                return false;
            }
            // keys only, unknown hash (old/wrong hash build)
            if (PickBest(new[]
                {
                    new Cand {User=9, Id=1, X=3f, Z=0f, PrefabHash=Hash("stone_pillar"), Name="stone_pillar", HasRingKeys=true},
                }, 1, 0f, 0f, 0L, 0L, 2.4f, 6f, out d, out iss) != 0
                || iss != (int)MagiaBifrostPedestalRules.PlaceIssue.Ok
                || Math.Abs(d - 3f) > 1e-3f)
            {
                why = "krąg z obcym hashem i kluczami musiał być znaleziony (to była przyczyna NoRing)";
                return false;
            }
            // none
            if (PickBest(Array.Empty<Cand>(), 0, 0f, 0f, 0L, 0L, 2.4f, 6f, out d, out iss) != -1
                || iss != (int)MagiaBifrostPedestalRules.PlaceIssue.NoRing || d < 900f)
            {
                why = "brak kręgu = NoRing / 999";
                return false;
            }
            if (DistanceText(3.2f) != "Krąg: 3,2 m" || DistanceText(NoRingSentinel) != DistanceMissing)
            {
                why = "tekst Krąg: X m";
                return false;
            }
            // This status lacks DistancePrefix, so the missing-ring line must be appended to it.
            var withStatus = StatusWithDistance("Brak kręgu w zasięgu (6 m)", NoRingSentinel);
            if (withStatus.IndexOf(DistanceMissing, StringComparison.Ordinal) < 0)
            {
                why = "status z odległością przy braku";
                return false;
            }
            if (StatusWithDistance("Za daleko od kręgu (maks. 6 m)", 9.4f).IndexOf("9,4", StringComparison.Ordinal) < 0)
            {
                why = "Za daleko + Krąg: 9,4 m";
                return false;
            }
            if (!ServerMayAcceptClientRing(true, false, false, 0f, false, false))
            {
                why = "gdy serwer sam znalazł — OK";
                return false;
            }
            if (ServerMayAcceptClientRing(false, false, false, 0f, false, true))
            {
                why = "bez id od klienta — nie";
                return false;
            }
            if (!ServerMayAcceptClientRing(false, true, true, 4f, true, true) ||
                ServerMayAcceptClientRing(false, true, true, 12f, false, true))
            {
                why = "serwer ma ZDO: tylko gdy dystans w zasięgu";
                return false;
            }
            if (!ServerMayAcceptClientRing(false, true, false, 0f, false, true) ||
                ServerMayAcceptClientRing(false, true, false, 0f, false, false))
            {
                why = "serwer bez ZDO: przyjmij, gdy klient ma w zasięgu";
                return false;
            }
            if (Math.Abs(YawDegrees(0f, 1f)) > 1e-2f ||
                Math.Abs(YawDegrees(1f, 0f) - 90f) > 1e-2f)
            {
                why = "yaw tylko z XZ, bez pitch";
                return false;
            }
            if (Math.Abs(YawDegrees(0f, -1f) - 180f) > 1e-2f &&
                Math.Abs(YawDegrees(0f, -1f) + 180f) > 1e-2f)
            {
                why = "yaw 180";
                return false;
            }
            why = "ok: 908 finder (hash+nazwa+klucze, nie tylko GetAllZDOsWithPrefab), Krąg: X m, serwer przyjmuje krąg klienta, postać pionowo";
            return true;
        }
    }
}

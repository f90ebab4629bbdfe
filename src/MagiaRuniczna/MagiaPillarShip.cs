/*
 * Lets a runic pillar or an altar be placed on a ship deck, and caps how many pillars one ship may
 * carry. A Harmony postfix on Player.PieceRayTest sends the placement ray onto a ship collider
 * when the ghost is a pillar or an altar. Apply must run first because it fills the field
 * accessors that the postfix reads. A ship is identified by the ZDOID of its network object, and
 * CountOnShip counts the placed pillars whose stored ship key matches that ZDOID, which ShipFull
 * then compares with the admin-synced limit. MagiaPillarShipRules holds the engine-free counting,
 * ordering and message rules, and MagiaPillarShipSmoke checks them against fixed cases.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    // ==================================================================
    // SŁUP NA STATKU (0.40.112) — limit słupów na jeden pokład i stawianie
    // słupa (oraz ołtarza) na pokładzie statku.
    // ==================================================================
    internal static class MagiaPillarShip
    {
        /// <summary>
        /// Null until Bind runs; LimitNow falls back to the default limit in that case.
        /// </summary>
        internal static ConfigEntry<int> Limit;

        internal static int LimitNow
        {
            // Clamped to 1..5 even when the config file holds a value outside the declared range,
            // so 9 reads as 5 and 0 reads as 1.
            get { return Mathf.Clamp(Limit != null ? Limit.Value : MagiaPillarShipRules.DefaultLimit, MagiaPillarShipRules.DefaultLimit, MagiaPillarShipRules.MaxLimit); }
        }

        internal static void Bind(ConfigFile cfg)
        {
            // The entry is admin-only and sits in the synchronised section. Its accepted range is
            // the same 1..5 that LimitNow clamps to.
            Limit = cfg.Bind("0 - Ksiega Run (synchronizowane)", "SlupNaStatkuLimitV1", MagiaPillarShipRules.DefaultLimit,
                new ConfigDescription("0.40.112: najwięcej słupów runicznych na jednym statku (liczone po statku, osobno od limitu 5 w 30 m na lądzie).",
                    new AcceptableValueRange<int>(MagiaPillarShipRules.DefaultLimit, MagiaPillarShipRules.MaxLimit),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        // --- Stawianie ducha słupa na pokładzie: dopisek do Player.PieceRayTest ---
        private static AccessTools.FieldRef<Player, GameObject> s_ghost;
        /// <summary>
        /// These accessors, with the ghost accessor above, read Player's private placement state.
        /// They stay null until Apply runs, and the postfix returns early while the ghost accessor
        /// is null.
        /// </summary>
        private static AccessTools.FieldRef<Player, int> s_rayMask;
        private static AccessTools.FieldRef<Player, int> s_waterMask;

        internal static void Apply(Harmony h)
        {
            try
            {
                s_ghost = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
                s_rayMask = AccessTools.FieldRefAccess<Player, int>("m_placeRayMask");
                s_waterMask = AccessTools.FieldRefAccess<Player, int>("m_placeWaterRayMask");
                // If the method is missing, ship placement is switched off and a one-time warning
                // is logged. Any exception during the lookups or the patch is logged and does not
                // stop the plugin from starting.
                MethodInfo m = AccessTools.Method(typeof(Player), "PieceRayTest");
                if (m != null)
                    h.Patch(m, postfix: new HarmonyMethod(typeof(MagiaPillarShip), "RayPostfix"));
                else
                    MagiaLog.Once("slup.statek.ray", "Słup na statku: brak Player.PieceRayTest – stawianie na pokładzie wyłączone", BepInEx.Logging.LogLevel.Warning);
            }
            catch (Exception e) { MagiaLog.Site("MagiaPillarShip.Apply", e); }
        }

        /// <summary>
        /// Runs after the game's own ray test and may overwrite its outcome. When the camera ray
        /// meets a ship within reach, the deck hit replaces whatever the game found.
        /// </summary>
        private static void RayPostfix(Player __instance, ref bool __result, ref Vector3 point, ref Vector3 normal, ref Piece piece, ref Heightmap heightmap, ref Collider waterSurface, bool water)
        {
            try
            {
                // Only the local player's placement is changed, and the camera must exist because
                // the ray starts from it.
                if (__instance == null || __instance != Player.m_localPlayer || GameCamera.instance == null || s_ghost == null) return;
                GameObject ghost = s_ghost(__instance);
                if (ghost == null) return;
                // Ghost names can carry a suffix such as (Clone), so the pillar check matches a
                // prefix.
                if (!MagiaPillarShipRules.IsPillarName(ghost.name, "MagiaRuniczna_SlupRuniczny") && !MagiaAltar.IsAltarName(ghost.name)) return;
                // Adds the vehicle layer to the game's placement mask, or to its water mask when
                // the test is for water, so the ray can land on a ship.
                int mask = (water ? s_waterMask(__instance) : s_rayMask(__instance)) | LayerMask.GetMask("vehicle");
                Transform cam = GameCamera.instance.transform;
                RaycastHit hit;
                // The ray is cast from the camera, not from the player's eye, reaches up to 50 m
                // and ignores triggers.
                if (!Physics.Raycast(cam.position, cam.forward, out hit, 50f, mask, QueryTriggerInteraction.Ignore)) return;
                // The deck must be a collider with an attached rigidbody and a Ship among its
                // parents. Any other hit leaves the game's own result in place.
                if (hit.collider == null || hit.collider.attachedRigidbody == null) return;
                if (hit.collider.GetComponentInParent<Ship>() == null) return;
                // Reach is the player's place distance plus the piece's extra placement distance,
                // measured from the eye to the hit point. At or beyond that reach the game's
                // result stands.
                float max = __instance.m_maxPlaceDistance;
                Piece p = ghost.GetComponent<Piece>();
                if (p != null) max += p.m_extraPlacementDistance;
                if (Vector3.Distance(__instance.m_eye.position, hit.point) >= max) return;
                point = hit.point; normal = hit.normal;
                // Clears the piece, heightmap and water outputs so the result reports only the
                // deck point and its normal.
                piece = null; heightmap = null; waterSurface = null;
                __result = true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaPillarShip.RayPostfix", e); }
        }

        // --- Statek pod pozycją ---
        internal static Ship ShipUnder(Vector3 pos) { return MagiaShipPin.FindShipUnder(pos); }

        /// <summary>
        /// Both outputs are zeroed first, so a false return leaves 0 and 0.
        /// </summary>
        internal static bool TryShipId(Ship ship, out long user, out long id)
        {
            user = 0L; id = 0L;
            ZNetView nv = ship != null ? ship.GetComponent<ZNetView>() : null;
            if (nv == null || !nv.IsValid() || nv.GetZDO() == null) return false;
            ZDOID zid = nv.GetZDO().m_uid;
            user = zid.UserID; id = zid.ID;
            return true;
        }

        /// <summary>
        /// Counts only placed pillars whose stored ship key equals the given pair, and skips
        /// pillars with no ship key. The except argument leaves one pillar out of the count; null
        /// leaves none out.
        /// </summary>
        internal static int CountOnShip(long user, long id, MagiaPillarPiece except)
        {
            int n = 0;
            foreach (MagiaPillarPiece p in MagiaPillarPiece.All)
            {
                long u, i;
                if (p == null || p == except) continue;
                if (!p.Placed) continue;
                if (!p.ShipKey(out u, out i)) continue;
                if (u == user && i == id) n++;
            }
            return n;
        }

        /// <summary>Czy statek ma już komplet słupów; statek bez ZDO liczy się jako pełny.</summary>
        internal static bool ShipFull(Ship ship)
        {
            long u, i;
            // A ship without a valid ZDO cannot be counted, so it is reported as full, which
            // blocks placement.
            if (!TryShipId(ship, out u, out i)) return true;
            return !MagiaPillarShipRules.CanPlace(CountOnShip(u, i, null), LimitNow);
        }
    }

    /// <summary>
    /// 0.40.112: reguły limitu słupów na statku, bez zależności od MonoBehaviour.
    /// Słupy porządkuje czas postawienia, potem ZDOID; nadmiarowy jest najmłodszy.
    /// </summary>
    internal static class MagiaPillarShipRules
    {
        /// <summary>
        /// MaxLimit bounds the config entry, LimitNow and the summon count that PillarSockets
        /// packs.
        /// </summary>
        internal const int DefaultLimit = 1, MaxLimit = 5;

        /// <summary>Klucz kolejności słupa: czas postawienia, użytkownik i id ZDO.</summary>
        internal struct Key
        {
            /// <summary>
            /// T is the placement time; User and Id are the two parts of the pillar's ZDOID.
            /// </summary>
            internal long T, User, Id;
            internal Key(long t, long user, long id) { T = t; User = user; Id = id; }
        }

        /// <summary>
        /// Orders keys by earlier time first, then lower user id, then lower object id. For
        /// example, (1000,5,11) sorts before (1000,6,1) because 5 &lt; 6. Two keys compare equal
        /// only when all three parts match.
        /// </summary>
        internal static int Compare(Key a, Key b)
        {
            int c = a.T.CompareTo(b.T);
            if (c != 0) return c;
            c = a.User.CompareTo(b.User);
            return c != 0 ? c : a.Id.CompareTo(b.Id);
        }

        /// <summary>
        /// A limit below 1 is raised to 1, so CanPlace(1, 0) is false and CanPlace(0, 0) is true.
        /// </summary>
        internal static bool CanPlace(int onShip, int limit) { return onShip < Math.Max(DefaultLimit, limit); }

        /// <summary>Słup jest nadmiarowy, gdy starszych słupów na tym statku jest co najmniej tyle, ile wynosi limit.</summary>
        internal static bool IsExcess(Key me, System.Collections.Generic.List<Key> sameShip, int limit)
        {
            // Counts only the keys that sort strictly before me. With limit 2 and two older
            // pillars, 2 >= 2 makes me excess; with one older pillar it stays. Because Compare is
            // a total order, the older of two pillars never counts the younger one, so only the
            // younger is judged excess.
            int older = 0;
            for (int i = 0; i < sameShip.Count; i++) if (Compare(sameShip[i], me) < 0) older++;
            return older >= Math.Max(DefaultLimit, limit);
        }

        internal static bool IsPillarName(string name, string prefab)
        {
            return name != null && prefab != null && name.StartsWith(prefab, StringComparison.Ordinal);
        }

        /// <summary>
        /// Values below 1 are raised to 1. Limits 2 to 4 use the plural słupy and higher limits use
        /// słupów, so Message(3) ends with "3 słupy" and Message(5) with "5 słupów".
        /// </summary>
        internal static string Message(int limit)
        {
            limit = Math.Max(DefaultLimit, limit);
            if (limit == DefaultLimit) return "Na tym statku może stać tylko jeden słup";
            return limit <= 4 ? "Na tym statku mogą stać najwyżej " + limit + " słupy"
                               : "Na tym statku może stać najwyżej " + limit + " słupów";
        }
    }

    /// <summary>
    /// Self-check of the rule functions on fixed inputs. It returns true only when every group of
    /// checks passes.
    /// </summary>
    internal static class MagiaPillarShipSmoke
    {
        internal static bool Rules()
        {
            bool placing = MagiaPillarShipRules.CanPlace(0, 1) && !MagiaPillarShipRules.CanPlace(1, 1)
                && MagiaPillarShipRules.CanPlace(1, 2) && !MagiaPillarShipRules.CanPlace(2, 2)
                && !MagiaPillarShipRules.CanPlace(1, 0) && MagiaPillarShipRules.CanPlace(0, 0);

            // These keys exercise each tie-break of Compare: a later time, the same time with a
            // higher id, and the same time with another user.
            var first = new MagiaPillarShipRules.Key(1000L, 5L, 9L);
            var later = new MagiaPillarShipRules.Key(2000L, 5L, 10L);
            var sameTimeNextId = new MagiaPillarShipRules.Key(1000L, 5L, 11L);
            var sameTimeOtherUser = new MagiaPillarShipRules.Key(1000L, 6L, 1L);

            bool ordering = MagiaPillarShipRules.Compare(first, later) < 0
                && MagiaPillarShipRules.Compare(later, first) > 0
                && MagiaPillarShipRules.Compare(first, first) == 0
                && MagiaPillarShipRules.Compare(first, sameTimeNextId) < 0
                && MagiaPillarShipRules.Compare(sameTimeNextId, sameTimeOtherUser) < 0
                && MagiaPillarShipRules.Compare(sameTimeOtherUser, later) < 0;

            var empty = new List<MagiaPillarShipRules.Key>();
            var onlyFirst = new List<MagiaPillarShipRules.Key> { first };
            var firstTwo = new List<MagiaPillarShipRules.Key> { first, sameTimeNextId };
            var onlyLater = new List<MagiaPillarShipRules.Key> { later };

            // With limit 1, sameTimeOtherUser is excess against firstTwo because both of those
            // keys sort before it on user id.
            bool excess = !MagiaPillarShipRules.IsExcess(first, empty, 1)
                && MagiaPillarShipRules.IsExcess(later, onlyFirst, 1)
                && !MagiaPillarShipRules.IsExcess(first, onlyLater, 1)
                && !MagiaPillarShipRules.IsExcess(later, onlyFirst, 2)
                && MagiaPillarShipRules.IsExcess(later, firstTwo, 2)
                && !MagiaPillarShipRules.IsExcess(sameTimeNextId, onlyFirst, 2)
                && MagiaPillarShipRules.IsExcess(sameTimeOtherUser, firstTwo, 1);

            // A null name or a null prefix never matches.
            bool names = MagiaPillarShipRules.IsPillarName("MagiaRuniczna_SlupRuniczny(Clone)", "MagiaRuniczna_SlupRuniczny")
                && !MagiaPillarShipRules.IsPillarName("stone_pillar", "MagiaRuniczna_SlupRuniczny")
                && !MagiaPillarShipRules.IsPillarName(null, "x")
                && !MagiaPillarShipRules.IsPillarName("x", null);

            bool messages = MagiaPillarShipRules.Message(1) == "Na tym statku może stać tylko jeden słup"
                && MagiaPillarShipRules.Message(0) == MagiaPillarShipRules.Message(1)
                && MagiaPillarShipRules.Message(3) == "Na tym statku mogą stać najwyżej 3 słupy"
                && MagiaPillarShipRules.Message(5) == "Na tym statku może stać najwyżej 5 słupów";

            return placing && ordering && excess && names && messages;
        }
    }
}

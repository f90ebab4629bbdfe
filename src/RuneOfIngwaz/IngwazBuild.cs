/*
 * Patches the game's building code through Harmony so that Ingwaz zones, looked up through
 * IngwazZone, change what the player may build and what it costs. TryApply must run once before
 * any patch fires: it caches the private field accessors the patches read and attaches each prefix
 * or postfix to its game method when that method is found. Inside a zone, pieces made only of wood
 * or stone pass the requirement check and cost nothing. They are also tagged on their ZDO, so the
 * zone is charged once and removing them refunds nothing. Zones can also lift the dungeon no-build
 * rule for placement, stand in for a missing crafting station, add comfort, give structural
 * support and halve damage, while removal in caves and crypts is refused outside a shielding zone.
 * Every patch catches and logs its own exceptions instead of throwing them into the game's code.
 */
using System;
using UnityEngine;
using MagiaRuniczna;

namespace RuneOfIngwaz
{
    /// <summary>
    /// Static holder of the patch methods; Harmony finds them by the name strings in TryApply, so a
    /// method renamed without its string is no longer attached.
    /// </summary>
    internal static class IngwazBuild
    {
        /// <summary>
        /// Accessor for the player's private placement ghost; it stays null until TryApply runs,
        /// which is why every reader checks it first.
        /// </summary>
        private static HarmonyLib.AccessTools.FieldRef<Player, UnityEngine.GameObject> s_ghost;
        /// <summary>
        /// Writable reference to the player's placement status, which GhostPostfix reads and may
        /// overwrite after the game has judged the ghost.
        /// </summary>
        private static HarmonyLib.AccessTools.FieldRef<Player, Player.PlacementStatus> s_status;

        /// <summary>
        /// A single try covers the whole sequence, so an exception partway through logs a warning
        /// and leaves the later patches unapplied, while a method that is simply not found only
        /// skips its own patch.
        /// </summary>
        internal static void TryApply(HarmonyLib.Harmony harmony)
        {
            try
            {
                // The accessors are cached first because the ghost, requirement and wood patches
                // read them on every call.
                s_ghost = HarmonyLib.AccessTools.FieldRefAccess<Player, UnityEngine.GameObject>("m_placementGhost");
                s_status = HarmonyLib.AccessTools.FieldRefAccess<Player, Player.PlacementStatus>("m_placementStatus");

                var support = HarmonyLib.AccessTools.Method(typeof(WearNTear), "HaveSupport");
                if (support != null)
                {
                    harmony.Patch(support,
                        postfix: new HarmonyLib.HarmonyMethod(typeof(IngwazBuild), "SupportPostfix"));
                }

                var apply = HarmonyLib.AccessTools.Method(typeof(WearNTear), "ApplyDamage");
                if (apply != null)
                {
                    harmony.Patch(apply,
                        prefix: new HarmonyLib.HarmonyMethod(typeof(IngwazBuild), "DamagePrefix"));
                }

                // tańszy zapasu - on liczy wymagania budowy, wszystko inne zostaje
                var amount = HarmonyLib.AccessTools.Method(typeof(Piece.Requirement), "GetAmount",
                    new Type[] { typeof(int) });
                if (amount != null)
                {
                    harmony.Patch(amount,
                        postfix: new HarmonyLib.HarmonyMethod(typeof(IngwazBuild), "WoodPostfix"));
                }

                var station = HarmonyLib.AccessTools.Method(typeof(CraftingStation), "HaveBuildStationInRange");
                if (station != null)
                {
                    harmony.Patch(station,
                        postfix: new HarmonyLib.HarmonyMethod(typeof(IngwazBuild), "StationPostfix"));
                }

                // The overload is chosen by its parameter types, and the nested RequirementMode
                // type is located by name.
                var requirements = HarmonyLib.AccessTools.Method(typeof(Player), "HaveRequirements",
                    new Type[] { typeof(Piece), HarmonyLib.AccessTools.Inner(typeof(Player), "RequirementMode") });
                if (requirements != null)
                {
                    harmony.Patch(requirements,
                        postfix: new HarmonyLib.HarmonyMethod(typeof(IngwazBuild), "RequirementsPostfix"));
                }

                var creator = HarmonyLib.AccessTools.Method(typeof(Piece), "SetCreator");
                if (creator != null)
                {
                    harmony.Patch(creator,
                        postfix: new HarmonyLib.HarmonyMethod(typeof(IngwazBuild), "CreatorPostfix"));
                }

                var drop = HarmonyLib.AccessTools.Method(typeof(Piece), "DropResources");
                if (drop != null)
                {
                    harmony.Patch(drop,
                        prefix: new HarmonyLib.HarmonyMethod(typeof(IngwazBuild), "DropPrefix"));
                }

                // komfort jak przy ognisku
                var comfort = HarmonyLib.AccessTools.Method(typeof(Player), "UpdateBaseValue");
                if (comfort != null)
                {
                    // These accessors are created only when the comfort patch is attached, which
                    // is why ComfortPostfix checks them for null.
                    timer = HarmonyLib.AccessTools.FieldRefAccess<Player, float>("m_baseValueUpdateTimer");
                    comfortLevel = HarmonyLib.AccessTools.FieldRefAccess<Player, int>("m_comfortLevel");
                    harmony.Patch(comfort,
                        postfix: new HarmonyLib.HarmonyMethod(typeof(IngwazBuild), "ComfortPostfix"));
                }

                // jaskiniom, krypta i inne no-build dungeon - budowanie nie rozbiera no-build, znak go znosi
                var noBuild = HarmonyLib.AccessTools.Method(typeof(Location), "IsInsideNoBuildLocation");
                if (noBuild != null)
                {
                    harmony.Patch(noBuild,
                        postfix: new HarmonyLib.HarmonyMethod(typeof(IngwazBuild), "NoBuildPostfix"));
                }

                var ghost = HarmonyLib.AccessTools.Method(typeof(Player), "UpdatePlacementGhost",
                    new Type[] { typeof(bool) });
                if (ghost != null)
                {
                    harmony.Patch(ghost,
                        prefix: new HarmonyLib.HarmonyMethod(typeof(IngwazBuild), "GhostPrefix"),
                        postfix: new HarmonyLib.HarmonyMethod(typeof(IngwazBuild), "GhostPostfix"));
                }

                var remove = HarmonyLib.AccessTools.Method(typeof(Player), "CheckCanRemovePiece");
                if (remove != null)
                {
                    harmony.Patch(remove,
                        postfix: new HarmonyLib.HarmonyMethod(typeof(IngwazBuild), "RemovePostfix"));
                }
            }
            catch (Exception e)
            {
                RuneOfIngwazPlugin.Log.LogWarning("Ingwaz budowa: " + e.Message);
            }
        }

        #region No build
        /// <summary>
        /// Raised while RawNoBuild asks the no-build question, so that NoBuildPostfix passes the
        /// game's answer through unchanged for that one call.
        /// </summary>
        private static bool s_rawNoBuild;

        /// <summary>
        /// Only ever turns true into false: a point inside a level-4 shielding zone stops counting
        /// as a no-build location.
        /// </summary>
        private static void NoBuildPostfix(UnityEngine.Vector3 point, ref bool __result)
        {
            try
            {
                if (s_rawNoBuild || !__result)
                {
                    return;
                }
                if (IngwazZone.ShieldsLevel4(point))
                {
                    __result = false;
                }
            }
            catch (Exception e)
            {
                MagiaLog.Site("RuneOfIngwaz/IngwazBuild.NoBuildPostfix#1", e);
            }
        }

        /// <summary>
        /// Calls the patched IsInsideNoBuildLocation with the bypass flag raised to get the game's
        /// own answer. The finally clears the flag even on a throw, so later calls are overridden
        /// again, and a failure counts as not in a no-build location.
        /// </summary>
        private static bool RawNoBuild(UnityEngine.Vector3 point)
        {
            s_rawNoBuild = true;
            try
            {
                return Location.IsInsideNoBuildLocation(point);
            }
            catch (Exception e)
            {
                MagiaLog.Site("IngwazBuild.L88", e);
                return false;
            }
            finally
            {
                s_rawNoBuild = false;
            }
        }

        /// <summary>
        /// True when the point lies in a no-build location, judged without the zone override, or in
        /// an interior; an exception from the interior check is logged and counts as outside.
        /// </summary>
        internal static bool InCaveOrCrypt(UnityEngine.Vector3 point)
        {
            if (RawNoBuild(point))
            {
                return true;
            }
            try
            {
                if (Character.InInterior(point))
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                MagiaRuniczna.MagiaLog.Site("IngwazBuild.InCaveOrCrypt#1", e);
            }
            return false;
        }

        /// <summary>
        /// The ghost piece whose dungeon flag GhostPrefix raised, and the value that flag had
        /// before, kept for GhostPostfix to restore.
        /// </summary>
        private static Piece s_dungeonPiece;
        private static bool s_dungeonWas;

        /// <summary>
        /// Runs before the game checks the ghost. It marks the ghost's Piece as allowed in dungeons
        /// so that the dungeon check passes inside a shielding zone. The flag is set on the ghost
        /// instance and GhostPostfix puts its old value back.
        /// </summary>
        private static void GhostPrefix(Player __instance)
        {
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer || s_ghost == null)
                {
                    return;
                }
                UnityEngine.GameObject ghost = null;
                try { ghost = s_ghost(__instance); }
                catch (Exception e) { MagiaLog.Site("IngwazBuild.L108", e); return; }
                // A missing or inactive ghost leaves the flag untouched.
                if (ghost == null || !ghost.activeInHierarchy)
                {
                    return;
                }
                if (!IngwazZone.ShieldsLevel4(ghost.transform.position))
                {
                    return;
                }
                Piece piece = ghost.GetComponent<Piece>();
                if (piece != null)
                {
                    // Only the first raise records the old value, so if the prefix runs twice
                    // before a postfix, the saved value stays the original rather than the forced
                    // true.
                    if (s_dungeonPiece == null)
                    {
                        s_dungeonPiece = piece;
                        s_dungeonWas = piece.m_allowedInDungeons;
                    }
                    piece.m_allowedInDungeons = true;
                }
            }
            catch (Exception e)
            {
                MagiaRuniczna.MagiaLog.Site("RuneOfIngwaz/IngwazBuild.GhostPrefix#1", e);
            }
        }

        /// <summary>
        /// Restores the dungeon flag before any other check, so the ghost prefab never keeps the
        /// forced value. It then turns a NotInDungeon status into Valid when the ghost stands in a
        /// level-4 shielding zone.
        /// </summary>
        private static void GhostPostfix(Player __instance)
        {
            try
            {
                Piece flagged = s_dungeonPiece;
                s_dungeonPiece = null;
                if (flagged != null)
                {
                    flagged.m_allowedInDungeons = s_dungeonWas;
                }
                if (__instance == null || __instance != Player.m_localPlayer || s_status == null || s_ghost == null)
                {
                    return;
                }
                // Any other status the game set is left as it is.
                if (s_status(__instance) != Player.PlacementStatus.NotInDungeon)
                {
                    return;
                }
                UnityEngine.GameObject ghost = null;
                try { ghost = s_ghost(__instance); }
                catch (Exception e) { MagiaLog.Site("IngwazBuild.L124", e); return; }
                if (ghost == null || !ghost.activeInHierarchy)
                {
                    return;
                }
                if (IngwazZone.ShieldsLevel4(ghost.transform.position))
                {
                    s_status(__instance) = Player.PlacementStatus.Valid;
                }
            }
            catch (Exception e)
            {
                MagiaRuniczna.MagiaLog.Site("RuneOfIngwaz/IngwazBuild.GhostPostfix#1", e);
            }
        }

        // znak go znosi, ale jednym dotknięciem - nie „niszczy” jaskini
        private static float s_removeMsg;

        /// <summary>
        /// Only narrows removal: when the game allows it, a piece in a cave, crypt or interior is
        /// refused unless a level-4 shielding zone covers it, and the player is told to place the
        /// Ingwaz sign there again.
        /// </summary>
        private static void RemovePostfix(Player __instance, ref bool __result)
        {
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer || !__result)
                {
                    return;
                }
                Piece piece = null;
                try
                {
                    // The hovered piece is read by reflection on each call; if the field or piece
                    // is missing, nothing is refused.
                    var field = HarmonyLib.AccessTools.Field(typeof(Player), "m_hoveringPiece");
                    piece = field != null ? field.GetValue(__instance) as Piece : null;
                }
                catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneOfIngwaz/IngwazBuild.RemovePostfix#1", e); }
                if (piece == null)
                {
                    return;
                }
                UnityEngine.Vector3 where = piece.transform.position;
                if (!InCaveOrCrypt(where))
                {
                    return;
                }
                if (IngwazZone.ShieldsLevel4(where))
                {
                    return;
                }
                __result = false;
                // Example: a refusal at 10.0 s shows the message; one at 11.0 s does not, since
                // 1.0 is not over 2.5; one at 12.6 s does.
                if (UnityEngine.Time.time - s_removeMsg > 2.5f)
                {
                    s_removeMsg = UnityEngine.Time.time;
                    __instance.Message(MessageHud.MessageType.Center, "Żeby to zdjąć, postaw tu znów znak Ingwaz.");
                }
            }
            catch (Exception e)
            {
                MagiaRuniczna.MagiaLog.Site("RuneOfIngwaz/IngwazBuild.RemovePostfix#2", e);
            }
        }
        #endregion

        #region Stacja
        /// <summary>
        /// __0 is the station name and __1 the position. Only when the game found no station does
        /// this fall back to a zone covering the spot, then to MagiaEnchant598.SignStone, leaving
        /// null if both find nothing.
        /// </summary>
        private static void StationPostfix(string __0, UnityEngine.Vector3 __1, ref CraftingStation __result)
        {
            try
            {
                if (__result != null)
                {
                    return;
                }
                CraftingStation found = IngwazZone.StationCovering(__0, __1)
                    ?? MagiaEnchant598.SignStone(__0, __1);
                if (found != null)
                {
                    __result = found;
                }
            }
            catch (Exception e)
            {
                MagiaRuniczna.MagiaLog.Site("RuneOfIngwaz/IngwazBuild.StationPostfix#1", e);
            }
        }

        #endregion

        #region Recepty
        /// <summary>
        /// Overrides only a failed check. A piece built solely from wood and stone is allowed when
        /// its station demand is met and FreeAt finds a zone for its total units around the player
        /// or the ghost.
        /// </summary>
        private static void RequirementsPostfix(Player __instance, Piece piece, ref bool __result)
        {
            try
            {
                if (__result || __instance == null || piece == null)
                {
                    return;
                }
                if (!OnlyPlainWood(piece))
                {
                    return;
                }
                // The name stays empty when there is no station or its name cannot be read, and
                // StationNear then returns false.
                bool hasStation = piece.m_craftingStation != null;
                string station = "";
                if (hasStation)
                {
                    try { station = piece.m_craftingStation.m_name; }
                    catch (Exception e) { MagiaLog.Site("RuneOfIngwaz/IngwazBuild.RequirementsPostfix#1", e); }
                }
                // The station test passes when the piece needs no station, when the zone accepts
                // it through WantsWorkbench, or when a station of that name is in range of the
                // player.
                if (!StationOk(hasStation, station) && !StationNear(station, __instance.transform.position))
                {
                    return;
                }
                if (!Inside(__instance, Units(piece)))
                {
                    return;
                }
                __result = true;
            }
            catch (Exception e)
            {
                MagiaRuniczna.MagiaLog.Site("RuneOfIngwaz/IngwazBuild.RequirementsPostfix#2", e);
            }
        }

        /// <summary>
        /// Pieces without a station always pass; for the rest, the zone decides by station name.
        /// </summary>
        internal static bool StationOk(bool hasStation, string stationName)
        {
            return !hasStation || IngwazZone.WantsWorkbench(stationName);
        }

        /// <summary>
        /// Uses the game's range search, which StationPostfix also extends, so a zone or sign stone
        /// standing in for the station counts here too.
        /// </summary>
        private static bool StationNear(string stationName, UnityEngine.Vector3 pos)
        {
            if (string.IsNullOrEmpty(stationName))
            {
                return false;
            }
            try
            {
                return CraftingStation.HaveBuildStationInRange(stationName, pos) != null;
            }
            catch (Exception e)
            {
                MagiaLog.Site("IngwazBuild.StationNear", e);
                return false;
            }
        }

        // strefa na graczu, a gdy go właśnie nie ma pod nią - na duchu: ukosem uciekający
        // duch wypadał ze strefy i komunikat przełączał się w kółko co klatkę
        private static bool Inside(Player player, int units)
        {
            if (IngwazZone.FreeAt(player.transform.position, units) != null)
            {
                return true;
            }
            UnityEngine.GameObject ghost = null;
            try { if (s_ghost != null) { ghost = s_ghost(player); } }
            catch (Exception e) { MagiaLog.Site("IngwazBuild.L193", e); ghost = null; }
            // Either position is asked for the full unit count, so a zone under the ghost is
            // enough when the player has stepped out of it.
            return ghost != null && ghost.activeInHierarchy
                && IngwazZone.FreeAt(ghost.transform.position, units) != null;
        }

        /// <summary>
        /// Sums all positive requirement amounts, so a piece needing 4 wood and 2 stone counts 6
        /// units. Null entries and zero or negative amounts add nothing, and a piece without
        /// resources gives 0.
        /// </summary>
        internal static int Units(Piece piece)
        {
            int units = 0;
            if (piece?.m_resources == null)
            {
                return 0;
            }
            foreach (Piece.Requirement r in piece.m_resources)
            {
                if (r != null && r.m_amount > 0)
                {
                    units += r.m_amount;
                }
            }
            return units;
        }

        // żeby record strefy wiedział, że to budowla gracza, nie świat
        private static void CreatorPostfix(Piece __instance)
        {
            try
            {
                Player localPlayer = Player.m_localPlayer;
                if (__instance == null || localPlayer == null || !OnlyPlainWood(__instance))
                {
                    return;
                }
                ZNetView view = __instance.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || view.GetZDO() == null)
                {
                    return;
                }
                // The flag makes the charge one-off: a second SetCreator on the same piece finds
                // it set and charges nothing.
                if (view.GetZDO().GetBool("ingwaz_free", false))
                {
                    return;
                }
                int units = Units(__instance);
                // The zone is looked up at the piece's own position, not the player's, using the
                // piece's unit count.
                IngwazZone zone = IngwazZone.FreeAt(__instance.transform.position, units);
                if (zone == null)
                {
                    return;
                }
                // The flag lives on the ZDO, where DropPrefix later reads it; the zone's poured
                // amount is then lowered by IngwazFlowRules.FreeCost of the units.
                view.GetZDO().Set("ingwaz_free", true);
                zone.AddPoured(-MagiaRuniczna.IngwazFlowRules.FreeCost(units));
            }
            catch (Exception e)
            {
                MagiaRuniczna.MagiaLog.Site("RuneOfIngwaz/IngwazBuild.CreatorPostfix#1", e);
            }
        }

        /// <summary>
        /// Returning false skips the game's DropResources, so a piece built free gives back no
        /// materials; anything else, including a failure, lets the drop run.
        /// </summary>
        private static bool DropPrefix(Piece __instance)
        {
            try
            {
                ZNetView view = __instance != null ? __instance.GetComponent<ZNetView>() : null;
                if (view != null && view.IsValid() && view.GetZDO() != null
                    && view.GetZDO().GetBool("ingwaz_free", false))
                {
                    return false; // usunięcie nie zwraca nic
                }
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneOfIngwaz/IngwazBuild.DropPrefix#1", e); }
            return true;
        }

        /// <summary>
        /// Accessors for the player's base-value timer and comfort level, set in TryApply only when
        /// UpdateBaseValue is found.
        /// </summary>
        private static HarmonyLib.AccessTools.FieldRef<Player, float> timer;
        private static HarmonyLib.AccessTools.FieldRef<Player, int> comfortLevel;

        private static void ComfortPostfix(Player __instance)
        {
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer ||
                    timer == null || comfortLevel == null)
                {
                    return;
                }
                if (timer(__instance) != 0f)
                {
                    return; // tylko w chwili odnowienia, jak u schroniska
                }
                // Adds one level on top of what the game computed, whenever IngwazZone.ComfortAt
                // holds at the player's position.
                if (IngwazZone.ComfortAt(__instance.transform.position))
                {
                    comfortLevel(__instance)++;
                }
            }
            catch (Exception e)
            {
                MagiaRuniczna.MagiaLog.Site("RuneOfIngwaz/IngwazBuild.ComfortPostfix#1", e);
            }
        }

        /// <summary>
        /// Sets the price of a wood or stone requirement to zero when the piece being placed uses
        /// only wood and stone and FreeAt finds a zone for it at the placement spot. Other
        /// requirements and non-positive amounts keep their value.
        /// </summary>
        private static void WoodPostfix(Piece.Requirement __instance, ref int __result)
        {
            try
            {
                if (__instance == null || __result <= 0)
                {
                    return;
                }
                if (!IsPlainWood(__instance))
                {
                    return;
                }
                Player localPlayer = Player.m_localPlayer;
                if (localPlayer == null)
                {
                    return;
                }
                GameObject ghost = null;
                try
                {
                    if (s_ghost != null)
                    {
                        ghost = s_ghost(localPlayer);
                    }
                }
                catch (Exception e) { MagiaLog.Site("IngwazBuild.L206", e); ghost = null; }
                Piece piece = null;
                Vector3 where = localPlayer.transform.position;
                // The piece and the spot come from the active ghost first; without one, the
                // player's position is used.
                if (ghost != null && ghost.activeInHierarchy)
                {
                    piece = ghost.GetComponent<Piece>();
                    where = ghost.transform.position;
                }
                // If the ghost's piece is missing or uses other materials, the selected build
                // piece is used instead, while the spot stays at the ghost whenever one is active.
                if (piece == null || !OnlyPlainWood(piece))
                {
                    piece = SelectedPiece(localPlayer);
                    if (ghost == null || !ghost.activeInHierarchy)
                    {
                        where = localPlayer.transform.position;
                    }
                }
                // The game pays from the selected prefab's requirements, the ghost holds copies of
                // them; a crafting recipe's requirement is in neither and keeps its price.
                if (piece == null || !OnlyPlainWood(piece)
                    || !HasRequirement(piece, __instance) && !HasRequirement(localPlayer.GetSelectedPiece(), __instance))
                {
                    return;
                }
                // Example: for a piece needing 3 wood, FreeAt is asked for 3 units at the chosen
                // spot; if it finds no zone, the price stays 3.
                if (IngwazZone.FreeAt(where, Units(piece)) == null)
                {
                    return;
                }
                __result = 0;
            }
            catch (Exception e)
            {
                MagiaRuniczna.MagiaLog.Site("RuneOfIngwaz/IngwazBuild.WoodPostfix#1", e);
            }
        }

        /// <summary>
        /// True when req is found in the piece's resource array by Array.IndexOf; a null piece or
        /// array gives false.
        /// </summary>
        private static bool HasRequirement(Piece piece, Piece.Requirement req)
        {
            return piece != null && piece.m_resources != null && Array.IndexOf(piece.m_resources, req) >= 0;
        }

        /// <summary>
        /// Reads m_buildPieces and then its m_selectedPiece by reflection, accepts either a
        /// GameObject or a component on one, and returns that object's Piece. A missing field, a
        /// null value or a failure gives null.
        /// </summary>
        private static Piece SelectedPiece(Player player)
        {
            try
            {
                var buildField = typeof(Player).GetField("m_buildPieces",
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                object buildPieces = buildField != null ? buildField.GetValue(player) : null;
                if (buildPieces == null)
                {
                    return null;
                }
                var selectedField = buildPieces.GetType().GetField("m_selectedPiece",
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                object selected = selectedField != null ? selectedField.GetValue(buildPieces) : null;
                GameObject go = null;
                go = selected as GameObject;
                if (go == null)
                {
                    var comp = selected as Component;
                    if (comp != null)
                    {
                        go = comp.gameObject;
                    }
                }
                return go != null ? go.GetComponent<Piece>() : null;
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("IngwazBuild.L240", e); return null; }
        }

        /// <summary>
        /// Wood and stone both count. The item is matched first by its shared name token, then by
        /// its prefab object's name; a missing item or a failure gives false.
        /// </summary>
        internal static bool IsPlainWood(Piece.Requirement req)
        {
            try
            {
                ItemDrop drop = req?.m_resItem;
                if (drop == null)
                {
                    return false;
                }
                string name = drop.m_itemData?.m_shared?.m_name ?? "";
                if (name == "$item_wood" || name == "$item_stone")
                {
                    return true;
                }
                string prefab = drop.gameObject != null ? drop.gameObject.name : "";
                return prefab == "Wood" || prefab == "Stone";
            }
            catch (Exception e)
            {
                MagiaLog.Site("IngwazBuild.L254", e);
                return false;
            }
        }

        /// <summary>
        /// True only when at least one requirement has a positive amount and every such requirement
        /// is wood or stone. Null and zero-amount entries are skipped, so wood 5 with iron 0
        /// passes, wood 5 with iron 1 fails, and an empty list fails.
        /// </summary>
        internal static bool OnlyPlainWood(Piece piece)
        {
            if (piece?.m_resources == null || piece.m_resources.Length == 0)
            {
                return false;
            }
            bool any = false;
            for (int i = 0; i < piece.m_resources.Length; i++)
            {
                Piece.Requirement r = piece.m_resources[i];
                if (r == null || r.m_amount <= 0)
                {
                    continue;
                }
                any = true;
                if (!IsPlainWood(r))
                {
                    return false;
                }
            }
            return any;
        }
        #endregion

        /// <summary>
        /// Adds support only where the game found none: inside a supporting zone the piece counts
        /// as supported, and the zone records its instance id through NoteSupport.
        /// </summary>
        private static void SupportPostfix(WearNTear __instance, ref bool __result)
        {
            try
            {
                if (__result || __instance == null)
                {
                    return;
                }
                IngwazZone zone = IngwazZone.SupportingAt(__instance.transform.position);
                if (zone == null)
                {
                    return;
                }
                __result = true;
                zone.NoteSupport(__instance.GetInstanceID());
            }
            catch (Exception e)
            {
                MagiaLog.Site("RuneOfIngwaz/IngwazBuild.SupportPostfix#1", e);
            }
        }

        /// <summary>
        /// Halves the damage before the game applies it to a piece standing in a supporting zone,
        /// so 40 becomes 20; zero or negative damage is left alone.
        /// </summary>
        private static void DamagePrefix(WearNTear __instance, ref float damage)
        {
            try
            {
                if (__instance == null || damage <= 0f)
                {
                    return;
                }
                if (IngwazZone.SupportingAt(__instance.transform.position) == null)
                {
                    return;
                }
                damage = damage * 0.5f;
            }
            catch (Exception e)
            {
                MagiaLog.Site("RuneOfIngwaz/IngwazBuild.DamagePrefix#1", e);
            }
        }
    }
}

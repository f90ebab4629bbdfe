/*
 * Prefixes for fireplace, smelter, cooking station and fermenter interactions that act when the
 * local player has none of the needed item in the bag but a szafa near the station holds some. In
 * that case they call MagiaSzafaCraft to bring the item in before the game's code runs. Apply
 * patches six methods through One at priority 800. Each prefix gathers candidates, either the
 * station's fuel item or the input item of each conversion, and hands them to Bring or BringFirst.
 * Bring checks the szafa with MagiaSzafaCraft.CountNear and then calls
 * MagiaSzafaCraft.PrepareMaterials with a one-unit requirement. The prefixes return false,
 * blocking the interaction, only when PrepareMaterials fails.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaSzafaStations
    {
        /// <summary>
        /// Counts successful fetches; it grows only when the bag holds the item after
        /// PrepareMaterials.
        /// </summary>
        internal static int Brought;
        /// <summary>
        /// Reflection handle for the fermenter's GetStatus, looked up on first use and then reused.
        /// </summary>
        private static MethodInfo s_status;

        internal static void Apply(Harmony h)
        {
            // Adds up how many of the six patches went in, for the log line.
            int ok = 0;
            ok += One(h, typeof(Fireplace), "Interact", "FireplacePre");
            ok += One(h, typeof(Smelter), "OnAddFuel", "SmelterFuelPre");
            ok += One(h, typeof(Smelter), "OnAddOre", "SmelterOrePre");
            ok += One(h, typeof(CookingStation), "OnAddFuelSwitch", "CookFuelPre");
            ok += One(h, typeof(CookingStation), "OnAddFoodSwitch", "CookFoodPre");
            ok += One(h, typeof(Fermenter), "Interact", "FermenterPre");
            MagiaRunicznaPlugin.Log?.LogInfo("Szafa (0.40.826): urządzenia biorą z szafy – podpięte " + ok + " z 6 (ognisko, piec ×2, ruszt ×2, fermentator)");
        }

        private static int One(Harmony h, Type t, string name, string pre)
        {
            // Patches one method with the named prefix of this class at priority 800, which
            // Harmony runs ahead of prefixes at the default priority. Returns 1 on success.
            // Returns 0 with a warning when the method isn't found, or 0 with a log entry when
            // patching throws.
            try
            {
                var m = AccessTools.Method(t, name, null, null);
                if (m == null) { MagiaRunicznaPlugin.Log?.LogWarning("Szafa (0.40.826): brak " + t.Name + "." + name); return 0; }
                h.Patch(m, prefix: new HarmonyMethod(typeof(MagiaSzafaStations), pre) { priority = 800 });
                return 1;
            }
            catch (Exception e) { MagiaLog.Site("MagiaSzafaStations." + t.Name + "." + name, e); return 0; }
        }

        /// <summary>
        /// Fetch only when the bag has none and the szafa has some: (0,5) yes, (1,5) no, (0,0) no.
        /// </summary>
        internal static bool ShouldBring(int inBag, int inSzafa) { return inBag <= 0 && inSzafa > 0; }

        internal static bool SelfTest(out string d)
        {
            d = null;
            if (ShouldBring(0, 5) == false || ShouldBring(1, 5) == true || ShouldBring(0, 0) == true) { d = "ShouldBring"; return false; }
            return true;
        }

        internal static bool Bring(Humanoid user, ItemDrop drop, Vector3 at, out bool brought)
        {
            // The return value is the prefix's answer: true lets the original run and false blocks
            // it. Non-local players, a null drop, a disabled szafa, a bag that already holds the
            // item and an empty szafa all pass straight through. The szafa is searched by the
            // drop's GameObject name around the station position.
            brought = false;
            try
            {
                var p = user as Player;
                if (p == null || p != Player.m_localPlayer || drop == null || !MagiaSzafa.Enabled) return true;
                var inv = ((Humanoid)p).GetInventory();
                if (inv == null) return true;
                string pref = drop.gameObject.name;
                if (!ShouldBring(inv.CountItems(drop.m_itemData.m_shared.m_name, -1, true), MagiaSzafaCraft.CountNear(p, pref, at)))
                    return true;
                // A one-unit requirement for the drop with no per-level extra, in the form
                // PrepareMaterials takes.
                var reqs = new[] { new Piece.Requirement { m_resItem = drop, m_amount = 1, m_amountPerLevel = 0 } };
                string why;
                if (!MagiaSzafaCraft.PrepareMaterials(p, reqs, 0, 1, -1, at, out why))
                {
                    // On failure the reason, if there is one, is shown in the centre of the screen
                    // and the interaction is blocked.
                    if (!String.IsNullOrEmpty(why)) p.Message(MessageHud.MessageType.Center, why, 0);
                    return false;
                }
                // brought is decided by recounting the bag rather than by PrepareMaterials' return
                // value.
                brought = inv.CountItems(drop.m_itemData.m_shared.m_name, -1, true) > 0;
                if (brought) Brought++;
                return true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaSzafaStations.Bring", e); }
            return true;
        }

        /// <summary>Bring the first kind of these drops found in the szafa (lists cook/smelt recipes).</summary>
        internal static bool BringFirst(Humanoid user, IEnumerable<ItemDrop> drops, Vector3 at)
        {
            // If any candidate is already in the bag, nothing is fetched and the original runs.
            // Otherwise only the first candidate, in list order, that CountNear finds near the
            // station is passed to Bring. For example, with inputs A then B and only B in the
            // szafa, B is fetched.
            var p = user as Player;
            if (p == null || p != Player.m_localPlayer) return true;
            var inv = ((Humanoid)p).GetInventory();
            if (inv == null) return true;
            var list = new List<ItemDrop>();
            foreach (var d in drops)
            {
                if (d == null) continue;
                if (inv.CountItems(d.m_itemData.m_shared.m_name, -1, true) > 0) return true; // already in bag
                list.Add(d);
            }
            foreach (var d in list)
                if (MagiaSzafaCraft.CountNear(p, d.gameObject.name, at) > 0)
                {
                    bool b; return Bring(user, d, at, out b);
                }
            return true;
        }

        /// <summary>
        /// Always tries the fireplace's fuel item; unlike the smelter and cooking prefixes, there
        /// is no item argument to check.
        /// </summary>
        private static bool FireplacePre(Fireplace __instance, Humanoid user) { bool b; return __instance == null ? true : Bring(user, __instance.m_fuelItem, __instance.transform.position, out b); }

        private static bool SmelterFuelPre(Smelter __instance, Humanoid user, ItemDrop.ItemData item)
        {
            // A non-null item goes straight to the original; only calls without an item try to
            // fetch fuel.
            if (__instance == null || item != null) return true;
            bool b; return Bring(user, __instance.m_fuelItem, __instance.transform.position, out b);
        }
        private static bool SmelterOrePre(Smelter __instance, Humanoid user, ItemDrop.ItemData item)
        {
            // Candidates are the input items of every non-null conversion, in order, handed to
            // BringFirst.
            if (__instance == null || item != null || __instance.m_conversion == null) return true;
            var l = new List<ItemDrop>();
            foreach (var c in __instance.m_conversion) if (c != null) l.Add(c.m_from);
            return BringFirst(user, l, __instance.transform.position);
        }

        private static bool CookFuelPre(CookingStation __instance, Humanoid user, ItemDrop.ItemData item)
        {
            // Same rule as the smelter fuel prefix: only calls without an item fetch the station's
            // fuel.
            if (__instance == null || item != null) return true;
            bool b; return Bring(user, __instance.m_fuelItem, __instance.transform.position, out b);
        }
        private static bool CookFoodPre(CookingStation __instance, Humanoid user, ItemDrop.ItemData item)
        {
            // Same as the smelter ore prefix, using the cooking conversions' inputs.
            if (__instance == null || item != null || __instance.m_conversion == null) return true;
            var l = new List<ItemDrop>();
            foreach (var c in __instance.m_conversion) if (c != null) l.Add(c.m_from);
            return BringFirst(user, l, __instance.transform.position);
        }

        private static bool FermenterPre(Fermenter __instance, Humanoid user, bool hold)
        {
            // Skips hold interactions and fetches only when the status, read by reflection, prints
            // as Empty, so a fermenter that is working or done is left to the game. If GetStatus
            // can't be found, the check is skipped and fetching goes ahead; if it throws, the
            // original runs.
            if (__instance == null || hold || __instance.m_conversion == null) return true;
            try
            {
                if (s_status == null) s_status = AccessTools.Method(typeof(Fermenter), "GetStatus", null, null);
                if (s_status != null && s_status.Invoke(__instance, null).ToString() != "Empty") return true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaSzafaStations.FermStatus", e); return true; }
            var l = new List<ItemDrop>();
            foreach (var c in __instance.m_conversion) if (c != null) l.Add(c.m_from);
            return BringFirst(user, l, __instance.transform.position);
        }
    }
}

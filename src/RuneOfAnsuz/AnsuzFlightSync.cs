/*
 * Lands the raven flight and blocks the inventory during flight by hooking the game's Player and
 * InventoryGui methods with Harmony. TryApply must be called once with a Harmony instance; it
 * looks up each target by name, patches only the targets it finds, and turns any patching
 * exception into a warning. The hooks keep no state of their own and work through the player's
 * AnsuzFlight component and the FlyingHash bool in the player's ZDO. Most hook bodies catch their
 * own exceptions and log them through MagiaLog.Site, so a failure does not reach the game's
 * method.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfAnsuz
{
    /// <summary>
    /// Bezpieczniki lotu kruka: lądowanie przy spawnie, śmierci i teleporcie
    /// oraz blokada ekwipunku w locie.
    /// </summary>
    internal static class AnsuzFlightSync
    {
        /// <summary>
        /// Key of the flying flag in the player's ZDO, read and cleared in OnSpawned.
        /// </summary>
        private const int FlyingHash = -184720331;

        public static void TryApply(Harmony harmony)
        {
            try
            {
                var mA = AccessTools.Method(typeof(Player), "Awake");
                // Awake and OnSpawned are postfixes, so they run after the game's own code for
                // those methods.
                if (mA != null) harmony.Patch(mA, postfix: new HarmonyMethod(typeof(AnsuzFlightSync), nameof(PlayerAwake)));
                var mS = AccessTools.Method(typeof(Player), "OnSpawned");
                if (mS != null) harmony.Patch(mS, postfix: new HarmonyMethod(typeof(AnsuzFlightSync), nameof(OnSpawned)));
                var mD = AccessTools.Method(typeof(Player), "OnDeath");
                // The second positional argument of Patch is the prefix, so landing is requested
                // before the game's death handling runs.
                if (mD != null) harmony.Patch(mD, new HarmonyMethod(typeof(AnsuzFlightSync), nameof(OnDeath)));
                var mIg = AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.Show));
                // Prefix on Show: BlockInventory's bool result decides whether the original Show
                // runs.
                if (mIg != null) harmony.Patch(mIg, new HarmonyMethod(typeof(AnsuzFlightSync), nameof(BlockInventory)));
                var mT = AccessTools.Method(typeof(Player), "TeleportTo");
                // Also a prefix, so flight ends before the player is moved.
                if (mT != null) harmony.Patch(mT, new HarmonyMethod(typeof(AnsuzFlightSync), nameof(OnTeleport)));
                MagiaLog.Once(RuneOfAnsuzPlugin.Log, "ansuz.sync.patch", "Ansuz FlightSync patches OK (no damage-abort)", LogLevel.Info);
            }
            catch (Exception e) { RuneOfAnsuzPlugin.Log.LogWarning("Ansuz FlightSync: " + e.Message); }
        }

        private static void PlayerAwake(Player __instance)
        {
            try
            {
                if (__instance) AnsuzFlight.Ensure(__instance);
            }
            catch (Exception e) { MagiaLog.Site("AnsuzFlightSync.PlayerAwake#1", e); }
        }
        private static void OnSpawned(Player __instance, bool spawnValkyrie)
        {
            try
            {
                if (!__instance) return;
                var fl = AnsuzFlight.Ensure(__instance);
                var nv = __instance.GetComponent<ZNetView>();
                var zdo = nv && nv.IsValid() ? nv.GetZDO() : null;
                // Only the ZDO owner may write the flag, and a flag still set at spawn is left
                // over from a flight that did not end properly.
                if (zdo != null && zdo.IsOwner() && zdo.GetBool(FlyingHash))
                {
                    zdo.Set(FlyingHash, false);
                    MagiaLog.Once(RuneOfAnsuzPlugin.Log, "ansuz.stale.clear", "Ansuz: wyczyszczono stary flag lotu przy spawnie", LogLevel.Info);
                }
                // The cooldown migration and the landing request apply only to the locally
                // controlled player.
                if (__instance == Player.m_localPlayer)
                {
                    try { AnsuzCooldown.MigrateClearOnce(__instance); } catch (Exception e) { MagiaLog.Site("AnsuzFlightSync.OnSpawned#1", e); }
                    if (fl && fl.IsFlying) fl.RequestLand(false, "spawn");
                }
            }
            catch (Exception e) { MagiaLog.Site("AnsuzFlightSync.OnSpawned#2", e); }
        }
        private static void OnDeath(Player __instance)
        {
            try
            {
                if (!__instance) return;
                var fl = __instance.GetComponent<AnsuzFlight>();
                if (fl && fl.IsFlying) fl.RequestLand(false, "death");
            }
            catch (Exception e) { MagiaLog.Site("AnsuzFlightSync.OnDeath#1", e); }
        }
        private static bool BlockInventory(InventoryGui __instance)
        {
            // Returning true lets Harmony run the original Show.
            if (!AnsuzFlight.LocalFlying) return true;
            try
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Kruk nie otworzy ekwipunku");
            }
            catch (Exception e) { MagiaLog.Site("AnsuzFlightSync.BlockInventory#1", e); }
            // Returning false makes Harmony skip InventoryGui.Show, so the inventory stays closed.
            return false;
        }
        private static void OnTeleport(Player __instance)
        {
            try
            {
                if (!__instance) return;
                var fl = __instance.GetComponent<AnsuzFlight>();
                if (fl && fl.IsFlying) fl.RequestLand(false, "teleport");
            }
            catch (Exception e) { MagiaLog.Site("AnsuzFlightSync.OnTeleport#1", e); }
        }
    }
}

/*
 * Stops the local player from placing any build piece where ShelterZone reports a build block,
 * unless the setting turns this off. TryApply binds accessors to the player's placement ghost and
 * status fields. It then adds a prefix that cancels placement and a postfix that marks the ghost
 * as a no-build zone after each ghost update. Both patches check the ghost's position through
 * IsBlockedAt, and a blocked position shows a HUD hint. A cancelled placement also sends a
 * throttled message, and exceptions are logged so the game's own behaviour continues.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RuneOfShelter;

/// <summary>
/// Gdy włączone budowanie dopiero od Lv.4: w Schronieniu L1–L3 nie można stawiać *żadnej* budowli.
/// Blokuje TryPlacePiece i oznacza ducha budowli jako niedozwolonego.
/// </summary>
internal static class BuildBlockPatch
{
    /// <summary>
    /// Bound in TryApply before either patch is registered, so both patches can read the ghost and
    /// write the placement status.
    /// </summary>
    private static AccessTools.FieldRef<Player, GameObject> s_ghost;
    private static AccessTools.FieldRef<Player, Player.PlacementStatus> s_status;

    public static void TryApply(Harmony harmony)
    {
        try
        {
            s_ghost = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
            s_status = AccessTools.FieldRefAccess<Player, Player.PlacementStatus>("m_placementStatus");

            MethodInfo tryPlace = AccessTools.Method(
                typeof(Player), "TryPlacePiece", new[] { typeof(Piece) });
            // Each patch is applied only if its overload is found. A missing one is skipped
            // without a warning, and the success message is still logged.
            if (tryPlace != null)
                harmony.Patch(tryPlace,
                    prefix: new HarmonyMethod(typeof(BuildBlockPatch), nameof(TryPlacePrefix)));

            MethodInfo updGhost = AccessTools.Method(
                typeof(Player), "UpdatePlacementGhost", new[] { typeof(bool) });
            if (updGhost != null)
                harmony.Patch(updGhost,
                    postfix: new HarmonyMethod(typeof(BuildBlockPatch), nameof(GhostPostfix)));

            RuneOfShelterPlugin.Log.LogInfo(
                "Blokada budowania w Schronieniu L1–L3: aktywna");
        }
        catch (System.Exception ex)
        {
            RuneOfShelterPlugin.Log.LogWarning(
                "BuildBlockPatch: " + ex.Message);
        }
    }

    /// <summary>
    /// A missing config entry counts as enabled, so blocking is on unless the setting exists and is
    /// false.
    /// </summary>
    private static bool Enabled =>
        RuneOfShelterPlugin.BuildOnlyAtLevel4 == null ||
        RuneOfShelterPlugin.BuildOnlyAtLevel4.Value;

    private static bool IsBlockedAt(Vector3 pos, out int level)
    {
        // Assigned before the early return so the out parameter is always set. A non-null result
        // from FindBuildBlockAt means the position is blocked.
        level = 0;
        if (!Enabled) return false;
        return ShelterZone.FindBuildBlockAt(pos, out level) != null;
    }

    private static void ShowHint()
    {
        try
        {
            MagiaRuniczna.MagiaHintHud.Set(HintId,
                "<color=#FFD36B>W tym Schronieniu nie można budować</color>",
                5f);
            MagiaRuniczna.MagiaHintHud.Tick();
        }
        catch (System.Exception ex) { MagiaRuniczna.MagiaLog.Site("BuildBlockPatch.ShowHint#1", ex); }
    }

    private static void ClearHint()
    {
        try { MagiaRuniczna.MagiaHintHud.Clear(HintId); }
        catch (System.Exception ex) { MagiaRuniczna.MagiaLog.Site("BuildBlockPatch.ClearHint#1", ex); }
    }

    private const string HintId = "shelter.build";
    private const string HintText =
        "<color=#FFD36B>W tym Schronieniu nie można budować</color>";

    /// <summary>
    /// Starting far in the past lets the first call pass the cooldown, since Time.time minus -999
    /// is at least 999.
    /// </summary>
    private static float s_lastMsg = -999f;
    private static void NotifyToast()
    {
        // Rate limit example: a call at 10.0 s shows the message, one at 11.0 s is dropped, and
        // one at 12.6 s shows it again.
        if (Time.time - s_lastMsg < 2.5f) return;
        s_lastMsg = Time.time;
        try
        {
            Player.m_localPlayer?.Message(
                MessageHud.MessageType.TopLeft,
                "Budowanie w Schronieniu dopiero od poziomu 4");
        }
        catch (System.Exception ex) { MagiaRuniczna.MagiaLog.Site("BuildBlockPatch.NotifyToast#1", ex); }
    }

    /// <summary>Blokuje umieszczenie w Schronieniu L1–L3.</summary>
    private static bool TryPlacePrefix(Player __instance, ref bool __result)
    {
        // Any exception reaches the outer catch, which returns true, so an error lets the
        // placement go ahead.
        try
        {
            if (__instance == null || __instance != Player.m_localPlayer) return true;   // tylko gracz lokalny
            if (!Enabled) return true;

            GameObject ghost = null;
            try { ghost = s_ghost(__instance); }
            catch (System.Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfShelter/BuildBlockPatch.TryPlacePrefix#1", ex); }
            // With no active ghost there is nothing to check, so the game's own placement runs.
            if (ghost == null || !ghost.activeInHierarchy) return true;

            if (!IsBlockedAt(ghost.transform.position, out _)) return true;

            ShowHint();
            NotifyToast();
            // Returning false skips the original method, and __result false reports that nothing
            // was placed.
            __result = false;
            return false;   // nie stawiaj
        }
        catch (System.Exception ex) { MagiaRuniczna.MagiaLog.Site("BuildBlockPatch.L86", ex); return true; }
    }

    /// <summary>Oznacza ducha jako niedozwolonego, gdy pozycja zablokowana.</summary>
    private static void GhostPostfix(Player __instance)
    {
        try
        {
            if (__instance == null || __instance != Player.m_localPlayer) return;
            if (!Enabled) return;

            GameObject ghost = null;
            try { ghost = s_ghost(__instance); }
            catch (System.Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfShelter/BuildBlockPatch.GhostPostfix#1", ex); }
            if (ghost == null || !ghost.activeInHierarchy) return;

            // Clearing here removes the hint once the ghost moves out of the blocked area.
            if (!IsBlockedAt(ghost.transform.position, out _))
            {
                ClearHint();
                return;
            }

            // This runs after the game has set its own status, so it overrides it and the ghost is
            // shown as not allowed.
            try { s_status(__instance) = Player.PlacementStatus.NoBuildZone; }
            catch (System.Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfShelter/BuildBlockPatch.GhostPostfix#2", ex); }
            ShowHint();
        }
        catch (System.Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfShelter/BuildBlockPatch.GhostPostfix#3", ex); }
    }
}

/*
 * Per-frame driver for the Magic Book. While the book feature is enabled, Update ticks recipe
 * policy, saved book state, HUD charges and the circle RPC, then throttles held-visual sync to
 * every 0.12 s and an inventory sweep to every 2.5 s of real time. It tracks the local player's ID
 * in static fields so that a new or changed player launches a migration coroutine once, which
 * retries until it migrates runes and ensures the book exists. Each subsystem call has its own
 * try/catch, so one failing call does not skip the steps after it.
 */
using System;
using System.Collections;
using BepInEx.Logging;
using UnityEngine;

namespace MagiaRuniczna;

/// <summary>Runtime heartbeat for the Magic Book.</summary>
public class MagiaBookDriver : MonoBehaviour
{
    /// <summary>
    /// Static, so shared by all driver instances. Set once the migration coroutine is launched for
    /// the current player ID, and cleared when the player disappears or changes.
    /// </summary>
    private static bool s_migStarted;
    private static long s_migPid = -1;
    private Coroutine _migCo;
    private float _nextVisual;
    private float _nextSweep;

    private void Update()
    {
        try
        {
            if (!MagiaBookItem.IsEnabled) return;
            try { MagiaBookRecipes.TickPolicy(); } catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaBookRecipes.Update#1", e); }
            MagiaBookState.Tick();
            Player p = Player.m_localPlayer;
            try { MagiaCharges.TickHud(p); } catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaBookRecipes.Update#2", e); }
            try { MagiaMyCircles.EnsureRpc(); } catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaBookRecipes.Update#3", e); }
            // With no local player, clearing both fields makes the next spawned player start a
            // fresh migration.
            if (p == null)
            {
                s_migStarted = false;
                s_migPid = -1;
                return;
            }

            // If GetPlayerID throws, the ID stays 0. That still differs from the reset value -1,
            // so it triggers one restart.
            long curPid = 0;
            try { curPid = p.GetPlayerID(); }
            catch (Exception ex) { MagiaLog.Site("MagiaRuniczna/MagiaBookRecipes.Update#4", ex); }
            if (curPid != s_migPid)
            {
                s_migPid = curPid;
                s_migStarted = false;
                // A coroutine still waiting for the previous player is stopped here, and a fresh
                // one starts below for the new ID.
                if (_migCo != null)
                {
                    try { StopCoroutine(_migCo); }
                    catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaBookRecipes.Update#5", e); }
                    _migCo = null;
                }
            }

            // Unscaled time keeps these throttles independent of Time.timeScale.
            if (Time.unscaledTime >= _nextVisual)
            {
                _nextVisual = Time.unscaledTime + 0.12f;
                try { MagiaBookAccess.SyncBookQuality(p); }
                catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaBookRecipes.Update#6", e); }
                try { MagiaBookExtras.SyncHeldVisual(p); }
                catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaBookRecipes.Update#7", e); }
            }

            try { MagiaBookExtras.TickInput(); }
            catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaBookRecipes.Update#8", e); }

            if (Time.unscaledTime >= _nextSweep)
            {
                _nextSweep = Time.unscaledTime + 2.5f;
                try
                {
                    // While InvGuard is nonzero the sweep is skipped, not queued; the next try
                    // comes 2.5 s later.
                    if (MagiaBookInventory.InvGuard == 0)
                    {
                        MagiaBookInventory.SweepStandaloneRunes(p, true);
                        MagiaBookInventory.ApplyTestMode(p);
                        MagiaBookInventory.EnsureBook(p);
                    }
                }
                catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaBookRecipes.Update#9", e); }
            }

            if (!s_migStarted)
            {
                s_migStarted = true;
                _migCo = StartCoroutine(MigrateAfterSpawn());
            }
        }
        catch (Exception e)
        {
            MagiaLog.Once(MagiaRunicznaPlugin.Log, "book.driver", "BookDriver: " + e.Message, LogLevel.Warning);
        }
    }

    /// <summary>
    /// After UI/hotbar settle: migrates the player's runes and ensures the Book, with bounded retries.
    /// </summary>
    private IEnumerator MigrateAfterSpawn()
    {
        // Up to 8 attempts. Attempt n waits 8 frames plus 0.4 + 0.25·n real seconds: 0.4 s for the
        // first and 2.15 s for the eighth, about 10.2 s plus 64 frames in all.
        for (int attempt = 0; attempt < 8; attempt++)
        {
            for (int i = 0; i < 8; i++) yield return null;
            yield return new WaitForSecondsRealtime(0.4f + attempt * 0.25f);
            Player p = Player.m_localPlayer;
            if (p == null) yield break;
            // An attempt that meets a nonzero InvGuard is used up without doing any work.
            if (MagiaBookInventory.InvGuard > 0) continue;
            // The try holds no yield, because C# forbids yield return inside a try that has a
            // catch. Success ends the coroutine, and an exception falls through to the next
            // attempt.
            try
            {
                MagiaBookInventory.MigratePlayer(p);
                MagiaBookInventory.ApplyTestMode(p);
                MagiaBookInventory.EnsureBook(p);
                MagiaRunicznaPlugin.Log.LogInfo(
                    "Księga spawn-pass #" + (attempt + 1) +
                    " test=" + MagiaBookItem.IsTestMode +
                    " migrated=" + MagiaBookInventory.IsMigrationDone(p));
                yield break;
            }
            catch (Exception e)
            {
                MagiaLog.Once(MagiaRunicznaPlugin.Log, "book.migrate.co", "MigrateAfterSpawn: " + e.Message, LogLevel.Warning);
            }
        }
        // After this warning s_migStarted stays true, so no further pass runs until the player ID
        // changes or the player goes null.
        MagiaRunicznaPlugin.Log.LogWarning("Księga: spawn migrate/sweep nie dokończone po 8 próbach");
    }
}

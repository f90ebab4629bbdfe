/*
 * Attaches a DanceMinion component to non-player characters whose ZDO carries the summon markers,
 * so summons created elsewhere or loaded later get the same behaviour. Two paths lead to
 * TryAttach. One is a postfix on ZNetView.Awake for new network objects. The other is TickScan,
 * called every frame by MinionSyncDriver.Update but doing work only every 0.75 s, which retries
 * all living non-player characters. TryAttach returns early when the component exists, so the two
 * paths do not add a second one.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace RuneOfDanceMacabre
{
    /// <summary>
    /// Dołącza komponent DanceMinion do postaci, których ZDO jest oznaczone jako przywołanie:
    /// po Awake ZNetView oraz w okresowym skanie wszystkich postaci.
    /// </summary>
    internal static class MinionSync
    {
        /// <summary>
        /// Next scan time on the unscaled clock, so time-scale changes do not slow or stop
        /// scanning.
        /// </summary>
        private static float s_nextScan;
        private const float ScanInterval = 0.75f;

        public static void TryApply(Harmony harmony)
        {
            try
            {
                var awake = AccessTools.Method(typeof(ZNetView), "Awake");
                if (awake != null)
                {
                    harmony.Patch(awake,
                        postfix: new HarmonyMethod(typeof(MinionSync), nameof(PostfixZNetViewAwake)));
                }
                RuneOfDanceMacabrePlugin.Log.LogInfo("Sync przywołań Dance Macabre (ZDO → DanceMinion) aktywny.");
            }
            catch (Exception e)
            {
                RuneOfDanceMacabrePlugin.Log.LogWarning("Patch sync przywołań pominięty: " + e.Message);
            }
        }

        private static void PostfixZNetViewAwake(ZNetView __instance)
        {
            if (__instance == null) { return; }
            try
            {
                TryAttach(__instance.gameObject);
            }
            catch (Exception e)
            {
                RuneOfDanceMacabrePlugin.Log.LogWarning("Attach DanceMinion (Awake) nieudany: " + e.Message);
            }
        }

        /// <summary>Wołane z MinionSyncDriver.Update.</summary>
        public static void TickScan()
        {
            if (Time.unscaledTime < s_nextScan) { return; }
            // The next scan time is pushed forward before the network checks, so while ZNet or
            // ZNetScene is missing it still waits a full interval before trying again.
            s_nextScan = Time.unscaledTime + ScanInterval;
            if (ZNet.instance == null || ZNetScene.instance == null) { return; }
            try
            {
                var all = Character.GetAllCharacters();
                if (all == null) { return; }
                for (int i = 0; i < all.Count; i++)
                {
                    Character c = all[i];
                    // Nulls, players and dead characters are skipped; characters that already have
                    // the component return early inside TryAttach.
                    if (c == null || c.IsPlayer() || c.IsDead()) { continue; }
                    TryAttach(c.gameObject);
                }
            }
            catch (Exception e)
            {
                RuneOfDanceMacabrePlugin.Log.LogWarning("Scan DanceMinion: " + e.Message);
            }
        }

        public static bool IsMarked(ZDO zdo)
        {
            // All three markers must be present: the rdm_minion flag, a non-zero rdm_owner_pid and
            // a positive rdm_expire_ms. Missing keys read as the given defaults and fail.
            if (zdo == null) { return false; }
            if (!zdo.GetBool("rdm_minion", false)) { return false; }
            if (zdo.GetLong("rdm_owner_pid", 0L) == 0L) { return false; }
            if (zdo.GetLong("rdm_expire_ms", 0L) <= 0L) { return false; }
            return true;
        }

        public static bool TryAttach(GameObject go)
        {
            if (go == null) { return false; }
            // Returns true when a DanceMinion is already present, so repeat calls from Awake and
            // the scan add nothing.
            if (go.GetComponent<DanceMinion>() != null) { return true; }
            ZNetView view = go.GetComponent<ZNetView>();
            // An object rejected here or by the checks below is not remembered, and TickScan
            // reconsiders every living non-player character on later passes.
            if (view == null || !view.IsValid()) { return false; }
            Character ch = go.GetComponent<Character>();
            if (ch == null || ch.IsPlayer()) { return false; }
            if (!IsMarked(view.GetZDO())) { return false; }

            DanceMinion minion = go.AddComponent<DanceMinion>();
            // InitFromZdo fills the new component from the same ZDO before the log line reads Kind
            // and OwnerPid.
            minion.InitFromZdo();
            RuneOfDanceMacabrePlugin.Log.LogInfo(
                $"DanceMinion dołączony (peer/late): {SummonTypes.DisplayName(minion.Kind)} owner={minion.OwnerPid}");
            return true;
        }
    }

    /// <summary>Driver okresowego skanu przywołań.</summary>
    internal class MinionSyncDriver : MonoBehaviour
    {
        private void Update()
        {
            try
            {
                // Any exception escaping TickScan is caught here and passed to MagiaLog.Throttled
                // under the key dance.minionsync at warning level.
                MinionSync.TickScan();
            }
            catch (Exception e)
            {
                MagiaRuniczna.MagiaLog.Throttled(
                    RuneOfDanceMacabrePlugin.Log, "dance.minionsync",
                    "MinionSyncDriver: " + e.Message,
                    30f, BepInEx.Logging.LogLevel.Warning);
            }
        }
    }
}

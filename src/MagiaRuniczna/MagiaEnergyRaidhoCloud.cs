/*
 * Charges MagiaEnergy for keeping the Raidho cloud aloft in two parts. The first is a burden under
 * Id that grows while the player moves. The second is a time-based load of stacks that s_load adds
 * during flight, each expiring after its lifetime. The long Hold overload is the per-tick path: it
 * syncs the owning player, refreshes the height multiplier, runs the short Hold, checks for
 * overload and adds stacks. The stack load is held under its own key "raidho:chmura-czas", saved
 * into the player's custom data as v2 text with v1 migrated, and trimmed by TickLoad and the sleep
 * helpers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using RuneOfEihwaz;
using UnityEngine;

namespace MagiaRuniczna
{
    // 0.40.622 — chmura przepływu Raidho; moduł jawnie zlicza koszt w czasie lotu, nie tylko przy starcie.
    internal static class MagiaEnergyRaidhoCloud
    {
        internal const string Id = "raidho:chmura";
        /// <summary>
        /// Holds the timed stacks, their summed Rate and the step accumulator Acc. It survives
        /// Release and is cleared only by ResetMemory or a failed read.
        /// </summary>
        private static readonly MagiaRaidho926Rules.FlightLoad s_load =
            new MagiaRaidho926Rules.FlightLoad();
        /// <summary>
        /// These defaults match the fallbacks passed to Clean in the long Hold, which overwrites
        /// them on every tick.
        /// </summary>
        private static float s_stepSec = 15f;
        private static float s_stepYps = 1f;
        private static float s_lifeSec = 180f;
        /// <summary>
        /// -1 means the load has never been applied. If stacks exist, TickLoad's first call then
        /// applies them even when the rates would compare equal.
        /// </summary>
        private static float s_loadRate = -1f;
        /// <summary>
        /// Tracks how long the burden has stayed above the player's flow, so that OverloadEnds can
        /// end the flight after the grace time.
        /// </summary>
        private static readonly MagiaBifrostAudit926Rules.OverWatch s_over =
            new MagiaBifrostAudit926Rules.OverWatch();

        internal static bool Flow => MagiaEnergy.FlowOn;

        // Mnożnik kosztu zależny od wysokości nad gruntem albo poziomem wody.
        private static void UpdateHeight()
        {
            try
            {
                Player p = Player.m_localPlayer;
                if (p == null) { HeightMul = 1f; return; }
                Vector3 pos = p.transform.position;
                // Height is measured from the higher of terrain and water level. With no
                // ZoneSystem, -10000 lets terrain win. Example: y 35, terrain 10, water 30 gives
                // height 5. With no player or on any error, the multiplier falls back to 1.
                float ground = Mathf.Max(MagiaWaterPlate.GroundAt(pos),
                    ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -10000f);
                // Efekt wytrzymałości usuwa karę wysokości krągu.
                HeightMul = EnduranceEffects.PlayerHasBuff(p)
                    ? 1f
                    : RaidhoCloudRules.HeightMul(pos.y - ground);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaEnergyRaidhoCloud.Height", ex); HeightMul = 1f; }
        }
        /// <summary>
        /// 1 means no height surcharge. UpdateHeight writes it, and the short Hold, the stack step
        /// size, the message and LoadHint all read it.
        /// </summary>
        internal static float HeightMul = 1f;
        internal static float Grow => s_grow;

        /// <summary>
        /// Resets growth and marks the cloud held before charging the base hover burden. If
        /// BurdenHold returns true for that burden, the cloud is released again and the start
        /// reports false.
        /// </summary>
        internal static bool Start(float hoverYps)
        {
            hoverYps = RaidhoCloudRules.Setting(hoverYps, 1f, 0f, 20f);
            if (!RaidhoCloudRules.CanStartCloud(MagiaEnergy.FlowFree, hoverYps)) return false;
            s_grow = 0f;
            s_held = true;
            float burden = RaidhoCloudRules.FlightBurden(false, 0f, hoverYps);
            if (burden > 0f && MagiaEnergy.BurdenHold(Id, burden)) { Release(); return false; }
            return true;
        }


        // Jeden tick krągu: trzyma obciążenie i narastający koszt ruchu.
        internal static bool Hold(bool moving, bool shift, float dt, float hoverYps,
            float perMin, float shiftPerMin)
        {
            hoverYps = RaidhoCloudRules.Setting(hoverYps, 1f, 0f, 20f);
            perMin = RaidhoCloudRules.Setting(perMin, 1f, 0f, 20f);
            shiftPerMin = RaidhoCloudRules.Setting(shiftPerMin, 1.5f, 0f, 20f);
            // The first tick after an unheld state only starts the cloud and charges no movement
            // growth.
            if (!s_held) return Start(hoverYps);
            if (moving)
                s_grow = RaidhoCloudRules.GrowLoad(s_grow, dt, shift, perMin, shiftPerMin);
            float burden = RaidhoCloudRules.FlightBurden(moving, s_grow, hoverYps) * HeightMul;
            // A zero burden drops the burden entry, but the cloud stays held and the tick
            // succeeds.
            if (burden <= 0f) { MagiaEnergy.BurdenRelease(Id); return true; }
            if (MagiaEnergy.BurdenHold(Id, burden)) { Release(); return false; }
            return true;
        }

        internal static bool Hold(bool moving, bool shift, float dt, float hoverYps,
            float perMin, float shiftPerMin, float stepSec, float stepYps, float lifeSec)
        {
            // The settings are cleaned on every tick, so config changes take effect mid-flight.
            s_stepSec = MagiaRaidho926Rules.Clean(stepSec, 15f, 1f, 3600f);
            s_stepYps = MagiaBifrostAudit926Rules.EffectiveStepYps(stepYps);
            s_lifeSec = MagiaRaidho926Rules.Clean(lifeSec, 180f, 1f, 86400f);
            // Must run before the short Hold so stacks from a previous owner are never charged to
            // the current player.
            SyncOwner(); // 928a — inny gracz/studnia/bezchmurze: nie ciągniemy poprzedniego .Load właściciela.
            UpdateHeight(); // przed Expire, Fly i kosztem: te same metry co obciążenie 924a.
            bool ok = Hold(moving, shift, dt, hoverYps, perMin, shiftPerMin);
            // A failed or unheld tick resets the over-watch, so the grace timer starts fresh on
            // the next flight.
            if (!ok || !s_held) { s_over.Reset(); return ok; }
            float now = Time.time;
            if (OverloadEnds(now)) { Release(); return false; }
            // Fly returns how many steps completed this tick. Each step's Y/s is scaled by the
            // current height multiplier.
            int added = s_load.Fly(now, dt, s_stepSec, s_stepYps * HeightMul, s_lifeSec);
            // SaveToPlayer sets the next save two seconds ahead, so saves from this line happen at
            // most every two seconds.
            if (now >= s_saveAt) SaveToPlayer();
            if (added > 0)
            {
                ApplyLoad();
                try
                {
                    Player lp = Player.m_localPlayer;
                    if (lp != null)
                        lp.Message(MessageHud.MessageType.TopLeft,
                            MagiaRaidho926Rules.AddedMessage(MagiaLang.En,
                                added * s_stepYps * HeightMul, s_load.Rate, s_lifeSec));
                    MagiaRunicznaPlugin.Log?.LogInfo("RaidhoCloud.Load +"
                        + (added * s_stepYps).ToString("0.##", CultureInfo.InvariantCulture)
                        + " Y/s total=" + s_load.Rate.ToString("0.##", CultureInfo.InvariantCulture)
                        + " stacks=" + s_load.Stacks.Count
                        + " life=" + s_lifeSec.ToString("0", CultureInfo.InvariantCulture)
                        + "s");
                }
                catch (Exception exMsg) { MagiaLog.Site("MagiaEnergyRaidhoCloud.Hold#926", exMsg); }
            }
            return true;
        }

        internal static float LoadYps => s_load.Rate;

        /// <summary>
        /// Empty only when neither a step size nor a current load is positive. toStep is the
        /// seconds left until the next stack, the step length minus the accumulated flight time.
        /// </summary>
        internal static string LoadHint()
        {
            if (!(s_stepYps > 0f) && !(s_load.Rate > 0f)) return "";
            float now = Time.time;
            float toStep = s_stepSec - s_load.Acc;
            // The 1.001 threshold hides a "+0%" note. A multiplier of 1.25 shows "+25%".
            string foot = HeightMul > 1.001f
                ? "  •  wysoko: koszt +" + Mathf.RoundToInt((HeightMul - 1f) * 100f) + "%"
                : "";
            return MagiaRaidho926Rules.HintSuffix(MagiaLang.En,
                s_load.Rate, toStep, s_load.NextExpireIn(now)) + foot;
        }

        /// <summary>
        /// s_held marks an active cloud. s_grow is the movement growth. s_owner is the player whose
        /// stacks s_load holds. s_saveAt is the next save time. s_savedText is the last v2 text
        /// written, used to skip identical writes.
        /// </summary>
        private static bool s_held;
        private static float s_grow;
        private static Player s_owner;
        private static float s_saveAt;
        private static string s_savedText;

        /// <summary>
        /// Drops the stacks and the time-based energy hold but leaves s_held and the Id burden
        /// alone. Those belong to the flight, not the remembered load.
        /// </summary>
        private static void ResetMemory(string why)
        {
            s_load.Clear();
            s_over.Reset();
            s_savedText = null;
            s_loadRate = 0f;
            MagiaEnergy.Release("raidho:chmura-czas");
            MagiaRunicznaPlugin.Log?.LogInfo("RaidhoCloud.Load reset pamięci: " + why);
        }

        private static void SyncOwner()
        {
            Player p = Player.m_localPlayer;
            // Classified from three flags: whether a local player exists, whether it is the same
            // object as s_owner, and whether an owner was set.
            MagiaBifrostAudit926Rules.OwnerChange o = MagiaBifrostAudit926Rules.Owner(
                p != null, ReferenceEquals(p, s_owner), s_owner != null);
            if (o == MagiaBifrostAudit926Rules.OwnerChange.Same) return;
            if (o == MagiaBifrostAudit926Rules.OwnerChange.Logout)
            { s_owner = null; ResetMemory("brak lokalnego gracza (wylogowanie/śmierć)"); return; }
            ResetMemory("nowy lokalny gracz");
            s_owner = p;
            s_savedText = null;
            int added = 0;
            try
            {
                string v2 = null;
                string v1 = null;
                if (p.m_customData != null)
                {
                    // Both keys are read so MagiaRaidho939Rules.Load can prefer v2 and still
                    // migrate old v1 text, using the world id and world time.
                    p.m_customData.TryGetValue("MagiaRuniczna.RaidhoChmuraCzas.v2", out v2);
                    p.m_customData.TryGetValue("MagiaRuniczna.RaidhoChmuraCzas.v1", out v1);
                }
                bool migrated;
                added = MagiaRaidho939Rules.Load(v2, v1, s_load, Time.time,
                    WorldId(), WorldNow(), out migrated);
                // After a migration, s_savedText is left null so the next save writes v2 even if
                // it matches the text that was read.
                s_savedText = migrated ? null : v2;
                if (migrated)
                {
                    p.m_customData.Remove("MagiaRuniczna.RaidhoChmuraCzas.v1");
                    MagiaRunicznaPlugin.Log?.LogInfo("RaidhoCloud.Load migracja zapisu v1 → v2 ("
                        + added + " dodatków)");
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaEnergyRaidhoCloud.SyncOwner", ex); s_load.Clear(); }
            // Applies the restored rate at once and saves. SaveToPlayer writes v2 unless the text
            // matches s_savedText, so a migrated load is written straight away.
            ApplyLoad();
            if (added > 0)
                MagiaRunicznaPlugin.Log?.LogInfo("RaidhoCloud.Load odczyt z postaci: " + added
                    + " dodatków, razem " + s_load.Rate.ToString("0.##", CultureInfo.InvariantCulture) + " Y/s");
        }

        private static long WorldId()
        {
            // Returns 0 when no world is loaded or on any error.
            try { World w = ZNet.World; return w != null ? w.m_uid : 0L; }
            catch (Exception ex) { MagiaLog.Site("MagiaEnergyRaidhoCloud.WorldId", ex); return 0L; }
        }

        private static double WorldNow()
        {
            // NaN when there is no network instance. SaveToPlayer treats NaN as "no world clock"
            // and writes nothing.
            try { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : double.NaN; }
            catch (Exception ex) { MagiaLog.Site("MagiaEnergyRaidhoCloud.WorldNow", ex); return double.NaN; }
        }

        private static void SaveToPlayer()
        {
            // Moved ahead before any early return, so the throttle advances even when nothing is
            // written.
            s_saveAt = Time.time + 2f;
            Player p = s_owner;
            // Writes only to the remembered owner while it is still the local player. A swapped-in
            // player never receives another player's stacks.
            if (p == null || !ReferenceEquals(p, Player.m_localPlayer) || p.m_customData == null) return;
            try
            {
                double now = WorldNow();
                if (double.IsNaN(now)) return;
                string text = MagiaRaidho939Rules.Pack(s_load, Time.time, WorldId(), now);
                // v1 is removed on every save, so only the v2 format remains on the player.
                if (p.m_customData.ContainsKey("MagiaRuniczna.RaidhoChmuraCzas.v1"))
                    p.m_customData.Remove("MagiaRuniczna.RaidhoChmuraCzas.v1");
                // An empty pack means no stacks remain, so the v2 key is removed instead of being
                // stored as empty text.
                if (text.Length == 0)
                { if (s_savedText != null || p.m_customData.ContainsKey("MagiaRuniczna.RaidhoChmuraCzas.v2")) p.m_customData.Remove("MagiaRuniczna.RaidhoChmuraCzas.v2"); s_savedText = null; return; }
                if (text == s_savedText) return;
                p.m_customData["MagiaRuniczna.RaidhoChmuraCzas.v2"] = text;
                s_savedText = text;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaEnergyRaidhoCloud.SaveToPlayer", ex); }
        }

        /// <summary>
        /// Mirrors the current rate into s_loadRate, then holds or releases the time-based energy
        /// entry. Saving follows so the stored text tracks every applied change.
        /// </summary>
        private static void ApplyLoad()
        {
            float total = s_load.Rate;
            s_loadRate = total;
            if (total > 0f) MagiaEnergy.Hold("raidho:chmura-czas", total,
                GraceMode.None);
            else MagiaEnergy.Release("raidho:chmura-czas");
            SaveToPlayer();
        }

        // Koniec lotu przez zadyszkę: obciążenie wyższe niż przepływ Y/s
        // ponad czas łaski (domyślnie 5 s) kończy lot.
        private static bool OverloadEnds(float now)
        {
            // The grace time comes from config when it is bound, otherwise 5 seconds.
            bool over = s_over.Step(now, MagiaEnergy.FlowOn, MagiaEnergy.FlowYMine,
                MagiaEnergy.Burden,
                MagiaEnergy.BurdenGraceCfg != null ? MagiaEnergy.BurdenGraceCfg.Value : 5f);
            if (over) MagiaRunicznaPlugin.Log?.LogInfo("RaidhoCloud.Overload koniec lotu: obciążenie "
                + MagiaEnergy.Burden.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)
                + " > przepływ " + MagiaEnergy.FlowYMine.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " Y/s");
            return over;
        }

        /// <summary>
        /// Expires stale stacks first, so Remaining counts from now. Key is each stack's position
        /// in Stacks, which is what SleepRemove's index list refers to.
        /// </summary>
        internal static void SleepEntries(List<MagiaRules930.LoadEntry> outList)
        {
            if (outList == null) return;
            SyncOwner();
            float now = Time.time;
            s_load.Expire(now);
            for (int i = 0; i < s_load.Stacks.Count; i++)
                outList.Add(new MagiaRules930.LoadEntry
                {
                    Kind = 1, Key = i, Yps = s_load.Stacks[i].Yps,
                    Remaining = s_load.Stacks[i].ExpireAt - now
                });
        }

        internal static float SleepRemove(IList<int> idx)
        {
            float a = s_load.RemoveAt(idx);
            // The load is re-applied and saved only when something was actually removed.
            if (a > 0f) ApplyLoad();
            return a;
        }

        internal static void TickLoad()
        {
            SyncOwner();
            // Nothing to do when there are no stacks and the rate is already zero or was never
            // applied.
            if (s_load.Stacks.Count == 0 && s_loadRate <= 0f) return;
            int removed = s_load.Expire(Time.time);
            // Re-applies after expiries, on the first application (-1), or when the stored rate
            // has drifted from s_load.Rate by more than 0.0001.
            if (removed > 0 || s_loadRate < 0f
                || Math.Abs(s_loadRate - s_load.Rate) > 0.0001f)
            {
                ApplyLoad();
                if (removed > 0) MagiaRunicznaPlugin.Log?.LogInfo("RaidhoCloud.Load −" + removed
                    + " stacks, total=" + s_load.Rate.ToString("0.##", CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Ends only the movement burden. The timed stacks stay and keep being charged through
        /// "raidho:chmura-czas" until they expire.
        /// </summary>
        internal static void Release()
        {
            if (!s_held) return;
            MagiaEnergy.BurdenRelease(Id);
            s_held = false;
            s_grow = 0f;
        }
    }
}

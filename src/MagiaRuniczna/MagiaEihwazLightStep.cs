/*
 * Rewrites the local player's jump and sprint stamina costs through EihwazLightStepRules.Stamina
 * while a timed status effect is running. Bind reads and migrates the settings, and Register
 * creates that effect under the name whose stable hash is Hash. Apply hooks the two SEMan stamina
 * methods. Start adds the effect with a duration kept between Seconds and MaxSeconds. Each hook
 * call then checks LocalActive, which also resets the step energy counter once the effect has
 * ended. MagiaConfigCleanup moves values from old config keys, or deletes them, by editing
 * BepInEx's orphaned entries.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaEihwazLightStep
    {
        internal static BepInEx.Configuration.ConfigEntry<float> SecondsCfg, MaxSecondsCfg, EitrCfg, YCfg;
        /// <summary>
        /// Each getter reads its entry on every access and falls back to the listed default until
        /// Bind has run. The second number passed to Clean equals that default, and the third
        /// equals the top of the range Bind gives the entry.
        /// </summary>
        internal static float Seconds => EihwazLightStepRules.Clean(SecondsCfg != null ? SecondsCfg.Value : 60f, 60f, 150f);
        // 0.40.624: czas naładowania do 150 s przez E (jak wzmocnienie LPM).
        internal static float MaxSeconds => Math.Max(Seconds, EihwazLightStepRules.Clean(MaxSecondsCfg != null ? MaxSecondsCfg.Value : 150f, 150f, 150f));
        /// <summary>
        /// Eitr and EntryY are not used in this class; they are exposed for the casting code.
        /// </summary>
        internal static float Eitr => EihwazLightStepRules.Clean(EitrCfg != null ? EitrCfg.Value : 30f, 30f, 500f);
        internal static float EntryY => EihwazLightStepRules.Clean(YCfg != null ? YCfg.Value : 20f, 20f, 500f);
        /// <summary>
        /// The value comes from an entry owned by MagiaGrowLoad and is used here only in the
        /// message Start shows.
        /// </summary>
        internal static float GrowPerSec => EihwazLightStepRules.Clean(MagiaGrowLoad.EihwazCfg != null ? MagiaGrowLoad.EihwazCfg.Value : 0.05f, 0.05f, 1f);
        /// <summary>
        /// These counters only ever increase: successful Starts, and jump and sprint hook calls
        /// whose cost was rewritten.
        /// </summary>
        internal static int Applied, JumpsFree, SprintFree;

        /// <summary>
        /// This must run before the properties are read. The renames come after the new keys are
        /// bound because Rename needs the bound entry to receive the old value.
        /// </summary>
        internal static void Bind(BepInEx.Configuration.ConfigFile cfg, string sec)
        {
            // Every setting gets a range from 0 to the given maximum and is marked admin-only for
            // the configuration manager.
            BepInEx.Configuration.ConfigDescription D(string t, float max) { return new BepInEx.Configuration.ConfigDescription(t, new BepInEx.Configuration.AcceptableValueRange<float>(0f, max), new ConfigurationManagerAttributes { IsAdminOnly = true }); }
            // 0.40.595–624: Eihwaz – Zwinny krok: stałe sekundy, eitr i Y (E).
            SecondsCfg = cfg.Bind(sec, "EihwazZwinnyKrokSekundyV1", 60f, D("0.40.595/624: Zwinny krok – minimalny czas (s) przy krótkim naładowaniu po zebraniu wejścia. Domyślnie 60. Pełne ładowanie: EihwazZwinnyKrokSekundyMaxV1.", 150f));
            // 0.40.624: od zebrania wejścia można trzymać E i wydłużyć naładowanie do 150 s (jak przy wzmocnieniu LPM).
            MaxSecondsCfg = cfg.Bind(sec, "EihwazZwinnyKrokSekundyMaxV1", 150f, D("0.40.624 (Telnoza 13:04): Zwinny krok – maksymalny czas (s) przy pełnym ładowaniu E (jak wzmocnienie LPM 150 s). Domyślnie 150. Trzymaj E dłużej po zebraniu wejścia, żeby wydłużyć.", 150f));
            EitrCfg = cfg.Bind(sec, "EihwazZwinnyKrokEitrV1", 30f, D("0.40.595: Zwinny krok w trybie eitru – jednorazowy koszt (eitr), plus 1 ładunek Eihwaz. Domyślnie 30.", 500f));
            YCfg = cfg.Bind(sec, "EihwazZwinnyKrokYV1", 20f, D("0.40.595: Zwinny krok w trybie przepływu – jednorazowy koszt wejścia (Y z wolnego przepływu, zbierany przy trzymanym E), plus 1 ładunek Eihwaz. Potem obciążenie rośnie co sekundę (ObciazenieEihwazZwinnyKrokYnaSekundeV1). Domyślnie 20.", 500f));
            // 0.40.596/597: nowe klucze przejmują wartości ze starych kluczy.
            MagiaConfigCleanup.Rename(cfg, SecondsCfg, EihwazLightStepRules.OldKeyOf("EihwazZwinnyKrokSekundyV1"));
            // MaxSecondsCfg has no old key, so nothing is migrated into it.
            MagiaConfigCleanup.Rename(cfg, EitrCfg, EihwazLightStepRules.OldKeyOf("EihwazZwinnyKrokEitrV1"));
            MagiaConfigCleanup.Rename(cfg, YCfg, EihwazLightStepRules.OldKeyOf("EihwazZwinnyKrokYV1"));
            // 0.40.595/596/597: nieużywane klucze udźwigu Eihwaz usuwane z konfiguracji.
            MagiaConfigCleanup.Drop(cfg, EihwazLightStepRules.OldKeys, "udźwig Eihwaz");
        }

        /// <summary>
        /// The stable hash of the effect name that Register assigns. If either string changes on
        /// its own, Running, Start and Cancel no longer find the effect.
        /// </summary>
        internal static readonly int Hash = "MagiaEihwazZwinnyKrok".GetStableHashCode();

        /// <summary>
        /// Creates the status effect asset, registers the handler for the peer visual, and adds the
        /// effect through Jotunn. Any failure is only logged, and later lookups by Hash then return
        /// nothing.
        /// </summary>
        internal static void Register()
        {
            try
            {
                var se = ScriptableObject.CreateInstance<SE_EihwazLightStep626>();
                se.name = "MagiaEihwazZwinnyKrok";
                se.m_name = "Eihwaz – Zwinny krok";
                se.m_tooltip = "Skoki, hak i sprint bez kondycji.";
                // This is only the default lifetime; Start overwrites m_ttl on every cast.
                se.m_ttl = 60f;
                MagiaPeerFx.Register(MagiaPeerFx.Kind.EihwazStep626, EihwazStepVisual626.Receive);
                Jotunn.Managers.ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(se, false));
            }
            catch (Exception e) { MagiaLog.Site("MagiaEihwazLightStep.Register", e); }
        }

        /// <summary>
        /// Both postfixes use Priority.Last so they see the cost after other postfixes have changed
        /// it. A method that cannot be found is skipped, and the other hook is still installed.
        /// </summary>
        internal static void Apply(HarmonyLib.Harmony h)
        {
            try
            {
                var jump = AccessTools.Method(typeof(SEMan), "ModifyJumpStaminaUsage");
                if (jump != null)
                    h.Patch(jump, postfix: new HarmonyMethod(typeof(MagiaEihwazLightStep), nameof(JumpPost)) { priority = Priority.Last });
                var run = AccessTools.Method(typeof(SEMan), "ModifyRunStaminaDrain");
                if (run != null)
                    h.Patch(run, postfix: new HarmonyMethod(typeof(MagiaEihwazLightStep), nameof(RunPost)) { priority = Priority.Last });
            }
            catch (Exception e) { MagiaLog.Site("MagiaEihwazLightStep.Apply", e); }
        }

        /// <summary>
        /// Returns null for a null player, a player without SEMan, or a lookup that throws.
        /// </summary>
        internal static StatusEffect Running(Player p)
        {
            try { return p?.GetSEMan()?.GetStatusEffect(Hash); }
            catch (Exception e) { MagiaLog.Site("MagiaEihwazLightStep.Running", e); return null; }
        }

        internal static bool Active(Player p)
        {
            var se = Running(p);
            // The effect counts as running only while it exists, has a positive lifetime and
            // remaining time, and the player is alive. For the local player, every inactive result
            // also calls End, so the charge counter is reset the first time the hooks or callers
            // notice the end.
            bool on = se != null && se.m_ttl > 0f && se.GetRemaningTime() > 0f && p != null && !p.IsDead();
            // 0.40.628: koniec działania zeruje licznik ładunków.
            if (!on && p == Player.m_localPlayer) MagiaEihwazStepEnergy626.End();
            return on;
        }

        // 0.40.631: drugim kliknięciem gasi działanie, licznik i światło tej samej zdolności.
        internal static bool Cancel(Player p)
        {
            // Only the local player's effect can be cancelled.
            if (p == null || p != Player.m_localPlayer) return false;
            // The energy counter is reset even when no effect was removed; the return value
            // reports only the removal.
            bool had = p.GetSEMan().RemoveStatusEffect(Hash, true);
            MagiaEihwazStepEnergy626.End();
            return had;
        }

        internal static bool LocalActive
        {
            get
            {
                var p = Player.m_localPlayer;
                return p != null && Active(p);
            }
        }

        /// <summary>
        /// This overload uses the shortest duration, Seconds.
        /// </summary>
        internal static bool Start(Player p, bool flow)
        {
            return Start(p, flow, Seconds);
        }

        internal static bool Start(Player p, bool flow, float seconds)
        {
            var se = p != null ? p.GetSEMan() : null;
            if (se == null)
                return false;
            // 0.40.624: do 150 s – zebranie daje minimum, E wydłuża do maksymalnego czasu.
            float budget = EihwazLightStepRules.Clean(seconds, Seconds, 150f);
            // MaxSeconds is never below Seconds, so whatever Clean returns, these two checks leave
            // budget within Seconds..MaxSeconds. With the defaults, a request of 30 becomes 60 and
            // a request of 200 becomes 150.
            if (budget < Seconds)
                budget = Seconds;
            if (budget > MaxSeconds)
                budget = MaxSeconds;
            StatusEffect active = null;
            // A failing add is logged, and the null result makes Start return false with no
            // counters touched.
            try { active = se.AddStatusEffect(Hash, true); }
            catch (Exception e) { MagiaLog.Site("MagiaEihwazLightStep.Start", e); }
            if (active == null)
                return false;
            // ResetTime restarts the countdown so the new lifetime counts from now, including when
            // an already running effect was re-added.
            active.m_ttl = Mathf.Clamp(budget, 0.1f, 150f);
            active.ResetTime();
            // If the effect has no icon, it borrows the icon of the RuneOfEihwaz item, when
            // ObjectDB has that prefab.
            if (active.m_icon == null)
            {
                var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("RuneOfEihwaz") : null;
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop != null)
                    active.m_icon = drop.m_itemData.GetIcon();
            }
            EihwazStepVisual626.Ensure(p);
            Applied++;
            // Once the effect is running, failures in statistics or the message are logged but do
            // not change the true result.
            try { MagiaRuneStats.AddCast(MagiaRuneId.Eihwaz); } catch (Exception e) { MagiaLog.Site("MagiaEihwazLightStep.Start.stats", e); }
            try { MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, EihwazLightStepRules.Done(budget, flow, GrowPerSec), 0, null, false, true); }
            catch (Exception e) { MagiaLog.Site("MagiaEihwazLightStep.Start.msg", e); }
            return true;
        }

        /// <summary>
        /// Limits the hooks to the local player's SEMan, so other characters' stamina costs pass
        /// through unchanged.
        /// </summary>
        private static bool Mine(SEMan s)
        {
            var p = Player.m_localPlayer;
            return p != null && s != null && s == p.GetSEMan();
        }

        private static void JumpPost(SEMan __instance, ref float staminaUse)
        {
            try
            {
                // Zero or negative costs are left alone and not counted. The cheaper checks run
                // before LocalActive, which looks up the effect.
                if (staminaUse > 0f && Mine(__instance) && LocalActive)
                {
                    staminaUse = EihwazLightStepRules.Stamina(staminaUse, true);
                    JumpsFree++;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaEihwazLightStep.JumpPost", e); }
        }

        /// <summary>
        /// Same rule as JumpPost, applied to the sprint drain; it is counted once per hooked call,
        /// not once per sprint.
        /// </summary>
        private static void RunPost(SEMan __instance, ref float drain)
        {
            try
            {
                if (drain > 0f && Mine(__instance) && LocalActive)
                {
                    drain = EihwazLightStepRules.Stamina(drain, true);
                    SprintFree++;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaEihwazLightStep.RunPost", e); }
        }
    }

    /// <summary>
    /// Both methods read BepInEx's private OrphanedEntries dictionary by reflection. Orphaned
    /// entries are lines in the file that no bound entry claims. If the property cannot be read or
    /// the dictionary is empty, they do nothing.
    /// </summary>
    internal static class MagiaConfigCleanup
    {
        internal static int Dropped, Renamed;

        /// <summary>
        /// Call this after entry is bound. Only an orphan with the same section and the old key
        /// counts, and the first match is used.
        /// </summary>
        internal static void Rename(BepInEx.Configuration.ConfigFile cfg, BepInEx.Configuration.ConfigEntryBase entry, string oldKey)
        {
            try
            {
                if (cfg == null || entry == null || string.IsNullOrEmpty(oldKey)) return;
                var pi = AccessTools.Property(typeof(BepInEx.Configuration.ConfigFile), "OrphanedEntries");
                var orphans = pi != null ? pi.GetValue(cfg, null) as Dictionary<BepInEx.Configuration.ConfigDefinition, string> : null;
                if (orphans == null || orphans.Count == 0) return;
                BepInEx.Configuration.ConfigDefinition found = null;
                foreach (var def in orphans.Keys)
                    if (def.Key == oldKey && def.Section == entry.Definition.Section) { found = def; break; }
                if (found == null) return;
                var oldValue = orphans[found];
                // The orphan is removed before Save, so the file keeps only the new key. A value
                // that cannot be parsed is logged, and the entry keeps its default.
                orphans.Remove(found);
                try { entry.SetSerializedValue(oldValue); } catch (Exception e) { MagiaLog.Site("MagiaConfigCleanup.Rename value", e); }
                Renamed++;
                cfg.Save();
                try { MagiaRunicznaPlugin.Log?.LogInfo("0.40.597: klucz konfiguracji " + oldKey + " → " + entry.Definition.Key + " (wartość " + oldValue + ")"); }
                catch (Exception e) { MagiaLog.Site("MagiaConfigCleanup.Rename log", e); }
            }
            catch (Exception e) { MagiaLog.Site("MagiaConfigCleanup.Rename", e); }
        }

        /// <summary>
        /// Keys are matched in every section, not just one. Save and the log happen only when
        /// something was removed.
        /// </summary>
        internal static void Drop(BepInEx.Configuration.ConfigFile cfg, string[] keys, string why = "udźwig Eihwaz")
        {
            try
            {
                if (cfg == null || keys == null) return;
                var pi = AccessTools.Property(typeof(BepInEx.Configuration.ConfigFile), "OrphanedEntries");
                var orphans = pi != null ? pi.GetValue(cfg, null) as Dictionary<BepInEx.Configuration.ConfigDefinition, string> : null;
                if (orphans == null || orphans.Count == 0) return;
                // Matches are collected first because the dictionary cannot be changed while its
                // keys are being enumerated.
                var remove = new List<BepInEx.Configuration.ConfigDefinition>();
                foreach (var def in orphans.Keys)
                    if (Array.IndexOf(keys, def.Key) >= 0) remove.Add(def);
                if (remove.Count == 0) return;
                foreach (var def in remove) orphans.Remove(def);
                Dropped += remove.Count;
                cfg.Save();
                try { MagiaRunicznaPlugin.Log?.LogInfo("0.40.595: usunięto z konfiguracji " + remove.Count + " nieużywanych kluczy (" + why + ")"); }
                catch (Exception e) { MagiaLog.Site("MagiaConfigCleanup.Log", e); }
            }
            catch (Exception e) { MagiaLog.Site("MagiaConfigCleanup.Drop", e); }
        }
    }
}

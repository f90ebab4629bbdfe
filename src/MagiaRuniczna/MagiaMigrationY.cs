/*
 * Adds a version marker and backup copies of three older stat values to a player's custom-data
 * string dictionary, without deleting or overwriting existing data. MigrationRules holds the pure
 * logic: Plan lists the entries to add, Apply writes them, and HasVersion decides whether the
 * migration already ran, which makes repeat runs add nothing. SelfTest runs those rules on sample
 * dictionaries. MagiaMigrationY binds an admin-only config switch that is off by default. It also
 * patches Player.OnSpawned so the migration runs on the local player's custom data after spawn.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;

namespace MagiaRuniczna
{
    // ============== 0.40.956 – Migracja zapisu do trybu Y ==============
    // Schemat zapisu w skrócie:
    //   stary: suwaki MR_EitrPula / MR_EitrRegen / MR_EitrFala;
    //   nowy : MR_YWersja = 1, stare klucze NIETKNIĘTE, kopie MR_YKopia_MR_EitrPula/Regen/Fala.
    // Migracja wyłącznie dopisuje – nie usuwa ani nie nadpisuje starych danych.
    internal static class MigrationRules
    {
        /// <summary>
        /// Config key name used by MagiaMigrationY.Bind for the on/off switch.
        /// </summary>
        internal const string OnKey = "MigracjaYV1";
        internal const string VersionKey = "MR_YWersja";
        internal const string BackupPrefix = "MR_YKopia_";
        internal const int Schema = 1;
        internal static readonly string[] OldKeys = { "MR_EitrPula", "MR_EitrRegen", "MR_EitrFala" };

        // Znacznik liczy się tylko jako liczba całkowita >= 1.
        internal static bool HasVersion(IDictionary<string, string> data)
        {
            string raw;
            int v;
            // Invariant-culture integer parsing means "1.5", "" and "x" all fail. "0" and "-1"
            // parse but fail v >= 1, while "1" and "7" count as a valid marker.
            return data != null && data.TryGetValue(VersionKey, out raw)
                && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) && v >= 1;
        }

        internal static List<KeyValuePair<string, string>> Plan(IDictionary<string, string> data, bool on)
        {
            var plan = new List<KeyValuePair<string, string>>();
            // An empty plan means nothing is written: the switch is off, there is no data, or a
            // valid marker is already present.
            if (!on || data == null || HasVersion(data)) return plan;
            foreach (string key in OldKeys)
            {
                string val;
                // A backup is planned only when the old key exists and its backup does not, so a
                // backup that is already there is never overwritten.
                if (data.TryGetValue(key, out val) && !data.ContainsKey(BackupPrefix + key))
                    plan.Add(new KeyValuePair<string, string>(BackupPrefix + key, val));
            }
            // The marker is always added last. A dictionary with none of the old keys gets only
            // the marker, and the self-test relies on it being at plan[3] for a full old save.
            plan.Add(new KeyValuePair<string, string>(VersionKey, Schema.ToString(CultureInfo.InvariantCulture)));
            return plan;
        }

        internal static int Apply(IDictionary<string, string> data, bool on)
        {
            var plan = Plan(data, on);
            // Only the marker key can overwrite an existing entry, and only when it held an
            // invalid value, because a valid one would have emptied the plan.
            foreach (var kv in plan) data[kv.Key] = kv.Value;
            // Returns the number of entries written, so 0 means nothing changed.
            return plan.Count;
        }

        internal static bool SelfTest(out string detail)
        {
            detail = null;
            string fail = null;
            // n counts checks for the summary, and fail keeps only the first failing label. The
            // checks run in order because Apply changes the "old" dictionary that later checks
            // read.
            int n = 0;

            n++;
            if ((OldKeys.Length != 3 || OldKeys[0] != "MR_EitrPula" || OldKeys[1] != "MR_EitrRegen" || OldKeys[2] != "MR_EitrFala")
                && fail == null) fail = "nazwy kluczy i stałe";

            var old = new Dictionary<string, string>
            {
                { "MR_EitrPula", "400" }, { "MR_EitrRegen", "2.5" }, { "MR_EitrFala", "0" }, { "MagiaRuniczna_Unlock_X", "3" }
            };
            n++;
            if (Plan(old, false).Count != 0 && fail == null) fail = "wyłączone = nic";
            n++;
            if (Plan(null, true).Count != 0 && fail == null) fail = "brak zapisu = nic";

            var plan = Plan(old, true);
            n++;
            if ((plan.Count != 4 || plan[3].Key != VersionKey || plan[3].Value != "1") && fail == null)
                fail = "plan starego zapisu: 3 kopie i znacznik";
            n++;
            // The three old keys give three backups plus the marker, for 4 entries in total; the
            // unrelated unlock key is ignored.
            if (Apply(old, true) != 4 && fail == null) fail = "Apply dopisuje 4";
            n++;
            if ((old["MR_YKopia_MR_EitrPula"] != "400" || old["MR_EitrPula"] != "400" || old["MR_EitrRegen"] != "2.5"
                || old[VersionKey] != "1") && fail == null) fail = "wartości po migracji";
            n++;
            // The marker written by the previous Apply is now valid, so a second run adds nothing.
            if (Apply(old, true) != 0 && fail == null) fail = "powtórka niczego nie dopisuje";

            var empty = new Dictionary<string, string>();
            n++;
            if ((Apply(empty, true) != 1 || empty.Count != 1 || empty[VersionKey] != "1") && fail == null)
                fail = "zapis bez suwaków dostaje sam znacznik";

            var broken = new Dictionary<string, string>
            {
                { VersionKey, "śmieci" }, { "MR_EitrPula", "300" }, { "MR_YKopia_MR_EitrPula", "111" }
            };
            n++;
            if (HasVersion(broken) && fail == null) fail = "zepsuty znacznik = brak";
            // The marker here is unparseable and the one backup already exists, so the only write
            // is the repaired marker. Regen and Fala are absent, so they get no backups.
            Apply(broken, true);
            n++;
            if ((broken[VersionKey] != "1" || broken["MR_YKopia_MR_EitrPula"] != "111" || broken["MR_EitrPula"] != "300")
                && fail == null) fail = "zepsuty znacznik: naprawa bez nadpisania kopii i suwaka";

            foreach (string bad in new[] { "0", "-1", "", "1.5", "x" })
            {
                n++;
                if (HasVersion(new Dictionary<string, string> { { VersionKey, bad } }) && fail == null)
                    fail = "znacznik niepoprawny (" + bad + ")";
            }

            n++;
            if ((!HasVersion(new Dictionary<string, string> { { VersionKey, "1" } })
                || !HasVersion(new Dictionary<string, string> { { VersionKey, "7" } })) && fail == null)
                fail = "znacznik poprawny";

            detail = fail == null ? "migracja zapisu do trybu Y (" + n + " sprawdzeń)" : fail;
            return fail == null;
        }
    }

    internal static class MagiaMigrationY
    {
        /// <summary>
        /// Stays null until Bind runs, and On is false until then.
        /// </summary>
        internal static ConfigEntry<bool> Cfg;
        internal static void Bind(ConfigFile cfg)
        {
            // Default false with the admin-only attribute set; the migration runs only when this
            // switch is enabled.
            Cfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", MigrationRules.OnKey, false, new ConfigDescription("0.40.290: migracja zapisu postaci do trybu Y. Gdy włączone, przy wejściu do gry do zapisu postaci DOPISUJE się znacznik MR_YWersja = 1 i kopie zapasowe starych suwaków (MR_YKopia_MR_EitrPula, …Regen, …Fala). Stare klucze zostają nietknięte (nic się nie kasuje ani nie nadpisuje). Domyślnie wyłączone: zapis postaci bez zmian.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        internal static bool On { get { return Cfg != null && Cfg.Value; } }

        internal static void Apply(HarmonyLib.Harmony h)
        {
            try
            {
                // If OnSpawned cannot be found, nothing is patched and the migration never runs;
                // exceptions are logged instead of thrown.
                MethodInfo m = HarmonyLib.AccessTools.Method(typeof(Player), "OnSpawned", null, null);
                if (m != null)
                    h.Patch(m, postfix: new HarmonyLib.HarmonyMethod(typeof(MagiaMigrationY), "SpawnPostfix"));
            }
            catch (Exception ex) { MagiaLog.Site("MagiaMigrationY.Apply#1", ex); }
        }

        // Po OnSpawned customData lokalnego gracza jest już wczytane – tu je rozszerzamy.
        static void SpawnPostfix(Player __instance)
        {
            try
            {
                // Only the local player's data is changed. Later spawns call Apply again but add
                // nothing, because the marker is already valid.
                if (!On || __instance == null || __instance != Player.m_localPlayer) return;
                if (__instance.m_customData == null) return;
                MigrationRules.Apply(__instance.m_customData, true);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaMigrationY.SpawnPostfix#1", ex); }
        }
    }
}

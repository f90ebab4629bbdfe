/*
 * Binds the admin-only settings for the Jotun realm's giant trees, Yggdrasil shoots and Jotun
 * remains, copies their values into static fields of MagiaKraina4198OlbrzymieRules, and keeps
 * those copies current. Apply runs once at the end of Bind and again whenever one of the bound
 * entries raises SettingChanged, and it makes each upper bound at least its lower bound.
 * AfterSpawn lets the owner store a spawned tree's scale in its ZDO. Mul reads that value back,
 * answers a neutral 1 for unset or implausible numbers, and otherwise hands it to CapMul together
 * with the configured maximum height.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace MagiaRuniczna {
    // 0.42.198-T15/T16/T17/T18 – Gigantyczne Jotunowe Drzewa, gigantyczne pędy Yggdrasila
    // i szczątki Jotunów w Krainie Jotunów: konfiguracja (synchronizowana z serwera),
    // przeniesiona do MagiaKraina4198OlbrzymieRules, oraz skala drzewa zapisana w ZDO.
    internal static class MagiaKraina4198Olbrzymie {
        /// <summary>
        /// Every entry below is bound under this one section, so renaming it moves all of them to
        /// new keys in the config file.
        /// </summary>
        private const string Section = "15 - Świat (synchronizowane z serwera)";
        // Klucz ZDO z mnożnikiem skali drzewa w Krainie Jotunów.
        internal const string ZdoMul = "MR4198_skala";

        // --- Konfiguracja ---
        private static ConfigEntry<bool> s_treeOn, s_shootOn, s_remOn;
        /// <summary>
        /// Bound in Bind and read only by Apply, which copies their values into
        /// MagiaKraina4198OlbrzymieRules.
        /// </summary>
        private static ConfigEntry<float> s_treeMul, s_treeMin, s_treeMax, s_treeH;
        private static ConfigEntry<float> s_shootSMin, s_shootSMax, s_remChance;
        private static ConfigEntry<int> s_shootMin, s_shootMax, s_remMax;

        internal static void Bind(ConfigFile cfg) {
            try {
                // One attributes object, marked admin-only, is shared by every entry.
                ConfigurationManagerAttributes sp = new ConfigurationManagerAttributes { IsAdminOnly = true };
                s_treeOn = cfg.Bind(Section, "KrainaDrzewaJotunowV1", true, new ConfigDescription(
                    "0.42.198: Jotunowe Drzewa rosną w Krainie Jotunów (na otwartym wierzchu i przy krawędziach wąwozów, tylko nowe strefy). W innych krainach bez zmian.", null, sp));
                s_treeMul = cfg.Bind(Section, "KrainaDrzewaJotunowMnoznikV1", 3.5f, new ConfigDescription(
                    "0.42.198: ile razy częściej Jotunowe Drzewo rośnie w Krainie Jotunów niż w innych krainach (3,5 = ok. 12–14 % stref).", new AcceptableValueRange<float>(0f, 25f), sp));
                s_treeMin = cfg.Bind(Section, "KrainaDrzewaJotunowSkalaMinV2", 1.3f, new ConfigDescription(
                    "0.42.199: najmniejsza wielkość Jotunowego Drzewa w Krainie Jotunów (× zwykła wysokość 22–28 m). V2: domyślnie 1,3 (w V1 było 1,5).", new AcceptableValueRange<float>(0.5f, 4f), sp));
                s_treeMax = cfg.Bind(Section, "KrainaDrzewaJotunowSkalaMaxV2", 1.8f, new ConfigDescription(
                    "0.42.199: największa wielkość Jotunowego Drzewa w Krainie Jotunów (× zwykła wysokość 22–28 m, razem najwyżej KrainaDrzewaJotunowMaxWysokoscV1). V2: domyślnie 1,8 (w V1 było 2,5).", new AcceptableValueRange<float>(0.5f, 4f), sp));
                s_treeH = cfg.Bind(Section, "KrainaDrzewaJotunowMaxWysokoscV1", 40f, new ConfigDescription(
                    "0.42.199: najwyższe Jotunowe Drzewo w Krainie Jotunów (m).", new AcceptableValueRange<float>(10f, 120f), sp));
                s_shootOn = cfg.Bind(Section, "KrainaPedyYggdrasilaV1", true, new ConfigDescription(
                    "0.42.198: wielkie pędy Yggdrasila przy krawędziach wąwozów Krainy Jotunów (drzewa z Mglistych Ziem, łupy jak w grze; tylko nowe strefy).", null, sp));
                s_shootMin = cfg.Bind(Section, "KrainaPedyYggdrasilaIleMinV1", 1, new ConfigDescription(
                    "0.42.198: najmniej wielkich pędów Yggdrasila w strefie Krainy Jotunów (gdy jest krawędź wąwozu).", new AcceptableValueRange<int>(0, 4), sp));
                s_shootMax = cfg.Bind(Section, "KrainaPedyYggdrasilaIleMaxV1", 2, new ConfigDescription(
                    "0.42.198: najwięcej wielkich pędów Yggdrasila w strefie Krainy Jotunów.", new AcceptableValueRange<int>(0, 4), sp));
                s_shootSMin = cfg.Bind(Section, "KrainaPedyYggdrasilaSkalaMinV1", 2.5f, new ConfigDescription(
                    "0.42.198: najmniejsza wielkość pędu Yggdrasila w Krainie Jotunów (× zwykła).", new AcceptableValueRange<float>(1f, 6f), sp));
                s_shootSMax = cfg.Bind(Section, "KrainaPedyYggdrasilaSkalaMaxV1", 4f, new ConfigDescription(
                    "0.42.198: największa wielkość pędu Yggdrasila w Krainie Jotunów (× zwykła).", new AcceptableValueRange<float>(1f, 6f), sp));
                s_remOn = cfg.Bind(Section, "KrainaSzczatkiJotunowV1", true, new ConfigDescription(
                    "0.42.198: szczątki Jotunów (czaszki, żebra, ręce, miecze, hełmy z gry) na otwartym wierzchu Krainy Jotunów – do kopania, łupy jak w grze; tylko nowe strefy.", null, sp));
                s_remChance = cfg.Bind(Section, "KrainaSzczatkiJotunowSzansaV1", 0.4f, new ConfigDescription(
                    "0.42.198: szansa na grupę szczątków Jotunów w strefie Krainy Jotunów (0,4 = mniej więcej co czwarta strefa – nie każda ma otwarte miejsce).", new AcceptableValueRange<float>(0f, 1f), sp));
                s_remMax = cfg.Bind(Section, "KrainaSzczatkiJotunowIleMaxV1", 3, new ConfigDescription(
                    "0.42.198: najwięcej szczątków Jotunów w jednej grupie (żebra najwyżej jedne).", new AcceptableValueRange<int>(0, 3), sp));
                // Copies the loaded values once before any change event, so Rules holds them from
                // the start.
                Apply();
                ConfigEntryBase[] all = { s_treeOn, s_treeMul, s_treeMin, s_treeMax, s_treeH, s_shootOn, s_shootMin, s_shootMax, s_shootSMin, s_shootSMax, s_remOn, s_remChance, s_remMax };
                // One handler per entry, each comparing ChangedSetting with its own captured
                // entry. A change to any of these 13 entries runs Apply once, and changes to other
                // entries in the same file are ignored.
                foreach (ConfigEntryBase e in all) {
                    cfg.SettingChanged += (o, a) => { if (a != null && a.ChangedSetting == e) { Apply(); } };
                }
            } catch (Exception e) { MagiaLog.Site("Kraina4198.Bind", e); }
        }

        // Wartości zastosowane (Rules).
        private static void Apply() {
            MagiaKraina4198OlbrzymieRules.TreeOn = s_treeOn.Value;
            MagiaKraina4198OlbrzymieRules.TreeMaxH = s_treeH.Value;
            MagiaKraina4198OlbrzymieRules.TreeMul = s_treeMul.Value;
            // Max nie mniejszy niż Min.
            MagiaKraina4198OlbrzymieRules.TreeMin = s_treeMin.Value;
            // Min 2 with max 1.5 gives TreeMin 2 and TreeMax 2, so the range collapses onto the
            // minimum instead of being inverted.
            MagiaKraina4198OlbrzymieRules.TreeMax = Math.Max(s_treeMin.Value, s_treeMax.Value);
            MagiaKraina4198OlbrzymieRules.ShootOn = s_shootOn.Value;
            MagiaKraina4198OlbrzymieRules.ShootMin = s_shootMin.Value;
            // The same rule holds for shoot counts and shoot scale. RemChance and RemMax are
            // copied as they are, bounded only by their acceptable ranges.
            MagiaKraina4198OlbrzymieRules.ShootMax = Math.Max(s_shootMin.Value, s_shootMax.Value);
            MagiaKraina4198OlbrzymieRules.ShootSMin = s_shootSMin.Value;
            MagiaKraina4198OlbrzymieRules.ShootSMax = Math.Max(s_shootSMin.Value, s_shootSMax.Value);
            MagiaKraina4198OlbrzymieRules.RemOn = s_remOn.Value;
            MagiaKraina4198OlbrzymieRules.RemChance = s_remChance.Value;
            MagiaKraina4198OlbrzymieRules.RemMax = s_remMax.Value;
        }

        // Po powstaniu drzewa MagiaRuniczna_TeczoweDrzewo: skala zapisana w ZDO (u właściciela).
        private static readonly int s_mul = ZdoMul.GetStableHashCode();
        internal static void AfterSpawn(GameObject prefab, GameObject go, float scale) {
            try {
                // Only the tree prefab named here gets a stored multiplier. Any other spawn, or a
                // null prefab or object, returns at once.
                if (prefab == null || go == null || prefab.name != "MagiaRuniczna_TeczoweDrzewo") {
                    return;
                }
                ZNetView nv = go.GetComponent<ZNetView>();
                ZDO z = nv != null ? nv.GetZDO() : null;
                // Only the owner writes, so the ZDO holds the scale set by the owning peer. A
                // missing ZNetView or ZDO ends the call.
                if (z == null || !nv.IsOwner()) {
                    return;
                }
                // Stores the scale as passed in, without clamping; Mul filters it when reading.
                z.Set(s_mul, scale);
            } catch (Exception e) { MagiaLog.Site("Kraina4198.AfterSpawn", e); }
        }

        // Przycinanie wysokości z mnożnikiem Krainy Jotunów z ZDO.
        internal static float Mul(ZDO z, float heightM) {
            // Without a ZDO the height multiplier is neutral.
            if (z == null) {
                return 1f;
            }
            float m = z.GetFloat(s_mul, 0f);
            // An unset key reads as 0 and lands here. Writing the test as !(m > 0.1) also sends
            // NaN here, since every comparison with NaN is false. Values of 10 or more are
            // rejected too.
            if (!(m > 0.1f) || !(m < 10f)) {
                return 1f;
            }
            // Passes the stored multiplier, the height and TreeMaxH to CapMul, whose answer
            // becomes the result.
            return MagiaKraina4198OlbrzymieRules.CapMul(m, heightM, MagiaKraina4198OlbrzymieRules.TreeMaxH);
        }
    }
}

/*
 * Registers runic potions as real consumable items by cloning a mead bottle prefab from the game
 * for each recipe in MagiaKociolek944Catalog.Runic. Register adds Polish and English texts first,
 * then hooks Jotunn's OnItemsRegistered so Spawn runs once game prefabs can be cloned; SpawnNow
 * calls Spawn directly. Spawn picks the first existing mead prefab and calls Make per recipe. Make
 * renames the clone's shared data to localization keys and sets stacking and item type. It then
 * attaches a status effect from BuildSe, whose stats depend on the recipe's EffectKind. The item
 * key built from the prefab name must match between Loc, Make and BuildSe.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    // ============== 0.40.944 – Miksturki Runiczne jako prawdziwe przedmioty (klonowanie MeadHealthMedium) ==============
    // Rejestrowane na OnItemsRegistered, gdy flaszki miodu z gry są już dostępne do sklonowania.
    internal static class MagiaMikstury944
    {
        /// <summary>
        /// s_done is set by the first Spawn and blocks any later Spawn; s_loc makes the
        /// translations load once.
        /// </summary>
        static bool s_done, s_loc;

        internal static void Register()
        {
            // Returns early only once Spawn has run, because s_done is set in Spawn and not here.
            if (s_done) return;
            Loc();
            ItemManager.OnItemsRegistered += () => { try { Spawn(); } catch (Exception ex)
                    { MagiaLog.Site("MagiaMikstury944.OnItems", ex); } };
        }

        static void Loc()
        {
            if (s_loc) return;
            s_loc = true;
            try
            {
                var t = new Dictionary<string, string>();
                var tEn = new Dictionary<string, string>();
                for (int i = 0; i < MagiaKociolek944Catalog.Runic.Length; i++)
                {
                    var r = MagiaKociolek944Catalog.Runic[i];
                    // Key built from the prefab name with its prefix removed and lowercased. For
                    // example, "MagiaRuniczna_Foo" gives "$item_mr_foo", plus "$item_mr_foo_desc"
                    // for the description.
                    string key = "$item_mr_" + r.Prefab.Replace("MagiaRuniczna_", "").ToLowerInvariant();
                    t[key] = r.NamePl;
                    tEn[key] = r.NameEn;
                    t[key + "_desc"] = DescPl(r.Id);
                    tEn[key + "_desc"] = DescEn(r.Id);
                    // Status effect names use SeName, so any recipe id outside 1..8 shares the
                    // "przeplyw" key.
                    t["$se_mr_" + SeName(r.Id)] = r.NamePl;
                    tEn["$se_mr_" + SeName(r.Id)] = r.NameEn;
                }
                var cl = LocalizationManager.Instance.GetLocalization();
                string lang = "Polish";
                // The language name is passed by ref as the API requires; that is why one variable
                // is reused for both languages.
                cl.AddTranslation(ref lang, t);
                lang = "English";
                cl.AddTranslation(ref lang, MagiaLoc951.EnglishTable(t, tEn));
            }
            catch (Exception ex) { MagiaLog.Site("MagiaMikstury944.Loc", ex); }
        }

        static string SeName(int id)
        {
            // Ids 1 to 8 get their own names and any other id falls to "przeplyw"; DescPl and
            // DescEn use the same default-branch mapping.
            switch (id) { case 1: return "berkano"; case 2: return "algiz"; case 3: return "raidho";
                case 4: return "mannaz"; case 5: return "sowilo"; case 6: return "wunjo";
                case 7: return "laguz"; case 8: return "kenaz"; default: return "przeplyw"; }
        }

        static string DescPl(int id)
        {
            switch (id)
            {
                case 1: return "Leczy z czasem i oczyszcza z trucizny oraz krwawienia.";
                case 2: return "Tarcza: mniejszy otrzymywany cios przez krótki czas.";
                case 3: return "Lżejszy krok: mniejszy upadek i mniej staminy w biegu. To nie jest premia do prędkości.";
                case 4: return "Butelkowany wzrok Mannaz.";
                case 5: return "Osobiste światło na kilka minut.";
                case 6: return "Słabsze stworzenia nie zaczynają walki.";
                case 7: return "Łatwiejsze pływanie i oddech pod wodą.";
                case 8: return "Odporność na mróz i ciepło. To nie jest odporność na ogień.";
                default: return "Zwiększa całkowity przepływ na kilka minut. Kolejne wypicie odświeża czas, nie kumuluje się.";
            }
        }

        static string DescEn(int id)
        {
            switch (id)
            {
                case 1: return "Heals over time and clears poison and bleeding.";
                case 2: return "A ward: less damage taken for a short time.";
                case 3: return "A light step: less fall damage and less run stamina drain. It is not a speed boost.";
                case 4: return "Bottled Mannaz sight.";
                case 5: return "A personal light for several minutes.";
                case 6: return "Weaker creatures will not start a fight.";
                case 7: return "Easier swimming and breath underwater.";
                case 8: return "Frost resistance and warmth. It is not fire resistance.";
                default: return "Raises total flow for several minutes. Drinking again refreshes the time; it does not stack.";
            }
        }

        // Wymusza rejestracje, jezeli zdarzenie Jotunn jeszcze nie uruchomilo Spawn.
        internal static void SpawnNow()
        {
            // Harmless when the event has already fired, because Spawn returns at once once s_done
            // is set.
            try { Spawn(); } catch (Exception ex) { MagiaLog.Site("MagiaMikstury944.SpawnNow", ex); }
        }

        static void Spawn()
        {
            if (s_done) return;
            // Set before any work, so a missing source prefab or failed items are not retried on a
            // later call.
            s_done = true;
            // The first of the three mead prefabs found is used as the clone source for every
            // potion.
            string src = FirstExisting("MeadHealthMedium", "MeadHealthMinor", "MeadStaminaMedium");
            if (src == null) { MagiaRunicznaPlugin.Log?.LogWarning("Mikstury 944: brak flaszki miodu do sklonowania."); return; }
            int made = 0;
            for (int i = 0; i < MagiaKociolek944Catalog.Runic.Length; i++)
                if (Make(MagiaKociolek944Catalog.Runic[i], src)) made++;
            // The count includes potions whose prefab already existed, because Make returns true
            // for them.
            MagiaRunicznaPlugin.Log?.LogInfo("Mikstury 944: zarejestrowano " + made + " z " + MagiaKociolek944Catalog.Runic.Length);
        }

        static string FirstExisting(params string[] names)
        {
            for (int i = 0; i < names.Length; i++)
                if (PrefabManager.Instance.GetPrefab(names[i]) != null) return names[i];
            return null;
        }

        static bool Make(MagiaKociolek944Recipe rec, string src)
        {
            try
            {
                // An existing prefab with this name counts as success, which avoids a duplicate
                // clone.
                if (PrefabManager.Instance.GetPrefab(rec.Prefab) != null) return true;
                GameObject go = PrefabManager.Instance.CreateClonedPrefab(rec.Prefab, src);
                if (go == null) return false;
                ItemDrop it = go.GetComponent<ItemDrop>();
                if (it == null) return false;
                ItemDrop.ItemData.SharedData sh = it.m_itemData.m_shared;
                string key = "$item_mr_" + rec.Prefab.Replace("MagiaRuniczna_", "").ToLowerInvariant();
                // The item name and description hold localization keys that match those added in
                // Loc, not display text.
                sh.m_name = key; sh.m_description = key + "_desc";
                sh.m_maxStackSize = 10;
                sh.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
                // A null effect leaves the clone's own consume effect in place.
                StatusEffect se = BuildSe(rec);
                if (se != null) sh.m_consumeStatusEffect = se;
                ItemManager.Instance.AddItem(new CustomItem(go, false));
                return true;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaMikstury944.Make " + rec.Prefab, ex); return false; }
        }

        static StatusEffect BuildSe(MagiaKociolek944Recipe rec)
        {
            SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
            // The object name and the display key both come from SeName, so they line up with the
            // "$se_mr_" translations from Loc.
            se.name = "SE_MR_" + SeName(rec.Id);
            se.m_name = "$se_mr_" + SeName(rec.Id);
            // The tooltip reuses the item's description key, so the potion and its effect show the
            // same text.
            se.m_tooltip = "$item_mr_" + rec.Prefab.Replace("MagiaRuniczna_", "").ToLowerInvariant() + "_desc";
            se.m_ttl = rec.EffectSec;
            se.m_icon = null;
            MagiaKociolek944Rules.EffectKind kind = MagiaKociolek944Rules.EffectOf(rec.Id);
            if (kind == MagiaKociolek944Rules.EffectKind.HealCleanse)
            { se.m_healthOverTime = 40f; se.m_healthOverTimeDuration = rec.EffectSec; se.m_healthOverTimeInterval = 1f; }
            else if (kind == MagiaKociolek944Rules.EffectKind.Shield)
                try
                {
                    if (se.m_mods == null) se.m_mods = new List<HitData.DamageModPair>();
                    // The shield kind adds slight resistance to blunt, slash and pierce damage,
                    // creating the modifier list if it is missing.
                    se.m_mods.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Blunt, m_modifier = HitData.DamageModifier.SlightlyResistant });
                    se.m_mods.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Slash, m_modifier = HitData.DamageModifier.SlightlyResistant });
                    se.m_mods.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Pierce, m_modifier = HitData.DamageModifier.SlightlyResistant });
                }
                catch (Exception ex) { MagiaLog.Site("MagiaMikstury944.catch", ex); }
            else if (kind == MagiaKociolek944Rules.EffectKind.LightStep)
            { se.m_fallDamageModifier = -0.5f; se.m_runStaminaDrainModifier = -0.25f; }
            else if (kind == MagiaKociolek944Rules.EffectKind.Sight)
                se.m_ttl = rec.EffectSec;
            else if (kind == MagiaKociolek944Rules.EffectKind.PersonalLight)
                try { se.m_addMaxCarryWeight = 0f; } catch (Exception ex) { MagiaLog.Site("MagiaMikstury944.catch", ex); }
            else if (kind == MagiaKociolek944Rules.EffectKind.Calm)
                se.m_ttl = rec.EffectSec;
            else if (kind == MagiaKociolek944Rules.EffectKind.SwimBreath)
                try { se.m_swimStaminaUseModifier = -0.4f; } catch (Exception ex) { MagiaLog.Site("MagiaMikstury944.catch", ex); }
            else if (kind == MagiaKociolek944Rules.EffectKind.FrostWarm)
                try
                {
                    if (se.m_mods == null) se.m_mods = new List<HitData.DamageModPair>();
                    // Frost resistance only; no fire modifier is added, which matches the
                    // description text.
                    se.m_mods.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.Resistant });
                }
                catch (Exception ex) { MagiaLog.Site("MagiaMikstury944.catch", ex); }
            else if (kind == MagiaKociolek944Rules.EffectKind.FlowBoost)
            {
                se.name = "SE_MR_przeplyw"; se.m_name = "$se_mr_przeplyw";
                // The flow potion uses fixed names and takes its duration from SecondsNow at build
                // time, so the registered effect keeps the value read here.
                se.m_ttl = MagiaWywarPrzeplywu944.SecondsNow();
            }
            // Added both to the live ObjectDB list when one exists and to Jotunn; each step has
            // its own try so a failure in one does not skip the other.
            try { if (ObjectDB.instance != null && ObjectDB.instance.m_StatusEffects != null) ObjectDB.instance.m_StatusEffects.Add(se); }
            catch (Exception ex) { MagiaLog.Site("MagiaMikstury944.catch", ex); }
            try { ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false)); }
            catch (Exception ex) { MagiaLog.Site("MagiaMikstury944.catch", ex); }
            return se;
        }
    }
}

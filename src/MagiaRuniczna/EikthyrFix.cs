/*
 * Records the defeat of the boss whose prefabs are listed in MagiaKall4166Rules.PrefabNames, and
 * answers whether that boss is defeated in a given world. A Harmony postfix on Character.OnDeath
 * ignores every other prefab. For a matching death it remembers the prefab's defeatSetGlobalKey
 * and ties a death flag to the current ZoneSystem. It sets the fallback global key only when the
 * prefab carries no key of its own. TickProbe reads that key from the scene prefabs ahead of any
 * death, for a bounded number of tries. IsDefeatedWorld combines the same-world death flag with
 * global key lookups, and the pure rules sit in MagiaKall4166Rules so SelfTest can exercise them.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using RuneOfKenaz;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Kall (FrozenKing): pokonanie zapisywane przez hook na Character.OnDeath (prefab Kalla). Gdy prefab nie ma
    /// własnego defeatSetGlobalKey, ustawiany jest zapasowy klucz globalny. TierWithKall dodaje jeden etap po
    /// Faderze, bez podwojenia; bez Eikthyra etap 0.
    /// </summary>
    internal static class MagiaKall4166
    {
        /// <summary>
        /// Counts TickProbe attempts, including those made before ZNetScene exists. Once it passes
        /// 180 (after 181 counted calls), probing stops even if it never succeeded.
        /// </summary>
        private static int s_probeTries;
        /// <summary>
        /// Set once a listed prefab is found, once more than 30 tries have passed with the scene
        /// present but no prefab found, or when the probe throws.
        /// </summary>
        private static bool s_probed;
        /// <summary>
        /// ZoneSystem of the world in which the death was noted; a death counts only for that world.
        /// </summary>
        private static ZoneSystem s_deathZone;

        /// <summary>
        /// If OnDeath cannot be found by reflection, nothing is patched and no warning is written.
        /// Defeat is then detected only through global keys.
        /// </summary>
        internal static void Apply(Harmony h)
        {
            try
            {
                var onDeath = AccessTools.Method(typeof(Character), "OnDeath");
                if (onDeath != null)
                    h.Patch(onDeath, postfix: new HarmonyMethod(typeof(MagiaKall4166), nameof(OnDeathPost)));
            }
            catch (Exception e) { MagiaLog.Site("MagiaKall4166.Apply", e); }
        }

        /// <summary>
        /// Runs on every IsDefeatedWorld query. After s_probed is set or the try budget runs out,
        /// it returns immediately.
        /// </summary>
        internal static void TickProbe()
        {
            if (s_probed || s_probeTries > 180) return;
            s_probeTries++;
            try
            {
                var zn = ZNetScene.instance;
                // The attempt has already been counted here, so calls made before the scene loads
                // use up the budget.
                if (zn == null) return;
                // Both flags are decided by whether at least one listed prefab exists in the
                // scene.
                bool urodzony = false, znaczyBrak = true;
                for (int i = 0; i < MagiaKall4166Rules.PrefabNames.Length; i++)
                {
                    var go = zn.GetPrefab(MagiaKall4166Rules.PrefabNames[i]);
                    if (go == null) continue;
                    znaczyBrak = false;
                    urodzony = true;
                    // Falls back to children, including inactive ones, when the root object has no
                    // Character.
                    var c = go.GetComponent<Character>() ?? go.GetComponentInChildren<Character>(true);
                    // Every found prefab with a key overwrites the remembered key, so the last
                    // name in PrefabNames that has a key wins.
                    if (c != null && !string.IsNullOrEmpty(c.m_defeatSetGlobalKey))
                        MagiaKall4166Rules.RememberPrefabKey(c.m_defeatSetGlobalKey);
                }
                // Finding any listed prefab ends probing, even if none of them had a key.
                if (urodzony || (s_probeTries > 30 && znaczyBrak)) s_probed = true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaKall4166.Probe", e); s_probed = true; }
        }

        /// <summary>
        /// Runs after each Character death. __instance is the dying character.
        /// </summary>
        private static void OnDeathPost(Character __instance)
        {
            try
            {
                if (__instance == null) return;
                // Both GetPrefabName and IsKallPrefab tolerate a "(Clone)" suffix, so spawned
                // instances match their prefab name.
                if (!MagiaKall4166Rules.IsKallPrefab(Utils.GetPrefabName(__instance.gameObject))) return;
                string k = __instance.m_defeatSetGlobalKey;
                if (!string.IsNullOrEmpty(k)) MagiaKall4166Rules.RememberPrefabKey(k);
                s_deathZone = ZoneSystem.instance;
                MagiaKall4166Rules.NoteDeath();
                // Returns null when the prefab has its own key. In that case this code sets no key
                // itself and relies only on the remembered prefab key.
                string setKey = MagiaKall4166Rules.KeyToSetOnDeath(k);
                if (setKey != null && ZoneSystem.instance != null)
                    ZoneSystem.instance.SetGlobalKey(setKey);
            }
            catch (Exception e) { MagiaLog.Site("MagiaKall4166.OnDeath", e); }
        }

        /// Kall pokonany: zapis śmierci, klucz z prefabu albo zapasowy klucz.
        internal static bool IsDefeatedWorld(ZoneSystem zs)
        {
            TickProbe();
            // A null zs or an empty key reads as "not set". The death flag counts only when the
            // death was noted under this very ZoneSystem object.
            return MagiaKall4166Rules.IsDefeated(
                k => zs != null && !string.IsNullOrEmpty(k) && zs.GetGlobalKey(k),
                MagiaKall4166Rules.DeathRecorded && ReferenceEquals(s_deathZone, zs));
        }
    }

    internal static class MagiaKall4166Rules
    {
        /// <summary>
        /// Matched case-insensitively after cutting off "(Clone)" and trimming.
        /// </summary>
        internal static readonly string[] PrefabNames = { "FrozenKing", "FrozenKing_p2", "FrozenKing_p3" };
        /// <summary>
        /// Set on a matching death only when the prefab has no defeatSetGlobalKey.
        /// </summary>
        internal const string FallbackKey = "mr_defeated_frozenking";
        internal const string JournalId = "kall_frozenking";
        internal const string NamePL = "Kall Zwiastun Mrozu";
        internal const string NameEN = "Kall Fimbulbringer";
        /// <summary>
        /// The last non-empty, trimmed key seen, from the probe or from a death. Null until one is
        /// seen.
        /// </summary>
        private static string s_prefabKey;
        /// <summary>
        /// Within this class, only ResetForTest clears it. Scoping the flag to one world is done by
        /// the caller through s_deathZone.
        /// </summary>
        private static bool s_deathRecorded;
        internal static string PrefabKey => s_prefabKey;
        internal static bool DeathRecorded => s_deathRecorded;

        internal static bool IsKallPrefab(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return false;
            var s = prefab;
            // Cuts at the first "(Clone)" anywhere in the name, so "FrozenKing_p3(Clone)" becomes
            // "FrozenKing_p3" and matches, while "Fader" does not.
            var o = s.IndexOf("(Clone)", StringComparison.Ordinal);
            if (o >= 0) s = s.Substring(0, o);
            s = s.Trim();
            for (int i = 0; i < PrefabNames.Length; i++)
                if (string.Equals(s, PrefabNames[i], StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        internal static void RememberPrefabKey(string key)
        {
            // Null or empty input is ignored, so an already remembered key is never wiped by a
            // keyless prefab.
            if (string.IsNullOrEmpty(key)) return;
            s_prefabKey = key.Trim();
        }

        internal static void NoteDeath() => s_deathRecorded = true;

        internal static void ResetForTest()
        {
            s_prefabKey = null;
            s_deathRecorded = false;
        }

        /// Klucz do ZoneSystem.SetGlobalKey w OnDeath: zapasowy mr_ tylko gdy prefab nie ma własnego klucza.
        internal static string KeyToSetOnDeath(string defeatSetGlobalKey)
        {
            // A whitespace-only key counts as no key, so "  " also yields FallbackKey.
            if (!string.IsNullOrEmpty(defeatSetGlobalKey) && defeatSetGlobalKey.Trim().Length > 0)
                return null;
            return FallbackKey;
        }

        internal static bool IsDefeated(Func<string, bool> hasKey, bool deathRecorded)
        {
            // Checks run in order: recorded death first, then the remembered prefab key, then the
            // fallback key. A world where the fallback was set earlier still counts after a prefab
            // key becomes known.
            if (deathRecorded) return true;
            if (hasKey == null) return false;
            if (!string.IsNullOrEmpty(s_prefabKey) && hasKey(s_prefabKey)) return true;
            return hasKey(FallbackKey);
        }

        internal static string DisplayName(bool en) => en ? NameEN : NamePL;

        /// Etap po Faderze +1 za pokonanego Kalla; bez Eikthyra albo przy etapie 0 — 0.
        internal static int TierWithKall(int baseTier, bool eikthyr, bool kallDefeated)
        {
            // For example, (7, true, true) gives 8 and (7, true, false) gives 7. (7, false, true)
            // and (0, true, true) both give 0, so a Kall defeat never lifts a zero tier.
            if (!eikthyr || baseTier <= 0) return 0;
            return baseTier + (kallDefeated ? 1 : 0);
        }

        internal static bool SelfTest(out string why)
        {
            // Resets the shared static state before starting and on every return path. Running it
            // therefore clears the remembered key and the death flag whichever way it ends.
            ResetForTest();
            if (!IsKallPrefab("FrozenKing") || !IsKallPrefab("FrozenKing_p2") || !IsKallPrefab("FrozenKing_p3(Clone)")
                || IsKallPrefab("Fader") || IsKallPrefab("Boar")) { why = "prefab FrozenKing / nie Fader"; ResetForTest(); return false; }
            if (KeyToSetOnDeath("defeated_frozenking") != null)
            { why = "gdy prefab ma klucz, nie ustawiaj zapasu"; ResetForTest(); return false; }
            if (KeyToSetOnDeath("") != FallbackKey || KeyToSetOnDeath(null) != FallbackKey)
            { why = "pusty klucz prefabu → zapas mr_defeated_frozenking"; ResetForTest(); return false; }
            if (IsDefeated(k => k == "defeated_fader", false)) { why = "sam Fader to nie Kall"; ResetForTest(); return false; }
            if (!IsDefeated(k => k == FallbackKey, false) || !IsDefeated(_ => false, true))
            { why = "zapasowy klucz albo zapis śmierci"; ResetForTest(); return false; }
            // The key must be remembered before this check; without it, IsDefeated would look only
            // at the fallback key.
            RememberPrefabKey("defeated_frozenking");
            if (!IsDefeated(k => k == "defeated_frozenking", false)) { why = "klucz z prefabu"; ResetForTest(); return false; }
            if (TierWithKall(7, true, true) != 8 || TierWithKall(7, true, false) != 7
                || TierWithKall(7, false, true) != 0 || TierWithKall(0, true, true) != 0)
            { why = "etap Sieci po Faderze +1, bez Eikthyra 0, bez podwojenia"; ResetForTest(); return false; }
            if (string.IsNullOrEmpty(NamePL) || string.IsNullOrEmpty(NameEN) || DisplayName(false) != NamePL || DisplayName(true) != NameEN)
            { why = "nazwy PL/EN"; ResetForTest(); return false; }
            ResetForTest();
            why = "Kall: klucz prefabu albo zapis śmierci, jeden etap po Faderze";
            return true;
        }
    }
}

/*
 * Changes how smelters standing inside a live fire zone treat blocked smoke and a missing roof, by
 * installing a Harmony postfix on Smelter.UpdateSmoke. TryApply must run first to install it.
 * After that, each UpdateSmoke call reads the game's own smoke and roof flags and overwrites them
 * with values from KenazSmelterRules. It also stores a per-machine code and reports changes to
 * that code through Diag. All per-machine state lives in three dictionaries keyed by
 * GetInstanceID, which Forget clears and EntriesOf counts.
 */
using HarmonyLib;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfKenaz
{
    internal static class KenazSmelterAir
    {
        internal static bool Hooked { get; private set; }
        internal static int Applied { get; private set; }

        // Liczba wpisow trzymanych dla danej maszyny.
        internal static int EntriesOf(int id)
        {
            // Each dictionary adds 1 when it holds the id, so the result is between 0 and 3.
            return (s_raw.ContainsKey(id) ? 1 : 0) + (s_logged.ContainsKey(id) ? 1 : 0) + (s_logAt.ContainsKey(id) ? 1 : 0);
        }

        internal static void Forget(int id)
        {
            s_raw.Remove(id);
            s_logged.Remove(id);
            s_logAt.Remove(id);
        }

        internal static void TryApply(Harmony h)
        {
            try
            {
                var m = AccessTools.Method(typeof(Smelter), "UpdateSmoke");
                if (m != null)
                {
                    // Hooked is set only after Patch returns without throwing, so it stays false
                    // if the method is missing or patching fails.
                    h.Patch(m, postfix: new HarmonyMethod(typeof(KenazSmelterAir), "UpdateSmokePost"));
                    Hooked = true;
                }
                else RuneOfKenazPlugin.Log?.LogWarning("0.40.519: brak Smelter.UpdateSmoke – huty w kręgu Kenaz jak w grze");
            }
            catch (System.Exception e) { MagiaLog.Site("KenazSmelterAir.TryApply", e); }
        }

        internal static bool InKenaz(Vector3 pos)
        {
            var all = FireZone.s_all;
            for (int i = 0; i < all.Count; i++)
            {
                var z = all[i];
                // A zone counts only when ZoneLive accepts its active and dispelling flags; null
                // entries are skipped.
                if (z == null || !KenazSmelterRules.ZoneLive(z.IsActive, z.IsDispelling)) continue;
                if (z.ContainsPoint(pos)) return true;
            }
            return false;
        }

        // Ostatni kod zapisany dla huty; 0 gdy brak.
        internal static int RawCode(Smelter s)
        {
            return s != null && s_raw.TryGetValue(s.GetInstanceID(), out int c) ? c : 0;
        }

        private static void UpdateSmokePost(Smelter __instance)
        {
            try
            {
                // With no fire zones at all, the raw and logged entries are dropped, but s_logAt
                // is kept, so the log spacing survives.
                if (__instance == null || FireZone.s_all.Count == 0)
                {
                    if (__instance != null && s_raw.Count > 0) { s_raw.Remove(__instance.GetInstanceID()); s_logged.Remove(__instance.GetInstanceID()); }
                    return;
                }
                int id = __instance.GetInstanceID();
                bool zone = InKenaz(__instance.transform.position);
                // The game's own flag values are read before they are overwritten below, so Code,
                // Skipped and Note always see the unmodified values.
                var rawBlocked = s_blocked(__instance);
                bool needRoof = __instance.m_requiresRoof;
                var rawRoof = s_roof(__instance);

                if (!zone)
                {
                    s_raw.Remove(id);
                    s_logged.Remove(id);
                    return;
                }

                RuneOfFehu.FehuSmelterPatch.TrackAny(__instance);

                s_blocked(__instance) = KenazSmelterRules.Blocked(true, rawBlocked);
                // The roof field is written only for smelters that require a roof.
                if (needRoof) s_roof(__instance) = KenazSmelterRules.HaveRoof(true, needRoof, rawRoof);

                int code = KenazSmelterRules.Code(true, rawBlocked, needRoof, rawRoof);
                s_raw[id] = code;
                // Applied counts calls, not distinct smelters, so one smelter adds to it on every
                // update where Skipped holds.
                if (KenazSmelterRules.Skipped(true, rawBlocked, needRoof, rawRoof)) Applied++;
                Diag(__instance, id, code, rawBlocked, needRoof, rawRoof);
            }
            catch (System.Exception ex)
            {
                MagiaLog.Once(RuneOfKenazPlugin.Log, "kenaz.smelter",
                    "0.40.519 huta w kręgu Kenaz: " + ex.Message, BepInEx.Logging.LogLevel.Warning);
            }
        }

        // Raportujemy tylko zmiane kodu.
        private static void Diag(Smelter s, int id, int code, bool rawBlocked, bool needRoof, bool rawRoof)
        {
            // A missing entry leaves last at 0, so a first code of 0 is never reported.
            s_logged.TryGetValue(id, out int last);
            if (last == code) return;
            var nv = s_nview(s);
            // Only the owner of the network view records and logs, so non-owners keep re-checking
            // on every call.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            // The code is stored before the empty-note check, so a change with no note is still
            // marked as seen.
            s_logged[id] = code;
            string note = KenazSmelterRules.Note(true, rawBlocked, needRoof, rawRoof);
            if (note.Length == 0) return;
            float now = Time.time;
            // -1 marks a machine that has never logged; MayLog receives it along with the current
            // time and LogGap.
            float at = s_logAt.TryGetValue(id, out float a) ? a : -1f;
            if (!KenazSmelterRules.MayLog(now, at, LogGap)) return;
            s_logAt[id] = now;
            RuneOfKenazPlugin.Log?.LogInfo("0.40.519: maszyna w kręgu Kenaz " + Utils.GetPrefabName(s.gameObject) + " – " + note);
        }

        internal const float LogGap = 5f;

        /// <summary>
        /// These bind private Smelter fields by name when the class is first used.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<Smelter, bool> s_blocked = HarmonyLib.AccessTools.FieldRefAccess<Smelter, bool>("m_blockedSmoke");
        private static readonly HarmonyLib.AccessTools.FieldRef<Smelter, bool> s_roof = HarmonyLib.AccessTools.FieldRefAccess<Smelter, bool>("m_haveRoof");
        private static readonly HarmonyLib.AccessTools.FieldRef<Smelter, ZNetView> s_nview = HarmonyLib.AccessTools.FieldRefAccess<Smelter, ZNetView>("m_nview");
        private static readonly System.Collections.Generic.Dictionary<int, int> s_raw = new System.Collections.Generic.Dictionary<int, int>(16);
        private static readonly System.Collections.Generic.Dictionary<int, int> s_logged = new System.Collections.Generic.Dictionary<int, int>(16);
        private static readonly System.Collections.Generic.Dictionary<int, float> s_logAt = new System.Collections.Generic.Dictionary<int, float>(16);
    }
}

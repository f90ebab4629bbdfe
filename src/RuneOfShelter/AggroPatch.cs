using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using HarmonyLib;
using BepInEx.Logging;
using MagiaRuniczna;

namespace RuneOfShelter
{
    // ---------- making mobs stop chasing inside the mist (0.16.0) ----------

    /// <summary>
    /// While a mist is up, hostile mobs whose target is hidden by the mist drop their
    /// target and their alert state. Once the target is no longer hidden, or the last
    /// mist is gone, each calmed mob has its alert cleared once more.
    /// </summary>
    internal static class AggroPatch
    {
        private static AccessTools.FieldRef<BaseAI, ZNetView> s_nview;
        private static AccessTools.FieldRef<BaseAI, Character> s_character;
        private static AccessTools.FieldRef<MonsterAI, Character> s_monsterTarget;
        private static AccessTools.FieldRef<MonsterAI, StaticTarget> s_monsterStatic;
        private static AccessTools.FieldRef<AnimalAI, Character> s_animalTarget;
        private static Action<BaseAI, float> s_idle;
        private static Action<BaseAI, bool> s_setAlerted;
        private static bool s_ready;
        private static float s_globalRetryAt;

        public static void TryApply(Harmony harmony)
        {
            try
            {
                s_nview = AccessTools.FieldRefAccess<BaseAI, ZNetView>("m_nview");
                s_character = AccessTools.FieldRefAccess<BaseAI, Character>("m_character");
                // Each target field is optional; a missing one only disables clearing that kind of
                // target.
                try { s_monsterTarget = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature"); } catch (Exception e) { MagiaLog.Site("AggroPatch.TryApply#1", e); }
                try { s_monsterStatic = AccessTools.FieldRefAccess<MonsterAI, StaticTarget>("m_targetStatic"); } catch (Exception e) { MagiaLog.Site("AggroPatch.TryApply#2", e); }
                try { s_animalTarget = AccessTools.FieldRefAccess<AnimalAI, Character>("m_target"); } catch (Exception e) { MagiaLog.Site("AggroPatch.TryApply#3", e); }

                var idle = AccessTools.Method(typeof(BaseAI), "IdleMovement", new[] { typeof(float) });
                var setAlerted = AccessTools.Method(typeof(BaseAI), "SetAlerted", new[] { typeof(bool) });
                if (idle != null) s_idle = AccessTools.MethodDelegate<Action<BaseAI, float>>(idle);
                if (setAlerted != null) s_setAlerted = AccessTools.MethodDelegate<Action<BaseAI, bool>>(setAlerted);

                var prefix = new HarmonyMethod(typeof(AggroPatch), nameof(Prefix));
                var monsterUIU = AccessTools.Method(typeof(MonsterAI), "UpdateAI", new[] { typeof(float) });
                var animalUIU = AccessTools.Method(typeof(AnimalAI), "UpdateAI", new[] { typeof(float) });
                if (monsterUIU != null) harmony.Patch(monsterUIU, prefix: prefix);
                if (animalUIU != null) harmony.Patch(animalUIU, prefix: prefix);

                // Animal-only patching does not arm the patch: s_ready needs the MonsterAI hook
                // and IdleMovement.
                s_ready = monsterUIU != null && s_idle != null;
                RuneOfShelterPlugin.Log.LogInfo("Gubienie celu w Mgielnym Całunie (0.40.591: bańka Othala bez zdejmowania celu): " + (s_ready ? "aktywne" : "niedostępne"));
            }
            catch (Exception e)
            {
                s_ready = false;
                RuneOfShelterPlugin.Log.LogWarning("Patch agro pominięty: " + e.Message);
            }
        }

        private static bool TargetHidden(Character t, bool selfInFog)
        {
            if (t == null) return false;
            if (MagiaFogCloud.Hides(t)) return true;
            // A mob standing in the mist loses only player targets; a target that is itself hidden
            // is lost whoever it is.
            return selfInFog && t.IsPlayer(); // a mob inside the mist loses PLAYERS only
        }

        /// <summary>True when this character treats any living player as an enemy.
        /// Players, tamed and dead characters are skipped. Falls back to the local
        /// player when the player list is empty or cannot be read.</summary>
        private static bool IsHostileToPlayers(Character ch)
        {
            if (ch == null || ch.IsPlayer() || ch.IsTamed() || ch.IsDead()) return false;
            try
            {
                var players = Player.GetAllPlayers();
                if (players == null || players.Count == 0)
                {
                    var lp0 = Player.m_localPlayer;
                    return lp0 != null && BaseAI.IsEnemy(ch, lp0);
                }
                for (int i = 0; i < players.Count; i++)
                {
                    var pl = players[i];
                    if (pl == null || pl.IsDead()) continue;
                    if (BaseAI.IsEnemy(ch, pl)) return true;
                }
            }
            catch { try { var lp = Player.m_localPlayer; return lp != null && BaseAI.IsEnemy(ch, lp); } catch (Exception e2) { MagiaLog.Site("AggroPatch.L115", e2);  return true; } }
            return false;
        }

        private static void ClearTargets(BaseAI ai)
        {
            switch (ai)
            {
                case MonsterAI m:
                    if (s_monsterTarget != null) s_monsterTarget(m) = null;
                    if (s_monsterStatic != null) s_monsterStatic(m) = null;
                    break;
                case AnimalAI a:
                    if (s_animalTarget != null) s_animalTarget(a) = null;
                    break;
            }
            // clearing only the target leaves the mob alert; drop the alert too
            if (s_setAlerted != null) s_setAlerted(ai, false);
        }

        private static bool Prefix(BaseAI __instance, float dt, ref bool __result)
        {
            try
            {
            if (!s_ready)
            {
                // bounded retry after a failure instead of staying disarmed for the session
                if (Time.time < s_globalRetryAt) return true;
                // Retry re-arms only on s_idle, so a mob AI type without a patched UpdateAI never
                // reaches here anyway.
                s_ready = s_idle != null;
                if (!s_ready) return true;
            }
            if (!MagiaFogCloud.AnyActive)
            {
                // no mist left: release each calmed mob exactly once
                var s = s_state.GetOrCreateValue(__instance);
                if (s.Calmed)
                {
                    s.Calmed = false;
                    try { if (s_setAlerted != null) s_setAlerted(__instance, false); } catch (Exception e) { MagiaLog.Site("RuneOfShelter/AggroPatch.Prefix#1", e); }
                }
                return true;
            }
            // only the owner of the mob decides
            var nvF = s_nview(__instance);
            // Only the owning client changes AI state, so peers do not fight over the same mob.
            if (nvF == null || !nvF.IsValid() || !nvF.IsOwner()) return true;
            var character = s_character(__instance);
            if (character == null || character.IsDead()) return true;
            // only creatures that treat players as enemies
            if (!IsHostileToPlayers(character)) return true;

            var me = ((Component)__instance).transform.position;
            bool selfInFog = MagiaFogCloud.AnyActive && MagiaFogCloud.Inside(me);

            var st = s_state.GetOrCreateValue(__instance);
            bool hidden = false;
            switch (__instance)
            {
                case MonsterAI monster when s_monsterTarget != null:
                    if (TargetHidden(s_monsterTarget(monster), selfInFog)) hidden = true;
                    break;
                case AnimalAI animal when s_animalTarget != null:
                    if (TargetHidden(s_animalTarget(animal), selfInFog)) hidden = true;
                    break;
            }
            // target visible again: release a calmed mob once
            if (!hidden)
            {
                if (st.Calmed)
                {
                    st.Calmed = false;
                    try { if (s_setAlerted != null) s_setAlerted(__instance, false); } catch (Exception e) { MagiaLog.Site("RuneOfShelter/AggroPatch.Prefix#2", e); }
                }
                return true;
            }
            ClearTargets(__instance);
            st.Calmed = true;
            // Always true: the original UpdateAI still runs, now without a target.
            return true;
            }
            catch (Exception e) { s_globalRetryAt = Time.time + 5f; s_ready = false; RuneOfShelterPlugin.Log.LogWarning("Agro – błąd (ponów za 5 s): " + e.Message); return true; }
        }

        private class State { public bool Calmed; }
        private static readonly ConditionalWeakTable<BaseAI, State> s_state = new ConditionalWeakTable<BaseAI, State>();
    }
}

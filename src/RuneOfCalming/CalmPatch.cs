/*
 * Harmony prefixes on AnimalAI.UpdateAI and MonsterAI.UpdateAI take over a creature's AI tick
 * while it is within reach of an active CalmCircle. On each tick the owning client clears the
 * creature's targets and alert state. It then lets the creature idle inside the circle's settle
 * zone, or walks it toward a random point near the circle's centre. TryApply resolves private
 * field refs and method delegates once and sets s_ready. TryCalm depends on that setup and turns
 * itself off by clearing s_ready on any exception. Per-AI State lives in a weak table, and the
 * target set is rebuilt only when the config key changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using MagiaRuniczna;

// Rune ᚹ (WUNJO) — mezmeryzowanie zwierząt. Zwierzęta kręcące się po runie ᚹ stają się
// spokojne: nie gonią, nie atakują, a w środku kręgu stoją grzecznie.

namespace RuneOfCalming
{
    internal static class CalmPatch
    {
        // Lista zwierząt: domyślnie Deer,Boar. Dopasowanie podciągiem prefabu.
        private static string s_listCache;
        /// <summary>
        /// Names from AttractCreatures, compared case-insensitively; s_listCache holds the config
        /// key this set was built from, and State.ListVersion is compared against it to know when
        /// IsTarget must be recomputed.
        /// </summary>
        private static readonly HashSet<string> s_targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Entries are tied to the BaseAI object's lifetime, so state disappears with the creature
        /// and needs no manual cleanup.
        /// </summary>
        private static readonly ConditionalWeakTable<BaseAI, State> s_state = new ConditionalWeakTable<BaseAI, State>();

        private class State
        {
            /// <summary>
            /// Together with ListVersion, makes IsTarget computed once per config key rather than
            /// every tick.
            /// </summary>
            public bool Checked;
            public bool IsTarget;   // prefab zwierzęcia pasuje do listy
            public string ListVersion;
            // Punkt łagodnego dojścia do środka okręgu – wylosowany względem okręgu.
            public Vector3 AttractPoint;
            /// <summary>
            /// Time.time deadline (5–11 s after picking) after which a fresh attract point is
            /// drawn, so the creature wanders a little inside the circle.
            /// </summary>
            public float AttractPointUntil;
            /// <summary>
            /// Instance ID of the circle the current point belongs to; switching circles forces a
            /// new point.
            /// </summary>
            public int CircleId;    // który okrąg ᚹ
            /// <summary>
            /// Guards MagiaRuneStats.AddSpec so a creature is counted once per AI instance, however
            /// many ticks it spends settled.
            /// </summary>
            public bool CountedCalm; // statystyka Wunjo: policz uspokojenie raz
        }

        // Przechwytujemy metody prywatne BaseAI:
        //   IdleMovement / MoveTo / SetAlerted – patrz niżej.
        private static AccessTools.FieldRef<BaseAI, ZNetView> s_nview;
        private static AccessTools.FieldRef<BaseAI, Character> s_character;
        private static AccessTools.FieldRef<AnimalAI, Character> s_animalTarget;
        private static AccessTools.FieldRef<MonsterAI, Character> s_monsterTarget;
        private static AccessTools.FieldRef<MonsterAI, StaticTarget> s_monsterStatic;
        /// <summary>
        /// These delegates call private BaseAI methods directly, with the AI instance as the first
        /// argument.
        /// </summary>
        private static Action<BaseAI, float> s_idle;
        private static Func<BaseAI, float, Vector3, float, bool, bool> s_moveTo;
        private static Action<BaseAI, bool> s_setAlerted;
        /// <summary>
        /// Gates TryCalm: true only when the AnimalAI prefix is installed and the idle and move
        /// delegates exist; cleared again on any runtime error.
        /// </summary>
        private static bool s_ready;
        private static bool s_monsterPatched;

        // Zwierzę w środku jest już uspokojone.
        private const float SettleFrac = 0.7f;
        // Punkt dojścia losowany blisko środka koła.
        private const float AttractPointMaxFrac = 0.48f;
        private const float AttractPointMinFrac = 0.05f;
        /// <summary>
        /// Stop distance handed to MoveTo when walking to the attract point.
        /// </summary>
        private const float MoveStopDist = 0.85f;

        public static void TryApply(Harmony harmony)
        {
            try
            {
                // These two refs are not individually wrapped like the target refs below, so a
                // failure here falls to the outer catch and leaves calming disabled.
                s_nview = AccessTools.FieldRefAccess<BaseAI, ZNetView>("m_nview");
                s_character = AccessTools.FieldRefAccess<BaseAI, Character>("m_character");
                // Target refs are optional: a failure is logged and the ref stays null, and
                // ForceCalm skips null refs.
                try { s_animalTarget = AccessTools.FieldRefAccess<AnimalAI, Character>("m_target"); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("CalmPatch.TryApply#1", ex);
                }
                try { s_monsterTarget = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature"); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("CalmPatch.TryApply#2", ex);
                }
                try { s_monsterStatic = AccessTools.FieldRefAccess<MonsterAI, StaticTarget>("m_targetStatic"); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("CalmPatch.TryApply#3", ex);
                }
                MethodInfo mi, mt, msa;
                {
                    mi = AccessTools.Method(typeof(BaseAI), "IdleMovement", new[] { typeof(float) });
                    mt = AccessTools.Method(typeof(BaseAI), "MoveTo", new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });
                    msa = AccessTools.Method(typeof(BaseAI), "SetAlerted", new[] { typeof(bool) });
                    // Delegates are built only for methods that were found; a missing IdleMovement
                    // or MoveTo later makes s_ready false.
                    if (mi != null) s_idle = AccessTools.MethodDelegate<Action<BaseAI, float>>(mi);
                    if (mt != null) s_moveTo = AccessTools.MethodDelegate<Func<BaseAI, float, Vector3, float, bool, bool>>(mt);
                    if (msa != null) s_setAlerted = AccessTools.MethodDelegate<Action<BaseAI, bool>>(msa);
                }
                HarmonyMethod preA = new HarmonyMethod(typeof(CalmPatch), nameof(PrefixAnimal));
                HarmonyMethod preM = new HarmonyMethod(typeof(CalmPatch), nameof(PrefixMonster));
                MethodInfo updA = AccessTools.Method(typeof(AnimalAI), "UpdateAI", new[] { typeof(float) });
                // The prefix returns false to skip the original UpdateAI for that tick.
                if (updA != null) harmony.Patch(updA, prefix: preA);
                MethodInfo updM = AccessTools.Method(typeof(MonsterAI), "UpdateAI", new[] { typeof(float) });
                if (updM != null) { harmony.Patch(updM, prefix: preM); s_monsterPatched = true; }

                // The MonsterAI patch is not required for s_ready; it only widens which AIs reach
                // TryCalm.
                s_ready = updA != null && s_idle != null && s_moveTo != null;
                RuneOfCalmingPlugin.Log.LogInfo("Oswajanie jeleni/dzików: " + (s_ready ? "aktywne" : "niedostępne") + " (AnimalAI" + (s_ready ? "+" : "-") + " MonsterAI" + (s_monsterPatched ? "+" : "-") + ")");
            }
            catch (Exception ex)
            {
                s_ready = false;
                RuneOfCalmingPlugin.Log.LogWarning("Patch oswajania pominięty: " + ex.Message);
            }
        }

        private static void RefreshList()
        {
            // The key mixes the main list, the Ultimate list (only when enabled) and the flag, so
            // toggling either list or the flag triggers a rebuild; the Ultimate names themselves
            // stay out of s_targets and are read through UltimateSet.
            string cur = RuneOfCalmingPlugin.AttractCreatures.Value ?? "Deer,Boar";
            string extra = "";
            if (RuneOfCalmingPlugin.UltimateExtraTypes.Value)
                extra = RuneOfCalmingPlugin.UltimateCreatures.Value ?? "";
            string key = cur + "|" + extra + "|" + (RuneOfCalmingPlugin.UltimateExtraTypes.Value ? "1" : "0");
            if (key == s_listCache) return;
            s_listCache = key;
            s_targets.Clear();
            foreach (string it in cur.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                if (it.Trim().Length > 0) s_targets.Add(it.Trim());
            // dopisz dzika zawsze gdy w liście jest jeleń
            if (s_targets.Contains("Deer") && !MatchesConfigured("Boar", s_targets))
                s_targets.Add("Boar");
        }

        /// <summary>
        /// Built fresh on every call; empty when the Ultimate flag is off, which makes
        /// MatchesConfigured return false.
        /// </summary>
        private static HashSet<string> UltimateSet()
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!RuneOfCalmingPlugin.UltimateExtraTypes.Value) return set;
            string src = RuneOfCalmingPlugin.UltimateCreatures.Value ?? "";
            foreach (string it in src.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                if (it.Trim().Length > 0) set.Add(it.Trim());
            return set;
        }

        /// <summary>
        /// Exact case-insensitive hit first, then substring: prefab "Boar_piggy" matches entry
        /// "Boar". Empty prefab or empty set gives false.
        /// </summary>
        private static bool MatchesConfigured(string prefab, HashSet<string> set)
        {
            if (string.IsNullOrEmpty(prefab) || set == null || set.Count == 0) return false;
            if (set.Contains(prefab)) return true;
            foreach (string it in set)
                if (!string.IsNullOrEmpty(it) && prefab.IndexOf(it, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            return false;
        }

        // Dowolny oswajalny gatunek (prefab z komponentem Tameable).
        // Cache prefab -> bool.
        private static readonly Dictionary<string, bool> s_tameable =
            new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        internal static bool IsTameableSpecies(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return false;
            bool v;
            // Only completed lookups are cached; a missing scene or prefab, or an exception,
            // returns false uncached so it is retried later.
            if (s_tameable.TryGetValue(prefab, out v)) return v;
            v = false;
            try
            {
                var zns = ZNetScene.instance;
                GameObject pref = zns != null ? zns.GetPrefab(prefab) : null;
                if (pref == null) return false;
                v = pref.GetComponent<Tameable>() != null;
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("CalmPatch.IsTameableSpecies", ex); return false; }
            s_tameable[prefab] = v;
            return v;
        }

        // Lista zwierzat + oswajalne gatunki + (na Ultimate) druga lista.
        private static bool IsAttractable(string prefab, int circleLevel)
        {
            // Ultimate names count only for circles of level 4 or higher, whereas the configured
            // list and tameable species count at any level.
            if (MatchesConfigured(prefab, s_targets)) return true;
            if (IsTameableSpecies(prefab)) return true;
            if (circleLevel >= 4 && MatchesConfigured(prefab, UltimateSet())) return true;
            return false;
        }

        private static string FamilyKey(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return "";
            // Boar is tested before Deer, so a name containing both belongs to Boar; names with
            // none of the three form their own family.
            if (prefab.IndexOf("Boar", StringComparison.OrdinalIgnoreCase) >= 0) return "Boar";
            if (prefab.IndexOf("Deer", StringComparison.OrdinalIgnoreCase) >= 0) return "Deer";
            if (prefab.IndexOf("Wolf", StringComparison.OrdinalIgnoreCase) >= 0) return "Wolf";
            return prefab;
        }

        private static bool IsCalmCandidate(Character ch)
        {
            if (ch == null || ch.IsDead()) return false;
            // An exception from IsTamed is logged and the creature is treated as untamed.
            try { if (ch.IsTamed()) return false; }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("CalmPatch.IsCalmCandidate#1", ex); }
            if (ch.GetComponent<AnimalAI>() != null) return true;
            if (ch.GetComponent<MonsterAI>() != null) return true;
            return false;
        }

        /// <summary>
        /// Grants a slot when fewer than MaxAnimals same-family attractable creatures are ahead of
        /// self, meaning nearer the centre. AttractPointMinFrac (0.05) is reused here as a distance
        /// tolerance, and near-ties are broken by lower instance ID. Example: cap 2, self at 6 m,
        /// others at 3 m and at 5.97 m with a lower ID, so counted reaches 2 and there is no slot.
        /// </summary>
        private static bool HasAnimalSlot(CalmCircle c, Character self, string prefab)
        {
            if (c == null || self == null) return false;
            // A MaxAnimals of zero or below still allows one creature.
            int cap = Mathf.Max(1, c.MaxAnimals);
            Vector3 center = c.GroundCenter;
            float maxR = c.AttractRange;
            float selfD = HorizDist(self.transform.position, center);
            if (selfD > maxR) return false;

            // Sloty liczymy względem środka koła: bliższe zwierzęta tej samej rodziny mają pierwszeństwo.
            {
                string fam = FamilyKey(prefab);
                int counted = 0;
                foreach (Character ch in Character.GetAllCharacters())
                {
                    if (ch == null || ch.IsDead() || ch == self) continue;
                    if (!IsCalmCandidate(ch)) continue;
                    string otherPref = Utils.GetPrefabName(ch.gameObject);
                    if (!IsAttractable(otherPref, c.Level)) continue;
                    if (FamilyKey(otherPref) != fam) continue;
                    float d = HorizDist(ch.transform.position, center);
                    if (d > maxR) continue;
                    if (d < selfD - AttractPointMinFrac) counted++;
                    else if (Mathf.Abs(d - selfD) <= AttractPointMinFrac && ch.GetInstanceID() < self.GetInstanceID())
                        counted++;
                    // Stops scanning as soon as the cap is reached.
                    if (counted >= cap) return false;
                }
                return counted < cap;
            }
        }

        static float HorizDist(Vector3 a, Vector3 b)
        {
            Vector3 d = a - b;
            // Height counts at 35%: an offset of (3, 4, 0) gives sqrt(9 + 1.96) ≈ 3.31 rather than
            // 5.
            d.y *= 0.35f;
            return d.magnitude;
        }

        /// <summary>Promień strefy uspokojenia: część promienia koła, ale nie mniej niż 0.4 m
        /// i nie bliżej niż 1.1 m od krawędzi.</summary>
        static float SettleRadius(CalmCircle c)
        {
            // Radius 4 gives min(2.8, 2.9) = 2.8; radius 2 gives min(1.4, 0.9) = 0.9, where the
            // edge margin wins.
            float R = Mathf.Max(0.5f, c.Radius);
            return Mathf.Min(R * SettleFrac, Mathf.Max(0.4f, R - 1.1f));
        }

        static bool IsDeepAttractPoint(CalmCircle c, Vector3 pos)
        {
            // A stored point that is no longer within 48% of the radius (at least 0.5) counts as
            // stale, and TryCalm re-picks it.
            return HorizDist(pos, c.GroundCenter) <= Mathf.Max(0.5f, c.Radius * AttractPointMaxFrac);
        }

        /// <summary>
        /// Skips inactive, dispelling, out-of-range or level-gated circles; deepInside reports
        /// whether the creature is within the chosen circle's settle radius.
        /// </summary>
        static CalmCircle FindBestCircle(Vector3 pos, Character self, string prefab, out bool deepInside)
        {
            deepInside = false;
            CalmCircle best = null;
            float bestMetric = float.MaxValue;
            var all = CalmCircle.s_all;
            for (int i = 0; i < all.Count; i++)
            {
                CalmCircle c = all[i];
                if (c == null || !c.IsActive || c.IsDispelling) continue;
                if (!IsAttractable(prefab, c.Level)) continue;

                float d = HorizDist(pos, c.GroundCenter);
                if (d > c.AttractRange) continue;

                bool inside = d <= SettleRadius(c);
                bool onCircle = d <= c.Radius;
                // Wewnątrz koła / na nim nie wymagaj wolnego slotu. Tylko z daleka sloty grają rolę ciągnięcia.
                if (!inside && !onCircle && !HasAnimalSlot(c, self, prefab)) continue;

                // Being inside shrinks the metric a hundredfold: 2 m inside one circle gives 0.02,
                // which beats 1 m from another circle (metric 1).
                float metric = inside ? d * 0.01f : d;   // preferuj okrąg, w którym zwierzę już jest, potem najbliższy
                if (metric < bestMetric)
                {
                    bestMetric = metric;
                    best = c;
                    deepInside = inside;
                }
            }
            return best;
        }

        private static Vector3 PickDeepAttractPoint(CalmCircle circle)
        {
            float ang = UnityEngine.Random.Range(0f, (float)(Math.PI * 2.0));
            float maxR = Mathf.Max(0.4f, circle.Radius * AttractPointMaxFrac);
            // Radius 5 gives maxR 2.4 and minR min(0.84, 0.25) = 0.25; the point keeps the
            // centre's height.
            float minR = Mathf.Min(maxR * 0.35f, circle.Radius * AttractPointMinFrac);
            float r = UnityEngine.Random.Range(minR, maxR);
            Vector3 ctr = circle.GroundCenter;
            return new Vector3(ctr.x + Mathf.Cos(ang) * r, ctr.y, ctr.z + Mathf.Sin(ang) * r);
        }

        /// <summary>Czyści cel zwierzęcia i zdejmuje stan alarmu.</summary>
        private static void ForceCalm(BaseAI ai)
        {
            var a = ai as AnimalAI;
            // Runs every tick while a circle is chosen, so any target reacquired by other game
            // code is dropped again.
            if (a != null && s_animalTarget != null) s_animalTarget(a) = null;
            var mo = ai as MonsterAI;
            if (mo != null)
            {
                if (s_monsterTarget != null) s_monsterTarget(mo) = null;
                if (s_monsterStatic != null) s_monsterStatic(mo) = null;
            }
            if (s_setAlerted != null) s_setAlerted(ai, false);
        }

        /// <summary>
        /// Harmony prefix: true from TryCalm means the tick was handled, so false is returned to
        /// skip the original, and __result stands in as its return value.
        /// </summary>
        private static bool PrefixAnimal(AnimalAI __instance, float dt, ref bool __result)
        {
            return !TryCalm(__instance, dt, ref __result);
        }

        private static bool PrefixMonster(MonsterAI __instance, float dt, ref bool __result)
        {
            return !TryCalm(__instance, dt, ref __result);
        }

        private static bool TryCalm(BaseAI ai, float dt, ref bool __result)
        {
            try
            {
                // Cheap checks come first; only the ZNetView owner drives the AI, so other clients
                // leave the creature to the owner.
                if (!s_ready || CalmCircle.s_all.Count == 0) return false;
                ZNetView nv = s_nview(ai);
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) return false;
                Character ch = s_character(ai);
                if (ch == null || ch.IsDead()) return false;
                // Oswojone zwierzęta pomijamy.
                try { if (ch.IsTamed()) return false; } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("CalmPatch.TryCalm#1", ex); }

                RefreshList();
                string prefab = Utils.GetPrefabName(ai.gameObject);
                // Creates a default State on first sight of this AI.
                var st = s_state.GetOrCreateValue(ai);
                if (!st.Checked || st.ListVersion != s_listCache)
                {
                    st.Checked = true;
                    st.ListVersion = s_listCache;
                    // Uses UltimateSet regardless of level; level gating happens later inside
                    // FindBestCircle via IsAttractable.
                    st.IsTarget = MatchesConfigured(prefab, s_targets)
                                  || MatchesConfigured(prefab, UltimateSet())
                                  || IsTameableSpecies(prefab);
                }
                if (!st.IsTarget) return false;

                bool onCircle;
                // onCircle receives deepInside, meaning the creature is within the settle radius,
                // not merely within the circle's radius.
                CalmCircle c = FindBestCircle(ai.transform.position, ch, prefab, out onCircle);
                if (c == null) return false;

                // Runs before idling or moving, so the tick never continues with a chase target or
                // alert state.
                ForceCalm(ai);
                // Znacznik HUD: widać, że zwierzę jest uspokajane, zanim wejdzie do kręgu.
                MagiaRuniczna.MagiaAllyHud.Mark(ch, c.OwnerPid, "uspokojony przez Wunjo", 4f);

                if (onCircle)
                {
                    if (!st.CountedCalm)
                    {
                        st.CountedCalm = true;
                        try { MagiaRuniczna.MagiaRuneStats.AddSpec(MagiaRuniczna.MagiaRuneId.Wunjo, 1f); }
                        catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("CalmPatch.TryCalm#2", ex); }
                    }
                    s_idle(ai, dt);      // stoi grzecznie
                    __result = true;
                    return true;
                }

                int circleId = c.GetInstanceID();
                // A new point is needed on a circle change, after the deadline, or when the old
                // point is no longer deep inside the current circle.
                bool needPoint = st.CircleId != circleId
                    || Time.time > st.AttractPointUntil
                    || !IsDeepAttractPoint(c, st.AttractPoint);
                if (needPoint)
                {
                    st.CircleId = circleId;
                    st.AttractPointUntil = Time.time + UnityEngine.Random.Range(5f, 11f);
                    st.AttractPoint = PickDeepAttractPoint(c);
                }
                // MoveTo's result is ignored; the tick is reported as handled either way.
                s_moveTo(ai, dt, st.AttractPoint, MoveStopDist, false);
                __result = true;
                return true;
            }
            catch (Exception ex)
            {
                // Any exception disables calming until restart, and the original UpdateAI runs for
                // this tick.
                RuneOfCalmingPlugin.Log.LogWarning("Oswajanie – błąd, wyłączam do restartu: " + ex.Message);
                s_ready = false;
                return false;
            }
        }
    }
}

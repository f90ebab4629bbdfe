/*
 * Player input and creature AI are hooked so that runes and rune lights stop weapon use and keep
 * listed creatures away or frozen in place. ControlsPatch hands its input gate and use arbiter to
 * shared MagiaRuniczna registries instead of patching Player.SetControls itself, and it clears
 * attack and block flags only for the local player. DeterrentListRules holds the creature list
 * defaults, migration of the older default, and self-tests that need no game objects.
 * DeterrentPatch puts one prefix on MonsterAI and AnimalAI UpdateAI that makes dazzled or in-range
 * creatures flee or stand still, and it registers blind RPCs on every Character's Awake. Dazzle
 * state lives both in a local time dictionary and in a networked status effect, and both also
 * cancel backstab bonuses in RPC_Damage.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace RuneOfLight
{
    /// <summary>
    /// Blokuje atak, drugi atak i blok, gdy runa jest w głównej ręce. Z samym
    /// grimoire w ręce blokuje tylko blok.
    /// </summary>
    internal static class ControlsPatch
    {
        /// <summary>
        /// Player.SetControls is only checked for existence; if it is missing, an error is logged
        /// and neither the gate nor the arbiter is registered. Any exception during registration is
        /// logged and not rethrown, so the plugin keeps loading without input blocking.
        /// </summary>
        public static void TryApply(Harmony harmony)
        {
            try
            {
                var original = AccessTools.Method(typeof(Player), "SetControls");
                if (original == null)
                {
                    RuneOfLightPlugin.Log.LogError(
                        "Nie znaleziono Player.SetControls – blokada ataku nie działa!");
                    return;
                }

                // Both registrations use the key "RuneOfLight" so the shared registries can tell
                // this module apart from other rune modules.
                MagiaRuniczna.MagiaControlsGate.Register(harmony, "RuneOfLight", Gate);
                // The arbiter gets the inverse of InteractPrefix, so it reports true exactly when
                // RuneCaster.WouldConsumeUse says the rune would take this use.
                MagiaRuniczna.MagiaUseArbiter.Register(
                    harmony, "RuneOfLight",
                    p => !InteractPrefix(p));
            }
            catch (System.Exception e)
            {
                RuneOfLightPlugin.Log.LogError("Patch sterowania nie powiódł się: " + e);
            }
        }

        /// <summary>
        /// Adapts the shared gate signature to Prefix; the seventh flag is passed through
        /// unchanged.
        /// </summary>
        private static void Gate(
            Player p, ref bool a, ref bool ah, ref bool s2, ref bool sh, ref bool b, ref bool bh, ref bool j)
        {
            Prefix(p, ref a, ref ah, ref s2, ref sh, ref b, ref bh);
        }

        /// <summary>
        /// Zbiorcza blokada ataku i ataku alternatywnego oraz bloku bronią.
        /// </summary>
        private static void Prefix(
            Player __instance,
            ref bool attack,
            ref bool attackHold,
            ref bool secondaryAttack,
            ref bool secondaryAttackHold,
            ref bool block,
            ref bool blockHold)
        {
            // Only the local player's input is touched, so remote Player instances keep their
            // flags.
            if (__instance == null || __instance != Player.m_localPlayer) { return; }

            // With no rune equipped, only block can be cleared, and only when SuppressBlock is on
            // and the grimoire counts as in hand for input.
            if (!RuneCaster.IsRuneEquipped(__instance))
            {
                // Samo trzymanie grimoire w ręce blokuje tylko blok
                if (RuneCaster.SuppressBlock &&
                    MagiaRuniczna.MagiaBookAccess.InHandForInput(__instance))
                {
                    block = false;
                    blockHold = false;
                }
                return;
            }

            // With a rune equipped, all six flags are cleared whatever the settings, so neither a
            // press nor a hold reaches the weapon.
            attack           = false;
            attackHold       = false;
            secondaryAttack  = false;
            secondaryAttackHold = false;
            block            = false;
            blockHold        = false;
        }

        /// <summary>
        /// Returns true (allow) for null or non-local players and when the check throws; it returns
        /// false only when WouldConsumeUse reports true.
        /// </summary>
        private static bool InteractPrefix(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer)
                return true;
            try
            {
                if (RuneCaster.WouldConsumeUse(__instance))
                    return false;
            }
            catch (System.Exception e)
            { MagiaRuniczna.MagiaLog.Site("RuneOfLight/ControlsPatch.InteractPrefix#1", e); }
            return true;
        }
    }

    /// <summary>
    /// Lista stworów odstraszanych światłem. Domyślnie Greyling, Greydwarf, Boar,
    /// Neck, Deathsquito, Leech, Tick i Bat.
    /// </summary>
    internal static class DeterrentListRules
    {
        internal const string Default = "Greyling,Greydwarf,Boar,Neck,Deathsquito,Leech,Tick,Bat";
        /// <summary>
        /// Migrate rewrites exactly this five-name list to Default; any other list the user typed
        /// is kept.
        /// </summary>
        internal const string OldDefault = "Greyling,Greydwarf,Boar,Neck,Deathsquito";
        internal const string MigrateKey = "OdstraszaneStworyMigracja505V1";
        /// <summary>
        /// Spaces are removed and semicolons become commas only for the comparison. For example "
        /// greyling, Greydwarf,Boar ,Neck,Deathsquito" normalises to
        /// "greyling,Greydwarf,Boar,Neck,Deathsquito", matches OldDefault ignoring case and returns
        /// Default; a non-matching value comes back with its original spacing, and null stays null.
        /// </summary>
        internal static string Migrate(string v)
        {
            if (v == null) return v;
            string p = v.Replace(" ", "").Replace(";", ",");
            return string.Equals(p, OldDefault, System.StringComparison.OrdinalIgnoreCase)
                ? Default : v;
        }

        // Szybkie wyjście, gdy nikt nie jest oślepiony, a odstraszanie jest
        // wyłączone albo nie ma żadnego światła.
        internal static bool SkipEarly(int dazzled, bool enabled, bool anyLight)
        { return dazzled <= 0 && (!enabled || !anyLight); }

        /// <summary>
        /// Checks the SkipEarly truth table: it must exit when nothing is dazzled and deterrence is
        /// off or there is no light, and it must not exit when any creature is dazzled, even with
        /// no light.
        /// </summary>
        internal static bool SelfTest508(out string detail)
        {
            detail = "";
            if (!SkipEarly(0, true, false) || !SkipEarly(0, false, true) || !SkipEarly(0, false, false))
            { detail = "brak światła albo wyłączone – ma wyjść od razu"; return false; }
            if (SkipEarly(0, true, true))
            { detail = "jest światło i włączone – nie wolno wyjść"; return false; }
            if (SkipEarly(1, false, false) || SkipEarly(3, true, false))
            { detail = "oślepiony stwór – nie wolno wyjść (oślepienie działa bez światła)"; return false; }
            return true;
        }

        /// <summary>Testy – bez referencji do gry.</summary>
        internal static bool SelfTest(out string detail)
        {
            // Covers the old list with and without spacing, lists that must stay untouched
            // (custom, Default, empty, null), and that Leech is in Default.
            detail = "";
            if (Migrate(OldDefault) != Default || Migrate(" greyling, Greydwarf,Boar ,Neck,Deathsquito") != Default)
            { detail = "dawna lista"; return false; }
            if (Migrate("Greyling,Boar") != "Greyling,Boar" || Migrate(Default) != Default || Migrate("") != "" || Migrate(null) != null)
            { detail = "własna lista"; return false; }
            if (Default.IndexOf("Leech", System.StringComparison.Ordinal) < 0)
            { detail = "Leech"; return false; }
            return true;
        }
    }

    /// <summary>
    /// Holds the deterrence state and the Harmony hooks; everything is gated by s_ready, which
    /// TryApply sets.
    /// </summary>
    internal static class DeterrentPatch
    {
        /// <summary>
        /// Last raw config string seen. RefreshList rebuilds s_targets only when it changes, and
        /// each State compares ListVersion against it to recheck its prefab.
        /// </summary>
        private static string s_listCache;
        /// <summary>
        /// A ConditionalWeakTable ties each State to its BaseAI, so entries go away with the AI
        /// without explicit cleanup.
        /// </summary>
        private static readonly ConditionalWeakTable<BaseAI, State> s_state = new ConditionalWeakTable<BaseAI, State>();
        private class State
        {
            /// <summary>
            /// Checked and IsTarget cache the prefab list lookup; Fleeing widens the radius by the
            /// margin; Source627 is the last nearest light; NextMark627 limits mark RPCs to one per
            /// second.
            /// </summary>
            public bool Checked, IsTarget, Fleeing;
            public RuneLight Source627;
            public float NextMark627;
            public string ListVersion;
        }
        /// <summary>
        /// Case-insensitive, so "boar" in the config matches a Boar prefab.
        /// </summary>
        private static System.Collections.Generic.HashSet<string> s_targets =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// These two field refs and s_flee are resolved first in TryApply; a failure there aborts
        /// the whole setup and leaves s_ready false.
        /// </summary>
        private static AccessTools.FieldRef<BaseAI, ZNetView> s_nview;
        private static AccessTools.FieldRef<BaseAI, Character> s_character;
        // Monster i Animal mają swoje cele (m_targetCreature / m_target), a BaseAI nie
        private static AccessTools.FieldRef<MonsterAI, Character> s_monsterTarget;
        /// <summary>
        /// Optional refs, each resolved in its own try; one that stays null is skipped wherever
        /// targets are cleared.
        /// </summary>
        private static AccessTools.FieldRef<MonsterAI, StaticTarget> s_monsterStatic;
        private static AccessTools.FieldRef<AnimalAI, Character> s_animalTarget;
        /// <summary>
        /// Open-instance delegate to BaseAI.Flee(float, Vector3), created with virtual dispatch so
        /// subclass overrides run.
        /// </summary>
        private static System.Func<BaseAI, float, Vector3, bool> s_flee;

        /// <summary>
        /// Maps a character to the Time.time at which its local dazzle ends. Entries are removed
        /// only by the AI prefix (expired or dead), and any entry keeps SkipEarly from exiting
        /// early.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<Character, float>
            s_dazzle = new System.Collections.Generic.Dictionary<Character, float>();
        /// <summary>
        /// True only when MonsterAI.UpdateAI was found and patched; Prefix sets it back to false on
        /// any exception, which disables deterrence until restart.
        /// </summary>
        private static bool s_ready;
        /// <summary>Ciosy w plecy oślepionego stwora bez premii – diagnostyka.</summary>
        internal static int BackstabsBlocked;

        /// <summary>
        /// AnyActiveLight caches its answer per frame, since the prefix runs for every creature and
        /// can ask twice in one call.
        /// </summary>
        private static int s_lightFrame = -1;
        private static bool s_anyLight;

        /// <summary>Przerywa bieżący atak przyczepionego stwora.</summary>
        internal static bool Detach(Character ch)
        {
            // Only an attached Humanoid with a current attack is stopped; the m_currentAttack ref
            // is resolved on first use, and each stop is counted in Detached.
            try
            {
                Humanoid h = ch as Humanoid;
                if (h == null || !h.IsAttached()) return false;
                if (s_attack == null)
                    s_attack = AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
                Attack atk = s_attack.Invoke(h);
                if (atk == null) return false;
                atk.Stop();
                Detached++;
                return true;
            }
            catch (System.Exception e)
            { MagiaRuniczna.MagiaLog.Site("DeterrentPatch.Detach", e); return false; }
        }

        /// <summary>
        /// Handler for this name sets the local dazzle on whichever peer receives it, capped at a
        /// third of ShotCostFor(4, 1f).
        /// </summary>
        internal const string RpcBlind = "SowiloOslep";
        private static AccessTools.FieldRef<Humanoid, Attack> s_attack;
        /// <summary>Przerwane ataki – diagnostyka.</summary>
        internal static int Detached;

        public static void TryApply(Harmony harmony)
        {
            try
            {
                s_nview     = AccessTools.FieldRefAccess<BaseAI, ZNetView>("m_nview");
                s_character = AccessTools.FieldRefAccess<BaseAI, Character>("m_character");
                // Flee is looked up by its exact (float, Vector3) signature.
                s_flee      = AccessTools.MethodDelegate<System.Func<BaseAI, float, Vector3, bool>>(
                    AccessTools.Method(typeof(BaseAI), "Flee",
                        new[] { typeof(float), typeof(Vector3) }),
                    null, true);

                try { s_monsterTarget = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature"); }
                catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("DeterrentPatch.TryApply#1", e); }
                try { s_monsterStatic = AccessTools.FieldRefAccess<MonsterAI, StaticTarget>("m_targetStatic"); }
                catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("DeterrentPatch.TryApply#2", e); }
                try { s_animalTarget = AccessTools.FieldRefAccess<AnimalAI, Character>("m_target"); }
                catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("DeterrentPatch.TryApply#3", e); }

                // The same Prefix serves both AI types through the shared BaseAI parameter.
                var pre = new HarmonyMethod(typeof(DeterrentPatch), nameof(Prefix));
                var mOrig = AccessTools.Method(typeof(MonsterAI), "UpdateAI", new[] { typeof(float) });
                var aOrig = AccessTools.Method(typeof(AnimalAI), "UpdateAI", new[] { typeof(float) });
                if (mOrig != null)
                    harmony.Patch(mOrig, prefix: pre);
                if (aOrig != null)
                    harmony.Patch(aOrig, prefix: pre);

                // RPC oślepienia rejestrowane przy Awake każdej postaci.
                var chAwake = AccessTools.Method(typeof(Character), "Awake");
                if (chAwake != null)
                    harmony.Patch(chAwake,
                        postfix: new HarmonyMethod(typeof(DeterrentPatch), nameof(RegisterBlind)));

                // Oślepiony stwór nie dostaje premii za cios w plecy.
                var dmg = AccessTools.Method(typeof(Character), "RPC_Damage");
                if (dmg != null)
                    harmony.Patch(dmg, prefix: new HarmonyMethod(typeof(DeterrentPatch), nameof(DamagePrefix)));

                // Only the MonsterAI hook decides readiness; an AnimalAI hook alone does not
                // enable deterrence.
                s_ready = mOrig != null;
                RuneOfLightPlugin.Log.LogInfo(
                    "Odstraszanie (poziom 4): " + (s_ready ? "aktywne" : "niedostępne"));
            }
            catch (System.Exception e)
            {
                s_ready = false;
                RuneOfLightPlugin.Log.LogWarning("Patch odstraszania pominięty: " + e.Message);
            }
        }

        /// <summary>
        /// A null config counts as "". Entries split on commas and semicolons and are trimmed, so
        /// "Boar; Neck,," gives {Boar, Neck}; duplicates collapse in the set.
        /// </summary>
        private static void RefreshList()
        {
            string v = RuneOfLightPlugin.DeterrentCreatures.Value ?? "";
            if (v == s_listCache)
            {
                return;
            }
            s_listCache = v;
            s_targets.Clear();
            foreach (string t in v.Split(new[] { ',', ';' },
                System.StringSplitOptions.RemoveEmptyEntries))
            {
                if (t.Trim().Length > 0) s_targets.Add(t.Trim());
            }
        }

        /// <summary>Rejestruje RPC oślepienia na postaci.</summary>
        private static void RegisterBlind(Character __instance)
        {
            // Runs as a postfix on every Character.Awake and registers three RPCs on its ZNetView;
            // characters without one get none.
            if (__instance == null) return;
            ZNetView nv = __instance.GetComponent<ZNetView>();
            if (nv == null) return;
            try
            {
                // Players and non-finite durations are ignored; the duration is clamped to a third
                // of ShotCostFor(4, 1f) before Dazzle.
                nv.Register<float>(RpcBlind, (long sender, float seconds) =>
                {
                    if (__instance.IsPlayer() || !MagiaRuniczna.MagiaTx.Finite(seconds)) return;
                    float cap = RuneOfLightPlugin.ShotCostFor(4, 1f) / 3f;
                    Dazzle(__instance, Mathf.Min(seconds, cap));
                });
                // Only the owner applies this blind. Players, tamed and dead characters are
                // rejected, the duration must be finite, positive and within the cap, and the
                // sender must control pid and be within RangeFor(4) + 3.5 of this character.
                nv.Register<float, long>("SowiloBlind627",
                    (long sender, float seconds, long pid) =>
                    {
                        if (!nv.IsValid() || !nv.IsOwner() ||
                            __instance.IsPlayer() || __instance.IsTamed() || __instance.IsDead()) return;
                        float cap = RuneOfLightPlugin.ShotCostFor(4, 1f) / 3f;
                        if (!MagiaRuniczna.MagiaTx.Finite(seconds) || seconds <= 0f || seconds > cap) return;
                        if (!MagiaRuniczna.MagiaPeerIdentity.ControlsCharacter(sender, pid) ||
                            !MagiaRuniczna.MagiaPeerIdentity.Matches(
                                sender, pid, __instance.transform.position,
                                RuneOfLightPlugin.RangeFor(4) + 3.5f)) return;
                        SEMan seO = __instance.GetSEMan();
                        if (seO == null) return;
                        // Powtórne dotknięcie odświeża czas, ale nie skraca dłuższego oślepienia.
                        StatusEffect cur = seO.GetStatusEffect(MagiaRuniczna.MagiaEnchantSowilo.BlindHash);
                        // With 5 s remaining and a 3 s request, ttl becomes 5, so a shorter touch
                        // never cuts a longer blind.
                        float remain = cur != null ? cur.GetRemaningTime() : 0f;
                        StatusEffect got = seO.AddStatusEffect(MagiaRuniczna.MagiaEnchantSowilo.BlindHash, true,
                            0, 0f, -1);
                        if (got == null) return;
                        got.m_ttl = Mathf.Max(seconds, remain);
                        got.ResetTime();
                        // The requested duration, not the effective ttl, is broadcast so every
                        // peer shows the stars.
                        nv.InvokeRPC(ZNetView.Everybody, "SowiloMark627", seconds);
                    });
                nv.Register<float>("SowiloMark627",
                    (long sender, float seconds) =>
                    {
                        // Marks are accepted only from the ZDO's current owner and with a finite,
                        // positive duration within the same cap.
                        if (!nv.IsValid() || nv.GetZDO().GetOwner() != sender ||
                            !MagiaRuniczna.MagiaTx.Finite(seconds) || seconds <= 0f ||
                            seconds > RuneOfLightPlugin.ShotCostFor(4, 1f) / 3f) return;
                        // Dedykowany serwer nie pokazuje gwiazd.
                        if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
                        SowiloStars.Show(__instance, seconds);
                    });
            }
            catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("DeterrentPatch.RegisterBlind#1", e); }
        }

        /// <summary>
        /// Lasts at least one second: at Time.time 100 with seconds 0.2, until is 101. An existing
        /// later end time is kept, and stars are skipped on a dedicated server.
        /// </summary>
        internal static void Dazzle(Character ch, float seconds)
        {
            if (ch == null) return;
            // Nowe dotknięcie odświeża czas, ale nie skraca dłuższego oślepienia.
            float until = Time.time + Mathf.Max(1f, seconds);
            float cur;
            if (!s_dazzle.TryGetValue(ch, out cur) || cur < until) s_dazzle[ch] = until;
            if (ZNet.instance == null || !ZNet.instance.IsDedicated())
                SowiloStars.Show(ch, Mathf.Max(1f, seconds));

            // Stumble tylko u właściciela.
            ZNetView nv = ch.GetComponent<ZNetView>();
            // Returns only when a valid view exists and is not owned here; with no view or an
            // invalid one, the stumble still runs.
            if (nv != null && nv.IsValid() && !nv.IsOwner()) return;
            Stumble(ch);
        }

        /// <summary>
        /// Zeroes the move direction of a living character; failures are logged.
        /// </summary>
        private static void Stumble(Character ch)
        {
            if (ch == null || ch.IsDead()) return;
            try { ch.SetMoveDir(Vector3.zero); }
            catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("DeterrentPatch.Stumble#1", e); }
        }

        /// <summary>Oślepienie lokalne albo przez status w SEMan.</summary>
        internal static bool Blinded(Character ch)
        {
            // The local dictionary is checked first without removing expired entries; otherwise
            // the networked blind status decides.
            if (ch == null) return false;
            float until;
            if (s_dazzle.TryGetValue(ch, out until) && Time.time < until) return true;
            SEMan se = ch.GetSEMan();
            return se != null && se.HaveStatusEffect(MagiaRuniczna.MagiaEnchantSowilo.BlindHash);
        }

        /// <summary>
        /// Only bonuses above 1 on non-player, blinded targets are reset to 1, which removes the
        /// multiplier; each reset is counted.
        /// </summary>
        private static void DamagePrefix(Character __instance, HitData hit)
        {
            try
            {
                if (hit == null || hit.m_backstabBonus <= 1f) return;
                if (__instance == null || __instance.IsPlayer() || !Blinded(__instance)) return;
                hit.m_backstabBonus = 1f;
                BackstabsBlocked++;
            }
            catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("DeterrentPatch.DamagePrefix", e); }
        }

        /// <summary>
        /// Clears every known target, stops movement, breaks the current attack and stumbles the
        /// character; the caller then returns false, so this frame's UpdateAI result is true.
        /// </summary>
        private static void Freeze(BaseAI ai, Character ch, ref bool result)
        {
            MonsterAI ma = ai as MonsterAI;
            if (ma != null)
            {
                if (s_monsterTarget != null) s_monsterTarget(ma) = null;
                if (s_monsterStatic != null) s_monsterStatic(ma) = null;
            }
            else
            {
                AnimalAI an = ai as AnimalAI;
                if (an != null && s_animalTarget != null) s_animalTarget(an) = null;
            }
            try { ai.StopMoving(); }
            catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("DeterrentPatch.Freeze#1", e); }
            Detach(ch);
            Stumble(ch);
            result = true;
        }

        /// <summary>
        /// An active light counts if it is not carried, or if it is carried and deters at level 4;
        /// that level is fixed here, not taken from DeterrentMinLevel.
        /// </summary>
        private static bool AnyActiveLight()
        {
            int f = Time.frameCount;
            if (f == s_lightFrame) return s_anyLight;
            s_lightFrame = f;
            bool any = false;
            var all = RuneLight.s_all;
            for (int i = 0; i < all.Count; i++)
            {
                RuneLight r = all[i];
                if (r == null || !r.IsActive) continue;
                // niesione światło liczy się tylko, gdy odstrasza
                if (r.IsCarried && !r.Deterrent627(4)) continue;
                any = true; break;
            }
            s_anyLight = any;
            return any;
        }

        /// <summary>
        /// Refreshes the list and matches the object's prefab name against it.
        /// </summary>
        internal static bool IsWeak(GameObject go)
        {
            if (go == null) return false;
            RefreshList();
            string prefab = Utils.GetPrefabName(go);
            return s_targets.Contains(prefab);
        }

        /// <summary>
        /// Relies on Deterrent627 alone and does not check IsActive.
        /// </summary>
        private static bool AnyDeterrentLight(int minLevel)
        {
            var all = RuneLight.s_all;
            for (int i = 0; i < all.Count; i++)
            {
                RuneLight r = all[i];
                if (r != null && r.Deterrent627(minLevel)) return true;
            }
            return false;
        }

        /// <summary>
        /// Only list targets are held. The nearest active, uncarried puddle that is not Concept627
        /// wins, with height counted at half: 3 m across and 2 m up gives (3,1,0), about 3.16,
        /// inside a radius of 4. With no puddle, from stays at the character's own position.
        /// </summary>
        private static bool HoldingPuddle(Character ch, bool weak, out Vector3 from)
        {
            from = ch != null ? ch.transform.position : default(Vector3);
            if (ch == null || !weak) return false;
            var all = RuneLight.s_all;
            Vector3 p = ch.transform.position;
            float best = float.MaxValue;
            bool found = false;
            for (int i = 0; i < all.Count; i++)
            {
                RuneLight r = all[i];
                if (r == null || !r.IsActive || !r.Puddle || r.IsCarried || r.Concept627) continue;
                Vector3 d = p - r.Center; d.y *= 0.5f;
                if (d.magnitude > r.Radius || d.magnitude >= best) continue;
                best = d.magnitude; from = r.Center; found = true;
            }
            return found;
        }

        /// <summary>
        /// Clears targets, breaks any attack and flees from the puddle centre; it always reports
        /// true and sets result.
        /// </summary>
        private static bool HoldStill(BaseAI ai, float dt, Vector3 from, ref bool result)
        {
            MonsterAI ma = ai as MonsterAI;
            if (ma != null)
            {
                if (s_monsterTarget != null) s_monsterTarget(ma) = null;
                if (s_monsterStatic != null) s_monsterStatic(ma) = null;
            }
            else
            {
                AnimalAI an = ai as AnimalAI;
                if (an != null && s_animalTarget != null) s_animalTarget(an) = null;
            }
            Detach(s_character(ai));
            if (s_flee != null) s_flee(ai, dt, from);
            result = true; return true;
        }

        /// <summary>
        /// Returning true runs the original UpdateAI; returning false skips it, and __result
        /// becomes UpdateAI's return value.
        /// </summary>
        private static bool Prefix(BaseAI __instance, float dt, ref bool __result)
        {
            try
            {
                if (!s_ready) return true;
                if (DeterrentListRules.SkipEarly(
                    s_dazzle.Count, RuneOfLightPlugin.DeterrentEnabled.Value, AnyActiveLight())) return true;

                ZNetView nv = s_nview(__instance);
                // Only the owning peer changes the AI, so peers do not fight over a creature.
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) return true;
                Character ch = s_character(__instance);
                if (ch == null || ch.IsTamed()) return true;
                // Dead characters drop their dazzle entry so it no longer blocks the early exit.
                if (ch.IsDead()) { s_dazzle.Remove(ch); return true; }
                float until;
                if (s_dazzle.TryGetValue(ch, out until))
                {
                    // Expired entries are removed lazily here; an active dazzle freezes the
                    // creature even with deterrence disabled.
                    if (Time.time >= until) s_dazzle.Remove(ch);
                    else { Freeze(__instance, ch, ref __result); return false; }
                }

                // Oślepiony stwór stoi niezależnie od ustawień odstraszania.
                if (!RuneOfLightPlugin.DeterrentEnabled.Value) return true;
                // Checks the memoised light state a second time, which costs nothing within the
                // same frame.
                if (!AnyActiveLight()) return true;
                RefreshList();
                State st = s_state.GetOrCreateValue(__instance);
                // IsTarget is recomputed whenever the list text changes, not just once per AI.
                if (!st.Checked || st.ListVersion != s_listCache)
                {
                    st.Checked = true; st.ListVersion = s_listCache;
                    st.IsTarget = s_targets.Contains(Utils.GetPrefabName(__instance.gameObject));
                }
                Vector3 holdFrom;
                // Puddle holding comes before the minimum-level check, so puddles work even when
                // no light reaches DeterrentMinLevel.
                if (HoldingPuddle(ch, st.IsTarget, out holdFrom)) { HoldStill(__instance, dt, holdFrom, ref __result); return false; }

                int minLevel = RuneOfLightPlugin.DeterrentMinLevel.Value;
                if (RuneLight.s_all.Count == 0 || !AnyDeterrentLight(minLevel)) return true;
                if (!st.IsTarget) return true;

                Vector3 me = __instance.transform.position;
                // Negative margins count as 0. With radius 6 and margin 2, a creature starts
                // fleeing under 6 and keeps fleeing until 8; one that is not fleeing at 7 is
                // ignored.
                float margin = Mathf.Max(0f, RuneOfLightPlugin.DeterrentMargin.Value);
                RuneLight nearest = null;
                float nearestDist = float.MaxValue;
                var all = RuneLight.s_all;
                for (int i = 0; i < all.Count; i++)
                {
                    RuneLight r = all[i];
                    if (r == null || !r.Deterrent627(minLevel)) continue;
                    Vector3 d = me - r.Center; d.y *= 0.5f; // wysokość liczy się o połowę
                    float dist = d.magnitude;
                    float radius = r.Radius + (st.Fleeing ? margin : 0f);
                    if (dist < radius && dist < nearestDist)
                    { nearestDist = dist; nearest = r; }
                }

                // Leaving every radius resets Fleeing, so the next entry uses the plain radius
                // again.
                if (nearest == null)
                {
                    st.Fleeing = false;
                    return true; // poza zasięgiem: stwór podchodzi normalnie
                }

                // For Concept627 lights, a one-second mark is sent when the creature starts
                // fleeing or switches source, at most once per second per AI.
                if ((!st.Fleeing || !ReferenceEquals(st.Source627, nearest)) &&
                    nearest.Concept627 && Time.time >= st.NextMark627)
                {
                    st.NextMark627 = Time.time + 1f;
                    ZNetView cacheNv = ch.GetComponent<ZNetView>();
                    if (cacheNv != null && cacheNv.IsValid() && cacheNv.IsOwner())
                        cacheNv.InvokeRPC(ZNetView.Everybody, "SowiloMark627", 1f);
                }
                st.Source627 = nearest;
                st.Fleeing = true;
                Detach(ch);
                MonsterAI mon = __instance as MonsterAI;
                if (mon != null)
                {
                    if (s_monsterTarget != null) s_monsterTarget(mon) = null;
                    if (s_monsterStatic != null) s_monsterStatic(mon) = null;
                }
                else
                {
                    AnimalAI anim = __instance as AnimalAI;
                    if (anim != null && s_animalTarget != null) s_animalTarget(anim) = null;
                }
                // Flees away from the nearest light's centre after clearing targets, so this
                // frame's UpdateAI neither attacks nor approaches.
                s_flee(__instance, dt, nearest.Center);
                __result = true;
                return false; // UpdateAI nie dojdzie do atakowania ani podchodzenia
            }
            catch (System.Exception e)
            {
                // Any failure disables deterrence until restart and lets the original UpdateAI
                // run.
                RuneOfLightPlugin.Log.LogWarning("Odstraszanie – błąd, wyłączam do restartu: " + e.Message);
                s_ready = false;
                return true;
            }
        }
    }
}

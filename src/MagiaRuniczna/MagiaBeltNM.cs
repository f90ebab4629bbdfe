/*
 * Runs the Naudiz and Mannaz belt effects, each enabled when MagiaBeltEihwaz.Copies reports at
 * least one copy of its id. Naudiz effects are pulled by the drain code through the multiplier
 * getters and OnDrain, while Mannaz effects act on enemies that RuneOfMannaz reports as marked.
 * Init must run once with a Harmony instance: it hooks incoming damage, outgoing damage and drop
 * generation, registers two slowing status effects, and starts a Ticker that scans marked enemies
 * twice a second. Effects with a proc cost pay it through Spend, and every hook swallows and logs
 * its own exceptions.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>0.40.835 — 10 efektów Naudiza i 10 efektów Mannaza.</summary>
    internal static class MagiaBeltNM
    {
        /// <summary>
        /// Stable hash of FearSE's name, used to look up the slow applied by Naudiz_8.
        /// </summary>
        internal static readonly int FearHash =
            StringExtensionMethods.GetStableHashCode("MR_PasNaudizGlod");

        /// <summary>
        /// Stable hash of ChaseSE's name, used for the slow the Ticker keeps on marked enemies.
        /// </summary>
        internal static readonly int ChaseHash =
            StringExtensionMethods.GetStableHashCode("MR_PasMannazNagonka");

        internal const string FearSE = "MR_PasNaudizGlod";
        internal const string ChaseSE = "MR_PasMannazNagonka";

        /// <summary>
        /// Set by the first Init call that has a Harmony instance, so later calls do nothing.
        /// </summary>
        private static bool s_patched;

        /// <summary>
        /// Counters raised each time an effect fires: bursts, instant heals, critical hits, alerts,
        /// doubled drops and eye procs. Nothing here resets them.
        /// </summary>
        internal static int Bursts, HealsNow, WeakSpots, Alerts, Loot, Eyes;
        /// <summary>
        /// Time of the last paid Mannaz_10 proc. It starts at -1, before any proc.
        /// </summary>
        private static float s_eyeAt = -1f;

        private static int N(string id) => MagiaBeltEihwaz.Copies(id);

        /// <summary>
        /// Takes the cost from the catalog entry, or uses def when the id has no entry. A proc is
        /// reported to MagiaPasProbe only when the essence was actually spent.
        /// </summary>
        private static bool Spend(string id, float def)
        {
            MagiaBeltEffectDef d = MagiaBeltCatalog.Get(id);
            bool ok = MagiaBeltState.TrySpendProc(d != null ? d.Cost : def);
            if (ok) MagiaPasProbe.Fired(id);
            return ok;
        }

        // ====================================================================
        // Czy wróg jest oznaczony runą Mannaza (aktywny plugin Rune of Mannaz)
        // ====================================================================
        internal static bool Marked(Character c)
        {
            // Any exception from the Mannaz plugin is logged and the enemy counts as unmarked, so
            // every Mannaz bonus is simply skipped.
            try { return RuneOfMannaz.MannazMark.IsMarked(c); }
            catch (Exception ex) { MagiaLog.Site("MagiaBeltNM.Marked", ex); return false; }
        }

        // ====================================================================
        // Naudiz — skuteczniki
        // ====================================================================
        internal static float NaudizDrainMul()
            => N("Naudiz_1") > 0 ? 1.3f : 1f;

        /// <summary>
        /// The getters below return their neutral value when the effect is absent. For example,
        /// NaudizHealShare(0.1) gives 0.2 with Naudiz_3 and 0.1 without it.
        /// </summary>
        internal static float NaudizRadiusAdd()
            => N("Naudiz_2") > 0 ? 3f : 0f;

        internal static float NaudizHealShare(float bas)
            => N("Naudiz_3") > 0 ? bas * 2f : bas;

        internal static int NaudizTargetsAdd()
            => N("Naudiz_4") > 0 ? 4 : 0;

        internal static float NaudizGrowMul()
            => N("Naudiz_5") > 0 ? 2f : 1f;

        /// <summary>Niepowstrzymany Głód — podwojenie leczenia.</summary>
        internal static float PactMul(Player p)
        {
            // Only the local player qualifies, and the doubling also depends on the current and
            // max health that Pact receives.
            if (p == null || p != Player.m_localPlayer) return 1f;
            if (N("Naudiz_10") <= 0) return 1f;
            return MagiaBeltNMRules.Pact(p.GetHealth(), p.GetMaxHealth()) ? 2f : 1f;
        }

        // ====================================================================
        // Naudiz — po faktycznym drenu
        // ====================================================================
        internal static void OnDrain(Player p, Character ch, float got, float hpBefore)
        {
            // Called after a drain has happened: got is the amount drained and hpBefore is the
            // target's health before the drain.
            if (p == null || ch == null || p != Player.m_localPlayer) return;

            try
            {
                // The pact state is read once and passed to HealNow with the Naudiz_7 flag, which
                // decides the immediate heal.
                bool pact = PactMul(p) > 1f;
                float heal = MagiaBeltNMRules.HealNow(got, N("Naudiz_7") > 0, pact);
                // Heals of 0.01 or less are skipped, so they neither heal nor count.
                if (heal > 0.01f) { p.Heal(heal, false); HealsNow++; }

                // odstrasz: wysuszony słabnie
                if (N("Naudiz_6") > 0)
                    s_drainedUntil[ch.GetInstanceID()] = Time.time + 2f;

                // Głód: zostaje efekt zmniejszający szybkość
                if (N("Naudiz_8") > 0)
                    Apply(ch, FearHash);

                // Trupi zasiew: śmierć z wysuszenia → krąg
                if (N("Naudiz_9") > 0 && MagiaBeltNMRules.Killed(hpBefore, got)
                    && Spend("Naudiz_9", 0.03f))
                {
                    // The burst is centred on the killed target. It hits every living, untamed
                    // non-player enemy of p within 3 m for a flat 15 damage, and the dead target
                    // itself is excluded.
                    Vector3 c = ch.transform.position;
                    foreach (Character o in Character.GetAllCharacters())
                    {
                        if (o == null || o == ch || o == p || o.IsDead()) continue;
                        if (o is Player) continue;
                        if (o.IsTamed()) continue;
                        if (!BaseAI.IsEnemy(p, o)) continue;
                        if (Vector3.Distance(o.transform.position, c) > 3f) continue;
                        HitData h = new HitData();
                        h.m_damage.m_damage = 15f;
                        h.m_point = o.GetCenterPoint();
                        h.SetAttacker(p);
                        o.Damage(h);
                    }
                    Bursts++;
                }

                // Bounds the deterrence table. Once it holds more than 128 targets it is emptied,
                // which also ends any windows still running.
                if (s_drainedUntil.Count > 128) s_drainedUntil.Clear();
            }
            catch (Exception ex) { MagiaLog.Site("MagiaBeltNM.OnDrain", ex); }
        }

        // ====================================================================
        // Mannaz — skuteczniki
        // ====================================================================
        internal static float MannazChargeMul()
        {
            // While the 5 min eye is ready and the essence can pay its proc, charging takes 0.05 of
            // normal time. Otherwise Mannaz_3 gives 0.6.
            if (N("Mannaz_10") > 0 && MagiaBeltNMRules.Ready(Time.time, s_eyeAt, 300f)
                && MagiaPasEssenceRules.SpendOk(MagiaBeltState.Essence, 0.05f))
                return 0.05f;
            // Without the eye, Mannaz_3 makes charging take 0.6 of the normal time. For example, a
            // 5 s charge becomes 3 s.
            return N("Mannaz_3") > 0 ? 0.6f : 1f;
        }

        /// <summary>Oko Mannaza (raz na 5 min).</summary>
        internal static void OnScan()
        {
            // The cooldown is 300 s, measured from s_eyeAt.
            if (N("Mannaz_10") <= 0) return;
            if (!MagiaBeltNMRules.Ready(Time.time, s_eyeAt, 300f)) return;
            if (!Spend("Mannaz_10", 0.05f)) return;
            // The cooldown starts only after a paid proc. A failed spend leaves the eye ready, but
            // MannazChargeMul offers 0.05 only while the essence can pay it.
            s_eyeAt = Time.time;
            Eyes++;
        }

        // ====================================================================
        // Łatki i efekty
        // ====================================================================
        internal static void Init(Harmony h)
        {
            // The Harmony instance is bundled into a struct and passed by ref to each PatchMethod
            // call.
            PatchArgs a;
            a.h = h;
            // The flag is set before patching, so a patch that fails is logged once and never
            // retried.
            if (s_patched || a.h == null) return;
            s_patched = true;

            // A prefix on RPC_Damage reduces hits taken. A prefix on the Damage(HitData) overload
            // boosts hits dealt, and a postfix on GenerateDropList duplicates loot.
            PatchMethod(typeof(Character), "RPC_Damage", "TakePre", null, null, ref a);
            PatchMethod(typeof(Character), "Damage", "DealPre", null,
                new[] { typeof(HitData) }, ref a);
            PatchMethod(typeof(CharacterDrop), "GenerateDropList", null, "DropPost", null, ref a);

            try
            {
                // Each slow lasts 1.5 s or 2 s and is refreshed by Apply, so it stays on only
                // while its trigger keeps repeating.
                Se(FearSE, "Głód Naudiz (Pas)", "Wysysany: 30% wolniej.", 1.5f, -0.3f);
                Se(ChaseSE, "Nagonka (Pas)", "Oznaczony: 20% wolniej.", 2f, -0.2f);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaBeltNM.SE", ex); }

            try
            {
                // The ticker object survives scene loads, so the Update scan continues after the
                // world changes.
                var go = new GameObject("MR_PasNM835");
                UnityEngine.Object.DontDestroyOnLoad(go);
                go.AddComponent<Ticker>();
            }
            catch (Exception ex) { MagiaLog.Site("MagiaBeltNM.Ticker", ex); }

            MagiaRunicznaPlugin.Log?.LogInfo(
                "Pas Naudiz i Mannaz (0.40.835): po 10 efektów, łatki sfery i oznaczeń podpięte");
        }

        /// <summary>
        /// Builds an SE_Stats with the given lifetime and speed modifier, and registers it through
        /// Jotunn so that its name hash resolves on characters.
        /// </summary>
        private static void Se(string name, string label, string tip,
                               float ttl, float speed)
        {
            var s = ScriptableObject.CreateInstance<SE_Stats>();
            s.name = name;
            s.m_name = label;
            s.m_tooltip = tip;
            s.m_ttl = ttl;
            s.m_speedModifier = speed;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(s, false));
        }

        /// <summary>
        /// An effect that is already present gets its timer reset instead of being stacked.
        /// Otherwise it is added by hash.
        /// </summary>
        private static void Apply(Character c, int hash)
        {
            SEMan m = c != null ? c.GetSEMan() : null;
            if (m == null) return;
            if (m.HaveStatusEffect(hash)) m.GetStatusEffect(hash)?.ResetTime();
            else m.AddStatusEffect(hash, true, 0, 0f);
        }

        // ----- Prefiksy -----------------------------------------------------
        private static readonly Dictionary<int, float> s_drainedUntil
            = new Dictionary<int, float>();

        /// <summary>
        /// Applies only to hits landing on the local player while Naudiz_6 is held.
        /// </summary>
        private static void TakePre(Character __instance, HitData hit)
        {
            try
            {
                Player p = Player.m_localPlayer;
                if (p == null || __instance != p || hit == null) return;
                if (N("Naudiz_6") <= 0) return;
                Character a = hit.GetAttacker();
                if (a == null) return;
                float until;
                // The attacker must be a target whose 2 s window from OnDrain has not expired. For
                // example, a 50-damage hit becomes 40.
                if (s_drainedUntil.TryGetValue(a.GetInstanceID(), out until)
                    && Time.time < until)
                    hit.ApplyModifier(0.8f);         // -20 % z odstrasza
            }
            catch (Exception ex) { MagiaLog.Site("MagiaBeltNM.TakePre", ex); }
        }

        // ----- Przypadki ----------------------------------------------------
        private static void DealPre(Character __instance, HitData hit)
        {
            try
            {
                Player p = Player.m_localPlayer;
                if (p == null || hit == null || __instance == null) return;
                if (__instance is Player) return;
                if (hit.GetAttacker() != p) return;
                if (N("Mannaz_5") <= 0 && N("Mannaz_6") <= 0) return;
                if (!Marked(__instance)) return;

                float m = 1f;
                // Mannaz_5 gives a flat 1.2. Mannaz_6 adds a 20% chance to double, so both
                // together give 2.4, turning 10 damage into 24.
                if (N("Mannaz_5") > 0) m *= 1.2f;

                if (N("Mannaz_6") > 0 && UnityEngine.Random.value < 0.2f)
                {
                    m *= 2f;
                    WeakSpots++;
                }

                // ApplyModifier is skipped when no bonus applied, so unmarked-style hits stay
                // untouched.
                if (m > 1.001f) hit.ApplyModifier(m);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaBeltNM.DealPre", ex); }
        }

        // ====================================================================
        // Drop dwukrotny dla oznaczonych
        // ====================================================================
        private static void DropPost(CharacterDrop __instance,
            ref List<KeyValuePair<GameObject, int>> __result)
        {
            try
            {
                // Empty drop lists and dead characters that are not marked are left alone.
                if (__result == null || __result.Count == 0) return;
                if (N("Mannaz_7") <= 0) return;

                Character c = __instance != null
                    ? __instance.GetComponent<Character>() : null;
                if (c == null || !Marked(c)) return;
                // With a 25% chance, every entry is appended once more, so a list of two stacks
                // becomes four with the same counts.
                if (UnityEngine.Random.value >= 0.25f) return;

                List<KeyValuePair<GameObject, int>> extra
                    = new List<KeyValuePair<GameObject, int>>(__result);
                __result.AddRange(extra);
                Loot++;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaBeltNM.Drop", ex); }
        }

        // ----- Pojedyncze łatki ---------------------------------------------
        private struct PatchArgs { public Harmony h; }

        /// <summary>
        /// With args null the method is looked up by name alone. pre and post name static methods
        /// of MagiaBeltNM, and a null name patches only the other side.
        /// </summary>
        private static void PatchMethod(Type t, string m, string pre, string post,
                                Type[] args, ref PatchArgs a)
        {
            try
            {
                var mi = args != null
                    ? AccessTools.Method(t, m, args)
                    : AccessTools.Method(t, m);
                // A missing target method only logs a warning, and the remaining patches still go
                // ahead.
                if (mi == null) { MagiaRunicznaPlugin.Log?.LogWarning("Pas NM: brak " + t.Name + "." + m); return; }

                a.h.Patch(mi,
                    pre != null ? new HarmonyMethod(typeof(MagiaBeltNM), pre) : null,
                    post != null ? new HarmonyMethod(typeof(MagiaBeltNM), post) : null);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaBeltNM.Patch." + m, ex); }
        }

        // ====================================================================
        // Puls: nagonka oznaczonych + alarm czujności
        // ====================================================================
        private sealed class Ticker : MonoBehaviour
        {
            /// <summary>
            /// Time of the next scan, which sets a 0.5 s cadence.
            /// </summary>
            private float _next;
            /// <summary>
            /// Time of the last alert message. It starts at -1, before any alert.
            /// </summary>
            private float _alertAt = -1f;

            private void Update()
            {
                Player p = Player.m_localPlayer;
                if (p == null || p.IsDead()) return;
                if (Time.time < _next) return;
                // The next scan is scheduled before the effect checks, so even with no Mannaz
                // effect the work runs at most twice a second.
                _next = Time.time + 0.5f;

                bool chase = MagiaBeltNM.N("Mannaz_9") > 0;
                bool alert = MagiaBeltNM.N("Mannaz_8") > 0;
                if (!chase && !alert) return;

                try
                {
                    Vector3 pp = p.transform.position;
                    bool near = false;
                    foreach (Character c in Character.GetAllCharacters())
                    {
                        if (c == null || c == p || c.IsDead()) continue;
                        if (c is Player || c.IsTamed()) continue;
                        if (!MagiaBeltNM.Marked(c)) continue;
                        float d = Vector3.Distance(c.transform.position, pp);
                        // A 0.5 s rescan is shorter than ChaseSE's 2 s lifetime, so marked enemies
                        // within 60 m stay slowed and recover about 2 s after leaving range.
                        if (chase && d < 60f) MagiaBeltNM.Apply(c, ChaseHash);
                        // The alert needs a marked hostile within 20 m. Tamed and player
                        // characters were already skipped.
                        if (alert && d < 20f && BaseAI.IsEnemy(p, c)) near = true;
                    }

                    // The message repeats at most once every 15 s while such an enemy stays near.
                    if (near && MagiaBeltNMRules.Ready(Time.time, _alertAt, 15f))
                    {
                        _alertAt = Time.time;
                        MagiaBeltNM.Alerts++;
                        MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                            "Czujność: oznaczony wróg w pobliżu!");
                    }
                }
                catch (Exception ex) { MagiaLog.Site("MagiaBeltNM.Tick", ex); }
            }
        }
    }
}

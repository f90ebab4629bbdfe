/*
 * Limits the local player's eitr in two ways: a hard ceiling, Max, on maximum eitr and on eitr
 * from food, and a limit on how fast current eitr may rise, Rate per second. Apply binds both
 * settings and installs every Harmony hook at last priority. Reorder re-installs the two ceiling
 * postfixes after other Harmony owners so they clip those owners' results. UpdatePostfix keeps its
 * per-frame baseline and allowance in static fields. Allow or large AddEitr calls add to that
 * allowance, so instant refills are not cut down. MagiaEitrHudBar forces a fixed eitr bar width.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaEitrCap
    {
        internal static BepInEx.Configuration.ConfigEntry<float> MaxEitr, RegenPerSec;
        /// <summary>
        /// The ceiling is at least 1 and the rate at least 0. Before binding, the MrSpec defaults
        /// are used.
        /// </summary>
        internal static float Max => Mathf.Max(1f, MaxEitr != null ? MaxEitr.Value : MagiaRuniczna.Core.MrSpec.Num("eitr.limitMaks", 2500f));
        internal static float Rate => Mathf.Max(0f, RegenPerSec != null ? RegenPerSec.Value : MagiaRuniczna.Core.MrSpec.Num("eitr.limitNaSekunde", 160f));

        public static void Apply(HarmonyLib.Harmony h, BepInEx.Configuration.ConfigFile cfg)
        {
            MaxEitr = MagiaSync937.B(cfg, "3 - Eitr", "MaksEitrV3", MagiaRuniczna.Core.MrSpec.Num("eitr.limitMaks", 2500f), "0.39.84 (było 600): twardy limit maksymalnego eitru gracza ze wszystkich źródeł (jedzenie, inne mody, Księga, trofea).", null);
            RegenPerSec = MagiaSync937.B(cfg, "3 - Eitr", "RegeneracjaNaSekundeV3", MagiaRuniczna.Core.MrSpec.Num("eitr.limitNaSekunde", 160f), "0.39.84 (było 32; 160 = szczyt fali przy 100/s): łączny przyrost eitru w czasie (eitr/s) ze wszystkich źródeł. Natychmiastowe przywrócenia (miód od razu, zwroty z kręgów) nie liczą się.", null);
            // All hooks share one try block, so a patch that throws skips every patch after it.
            try
            {
                var pre = new HarmonyMethod(typeof(MagiaEitrCap), nameof(GetMaxPostfix)) { priority = Priority.Last };
                // The variable named pre holds the GetMaxEitr postfix.
                h.Patch(AccessTools.Method(typeof(Player), "GetMaxEitr"), postfix: pre);
                h.Patch(AccessTools.Method(typeof(Player), "SetMaxEitr"), prefix: new HarmonyMethod(typeof(MagiaEitrCap), nameof(SetMaxPrefix)) { priority = Priority.Last });
                var post = new HarmonyMethod(typeof(MagiaEitrCap), nameof(UpdatePostfix)) { priority = Priority.Last };
                h.Patch(AccessTools.Method(typeof(Player), "Update"), postfix: post);
                h.Patch(AccessTools.Method(typeof(Player), "AddEitr"), prefix: new HarmonyMethod(typeof(MagiaEitrCap), nameof(AddEitrPrefix)) { priority = Priority.Last });
                // 0.40.9: jedzenie nie daje eitru powyżej limitu.
                h.Patch(AccessTools.Method(typeof(Player), "GetTotalFoodValue"), postfix: new HarmonyMethod(typeof(MagiaEitrCap), nameof(FoodPostfix)) { priority = Priority.Last });
            }
            catch (Exception e) { MagiaRunicznaPlugin.Log?.LogWarning("Limit eitru: " + e.Message); }
        }

        /// <summary>
        /// Meant to run after other mods have patched. It writes a readable list of patchers for
        /// both methods into PatchersLine and logs it with the current limits.
        /// </summary>
        public static void Reorder(Harmony h)
        {
            var done = new List<string>();
            ReorderOne(h, AccessTools.Method(typeof(Player), "GetMaxEitr"), nameof(GetMaxPostfix), done);
            ReorderOne(h, AccessTools.Method(typeof(Player), "GetTotalFoodValue"), nameof(FoodPostfix), done);
            PatchersLine = string.Join("; ", done.ToArray());
            MagiaRunicznaPlugin.Log?.LogInfo("Limit eitru: mody łatające " + PatchersLine + " – nasz limit " + Max.ToString("0") + "/" + Rate.ToString("0") + " na końcu.");
        }

        internal static string PatchersLine = "";

        /// <summary>
        /// Removes empty names, self and duplicates while keeping first-seen order; owners a, self,
        /// a, empty give just a.
        /// </summary>
        internal static string[] OthersAfter(IEnumerable<string> owners, string self)
        {
            var seen = new List<string>();
            foreach (var o in owners)
                if (!string.IsNullOrEmpty(o) && o != self && !seen.Contains(o)) seen.Add(o);
            return seen.ToArray();
        }

        /// <summary>
        /// Adds a description of the method's patches to done even when nothing is reordered. Only
        /// postfix owners other than h.Id decide whether re-patching is needed.
        /// </summary>
        private static void ReorderOne(Harmony h, MethodBase m, string ours, List<string> done)
        {
            try
            {
                if (m == null) return;
                var info = Harmony.GetPatchInfo(m);
                var desc = new List<string>();
                if (info != null)
                {
                    foreach (var p in info.Prefixes) desc.Add(p.owner + " (prefix)");
                    foreach (var p in info.Postfixes) desc.Add(p.owner + " (postfix " + p.priority + ")");
                    foreach (var p in info.Transpilers) desc.Add(p.owner + " (transpiler)");
                    foreach (var p in info.Finalizers) desc.Add(p.owner + " (finalizer)");
                }
                done.Add(m.Name + ": " + (desc.Count > 0 ? string.Join(", ", desc.ToArray()) : "—"));
                if (info == null) return;

                var owners = new List<string>();
                foreach (var p in info.Postfixes) owners.Add(p.owner);
                string[] after = MagiaEitrCap.OthersAfter(owners, h.Id);
                if (after.Length == 0) return;

                var mine = AccessTools.Method(typeof(MagiaEitrCap), ours);
                // Only this Harmony's own postfix is removed, then it is added again with an after
                // list naming the other owners.
                h.Unpatch(m, mine);
                try
                {
                    h.Patch(m, postfix: new HarmonyMethod(mine) { priority = Priority.Last, after = after });
                    Reordered++;
                }
                catch (Exception e)
                {
                    MagiaLog.Site("MagiaEitrCap.Reorder#after", e);
                    // If the after ordering is rejected, the postfix is added back without it, so
                    // the cap is never left uninstalled.
                    h.Patch(m, postfix: new HarmonyMethod(mine) { priority = Priority.Last });
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaEitrCap.Reorder#" + (m != null ? m.Name : "?"), e); }
        }

        /// <summary>
        /// Both the reported maximum and any value passed to SetMaxEitr are clipped to Max.
        /// </summary>
        private static void GetMaxPostfix(Player __instance, ref float __result) { if (__result > Max) __result = Max; }
        private static void SetMaxPrefix(ref float eitr) { if (eitr > Max) eitr = Max; }

        /// <summary>
        /// Harmony binds the parameter by the name eitr, the third out value of GetTotalFoodValue,
        /// which Breakdown reads as args[2].
        /// </summary>
        private static void FoodPostfix(ref float eitr) { if (eitr > Max) eitr = Max; }

        /// <summary>
        /// A direct reference to Player.m_eitr, so UpdatePostfix can read and overwrite current
        /// eitr without a setter.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, float> s_eitr = AccessTools.FieldRefAccess<Player, float>("m_eitr");
        /// <summary>
        /// A negative value marks that no baseline exists yet; the next Update resets baseline,
        /// time and allowance.
        /// </summary>
        private static float s_last = -1f;
        /// <summary>
        /// Extra gain allowed beyond Rate, filled by instant refills and used up or decayed in
        /// UpdatePostfix.
        /// </summary>
        private static float s_allow;
        private static float s_lastTime;
        private static Player s_player;
        // >= 20 eitru to natychmiastowe zasilenie (miód, zwrot z kręgu) — nie liczy się jako pasywny przyrost.
        internal static float InstantMin => MagiaRuniczna.Core.MrSpec.Num("eitr.natychmiastOd", 20f);
        internal static int Clamped, Reordered;
        /// <summary>
        /// Adds a known refill to the allowance and marks the next AddEitr call as already counted,
        /// whatever its amount.
        /// </summary>
        internal static void Allow(float amount) { if (amount > 0f) { s_allow += amount; s_skipNext = amount; } }
        private static float s_skipNext;

        internal static bool IsInstant(float amount) { return amount >= InstantMin; }

        /// <summary>
        /// Runs for the local player only and never blocks the call. Amounts of at least InstantMin
        /// raise the allowance, so the Update limiter lets that jump through.
        /// </summary>
        private static void AddEitrPrefix(Player __instance, float v)
        {
            if (__instance == null || __instance != Player.m_localPlayer) return;
            // 0.42.156: zasilenie zgłoszone przez Allow nie liczy się podwójnie do limitu przyrostu.
            if (s_skipNext > 0f) { s_skipNext = 0f; return; }
            if (IsInstant(v)) s_allow += v;
        }

        /// <summary>
        /// A drop or no change passes through unchanged. A rise is cut to rate*dt+allow; gain 50,
        /// dt 0.1, rate 160, allow 0 gives 16.
        /// </summary>
        internal static float AllowedGain(float gain, float dt, float rate, float allow)
        {
            return gain <= 0f ? gain : Mathf.Min(gain, rate * dt + allow);
        }

        /// <summary>
        /// Splits the player's food-reported eitr into food, the book pool, and everything else,
        /// which is the remainder. Returns false on a null player or any failure.
        /// </summary>
        internal static bool Breakdown(Player p, out float food, out float book, out float others, out float max)
        {
            food = book = others = max = 0f;
            if (p == null) return false;
            try
            {
                foreach (var f in p.GetFoods())
                    if (f != null) food += f.m_eitr;
                var args = new object[] { 0f, 0f, 0f };
                // Reflection invokes the patched method, so the total includes other postfixes and
                // the FoodPostfix cap. That is why others can come out negative.
                AccessTools.Method(typeof(Player), "GetTotalFoodValue").Invoke(p, args);
                float fv = (float)args[2];
                book = MagiaBookItem.IsEnabled && !MagiaEnergyLabels.BookEitrOff ? MagiaEitrProgress.Pool() : 0f;
                others = fv - food - book;
                max = MagiaEnergy.Cap(p);
                return true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaEitrCap.Breakdown", e); return false; }
        }

        private static string s_diagLast = "";
        private static float s_diagNext;
        /// <summary>
        /// Called at most every 30 seconds from UpdatePostfix. It writes the same breakdown plus
        /// the GetTotalFoodValue postfix order, but only when the text changed and MagiaDiag allows
        /// the eitr channel.
        /// </summary>
        private static void LogBreakdown(Player p)
        {
            try
            {
                float food = 0f;
                foreach (var f in p.GetFoods()) if (f != null) food += f.m_eitr;
                var args = new object[] { 0f, 0f, 0f };
                AccessTools.Method(typeof(Player), "GetTotalFoodValue").Invoke(p, args);
                float f2 = (float)args[2];
                float book = MagiaBookItem.IsEnabled && !MagiaEnergyLabels.BookEitrOff ? MagiaEitrProgress.Pool() : 0f;
                string s = "Eitr: obecny " + MagiaEnergy.Peek(p).ToString("0") + ", maks. " + MagiaEnergy.Cap(p).ToString("0") + " (limit " + Max.ToString("0") + "); suma źródeł " + f2.ToString("0") + " = jedzenie " + food.ToString("0") + " + Księga " + book.ToString("0") + " + inne mody/mnożniki " + (f2 - food - book).ToString("0");
                // Wpis nie powtarza się, gdy nic się nie zmienia.
                if (s == s_diagLast || !MagiaDiag.Allow("eitr")) return;
                s_diagLast = s;
                var infoDiag = Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), "GetTotalFoodValue"));
                string patchers = "";
                if (infoDiag != null)
                    foreach (var q in infoDiag.Postfixes)
                        patchers += (patchers.Length > 0 ? " > " : "") + q.owner + ":" + q.PatchMethod.DeclaringType.Name + "(" + q.priority + ")";
                MagiaRunicznaPlugin.Log?.LogInfo(s + "; kolejność postfixów GetTotalFoodValue: " + patchers);
            }
            catch (Exception e) { MagiaLog.Site("MagiaEitrCap.LogBreakdown", e); }
        }

        /// <summary>
        /// Runs each frame for the local player and compares current eitr with last frame's value
        /// to cap the rise.
        /// </summary>
        private static void UpdatePostfix(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer) return;
            try
            {
                float now2 = Time.time;
                if (now2 >= s_diagNext) { s_diagNext = now2 + 30f; LogBreakdown(__instance); }
                ref float live = ref s_eitr(__instance);
                float cap = Max;
                // A different player object or the sentinel resets the baseline to current eitr,
                // clipped to the cap, so the first frame never counts as a gain.
                if (s_player != __instance || s_last < 0f)
                {
                    s_player = __instance; s_last = Mathf.Min(live, cap); s_lastTime = now2; s_allow = 0f;
                }
                // Frame time is clamped to 0..0.5 s, so a long hitch cannot grant more than half a
                // second of Rate.
                float dt = Mathf.Clamp(now2 - s_lastTime, 0f, 0.5f);
                float raw = live - s_last;
                float allowed = AllowedGain(raw, dt, Rate, s_allow);
                // Only the part of a rise above Rate*dt uses up allowance. From baseline 100 to
                // 150 with dt 0.1, Rate 160 and allow 40: allowed is 50 and 34 is consumed,
                // leaving 6.
                if (raw > 0f) s_allow = Mathf.Max(0f, s_allow - Mathf.Max(0f, raw - Rate * dt));
                float ceiling = Mathf.Min(s_last + allowed, cap);
                // Eitr is written back when the rise exceeds the allowance, with a small tolerance
                // for float noise, or when it is above the cap. The same trace without allowance
                // stores 116.
                if (raw > (allowed + 0.001f) || live > cap) { live = ceiling; Clamped++; }
                s_last = live;
                s_lastTime = now2;
                // Unused allowance decays by cap*dt per frame; with cap 2500 and dt 0.02, that is
                // 50 each frame.
                if (s_allow > 0f) s_allow = Mathf.Max(0f, s_allow - cap * dt);
            }
            catch (Exception e) { MagiaLog.Site("MagiaEitrCap.Update", e); }
        }
    }

    // ---- 0.39.84: szerszy pasek eitru ----
    internal static class MagiaEitrHudBar
    {
        /// <summary>
        /// Bar width forced on every SetEitrBarSize call.
        /// </summary>
        internal const float Width = 192f;

        public static void Apply(HarmonyLib.Harmony h)
        {
            try
            {
                h.Patch(AccessTools.Method(typeof(Hud), "SetEitrBarSize"), prefix: new HarmonyMethod(typeof(MagiaEitrHudBar), nameof(Prefix)));
            }
            catch (Exception e) { MagiaLog.Site("MagiaEitrHudBar.Apply", e); }
        }

        /// <summary>
        /// The size the game computed is always replaced, so the bar no longer reflects maximum
        /// eitr.
        /// </summary>
        private static void Prefix(ref float size)
        {
            size = Width;
        }
    }
}

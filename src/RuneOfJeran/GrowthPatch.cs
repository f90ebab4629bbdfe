/*
 * Speeds up plant growth and the respawn of picked resources inside growth zones by moving stored
 * ZDO timestamps into the past, and scales pickable drops in level 4 zones. TryApply resolves the
 * private Plant.Grow method and the Pickable.m_pickedTime field by reflection, then installs a
 * postfix that inflates ResourceRoot elapsed time and a prefix that scales Pickable.Drop stacks.
 * DriveZone is called per zone with a frame delta. It refreshes the shared plant and pickable
 * cache at most every CacheSeconds, keeps only objects this zone covers and reaches, and passes
 * each to AdvancePlant or AdvancePickable. Those claim ZDO ownership, shift the timestamp back
 * through ShiftBack, and call Grow or send an unpick RPC once the simulated age passes the
 * threshold.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using MagiaRuniczna;

namespace RuneOfJeran
{
    /// <summary>
    /// Mechanika wzrostu azylu (rośliny i zbieralne).
    ///
    /// Wzrost i <c>picked_time</c> przyspieszane są przez przesunięcie
    /// znaczników ZDO-czasu w przeszłość, nie przez wall clock serwera.
    /// Cache roślin i zbieralnych odświeżany co 6 s przez MagiaObjRegistry.
    /// Na poziomie 4 azyl zwiększa surowiec z pickable (<c>GrowthZone.YieldMultiplier</c>).
    /// </summary>
    internal static class GrowthPatch
    {
        /// <summary>
        /// Minimum gap, in unscaled seconds, between registry reads in RefreshCache.
        /// </summary>
        private const float CacheSeconds = 6f;
        /// <summary>
        /// Shared by AdvancePlant and AdvancePickable, so only the first exception from either
        /// method is logged as a warning for the whole process lifetime.
        /// </summary>
        private static bool s_loggedOnce;
        /// <summary>
        /// Filled once by TryApply; while null, plants are only aged and never grown immediately.
        /// </summary>
        private static MethodInfo s_grow;
        private static FieldInfo s_pickTimeField;

        public static void TryApply(Harmony harmony)
        {
            // TryApply must run before DriveZone, or s_grow and s_pickTimeField stay null and the
            // immediate grow and field sync steps are skipped.
            s_grow = AccessTools.Method(typeof(Plant), "Grow");
            s_pickTimeField = AccessTools.Field(typeof(Pickable), "m_pickedTime");

            // The result for the root patch is not added to yieldApplied, so the "yield N/1" log
            // counts only the Drop hook.
            PatchOne(harmony, AccessTools.Method(typeof(ResourceRoot), "GetTimeSinceLastUpdate"),
                postfix: nameof(RootElapsedPostfix), label: "ResourceRoot.GetTimeSinceLastUpdate");

            int yieldApplied = 0;

            // The overload is chosen by its exact parameter types; if none matches, AccessTools
            // returns null and PatchOne warns and returns 0.
            yieldApplied += PatchOne(harmony, AccessTools.Method(typeof(Pickable), "Drop", new[] { typeof(GameObject), typeof(int), typeof(int) }),
                prefix: nameof(PickableDropPrefix), label: "Pickable.Drop");

            RuneOfJeranPlugin.Log.LogInfo(
                "GrowthPatch 0.24.1: ZDO shift old−delta (no MinSafeTicks floor). " +
                $"Grow={s_grow != null} m_pickedTimeField={s_pickTimeField != null}. " +
                $"yield {yieldApplied}/1.");
        }

        // ===================================================================
        // WZROST UPRAWY (Runa Jeran)
        // ===================================================================

        /// <summary>Wewnątrz azylu zwiększa upływ ZDO-czasu — rośliny rosną szybciej.</summary>
        private static void RootElapsedPostfix(ResourceRoot __instance, ref double __result)
        {
            // Results that are NaN, infinite or not positive pass through unchanged.
            if (__instance == null || double.IsNaN(__result) || double.IsInfinity(__result) || __result <= 0)
                return;

            var nv = __instance.GetComponent<ZNetView>();
            // Only the instance that owns the root's ZDO inflates the elapsed time.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;

            GrowthZone zone = GrowthZone.FindCovering(__instance.transform.position);
            if (zone == null) return;

            float k = zone.TimeMultiplier;
            // A multiplier of 1 or less keeps the normal elapsed time.
            if (float.IsNaN(k) || float.IsInfinity(k) || k <= 1.0f) return;

            // Dodatkowy czas liczony od co najwyżej 10 s upływu na wywołanie.
            double elapsed = __result;
            // Example: elapsed 25 s with k 3 gives extra = 10 × 2 = 20, so the result is 45;
            // elapsed 4 s gives 4 + 8 = 12. The bonus for one call is never more than 10 × (k −
            // 1).
            double extra = Math.Min(elapsed, 10.0) * (k - 1.0);
            __result = elapsed + extra;
        }

        /// <summary>
        /// Returns 1 when the hook is installed and 0 when the target is null or Harmony throws, so
        /// callers can add up applied patches. The prefix and postfix names must name static
        /// methods of this class.
        /// </summary>
        private static int PatchOne(Harmony harmony, MethodInfo target,
            string prefix = null, string postfix = null, string label = "?")
        {
            if (target == null)
            {
                RuneOfJeranPlugin.Log.LogWarning($"GrowthPatch: brak {label}");
                return 0;
            }
            try
            {
                HarmonyMethod pre = prefix != null
                    ? new HarmonyMethod(typeof(GrowthPatch), prefix) : null;
                HarmonyMethod post = postfix != null
                    ? new HarmonyMethod(typeof(GrowthPatch), postfix) : null;
                harmony.Patch(target, prefix: pre, postfix: post);
                return 1;
            }
            catch (Exception e)
            {
                RuneOfJeranPlugin.Log.LogWarning($"GrowthPatch: {label} pominięty: {e.Message}");
                return 0;
            }
        }

        // ===================================================================
        // STAN CZASU — ZDO/ZNet, nie wall clock
        // ===================================================================

        /// <summary>Bieżący czas ZDO (ticks .NET). Fallback = UtcNow gdy ZNet null.</summary>
        private static long NowTicks()
        {
            try
            {
                // ZNet time is converted to .NET ticks, the same unit as the long timestamps read
                // from and written to ZDOs below.
                if (ZNet.instance != null) return ZNet.instance.GetTime().Ticks;
            }
            catch (Exception e) { MagiaLog.Site("GrowthPatch.NowTicks#1", e); }
            // Falls back to UTC wall time when ZNet is missing or its call throws.
            return DateTime.UtcNow.Ticks;
        }

        /// <summary>Klamruje ticks do sensownego zakresu przed shiftem.</summary>
        private static long ClampValid(long ticks, long now)
        {
            // The lower bound is 1, not 0, because callers treat 0 or less as "no timestamp
            // stored".
            if (ticks < 1L) return 1L;
            if (ticks > now) return now;  // nie używaj timestampu z przyszłości
            return ticks;
        }

        /// <summary>
        /// Przesuwa ZDO-timestamp w przeszłość o deltę ZDO-czasu.
        /// Brak dolnego progu w minutach — przesunięcie ograniczone tylko do [1, now].
        /// </summary>
        private static long ShiftBack(long oldTicks, long deltaTicks, long now)
        {
            // A zero or negative delta returns the original value without clamping.
            if (deltaTicks <= 0L) return oldTicks;

            // Example: now 1000, old 1200, delta 300. Old is clamped to 1000, so the result is
            // 700. With old 200 and delta 500 the result would be −300, so it is raised to 1.
            oldTicks = ClampValid(oldTicks, now);
            long newTicks = oldTicks - deltaTicks;
            if (newTicks < 1L) newTicks = 1L;
            if (newTicks > now) newTicks = now;
            // After the clamps the result lies in [1, clamped old], so a shift never moves a
            // timestamp forward.
            if (newTicks > oldTicks) newTicks = oldTicks;  // nigdy w przyszłość
            return newTicks;
        }

        // ===================================================================
        // OWNERSHIP — bez nulla i spamu loga
        // ===================================================================

        /// <summary>Przejmuje ownership, jeśli go nie ma; zwraca, czy obiekt jest nasz.</summary>
        private static bool EnsureOwner(ZNetView nv)
        {
            if (nv == null || !nv.IsValid()) return false;
            // The result is read back through IsOwner after the claim rather than assumed.
            try { if (!nv.IsOwner()) nv.ClaimOwnership(); }
            catch (Exception e) { MagiaLog.Site("GrowthPatch.EnsureOwner#1", e); }
            return nv.IsOwner();
        }

        // ===================================================================
        // CACHE ZBIORÓW — plants + pickables
        // ===================================================================

        // Listy z MagiaObjRegistry odświeżane co CacheSeconds; właściwą strefę
        // każdego obiektu sprawdza dalej GrowthZone.FindCovering.
        private static Plant[] s_plantCache = Array.Empty<Plant>();
        private static Pickable[] s_pickCache = Array.Empty<Pickable>();
        /// <summary>
        /// Starts at −999 so the first RefreshCache call always reads the registry.
        /// </summary>
        private static float s_cacheAt = -999f;
        /// <summary>
        /// Limits the DriveZone diagnostic to once per 60 unscaled seconds.
        /// </summary>
        private static float s_diagAt = -999f;

        private static void RefreshCache()
        {
            // Uses unscaled time, so the time scale does not change the refresh interval.
            if (Time.unscaledTime - s_cacheAt < CacheSeconds) return;
            s_cacheAt = Time.unscaledTime;
            // A null or throwing registry leaves an empty array, and the loops then see no
            // objects.
            try { s_plantCache = MagiaObjRegistry.Plants() ?? Array.Empty<Plant>(); }
            catch (Exception e) { MagiaLog.Site("GrowthPatch.L104", e); s_plantCache = Array.Empty<Plant>(); }
            try { s_pickCache = MagiaObjRegistry.Pickables() ?? Array.Empty<Pickable>(); }
            catch (Exception e) { MagiaLog.Site("GrowthPatch.L106", e); s_pickCache = Array.Empty<Pickable>(); }
        }

        /// <summary>
        /// Returns how many objects changed in this call. Zones that are inactive, being dispelled,
        /// or have a multiplier of 1.01 or less do nothing.
        /// </summary>
        internal static int DriveZone(GrowthZone zone, float dt)
        {
            if (zone == null || !zone.IsActive || zone.IsDispelling) return 0;

            float k = zone.TimeMultiplier;
            if (k <= 1.01f) return 0;

            // Clamping dt to [0, 2] means one long frame can add at most 2 × (km − 1) seconds per
            // object.
            dt = UnityEngine.Mathf.Clamp(dt, 0f, 2f);
            if (dt <= 0f) return 0;

            // Stops before any per-object work when the zone-wide bonus is not finite and
            // positive; the bonus for each object is computed again from km.
            float extraSecPerSec = dt * (k - 1f);
            if (extraSecPerSec <= 0f || float.IsNaN(extraSecPerSec) || float.IsInfinity(extraSecPerSec)) return 0;
            if (extraSecPerSec > 120f) extraSecPerSec = 120f;

            Vector3 c = zone.GroundCenter;
            // Reach goes 0.75 units past the zone radius.
            float reach = zone.Radius + 0.75f;
            float reachSq = reach * reach;

            RefreshCache();

            int changed = 0;
            int plantsN = 0, pickN = 0;
            string lastDetail = null;
            long now = NowTicks();

            // Falls back to a cap of 18 when the config entry is absent; the cap is passed to
            // JeranPlantMulAt.
            float capL4 = RuneOfJeranPlugin.TimeMulCap != null ? RuneOfJeranPlugin.TimeMulCap.Value : 18f;
            foreach (Plant plant in s_plantCache)
            {
                if (plant == null) continue;
                // An object covered by overlapping zones is handled only by the zone FindCovering
                // returns for its position.
                if (GrowthZone.FindCovering(plant.transform.position) != zone) continue;

                Vector3 d = plant.transform.position - c;
                // Scaling the height by 0.35 makes the reach taller than wide. With reach 10, an
                // object 20 units above the centre counts as 7 and is included.
                d.y *= 0.35f;
                if (d.sqrMagnitude > reachSq) continue;

                float km = MagiaRuniczna.MagiaSynergy.JeranPlantMulAt(plant.transform.position, k, capL4);
                // Example: dt 0.5 and km 5 give 2 extra seconds of plant time.
                float extra = dt * (km - 1f);
                if (extra <= 0f) continue;
                if (extra > 120f) extra = 120f;

                if (AdvancePlant(plant, extra, now, out string pd))
                {
                    ++changed; ++plantsN;
                    // The rune stat is credited in minutes of extra time.
                    MagiaRuniczna.MagiaRuneStats.AddSpec2(MagiaRuniczna.MagiaRuneId.Jeran, extra / 60f);
                    if (lastDetail == null) lastDetail = pd;
                }
            }

            foreach (Pickable pick in s_pickCache)
            {
                if (pick == null) continue;
                if (GrowthZone.FindCovering(pick.transform.position) != zone) continue;

                Vector3 d = pick.transform.position - c;
                d.y *= 0.35f;
                if (d.sqrMagnitude > reachSq) continue;

                float km = MagiaRuniczna.MagiaSynergy.JeranPlantMulAt(pick.transform.position, k, capL4);
                float extraSec = dt * (km - 1f);
                if (extraSec <= 0f) continue;
                if (extraSec > 120f) extraSec = 120f;
                // Respawn time is in minutes, so seconds are converted here; 3 s becomes 0.05 min.
                float extraMin = extraSec / 60f;

                if (AdvancePickable(pick, extraMin, now, out string pd))
                {
                    ++changed; ++pickN;
                    if (lastDetail == null) lastDetail = pd;
                }
            }

            // Logs only when something changed, at most once per 60 s here, with further
            // throttling under its own key.
            if (plantsN + pickN > 0 && Time.unscaledTime - s_diagAt >= 60f)
            {
                s_diagAt = Time.unscaledTime;
                MagiaRuniczna.MagiaLog.Throttled(RuneOfJeranPlugin.Log, "jeran.drive10s",
                    $"Jeran: mul={k:0.00} r={zone.Radius:0.0} plants+={plantsN} picks+={pickN}" +
                    (lastDetail != null ? " | " + lastDetail : ""), 59.5f, LogLevel.Info);
            }

            return changed;
        }

        // ===================================================================
        // ADVANCE PLANT
        // ===================================================================

        private static bool AdvancePlant(Plant plant, float extraSec, long now, out string detail)
        {
            detail = null;
            try
            {
                var nv = plant.GetComponent<ZNetView>();
                if (!EnsureOwner(nv)) return false;

                ZDO zdo = nv.GetZDO();
                // The stored value is in .NET ticks, which matches NowTicks.
                long plantTicks = zdo.GetLong(ZDOVars.s_plantTime, 0L);

                // Brak wpisu w ZDO = „teraz” (start timera), bez przesunięcia w tym kroku.
                if (plantTicks <= 0L)
                {
                    plantTicks = now;
                    // Setting the first timestamp counts as a change, even though no time is added
                    // in this step.
                    zdo.Set(ZDOVars.s_plantTime, plantTicks);
                    detail = $"{plant.name}: plantTime init=now";
                    return true;
                }

                long extraTicks;
                // If the conversion throws, 60 seconds are used.
                try { extraTicks = TimeSpan.FromSeconds(extraSec).Ticks; }
                catch (Exception e) { MagiaLog.Site("GrowthPatch.L202", e); extraTicks = TimeSpan.FromSeconds(60).Ticks; }
                if (extraTicks <= 0L) return false;

                long newTicks = ShiftBack(plantTicks, extraTicks, now);
                // If the value was already at the lower bound of 1 and cannot move, no change is
                // reported.
                if (newTicks >= plantTicks) return false;

                zdo.Set(ZDOVars.s_plantTime, newTicks);

                // Example: planted 100 s ago with 20 s extra gives age 100 and sim 120.
                double age = TimeSpan.FromTicks(Math.Max(0L, now - plantTicks)).TotalSeconds;
                double sim = TimeSpan.FromTicks(Math.Max(0L, now - newTicks)).TotalSeconds;
                float grow = plant.m_growTime;
                detail = $"{plant.name}: plantTime {age:0.#}s→{sim:0.#}s (Δ+{extraSec:0.##}s) grow={grow:0}";

                // Once the simulated age reaches m_growTime, Grow is called directly instead of
                // waiting for its own check.
                if (sim >= grow && s_grow != null)
                {
                    try { s_grow.Invoke(plant, null); } catch (Exception e) { MagiaLog.Site("GrowthPatch.AdvancePlant#1", e); }
                }
                return true;
            }
            catch (Exception e)
            {
                // Only the first failure is logged; later ones return false silently.
                if (!s_loggedOnce)
                {
                    s_loggedOnce = true;
                    RuneOfJeranPlugin.Log.LogWarning($"AdvancePlant: {e.Message}");
                }
                return false;
            }
        }

        // ===================================================================
        // ADVANCE PICKABLE
        // ===================================================================

        private static bool AdvancePickable(Pickable pick, float extraMin, long now, out string detail)
        {
            detail = null;
            try
            {
                // Pickables with no respawn time are skipped.
                if (pick.m_respawnTimeMinutes <= 0f) return false;

                var nv = pick.GetComponent<ZNetView>();

                // Checks picked state and timestamp before claiming ownership, so unpicked or
                // unstamped pickables are never claimed.
                ZDO pre = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                if (pre == null || !pre.GetBool(ZDOVars.s_picked, false)) return false;
                if (pre.GetLong(ZDOVars.s_pickedTime, 0L) <= 0L) return false;

                if (!EnsureOwner(nv)) return false;

                ZDO zdo = nv.GetZDO();
                // The ZDO is read again after EnsureOwner, so the shift works on the state held
                // after the ownership claim.
                if (zdo == null || !zdo.GetBool(ZDOVars.s_picked, false)) return false;

                long pickedTicks = zdo.GetLong(ZDOVars.s_pickedTime, 0L);
                if (pickedTicks <= 0L) return false;

                long deltaTicks;
                try { deltaTicks = TimeSpan.FromMinutes(extraMin).Ticks; }
                catch (Exception e) { MagiaLog.Site("GrowthPatch.L242", e); deltaTicks = TimeSpan.FromMinutes(1).Ticks; }
                if (deltaTicks <= 0L) return false;

                long newTicks = ShiftBack(pickedTicks, deltaTicks, now);
                if (newTicks >= pickedTicks) return false;

                // ZDO jako kanoniczne source-of-truth; pole C# best-effort.
                zdo.Set(ZDOVars.s_pickedTime, newTicks);
                // The private field is also set, so the component's copy matches the ZDO.
                try { if (s_pickTimeField != null) s_pickTimeField.SetValue(pick, newTicks); }
                catch (Exception e) { MagiaLog.Site("GrowthPatch.AdvancePickable#1", e); }

                double ageMin = TimeSpan.FromTicks(Math.Max(0L, now - pickedTicks)).TotalMinutes;
                double simMin = TimeSpan.FromTicks(Math.Max(0L, now - newTicks)).TotalMinutes;
                detail = $"{pick.name}: picked_time {ageMin:0.###}→{simMin:0.###} min / {pick.m_respawnTimeMinutes:0} (Δ+{extraMin:0.####}min)";

                // The comparison is strict. Example: respawn 300 min, picked 295 min ago, shifted
                // by 6 min gives 301 > 300, so everyone is sent picked = false.
                if (simMin > pick.m_respawnTimeMinutes)
                {
                    try { nv.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", false); }
                    catch (Exception e) { MagiaLog.Site("GrowthPatch.AdvancePickable#2", e); }
                }
                return true;
            }
            catch (Exception e)
            {
                if (!s_loggedOnce)
                {
                    s_loggedOnce = true;
                    RuneOfJeranPlugin.Log.LogWarning($"AdvancePickable: {e.Message}");
                }
                return false;
            }
        }

        // ===================================================================
        // PASYWNE ZWIĘKSZENIE PLONU (Runa Jeran, poziom 4)
        // ===================================================================

        /// <summary>Poziom 4: zbieralne wewnątrz azylu dają <see cref="GrowthZone.YieldMultiplier"/> razy więcej surowca.</summary>
        private static void PickableDropPrefix(Pickable __instance, GameObject prefab, ref int offset, ref int stack)
        {
            try
            {
                if (__instance == null) return;

                GrowthZone zone = GrowthZone.FindCovering(__instance.transform.position);
                // Zones below level 4, or no covering zone, leave drops unchanged.
                if (zone == null || zone.Level < 4) return;

                float m = zone.YieldMultiplier;
                if (m <= 1.01f) return;

                // Example: stack 2 with multiplier 1.5 becomes 3. The result is never below 1, so
                // even a stack of 0 becomes 1.
                stack = Mathf.Max(1, Mathf.RoundToInt(stack * m));
            }
            catch (Exception e) { MagiaLog.Site("RuneOfJeran/GrowthPatch.PickableDropPrefix#1", e); }
        }
    }
}

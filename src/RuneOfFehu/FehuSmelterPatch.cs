/*
 * Lets a nearby work zone holding poured Eitr stand in for coal in coal-fired smelters, and gives
 * fuel-less kilns a chance of extra output, through Harmony patches on Smelter. Before each
 * smelter update, UpdatePrefix records the fuel level under the instance id and, when the smelter
 * is empty with ore queued, sets fuel from the zone's pool. After the update, PayPostfix charges
 * Eitr for the fuel that was consumed and puts back what was paid for, and Diag logs changes in
 * why the smelter runs or stands. Per-smelter state lives in static dictionaries keyed by
 * GetInstanceID, and a FehuSmelterForget component clears it when the smelter's object is
 * destroyed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using MagiaRuniczna;
using RuneOfKenaz;
using UnityEngine;

namespace RuneOfFehu
{
    internal static class FehuSmelterPatch
    {
        internal const float DiagGap = 5f;

        /// <summary>
        /// Accessor for the private network view, used for ownership checks so that only the owning
        /// peer changes fuel, spawns bonus items or reports its owner.
        /// </summary>
        private static readonly AccessTools.FieldRef<Smelter, ZNetView> s_nview = AccessTools.FieldRefAccess<Smelter, ZNetView>("m_nview");

        /// <summary>
        /// Fuel written from Eitr by UpdatePrefix, per instance id; StripVirtualFuel subtracts this
        /// amount from the real fuel and then drops the entry.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, float> s_virtualFuel = new System.Collections.Generic.Dictionary<int, float>(32);

        private static MethodInfo s_getFuel;   // Smelter.GetFuel()
        private static MethodInfo s_setFuel;   // Smelter.SetFuel(float)
        private static MethodInfo s_getQueuedOre; // Smelter.GetQueuedOre()
        /// <summary>
        /// Fuel read just before UpdateSmelter runs; PayPostfix subtracts the post-update fuel from
        /// it to get consumption, and charges nothing when no entry exists.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, float> s_fuelBefore = new System.Collections.Generic.Dictionary<int, float>(32);
        private static readonly AccessTools.FieldRef<Smelter, bool> s_blockedSmoke   = AccessTools.FieldRefAccess<Smelter, bool>("m_blockedSmoke");
        private static readonly AccessTools.FieldRef<Smelter, bool> s_haveRoof       = AccessTools.FieldRefAccess<Smelter, bool>("m_haveRoof");
        private static readonly System.Collections.Generic.Dictionary<int, int>    s_diagState   = new System.Collections.Generic.Dictionary<int, int>(16);   // 0 = poza kręgiem / brak opisu, 1 = pracuje, 2 = stoi, + zakodowany Kenaz
        /// <summary>
        /// Time.time of the last logged diagnostic per smelter, used to throttle log lines to one
        /// per five seconds.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, float>  s_diagAt      = new System.Collections.Generic.Dictionary<int, float>(16);
        /// <summary>
        /// Number of state changes suppressed since the last log line; the next printed line
        /// reports it and resets it to zero.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, int>    s_diagSkipped = new System.Collections.Generic.Dictionary<int, int>(16);
        /// <summary>
        /// Ids that already carry a FehuSmelterForget component, so the component is added at most
        /// once per instance.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<int> s_tracked = new System.Collections.Generic.HashSet<int>();

        /// <summary>dla tabeli diagnostycznej.</summary>
        internal static int TrackedCount => s_tracked.Count;

        /// <summary>liczba wpisów o tej hucie.</summary>
        internal static int EntriesOf(int id)
        {
            // Counts one per Fehu dictionary or set holding the id, plus the Kenaz entries; after
            // Forget the Fehu part is zero.
            return KenazSmelterAir.EntriesOf(id) + (s_virtualFuel.ContainsKey(id) ? 1 : 0)
                 + (s_fuelBefore.ContainsKey(id) ? 1 : 0)
                 + (s_diagState.ContainsKey(id) ? 1 : 0) + (s_diagAt.ContainsKey(id) ? 1 : 0)
                 + (s_diagSkipped.ContainsKey(id) ? 1 : 0) + (s_tracked.Contains(id) ? 1 : 0);
        }

        private static void Track(Smelter s)
        {
            // HashSet.Add returns false for an id already present, which stops a second component
            // being attached; if AddComponent throws, the id is removed again so a later call can
            // retry.
            int id = s.GetInstanceID();
            if (!s_tracked.Add(id)) return;
            try { s.gameObject.AddComponent<FehuSmelterForget>().Id = id; }
            catch (Exception e) { s_tracked.Remove(id); MagiaLog.Site("FehuSmelterPatch.Track", e); }
        }

        internal static void TrackAny(Smelter s)
        {
            if (s != null) Track(s);
        }

        /// <summary>
        /// Clears every per-id entry here and in Kenaz; it runs from FehuSmelterForget.OnDestroy so
        /// entries do not pile up for destroyed smelters.
        /// </summary>
        internal static void Forget(int id)
        {
            KenazSmelterAir.Forget(id);
            s_virtualFuel.Remove(id);
            s_fuelBefore.Remove(id);
            s_diagState.Remove(id);
            s_diagAt.Remove(id);
            s_diagSkipped.Remove(id);
            s_tracked.Remove(id);
        }

        public static void Apply(Harmony harmony)
        {
            // The methods are looked up by name once; if one is missing, the Safe wrappers below
            // fall back to zero fuel, an empty ore name or no write instead of failing.
            try
            {
                s_getFuel       = AccessTools.Method(typeof(Smelter), "GetFuel");
                s_setFuel       = AccessTools.Method(typeof(Smelter), "SetFuel", new[] { typeof(float) });
                s_getQueuedOre  = AccessTools.Method(typeof(Smelter), "GetQueuedOre");

                var upd = AccessTools.Method(typeof(Smelter), "UpdateSmelter");
                if (upd != null)
                    harmony.Patch(upd,
                        prefix:  new HarmonyMethod(typeof(FehuSmelterPatch), "UpdatePrefix"),
                        postfix: new HarmonyMethod(typeof(FehuSmelterPatch), "UpdatePostfix"));
                else RuneOfFehuPlugin.Log.LogWarning("Brak Smelter.UpdateSmelter");

                // Spawn is picked by its (string, int) signature so the postfix receives the ore
                // name and stack count.
                var spawn = AccessTools.Method(typeof(Smelter), "Spawn", new[] { typeof(string), typeof(int) });
                if (spawn != null)
                    harmony.Patch(spawn,
                        postfix: new HarmonyMethod(typeof(FehuSmelterPatch), "SpawnPostfix"));
                else RuneOfFehuPlugin.Log.LogWarning("Brak Smelter.Spawn");

                var drop = AccessTools.Method(typeof(Smelter), "DropAllItems");
                if (drop != null)
                {
                    harmony.Patch(drop, prefix: new HarmonyMethod(typeof(FehuSmelterPatch), "DropAllPrefix"));
                }
            }
            catch (Exception e) { RuneOfFehuPlugin.Log.LogError("FehuSmelterPatch: " + e); }
        }

        /// <summary>czy huta spala węgiel.</summary>
        public static bool IsCoalFueled(Smelter s)
        {
            // A missing fuel item means no coal; the prefab name is checked first, then the shared
            // item name, where "$item_coal" or any name containing "coal" in any case also counts.
            if (s == null || s.m_fuelItem == null) return false;
            try
            {
                var go = s.m_fuelItem.gameObject;
                string goName  = go != null ? go.name : "";
                string itemName = s.m_fuelItem.m_itemData?.m_shared?.m_name ?? "";

                // 1) nazwa prefabu – najpewniejsza
                if (goName.Equals("Coal", StringComparison.OrdinalIgnoreCase))
                    return true;

                // 2) nazwa lokalizacji jako fallback
                if (itemName == "$item_coal" || itemName.IndexOf("coal", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            catch (Exception e) { MagiaLog.Site("FehuSmelterPatch.IsCoalFueled#1", e); }

            return false;
        }

        /// <summary>czy to piec obróbczy (bez paliwa – nie spala się sam).</summary>
        public static bool IsKiln(Smelter s)
        {
            // Both a null fuel item and zero fuel capacity are required, so a coal smelter with
            // its fuel item unset is not treated as a kiln.
            return s != null && s.m_fuelItem == null && s.m_maxFuel == 0;
        }

        private static float GetFuelSafe(Smelter s)
        {
            // Returns 0 when the method is missing or throws, so callers treat a failed read as an
            // empty smelter.
            try { if (s_getFuel != null) return (float)s_getFuel.Invoke(s, null); }
            catch (Exception e) { MagiaLog.Site("FehuSmelterPatch.GetFuelSafe#1", e); }
            return 0f;
        }

        private static void SetFuelSafe(Smelter s, float fuel)
        {
            // Negative values are clamped to zero, so subtractions such as the one in
            // StripVirtualFuel never write negative fuel.
            try { if (s_setFuel != null) s_setFuel.Invoke(s, new object[] { Mathf.Max(0f, fuel) }); }
            catch (Exception e) { MagiaLog.Site("FehuSmelterPatch.SetFuelSafe#1", e); }
        }

        private static string GetQueuedOreSafe(Smelter s)
        {
            // A null or non-string result becomes an empty string, which callers read as "no ore
            // queued".
            try { if (s_getQueuedOre != null) return s_getQueuedOre.Invoke(s, null) as string ?? ""; }
            catch (Exception e) { MagiaLog.Site("FehuSmelterPatch.GetQueuedOreSafe#1", e); }
            return "";
        }

        private static bool IsOwner(Smelter s)
        {
            // Any missing or invalid view, or an exception, counts as not owner, which makes every
            // fuel-changing path skip the smelter.
            try { var nv = s_nview.Invoke(s); return nv != null && nv.IsValid() && nv.IsOwner(); }
            catch (Exception e) { MagiaLog.Site("FehuSmelterPatch.L105", e); return false; }
        }

        /// <summary>
        /// koszt zastąpienia węgla Eitrem dla tego kręgu (z rabatem 0,80 za synergię Fehu–Kenaz).
        /// </summary>
        private static float EitrCostPerCoal(WorkZone z, int level)
        {
            // The zone's level sets the base rate; when the discount applies, a rate of 10 becomes
            // 8.
            float cost = RuneOfFehuPlugin.EitrPerCoalFor(level);
            try { if (MagiaSynergy.FehuKenazDiscount(z.GroundCenter)) cost *= 0.80f; }
            catch (Exception e) { MagiaLog.Site("FehuSmelterPatch.EitrCostPerCoal#1", e); }
            return cost;
        }

        /// <summary>premia Fehu dla pieca bez paliwa: dodatkowe sztuki produktu.</summary>
        public static void SpawnPostfix(Smelter __instance, string ore, int stack)
        {
            try
            {
                // Only the owner spawns the bonus, so it appears once and not once per peer
                // running this postfix.
                if (__instance == null || !IsOwner(__instance)) return;
                if (!IsKiln(__instance)) return;              // tylko piec bez paliwa
                if (stack <= 0) return;

                var zone = WorkZone.FindCovering(__instance.transform.position, out int level);
                if (zone == null || zone.PouredEitr < 0.01f) return;

                float chance = RuneOfFehuPlugin.KilnBonusFor(level);
                if (chance <= 0f) return;

                // Each item in the stack rolls on its own: a stack of 3 at chance 0.25 yields 0 to
                // 3 extra items, 0.75 on average.
                int bonus = 0;
                for (int i = 0; i < stack; i++)
                    if (UnityEngine.Random.value < chance) bonus++;

                if (bonus <= 0) return;

                // ore → co wychodzi
                var conv = AccessTools.Method(typeof(Smelter), "GetItemConversion", new[] { typeof(string) })
                               ?.Invoke(__instance, new object[] { ore });
                var to = conv != null ? AccessTools.Field(conv.GetType(), "m_to")?.GetValue(conv) as ItemDrop : null;
                if (to == null) return;

                var outT = AccessTools.Field(typeof(Smelter), "m_outputPoint")?.GetValue(__instance) as Transform;
                // Without an output point the drop goes one unit above the smelter with no
                // rotation; the extra 0.05 lifts it slightly above the point.
                Vector3 pos = outT != null ? outT.position : __instance.transform.position + Vector3.up;
                Quaternion rot = outT != null ? outT.rotation : Quaternion.identity;

                var drop = UnityEngine.Object.Instantiate(to.gameObject, pos + Vector3.up * 0.05f, rot).GetComponent<ItemDrop>();
                if (drop != null)
                {
                    // One drop carries the whole bonus as its stack size, set before OnCreateNew
                    // is called on it.
                    drop.m_itemData.m_stack = bonus;
                    ItemDrop.OnCreateNew(drop);
                }

                try { MagiaRuneStats.AddSpec2(MagiaRuneId.Fehu, bonus); } catch (Exception e) { MagiaLog.Site("RuneOfFehu/FehuSmelterPatch.SpawnPostfix#1", e); }
            }
            catch (Exception e) { MagiaLog.Once(RuneOfFehuPlugin.Log, "fehu.kiln", "SpawnPostfix: " + e.Message); }
        }

        // ── wirtualne paliwo ──────────────────────────────────────────

        /// <summary>huta przed updatem UpdateSmelter.</summary>
        public static bool UpdatePrefix(Smelter __instance)
        {
            try
            {
                // The prefix always returns true so the original update runs; non-owners and
                // smelters that are not coal-fired skip all bookkeeping.
                if (__instance == null || !IsOwner(__instance)) return true;
                if (!IsCoalFueled(__instance)) return true;
                Track(__instance);

                // krąg Fehu w zasięgu
                var z = WorkZone.FindCovering(__instance.transform.position, out int lvl);
                if (z == null || z.PouredEitr < 0.01f)
                {
                    // Fuel is recorded even outside an active zone so PayPostfix always has a
                    // value to compare against.
                    s_fuelBefore[__instance.GetInstanceID()] = GetFuelSafe(__instance);
                    return true;   // huta zachowuje się normalnie
                }

                // zapamiętaj paliwo PRZED update
                float before = GetFuelSafe(__instance);
                s_fuelBefore[__instance.GetInstanceID()] = before;

                string queued = GetQueuedOreSafe(__instance);
                // Virtual fuel is added only when fuel is below 0.05, ore is queued and the
                // smelter has fuel capacity; the volume comes from the zone's pool against the
                // per-coal Eitr cost.
                if (before < 0.05f && !string.IsNullOrEmpty(queued) && __instance.m_maxFuel > 0)
                {
                    // huta głodna z rudą w kolejce → dodaj wirtualny węgiel
                    float eitr  = EitrCostPerCoal(z, lvl);
                    float volume = MagiaPartialAction.Scale(z.PouredEitr, eitr);
                    if (volume > 0f)
                    {
                        // The volume replaces the near-empty fuel, and s_fuelBefore is overwritten
                        // with it so the postfix measures consumption from this amount.
                        SetFuelSafe(__instance, volume);
                        int idp = __instance.GetInstanceID();
                        s_virtualFuel.TryGetValue(idp, out float prev);
                        s_virtualFuel[idp] = volume;
                        s_fuelBefore[idp] = volume;
                    }
                }
            }
            catch (Exception e) { MagiaLog.Once(RuneOfFehuPlugin.Log, "fehu.smelt.pre", "UpdatePrefix: " + e.Message); }

            return true;  // zawsze oryginał
        }

        /// <summary>huta po update UpdateSmelter – odejmij Eitr za realnie spalony węgiel.</summary>
        public static void UpdatePostfix(Smelter __instance)
        {
            // Payment runs before Diag so the diagnostic sees the fuel level after any refill.
            PayPostfix(__instance);
            try { Diag(__instance); } catch (Exception e) { MagiaLog.Site("FehuSmelterPatch.Diag", e); }
        }

        // ── 0.40.516: jawna przyczyna bezruchu pieca ──────────────────────────────────────────────
        internal static string StopReason(bool fuel, bool ore, bool smokeOk, bool roofOk)
        {
            // Joins the missing conditions with ", "; an empty result means nothing blocks the
            // smelter, while missing fuel and roof give "paliwo, dach".
            var reason = new StringBuilder();
            if (!fuel)      reason.Append("paliwo");
            if (!ore)       reason.Append(reason.Length > 0 ? ", " : "").Append("ruda");
            if (!smokeOk)   reason.Append(reason.Length > 0 ? ", " : "").Append("dym zablokowany");
            if (!roofOk)    reason.Append(reason.Length > 0 ? ", " : "").Append("dach");
            return reason.ToString();
        }

        private static void Diag(Smelter s)
        {
            // Diagnostics run only while at least one zone exists and only for coal-fired
            // smelters.
            if (s == null || WorkZone.s_all.Count == 0 || !IsCoalFueled(s)) return;
            int id = s.GetInstanceID();
            Track(s);
            var zone = WorkZone.FindCovering(s.transform.position, out int lvl);
            // Leaving every zone drops the stored state, so re-entering counts as a first sighting
            // and is not logged.
            if (zone == null) { s_diagState.Remove(id); return; }

            bool fuel    = GetFuelSafe(s) > 0f;
            bool ore     = !string.IsNullOrEmpty(GetQueuedOreSafe(s));
            bool smokeOk = !s_blockedSmoke(s);
            bool roofOk  = !s.m_requiresRoof || s_haveRoof(s);
            string reason = StopReason(fuel, ore, smokeOk, roofOk);

            int codedK = KenazSmelterAir.RawCode(s);
            string note = KenazSmelterRules.Note(codedK != 0,
                                                 (codedK & 1) != 0,
                                                 (codedK & 2) != 0,
                                                 false);

            // 1 means running and 2 stopped; when a Kenaz note exists, ten times the code's low
            // two bits is added, so a stopped smelter with code 3 and a note gives 32.
            int state = (reason.Length == 0 ? 1 : 2) + (note.Length > 0 ? 10 * (codedK & 0x3) : 0);
            s_diagState.TryGetValue(id, out int prev);
            if (prev == state) return;
            s_diagState[id] = state;
            // The first state seen for a smelter is only stored, because a missing entry reads as
            // 0.
            if (prev == 0) return;   // nic do powiedzenia

            const float keep = 5f; float now = Time.time;
            // A change within five seconds of the last log line is only counted, not printed.
            if (s_diagAt.TryGetValue(id, out float prevAt) && now - prevAt < keep)
            {
                s_diagSkipped.TryGetValue(id, out int pending); s_diagSkipped[id] = pending + 1;
                return;
            }
            s_diagAt[id] = now;
            // The pending count is read into n before being reset, so the log line can report how
            // many changes it covers.
            s_diagSkipped.TryGetValue(id, out int n); s_diagSkipped[id] = 0;

            var nv = s_nview.Invoke(s);
            string owner = nv != null && nv.IsValid() ? (nv.IsOwner() ? "ja" : "inny (" + nv.GetZDO().GetOwner() + ")") : "?";
            // A negative remaining life is printed as having no limit.
            float left = zone.LifeLeft;
            RuneOfFehuPlugin.Log?.LogInfo("0.40.516: huta w kręgu Fehu " + Utils.GetPrefabName(s.gameObject) + " – "
                + (reason.Length == 0 ? "pracuje" : "stoi: " + reason)
                + (note.Length > 0 ? " (" + note + ")" : "") + "; właściciel huty: " + owner + "; pula kręgu "
                + zone.PouredEitr.ToString("0.#") + " (L" + lvl + "), do limitu "
                + (left < 0f ? "bez limitu" : left.ToString("0") + " s")
                + (n > 0 ? "; pominięto " + n + " zmian w " + keep.ToString("0") + " s" : ""));
        }

        private static void PayPostfix(Smelter __instance)
        {
            try
            {
                if (__instance == null || !IsOwner(__instance)) return;
                if (!IsCoalFueled(__instance)) return;

                int idp = __instance.GetInstanceID();
                // Without a value from the prefix there is no baseline, so nothing is charged.
                if (!s_fuelBefore.TryGetValue(idp, out float before)) return;

                float after = GetFuelSafe(__instance);
                float used = before - after;
                // A rise or a change of at most 0.0001 means nothing was burned this update.
                if (used <= 0.0001f) return;  // nic nie spalono

                var z = WorkZone.FindCovering(__instance.transform.position, out int lvl);
                if (z == null || z.PouredEitr < 0.01f) return;

                // Cost scales with the fuel burned: 0.5 fuel at a rate of 8 costs 4 Eitr.
                float eitrCost = EitrCostPerCoal(z, lvl) * used;

                float ratio = MagiaPartialAction.Scale(z.PouredEitr, eitrCost);
                // When the pool covers only part of the cost, the whole pool is spent and the
                // refill below shrinks by the same ratio.
                float cost  = ratio < 1f ? z.PouredEitr : eitrCost;
                if (ratio > 0f && z.TrySpendEitr(cost, "piec zamiast węgla"))
                {
                    // Puts back the burned fuel in proportion to what was paid: before 2, after 1,
                    // ratio 0.5 gives fuel 1.5; ratio 1 restores 2.
                    SetFuelSafe(__instance, after + used * ratio);
                    try { MagiaRuneStats.AddSpec(MagiaRuneId.Fehu, used); MagiaRuneStats.AddEitr(MagiaRuneId.Fehu, cost); } catch (Exception e) { MagiaLog.Site("RuneOfFehu/FehuSmelterPatch.UpdatePostfix#1", e); }
                }
                else
                {
                    // bez opłaty → zmniejsz zapis wirtualnego paliwa o to, co huta spaliła
                    if (s_virtualFuel.TryGetValue(idp, out float vFuel) && vFuel > 0f)
                    {
                        // When nothing was paid, the consumed fuel is taken off the virtual record
                        // so a later strip does not remove more than remains.
                        float reduce = Mathf.Max(0f, used);
                        s_virtualFuel[idp] = Mathf.Max(0f, vFuel - reduce);
                    }
                }
            }
            catch (Exception e) { MagiaLog.Once(RuneOfFehuPlugin.Log, "fehu.smelt.post", "UpdatePostfix: " + e.Message); }
        }

        /// <summary>0.38.496 – przed DropAllItems: zdejmij wirtualne paliwo.</summary>
        public static void DropAllPrefix(Smelter __instance)
        {
            // Runs before DropAllItems so the amount added from Eitr is taken out of fuel before
            // the smelter handles its contents.
            try { StripVirtualFuel(__instance); }
            catch (Exception e) { MagiaLog.Site("RuneOfFehu/FehuSmelterPatch.DropAllPrefix#1", e); }
        }

        /// <summary>wyrzuć wirtualne paliwo z huty.</summary>
        private static void StripVirtualFuel(Smelter s)
        {
            if (s == null) return;
            int id = s.GetInstanceID();
            // Records at or below 0.01 are ignored and left in place.
            if (!s_virtualFuel.TryGetValue(id, out float v) || v <= 0.01f) return;
            float fuel = GetFuelSafe(s);
            // Fuel 3 with virtual 2 leaves 1; fuel 1 with virtual 2 clamps to 0.
            float newFuel = Mathf.Max(0f, fuel - v);
            SetFuelSafe(s, newFuel);
            s_virtualFuel.Remove(id);
        }

        /// <summary>krąg się rozpada: każda własna huta węglowa w kręgu traci wirtualne paliwo.</summary>
        public static void OnZoneDestroyed(WorkZone zone)
        {
            if (zone == null) return;
            try
            {
                // Applies the same filters as the update path (coal-fired, inside this zone, owned
                // locally) before stripping virtual fuel.
                foreach (var s in MagiaObjRegistry.Smelters())
                {
                    if (s == null) continue;
                    if (!IsCoalFueled(s)) continue;  // tylko huty na węgiel
                    if (!zone.ContainsPoint(s.transform.position)) continue;
                    if (!IsOwner(s)) continue;
                    StripVirtualFuel(s);
                }
            }
            catch (Exception e) { MagiaLog.Site("FehuSmelterPatch.OnZoneDestroyed#1", e); }
        }
    }

    /// <summary>
    /// Attached by Track to each tracked smelter; its destruction removes that smelter's per-id
    /// entries.
    /// </summary>
    internal sealed class FehuSmelterForget : MonoBehaviour
    {
        internal int Id;
        /// <summary>
        /// Exceptions are logged here so a failure in Forget cannot escape from Unity's destroy
        /// callback.
        /// </summary>
        private void OnDestroy() { try { FehuSmelterPatch.Forget(Id); } catch (Exception e) { MagiaRuniczna.MagiaLog.Site("FehuSmelterForget.OnDestroy", e); } }
    }
}

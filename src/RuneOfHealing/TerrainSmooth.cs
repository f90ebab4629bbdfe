/*
 * Draws the radius ring for an aim marker, and lets a HealZone's pool stop meat on a cooking
 * station from overcooking. Harmony wraps CookingStation.UpdateCooking. On the owning peer, the
 * prefix counts occupied slots, charges a time-scaled cost to the first covering zone that can
 * pay, then clears m_canOvercookItems and clamps cooked slot times. The postfix restores the flag.
 * Prefix and postfix share s_held and s_prev, so each prefix must be matched by its own postfix
 * before the next prefix runs. A hover postfix adds a status line while a zone covers the station.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using MagiaRuniczna;

namespace RuneOfHealing
{
    internal sealed class AimMarker : MagiaAimMarker
    {
        private readonly SurfaceRing _radiusRing = new SurfaceRing("AimRadius");

        public AimMarker() : base("RuneOfHealing", RuneOfHealingPlugin.Log, "RoH",
            new Color(0.45f, 0.85f, 0.48f), new Color(0.95f, 0.88f, 0.45f)) { }

        protected override void ShowRadius(Vector3 point, Vector3 normal, float radius, bool inRange)
        {
            // A missing config entry counts as enabled. A radius of 0.2 or less hides the ring
            // instead of drawing it.
            if ((RuneOfHealingPlugin.ShowRadiusCircle == null || RuneOfHealingPlugin.ShowRadiusCircle.Value) && radius > 0.2f)
            {
                float a = RuneCircleCore.BoundaryAlpha(RuneOfHealingPlugin.BoundaryAlpha.Value, 1f, 1f);
                float w = RuneCircleCore.BoundaryWidth(RuneOfHealingPlugin.BoundaryWidth.Value);
                // The colour shows reach: RuneVisual.RingColor when the target is in range, Red
                // otherwise.
                _radiusRing.Show(point, radius, a, w, inRange ? RuneVisual.RingColor : Red, false);
            }
            else _radiusRing.Hide();
        }
        protected override void HideRadius() { _radiusRing.Hide(); }
        protected override void TickRadius() { _radiusRing.Tick(); }
    }

    internal static class BerkanoSpit
    {
        private static bool s_held;
        private static bool s_prev;

        /// <summary>
        /// Both cooking patches are installed only if UpdateCooking exists. The hover patch is
        /// optional and is skipped when GetHoverText is absent.
        /// </summary>
        internal static void TryApply(Harmony harmony)
        {
            var upd = AccessTools.Method(typeof(CookingStation), "UpdateCooking");
            if (upd == null)
            {
                RuneOfHealingPlugin.Log?.LogWarning("Berkano: nie znaleziono gotowania na ruszcie.");
                return;
            }
            harmony.Patch(upd,
                prefix: new HarmonyMethod(typeof(BerkanoSpit), nameof(Prefix)),
                postfix: new HarmonyMethod(typeof(BerkanoSpit), nameof(Postfix)));
            var hover = AccessTools.Method(typeof(CookingStation), "GetHoverText");
            if (hover != null)
                harmony.Patch(hover, postfix: new HarmonyMethod(typeof(BerkanoSpit), nameof(HoverPost)));
        }

        private static void Prefix(CookingStation __instance)
        {
            // Cleared first, so that after any early return below the postfix leaves
            // m_canOvercookItems untouched, even if an earlier call had left the flag set.
            s_held = false;
            if (__instance == null || !__instance.m_canOvercookItems) return;

            ZNetView nv = null;
            try { nv = __instance.GetComponent<ZNetView>(); } catch (Exception e) { MagiaLog.Site("BerkanoSpit.Prefix.nv", e); }
            // Only the owner of the station's network object pays and clamps, so other peers skip
            // the charge.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;

            int n = CountPieces(__instance, nv);
            // With no occupied slots nothing is charged, and s_lastAt keeps its older timestamp
            // for this station.
            if (n <= 0) return;

            int id = __instance.GetInstanceID();
            float now = Time.time;
            float prev;
            // Stamps are stored per station instance id. had is false on the first visit, and
            // BerkanoSpitRules.Elapsed receives it together with both times.
            bool had = s_lastAt.TryGetValue(id, out prev);
            float elapsed = BerkanoSpitRules.Elapsed(now, prev, had);
            s_lastAt[id] = now;

            // A missing config entry gives 0.05. A negative setting is raised to 0 before
            // BerkanoSpitRules.CapEach limits it.
            float rate = (RuneOfHealingPlugin.SpitEitrPerMeatPerSec != null)
                ? Mathf.Max(0f, RuneOfHealingPlugin.SpitEitrPerMeatPerSec.Value) : 0.05f;
            rate = BerkanoSpitRules.CapEach(rate);
            float cost = BerkanoSpitRules.Cost(n, rate, elapsed);

            // If no zone pays, the flag stays as it is and no slot is clamped, so this tick cooks
            // normally.
            if (!TryPay(__instance.transform.position, cost)) return;

            // The original value is kept so Postfix can restore it after UpdateCooking has run
            // with overcooking disabled.
            s_prev = __instance.m_canOvercookItems;
            __instance.m_canOvercookItems = false;
            s_held = true;
            try { ClampCookedSlots(__instance, nv); } catch (Exception e) { MagiaLog.Site("BerkanoSpit.Clamp", e); }
        }

        private static void Postfix(CookingStation __instance)
        {
            // Restores only when this call's prefix changed the flag.
            if (!s_held || __instance == null) return;
            __instance.m_canOvercookItems = s_prev;
            s_held = false;
        }

        private static void HoverPost(CookingStation __instance, ref string __result)
        {
            try
            {
                if (__instance == null || string.IsNullOrEmpty(__result)) return;
                // Stations that cannot overcook get no line.
                if (!__instance.m_canOvercookItems) return;          // już się nie przypala — nic
                if (!Covered(__instance.transform.position)) return; // poza strefą — nic

                string line = MagiaLang.L("Berkano: mięso się nie przypala", "Berkano: food won't burn");
                // The ordinal search keeps the line from being appended a second time when the
                // text already contains it.
                if (__result.IndexOf(line, StringComparison.Ordinal) >= 0) return;
                __result += "\n<color=#9BE39B>" + line + "</color>";
            }
            catch (Exception e) { MagiaLog.Site("BerkanoSpit.HoverPost", e); }
        }

        /// <summary>
        /// Unlike TryPay, coverage only needs an active, non-dispelling zone that contains the
        /// point. The zone's pool is not checked.
        /// </summary>
        private static bool Covered(Vector3 pos)
        {
            var list = HealZone.s_all;
            if (list == null) return false;
            for (int i = 0; i < list.Count; i++)
            {
                HealZone z = list[i];
                if (z == null || !z.IsActive || z.IsDispelling) continue;
                if (z.ContainsPoint(pos)) return true;
            }
            return false;
        }

        /// <summary>
        /// Reads each slot's item name from the ZDO key "slot" plus index (slot0, slot1, ...).
        /// BerkanoSpitRules.SlotOccupied decides, given the overcooked item's name, whether that
        /// slot counts.
        /// </summary>
        private static int CountPieces(CookingStation station, ZNetView nv)
        {
            var slots = station.m_slots;
            if (slots == null || nv == null || !nv.IsValid()) return 0;
            ZDO zdo = nv.GetZDO();
            if (zdo == null) return 0;
            string burntPref = station.m_overCookedItem != null ? station.m_overCookedItem.name : null;
            int n = 0;
            for (int i = 0; i < slots.Length; i++)
            {
                string id = zdo.GetString("slot" + i, "");
                if (BerkanoSpitRules.SlotOccupied(id, burntPref)) n++;
            }
            return n;
        }

        /// <summary>
        /// Holds the Time.time of the last charge for each station, keyed by GetInstanceID.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, float> s_lastAt =
            new System.Collections.Generic.Dictionary<int, float>();

        /// <summary>
        /// Caps the stored cook time of each slot that holds a conversion's cooked result at that
        /// conversion's m_cookTime, via BerkanoSpitRules.ClampCookedTime. Raw items match no m_to
        /// and are skipped, as are empty and burnt slots.
        /// </summary>
        private static void ClampCookedSlots(CookingStation station, ZNetView nv)
        {
            var slots = station.m_slots;
            if (slots == null || station.m_conversion == null) return;
            ZDO zdo = nv.GetZDO();
            if (zdo == null) return;
            string burntPref = station.m_overCookedItem != null ? station.m_overCookedItem.name : null;
            for (int i = 0; i < slots.Length; i++)
            {
                string ident = zdo.GetString("slot" + i, "");
                if (string.IsNullOrEmpty(ident)) continue;
                if (!string.IsNullOrEmpty(burntPref) && ident == burntPref) continue; // spalone — bez cap
                float cap = 0f; bool found = false;
                for (int j = 0; j < station.m_conversion.Count; j++)
                {
                    CookingStation.ItemConversion c = station.m_conversion[j];
                    if (c == null || c.m_to == null || c.m_to.name != ident) continue;
                    cap = c.m_cookTime; found = true; break;
                }
                // When no conversion matches, or its cook time is zero or less, the slot is left
                // alone.
                if (!found || cap <= 0f) continue;
                float cur = zdo.GetFloat("slot" + i, 0f);
                float safe = BerkanoSpitRules.ClampCookedTime(cur, cap);
                // Writes only when the clamp lowers the value by more than 0.001, so unchanged
                // slots cause no ZDO write.
                if (safe < cur - 0.001f) zdo.Set("slot" + i, safe);
            }
        }

        /// <summary>
        /// A cost of 0.0001 or less passes without spending. Otherwise zones are tried in list
        /// order, and the first containing zone whose TrySpendPool succeeds pays the whole cost. A
        /// zone that cannot pay is passed over for the next overlapping one.
        /// </summary>
        private static bool TryPay(Vector3 pos, float cost)
        {
            if (cost <= 0.0001f) return true;
            var list = HealZone.s_all;
            if (list == null) return false;
            for (int i = 0; i < list.Count; i++)
            {
                HealZone z = list[i];
                if (z == null || !z.IsActive || z.IsDispelling) continue;
                if (!z.ContainsPoint(pos)) continue;
                if (z.TrySpendPool(cost))
                {
                    // A failure while recording stats is logged and does not undo the payment.
                    try { MagiaRuniczna.MagiaRuneStats.AddEitr(MagiaRuniczna.MagiaRuneId.Berkano, cost); } catch (Exception e) { MagiaLog.Site("BerkanoSpit.Stats", e); }
                    return true;
                }
            }
            return false;
        }
    }
}

/*
 * Runs a hold-to-dispel mode once per frame. While Q and block (right mouse or the block buttons)
 * are held together with the book in hand, a reach grows with the held time. Every 0.2 s it calls
 * the Sowilo reduction and tests each registered zone, Raidho anchor and sign against a view cone,
 * and it dispels a target once the hold has lasted longer than MagiaRedukcjaRules.BreakSeconds for
 * that target's energy. Static state (hold flag, start time, next pulse time, per-object energy
 * snapshot) is shared by Tick, HitOthers and HitPool. NoteSowiloHoldStart and NoteSowiloHoldEnd
 * drive the same state from outside.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>Руна 703 – Redukcja (состояние удержания).</summary>
    internal static class MagiaRedukcja
    {
        /// <summary>
        /// Key of this mode's line in MagiaHintHud; it is set while holding and cleared on release
        /// or end.
        /// </summary>
        const string HK = "redukcja.703";
        /// <summary>
        /// -1 marks "not started". With s_nextPulse at -1, the first frame of a hold pulses at
        /// once.
        /// </summary>
        static float s_started = -1f, s_nextPulse = -1f;
        static bool s_held;
        /// <summary>
        /// Maps an object's instance id to its energy when it first entered the cone during the
        /// current hold. It is cleared whenever a hold starts, is released or ends, so the break
        /// timing restarts.
        /// </summary>
        static readonly Dictionary<int, float> s_e0 = new Dictionary<int, float>(32);

        internal static bool IsHolding => s_held;
        /// <summary>
        /// Clamped at zero so a start time set from outside never gives a negative duration.
        /// </summary>
        internal static float HeldSeconds => s_held ? Mathf.Max(0f, Time.time - s_started) : 0f;

        /// <summary>Каждый кадр из шины ввода.</summary>
        internal static void Tick()
        {
            try
            {
                var p = Player.m_localPlayer;
                // Any failed precondition (no local player, book not in hand, caster not taking
                // input, locked or zero active book, bindrune 31) ends the hold and clears the
                // hint.
                if (p == null || !MagiaBookAccess.InHandForInput(p) || !MagiaCasterKit.TakesInput(p))
                    { EndHold(); return; }
                if (!MagiaBookState.IsUnlocked(MagiaBookState.Active))
                    { EndHold(); return; }
                if (MagiaBookState.Active == 0) { EndHold(); return; }
                if (MagiaBindrune.Active == 31) { EndHold(); return; }

                bool q = Input.GetKey(KeyCode.Q);
                bool r = Input.GetMouseButton(1) || ZInput.GetButton("Block") ||
                         ZInput.GetButton("JoyBlock");
                bool holding = q && r;

                // Idle frames return here without touching the HUD.
                if (!holding && !s_held) return;
                if (!s_held)
                {
                    s_held = true;
                    s_started = Time.time;
                    s_nextPulse = -1f;
                    s_e0.Clear();
                }
                // Keys were released after a hold. s_held stays true here and only EndHold or
                // NoteSowiloHoldEnd clears it, so IsHolding stays true and HeldSeconds counts from
                // the release moment.
                if (!holding)
                {
                    s_started = Time.time;
                    s_e0.Clear();
                    MagiaHintHud.Clear(HK);
                    return;
                }

                float held = Time.time - s_started;
                float reach = RuneOfLight.Sowilo628Rules.Reach(held, 0f);
                var look = GameCamera.instance != null
                    ? GameCamera.instance.transform.forward : p.GetLookDir();

                // The progress fraction reaches 1 after 6 s, the same as
                // MagiaRedukcjaRules.StrongestSeconds, the longest any target can need.
                MagiaHoldRing.Report(MagiaLang.L("Redukcja – trzymaj Q + PPM",
                    "Reduction – hold Q + RMB"), held / 6f);

                // Pulses are throttled to one per 0.2 s, at most five per second, however high the
                // frame rate.
                if (Time.time >= s_nextPulse)
                {
                    RuneOfLight.SowiloReduction627.Reduce(p, p.GetCenterPoint(), look, reach);
                    HitOthers(p, p.GetCenterPoint(), look, reach, held);
                    s_nextPulse = Time.time + 0.2f;
                }

                MagiaHintHud.Set(HK, MagiaLang.Tr("Redukcja") + ": " + reach.ToString("0.#") + " m", 120f);
            }
            catch (Exception e) { MagiaLog.Site("MagiaRedukcja.Tick", e); }
        }

        static void EndHold()
        {
            // Skips the work on idle frames when there is no hold and no hint to clear.
            if (!s_held && !MagiaHintHud.Has(HK)) return;
            s_held = false;
            s_e0.Clear();
            MagiaHintHud.Clear(HK);
        }

        /// <summary>
        /// Sweeps each dispellable family in its own try block, so an exception in one list does
        /// not stop the rest. The capacity passed to HitPool differs by family: Kenaz, Tiwaz and
        /// Healing use a level-based full-radius pool; Fehu, Jeran and Thurisaz use 400. Shelter,
        /// Calm and Raidho pass energy 1 of 1, which always needs the full 6 s.
        /// </summary>
        internal static void HitOthers(Player p, Vector3 point, Vector3 direction,
                                       float range, float heldFromStart)
        {
            if (p == null || range <= 0f) return;
            long pid = p.GetPlayerID();

            // Ten sam blok reguł dla każdej strefy (czas wg mocy źródła).
            try
            {
                foreach (var z in RuneOfKenaz.FireZone.s_all)
                {
                    // A null zone yields ok false, so HitPool returns before the lambda that would
                    // dereference it. Each foreach iteration has its own z, so each lambda dispels
                    // its own zone.
                    HitPool(z, z != null ? z.GroundCenter : Vector3.zero,
                        z != null && !z.IsDispelling && z.CanBeDispelledBy(pid),
                        z != null ? z.PouredEitr : 0f,
                        z != null ? RuneOfKenaz.RuneOfKenazPlugin.PoolForFullRadius(z.Level) : 1f,
                        point, direction, range, heldFromStart,
                        () => z.RequestDispel(pid));
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaRedukcja.Kenaz", e); }
            try
            {
                foreach (var z in RuneOfFehu.WorkZone.s_all)
                {
                    HitPool(z, z != null ? z.GroundCenter : Vector3.zero,
                        z != null && !z.IsDispelling && z.CanBeDispelledBy(pid),
                        z != null ? z.PouredEitr : 0f, 400f,
                        point, direction, range, heldFromStart,
                        () => z.RequestDispel(pid));
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaRedukcja.Fehu", e); }
            try
            {
                foreach (var z in RuneOfJeran.GrowthZone.s_all)
                {
                    HitPool(z, z != null ? z.GroundCenter : Vector3.zero,
                        z != null && !z.IsDispelling && z.CanBeDispelledBy(pid),
                        z != null ? z.PouredEitr : 0f, 400f,
                        point, direction, range, heldFromStart,
                        () => z.RequestDispel(pid));
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaRedukcja.Jeran", e); }
            try
            {
                foreach (var z in RuneOfShelter.ShelterZone.s_all)
                {
                    // Shelter zones must also be active to be hit.
                    HitPool(z, z != null ? z.GroundCenter : Vector3.zero,
                        z != null && z.IsActive && !z.IsDispelling && z.CanBeDispelledBy(pid),
                        1f, 1f,
                        point, direction, range, heldFromStart,
                        () => z.RequestDispel(pid));
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaRedukcja.Shelter", e); }
            try
            {
                foreach (var z in RuneOfCalming.CalmCircle.s_all)
                {
                    HitPool(z, z != null ? z.GroundCenter : Vector3.zero,
                        z != null && z.IsActive && !z.IsDispelling && z.CanBeDispelledBy(pid),
                        1f, 1f,
                        point, direction, range, heldFromStart,
                        () => z.RequestDispel(pid));
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaRedukcja.Wunjo", e); }
            try
            {
                foreach (var z in RuneOfTiwaz.SealZone.s_all)
                {
                    HitPool(z, z != null ? z.GroundCenter : Vector3.zero,
                        z != null && !z.IsDispelling && z.CanBeDispelledBy(pid),
                        z != null ? z.PouredEitr : 0f,
                        z != null ? RuneOfTiwaz.RuneOfTiwazPlugin.PoolForFullRadius(z.Level) : 1f,
                        point, direction, range, heldFromStart,
                        () => z.RequestDispel(pid));
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaRedukcja.Tiwaz", e); }
            try
            {
                foreach (var z in RuneOfHealing.HealZone.s_all)
                {
                    HitPool(z, z != null ? z.GroundCenter : Vector3.zero,
                        z != null && !z.IsDispelling && z.CanBeDispelledBy(pid),
                        z != null ? z.PouredEitr : 0f,
                        z != null ? RuneOfHealing.RuneOfHealingPlugin.PoolForFullRadius(z.Level) : 1f,
                        point, direction, range, heldFromStart,
                        () => z.RequestDispel(pid));
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaRedukcja.Berkano", e); }
            try
            {
                foreach (var z in RuneOfThurisaz.PressureWall.s_all)
                {
                    HitPool(z, z != null ? z.GroundCenter : Vector3.zero,
                        z != null && !z.IsDispelling && z.CanBeDispelledBy(pid),
                        z != null ? z.PouredEitr : 0f, 400f,
                        point, direction, range, heldFromStart,
                        () => z.RequestDispel(pid));
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaRedukcja.Thurisaz", e); }
            // Огоньки Райдо – cel Redukcji.
            try
            {
                foreach (var a in RuneOfRaidho.RaidhoAnchor.s_all)
                {
                    HitPool(a, a != null ? a.GroundCenter : Vector3.zero,
                        a != null && !a.IsDispelling && a.CanBeDispelledBy(pid),
                        1f, 1f,
                        point, direction, range, heldFromStart,
                        () => a.RequestDispel(pid));
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaRedukcja.Raidho", e); }
            // Цели – знаки на объектах.
            try { MagiaObjSign.RedukcjaHit(p, point, direction, range, heldFromStart, pid, s_e0); }
            catch (Exception e) { MagiaLog.Site("MagiaRedukcja.Obj", e); }
            // Dzikie znaki.
            try { MagiaWildSigns.RedukcjaHit(p, point, direction, range, heldFromStart); }
            catch (Exception e) { MagiaLog.Site("MagiaRedukcja.DzikieZnaki", e); }
        }

        /// <summary>
        /// Tests one target. It returns when the target is not eligible, is already destroyed
        /// (Unity's null check) or has no break action.
        /// </summary>
        static void HitPool(UnityEngine.Object obj, Vector3 center, bool ok,
                            float energy, float capacity, Vector3 point, Vector3 dir,
                            float range, float held, System.Action breakAction)
        {
            if (!ok || obj == null || breakAction == null) return;
            var d = center - point;
            // The cone test uses the target centre relative to the caster point, limited to the
            // current reach.
            if (!RuneOfLight.Sowilo628Rules.InCone(d.x, d.y, d.z, dir.x, dir.y, dir.z, range)) return;
            int id = obj.GetInstanceID();
            // Energy is captured only at first entry, so energy poured or drained later in the
            // hold does not move this target's deadline.
            if (!s_e0.ContainsKey(id)) s_e0[id] = energy;
            float e0 = s_e0[id];
            // With no usable capacity, the fraction becomes e0/max(e0, 1): any energy of 1 or more
            // counts as full (6 s), smaller energy scales down toward 2 s.
            float cap = capacity > 0.01f ? capacity : Mathf.Max(e0, 1f);
            // held runs from the start of the hold, not from entry into the cone. A target swept
            // in after 5 s with 200 of 400 energy (4 s) breaks on the first pulse that sees it.
            if (held >= MagiaRedukcjaRules.BreakSeconds(e0, cap))
                breakAction();
        }

        /// <summary>
        /// Sets the hold state from another hold's start time. s_nextPulse is left as it was.
        /// </summary>
        internal static void NoteSowiloHoldStart(float startedAt)
        {
            s_held = true;
            s_started = startedAt;
            s_e0.Clear();
        }

        internal static void NoteSowiloHoldEnd()
        {
            s_held = false;
            s_e0.Clear();
        }
    }
}

/*
 * Holds the tuning numbers and small pure decision functions for a set of rune wards, plus a
 * MonoBehaviour that runs a short-lived tamed combat mosquito summoned by the Ansuz ward.
 * MagiaWard736Rules and MagiaWardAnsuzExpiryRules take plain values and return gates, amounts or
 * deadlines, and each has a SelfTest that checks them against fixed examples.
 * MagiaWardAnsuzBug.Spawn creates the creature, aims its AI at a target and writes an absolute
 * network-time deadline into the creature's ZDO under the mr_ansuz_until key. Update destroys the
 * creature once that deadline or a local timer passes. A Harmony postfix on Character.Awake
 * applies the same deadline check to creatures that load again with the key still set.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;

namespace MagiaRuniczna
{
    /// <summary>
    /// 736 support — jedyne źródło prawdy:
    ///   3 Shelter · 6 Jeran · 9 Raidho · 12 Ansuz · 14 Mannaz · 19 Ingwaz
    ///   21 Gebo · 22 Ehwaz · 23 Pertho.
    /// Wardy runiczne:
    ///   - 12 Ansuz = wardowy komar bojowy (combat.mosquito), nie rune wsparcia.
    ///   - 14 Mannaz = pulsowe wzmocnienie co 60s.
    ///   - 23 Pertho = gdy HP spadnie do 5 → HP trzymane na podłodze przez 10 s.
    /// </summary>
    internal static class MagiaWard736Rules
    {
        /// <summary>
        /// Integer rune ids compared by the gate functions below. FlatUpkeep and Is736Support
        /// accept the same eight ids and both leave out Ansuz, which SelfTest asserts for
        /// Is736Support.
        /// </summary>
        internal const int Shelter = 3, Jeran = 6, Raidho = 9, Ansuz = 12, Mannaz = 14,
            Ingwaz = 19, Gebo = 21, Ehwaz = 22, Pertho = 23;

        /// <summary>
        /// Passed as mul to GrowAccelerateSeconds; any value at or below 1.001 makes that function
        /// return the elapsed time unchanged.
        /// </summary>
        internal const float GrowMul = 1.5f;        // przyspieszenie wzrostu ×1.5
        internal const float MannazRange = 80f;
        internal const float MannazEvery = 60f;     // raz na 60 sekund
        internal const float MannazPulseCost = 2f;
        internal const float IngwazHealStep = 25f;  // 1 impuls
        internal const float IngwazYPerHp = 0.02f;  // +0.5 Y za impuls
        internal const float IngwazInterval = 2f;
        internal const float PerthoFloorHp = 5f;
        internal const float PerthoSec = 10f;
        internal const float PerthoCost = 5f;
        internal const float PerthoCooldown = 60f;
        internal const float RaidhoMaxAbove = 100f; // do +100 m w górę
        internal const float RaidhoJumpCost = 1f;
        internal const float RaidhoJumpUp = 4f;
        // Ansuz → komar bojowy
        internal const float AnsuzCd = 4f;          // cooldown per gracz
        internal const float AnsuzCost = 2f;        // zuzycie za spawn
        /// <summary>
        /// The local _dieAt timer in MagiaWardAnsuzBug.Spawn uses this value, while the ZDO
        /// deadline uses MagiaWardAnsuzExpiryRules.LifeSec. Both are 14, and changing one does not
        /// change the other.
        /// </summary>
        internal const float AnsuzBugLife = 14f;    // combat.mosquito lifetime (s)
        internal const int GeboSlots = 3;
        // 2 za sekundę niezależnie od ticku.
        internal const float EhwazHealPerSec = 2f;
        internal const float EhwazHealEvery = 1f;
        internal const float JeranHarvestEvery = 8f;

        /// <summary>Runy ze stałym zapasem bez Y.</summary>
        internal static bool FlatUpkeep(int rune)
        {
            return rune == Shelter || rune == Jeran || rune == Ingwaz || rune == Gebo ||
                   rune == Raidho || rune == Mannaz || rune == Ehwaz || rune == Pertho;
        }

        internal static bool Is736Support(int rune)
        {
            return rune == Shelter || rune == Jeran || rune == Mannaz || rune == Ingwaz
                || rune == Gebo || rune == Raidho || rune == Ehwaz || rune == Pertho;
        }

        /// <summary>Status komara bojowego z wardu Ansuz.</summary>
        internal static bool IsAnsuzMosquito(string status) => status == "ansuz_mosquito";

        /// <summary>Raidho: poziomy promień, od stopy do +maxAbove.</summary>
        internal static bool InCylinder(float dx, float dy, float dz, float radius, float maxAbove)
        {
            // The half-metre slack below the origin keeps a point slightly under the base inside,
            // and anything above maxAbove is out whatever its horizontal distance. Comparing
            // squared distances avoids a square root: dx 10, dy 50, dz 0 with radius 15 gives 100
            // ≤ 225, so the point is inside.
            if (dy < -0.5f || dy > maxAbove) return false;
            return (dx * dx + dz * dz) <= radius * radius;
        }

        internal static bool PerthoShouldArm(float hp, float floor)
        {
            // The 0.01 margins exclude zero or near-zero HP and let HP a float hair over the floor
            // still arm. With floor 5, HP 4 and 5 arm, while 6 and 0 do not.
            return hp > 0.01f && hp <= floor + 0.01f;
        }

        internal static float PerthoClampHp(float hp, float floor, bool active)
        {
            if (!active) return hp;
            // Only raises HP to the floor while active and lets higher HP through, so 3 becomes 5
            // and 8 stays 8.
            if (hp < floor) return floor;
            return hp;
        }

        /// <summary>Ingwaz: +Y za 1 impuls (0.02 × realny heal).</summary>
        internal static float IngwazCost(float healed)
        {
            // Negative heals cost nothing, and a full 25 HP impulse costs 25 × 0.02 = 0.5.
            return Math.Max(0f, healed) * IngwazYPerHp;
        }

        /// <summary>Jeran: returns accelerated elapsed seconds (×1.5 GrowMul).</summary>
        internal static double GrowAccelerateSeconds(double elapsed, float mul)
        {
            // Multipliers at or barely above 1 and non-positive elapsed times pass through
            // unchanged. So 10 s with mul 1.5 gives 15 s, but 10 s with mul 1 stays 10 s.
            if (mul <= 1.001f || elapsed <= 0) return elapsed;
            return elapsed * mul;
        }

        /// <summary>
        /// Ehwaz: +HP = dt × perSec.
        /// Niezależne od ticku — całka zależy tylko od czasu.
        /// </summary>
        internal static float EhwazHealAmount(float dt, float perSec = EhwazHealPerSec)
        {
            // A zero or negative dt or rate yields no heal rather than a negative one.
            if (dt <= 0f || perSec <= 0f) return 0f;
            return dt * perSec;
        }

        /// <summary>Impuls pełnego ticku (1.0 s) = 2 zapas.</summary>
        internal static float EhwazHealPulse(float everySec = EhwazHealEvery, float perSec = EhwazHealPerSec)
        {
            if (everySec <= 0f || perSec <= 0f) return 0f;
            // With the defaults, one 1-second tick at 2 per second gives a pulse of 2.
            return everySec * perSec;
        }

        /// <summary>
        /// The threshold sits just under 1 so that a heal float rounding leaves a hair below 1
        /// still shows text; a heal of 0.5 does not.
        /// </summary>
        internal static bool EhwazShowText(float heal) => heal >= 0.9999f;

        /// <summary>Stary warunek: bezwarunkowy heal.</summary>
        internal static bool EhwazShouldTick_OLD(bool scheduleDue) => true;

        /// <summary>Nowy warunek: heal i FX tylko gdy przyszedł jego własny +1.0 s.</summary>
        internal static bool EhwazShouldTick_NEW(bool scheduleDue) => scheduleDue;

        /// <summary>Suma HP w 1 sekundzie dla ticks/s (FPS-independent): zawsze perSec.</summary>
        internal static float EhwazHealOverOneSecond(int ticksPerSec, float perSec = EhwazHealPerSec)
        {
            // Splits one second into ticksPerSec equal dt slices and sums the per-slice heal. For
            // example, 60 ticks each add 2/60 and total 2, the same as 30 or 120 ticks within
            // float rounding. A non-positive tick count returns 0 before the division.
            if (ticksPerSec <= 0) return 0f;
            float dt = 1f / ticksPerSec;
            float sum = 0f;
            for (int i = 0; i < ticksPerSec; i++) sum += EhwazHealAmount(dt, perSec);
            return sum;
        }

        /// <summary>Efekty wsparcia tylko gdy ward jest włączony i jest zapas.</summary>
        internal static bool MayRunSupportFx(bool wardOn, float zapas, float minZapas = 0.001f)
        {
            // Both conditions are needed: a ward turned off with stock left, or turned on with
            // less than minZapas, blocks the effects.
            return wardOn && zapas >= minZapas;
        }

        /// <summary>
        /// The schedule is due exactly at the deadline as well as after it, so now 10 with nextAt
        /// 10 is due and now 9.9 is not.
        /// </summary>
        internal static bool ScheduleDue(float now, float nextAt) => now >= nextAt;

        /// <summary>
        /// The interval is clamped to at least 0.05 s, so a zero or negative interval still moves
        /// the deadline forward. Now 1 with interval 2 gives 3.
        /// </summary>
        internal static float ScheduleAdvance(float now, float interval) => now + Math.Max(0.05f, interval);

        /// <summary>Mannaz pulse gate on dedupe-adjusted last (already normalized).</summary>
        internal static bool MannazPulseDue(float nowLocal, float lastLocal, float every = MannazEvery)
        {
            // A last time of zero or less counts as never pulsed and is due at once. Otherwise,
            // now 100 with last 40 is due (60 ≥ 60) and last 50 is not.
            return lastLocal <= 0f || (nowLocal - lastLocal) >= every;
        }

        internal static float MannazNormalizeLast(float nowLocal, float lastFromZdo)
        {
            // Returns 0, which MannazPulseDue treats as never pulsed, both for a missing stored
            // time and for one more than a second ahead of the local clock. Now 1 with stored 5000
            // gives 0, while now 100 with stored 40 keeps 40.
            if (lastFromZdo <= 0f) return 0f;
            if (lastFromZdo > nowLocal + 1f) return 0f; // death / cross-reload jump
            return lastFromZdo;
        }

        /// <summary>Jeran: zbiór do skrzyni tylko gdy skrzynia jest dostępna i ma miejsce.</summary>
        internal static bool JeranMayPickIntoChest(bool chestOk, bool invCanAdd)
        {
            return chestOk && invCanAdd;
        }

        /// <summary>
        /// Returning the current time makes the empty attempt count as the last pulse. With now 50,
        /// MannazPulseDue(50, 50, 60) is false, so the next try waits the full 60 s.
        /// </summary>
        internal static float MannazAdvanceAfterEmpty(float nowLocal)
        {
            // Deadline nadal 60 s po ostatniej próbie — nie rób z tego „buffer bez limitu”.
            return nowLocal;
        }

        /// <summary>Raidho: skok tylko po udanej opłacie.</summary>
        internal static bool RaidhoMayJump(bool payOk) => payOk;

        /// <summary>Jeran: picked logicznie == deliveredPersistent (bez flap).</summary>
        internal static bool JeranMaySetPicked(bool deliveredPersistent) => deliveredPersistent;

        /// <summary>Rune combat: broń tylko po udanym Spawn+component.</summary>
        internal static bool CombatMayCharge(bool spawnOk) => spawnOk;

        /// <summary>
        /// Runs the rules above against fixed inputs and collects the label of each failing check.
        /// detail is "ok" when none fail and otherwise the labels joined by commas; the result is
        /// true only with no failures.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            var bad = new List<string>();
            // This local helper records a label only when its check is false, so every check runs
            // even after one fails.
            void T(bool ok, string n) { if (!ok) bad.Add(n); }
            T(FlatUpkeep(3) && FlatUpkeep(6) && FlatUpkeep(21) && !FlatUpkeep(10) && !FlatUpkeep(8), "flat upkeep");
            T(Is736Support(3) && Is736Support(23) && !Is736Support(12), "736 support (Ansuz bojowa)");
            T(IsAnsuzMosquito("ansuz_mosquito") && !IsAnsuzMosquito("naudiz"), "ansuz status");
            T(InCylinder(0, 0, 0, 15, 100) && InCylinder(10, 50, 0, 15, 100)
               && !InCylinder(16, 0, 0, 15, 100) && !InCylinder(0, 101, 0, 15, 100) && !InCylinder(0, -1, 0, 15, 100),
              "raidho cylinder");
            T(PerthoShouldArm(5, 5) && PerthoShouldArm(4, 5) && !PerthoShouldArm(6, 5) && !PerthoShouldArm(0, 5),
              "pertho arm");
            T(Math.Abs(PerthoClampHp(3, 5, true) - 5) < 0.0001f && PerthoClampHp(3, 5, false) == 3 && PerthoClampHp(8, 5, true) == 8,
              "pertho clamp");
            T(Math.Abs(IngwazCost(IngwazHealStep) - 0.5f) < 0.0001f && IngwazCost(0) == 0f, "ingwaz cost");
            T(Math.Abs(GrowAccelerateSeconds(10, GrowMul) - 15.0) < 1e-6 && GrowAccelerateSeconds(10, 1f) == 10,
              "jeran grow");
            T(MannazRange == 80f && IngwazHealStep == 25f,
              "const");
            T(IngwazYPerHp > 0f, "Y costs");
            T(Math.Abs(EhwazHealOverOneSecond(30, 2f) - 2.0f) < 0.001f
              && Math.Abs(EhwazHealOverOneSecond(60, 2f) - 2.0f) < 0.001f
              && Math.Abs(EhwazHealOverOneSecond(120, 2f) - 2.0f) < 0.001f, "ehwaz fps");
            T(Math.Abs(EhwazHealAmount(1f, 2f) - 2f) < 0.0001f && EhwazHealAmount(0f, 2f) == 0f, "ehwaz dt");
            T(Math.Abs(EhwazHealPulse(1f, 2f) - 2f) < 0.0001f && EhwazShowText(2f) && !EhwazShowText(0.5f),
              "ehwaz pulse778");
            T(EhwazShouldTick_OLD(false) && !EhwazShouldTick_NEW(false) && EhwazShouldTick_NEW(true),
              "ehwaz schedule778");
            T(MayRunSupportFx(true, 1f, 0.001f) && !MayRunSupportFx(false, PerthoSec, 0.001f)
               && !MayRunSupportFx(true, 0f, 0.001f), "fx gate");
            T(ScheduleDue(PerthoSec, PerthoSec) && !ScheduleDue(9.9f, PerthoSec) && ScheduleAdvance(1f, 2f) == 3f,
              "schedule");
            T(MannazPulseDue(100f, 0f) && MannazPulseDue(100f, 40f, 60f) && !MannazPulseDue(100f, 50f, 60f),
              "mannaz due");
            T(MannazNormalizeLast(1f, 5000f) == 0f && MannazNormalizeLast(100f, 40f) == 40f,
              "mannaz normalize");
            T(JeranMayPickIntoChest(true, true) && !JeranMayPickIntoChest(true, false)
               && !JeranMayPickIntoChest(false, true), "jeran chest");
            // Checks that after an empty Mannaz attempt at time 50 the pulse is not due again at
            // that same moment.
            float og = MannazAdvanceAfterEmpty(50f);
            T(og == 50f && !MannazPulseDue(50f, og, 60f), "mannaz empty deadline");
            T(RaidhoMayJump(true) && !RaidhoMayJump(false), "raidho pay gate");
            T(JeranMaySetPicked(true) && !JeranMaySetPicked(false), "jeran picked gate");
            T(CombatMayCharge(true) && !CombatMayCharge(false), "combat charge gate");
            detail = bad.Count == 0 ? "ok" : string.Join(", ", bad);
            return bad.Count == 0;
        }
    }

    /// <summary>Komar bojowy Ansuz — oswojony Deathsquito na 14 s, atakuje wskazany cel.</summary>
    internal sealed class MagiaWardAnsuzBug : MonoBehaviour
    {
        private Character _self;
        private Character _target;
        private float _dieAt;
        private bool _stung;

        /// <summary>
        /// Hooks Character.Awake with a postfix so that each character that wakes gets the ZDO
        /// deadline check. A failure while patching is logged, not thrown.
        /// </summary>
        internal static void Apply(Harmony h)
        {
            try
            {
                // AccessTools resolves the non-public Awake. The postfix is looked up by name with
                // broad binding flags because CharAwakePost is private.
                var awake = AccessTools.Method(typeof(Character), "Awake");
                if (awake != null)
                    h.Patch(awake, postfix: new HarmonyMethod(
                        typeof(MagiaWardAnsuzBug).GetMethod("CharAwakePost",
                            BindingFlags.Static | BindingFlags.NonPublic |
                            BindingFlags.Public | BindingFlags.Instance)));
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWardAnsuzBug.Apply", ex); }
        }

        /// <summary>Wygaśnięcie według terminu z ZDO, niezależnie od obecności komponentu.</summary>
        private static void CharAwakePost(Character __instance)
        {
            try
            {
                if (__instance == null) return;
                var nv = __instance.GetComponent<ZNetView>();
                // Only the instance that owns a valid network object acts, so non-owners never
                // destroy the creature here.
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
                ZDO z = nv.GetZDO();
                if (z == null) return;
                long until = z.GetLong("mr_ansuz_until", 0L);
                // A missing or non-positive key marks an ordinary character and leaves it
                // untouched.
                if (until <= 0) return;
                if (__instance.GetComponent<MagiaWardAnsuzBug>() == null)
                {
                    // The component added here gets only a half-second local timer, and its _self
                    // and _target stay unset.
                    var mb = __instance.gameObject.AddComponent<MagiaWardAnsuzBug>();
                    mb._dieAt = Time.time + 0.5f;
                }
                // The deadline is checked at once, so a creature loaded after its deadline is
                // destroyed during Awake.
                TickExpiry(__instance, nv, z, until);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWardAnsuzBug.CharAwake", ex); }
        }

        private static void TickExpiry(Character ch, ZNetView nv, ZDO z, long until)
        {
            try
            {
                // Compares network time against the deadline Spawn wrote, falling back to Unity's
                // local Time.time when no ZNet exists.
                double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
                // The caller has already checked that until is positive, so the key is passed as
                // present.
                if (!MagiaWardAnsuzExpiryRules.ShouldDestroy_NEW(true, now, until)) return;
                // Destroying through ZNetScene removes the networked object, not just the local
                // GameObject; the plain Unity destroy covers the case with no scene manager.
                if (ZNetScene.instance != null) ZNetScene.instance.Destroy(ch.gameObject);
                else UnityEngine.Object.Destroy(ch.gameObject);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWardAnsuzBug.TickExpiry", ex); }
        }

        /// <summary>
        /// Returns false only when there is no scene, target or prefab, when Instantiate gives
        /// null, or when an exception escapes the outer try. Taming, the ZDO deadline and AI
        /// targeting each fail on their own with a log entry, and the method still returns true.
        /// </summary>
        internal static bool Spawn(Vector3 at, Character target)
        {
            try
            {
                if (ZNetScene.instance == null || target == null) return false;
                GameObject pre = ZNetScene.instance.GetPrefab("Deathsquito");
                if (pre == null)
                {
                    MagiaLog.Once(MagiaRunicznaPlugin.Log, "ward.ansuz.bug", "Ansuz: brak prefabu Deathsquito", BepInEx.Logging.LogLevel.Warning);
                    return false;
                }
                // The creature appears 1.2 m above the given point.
                GameObject go = UnityEngine.Object.Instantiate(pre, at + Vector3.up * 1.2f, Quaternion.identity);
                if (go == null) return false;
                var ch = go.GetComponent<Character>();
                // Taming and the Players faction put it on the players' side. If the prefab has no
                // Character, _self stays null and the first Update calls Die.
                if (ch != null)
                {
                    try { ch.SetTamed(true); } catch (Exception ex) { MagiaLog.Site("MagiaWardAnsuzBug.Tame", ex); }
                    try { ch.m_faction = Character.Faction.Players; } catch (Exception ex) { MagiaLog.Site("MagiaWardAnsuzBug.Fac", ex); }
                }
                var mb = go.AddComponent<MagiaWardAnsuzBug>();
                mb._self = ch;
                mb._target = target;
                // This local deadline runs on Time.time. The ZDO deadline below uses network time
                // and is read again when the creature reloads.
                mb._dieAt = Time.time + MagiaWard736Rules.AnsuzBugLife;
                // Termin wygaśnięcia zapisany w ZDO.
                try
                {
                    var nv = go.GetComponent<ZNetView>();
                    if (nv != null && nv.IsValid() && nv.GetZDO() != null)
                    {
                        double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
                        // Network time 100.0 stores a deadline of 114. ExpiryAt truncates to whole
                        // seconds, so 100.7 also stores 114.
                        nv.GetZDO().Set("mr_ansuz_until", MagiaWardAnsuzExpiryRules.ExpiryAt(now, MagiaWardAnsuzExpiryRules.LifeSec));
                    }
                }
                catch (Exception ex) { MagiaLog.Site("MagiaWardAnsuzBug.ZUntil", ex); }
                var ai = go.GetComponent<MonsterAI>();
                if (ai != null)
                {
                    try
                    {
                        // Turns off player hunting and alerts the AI, then writes the private
                        // m_targetCreature field through a Harmony field reference so the AI
                        // targets the given character. The field is set only if the reference
                        // resolves.
                        ai.SetHuntPlayer(false);
                        ai.Alert();
                        AccessTools.FieldRef<MonsterAI, Character> tgt =
                            AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
                        if (tgt != null) tgt(ai) = target;
                    }
                    catch (Exception ex) { MagiaLog.Site("MagiaWardAnsuzBug.AI", ex); }
                }
                return true;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWardAnsuzBug.Spawn", ex); return false; }
        }

        private void Update()
        {
            try
            {
                // Wygaśnięcie według terminu zapisanego w ZDO.
                try
                {
                    // Two clocks end the creature: the network-time deadline in the ZDO, checked
                    // first, and the local _dieAt timer below. Whichever passes first wins.
                    var nvU = GetComponent<ZNetView>();
                    ZDO z = nvU != null && nvU.IsValid() ? nvU.GetZDO() : null;
                    if (z != null)
                    {
                        long until = z.GetLong("mr_ansuz_until", 0L);
                        double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
                        // A missing key reads as 0 and never triggers this path.
                        if (MagiaWardAnsuzExpiryRules.ShouldDestroy_NEW(until > 0, now, until)) { Die(); return; }
                    }
                }
                catch (Exception exU) { MagiaLog.Site("MagiaWardAnsuzBug.Update#until", exU); }

                // Passing the local timer, or losing the creature itself, ends it before any
                // target logic runs.
                if (Time.time >= _dieAt || _self == null || _self.IsDead()) { Die(); return; }
                // A dead or vanished target also ends it, so the creature does not linger without
                // something to attack.
                if (_target == null || _target.IsDead()) { Die(); return; }

                // _stung makes the sting single-shot; after the sting, this branch only decides
                // when to call Die.
                if (_stung)
                {
                    if (Time.time >= (_dieAt - MagiaWard736Rules.AnsuzBugLife + 1.2f)) Die();
                    return;
                }
                // The sting fires the first time the creature comes within 2.2 m of the target's
                // centre point.
                if (Vector3.Distance(transform.position, _target.GetCenterPoint()) < 2.2f)
                {
                    // The flag is set before damage is dealt, so an exception thrown inside Damage
                    // still blocks a second sting.
                    _stung = true;
                    try
                    {
                        // One hit of 15 pierce and 10 poison, typed as a turret hit, which the
                        // target can dodge or block.
                        var hit = new HitData();
                        hit.m_damage.m_pierce = 15f;
                        hit.m_damage.m_poison = 10f;
                        hit.m_point = _target.GetCenterPoint();
                        hit.m_dir = (_target.transform.position - transform.position).normalized;
                        hit.m_hitType = HitData.HitType.Turret;
                        hit.m_dodgeable = true;
                        hit.m_blockable = true;
                        _target.Damage(hit);
                    }
                    catch (Exception ex) { MagiaLog.Site("MagiaWardAnsuzBug.Sting", ex); }
                    // After stinging, the local timer shrinks to 0.8 s from now.
                    _dieAt = Time.time + 0.8f;
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWardAnsuzBug.Update", ex); }
        }

        private void Die()
        {
            try
            {
                // A live networked creature is removed through ZNetScene, which takes its
                // GameObject off the network. Otherwise only the local GameObject is destroyed.
                if (_self != null && !_self.IsDead())
                {
                    var nv = _self.GetComponent<ZNetView>();
                    if (nv != null && nv.IsValid() && ZNetScene.instance != null)
                        ZNetScene.instance.Destroy(_self.gameObject);
                    else UnityEngine.Object.Destroy(gameObject);
                }
                else UnityEngine.Object.Destroy(gameObject);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaWardAnsuzBug.Die", ex);
                // If destruction throws, removing just this component still stops further Update
                // calls and repeated Die attempts.
                UnityEngine.Object.Destroy(this);
            }
        }
    }

    /// <summary>
    /// Time rules for the Ansuz creature's ZDO deadline, kept free of Unity objects so that
    /// SelfTest runs them on plain numbers.
    /// </summary>
    internal static class MagiaWardAnsuzExpiryRules
    {
        /// <summary>
        /// This is the same string as the literal key MagiaWardAnsuzBug reads and writes; renaming
        /// one without the other stops expiry from matching.
        /// </summary>
        internal const string ZUntil = "mr_ansuz_until";
        internal const float LifeSec = 14f;

        /// <summary>
        /// The lifetime is clamped to at least half a second, and the cast to long truncates, so
        /// the stored deadline can fall up to a second before now plus life.
        /// </summary>
        internal static long ExpiryAt(double nowSec, float life = LifeSec)
            => (long)(nowSec + Math.Max(0.5f, life));

        /// <summary>Legacy: wymaga komponentu MagiaWardAnsuzBug.</summary>
        internal static bool ShouldDestroy_OLD(bool hasComponent, double now, long until)
            => hasComponent && now >= until;

        /// <summary>Authoritative: ZNetView + ZDO; no MagiaWardAnsuzBug component required.</summary>
        internal static bool ShouldDestroy_NEW(bool hasUntilKey, double now, long until)
            => hasUntilKey && until > 0 && now >= until;

        /// <summary>
        /// Returns false with a short label at the first failing check. With deadline 114, now 115
        /// is due and now 110 is not, and without the key nothing is due.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            detail = "";
            if (ExpiryAt(100, LifeSec) != 114L) { detail = "expiry"; return false; }
            if (!ShouldDestroy_OLD(true, 115, 114) || ShouldDestroy_OLD(false, 115, 114)) { detail = "OLD needs component"; return false; }
            if (ShouldDestroy_NEW(false, 115, 114)) { detail = "NEW no key"; return false; }
            if (!ShouldDestroy_NEW(true, 115, 114) || ShouldDestroy_NEW(true, 110, 114)) { detail = "NEW until"; return false; }
            detail = "ok779 ansuz FAIL-old needsComponent PASS-new ZDO until";
            return true;
        }
    }
}

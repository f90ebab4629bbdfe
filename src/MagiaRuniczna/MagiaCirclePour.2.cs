/*
 * Decides whether holding the use button (E) pours mana into the circle or pillar being aimed at,
 * instead of reaching the vanilla interaction. Apply registers a predicate with MagiaUseArbiter
 * that wraps InteractPrefix. The prefix asks WouldConsumeUse, which gathers use-suppression flags
 * from several rune casters, the pourable circle from TryGetPourable, the pillar aim and the held
 * button, and hands them to MagiaCircleAimRules.CapturesE. TryGetPourable takes the circle
 * reported by the aim hover, and MatchesAimed confirms it against that kind's static zone list by
 * instance id and pour range.
 */
using System;
using HarmonyLib;
using RuneOfAnsuz;
using RuneOfKenaz;
using RuneOfHealing;
using RuneOfFehu;
using RuneOfJeran;
using RuneOfRaidho;
using RuneOfIsaz;
using RuneOfShelter;
using RuneOfLight;
using RuneOfTiwaz;
using RuneOfCalming;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>Drenaż many wpływu z E do kręgu i słupa Raidho/Pertho; UI w MagiaGlyphAimUi. 0.36.13.</summary>
    public static class MagiaCirclePour
    {
        static bool UseHeld()
        {
            // Either the keyboard "Use" or the controller "JoyUse" binding counts as held.
            return ZInput.GetButton("Use") || ZInput.GetButton("JoyUse");
        }

        /// <summary>Wskazuje krąg do dolewki albo słup Raidho/Pertho (0.40.411).</summary>
        public static bool IsAimingPourTarget(Player p)
        {
            // The out values are discarded; only whether a circle or the pillar is aimed at
            // matters.
            RuneCircleCore.CircleKind _k; int _id;
            return TryGetPourable(p, out _k, out _id) || MagiaPillar.IsAimedBy(p);
        }

        /// <summary>0.40.424: dolewka na E do kręgu i słupa tylko przy znaku (był zasięg na drodze). §10.6.</summary>
        public static bool IsGlyphAimPourTarget(Player p)
        {
            // Unlike IsAimingPourTarget, pillar aim does not count here, only an aimed circle.
            RuneCircleCore.CircleKind _k; int _id;
            return TryGetPourable(p, out _k, out _id);
        }

        /// <summary>Czy vanilla TryInteract(E) skonsumuje ten przytrzymany Use (po postprefiksach pól).</summary>
        public static bool WouldConsumeUse(Player p)
        {
            // Every flag starts false. A caster that throws is logged and treated as not claiming
            // the use button.
            bool ansuzSup = false, lightDispel = false, isazCap = false, tirSup = false;
            try { ansuzSup = RuneOfRaidho.RuneCaster.SuppressUse || RaidhoFocusGate.Focusing; } catch (Exception _a) { MagiaLog.Site("MagiaCirclePour.WouldConsumeUse#1", _a); }
            try { lightDispel = RuneOfLight.RuneCaster.WouldConsumeUse(p); } catch (Exception _a) { MagiaLog.Site("MagiaCirclePour.WouldConsumeUse#2", _a); }
            try { isazCap = RuneOfIsaz.RuneCaster.WouldConsumeUse(p); } catch (Exception _a) { MagiaLog.Site("MagiaCirclePour.WouldConsumeUse#3", _a); }
            try { tirSup = RuneOfTiwaz.RuneCaster.SuppressUse; } catch (Exception _a) { MagiaLog.Site("MagiaCirclePour.WouldConsumeUse#4", _a); }
            RuneCircleCore.CircleKind k; int id;
            // Computed on every call, because CapturesE weighs circle aim together with the other
            // flags and the held button.
            bool glyphAim = TryGetPourable(p, out k, out id);
            bool pillarAim = MagiaPillar.IsAimedBy(p); // słup Raidho (0.40.517)
            return MagiaCircleAimRules.CapturesE(ansuzSup, lightDispel, isazCap,
                tirSup, MagiaPourGate.Allowed(p), glyphAim, pillarAim, UseHeld(), CircleAimHover.HoverIsPickup(p));
        }

        public static bool TryGetPourable(Player p, out RuneCircleCore.CircleKind kind, out int id)
        {
            // On failure, kind is Shelter and id is 0, so callers must rely on the return value,
            // not these outputs.
            kind = RuneCircleCore.CircleKind.Shelter;
            id = 0;
            // Only the local player can pour.
            if (p == null || p != Player.m_localPlayer) return false;
            if (!MagiaPourGate.Allowed(p)) return false;
            // While Tiwaz suppresses use, nothing is pourable. If reading that flag throws, the
            // error is logged and the check falls through.
            try { if (RuneOfTiwaz.RuneCaster.SuppressUse) return false; } catch (Exception _a) { MagiaLog.Site("MagiaCirclePour.TryGetPourable#1", _a); }
            var pc = p.GetCenterPoint();
            if (!CircleAimHover.TryGetAimedCircle(out var aimed, out var aimedId, out _)) return false;
            // A hovered circle must still pass the live and range check before it counts as
            // pourable.
            if (!MatchesAimed(pc, aimed, aimedId)) return false;
            kind = aimed;
            id = aimedId;
            return true;
        }

        /// <summary>0.40.429: while dolewka może konsumować use, vanilla TryInteract nie odbiera stos. §10.6.</summary>
        public static void Apply(Harmony harmony)
        {
            try
            {
                // The predicate is true exactly when InteractPrefix returns false, that is, when
                // the pour keeps the use button from vanilla interaction.
                MagiaUseArbiter.Register(harmony, "MagiaCirclePour",
                    p => !InteractPrefix(p));
                MagiaRunicznaPlugin.Log?.LogInfo("MagiaCirclePour: E pour gate glyph-aim ONLY Fehu/Kenaz/Jeran/Othala/Wunjo/Tiwaz/Berkano/Thurisaz.");
            }
            catch (Exception e) { MagiaRunicznaPlugin.Log?.LogWarning("MagiaCirclePour patch: " + e.Message); }
        }

        // PREFIX TryInteract(center, repeat, false) — true = consume Use (bar vanilla interact).
        // Kolejność postprefiksów: Isaz(0.555) → Light(0.565) → Scribe(0.294) → Pour(0.428/0.433) → vanilla(0.557).
        // WouldConsumeUse MUSI zostać true dla Light dispel. §10.6 0.40.428/0.429.
        static bool InteractPrefix(Player __instance)
        {
            // Other players' interactions are left to vanilla (true lets the original run).
            if (__instance != Player.m_localPlayer) return true;
            try
            {
                // Returning false keeps the use button from vanilla TryInteract so the pour can
                // take it.
                if (WouldConsumeUse(__instance))
                    return false;
            }
            catch (Exception _a) { MagiaLog.Site("MagiaRuniczna/MagiaCirclePour.InteractPrefix#1", _a); }
            // This is also reached after an exception, so an error lets vanilla interaction
            // proceed.
            return true;
        }


        static bool MatchesAimed(Vector3 pc, RuneCircleCore.CircleKind kind, int id)
        {
            // Each case scans its kind's static zone list. The first non-null, non-dispelling zone
            // with the aimed instance id decides the result by range. Shelter and Wunjo zones must
            // also be active, and Thurisaz uses its own PourRadius. Any other kind returns false.
            switch (kind)
            {
                case RuneCircleCore.CircleKind.Fehu:
                    foreach (var z in WorkZone.s_all)
                    {
                        if (z == null || z.IsDispelling) continue;
                        if (z.GetInstanceID() != id) continue;
                        return MagiaDesignConstants.CanPourOrBreak(true, pc, z.GroundCenter, z.Radius);
                    }

                    // No live zone with that id, for example one despawned after the hover was
                    // recorded, means it cannot be poured into.
                    return false;
                case RuneCircleCore.CircleKind.Kenaz:
                    foreach (var z in FireZone.s_all)
                    {
                        if (z == null || z.IsDispelling) continue;
                        if (z.GetInstanceID() != id) continue;
                        return MagiaDesignConstants.CanPourOrBreak(true, pc, z.GroundCenter, z.Radius);
                    }

                    return false;
                case RuneCircleCore.CircleKind.Jeran:
                    foreach (var z in GrowthZone.s_all)
                    {
                        if (z == null || z.IsDispelling) continue;
                        if (z.GetInstanceID() != id) continue;
                        return MagiaDesignConstants.CanPourOrBreak(true, pc, z.GroundCenter, z.Radius);
                    }

                    return false;
                case RuneCircleCore.CircleKind.Shelter:
                    foreach (var z in ShelterZone.s_all)
                    {
                        if (z == null || !z.IsActive || z.IsDispelling) continue;
                        if (z.GetInstanceID() != id) continue;
                        return MagiaDesignConstants.CanPourOrBreak(true, pc, z.GroundCenter, z.Radius);
                    }

                    return false;
                case RuneCircleCore.CircleKind.Wunjo:
                    foreach (var z in CalmCircle.s_all)
                    {
                        if (z == null || !z.IsActive || z.IsDispelling) continue;
                        if (z.GetInstanceID() != id) continue;
                        return MagiaDesignConstants.CanPourOrBreak(true, pc, z.GroundCenter, z.Radius);
                    }

                    return false;
                case RuneCircleCore.CircleKind.Tiwaz:
                    foreach (var z in SealZone.s_all)
                    {
                        if (z == null || z.IsDispelling) continue;
                        if (z.GetInstanceID() != id) continue;
                        return MagiaDesignConstants.CanPourOrBreak(true, pc, z.GroundCenter, z.Radius);
                    }

                    return false;
                case RuneCircleCore.CircleKind.Berkano:
                    foreach (var z in HealZone.s_all)
                    {
                        if (z == null || z.IsDispelling) continue;
                        if (z.GetInstanceID() != id) continue;
                        return MagiaDesignConstants.CanPourOrBreak(true, pc, z.GroundCenter, z.Radius);
                    }

                    return false;
                case RuneCircleCore.CircleKind.Thurisaz:
                    foreach (var z in RuneOfThurisaz.PressureWall.s_all)
                    {
                        if (z == null || z.IsDispelling) continue;
                        if (z.GetInstanceID() != id) continue;
                        return MagiaDesignConstants.CanPourOrBreak(true, pc, z.GroundCenter, z.PourRadius);
                    }

                    return false;
                default:
                    return false;
            }
        }
    }
}

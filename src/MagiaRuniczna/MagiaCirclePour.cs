/*
 * Decides whether the local player's Use press (Use or JoyUse) is taken for pouring into a circle
 * or pillar instead of normal interaction. Apply registers a handler with MagiaUseArbiter. Through
 * InteractPrefix that handler calls WouldConsumeUse, which gathers other runes' claims on Use, the
 * pour gate, the aimed circle, the aimed pillar and hover state, and leaves the decision to
 * MagiaCircleAimRules.CapturesE. TryGetPourable takes the circle reported by CircleAimHover.
 * MatchesAimed then confirms that an instance with that id is still live in its kind's list and
 * that the player is within reach.
 */
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    // Wlewanie kamieni do kręgu pod celownikiem klawiszem Use (E).
    public static class MagiaCirclePour
    {
        private static bool UseHeld()
        {
            return ZInput.GetButton("Use") || ZInput.GetButton("JoyUse");
        }

        // Czy bieżące Use zostanie przechwycone: przez inne runy albo przez celowanie
        // w krąg lub filar.
        public static bool WouldConsumeUse(Player p)
        {
            bool suppress = false;
            bool dash = false;
            bool shelter = false;
            // Each rune's flag is read in its own try block. A failure is logged, leaves only that
            // flag false, and does not stop the remaining reads.
            try { suppress = RuneOfRaidho.RuneCaster.SuppressUse || RuneOfRaidho.RaidhoFocusGate.Focusing; } catch (System.Exception _swallowEx11) { MagiaLog.Site("MagiaCirclePour.WouldConsumeUse#1", _swallowEx11); }
            try { dash = RuneOfLight.RuneCaster.WouldConsumeUse(p); } catch (System.Exception _swallowEx12) { MagiaLog.Site("MagiaCirclePour.WouldConsumeUse#2", _swallowEx12); }
            try { shelter = RuneOfIsaz.RuneCaster.WouldConsumeUse(p); } catch (System.Exception _swallowEx13) { MagiaLog.Site("MagiaCirclePour.WouldConsumeUse#3", _swallowEx13); }
            bool tiwaz = false;
            try { tiwaz = RuneOfTiwaz.RuneCaster.SuppressUse; } catch (System.Exception _swallowEx14) { MagiaLog.Site("MagiaCirclePour.WouldConsumeUse#4", _swallowEx14); }
            // Only the boolean result is used here; the kind and id outputs are discarded.
            RuneCircleCore.CircleKind k; int id;
            bool circle = TryGetPourable(p, out k, out id);
            bool pillar = MagiaPillar.IsAimedBy(p);
            // All gathered inputs, including whether Use is currently held and whether the hover
            // is a pickup, are passed to CapturesE, which alone makes the decision.
            return MagiaCircleAimRules.CapturesE(suppress, dash, shelter, tiwaz, MagiaPourGate.Allowed(p),
                circle, pillar, UseHeld(), CircleAimHover.HoverIsPickup(p));
        }

        public static bool IsAimingPourTarget(Player p)
        {
            RuneCircleCore.CircleKind k; int id;
            return TryGetPourable(p, out k, out id) || MagiaPillar.IsAimedBy(p);
        }

        /// <summary>
        /// Unlike IsAimingPourTarget, aiming at a pillar does not count here.
        /// </summary>
        public static bool IsGlyphAimPourTarget(Player p)
        {
            RuneCircleCore.CircleKind k; int id;
            return TryGetPourable(p, out k, out id);
        }

        // Krąg pod celownikiem (ostatni hover), do którego lokalny gracz może teraz wlewać.
        public static bool TryGetPourable(Player p, out RuneCircleCore.CircleKind kind, out int id)
        {
            // When the method returns false, the outputs stay at Shelter and 0, so callers must
            // check the return value before using them.
            kind = RuneCircleCore.CircleKind.Shelter;
            id = 0;
            // Only the local player can pour; any other player gets false.
            if (p == null || p != Player.m_localPlayer) return false;
            if (!MagiaPourGate.Allowed(p)) return false;
            // While Tiwaz suppresses Use, no circle is pourable. An exception is logged, and the
            // check then continues as if there were no suppression.
            try { if (RuneOfTiwaz.RuneCaster.SuppressUse) return false; } catch (System.Exception _swallowEx21) { MagiaLog.Site("MagiaCirclePour.TryGetPourable#1", _swallowEx21); }
            // Reach is measured from the player's center point, not from the feet.
            Vector3 pc = p.GetCenterPoint();
            RuneCircleCore.CircleKind k; int i; Vector3 aimPoint;
            if (!CircleAimHover.TryGetAimedCircle(out k, out i, out aimPoint)) return false;
            if (!MatchesAimed(pc, k, i)) return false;
            kind = k; id = i; return true;
        }

        public static void Apply(Harmony harmony)
        {
            try
            {
                // The handler returns true when pouring should take the press, which is the
                // inverse of InteractPrefix's result.
                MagiaUseArbiter.Register(harmony, "MagiaCirclePour", (Player p) => !InteractPrefix(p));
                MagiaRunicznaPlugin.Log?.LogInfo("MagiaCirclePour: E pour gate glyph-aim ONLY Fehu/Kenaz/Jeran/Othala/Wunjo/Tiwaz/Berkano/Thurisaz.");
            }
            catch (System.Exception ex)
            {
                MagiaRunicznaPlugin.Log?.LogWarning("MagiaCirclePour patch: " + ex.Message);
            }
        }

        private static bool InteractPrefix(Player __instance)
        {
            // Returns true to let normal interaction run and false when pouring takes the press.
            // Other players always pass, and an exception also lets the interaction through.
            if (__instance != Player.m_localPlayer) return true;
            try
            {
                if (WouldConsumeUse(__instance)) return false;
            }
            catch (System.Exception ex) { MagiaLog.Site("MagiaRuniczna/MagiaCirclePour.InteractPrefix#1", ex); }
            return true;
        }

        // Czy krąg o danym id nadal istnieje, nie jest rozpraszany i gracz jest w zasięgu wlewania.
        private static bool MatchesAimed(Vector3 pc, RuneCircleCore.CircleKind kind, int id)
        {
            // Each case walks that kind's live instance list and returns on the first instance
            // whose GetInstanceID matches. Null and dispelling instances are skipped, so a circle
            // that is being dispelled ends in false.
            switch (kind)
            {
                case RuneCircleCore.CircleKind.Light:
                    foreach (RuneOfLight.RuneLight light in RuneOfLight.RuneLight.s_all)
                    {
                        if (light == null || light.GetInstanceID() != id || Player.m_localPlayer == null) continue;
                        // Light is judged by its own CanPour628 check against the local player
                        // instead of a radius test.
                        return light.CanPour628(Player.m_localPlayer);
                    }
                    return false;
                case RuneCircleCore.CircleKind.Fehu:
                    foreach (RuneOfFehu.WorkZone z in RuneOfFehu.WorkZone.s_all)
                    {
                        if (z == null || z.IsDispelling || z.GetInstanceID() != id) continue;
                        // The shared reach test takes the pour flag, the player's center point,
                        // and the zone's ground center and radius.
                        return MagiaDesignConstants.CanPourOrBreak(true, pc, z.GroundCenter, z.Radius);
                    }
                    return false;
                case RuneCircleCore.CircleKind.Kenaz:
                    foreach (RuneOfKenaz.FireZone z in RuneOfKenaz.FireZone.s_all)
                    {
                        if (z == null || z.IsDispelling || z.GetInstanceID() != id) continue;
                        return MagiaDesignConstants.CanPourOrBreak(true, pc, z.GroundCenter, z.Radius);
                    }
                    return false;
                case RuneCircleCore.CircleKind.Jeran:
                    foreach (RuneOfJeran.GrowthZone z in RuneOfJeran.GrowthZone.s_all)
                    {
                        if (z == null || z.IsDispelling || z.GetInstanceID() != id) continue;
                        return MagiaDesignConstants.CanPourOrBreak(true, pc, z.GroundCenter, z.Radius);
                    }
                    return false;
                case RuneCircleCore.CircleKind.Shelter:
                    foreach (RuneOfShelter.ShelterZone z in RuneOfShelter.ShelterZone.s_all)
                    {
                        // Shelter and Wunjo circles must also be active before they accept
                        // pouring.
                        if (z == null || !z.IsActive || z.IsDispelling || z.GetInstanceID() != id) continue;
                        return MagiaDesignConstants.CanPourOrBreak(true, pc, z.GroundCenter, z.Radius);
                    }
                    return false;
                case RuneCircleCore.CircleKind.Wunjo:
                    foreach (RuneOfCalming.CalmCircle z in RuneOfCalming.CalmCircle.s_all)
                    {
                        if (z == null || !z.IsActive || z.IsDispelling || z.GetInstanceID() != id) continue;
                        return MagiaDesignConstants.CanPourOrBreak(true, pc, z.GroundCenter, z.Radius);
                    }
                    return false;
                case RuneCircleCore.CircleKind.Tiwaz:
                    foreach (RuneOfTiwaz.SealZone z in RuneOfTiwaz.SealZone.s_all)
                    {
                        if (z == null || z.IsDispelling || z.GetInstanceID() != id) continue;
                        return MagiaDesignConstants.CanPourOrBreak(true, pc, z.GroundCenter, z.Radius);
                    }
                    return false;
                case RuneCircleCore.CircleKind.Berkano:
                    foreach (RuneOfHealing.HealZone z in RuneOfHealing.HealZone.s_all)
                    {
                        if (z == null || z.IsDispelling || z.GetInstanceID() != id) continue;
                        return MagiaDesignConstants.CanPourOrBreak(true, pc, z.GroundCenter, z.Radius);
                    }
                    return false;
                case RuneCircleCore.CircleKind.Thurisaz:
                    foreach (RuneOfThurisaz.PressureWall z in RuneOfThurisaz.PressureWall.s_all)
                    {
                        if (z == null || z.IsDispelling || z.GetInstanceID() != id) continue;
                        // Thurisaz walls use PourRadius for reach instead of a general radius.
                        return MagiaDesignConstants.CanPourOrBreak(true, pc, z.GroundCenter, z.PourRadius);
                    }
                    return false;
                default:
                    return false;
            }
        }
    }
}

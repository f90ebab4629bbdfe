/*
 * Lets the local serpent form dive below the water surface and swim without drowning. A Harmony
 * prefix on Player.OnSwimming skips the game's own swim update for water-life forms and zeroes the
 * drown timer. Tick takes a frame time, reads crouch and jump input, steps the shared Depth within
 * the available water column, and writes the result into the player's m_swimDepth and the camera's
 * minimum water distance. The game's original swim depth and camera distance are captured on first
 * use, with -1 meaning not yet captured. Reset writes both originals back.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfAnsuz
{
    // Wąż nurkuje w głębinie, zamiast (opcjonalnie) płynąć po powierzchni. Opuszczanie daje Crouch (Ctrl, C), wynurzanie Jump (Space).
    internal static class AnsuzSerpentDive
    {
        internal const float Speed = 4f;
        internal const float MaxDepth = 30f;
        internal const float SeabedGap = 1.5f;
        internal const float CamUnder = 0.8f;

        /// <summary>
        /// Metres of dive below the surface swim depth, 0 when not diving. Step keeps it between 0
        /// and the usable water column, and the swim diagnostics read it.
        /// </summary>
        internal static float Depth;
        private static float s_baseSwim = -1f;
        private static float s_baseCam = -1f;

        private static readonly AccessTools.FieldRef<Player, float> s_drown =
            AccessTools.FieldRefAccess<Player, float>("m_drownDamageTimer");

        internal static bool SurfaceOn =>
            RuneOfAnsuzPlugin.SerpentSurfaceV1 == null || RuneOfAnsuzPlugin.SerpentSurfaceV1.Value;

        public static void Apply(Harmony h)
        {
            try
            {
                h.Patch(original: AccessTools.Method(typeof(Player), "OnSwimming"),
                    prefix: new HarmonyMethod(typeof(AnsuzSerpentDive), nameof(SwimPrefix)));
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzSerpentDive.Apply", ex); }
        }

        /// <summary>
        /// Returning false skips the game's OnSwimming for players that AnsuzFormRules treats as
        /// water life, and returning true runs it unchanged. The drown timer is zeroed on every
        /// skipped call.
        /// </summary>
        private static bool SwimPrefix(Player __instance)
        {
            if (!AnsuzFormRules.WaterLife(__instance == Player.m_localPlayer,
                AnsuzSerpent.LocalOn, AnsuzExtraForm.LocalOn, AnsuzExtraForm.Form)) return true;
            try
            {
                s_drown(__instance) = 0f;
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzSerpentDive.SwimPrefix", ex); }
            return false;
        }

        /// <summary>
        /// Example: depth 2, down held, dt 0.1 gives d = 2.4. With liquid 10, ground -20 and
        /// baseSwim 0.6, deep = 30 - 0.6 - 1.5 = 27.9, so the limit is 27.9 and the result is 2.4.
        /// Holding both keys cancels out. Water shallower than baseSwim plus the gap makes the
        /// limit 0.
        /// </summary>
        internal static float Step(float depth, bool down, bool up, float dt, float liquid, float ground, float baseSwim)
        {
            float d = depth + ((down ? 1f : 0f) - (up ? 1f : 0f)) * Speed * dt;
            float deep = (liquid - ground) - baseSwim - SeabedGap;
            return Mathf.Clamp(d, 0f, Mathf.Max(0f, Mathf.Min(MaxDepth, deep)));
        }

        internal static void Tick(Player p, float dt)
        {
            if (p == null) return;
            // Captured only once, so the depths this class writes later are never mistaken for the
            // game's value.
            if (s_baseSwim < 0f) s_baseSwim = p.m_swimDepth;

            bool down = false, up = false;
            try { down = ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch"); }
            catch (Exception ex) { MagiaLog.Site("AnsuzSerpentDive.Tick#1", ex); }
            try { up = ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump"); }
            catch (Exception ex) { MagiaLog.Site("AnsuzSerpentDive.Tick#2", ex); }
            // Raw Ctrl, C and Space are OR-ed in, so diving still responds if the ZInput lookups
            // throw and are only logged.
            down |= Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.C);
            up |= Input.GetKey(KeyCode.Space);

            Vector3 at = p.transform.position;
            float liquid = p.GetLiquidLevel();
            // A level of -9000 or below counts as no liquid. Depth > 0 keeps an ongoing dive
            // stepping even when IsSwimming reports false.
            bool inLiquid = liquid > -9000f && (p.IsSwimming() || Depth > 0f);

            // Falls back to a seabed 100 m below the player when ZoneSystem is missing or throws.
            float ground = at.y - 100f;
            try { if (ZoneSystem.instance != null) ground = ZoneSystem.instance.GetGroundHeight(at); }
            catch (Exception ex) { MagiaLog.Site("AnsuzSerpentDive.Tick#3", ex); }

            float surfaceDepth = AnsuzSerpentSurfaceRules.SurfaceDepth(SurfaceOn, s_baseSwim);
            Depth = inLiquid ? Step(Depth, down, up, dt, liquid, ground, surfaceDepth) : 0f;
            p.m_swimDepth = AnsuzSerpentSurfaceRules.SwimDepthField(SurfaceOn, s_baseSwim, Depth);

            GameCamera c = GameCamera.instance;
            if (c != null)
            {
                // The base is taken only while the distance is above -100, so the -1000 written
                // below is never captured as the original.
                if (s_baseCam < 0f && c.m_minWaterDistance > -100f) s_baseCam = c.m_minWaterDistance;
                // m_minWaterDistance to minimalna odległość kamery od tafli. Gdy Wąż nurkuje, ograniczenie jest zdjęte, więc widok schodzi pod wodę.
                c.m_minWaterDistance = Depth > CamUnder ? -1000f : s_baseCam;
            }
        }

        /// <summary>
        /// Only s_baseSwim is cleared. s_baseCam stays captured and is reused by later dives.
        /// </summary>
        internal static void Reset(Player p)
        {
            // Kamera zależy od głębokości i bez tego zostaje pod wodą z ciałem sprzed serpentyzacji.
            Depth = 0f;
            if (p != null && s_baseSwim >= 0f) p.m_swimDepth = s_baseSwim;
            if (GameCamera.instance != null && s_baseCam >= 0f)
                GameCamera.instance.m_minWaterDistance = s_baseCam;
            s_baseSwim = -1f;
        }
    }
}

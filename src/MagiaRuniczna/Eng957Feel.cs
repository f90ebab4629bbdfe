/*
 * Drives the engineer weapons' feel on the local client and mirrors parts of it to other players.
 * Firing calls Kick for camera pitch recoil, arm punch, screen shake and a backward push, and
 * calls the Play methods for sounds. Those try named game prefabs first and fall back to clips
 * synthesized in code. Held effects travel through each player's ZDO: the local player writes a
 * beam flag with endpoints and charge, and a loop id with a parameter, only when these change,
 * while Tick reads the same keys for every other player to start, update or stop their beams and
 * loops. Impacts are broadcast by routed RPC and replayed on receivers without being sent again.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>Odrzut broni, kamery i dźwięki runicznego inżyniera.</summary>
    internal static class Eng957Feel
    {
        /// <summary>
        /// Counters and last values below are written on every shot or sound so tests can check
        /// what happened; they are never reset here.
        /// </summary>
        internal static int TestSfxCount;
        internal static int TestKickCount;
        internal static int TestWallEndHits;
        internal static int LastNeedles;
        internal static float LastCharge;
        internal static string TestLastSfx = "";

        /// <summary>
        /// Peak pitch of the latest kick, read back by CamPitchNow and scaled by the recoil decay
        /// for the time since s_kickAt.
        /// </summary>
        private static float s_kickPeak;
        /// <summary>
        /// Starting at -10 puts the last kick ten seconds in the past at load, so the decay is
        /// evaluated far from a fresh kick before the first shot.
        /// </summary>
        private static float s_kickAt = -10f;
        private const string RpcImpact = "MR_Eng957Impact";

        /// <summary>
        /// Time of the last impact RPC, used only to throttle kind 4 (Rój) impacts to one per 40
        /// ms.
        /// </summary>
        private static float s_impactRpcAt = -10f;
        /// <summary>
        /// ZDO keys for the held loop: the loop id and its parameter, stored as an int in
        /// hundredths (see SetLoopZdo).
        /// </summary>
        private const string ZdoLoop = "mr_eng957_loop";
        private const string ZdoLoopP = "mr_eng957_lp";
        /// <summary>
        /// Last loop id and parameter written; -1 and int.MinValue match no real value, so the
        /// first SetLoopZdo call always writes.
        /// </summary>
        private static int s_loopSent = -1;
        private static int s_loopPSent = int.MinValue;
        /// <summary>
        /// Beam keys: an on/off flag, the start and end points as separate float components, and
        /// the charge as an int percent.
        /// </summary>
        private const string ZdoBeam = "mr_eng957_beam";
        private const string ZdoBfX = "mr_eng957_bfx";
        private const string ZdoBfY = "mr_eng957_bfy";
        private const string ZdoBfZ = "mr_eng957_bfz";
        private const string ZdoBtX = "mr_eng957_btx";
        private const string ZdoBtY = "mr_eng957_bty";
        private const string ZdoBtZ = "mr_eng957_btz";
        private const string ZdoBCh = "mr_eng957_bch";
        /// <summary>
        /// Last beam state written to the ZDO, compared against in SetBeamZdo so unchanged frames
        /// write nothing.
        /// </summary>
        private static int s_beamSent = -1;
        private static float s_beamAt = -10f;
        private static Vector3 s_beamFromSent;
        private static Vector3 s_beamToSent;
        private static int s_beamChargeSent;
        /// <summary>
        /// BeamPosEps is a distance in world units; an endpoint must move more than 0.2 from the
        /// last sent position to count as moved.
        /// </summary>
        private const float BeamZdoSec = 0.10f;
        private const float BeamPosEps = 0.2f;

        /// <summary>
        /// Reused every tick: ids of remote players seen this tick, ids whose bolts must be
        /// dropped, and the bolt currently shown for each remote player keyed by instance id.
        /// </summary>
        private static readonly HashSet<int> s_peerLive = new HashSet<int>();
        private static readonly List<int> s_peerDrop = new List<int>(8);
        private static readonly Dictionary<int, Eng957GromnicaBolt> s_peerBeam = new Dictionary<int, Eng957GromnicaBolt>();

        /// <summary>
        /// Time of the last Rój needle sound, for the 30 ms rate limit in PlayRojNeedle.
        /// </summary>
        private static float s_rojNeedleSfxAt = -10f;

        /// <summary>Wibracja kamery w piorunie.</summary>
        private static bool s_shakeHold;
        /// <summary>
        /// Shake amplitude used only while s_shakeHold is set; ShakeHold keeps it within 0 to 0.55.
        /// </summary>
        private static float s_shakeAmp;
        /// <summary>Lokalna pętla + wgląd graczy (pętla w ZDO).</summary>
        internal static void Tick()
        {
            try { Eng957CamKick.Ensure(); }
            catch (Exception ex) { MagiaLog.Site("Eng957Feel.Cam", ex); }
            try { TickLoops(); }
            catch (Exception ex) { MagiaLog.Site("Eng957Feel.Loops", ex); }
            try { TickPeerBeams(); }
            catch (Exception ex) { MagiaLog.Site("Eng957Feel.Beams", ex); }
        }

        /// <summary>
        /// Returns the extra camera pitch for this frame: the recoil peak times the decay for the
        /// elapsed time, plus a held shake while the beam holds it.
        /// </summary>
        internal static float CamPitchNow()
        {
            float decay = MagiaEngineer956Rules.Recoil(Time.time - s_kickAt);
            float pitch = s_kickPeak * decay;
            if (s_shakeHold && s_shakeAmp > 0.001f)
            {
                float w = Time.time;
                // Two sines at 28 and 47 rad/s with weights 0.55 and 0.45 sum to at most 1 in
                // size, so the shake stays within plus or minus s_shakeAmp; the odd ratio keeps it
                // from looking periodic.
                pitch += s_shakeAmp * (0.55f * Mathf.Sin(w * 28f) + 0.45f * Mathf.Sin(w * 47f));
            }
            return pitch;
        }

        internal static void ShakeHold(bool on, float amp)
        {
            s_shakeHold = on;
            // Turning the hold off also zeroes the amplitude, so a later on call must pass the
            // amplitude again.
            s_shakeAmp = on ? Mathf.Clamp(amp, 0f, 0.55f) : 0f;
        }

        /// <summary>
        /// Publishes the local beam to the player's ZDO for other clients, skipping writes when
        /// nothing meaningful changed.
        /// </summary>
        internal static void SetBeamZdo(Player p, bool on, Vector3 from, Vector3 to, float charge)
        {
            int wantOn = on ? 1 : 0;
            // Charge is sent as a whole percent; for example 0.734 becomes 73, and with 70 last
            // sent the change of 3 is below the 5-point threshold.
            int wantCh = on ? Mathf.Clamp(Mathf.RoundToInt(charge * 100f), 0, 100) : 0;
            bool stateChanged = wantOn != s_beamSent;
            bool endpointsMoved = on &&
                ((from - s_beamFromSent).sqrMagnitude > BeamPosEps * BeamPosEps
                 || (to - s_beamToSent).sqrMagnitude > BeamPosEps * BeamPosEps
                 || Mathf.Abs(wantCh - s_beamChargeSent) >= 5);
            // Together with the check after it, an unchanged state is written only while the beam
            // is on and an endpoint or the charge moved enough; an unchanged off state never
            // writes again.
            if (!stateChanged)
            {
                if (!on || (Time.time - s_beamAt) < BeamZdoSec)
                {
                    if (!endpointsMoved)
                    {
                        return;
                    }
                }
            }
            if (!stateChanged && on && !endpointsMoved)
            {
                return;
            }

            // The sent cache is updated before the ZDO lookup, so when no ZDO is found, later
            // calls compare against these values and do not retry every frame.
            s_beamSent = wantOn;
            s_beamAt = Time.time;
            s_beamFromSent = from;
            s_beamToSent = to;
            s_beamChargeSent = wantCh;
            try
            {
                ZNetView nv = p != null ? MagiaAmuletWorn.NView(p) : null;
                ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                if (z == null)
                {
                    return;
                }

                // The flag is written first; when the beam turns off only the flag changes and
                // peers stop reading the old endpoints.
                z.Set(ZdoBeam, wantOn);
                if (!on)
                {
                    return;
                }

                z.Set(ZdoBfX, from.x);
                z.Set(ZdoBfY, from.y);
                z.Set(ZdoBfZ, from.z);
                z.Set(ZdoBtX, to.x);
                z.Set(ZdoBtY, to.y);
                z.Set(ZdoBtZ, to.z);
                z.Set(ZdoBCh, wantCh);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Eng957Feel.BeamZdo", ex);
            }
        }

        /// <summary>
        /// Mirrors other players' beams from their ZDOs into local bolts and stops bolts for
        /// players who are no longer listed.
        /// </summary>
        private static void TickPeerBeams()
        {
            Player loc = Player.m_localPlayer;
            List<Player> all = Player.GetAllPlayers();
            s_peerLive.Clear();
            if (all == null)
            {
                return;
            }

            for (int i = 0; i < all.Count; i++)
            {
                Player q = all[i];
                // The local player is skipped because its beam is driven directly, not through the
                // ZDO.
                if (q == null || q == loc)
                {
                    continue;
                }

                int id = q.GetInstanceID();
                s_peerLive.Add(id);
                bool on = false;
                Vector3 from = Vector3.zero;
                Vector3 to = Vector3.zero;
                float charge = 0f;
                try
                {
                    ZNetView nv = MagiaAmuletWorn.NView(q);
                    ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                    if (z != null && z.GetInt(ZdoBeam, 0) != 0)
                    {
                        on = true;
                        from = new Vector3(z.GetFloat(ZdoBfX, 0f), z.GetFloat(ZdoBfY, 0f), z.GetFloat(ZdoBfZ, 0f));
                        to = new Vector3(z.GetFloat(ZdoBtX, 0f), z.GetFloat(ZdoBtY, 0f), z.GetFloat(ZdoBtZ, 0f));
                        // Charge comes back from the percent int, so 73 reads as 0.73.
                        charge = z.GetInt(ZdoBCh, 0) / 100f;
                    }
                }
                catch (Exception ex)
                {
                    MagiaLog.Site("Eng957Feel.PeerBeam", ex);
                }

                s_peerBeam.TryGetValue(id, out Eng957GromnicaBolt bolt);
                // A beam shorter than 0.1 units (squared length 0.01) is treated as off, so a
                // zero-filled or collapsed beam stops any bolt instead of drawing one.
                if (on && (to - from).sqrMagnitude > 0.01f)
                {
                    // HoldPeer receives the existing bolt, which may be null, and its result
                    // replaces the dictionary entry, so the same bolt can be updated across
                    // frames.
                    s_peerBeam[id] = Eng957GromnicaBolt.HoldPeer(bolt, from, to, charge);
                }
                else if (bolt != null)
                {
                    bolt.StopPeer();
                    s_peerBeam.Remove(id);
                }
            }

            if (s_peerBeam.Count == 0)
            {
                return;
            }

            // Ids are collected first and removed afterwards, because removing from the dictionary
            // while enumerating it would throw.
            s_peerDrop.Clear();
            foreach (KeyValuePair<int, Eng957GromnicaBolt> kv in s_peerBeam)
            {
                if (!s_peerLive.Contains(kv.Key))
                {
                    s_peerDrop.Add(kv.Key);
                }
            }

            for (int i = 0; i < s_peerDrop.Count; i++)
            {
                if (s_peerBeam.TryGetValue(s_peerDrop[i], out Eng957GromnicaBolt b) && b != null)
                {
                    b.StopPeer();
                }

                s_peerBeam.Remove(s_peerDrop[i]);
            }
        }

        /// <summary>
        /// Applies the physical feel of one shot: camera recoil, arm punch, screen shake and, for
        /// the local player, a push backwards. Needles and charge change the size of each effect.
        /// </summary>
        internal static void Kick(Player p, int kind, int needles, float charge)
        {
            if (p == null)
            {
                return;
            }

            LastNeedles = needles;
            LastCharge = charge;

            float cam = MagiaEngineer946.OdrzutKamera;
            // Every effect below is scaled both by the global camera recoil setting and by the
            // per-weapon scale from WeaponScale.
            float w = WeaponScale(kind);
            s_kickPeak = MagiaEngineer957Rules.KickPitchDeg(kind, needles, charge, cam, w);
            s_kickAt = Time.time;
            TestKickCount++;

            // The arm punch uses the same scales as the camera; punches of 0.05 degrees or less
            // are skipped.
            float arm = MagiaEngineer957Rules.ArmKickDeg(kind, needles, charge) * w * cam;
            if (arm > 0.05f)
            {
                Eng957AimArm.Punch(p, arm);
            }

            // Shake depends on the kind: 0.28 by default, 0.2 for kind 5, and for kind 4 it grows
            // with needles; for example 8 needles give 0.22 × (0.5 + 0.5) = 0.22, and 16 give 0.33
            // (before cam and w).
            float shake = 0.28f * cam * w;
            if (kind == 5)
            {
                shake = 0.2f * cam * w;
            }
            if (kind == 4)
            {
                shake = 0.22f * cam * w * (0.5f + needles / 16f);
            }
            try
            {
                GameCamera gc = GameCamera.instance;
                if (gc != null && shake > 0.02f)
                {
                    // Shake below 0.02 is skipped and anything above 1.2 is capped.
                    gc.AddShake(p.GetEyePoint(), 2.6f, Mathf.Min(1.2f, shake), false);
                }
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Eng957Feel.Shake", ex);
            }
            // Kind 5 never pushes; other kinds push only when the force exceeds 0.5 and only on
            // the local player's own character.
            float push = kind == 5 ? 0f : MagiaEngineer957Rules.PushForce(kind, needles, charge) * MagiaEngineer946.OdrzutPchniecie;
            if (push > 0.5f && p == Player.m_localPlayer)
            {
                // The push goes against the look direction, or against the body forward when the
                // look direction is near zero.
                Nudge(p, -(p.GetLookDir().sqrMagnitude > 1e-6f ? p.GetLookDir() : p.transform.forward), push);
            }
        }

        /// <summary>
        /// Maps a weapon kind to its recoil setting: 1, 2, 4 and 5 each have their own, and any
        /// other kind uses 1.
        /// </summary>
        private static float WeaponScale(int kind)
        {
            if (kind == 1)
            {
                return MagiaEngineer946.OdrzutZadlo;
            }

            if (kind == 2)
            {
                return MagiaEngineer946.OdrzutSzron;
            }

            if (kind == 4)
            {
                return MagiaEngineer946.OdrzutRoj;
            }

            if (kind == 5)
            {
                return MagiaEngineer946.OdrzutGrom;
            }

            return 1f;
        }

        /// <summary>Cofnięcie postaci po strzale. Najpierw ApplyPushback.</summary>
        private static void Nudge(Player p, Vector3 dir, float force)
        {
            // Pushes the character along a flat direction, trying several game hooks in order and
            // using the first one found.
            if (p == null || force <= 0f)
            {
                return;
            }

            // Vertical part removed so the push is horizontal; if nothing is left it falls back to
            // straight backwards.
            dir.y = 0f;
            if (dir.sqrMagnitude < 1e-6f)
            {
                dir = -p.transform.forward;
            }

            dir.Normalize();
            try
            {
                // Looked up by reflection with exact parameter types; ApplyPushback(Vector3,
                // float) is tried first, then AddPushbackForce with a pre-scaled vector, then the
                // m_pushForce field; each success returns at once.
                BindingFlags fl = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                MethodInfo apb = typeof(Character).GetMethod("ApplyPushback", fl, null,
                    new Type[] { typeof(Vector3), typeof(float) }, null);
                if (apb != null)
                {
                    apb.Invoke(p, new object[] { dir, force });
                    return;
                }

                MethodInfo apf = typeof(Character).GetMethod("AddPushbackForce", fl, null,
                    new Type[] { typeof(Vector3) }, null);
                if (apf != null)
                {
                    apf.Invoke(p, new object[] { dir * force });
                    return;
                }

                FieldInfo pf = typeof(Character).GetField("m_pushForce", fl);
                if (pf != null && pf.FieldType == typeof(Vector3))
                {
                    Vector3 cur = (Vector3)pf.GetValue(p);
                    pf.SetValue(p, cur + dir * force);
                    return;
                }
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Eng957Feel.Nudge", ex);
            }

            // Reached only when none of the hooks exists or one threw; the body gets a velocity
            // change of force × 0.04, for example 0.4 for a force of 10.
            try
            {
                Rigidbody rb = p.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    rb.AddForce(dir * (force * 0.04f), ForceMode.VelocityChange);
                }
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Eng957Feel.NudgeBody", ex);
            }
        }

        /// <summary>
        /// Plays the firing sound for a weapon kind at the muzzle and falls back to a synthesized
        /// clip when no named sound could be spawned.
        /// </summary>
        internal static void PlayShot(int kind, Vector3 pos, Vector3 dir)
        {
            string[] snds = MagiaEngineer957Rules.ShotNames(kind);
            float vol = 0.85f * MagiaEngineer946.DzwiekiGlosnosc;
            float pitch = 1f;
            if (kind == 4)
            {
                vol = 0.95f * MagiaEngineer946.DzwiekiGlosnosc;
                pitch = 1.08f;
            }
            if (kind == 5)
            {
                // Kind 5 firing is much quieter: at full master volume 0.85 × 0.22 gives about
                // 0.19.
                vol *= 0.22f;
            }

            string hit = PlayFirst(snds, pos, vol, pitch, "strzał " + Label(kind));
            if (kind == 4)
            {
                // Rój also plays a burst layer, but whether the burst played does not affect the
                // fallback below, which depends only on the main shot.
                PlayFirst(MagiaEngineer957Rules.SfxRojBurst, pos, 0.7f * MagiaEngineer946.DzwiekiGlosnosc,
                    0.95f, "salwa Roju");
            }

            if (string.IsNullOrEmpty(hit))
            {
                // Procedural clip choice: kind 4 uses the needle clip, kind 2 the frost clip and
                // every other kind the default click.
                PlayProc(pos, kind == 4 ? 4 : (kind == 2 ? 2 : 1), vol);
            }
        }

        internal static void PlayRojSeriesStart(Vector3 pos, Vector3 dir)
        {
            float vol = 0.62f * MagiaEngineer946.DzwiekiGlosnosc;
            PlayFirst(MagiaEngineer957Rules.SfxRojBurst, pos, vol, 0.92f, "Rój start serii");
        }

        internal static void PlayRojNeedle(Vector3 pos, Vector3 dir)
        {
            // Needle sounds closer than 30 ms apart are dropped, so a fast series does not stack
            // dozens of instances.
            if ((Time.time - s_rojNeedleSfxAt) < 0.03f)
            {
                return;
            }

            s_rojNeedleSfxAt = Time.time;
            float vol = 0.48f * MagiaEngineer946.DzwiekiGlosnosc;
            string hit = PlayFirst(MagiaEngineer957Rules.SfxRojHit, pos, vol, 1.12f, "Rój igła");
            if (string.IsNullOrEmpty(hit))
            {
                PlayFirst(MagiaEngineer957Rules.SfxRojBurst, pos, vol * 0.7f, 1.15f, "Rój igła");
            }

            if (string.IsNullOrEmpty(hit))
            {
                PlayProc(pos, 1, vol);
            }
        }

        /// <summary>
        /// Plays the hit sound for a weapon kind; when net is true it also broadcasts the impact so
        /// other clients play it too.
        /// </summary>
        internal static void PlayImpact(int kind, Vector3 at, bool net)
        {
            string[] snds = MagiaEngineer957Rules.ImpactNames(kind);
            float vol = (kind == 2 ? 0.9f : 0.72f) * MagiaEngineer946.DzwiekiGlosnosc;
            // Kind 2 hits are louder and lower pitched (0.9 volume, 0.92 pitch) than the others
            // (0.72, 1.05).
            string hit = PlayFirst(snds, at, vol, kind == 2 ? 0.92f : 1.05f, "trafienie " + Label(kind));
            if (kind == 2)
            {
                // The frost effect is spawned at full volume, independent of the master volume
                // setting, and in addition to the hit sound.
                PlayNamed("vfx_frost_projectile_hit", at, 1f, 1f, "szron vfx");
                PlayFirst(MagiaEngineer957Rules.SfxSzronVfx, at, 0.8f, 1f, "szron vfx");
            }

            if (string.IsNullOrEmpty(hit))
            {
                // Kind 2 falls back to procedural kind 3, which ProcClip maps to the stone clip.
                PlayProc(at, kind == 2 ? 3 : 1, vol);
            }

            if (net)
            {
                // Only the local caller passes net = true; OnRpcImpact passes false, so received
                // impacts are not sent on again.
                SendImpact(kind, at);
            }
        }

        /// <summary>
        /// Plays the lightning bolt sound, with an extra echo partway along the bolt when the main
        /// sound played.
        /// </summary>
        internal static void PlayGromThunder(Vector3 from, Vector3 to, float charge)
        {
            // Volume grows with charge and is cut to 0.22; for example charge 1 at full master
            // volume gives 1.05 × 0.22 ≈ 0.23, well under the 1.15 cap.
            float vol = (0.85f + 0.2f * Mathf.Clamp01(charge)) * MagiaEngineer946.DzwiekiGlosnosc * 0.22f;
            string thump = PlayFirst(MagiaEngineer957Rules.SfxGromBolt, from,
                Mathf.Min(1.15f, vol), 0.92f + 0.08f * charge, "grom piorun");
            // The echo is placed 55 percent of the way from start to end and is skipped when the
            // master volume is 0.2 or lower.
            Vector3 mid = Vector3.Lerp(from, to, 0.55f);
            if (!string.IsNullOrEmpty(thump) && MagiaEngineer946.DzwiekiGlosnosc > 0.2f)
            {
                PlayFirst(new[] { "sfx_thunder", "sfx_batch_thunder" }, mid, 0.45f * MagiaEngineer946.DzwiekiGlosnosc * 0.22f,
                    0.9f, "grom pogłos");
            }

            if (string.IsNullOrEmpty(thump))
            {
                PlayProc(from, 5, vol);
            }
        }

        internal static void PlayRaise(Vector3 at)
        {
            // The info line is logged once per session, the first time a shield is raised.
            if (!s_tarcza4138)
            {
                s_tarcza4138 = true;
                try
                {
                    MagiaRunicznaPlugin.Log?.LogInfo("Tarcza 4138: dzwieki polowa ciszej");
                }
                catch (Exception ex)
                {
                    MagiaLog.Site("Tarcza4138", ex);
                }
            }
            // Shield sounds are multiplied by an extra 0.25 on top of the master volume.
            string hit = PlayFirst(MagiaEngineer957Rules.SfxTarczaRaise, at,
                0.8f * MagiaEngineer946.DzwiekiGlosnosc * 0.25f, 0.95f, "tarcza wzniesienie");
            PlayNamed("vfx_HitSparks", at, 1f, 1f, "tarcza iskry");
            if (string.IsNullOrEmpty(hit))
            {
                // The fallback passes a fixed volume of 0.2, not scaled by the master volume.
                PlayProc(at, 6, 0.2f);
            }
        }

        internal static void PlayContact(Vector3 at)
        {
            PlayFirst(MagiaEngineer957Rules.SfxTarczaHit, at, 0.75f * MagiaEngineer946.DzwiekiGlosnosc * 0.25f,
                1f, "tarcza kontakt");
            PlayNamed("vfx_HitSparks", at, 1f, 1f, "tarcza iskry");
        }


        /// <summary>
        /// Ends a shield wall: plays the fade sound and flash at the wall, then, if damage is
        /// requested, hurts and pushes hostile characters within the expiry radius.
        /// </summary>
        internal static void WallExpiry(Player atk, Vector3 ground, Vector3 fwd, bool damage)
        {
            // Returns early only when the ground point is at the origin and there is no attacker
            // transform; otherwise it continues even with a zero ground point.
            if (ground.sqrMagnitude < 1e-8f)
            {
                if (atk == null || atk.transform == null)
                {
                    return;
                }
            }
            // The forward direction is made flat and unit length, with world forward used when it
            // is zero before or after flattening.
            if (fwd.sqrMagnitude < 1e-6f)
            {
                fwd = Vector3.forward;
            }
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 1e-6f)
            {
                fwd = Vector3.forward;
            }
            fwd.Normalize();

            float h = MagiaEngineer946.TarczaHeight;
            float w = MagiaEngineer946.TarczaWidth;
            // The wall is treated as centred half its height above the ground point; sound, sphere
            // test and push direction all use this centre.
            Vector3 center = ground + Vector3.up * (h * 0.5f);
            float radius = MagiaEngineer957Rules.ExpiryRadius(
                w, h, MagiaEngineer946.TarczaGasnieciePromien);

            PlayFirst(MagiaEngineer957Rules.SfxTarczaEnd, center, 0.42f * MagiaEngineer946.DzwiekiGlosnosc * 0.25f,
                1.05f, "tarcza gaśnięcie");
            Eng958ExpiryFlash.Show(ground, fwd, w, h);

            // The flash and sound always play; damage needs both the flag and an attacker, and at
            // least one of damage or push above zero.
            if (!damage || atk == null)
            {
                return;
            }

            float dmg = MagiaEngineer946.TarczaGasniecieObrazenia;
            float push = MagiaEngineer946.TarczaGasniecieOdpychanie;
            if (dmg <= 0f && push <= 0f)
            {
                return;
            }

            Collider[] hits;
            try
            {
                // Only colliders on the character, character_net and character_ghost layers are
                // returned.
                hits = Physics.OverlapSphere(center, radius,
                    LayerMask.GetMask("character", "character_net", "character_ghost"));
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Eng957Feel.ExpiryMask", ex);
                return;
            }

            if (hits == null)
            {
                return;
            }

            // When the player id cannot be read, the owner stays 0 and is still passed to the
            // enemy filter.
            long owner = 0L;
            try
            {
                owner = atk.GetPlayerID();
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Eng957Feel.ExpiryPid", ex);
            }

            // A character can have several colliders in the sphere; the instance id set makes each
            // one take only one hit.
            HashSet<int> seen = new HashSet<int>();
            for (int i = 0; i < hits.Length; i++)
            {
                Collider col = hits[i];
                Character c = col != null ? col.GetComponentInParent<Character>() : null;
                if (c == null || c == atk || c.IsDead() || !seen.Add(c.GetInstanceID()))
                {
                    continue;
                }

                try
                {
                    if (!MagiaHostileFilter.IsValidEnemy(c, owner)
                        || MagiaHostileFilter.IsPetOrSummon(c))
                    {
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    MagiaLog.Site("Eng957Feel.ExpiryHost", ex);
                    continue;
                }

                Vector3 hitPt = c.GetCenterPoint();
                // The push points from the wall centre to the target; a target at the centre is
                // pushed along the wall's forward direction.
                Vector3 away = hitPt - center;
                if (away.sqrMagnitude < 1e-4f)
                {
                    away = fwd;
                }

                // The vertical part is raised to at least 0.15 before normalizing, so targets are
                // always thrown slightly upward.
                away.y = Mathf.Max(0.15f, away.y);
                try
                {
                    HitData hit = new HitData();
                    // Damage is split 55 percent pierce and 45 percent slash; for example 40 gives
                    // 22 pierce and 18 slash.
                    hit.m_damage.m_pierce = Mathf.Max(0f, dmg * 0.55f);
                    hit.m_damage.m_slash = Mathf.Max(0f, dmg * 0.45f);
                    hit.m_point = hitPt;
                    hit.m_dir = away.normalized;
                    hit.m_pushForce = push;
                    hit.m_hitType = HitData.HitType.PlayerHit;
                    hit.SetAttacker(atk);
                    c.Damage(hit);
                    TestWallEndHits++;
                }
                catch (Exception ex)
                {
                    MagiaLog.Site("Eng957Feel.ExpiryHit", ex);
                }
            }
        }

        /// <summary>
        /// Broadcasts an impact to other clients; kind 4 impacts are limited to one every 40 ms,
        /// but every sent impact resets the timer.
        /// </summary>
        internal static void SendImpact(int kind, Vector3 at)
        {
            if (kind == 4 && (Time.time - s_impactRpcAt) < 0.04f)
            {
                return;
            }

            s_impactRpcAt = Time.time;
            try
            {
                if (ZRoutedRpc.instance == null)
                {
                    return;
                }

                // Target 0L is ZRoutedRpc's broadcast to everybody, which includes the sender, so
                // the receiver filters out its own session.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcImpact, new object[] { kind, at });
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Eng957Feel.SendImpact", ex);
            }
        }

        /// <summary>
        /// Must be called with the routed RPC instance before impacts can be received; the name and
        /// argument types must match SendImpact.
        /// </summary>
        internal static void RegisterRpc(ZRoutedRpc inst)
        {
            if (inst == null)
            {
                return;
            }

            inst.Register<int, Vector3>(RpcImpact, OnRpcImpact);
        }

        /// <summary>
        /// Validates incoming data before playing: kinds outside 0 to 8 and non-finite positions
        /// are ignored.
        /// </summary>
        private static void OnRpcImpact(long sender, int kind, Vector3 at)
        {
            if (kind < 0 || kind > 8)
            {
                return;
            }

            if (!MagiaTx.Finite(at.x) || !MagiaTx.Finite(at.y) || !MagiaTx.Finite(at.z))
            {
                return;
            }
            try
            {
                // The sender already played this impact locally when it called PlayImpact, so its
                // own broadcast is skipped here.
                if (sender == ZDOMan.GetSessionID())
                {
                    return;
                }

                PlayImpact(kind, at, false);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Eng957Feel.OnImpact", ex);
            }
        }

        /// <summary>
        /// Display name of a weapon kind, used only in log and test text.
        /// </summary>
        private static string Label(int kind)
        {
            if (kind == 5)
            {
                return "Gromnica";
            }

            if (kind == 4)
            {
                return "Rój";
            }

            if (kind == 2)
            {
                return "Szronnica";
            }

            if (kind == 1)
            {
                return "Żądło";
            }

            if (kind == 3)
            {
                return "Tarcza Thurisaz";
            }

            return "broń";
        }

        /// <summary>
        /// Set once the shield volume note has been logged. s_setData caches the reflected
        /// AudioClip.SetData method.
        /// </summary>
        private static bool s_tarcza4138;
        private static MethodInfo s_setData;

        /// <summary>
        /// Tries each name in order and returns the first one that spawned, or null when none did
        /// or the master volume is essentially zero; callers use null to pick their fallback.
        /// </summary>
        private static string PlayFirst(string[] names, Vector3 pos, float vol, float pitch, string what)
        {
            if (names == null || MagiaEngineer946.DzwiekiGlosnosc <= 0.001f)
            {
                return null;
            }

            for (int i = 0; i < names.Length; i++)
            {
                if (PlayNamed(names[i], pos, vol, pitch, what))
                {
                    return names[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Spawns a named prefab from ZNetScene at the position and tunes its audio; returns false
        /// when the scene or prefab is missing or spawning throws.
        /// </summary>
        private static bool PlayNamed(string name, Vector3 pos, float vol, float pitch, string what)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            try
            {
                if (ZNetScene.instance == null)
                {
                    return false;
                }

                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab == null)
                {
                    return false;
                }

                GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
                Tune(go, vol, pitch);
                Note(what, name);
                return true;
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Eng957Feel.Fx " + name, ex);
            }

            return false;
        }

        /// <summary>
        /// Scales every audio source in the spawned object, including inactive children, by the
        /// requested volume and pitch.
        /// </summary>
        private static void Tune(GameObject go, float vol, float pitch)
        {
            if (go == null)
            {
                return;
            }

            // Out-of-range requests are clamped first, so volume is 0 to 1.2 and pitch 0.4 to 2.
            vol = Mathf.Clamp(vol, 0f, 1.2f);
            pitch = Mathf.Clamp(pitch, 0.4f, 2f);
            try
            {
                AudioSource[] srcs = go.GetComponentsInChildren<AudioSource>(true);
                for (int i = 0; i < srcs.Length; i++)
                {
                    AudioSource s = srcs[i];
                    if (s == null)
                    {
                        continue;
                    }

                    s.volume = Mathf.Clamp01(s.volume * vol);
                    s.pitch *= pitch;
                    // Near-2D sources are made fully 3D, and very short hearing ranges are widened
                    // to 24, so the sound is placed at the spawn point and can be heard at combat
                    // distance.
                    if (s.spatialBlend < 0.2f)
                    {
                        s.spatialBlend = 1f;
                    }

                    if (s.maxDistance < 8f)
                    {
                        s.maxDistance = 24f;
                    }
                }
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Eng957Feel.TuneSrc", ex);
            }

            try
            {
                // Prefabs that use ZSFX choose their own volume and pitch ranges when they play,
                // so those fields are scaled too; a field that is absent is skipped by ScaleFld.
                ZSFX[] z = go.GetComponentsInChildren<ZSFX>(true);
                for (int i = 0; i < z.Length; i++)
                {
                    ZSFX sfx = z[i];
                    if (sfx == null)
                    {
                        continue;
                    }

                    Type t = sfx.GetType();
                    ScaleFld(t, sfx, "m_minVol", vol, 1.1f);
                    ScaleFld(t, sfx, "m_maxVol", vol, 1.1f);
                    ScaleFld(t, sfx, "m_vol", vol, 1.1f);
                    ScaleFld(t, sfx, "m_minPitch", pitch, 2f);
                    ScaleFld(t, sfx, "m_maxPitch", pitch, 2f);
                }
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Eng957Feel.TuneZ", ex);
            }
        }

        /// <summary>
        /// Multiplies a float field found by name and clamps it to 0 to cap; for example m_maxVol
        /// 0.9 × 1.2 gives 1.08, under the 1.1 cap. Missing or non-float fields are left alone.
        /// </summary>
        private static void ScaleFld(Type t, object z, string name, float mul, float cap)
        {
            FieldInfo fi = t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (fi == null || fi.FieldType != typeof(float))
            {
                return;
            }

            float cur = (float)fi.GetValue(z);
            fi.SetValue(z, Mathf.Clamp(cur * mul, 0f, cap));
        }

        /// <summary>
        /// Plays a synthesized clip on a temporary 3D source that hears from 2 to 28 with linear
        /// rolloff and destroys itself 0.15 s after the clip ends.
        /// </summary>
        private static void PlayProc(Vector3 pos, int kind, float vol)
        {
            try
            {
                AudioClip clip = ProcClip(kind);
                if (clip == null)
                {
                    return;
                }

                GameObject go = new GameObject("MR957_Sfx");
                go.transform.position = pos;
                AudioSource s = go.AddComponent<AudioSource>();
                s.clip = clip;
                // Procedural sounds play at 70 percent of the requested volume.
                s.volume = Mathf.Clamp01(vol * 0.7f);
                s.spatialBlend = 1f;
                s.minDistance = 2f;
                s.maxDistance = 28f;
                s.rolloffMode = AudioRolloffMode.Linear;
                s.Play();
                UnityEngine.Object.Destroy(go, clip.length + 0.15f);
                Note("proceduralny " + Label(kind), clip.name);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Eng957Feel.Proc", ex);
            }
        }

        /// <summary>
        /// Returns the cached clip for a kind and synthesizes it on first use; kinds 3, 5 and 6
        /// share the stone clip, and any other kind gets the sting clip.
        /// </summary>
        private static AudioClip ProcClip(int kind)
        {
            if (kind == 2)
            {
                return s_frost != null ? s_frost : (s_frost = Synth("mr957_frost", 0.18f, 920f, 0.7f, 0.25f));
            }

            if (kind == 3 || kind == 6)
            {
                return s_boom != null ? s_boom : (s_boom = Synth("mr957_stone", 0.28f, 140f, 0.85f, 0.15f));
            }

            if (kind == 4)
            {
                return s_needles != null ? s_needles : (s_needles = Synth("mr957_needles", 0.16f, 1400f, 0.45f, 0.4f));
            }

            if (kind == 5)
            {
                return s_boom != null ? s_boom : (s_boom = Synth("mr957_stone", 0.28f, 140f, 0.85f, 0.15f));
            }

            return s_click != null ? s_click : (s_click = Synth("mr957_sting", 0.12f, 760f, 0.35f, 0.35f));
        }

        /// <summary>
        /// Clips are created once and kept for the session; the hum, buzz and crackle loop clips
        /// are built as seamless loops.
        /// </summary>
        private static AudioClip s_hum;
        private static AudioClip s_buzz;
        private static AudioClip s_click;
        private static AudioClip s_crackle;
        private static AudioClip s_boom;
        private static AudioClip s_crackLoop;
        private static AudioClip s_frost;
        private static AudioClip s_needles;

        /// <summary>
        /// Shared clips exposed to other code, made on first request with the same lazy pattern as
        /// ProcClip.
        /// </summary>
        internal static AudioClip HumClip()
        {
            return s_hum != null ? s_hum : (s_hum = Synth("mr957_hum", 1.6f, 78f, 0.08f, 0.04f, true));
        }

        internal static AudioClip BuzzClip()
        {
            return s_buzz != null ? s_buzz : (s_buzz = Synth("mr957_buzz", 1.2f, 240f, 0.12f, 0.18f, true));
        }

        internal static AudioClip CrackleClip()
        {
            return s_crackle != null ? s_crackle : (s_crackle = Synth("mr957_crackle", 0.08f, 1800f, 0.9f, 0.2f));
        }

        internal static AudioClip CrackLoopClip()
        {
            return s_crackLoop != null ? s_crackLoop : (s_crackLoop = Synth("mr958_crackloop", 0.55f, 900f, 0.85f, 0.12f, true));
        }

        /// <summary>
        /// Sample rate of every synthesized clip; clip lengths below are seconds times this value.
        /// </summary>
        private const int SampleRate = 22050;

        /// <summary>Zapis danych klipu przez reflection.</summary>
        private static void SetClipData(AudioClip clip, float[] data)
        {
            if (clip == null || data == null)
            {
                return;
            }

            try
            {
                if (s_setData == null)
                {
                    s_setData = typeof(AudioClip).GetMethod("SetData",
                        BindingFlags.Instance | BindingFlags.Public, null,
                        new[] { typeof(float[]), typeof(int) }, null);
                }

                if (s_setData != null)
                {
                    s_setData.Invoke(clip, new object[] { data, 0 });
                }
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Eng957Feel.SetData", ex);
            }
        }

        /// <summary>
        /// Builds a mono clip of a tone plus pseudo-random noise under an envelope. The noise is
        /// seeded from the name, so the same name gives the same clip within a process.
        /// </summary>
        private static AudioClip Synth(string name, float dur, float hz, float noise, float tone, bool loop = false)
        {
            // At least 256 samples; for example 0.12 s gives 2646 samples and 0.08 s gives 1764.
            int n = Mathf.Max(256, (int)(dur * SampleRate));
            float[] data = new float[n];
            int seed = name.GetHashCode();
            for (int i = 0; i < n; i++)
            {
                // Linear congruential step; the multiply wraps in the default unchecked int
                // arithmetic, and the noise value is taken from the high bits.
                seed = seed * 1103515245 + 12345;
                float rnd = ((seed >> 16) / 32768f) * 2f - 1f;
                float env;
                float t = i / (float)SampleRate;
                if (!loop)
                {
                    // One-shot envelope: a 12 ms attack ramp (about 265 samples), full level until
                    // a quarter of the duration, then a squared fade reaching zero at the end.
                    env = Mathf.Clamp01(i / (0.012f * SampleRate));
                    env *= (1f - Mathf.Clamp01((t - dur * 0.25f) / Mathf.Max(0.01f, dur * 0.75f))) *
                           (1f - Mathf.Clamp01((t - dur * 0.25f) / Mathf.Max(0.01f, dur * 0.75f)));
                }
                else
                {
                    // Looping envelope: a raised cosine over the whole clip going from 0.35 up to
                    // 1 and back to 0.35, so the end joins the start without a jump.
                    float ph = 0.5f - 0.5f * Mathf.Cos(2f * Mathf.PI * i / n);
                    env = 0.35f + 0.65f * ph;
                }

                // The tone mixes the base frequency with a 0.45-strength partial at 1.5 times it;
                // the mixed sample is clamped and then scaled to 0.55 for headroom.
                float tw = Mathf.Sin(2f * Mathf.PI * hz * t) + 0.45f * Mathf.Sin(2f * Mathf.PI * hz * 1.5f * t);
                data[i] = Mathf.Clamp(env * (tone * tw + noise * rnd), -1f, 1f) * 0.55f;
            }

            AudioClip clip = AudioClip.Create(name, n, 1, SampleRate, false);
            SetClipData(clip, data);
            return clip;
        }

        /// <summary>
        /// Records a played sound for tests and logs which name was used for which effect.
        /// </summary>
        private static void Note(string what, string name)
        {
            TestSfxCount++;
            TestLastSfx = what + ":" + name;
            try
            {
                ZLog.Log("[MagiaRuniczna] dźwięk " + what + " → " + name);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Eng957Feel.Note", ex);
            }
        }

        /// <summary>
        /// Publishes the local player's held loop to the ZDO and drives every player's loop sound:
        /// locally from the spin boost flags, for others from their ZDO keys.
        /// </summary>
        private static void TickLoops()
        {
            List<Player> all = Player.GetAllPlayers();
            Player loc = Player.m_localPlayer;
            if (loc != null)
            {
                int loop = 0; float param = 0f;
                try { MagiaEngineer946.KindOf(loc.GetCurrentWeapon()); } catch (Exception ex) { MagiaLog.Site("Eng957Feel.LoopKind", ex); }
                // Rój's boost takes priority over Gromnica's; with neither active the loop id is 0
                // and the parameter 0.
                if (MagiaEngineer946.RojSpinBoost) { loop = 4; param = MagiaEngineer946.TestRojCount; }
                else if (MagiaEngineer946.GromSpinBoost) { loop = 5; param = MagiaEngineer946.TestGromCharge; }
                SetLoopZdo(loc, loop, param);
                Eng957Loop.Set(loc, loop, param);
            }
            if (all == null)
            {
                return;
            }

            for (int i = 0; i < all.Count; i++)
            {
                Player p = all[i];
                if (p == null || p == loc)
                {
                    continue;
                }

                int loop = 0; float param = 0f;
                try
                {
                    ZNetView nv = MagiaAmuletWorn.NView(p);
                    ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                    if (z != null)
                    {
                        loop = z.GetInt(ZdoLoop, 0);
                        // The parameter is read back as hundredths, matching the encoding in
                        // SetLoopZdo.
                        param = z.GetInt(ZdoLoopP, 0) / 100f;
                    }
                }
                catch (Exception ex)
                {
                    MagiaLog.Site("Eng957Feel.PeerLoop", ex);
                }

                Eng957Loop.Set(p, loop, param);
            }
        }

        private static void SetLoopZdo(Player p, int loop, float param)
        {
            // A parameter above 1.5 is treated as a 0 to 16 count and divided by 16; for example
            // charge 0.6 becomes 60.
            int pp = Mathf.RoundToInt(Mathf.Clamp01(param > 1.5f ? param / 16f : param) * 100f);
            if (loop == 4)
            {
                // Loop 4 replaces that with the count times 10, so 7 needles are stored as 70 and
                // read back by peers as 0.7.
                pp = Mathf.Clamp(Mathf.RoundToInt(param), 0, 16) * 10;
            }
            // Nothing is written while both the loop id and the encoded parameter match the last
            // write.
            if (loop == s_loopSent && pp == s_loopPSent)
            {
                return;
            }

            s_loopSent = loop; s_loopPSent = pp;
            try
            {
                ZNetView nv = p != null ? MagiaAmuletWorn.NView(p) : null;
                ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                if (z == null)
                {
                    return;
                }
                z.Set(ZdoLoop, loop);
                z.Set(ZdoLoopP, pp);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Eng957Feel.LoopZdo", ex);
            }
        }
    }
}

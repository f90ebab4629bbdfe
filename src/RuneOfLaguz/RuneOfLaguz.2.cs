/*
 * Casts the Laguz ice crescent. LaguzSat turns saturation energy and the unlocked level (1–4) into
 * a charge and a firing check. LaguzShove.Fire settles the cost, picks a heading, spawns a flying
 * wave locally and sends its parameters to peers, whose OnPeer spawns a copy with no caster and no
 * frost. Each wave moves in Update and strikes each creature once. It puts frost into the world
 * either directly or through a MagiaLaguzCut, then bursts; if that cut still has work pending, the
 * wave lingers invisibly until the cut drains. Preview draws the same crescent from the same
 * origin and heading the shot would take.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using Jotunn.Utils;
using MagiaRuniczna;
using UnityEngine;
using UnityEngine.Rendering;

namespace RuneOfLaguz
{
    internal static class LaguzSat
    {
        internal static float Advance(float e, float held = float.PositiveInfinity)
        {
            // A held button is not a looked-for cast.
            if (MagiaLightThrow.On && held <= 0.2f) return e;
            // The flow grant asks for at most the room left below 100000, and a negative room
            // counts as zero.
            float room = 100000f - e;
            if (room < 0) room = 0;
            float flow = MagiaEnergy.FlowGrant("nasyc:Laguz", room);
            if (flow <= 0f) return e;
            return e + flow;
        }

        // The shove, not the ice.
        private static float BaseOf(int level)
            => RuneOfLaguzPlugin.ShoveCost(level, 0f);

        private static float PerChargeOf(int level)
            => RuneOfLaguzPlugin.ShoveCost(level, 1f) - BaseOf(level);

        internal static float Charge(float e, int level)
            => SaturationRules.ShotCharge(MagiaLightThrow.Power(BaseOf(level), MagiaEnergy.SatPower(3, e)), BaseOf(level), PerChargeOf(level));

        internal static bool CanFire(float e, int level)
            => SaturationRules.CanFire(MagiaEnergy.SatPower(3, e), BaseOf(level));

        internal static int Level()
        {
            int lvl = 1;
            // Any failure while reading the unlock leaves the level at 1.
            try { lvl = Mathf.Clamp(MagiaBookState.GetUnlock(MagiaRuneId.Laguz), 1, 4); }
            catch (Exception ex) { MagiaLog.Site("LaguzSat.Level#1", ex); }
            return lvl;
        }
    }

    /// <summary>
    /// The ice crescent: a slab that leaves the caster's hand, flies to the
    /// aimed point, freezes and repels the creatures it crosses, and dissolves.
    /// </summary>
    internal class LaguzShove : MonoBehaviour
    {
        internal const float Speed = 24f;      // m/s
        internal const float Height = 1.15f;   // chest
        internal const float HalfSpan = 1.3f;  // half width at the bow tips

        /// <summary>
        /// A single preview object, shared by every call, created on first use and hidden after
        /// each cast.
        /// </summary>
        private static GameObject s_preview;

        private Vector3 _dir;
        private float _slide = 8f;
        private float _left;
        private float _total;
        private float _push;
        private float _frost;
        private Player _caster;
        private readonly HashSet<Character> _hit = new HashSet<Character>();
        /// <summary>
        /// Holds the ids of world objects this wave has already hit. The frost cut shares this set,
        /// so neither of them hits an object twice.
        /// </summary>
        private readonly HashSet<int> _worldDone = new HashSet<int>();
        /// <summary>
        /// Set once the hit message has shown. Mirrored waves start with it set.
        /// </summary>
        private bool _said;

        /// <summary>
        /// Counts the waves built from peer packages.
        /// </summary>
        internal static int RemoteWaves;

        // The lingering frost waits on this cast's one wave. Built on first use.
        private MagiaCutSessionHolder _cutHolder;
        /// <summary>
        /// Set when the flight has ended but the cut still has pending work; from then on Update
        /// only drains the cut.
        /// </summary>
        private bool _lingering;
        private float _scale = 1f;

        // ---------- preview ----------
        internal static void Preview(Player p, float charge)
        {
            if (p == null) return;
            if (!FlatAim(p, out var dir)) return;

            GameObject go = PreviewObject();
            go.SetActive(true);
            go.transform.position = Origin(p, dir);
            go.transform.rotation = Quaternion.LookRotation(PreviewDir(p, dir));
            // Uses the same 0.78–1.18 size mapping as Fire, so the preview matches the shot's
            // size.
            float w = Mathf.Lerp(0.78f, 1.18f, Mathf.Clamp01(charge));
            go.transform.localScale = new Vector3(w, w, w);
        }

        // The figure sweeps in the very direction the slash will fly.
        private static Vector3 PreviewDir(Player p, Vector3 flat)
        {
            int lvl = 1;
            try { lvl = Mathf.Clamp(MagiaBookState.GetUnlock(MagiaRuneId.Laguz), 1, 4); }
            catch (Exception ex) { MagiaLog.Site("LaguzShove.PreviewDir", ex); }
            MagiaBeam.Aim(p, RuneOfLaguzPlugin.ShoveRangeFor(lvl), out var at, out var end, false);
            // Uses the same endpoint rule as Fire, so the drawn sweep matches the real flight.
            return AimDir(Origin(p, flat), end, flat);
        }

        internal static void HidePreview()
        {
            if (s_preview != null) s_preview.SetActive(false);
        }

        // ---------- firing ----------
        internal static Vector3 Origin(Player p, Vector3 dir)
            => p.transform.position + Vector3.up * Height + dir * 1f;

        /// <summary>
        /// <paramref name="paid"/> marks a wave whose cost was settled where
        /// the wave was made, so it is not charged a second time.
        /// </summary>
        internal static bool Fire(Player p, float charge, bool paid = false, bool spend = true)
        {
            if (p == null) return false;

            // The charge lock is checked before anything else. A null message refuses without
            // saying anything.
            if (spend && !MagiaCharges.CanSpend("Laguz", out string lockMsg))
            {
                if (lockMsg != null) p.Message(MessageHud.MessageType.Center, lockMsg);
                return false;
            }
            // A negative charge would mint magicka through a negative cost;
            // clamp to the empty floor.
            charge = Mathf.Max(0f, charge);
            int lvl = 1;
            try { lvl = Mathf.Clamp(MagiaBookState.GetUnlock(MagiaRuneId.Laguz), 1, 4); }
            catch (Exception ex) { MagiaLog.Site("LaguzShove.Fire#1", ex); }
            // A charge above 1 is capped at what the slash budget affords, but never below 1. A
            // paid wave keeps its charge.
            if (charge > 1f && !paid)
                charge = Mathf.Max(1f, Mathf.Min(charge, RuneOfLaguzPlugin.AffordableSlash(
                    lvl, MagiaEnergy.Peek(p))));

            // A paid wave costs nothing here.
            float before = paid ? 0f : RuneOfLaguzPlugin.ShoveCost(lvl, charge);
            if (before > 0.01f && !MagiaEnergy.HaveRaw(p, before))
            {
                // Wanting more than one owns is not refused - the affordable
                // slash still sails. Only an arm empty of even the base
                // shove refuses.
                float floor = RuneOfLaguzPlugin.ShoveCost(lvl, 0f);
                if (floor > 0.01f && !MagiaEnergy.HaveRaw(p, floor))
                {
                    p.Message(MessageHud.MessageType.Center, "Za mało eitru na lodowe cięcie.");
                    return false;
                }
                charge = 0f;
                before = floor;
                // Tries charges from 1.0 down to 0.0 in steps of 0.05 and keeps the highest
                // affordable one. If 0.7 costs too much but 0.65 is affordable, the charge becomes
                // 0.65. Step k = 0 costs the floor, which is already known to be affordable, so
                // the search always settles.
                for (int k = 20; k >= 0; k--)
                {
                    float candidate = k / 20f;
                    float cost = RuneOfLaguzPlugin.ShoveCost(lvl, candidate);
                    if (cost <= 0.01f || MagiaEnergy.HaveRaw(p, cost))
                    {
                        charge = candidate;
                        before = cost;
                        break;
                    }
                }
            }

            float range = RuneOfLaguzPlugin.ShoveRangeFor(lvl);
            MagiaBeam.Aim(p, range, out var start, out var end, true);
            Vector3 dir = end - start;
            dir.y = 0f;
            // Falls back to the player's forward when the aim has no horizontal extent.
            if (dir.sqrMagnitude < 0.01f) dir = p.transform.forward;
            dir.y = 0f;
            dir.Normalize();

            // Energy is paid and the charge spent only after every refusal path has passed, so a
            // refused cast costs nothing.
            if (before > 0.01f) MagiaEnergy.Pay(p, before, EnergyUse.Cast);
            if (spend) MagiaCharges.TrySpend("Laguz", out _);

            // Same endpoint rule as the preview.
            var from = Origin(p, dir);
            // to is a direction, not a point, and unlike dir it may slope up or down.
            var to = AimDir(from, end, dir);

            // The flight length runs from the origin to the aim end, with a minimum of 0.4 m.
            float dist = Mathf.Max(0.4f, Vector3.Distance(from, end));
            float slide = RuneOfLaguzPlugin.ShoveMeters(charge);
            float speed = Mathf.Lerp(8f, 11f, Mathf.Clamp01(charge));
            float scale = Mathf.Lerp(0.78f, 1.18f, Mathf.Clamp01(charge));

            float frost = RuneOfLaguzPlugin.SlashFrost(lvl, charge);
            // In Spawn's order these arguments mean the following: the slide metres become the
            // creature push, the 8–11 speed drives LaguzRepel, and dist is how far the crescent
            // flies.
            Spawn(from, to, slide, speed, dist, scale, p, frost);
            var pkg = MagiaPeerFx.Begin(MagiaPeerFx.Kind.LaguzWave);
            // The write order must match OnPeer's read order. Frost and caster are not sent.
            pkg.Write(from); pkg.Write(to);
            pkg.Write(slide); pkg.Write(speed); pkg.Write(dist); pkg.Write(scale);
            MagiaPeerFx.Send(p, pkg);
            HidePreview();
            return true;
        }

        internal static void OnPeer(Player from, ZPackage pkg)
        {
            var at = pkg.ReadVector3();
            var dir = pkg.ReadVector3();
            float slide = pkg.ReadSingle();
            float speed = pkg.ReadSingle();
            float dist = pkg.ReadSingle();
            float scale = pkg.ReadSingle();

            // Packages with a near-zero direction are dropped.
            if (dir.sqrMagnitude < 0.01f) return;
            // Peer values are clamped before use. A null caster and zero frost mean the copy
            // pushes creatures but deals no frost damage and makes no world hits.
            Spawn(at, dir.normalized, Mathf.Clamp(slide, 0f, 20f),
                  Mathf.Clamp(speed, 1f, 20f), Mathf.Clamp(dist, 0.4f, 60f),
                  Mathf.Clamp(scale, 0.5f, 1.5f), null, 0f);
            RemoteWaves++;
        }

        private static void Spawn(Vector3 at, Vector3 dir, float push, float slide,
            float left, float scale, Player caster, float frost)
        {
            // caster null  = a peer's wave mirrored over (they own its results).
            var go = new GameObject(caster == null ? "LaguzCiecieObce" : "LaguzCiecie");
            var s = go.AddComponent<LaguzShove>();
            s._dir = dir; s._push = push; s._slide = slide; s._caster = caster;
            s._frost = caster != null ? frost : 0f;
            s._said = caster == null; // a mirrored wave shows no message
            // _total keeps the starting length, which the end-of-flight shrink needs.
            s._left = left; s._total = left; s._scale = scale;
            go.transform.position = at;
            go.transform.rotation = Quaternion.LookRotation(dir);
            go.transform.localScale = new Vector3(scale, scale, scale);
            // Dress adds the crescent child and the light.
            Dress(go.transform);
            // The wave leaves with a sound.
            try { MagiaSoftTone.PlayIceSlash(at, RuneOfLaguzPlugin.WaveVolume()); }
            catch (Exception ex) { MagiaLog.Site("LaguzShove.Spawn#sound", ex); }
        }

        internal static readonly string[] IceBoomFx =
        {
            "fx_iceshard_hit",
            "vfx_dragon_ice_hit",
            "fx_DvergerMage_Ice_hit",
        };
        internal const float IceBoomScale = 1.35f;
        internal static int IceBooms;
        private bool _boomed;

        private void IceBoom()
        {
            // Runs at most once per wave, whichever way EndFlight is reached.
            if (_boomed) return;
            _boomed = true;
            try
            {
                MagiaGameFx.Show(IceBoomFx, transform.position + Vector3.up * 0.2f,
                    2.2f, IceBoomScale * Mathf.Max(0.6f, _scale), true);
                IceBooms++;
            }
            catch (Exception ex) { MagiaLog.Site("LaguzShove.IceBoom", ex); }
        }

        /// <summary>
        /// Boom → (pending frost) linger → finish.
        /// </summary>
        private void EndFlight()
        {
            IceBoom();
            var cut = Cut();
            if (cut != null && cut.Pending)
            {
                // Hiding the crescent and the light leaves an invisible object that stays alive
                // only to drain the cut.
                _lingering = true;
                var polk = transform.Find("Polksiezyc");
                if (polk != null) polk.gameObject.SetActive(false);
                var lz = GetComponent<Light>();
                if (lz != null) lz.enabled = false;
                return;
            }
            if (cut != null) cut.Finish();
            Destroy(gameObject);
        }

        // The frost cut of this wave: built on first use, local casts only.
        private MagiaLaguzCut Cut()
        {
            // The holder caches even a null cut, so the conditions below are evaluated once per
            // wave.
            if (_cutHolder != null) return _cutHolder.Cut;
            _cutHolder = new MagiaCutSessionHolder();
            // A cut is built only for a local cast with frost above 0.01 and the cut option on.
            // Otherwise Update sends frost straight to MagiaWorldHit.
            if (_caster != null && _frost > 0.01f && RuneOfLaguzPlugin.CutMoreEnabled)
                _cutHolder.Cut = new MagiaLaguzCut(_caster, _frost,
                    MagiaWorldHit.TierFor(MagiaRuneId.Laguz), _dir,
                    _worldDone,
                    RuneOfLaguzPlugin.CutWideEnabled,
                    RuneOfLaguzPlugin.CutPlantedEnabled);
            return _cutHolder.Cut;
        }

        private void Update()
        {
            if (_lingering)
            {
                var lcut = Cut();
                // Finish runs once Drain reports no more work, and then the object is destroyed.
                if (lcut == null || !lcut.Drain())
                {
                    if (lcut != null) lcut.Finish();
                    Destroy(gameObject);
                }
                return;
            }
            // At 24 m/s and 60 fps a step is 0.4 m. The last step is cut to the remaining length.
            float step = Speed * Time.deltaTime;
            if (step > _left) step = _left;
            if (step <= 0.001f) { EndFlight(); return; }

            Vector3 from = transform.position;
            Vector3 next = from + _dir * step;

            // This raycast stops the flight at a wall.
            bool blocked = Physics.Raycast(from, _dir, out var rh,
                step + 0.2f, SolidMask(), QueryTriggerInteraction.Ignore);
            if (blocked)
                next = from + _dir * Mathf.Max(0f, rh.distance - 0.1f);

            // struck creatures along this frame's segment
            Strike(from, next);
            // the frost along this frame's reach
            var cut = _frost > 0.01f ? Cut() : null;
            if (_frost > 0.01f)
            {
                try
                {
                    // With a cut, this frame's segment is scanned and then drained. Without one,
                    // frost lands at once along the segment within 0.8 m.
                    if (cut != null) { cut.Scan(from, next); cut.Drain(); }
                    else MagiaWorldHit.HitAlong(from, next, 0.8f, _frost, _dir,
                        _caster, MagiaWorldHit.TierFor(MagiaRuneId.Laguz), _worldDone);
                }
                catch (Exception ex) { MagiaLog.Site("LaguzShove.Update#along", ex); }
            }
            // A blocked end settles the frost where the wave dies.
            if (blocked && _frost > 0.01f)
            {
                try
                {
                    // The blocked point is scanned too, and HitNear is told whether a cut exists.
                    if (cut != null) cut.Scan(rh.point, rh.point);
                    MagiaWorldHit.HitNear(rh.point, 0.8f, _frost, _dir, _caster,
                        MagiaWorldHit.TierFor(MagiaRuneId.Laguz), _worldDone,
                        cut != null, cut != null && RuneOfLaguzPlugin.CutPlantedEnabled);
                }
                catch (Exception ex) { MagiaLog.Site("LaguzShove.Update#world", ex); }
            }

            transform.position = next;
            _left -= step;

            // shrinks over the last part of the flight
            float f = _total > 0.01f ? Mathf.Clamp01(_left / (_total * 0.3f)) : 0f;
            float ws = _scale * Mathf.Lerp(0.35f, 1f, f);
            transform.localScale = new Vector3(ws, ws, ws);

            // The crescent stops at the obstacle it touched.
            if (blocked || _left <= 0.001f)
                EndFlight();
        }

        private void Strike(Vector3 from, Vector3 to)
        {
            // The collect volume runs from 0.6 m below to 0.4 m above the path, and its width
            // grows with scale.
            var list = MagiaBeam.Collect(from + Vector3.down * 0.6f, to + Vector3.up * 0.4f, HalfSpan * _scale);
            int new_ = 0;

            long caster = 0;
            // The hostility filter uses the local player's id, for mirrored waves as well.
            try { if (Player.m_localPlayer != null) caster = Player.m_localPlayer.GetPlayerID(); }
            catch (Exception ex) { MagiaLog.Site("LaguzShove.Strike#1", ex); }
            for (int i = 0; i < list.Count; i++)
            {
                var ch = list[i];
                if (ch == null) continue;
                // Each creature is struck at most once per wave.
                if (_hit.Contains(ch)) continue;
                if (!MagiaHostileFilter.IsValidEnemy(ch, caster)) continue;
                _hit.Add(ch);
                if (_frost > 0.01f) Freeze(ch);
                Repel(ch, _dir, _push);
                new_++;
            }

            if (new_ > 0 && !_said && Player.m_localPlayer != null)
            {
                _said = true;
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Lodowe cięcie.");
            }
        }

        /// <summary>
        /// The ice crescent's bite: frost on the victim, with the caster as
        /// attacker.
        /// </summary>
        private void Freeze(Character ch)
        {
            try { ch.Damage(FrostHit(_frost, ch.GetCenterPoint(), _dir, _caster)); }
            catch (Exception ex) { MagiaLog.Site("LaguzShove.Freeze#1", ex); }
        }

        internal static HitData FrostHit(float frost, Vector3 point, Vector3 dir,
            Character attacker)
        {
            var hit = new HitData();
            hit.m_damage.m_frost = frost;
            hit.m_point = point;
            hit.m_dir = dir;
            hit.m_hitType = HitData.HitType.Undefined;
            if (attacker != null) hit.SetAttacker(attacker);
            return hit;
        }

        /// <summary>
        /// Apply the slide to whatever runs a creature's body. A creature that
        /// another client owns is left to that client.
        /// </summary>
        private void Repel(Character ch, Vector3 dir, float meters)
        {
            ZNetView nview = ch.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid() && !nview.IsOwner()) return;

            LaguzRepel repel = ch.GetComponent<LaguzRepel>();
            // Reusing an existing component means a second wave re-arms the running slide instead
            // of adding another one.
            if (repel == null) repel = ch.gameObject.AddComponent<LaguzRepel>();
            repel.Arm(dir, meters, _slide);
        }

        // ---------- geometry ----------
        /// <summary>Where the wave goes. Shared so the figure and the real
        /// slash can never sweep differently.</summary>
        internal static Vector3 AimDir(Vector3 at, Vector3 end, Vector3 flat)
        {
            Vector3 d = end - at;
            // If the aim end lies within 0.5 m (squared distance 0.25), the flat heading is used
            // instead.
            return d.sqrMagnitude < 0.25f ? flat : d.normalized;
        }

        private static bool FlatAim(Player p, out Vector3 dir)
        {
            int lvl = 1;
            try { lvl = Mathf.Clamp(MagiaBookState.GetUnlock(MagiaRuneId.Laguz), 1, 4); }
            catch (Exception ex) { MagiaLog.Site("LaguzShove.FlatAim#1", ex); }
            float range = RuneOfLaguzPlugin.ShoveRangeFor(lvl);
            MagiaBeam.Aim(p, range, out var start, out var end, false);
            dir = end - start;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f) dir = p.transform.forward;
            dir.y = 0f;
            // Refuses only when neither the aim nor the player's forward has any horizontal
            // extent.
            if (dir.sqrMagnitude < 0.01f) return false;
            dir.Normalize();
            return true;
        }

        /// <summary>Everything a straight line can hit that is not a creature.</summary>
        private static int SolidMask()
        {
            int m = LayerMask.GetMask("terrain", "Default", "static_solid", "piece", "vehicle");
            // If none of these layers exists the mask is 0, and every layer is used instead.
            return m != 0 ? m : Physics.AllLayers;
        }

        private static GameObject PreviewObject()
        {
            if (s_preview != null) return s_preview;
            s_preview = new GameObject("LaguzCieciePodglad");
            Dress(s_preview.transform);
            return s_preview;
        }

        private static void Dress(Transform root)
        {
            // Both checks let Dress run again on an object that is already dressed. EndFlight
            // looks up this child name to hide the crescent.
            if (root.Find("Polksiezyc") == null)
            {
                var style = new GameObject("Polksiezyc");
                style.transform.SetParent(root, false);
                style.AddComponent<MeshFilter>().sharedMesh = LaguzIceLook.Mesh();
                var mr = style.AddComponent<MeshRenderer>();
                mr.shadowCastingMode = ShadowCastingMode.Off;
                mr.receiveShadows = false;
                // The material is null when the shader was not found.
                mr.sharedMaterial = LaguzIceLook.Material();
            }
            if (root.GetComponent<Light>() == null)
            {
                var lz = root.gameObject.AddComponent<Light>();
                lz.type = LightType.Point;
                lz.color = new Color(0.7f, 0.88f, 1f);
                lz.intensity = 0.3f;
                lz.range = 2.2f;
                lz.shadows = LightShadows.None;
            }
        }
    }
}

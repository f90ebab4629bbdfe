/*
 * Rotates a player's right upper arm and forearm after animation each frame so the forearm-to-hand
 * segment points along a smoothed aim direction, scaled by a weight that eases toward a target.
 * Static entry points create the component on demand and write its fields: the remote firing
 * window, the remote look direction, and the recoil angle and time. LateUpdate binds the bones,
 * smooths the look, steps the weight toward Target() and calls Apply. Snap does the same at once
 * at full weight. An exception in LateUpdate is logged and disables the component.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    // #957 — podniesienie ręki z narzędziem/spluwą w stronę celownika.
    //
    // Ramię i przedramię są obracane po animatorze, w tej samej klatce, tak żeby odcinek
    // przedramię→dłoń wskazywał kierunek celownika. Lokalnie kierunek bierze się z kamery
    // (Player.GetLookDir), zdalnie z ostatniego kierunku przekazanego przez LookAt.
    [DefaultExecutionOrder(20000)]
    internal sealed class Eng957AimArm : MonoBehaviour
    {
        Player _p;
        Transform _arm, _fore, _hand;
        float _w;                 // 0..1, zanika
        /// <summary>
        /// Remote players count as firing while Time.time is below this value, which NotifyRemote
        /// extends.
        /// </summary>
        float _remoteUntil;
        /// <summary>
        /// Recoil angle in degrees and the time it was set; starting _punchAt at -10 makes the
        /// elapsed time at least 10 s before any Punch.
        /// </summary>
        float _punchDeg = 0f, _punchAt = -10f;
        /// <summary>
        /// _look is the smoothed direction Apply aims at; _want is the raw direction from LookAt,
        /// read only for remote players.
        /// </summary>
        Vector3 _look, _want;

        /// <summary>
        /// Calling this again reuses the existing component and only reassigns its player.
        /// </summary>
        internal static void Ensure(Player p)
        {
            if (p == null) return;
            var a = p.GetComponent<Eng957AimArm>();
            if (a == null) a = p.gameObject.AddComponent<Eng957AimArm>();
            a._p = p;
        }

        internal static void NotifyRemote(Player p)
        {
            if (p == null || p == Player.m_localPlayer) return;
            Ensure(p);
            var a = p.GetComponent<Eng957AimArm>();
            // Okno nieco dłuższe niż interwał pakietów (co 0.16 s) — inaczej dłoń trzepałaby
            // co drugą klatkę.
            if (a != null) a._remoteUntil = Time.time + 0.16f + 0.05f;
        }

        internal static void LookAt(Player p, Vector3 dir)
        {
            // Near-zero directions are dropped because normalizing them gives no usable direction.
            if (p == null || dir.sqrMagnitude < 1e-8f) return;
            if (p == Player.m_localPlayer) return; // lokalny: bierze z kamery, GetLookDir
            Ensure(p);
            var a = p.GetComponent<Eng957AimArm>();
            if (a == null) return;
            a._want = dir.normalized;
        }

        internal static void Punch(Player p, float deg)
        {
            // Angles at or below 0.01 are ignored; otherwise Apply decays the stored angle through
            // Recoil(elapsed since _punchAt).
            if (p == null || deg <= 0.01f) return;
            Ensure(p);
            var a = p.GetComponent<Eng957AimArm>();
            if (a == null) return;
            a._punchDeg = deg; a._punchAt = Time.time;
        }

        internal static void Snap(Player p)
        {
            if (p == null) return;
            Ensure(p);
            var a = p.GetComponent<Eng957AimArm>();
            if (a == null) return;
            // Skips the ease-in: bones are bound, weight is forced to 1 and the arm is posed this
            // frame. A remote player keeps its current _look.
            a._p = p; a.Bind();
            a._w = 1f;
            // Prosto, bez wygładzania.
            if (p == Player.m_localPlayer) a.SmoothLook(a.CrosshairDir(), 0f);
            a.Apply(1f);
        }

        void Bind()
        {
            // The search repeats every frame until all three bones are found, so a missing rig
            // costs a hierarchy scan per frame.
            if (_hand != null && _fore != null && _arm != null) return;
            if (_p == null) _p = GetComponent<Player>();
            if (_p == null) return;
            Transform h = null;
            foreach (var t in _p.GetComponentsInChildren<Transform>(true))
                if (t != null && t.name == "RightHand") { h = t; break; }
            if (h == null) return;
            var fa = h.parent;
            // The chain is accepted only if the hand's parent name contains "ForeArm" and its
            // grandparent's contains "Arm", case-insensitive; otherwise nothing is assigned.
            if (fa == null || fa.name.IndexOf("ForeArm", StringComparison.OrdinalIgnoreCase) < 0) return;
            var ar = fa.parent;
            if (ar == null || ar.name.IndexOf("Arm", StringComparison.OrdinalIgnoreCase) < 0) return;
            _hand = h; _fore = fa; _arm = ar;
        }

        // Celownik to kierunek kamery (Player.GetLookDir); awaryjnie przód postaci.
        Vector3 CrosshairDir()
        {
            if (_p == null) return Vector3.forward;
            Vector3 d = Vector3.zero;
            try { d = _p.GetLookDir(); } catch (Exception ex) { MagiaLog.Site("Eng957AimArm.Look", ex); }
            // Fallbacks: character forward, then world forward, so the result is never zero.
            if (d.sqrMagnitude < 1e-6f) d = transform.forward;
            if (d.sqrMagnitude < 1e-6f) d = Vector3.forward;
            return d.normalized;
        }

        // Wygładza kierunek niezależnie od liczby klatek; dt <= 0 ustawia go od razu.
        void SmoothLook(Vector3 want, float dt)
        {
            if (want.sqrMagnitude < 1e-8f) return;
            want.Normalize();
            if (_look.sqrMagnitude < 1e-6f || dt <= 0f) { _look = want; return; }
            // The blend compounds across frames, so it does not depend on frame rate. At dt =
            // 1/60, exp(-14/60) ≈ 0.79, so about 21% of the remaining angle closes per frame.
            _look = Vector3.Slerp(_look, want, 1f - Mathf.Exp(-14f * dt));
            if (_look.sqrMagnitude < 1e-8f) _look = want; else _look.Normalize();
        }

        /// <summary>
        /// Returns 0 without a player, if the weapon kind lookup fails, if the kind does not aim,
        /// or at a crafting station. Otherwise the result comes from AimTarget(kind, firing).
        /// </summary>
        float Target()
        {
            if (_p == null) _p = GetComponent<Player>();
            if (_p == null) return 0f;
            int kind = 0;
            try { kind = MagiaEngineer946.KindOf(_p.GetCurrentWeapon()); }
            catch (Exception ex) { MagiaLog.Site("Eng957AimArm.Kind", ex); return 0f; }
            if (!MagiaEngineer957Rules.AimsArm(kind)) return 0f;
            try
            {
                if (_p.GetCurrentCraftingStation() != null)
                    return 0f;
            }
            catch (Exception ex) { MagiaLog.Site("Eng957AimArm.Station", ex); }
            bool firing;
            if (_p == Player.m_localPlayer)
            {
                // 99 s stands in for "no recent shot" if the lookup fails.
                float since = 99f;
                try { since = Time.time - MagiaEngineer946.LastShotTime956(kind); }
                catch (Exception ex) { MagiaLog.Site("Eng957AimArm.Since", ex); }
                firing = MagiaEngineer957Rules
                    .WantAim(MagiaEngineer946.AimFireHeld, since);
            }
            else firing = Time.time < _remoteUntil;
            return MagiaEngineer957Rules.AimTarget(kind, firing);
        }

        void LateUpdate()
        {
            try
            {
                Bind();
                bool atStation = false;
                try { atStation = _p != null && _p.GetCurrentCraftingStation() != null; }
                catch (Exception ex) { MagiaLog.Site("Eng957AimArm.AtStation", ex); }
                // Zeroing the weight means leaving the station eases the arm in from rest.
                if (atStation) { _w = 0f; return; }
                // Tu, nie w Update: animator pisze kości po Update.
                Vector3 look;
                if (_p == Player.m_localPlayer) look = CrosshairDir();
                else look = _want.sqrMagnitude > 1e-6f ? _want.normalized : CrosshairDir(); // bez pakietu — z osi
                SmoothLook(look, Time.deltaTime);
                _w = MagiaEngineer957Rules
                    .StepToward(_w, Target(), Time.deltaTime);
                // Near-zero weights skip Apply entirely, leaving the pure animation pose.
                if (_w > 0.001f) Apply(_w);
            }
            catch (Exception ex) { MagiaLog.Site("Eng957AimArm", ex); enabled = false; }
        }

        void Apply(float w)
        {
            if (_arm == null || _fore == null || _hand == null || _p == null) return;
            Vector3 target = _look.sqrMagnitude > 1e-6f ? _look : CrosshairDir();
            if (target.sqrMagnitude < 1e-6f) target = Vector3.forward;
            target.Normalize();

            // Ramię, potem przedramię (kość RightHand zostaje przy swojej animacji).
            Vector3 v = _hand.position - _fore.position;
            if (v.sqrMagnitude < 1e-8f) return;
            // The rotation is premultiplied, so it acts in world space. Below full weight it is
            // blended from identity, e.g. w = 0.5 gives half the correction angle.
            Quaternion q = Align(v.normalized, target);
            if (w < 0.999f) q = Quaternion.Slerp(Quaternion.identity, q, w);
            _arm.rotation = q * _arm.rotation;

            // Rotating the arm moved the forearm and hand, so the segment is measured again and
            // the forearm corrects whatever error remains.
            v = _hand.position - _fore.position;
            if (v.sqrMagnitude < 1e-8f) return;
            q = Align(v.normalized, target);
            if (w < 0.999f) q = Quaternion.Slerp(Quaternion.identity, q, w);
            _fore.rotation = q * _fore.rotation;

            // Odrzut po strzale: krótki obrót przedramienia w górę.
            float kick = MagiaEngineer956Rules.Recoil(Time.time - _punchAt);
            if (kick > 0.001f && _punchDeg > 0.01f)
            {
                // The axis is perpendicular to both the aim and world up, so the kick lifts the
                // forearm. When aiming straight up or down the cross product vanishes and world
                // right is used.
                Vector3 axis = Vector3.Cross(target, Vector3.up);
                if (axis.sqrMagnitude < 1e-6f) axis = Vector3.right;
                _fore.rotation = Quaternion.AngleAxis(_punchDeg * kick, axis.normalized) * _fore.rotation;
            }
        }

        static Quaternion Align(Vector3 from, Vector3 to)
        {
            Vector3 up = Vector3.up;
            // Builds the rotation taking from onto to through two LookRotations with a shared up.
            // Up is swapped when either vector is within |dot| > 0.95 of it, because LookRotation
            // degenerates when forward and up are nearly parallel.
            if (Mathf.Abs(Vector3.Dot(from, up)) > 0.95f) up = Vector3.forward;
            if (Mathf.Abs(Vector3.Dot(to, up)) > 0.95f) up = Vector3.right;
            return Quaternion.LookRotation(to, up) * Quaternion.Inverse(Quaternion.LookRotation(from, up));
        }
    }
}

/*
 * Moves a grabbed body or creature by telekinesis. Grab claims network ownership, turns gravity
 * off and stops collisions with the caster. While held, FixedUpdate steers velocity so Visual
 * follows Target, which the caller updates each step. Drop or Throw releases the body, restores
 * gravity and starts a timer. After a throw, collisions deal damage once per character. When the
 * timer runs out, Finish hands the ZDO back to the previous owner and removes the component.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using MagiaRuniczna;
using UnityEngine;
using Object = UnityEngine.Object;
namespace RuneOfUruz
{
    // Uchwyt telekinezy: trzymane ciało podąża za celem, po rzucie zadaje
    // obrażenia przy zderzeniu, na koniec oddaje własność poprzedniemu właścicielowi.
    internal sealed class UruzTkHeld : MonoBehaviour
    {
        /// <summary>
        /// Velocity is derived from how far this moves between physics steps.
        /// </summary>
        internal Vector3 Target;

        private Rigidbody _rb;
        private Character _ch;
        private ZNetView _nv;
        /// <summary>
        /// ZDO owner at grab time, handed back in Finish unless it is 0 or this session.
        /// </summary>
        private long _prevOwner;
        /// <summary>
        /// useGravity before the grab, restored on every release path and in OnDestroy.
        /// </summary>
        private bool _held, _gravity;
        private Vector3 _prevTarget;
        private bool _hasPrevTarget;

        // Trzymane ciało nie zderza się z rzucającym.
        private void IgnoreCaster(bool on)
        {
            // Sets ignore on every pair of collider on the body and collider on the caster,
            // including inactive ones.
            if (_by == null || _rb == null) { return; }
            try
            {
                Collider[] a = _rb.GetComponentsInChildren<Collider>(true);
                Collider[] b = _by.GetComponentsInChildren<Collider>(true);
                for (int i = 0; i < a.Length; i++)
                    for (int j = 0; j < b.Length; j++)
                        if (a[i] != null && b[j] != null)
                            Physics.IgnoreCollision(a[i], b[j], on);
            }
            catch (Exception e) { MagiaLog.Site("UruzTkHeld.IgnoreCaster", e); }
        }
        /// <summary>
        /// _until is the time when Finish runs after release. _dmg is the impact damage, and 0
        /// disables hits. _staggerAt is the time of the next re-stagger.
        /// </summary>
        private float _until, _dmg, _staggerAt;
        private Player _by;
        /// <summary>
        /// Characters already hurt during this throw; it is cleared on each Throw.
        /// </summary>
        private readonly HashSet<Character> _hit = new HashSet<Character>();
        internal bool Alive
        {
            get
            {
                // The this == null check uses Unity's overloaded comparison, so it catches a
                // destroyed component.
                if (this == null || !isActiveAndEnabled) { return false; }
                if (_nv == null || !_nv.IsValid()) { return false; }
                if (_ch != null && _ch.IsDead()) { return false; }
                // An item-drop handle also dies once no active ItemDrop remains on the object or
                // its parent.
                if (_itemDrop)
                {
                    ItemDrop d = GetComponent<ItemDrop>() ?? GetComponentInParent<ItemDrop>();
                    if (d == null || !d.isActiveAndEnabled) { return false; }
                }
                return true;
            }
        }
        internal float Mass { get { return _rb != null ? _rb.mass : 10f; } }
        internal Vector3 Center { get { return _rb != null ? _rb.worldCenterOfMass : transform.position; } }
        internal Vector3 Visual
        {
            get
            {
                if (_ch != null) { try { return _ch.GetCenterPoint(); } catch (Exception e) { MagiaLog.Site("UruzTkHeld.Visual", e); } }
                return Center;
            }
        }

        private static MethodInfo s_stagger817;

        /// <summary>
        /// Returns false without a Rigidbody or a valid ZNetView, before any physics change. Target
        /// starts at Visual, so the first held step has zero offset.
        /// </summary>
        internal bool Grab(Player by, bool creature)
        {
            _by = by;
            _ch = creature ? GetComponent<Character>() : null;
            _itemDrop = !creature && (GetComponent<ItemDrop>() != null || GetComponentInParent<ItemDrop>() != null);
            _rb = GetComponent<Rigidbody>() ?? GetComponentInChildren<Rigidbody>();
            _nv = GetComponentInParent<ZNetView>();
            if (_rb == null || _nv == null || !_nv.IsValid()) { return false; }

            ZDO zdo = _nv.GetZDO();
            _prevOwner = zdo != null ? zdo.GetOwner() : 0;
            if (!_nv.IsOwner()) { _nv.ClaimOwnership(); }
            if (_rb.isKinematic) { _rb.isKinematic = false; }
            _gravity = _rb.useGravity;
            _rb.useGravity = false;
            _rb.interpolation = RigidbodyInterpolation.Interpolate;
            _held = true;
            _until = 0f;
            _dmg = 0f;
            Target = Visual;
            IgnoreCaster(true);
            // A creature is staggered at once and then again every 2 s while held.
            if (_ch != null) { Stagger(Vector3.up); }
            return true;
        }

        /// <summary>
        /// Character.Stagger(Vector3) is resolved once by reflection. If it is missing, a
        /// zero-damage hit with stagger multiplier 10, attributed to the caster, is used instead.
        /// </summary>
        private void Stagger(Vector3 dir)
        {
            _staggerAt = Time.time + 2f;
            try
            {
                if (s_stagger817 == null)
                    s_stagger817 = AccessTools.Method(typeof(Character), "Stagger", new Type[] { typeof(Vector3) });
                if (s_stagger817 != null)
                {
                    s_stagger817.Invoke(_ch, new object[] { dir });
                    return;
                }
                HitData h = new HitData();
                h.m_damage.m_blunt = 0f;
                h.m_staggerMultiplier = 10f;
                h.m_pushForce = 0f;
                h.m_dir = dir;
                h.m_point = Center;
                h.m_hitType = HitData.HitType.PlayerHit;
                h.SetAttacker(_by);
                 _ch.Damage(h);
            }
            catch (Exception e) { MagiaLog.Site("UruzTkHeld.Stagger", e); }
        }

        // Prędkość utrzymania: prędkość celu plus delta*10 (poniżej 2 cm bez
        // delty), ograniczona do 30 m/s.
        private static Vector3 HoldVel816(Vector3 delta, Vector3 targetVel)
        {
            float dist = delta.magnitude;
            Vector3 v = targetVel + (dist < 0.02f ? Vector3.zero : delta * 10f);
            float m = v.magnitude;
            return m <= 30f ? v : v * (30f / m);
        }

        private void FixedUpdate()
        {
            // Without a body there is nothing to steer, so the component removes itself.
            if (_rb == null) { UnityEngine.Object.Destroy(this); return; }
            if (_held)
            {
                // Ownership is reclaimed on every held step if it has passed elsewhere.
                if (_nv != null && _nv.IsValid() && !_nv.IsOwner()) { _nv.ClaimOwnership(); }
                float dt = Mathf.Max(0.0001f, Time.fixedDeltaTime);
                // Finite difference; for example, 0.1 m over a 0.02 s step is 5 m/s. The first
                // step uses zero.
                Vector3 targetVel = _hasPrevTarget ? ((Target - _prevTarget) / dt) : Vector3.zero;
                _prevTarget = Target;
                _hasPrevTarget = true;
                // 3600 is 60², so the target velocity is capped at 60 m/s.
                if (targetVel.sqrMagnitude > 3600f)
                {
                    targetVel = targetVel.normalized * 60f;
                }
                Vector3 wantVel = HoldVel816(Target - Visual, targetVel);
                // With a 0.02 s step the blend is 0.4, so the velocity moves 40% toward wantVel
                // each step.
                float blend = Mathf.Clamp01(dt * 20f);
                _rb.linearVelocity = Vector3.Lerp(_rb.linearVelocity, wantVel, blend);
                _rb.angularVelocity *= 0.75f;
                if (_ch != null && Time.time >= _staggerAt) { Stagger(Vector3.up); }
                return;
            }
            // Reached only after release; Finish runs once the timer from Drop or Throw expires.
            if (Time.time >= _until) { Finish(); }
        }

        /// <summary>
        /// A gentle release: no damage is armed, velocity is cut to 30%, and Finish follows 1.5 s
        /// later.
        /// </summary>
        internal void Drop()
        {
            _held = false;
            IgnoreCaster(false);
            if (_rb != null) { _rb.useGravity = _gravity; _rb.linearVelocity *= 0.3f; }
            _dmg = 0f;
            _until = Time.time + 1.5f;
        }

        /// <summary>
        /// Sets the throw velocity. A held creature first takes a 1-blunt hit with push 120 along
        /// the throw. Damage is then armed for a 3 s window, and the hit set and self-hit flag are
        /// reset.
        /// </summary>
        internal void Throw(Player by, Vector3 vel, float dmg)
        {
            _held = false;
            _by = by;
            IgnoreCaster(false);
            if (_rb != null) { _rb.useGravity = _gravity; _rb.linearVelocity = vel; }
            if (_ch != null)
            {
                try
                {
                    HitData h = new HitData();
                    h.m_damage.m_blunt = 1f;
                    h.m_pushForce = 120f;
                    h.m_staggerMultiplier = 10f;
                    h.m_dir = vel.normalized;
                    h.m_point = Center;
                    h.m_hitType = HitData.HitType.PlayerHit;
                    h.SetAttacker(by);
                     _ch.Damage(h);
                }
                catch (Exception e) { MagiaLog.Site("UruzTkHeld.Throw", e); }
            }
            _dmg = dmg;
            _until = Time.time + 3f;
            _hit.Clear();
            _selfHit = false;
        }

        private bool _selfHit;
        private bool _itemDrop;

        private void OnCollisionEnter(Collision c)
        {
            // Impacts are ignored while held, when unarmed, or when the relative speed is below 4
            // m/s.
            if (_held || _dmg <= 0f || c == null || c.relativeVelocity.magnitude < 4f) { return; }
            try
            {
                Character who = c.collider != null ? c.collider.GetComponentInParent<Character>() : null;
                Vector3 dir = _rb != null && _rb.linearVelocity.sqrMagnitude > 0.01f
                    ? _rb.linearVelocity.normalized : transform.forward;
                // Skips the thrown creature, the caster and the dead. _hit.Add limits each
                // character to one check per throw, and with a known caster only its enemies are
                // hurt.
                if (who != null && who != _ch && who != _by && !who.IsDead() && _hit.Add(who)
                    && (_by == null || BaseAI.IsEnemy(_by, who)))
                {
                    Hurt(who, dir, _dmg);
                }
                // The thrown creature takes half damage once per throw, on its first impact that
                // qualifies.
                if (_ch != null && !_selfHit)
                {
                    _selfHit = true;
                    Hurt(_ch, dir, _dmg * 0.5f);
                }
            }
            catch (Exception e) { MagiaLog.Site("UruzTkHeld.Impact", e); }
        }

        /// <summary>
        /// Blunt damage with push 30 and stagger multiplier 2, credited to the caster when known.
        /// Each call increments RuneCaster.TkImpacts.
        /// </summary>
        private void Hurt(Character who, Vector3 dir, float dmg)
        {
            HitData h = new HitData();
            h.m_damage.m_blunt = dmg;
            h.m_pushForce = 30f;
            h.m_staggerMultiplier = 2f;
            h.m_dir = dir;
            h.m_point = who.GetCenterPoint();
            h.m_hitType = HitData.HitType.PlayerHit;
            if (_by != null) { h.SetAttacker(_by); }
            who.Damage(h);
            RuneCaster.TkImpacts++;
        }

        private void Finish()
        {
            try
            {
                if (_rb != null) { _rb.useGravity = _gravity; }
                ZDO zdo = _nv != null && _nv.IsValid() ? _nv.GetZDO() : null;
                // Ownership is handed back only if this client owns the ZDO and the previous owner
                // is set and is another session.
                if (zdo != null && _nv.IsOwner() && _prevOwner != 0 && ZDOMan.GetSessionID() != _prevOwner)
                {
                    zdo.SetOwner(_prevOwner);
                }
            }
            catch (Exception e) { MagiaLog.Site("UruzTkHeld.Finish", e); }
            // Outside the try block, so the component is removed even when the handover throws.
            UnityEngine.Object.Destroy(this);
        }

        private void OnDestroy()
        {
            IgnoreCaster(false);
            // Release paths already restore gravity, so it is restored here only if the component
            // is destroyed while still held.
            if (_held && _rb != null) { _rb.useGravity = _gravity; }
        }
    }
}

/*
 * Fires and flies one engineer projectile without a rigidbody: Init takes a slot from
 * MagiaEngineer946.AdmitBolt and builds the visuals, then each Update sphere-casts along the path
 * and moves the bolt. On the nearest allowed hit it calls Impact and Die; otherwise it flies until
 * its range is used up. Impact chooses between a single target and an area burst, then passes
 * world damage to HitWorld. Die and OnDestroy both use the _live flag, so an admitted bolt calls
 * ReleaseBolt once. A Harmony postfix on Humanoid.EquipItem changes the hold data of kind-6 items
 * when they are equipped and refreshes the animation state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MagiaRuniczna
{
    internal sealed class Eng946Bolt : MonoBehaviour
    {
        /// <summary>
        /// Shooter. It is never hit by its own bolt, and HitWorld skips world damage when it is
        /// null.
        /// </summary>
        private Player _atk;
        /// <summary>
        /// Selects the colours, trail or line style, cast radius, range, area burst and damage
        /// channels. Kind 2 is the only area-burst kind.
        /// </summary>
        private int _kind;
        private Vector3 _dir;
        private float _speed;
        private float _pierce, _frost, _blunt, _fire, _radius;
        /// <summary>
        /// Distance left to fly, in world units. Each frame subtracts speed times delta time. At
        /// speed 40 and 0.02 s per frame that is 0.8 per frame, so 55 units last about 69 frames.
        /// </summary>
        private float _left;
        /// <summary>
        /// True only while this bolt holds an admitted slot. Clearing it before ReleaseBolt stops
        /// Die and OnDestroy from both releasing.
        /// </summary>
        private bool _live;

        internal void Init(Player atk, int kind, Vector3 dir, float speed,
            float pierce, float frost, float blunt, float radius,
            float fire = 0f)
        {
            // A direction shorter than 0.01 units cannot be normalized reliably, so it falls back
            // to world forward.
            _atk = atk; _kind = kind; _dir = dir.sqrMagnitude > 0.0001f
                ? dir.normalized : Vector3.forward;
            _speed = speed; _pierce = pierce; _frost = frost; _blunt = blunt;
            _fire = fire; _radius = radius;
            _left = kind == 2 ? 40f : 55f;
            // If admission is refused, the bolt destroys itself before any renderer is added.
            // _live stays false, so OnDestroy releases nothing.
            _live = MagiaEngineer946.AdmitBolt();
            if (!_live)
            {
                Object.Destroy(gameObject);
                return;
            }
            Color col, tail;
            if (kind == 2)
            {
                col = new Color(0.75f, 0.92f, 1f, 1f);
                tail = new Color(0.4f, 0.7f, 1f, 0.7f);
            }
            else if (kind == 4)
            {
                col = new Color(1f, 0.9f, 0.5f, 1f);
                tail = new Color(1f, 0.82f, 0.3f, 1f);
            }
            else
            {
                col = new Color(1f, 0.62f, 0.12f, 1f);
                tail = new Color(1f, 0.38f, 0.04f, 1f);
            }
            // Tries unlit particle shaders in order, then Sprites/Default. If all three are
            // missing, the renderer keeps its default material.
            Shader unlit = Shader.Find("Particles/Standard Unlit");
            if (unlit == null) unlit = Shader.Find(
                "Legacy Shaders/Particles/Additive");
            if (unlit == null) unlit = Shader.Find("Sprites/Default");
            // Kind 2 draws a two-point line, which Update reaches each frame from the previous
            // position to the new one. Other kinds leave a time-based trail.
            if (kind == 2)
            {
                LineRenderer lr = gameObject.AddComponent<LineRenderer>();
                lr.positionCount = 2;
                lr.useWorldSpace = true;
                lr.numCapVertices = 4;
                lr.startColor = col; lr.endColor = tail;
                lr.startWidth = 0.12f; lr.endWidth = 0.01f;
                if (unlit != null) lr.material = new Material(unlit);
            }
            else
            {
                TrailRenderer tr = gameObject.AddComponent<TrailRenderer>();
                tr.time = kind == 4 ? 0.22f : 0.42f;
                tr.startWidth = kind == 4 ? 0.11f : 0.24f;
                tr.endWidth = kind == 4 ? 0.028f : 0.06f;
                tr.minVertexDistance = 0.04f;
                // The trail must not destroy the object itself, because Die owns destruction and
                // the slot release.
                tr.autodestruct = false;
                tr.numCapVertices = 4;
                tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                if (unlit != null) tr.material = new Material(unlit);
                Gradient gr = new Gradient();
                // Alpha fades from 1 at the head to 0 at the tail, while the colour blends from
                // the core colour to the tail colour.
                gr.SetKeys(
                    new[] { new GradientColorKey(col, 0f), new GradientColorKey(tail, 1f) },
                    new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
                tr.colorGradient = gr;
            }

            Light lt = gameObject.AddComponent<Light>();
            lt.color = col;
            lt.intensity = kind == 4 ? 2.2f : (kind == 2 ? 1.6f : 5.5f);
            lt.range = kind == 4 ? 4f : (kind == 2 ? 4f : 6.5f);
            AttachBoltBody(kind, col);
        }

        private void AttachBoltBody(int kind, Color core)
        {
            // A generated mesh body is preferred. The primitive shapes below are built only when
            // ProjectileBody956 returns false.
            if (MagiaEngineer946.ProjectileBody956(
                transform, kind)) return;
            try
            {
                GameObject shell = GameObject.CreatePrimitive(
                    PrimitiveType.Cylinder);
                shell.name = "MR946_Pocisk";
                // Colliders are removed so the visual primitives don't turn up in the bolt's own
                // sphere casts, which include the Default layer.
                Destroy(shell.GetComponent<Collider>());
                shell.transform.SetParent(transform, false);
                // A 90° turn about X lays the cylinder's long Y axis along the bolt's local
                // forward.
                shell.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                if (kind == 2)
                {
                    shell.transform.localScale = new Vector3(
                        0.07f, 0.11f, 0.07f);
                    GameObject crystal = GameObject.CreatePrimitive(
                        PrimitiveType.Sphere);
                    Destroy(crystal.GetComponent<Collider>());
                    crystal.transform.SetParent(transform, false);
                    crystal.transform.localPosition = new Vector3(
                        0f, 0f, 0.12f);
                    crystal.transform.localScale = new Vector3(
                        0.09f, 0.09f, 0.16f);
                    Shade(crystal, new Color(0.7f, 0.9f, 1f));
                }
                else if (kind == 4)
                {
                    // This works out to about (0.0495, 0.1925, 0.0495), a slimmer shell than the
                    // default kind's (0.0726, 0.33, 0.0726).
                    shell.transform.localScale = new Vector3(
                        0.018f, 0.07f, 0.018f) * 2.75f;
                }
                else
                {
                    shell.transform.localScale = new Vector3(
                        0.022f, 0.1f, 0.022f) * 3.3f;
                }
                Shade(shell, core);
            }
            catch (Exception e) { MagiaLog.Site("Engineer946.BoltBody", e); }
        }

        private static void Shade(GameObject go, Color c)
        {
            Renderer r = go.GetComponent<Renderer>();
            if (r == null) return;
            Shader shader = Shader.Find("Legacy Shaders/VertexLit");
            if (shader == null) shader = Shader.Find("Sprites/Default");
            if (shader == null) return;
            // Each call creates its own material. Emission is tinted to 60% of the colour only
            // when the shader has that property.
            Material m = new Material(shader);
            m.SetColor("_Color", c);
            if (m.HasProperty("_Emission"))
                m.SetColor("_Emission", c * 0.6f);
            r.sharedMaterial = m;
        }

        private static bool OwnShieldHit(Collider col)
        {
            if (col == null) return false;
            // Walks up from the collider through every parent. A case-insensitive name match
            // anywhere in the chain makes the bolt pass through.
            for (Transform t = col.transform; t != null; t = t.parent)
            {
                string n = t.name;
                if (n.IndexOf("MR_Eng946Wall",
                    StringComparison.OrdinalIgnoreCase) >= 0) return true;
                if (n.IndexOf("MR957_Roj", StringComparison.OrdinalIgnoreCase)
                    >= 0) return true;
            }
            return false;
        }

        private void Update()
        {
            if (!_live) return;
            float dt = Time.deltaTime;
            float adv = _speed * dt;
            Vector3 from = transform.position;
            Vector3 to = from + _dir * adv;
            _left -= adv;
            // Layers that can stop the bolt: characters, hitboxes, built pieces, static geometry
            // and terrain.
            int mask = LayerMask.GetMask("character", "character_net",
                "character_ghost", "Default", "Default_small", "piece",
                "piece_nonsolid", "static_solid", "terrain", "hitbox");
            // Sphere radius of the path test: 0.18 for kind 2, 0.12 for kind 1, 0.09 otherwise.
            float bolt = _kind == 2 ? 0.18f : (_kind == 1 ? 0.12f : 0.09f);
            // The extra 0.05 past this frame's travel catches surfaces the bolt would touch right
            // after moving.
            RaycastHit[] hits = Physics.SphereCastAll(
                from, bolt, _dir, adv + 0.05f, mask);
            float best = float.MaxValue;
            RaycastHit bh = default(RaycastHit);
            Character bc = null;
            if (hits != null)
            {
                for (int i = 0; i < hits.Length; i++)
                {
                    RaycastHit h = hits[i];
                    if (h.collider == null) continue;
                    if (OwnShieldHit(h.collider)) continue;
                    Character ch = h.collider.GetComponentInParent<Character>();
                    // The shooter is skipped both as the hit Character and through its Character
                    // component. Characters that MayHarm rejects are skipped too, so the bolt
                    // flies through them.
                    if (ch != null && _atk != null
                        && (ch == _atk || ch == _atk.GetComponent<Character>()))
                    {
                        continue;
                    }
                    if (ch != null
                        && !MagiaEngineer946.MayHarm(ch, _atk)) continue;
                    // SphereCastAll returns hits in no fixed order, so the smallest distance is
                    // kept by hand.
                    if (h.distance < best) { best = h.distance; bh = h;
                        bc = ch; }
                }
            }
            LineRenderer lr = GetComponent<LineRenderer>();
            if (best < float.MaxValue)
            {
                Vector3 p = bh.point;
                if (lr != null)
                {
                    lr.SetPosition(0, from);
                    lr.SetPosition(1, p);
                }
                Impact(p, bc);
                Die();
                return;
            }
            transform.position = to;
            if (lr != null)
            {
                lr.SetPosition(0, from);
                lr.SetPosition(1, to);
            }
            // When range runs out, kind 2 still bursts at its last position. Other kinds just
            // vanish.
            if (_left <= 0f)
            {
                if (_kind == 2)
                {
                    Impact(to, null);
                }
                Die();
            }
        }

        private void Impact(Vector3 at, Character direct)
        {
            try
            {
                // Sound runs in its own try block, so a failure there is logged and damage still
                // happens.
                Eng957Feel.PlayImpact(_kind, at, true);
            }
            catch (Exception snd) { MagiaLog.Site(
                "Engineer946.ImpactSfx", snd); }
            if (_kind == 1) MagiaEngineer946.FireSpark(at);
            if (_kind == 2)
            {
                Collider[] cs = Physics.OverlapSphere(at, _radius,
                    LayerMask.GetMask("character", "character_net",
                        "character_ghost"));
                int count = 0;
                HashSet<int> done = new HashSet<int>();
                // The directly hit character takes full damage and counts toward the cap of 8
                // targets. Adding it to the set first keeps the overlap loop from damaging it
                // twice.
                if (direct != null)
                {
                    ApplyTarget(direct, at, 1f);
                    done.Add(direct.GetInstanceID());
                    count++;
                }
                if (cs != null)
                {
                    for (int i = 0; i < cs.Length && count < 8; i++)
                    {
                        Character ch = cs[i] == null ? null : cs[i]
                            .GetComponentInParent<Character>();
                        if (ch == null || ch.IsDead()) continue;
                        // Like the flight cast, this skips the attacker and any character that
                        // MayHarm rejects.
                        if (_atk != null && ch == _atk) continue;
                        if (!MagiaEngineer946.MayHarm(ch, _atk)) continue;
                        // HashSet.Add returns false for a second collider of the same character,
                        // so each character is damaged once.
                        if (!done.Add(ch.GetInstanceID())) continue;
                        float dist = Vector3.Distance(
                            at, ch.GetCenterPoint());
                        // Burst targets get a factor scaled by their distance from the centre over
                        // the radius. A factor of zero or less skips that target and leaves the
                        // count unchanged.
                        float damage = MagiaEngineer946Rules.EdgeDamage(
                            1f, dist, _radius);
                        if (damage <= 0f) continue;
                        ApplyTarget(ch, at, damage);
                        count++;
                    }
                }
            }
            else if (direct != null)
            {
                ApplyTarget(direct, at, 1f);
            }
            HitWorld(at);
        }

        private void HitWorld(Vector3 at)
        {
            float chop = MagiaEngineer957Rules.ChopOf(_kind);
            // No world damage without a chop value or a shooter. The radius is 0.4, widened to the
            // burst radius for kind 2.
            if (chop <= 0f || _atk == null) return;
            float radius = _kind == 2 ? Mathf.Max(_radius, 0.4f) : 0.4f;
            // Reads the global hit counter before and after HitNear. A note is written only when
            // the count rose, giving how many hits this impact added.
            int n = 0;
            try { n = MagiaWorldHit.Hits; }
            catch (Exception hitE) { MagiaLog.Site("Engineer946.WorldHitsBefore", hitE); }
            try { MagiaWorldHit.HitNear(at, radius, chop, _dir, _atk, 2); }
            catch (Exception e) { MagiaLog.Site("Engineer946.WorldHit", e); }
            try
            {
                int now = MagiaWorldHit.Hits;
                if (now > n)
                {
                    MagiaEngineer946.TestLastWorldNote = "świat trafiony, chop "
                        + chop.ToString("0") + ", trafień +" + (now - n)
                        + " (łącznie " + now + ")";
                }
            }
            catch (Exception hitE) { MagiaLog.Site("Engineer946.WorldHitsAfter", hitE); }
        }

        private void ApplyTarget(Character ch, Vector3 at, float k)
        {
            if (ch == null) return;
            // Knockback points from the impact point to the target's centre. Closer than 0.01
            // units, it falls back to the flight direction.
            Vector3 impact = ch.GetCenterPoint() - at;
            if (impact.sqrMagnitude < 0.0001f) impact = _dir;
            // Every damage channel is scaled by the same factor k. Fire applies only for kind 1,
            // and kind 2 also applies frost.
            MagiaEngineer946.Hit(ch, _atk, _pierce * k, _frost * k, _blunt * k, 0f,
                _kind == 1 ? _fire * k : 0f, impact,
                _kind == 2 ? 15f : 20f);
            if (_kind == 2) MagiaEngineer946.ApplyFrost(ch, _atk);
        }

        private void Die()
        {
            if (_live)
            {
                _live = false;
                MagiaEngineer946.ReleaseBolt();
            }
            Object.Destroy(gameObject);
        }

        /// <summary>
        /// Covers destruction by anything other than Die, such as a scene unload, so the admitted
        /// slot is still returned.
        /// </summary>
        private void OnDestroy()
        {
            if (!_live) return;
            _live = false;
            MagiaEngineer946.ReleaseBolt();
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Humanoid), "EquipItem")]
    internal static class Eng958MlotHoldPatches
    {
        /// <summary>
        /// Runs after EquipItem and acts only when equipping succeeded on an item of kind 6.
        /// </summary>
        private static void Postfix(Humanoid __instance,
            ItemDrop.ItemData item, bool __result)
        {
            if (!__result || item == null || __instance == null) return;
            if (MagiaEngineer946.KindOf(item) != 6) return;
            try
            {
                if (item.m_shared != null)
                {
                    // The hold is copied onto the item's shared data and onto the drop prefab's
                    // shared data. A copy made from the prefab later then carries the same values.
                    MagiaEngineer946.CopySledgeHold958(item.m_shared);
                }
                ItemDrop drop = item.m_dropPrefab != null
                    ? item.m_dropPrefab.GetComponent<ItemDrop>() : null;
                if (drop != null && drop.m_itemData != null
                    && drop.m_itemData.m_shared != null)
                {
                    MagiaEngineer946.CopySledgeHold958(drop.m_itemData.m_shared);
                }
                // Adds the animation helper only once per humanoid.
                if (__instance.GetComponent<Eng959AnimForce>() == null)
                {
                    __instance.gameObject.AddComponent<Eng959AnimForce>();
                }
                // SetupAnimationState is private, so it is called by reflection to apply the
                // changed animation data at once. If the method can't be found, this step is
                // skipped.
                MethodInfo setup = HarmonyLib.AccessTools.Method(typeof(Humanoid),
                    "SetupAnimationState");
                if (setup != null) setup.Invoke(__instance, null);
                ItemDrop.ItemData.SharedData sh = item.m_shared;
                MagiaRunicznaPlugin.Log?.LogInfo(
                    "0.40.958: Młot EquipItem typ="
                    + (sh != null ? sh.m_itemType.ToString() : "?")
                    + " anim=" + (sh != null ? sh.m_animationState.ToString()
                    : "?") + " atk="
                    + (sh != null && sh.m_attack != null
                    ? sh.m_attack.m_attackAnimation : "?"));
            }
            catch (Exception e)
            {
                MagiaLog.Site("Engineer958.EquipMlot", e);
            }
        }
    }
}

/*
 * Keeps a per-target immunity table and applies three kinds of hit on a Thurisaz volley: damage, a
 * hold status effect and a knockback. Register must run first, because it creates the hold, bleed
 * and slow status effects and adds them to Jotunn's ItemManager, and TryApplyStop finds the hold
 * on a target only by its name hash. Each Try method returns false early unless the target is a
 * live, valid enemy of the caster. Amounts come from level, charge and MassFactor, and the hold
 * and knock methods report an eitr cost through an out parameter. Exceptions are logged through
 * MagiaLog.Site and turn into a false return. ImpulseFlash and ImpactFlash add visual feedback: a
 * one-shot particle burst with a point light, optional glyph quads driven by
 * ThurisazLooseGlyphAnim, and a cast sound.
 */
using System;
using System.Collections.Generic;
using MagiaRuniczna;
using MagiaRuniczna.Core;
using UnityEngine;

namespace RuneOfThurisaz
{
    /// <summary>
    /// Hit effects of the Thurisaz volley: damage through HitData, a hold status effect, and a knockback
    /// via ApplyPushback. Eitr costs are reported after an effect lands, scaled by the target's weight factor.
    /// </summary>
    public static class ThurisazEffects
    {
        /// <summary>
        /// Hash of the same name given to the hold effect in Register; TryApplyStop uses it to look
        /// the effect up on a target's SEMan.
        /// </summary>
        private static readonly int s_holdHash =
            StringExtensionMethods.GetStableHashCode("SE_RuneOfThurisazHold");

        // ---- immunity: per target, until a given time ----
        private static readonly Dictionary<int, float> s_immuneUntil = new Dictionary<int, float>(64);

        /// <summary>
        /// A null character counts as immune, so callers skip it. Expired entries are removed only
        /// when queried here, so the table holds stale IDs until they are next looked up.
        /// </summary>
        public static bool IsImmune(Character ch)
        {
            if (ch == null) return true;
            int id = ch.GetInstanceID();
            if (!s_immuneUntil.TryGetValue(id, out float until)) return false;
            if (Time.time >= until)
            {
                s_immuneUntil.Remove(id);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Overwrites any earlier expiry, even a later one. There is a 0.1 s floor, so
        /// MarkImmune(ch, 0) still gives 0.1 s of immunity.
        /// </summary>
        public static void MarkImmune(Character ch, float seconds)
        {
            if (ch == null) return;
            s_immuneUntil[ch.GetInstanceID()] = Time.time + Mathf.Max(0.1f, seconds);
        }

        public static void ClearImmune(Character ch)
        {
            if (ch == null) return;
            s_immuneUntil.Remove(ch.GetInstanceID());
        }

        /// <summary>
        /// The hold and slow effects are hidden and the bleed effect is shown. Their lifetimes are
        /// 2, 8 and 3 seconds.
        /// </summary>
        public static void Register()
        {
            var hold = ScriptableObject.CreateInstance<SE_ThurisazHold>();
            hold.name = "SE_RuneOfThurisazHold";
            hold.m_name = "$se_runeofthurisaz_hold";
            hold.m_tooltip = "$se_runeofthurisaz_hold_tooltip";
            hold.m_ttl = 2f;
            hold.m_icon = null;
            hold.Configure(1f);
            hold.m_hidden = true;
            Jotunn.Managers.ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(hold, fixReference: false));

            var bleed = ScriptableObject.CreateInstance<SE_ThurisazBleed>();
            bleed.name = "SE_RuneOfThurisazBleed";
            bleed.m_name = "$se_runeofthurisaz_bleed";
            bleed.m_tooltip = "$se_runeofthurisaz_bleed_tooltip";
            bleed.m_ttl = 8f;
            bleed.m_icon = null;
            bleed.m_hidden = false;
            Jotunn.Managers.ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(bleed, fixReference: false));

            var snare = ScriptableObject.CreateInstance<SE_ThurisazSlow>();
            snare.name = "SE_RuneOfThurisazSlow";
            snare.m_name = "$se_runeofthurisaz_slow";
            snare.m_tooltip = "$se_runeofthurisaz_slow_tooltip";
            snare.m_ttl = 3f;
            snare.m_icon = null;
            snare.m_hidden = true;
            snare.Configure(0.4f);
            Jotunn.Managers.ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(snare, fixReference: false));
        }


        /// <summary>Weight factor: sqrt(max(1, mass)/10) clamped to [0.6, 3.5]; 2 when there is no target.</summary>
        public static float MassFactor(Character ch)
        {
            // Worked numbers: mass 40 gives sqrt(4) = 2; mass 250 gives sqrt(25) = 5, clamped to
            // 3.5; mass 1 gives about 0.32, raised to 0.6. If GetMass throws, mass stays 10 and
            // the factor is 1.
            if (ch == null) return 2f;
            float mass = 10f;
            try { mass = Mathf.Max(1f, ch.GetMass()); }
            catch (Exception ex)
            {
                MagiaLog.Site("ThurisazEffects.MassFactor#1", ex);
            }
            return Mathf.Clamp(Mathf.Sqrt(mass / 10f), 0.6f, 3.5f);
        }

        /// <summary>Per-shot damage for this level, charge and target: the volley total from the target's
        /// max HP, boss flag and weight factor, scaled by the charge.</summary>
        public static float DamageFor(int level, float chargeStrength, Character ch)
        {
            // The weight factor is softened by the 0.35 power before it reaches VolleyTotal. For
            // example, the 3.5 cap becomes about 1.55.
            float chargeMul = RuneOfThurisazPlugin.VolleyDamageScale(chargeStrength);
            return RuneOfThurisazPlugin.VolleyTotal(level, MrEffects.MaxHp(ch), MrEffects.Boss(ch),
                Mathf.Pow(MassFactor(ch), 0.35f)) * chargeMul;
        }

        /// <summary>Deals pierce/slash damage to a valid enemy through Character.Damage with the mage as attacker.</summary>
        public static bool TryApplyDamage(Character ch, Player mage, int level,
            float chargeStrength, Vector3 hitDir, float damageMul = 1.0f)
        {
            if (ch == null || ch.IsDead() || mage == null) return false;
            long ownerPid = mage.GetPlayerID();
            if (!MagiaHostileFilter.IsValidEnemy(ch, ownerPid)) return false;

            // damageMul is clamped to [0.05, 1] and the result has a 0.5 floor. For example,
            // DamageFor 20 with damageMul 0.5 gives 10, split below into 6.2 pierce and 3.8 slash.
            float baseDamage = Mathf.Max(0.5f, DamageFor(level, chargeStrength, ch)
                * Mathf.Clamp(damageMul, 0.05f, 1f));
            try
            {
                HitData hit = new HitData();
                hit.m_damage.m_pierce = baseDamage * 0.62f;
                hit.m_damage.m_slash = baseDamage * 0.38f;
                hit.m_point = ch.GetCenterPoint();
                // Only the horizontal part of the hit direction is kept. A near-vertical or zero
                // direction falls back to the mage's facing.
                Vector3 dir = hitDir;
                dir.y = 0;
                if (dir.sqrMagnitude < 0.01f) dir = mage.transform.forward;
                hit.m_dir = dir.normalized;
                hit.m_pushForce = 0f;             // knock is the separate ApplyPushback step
                // Stagger rises linearly from 0.35 at no charge to 0.85 at full charge.
                hit.m_staggerMultiplier = Mathf.Lerp(0.35f, 0.85f, Mathf.Clamp01(chargeStrength));
                hit.m_dodgeable = true;
                hit.m_blockable = true;
                hit.m_hitType = HitData.HitType.PlayerHit;
                hit.SetAttacker(mage);
                ch.Damage(hit);
                // The belt hook has its own try, so a failure there is logged without losing the
                // damage already dealt. The stats update and the true return still follow.
                try
                {
                    MagiaRuniczna.MagiaBeltTT.OnVolleyHit(ch, mage, baseDamage);
                }
                catch (Exception ex)
                {
                    MagiaLog.Site("ThurisazEffects.Pas", ex);
                }
                // Records the damage amount as this rune's stat; TryApplyStop records 1 per
                // applied hold instead.
                MagiaRuniczna.MagiaRuneStats.AddSpec(MagiaRuniczna.MagiaRuneId.Thurisaz, baseDamage);
                return true;
            }
            catch (Exception ex)
            {
                MagiaLog.Site("ThurisazEffects.L181", ex);
                return false;
            }
        }

        /// <summary>Applies or refreshes the hold status effect. Duration scales with level and charge and
        /// shrinks with the weight factor, clamped to [0.35, 6] seconds; heavy or boss targets get a weaker hold.</summary>
        public static bool TryApplyStop(Character ch, int level, float chargeStrength,
            long ownerPid, out float eitrCost)
        {
            eitrCost = 0f;
            if (ch == null || ch.IsDead()) return false;
            if (!MagiaHostileFilter.IsValidEnemy(ch, ownerPid)) return false;
            if (IsImmune(ch)) return false;

            float massFactor = MassFactor(ch);
            // Example: with StopSecondsFor = 3, charge 0 and a weight factor of 2.25, the duration
            // is 3 × 0.55 / 1.5 = 1.1 s, which is inside the [0.35, 6] clamp.
            float duration = RuneOfThurisazPlugin.StopSecondsFor(level)
                * Mathf.Lerp(0.55f, 1.0f, Mathf.Clamp01(chargeStrength))
                / Mathf.Sqrt(massFactor);
            duration = Mathf.Clamp(duration, 0.35f, 6.0f);
            // durationMul and the duration are both handed to the hold's Merge.
            float durationMul = MagiaHostileFilter.IsHeavyOrBoss(ch) ? 0.85f : 1.0f;
            // cost: base scaled by the same weight factor.
            eitrCost = (RuneOfThurisazPlugin.StopEitrBase?.Value ?? 4f) * massFactor
                * Mathf.Lerp(0.7f, 1.2f, Mathf.Clamp01(chargeStrength));
            try
            {
                SEMan man = ch.GetSEMan(); if (man == null) return false;
                SE_ThurisazHold hold = man.GetStatusEffect(s_holdHash) as SE_ThurisazHold;
                if (hold == null)
                {
                    // When the target has no hold yet, one is added and then fetched again to get
                    // the live instance. An existing hold is refreshed through ResetTime and Merge
                    // instead of being added twice.
                    man.AddStatusEffect(s_holdHash, resetTime: false, 0, 0f, -1);
                    hold = man.GetStatusEffect(s_holdHash) as SE_ThurisazHold;
                }
                if (hold != null)
                {
                    hold.ResetTime();
                    hold.Merge(durationMul, duration);
                }
            }
            catch (Exception ex)
            {
                MagiaLog.Site("ThurisazEffects.L243", ex);
                return false;
            }
            MagiaRuniczna.MagiaRuneStats.AddSpec(MagiaRuniczna.MagiaRuneId.Thurisaz, 1f);
            return true;
        }

        /// <summary>Knockback: force from level and charge divided by the weight factor, halved for heavy or
        /// boss targets, with a charge-scaled floor below 1.2.</summary>
        public static bool TryKnock(Character ch, Vector3 pushDir, int level,
            float chargeStrength, long ownerPid, out float eitrCost)
        {
            eitrCost = 0f;
            float knockUnit = RuneOfThurisazPlugin.KnockForceFor(level);
            // Levels whose knock force is under 0.05 give no knockback and no cost.
            if (knockUnit < 0.05f) return false;   // no knock at this level
            if (ch == null || ch.IsDead()) return false;
            if (!MagiaHostileFilter.IsValidEnemy(ch, ownerPid)) return false;

            float massFactor = MassFactor(ch);
            // Example: knockUnit 6, charge 1 and weight factor 2 give 6 × 1.25 / 2 = 3.75, halved
            // to 1.875 for heavy or boss targets.
            float force = knockUnit * Mathf.Lerp(0.65f, 1.25f, Mathf.Clamp01(chargeStrength)) / massFactor;
            if (MagiaHostileFilter.IsHeavyOrBoss(ch)) force *= 0.5f;
            // A weak push is raised to a floor of 0.6 at no charge, rising to 1.2 at full charge.
            // For example, a force of 0.3 at charge 0 becomes 0.6.
            if (force < 1.2f) force = Mathf.Max(force,
                1.2f * Mathf.Lerp(0.5f, 1.0f, Mathf.Clamp01(chargeStrength)));
            if (force < 0.5f) return false;
            eitrCost = (RuneOfThurisazPlugin.KnockEitrBase?.Value ?? 6f) * massFactor
                * Mathf.Lerp(0.7f, 1.25f, Mathf.Clamp01(chargeStrength));
            try
            {
                Vector3 d = pushDir;
                // The vertical part is replaced, not added to, before normalising. For example, a
                // direction of (1, 0, 0) becomes about (0.98, 0.18, 0).
                d.y = 0.18f;                       // slight lift to support the knock
                if (d.sqrMagnitude < 0.01f) d = Vector3.forward;
                ch.ApplyPushback(d.normalized, force);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("ThurisazEffects.L272", ex);
                return false;
            }
            return true;
        }

        /// <summary>Snappy impact flash with loose glyphs at <paramref name="pos"/>.</summary>
        public static void ImpactFlash(Vector3 pos, float charge = 1f)
        {
            ImpulseFlash(pos, withGlyphs: true, chargeStrength: charge, snappy: true);
        }

        /// <summary>Particle burst, short point light, optional loose glyphs and a cast sound at <paramref name="pos"/>.</summary>
        public static void ImpulseFlash(Vector3 pos, bool withGlyphs = true, float chargeStrength = 1f, bool snappy = false)
        {
            // snappy selects a faster, larger, brighter and shorter-lived parameter set; the soft
            // set ignores charge apart from the glyph count and sound volume.
            float charge = Mathf.Clamp01(chargeStrength);
            try
            {
                var go = new GameObject("ThurisazFlash");
                go.transform.position = pos + Vector3.up * 0.35f;
                var ps = go.AddComponent<ParticleSystem>();
                var main = ps.main;
                main.duration = snappy ? 0.22f : 0.28f;
                main.loop = false;
                main.startLifetime = snappy ? 0.22f : 0.32f;
                main.startSpeed = snappy ? Mathf.Lerp(2.2f, 3.4f, charge) : 1.4f;
                main.startSize = snappy ? Mathf.Lerp(0.14f, 0.22f, charge) : 0.10f;
                main.startColor = new Color(1f, 0.72f, 0.42f, snappy ? 1f : 0.9f);
                main.maxParticles = snappy ? 18 : 10;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                var emission = ps.emission;
                emission.rateOverTime = 0f;
                // Example: a snappy flash at charge 0.5 bursts 11 particles; a soft flash always
                // bursts 6.
                short burst = (short)(snappy ? Mathf.RoundToInt(Mathf.Lerp(8f, 14f, charge)) : 6);
                emission.SetBursts(new[] { new ParticleSystem.Burst(0f, burst) });
                var shape = ps.shape;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = snappy ? 0.35f : 0.22f;
                ps.Play();
                // Light
                var lightGo = new GameObject("FlashLight");
                lightGo.transform.SetParent(go.transform, false);
                var light = lightGo.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = RuneVisual.RingColor;
                light.intensity = snappy ? Mathf.Lerp(2.2f, 3.8f, charge) : 1.2f;
                light.range = snappy ? 6.0f : 3.5f;
                light.shadows = LightShadows.None;
                // Destroying the root also removes the light child, so nothing outlives 0.55 s
                // (snappy) or 0.9 s (soft).
                UnityEngine.Object.Destroy(go, snappy ? 0.55f : 0.9f);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("ThurisazEffects.ImpulseFlash#1", ex);
            }
            // The glyphs have their own try, so a failure there does not stop the sound from
            // playing.
            if (withGlyphs) try { SpawnLooseGlyphs(pos, snappy ? 4 : 3); }
                catch (Exception ex)
                {
                    MagiaLog.Site("ThurisazEffects.ImpulseFlash#2", ex);
                }
            try
            {
                RuneSounds.PlayAt(RuneSounds.Kind.Cast, pos, snappy ? 0.75f : 0.55f, 25f, pitch: 1f);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("ThurisazEffects.ImpulseFlash#3", ex);
            }
        }

        private static Mesh s_looseQuad;

        /// <summary>
        /// Spawns nothing when no transparent shader is found. The quad mesh is built once and
        /// shared by every glyph, and each glyph gets its own material, which its animator
        /// destroys.
        /// </summary>
        private static void SpawnLooseGlyphs(Vector3 pos, int count)
        {
            Shader shader = FxUtil.FindTransparentShader(out string _);
            if (shader == null) return;
            if (s_looseQuad == null)
            {
                Mesh m = new Mesh { name = "RoT_LooseGlyphQuad" };
                m.vertices = new[] { new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0), new Vector3(0.5f, 0.5f, 0), new Vector3(-0.5f, 0.5f, 0) };
                m.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
                // Each half of the quad is listed in both windings, so it is visible from either
                // side.
                m.triangles = new[] { 0, 2, 1, 0, 3, 2, 0, 1, 2, 0, 2, 3 };
                m.RecalculateNormals();
                s_looseQuad = m;
            }
            Mesh quad = s_looseQuad;
            for (int i = 0; i < count; i++)
            {
                var go = new GameObject("ThurisazLooseGlyph");
                // The glyphs are spread evenly around pos. For count 4 the x offsets are −0.48,
                // −0.16, 0.16 and 0.48, and the heights are 0.55, 0.65, 0.75 and 0.85.
                float lateral = (i - (count - 1) * 0.5f) * 0.32f;
                go.transform.position = pos + Vector3.up * (0.55f + i * 0.1f) + Vector3.right * lateral;
                go.AddComponent<MeshFilter>().sharedMesh = quad;
                var mr = go.AddComponent<MeshRenderer>();
                var mat = new Material(shader) { name = "RoT_LooseGlyph" };
                if (mat.HasProperty("_MainTex")) mat.mainTexture = RuneVisual.GlyphTexture();
                Color c = RuneVisual.GlyphColor; c.a = 0.92f;
                FxUtil.SetMatColor(mat, c);
                mr.sharedMaterial = mat;
                go.transform.localScale = Vector3.one * 0.40f;
                var anim = go.AddComponent<ThurisazLooseGlyphAnim>();
                // Each later glyph lives 0.05 s longer, so the glyphs fade out in sequence.
                anim.Life = 0.65f + i * 0.05f;
                anim.Mat = mat;
            }
        }
    }

    /// <summary>Loose glyph flash: drifts up, shrinks, faces away from the camera, fades its alpha over
    /// its lifetime and then destroys itself and its material.</summary>
    public class ThurisazLooseGlyphAnim : MonoBehaviour
    {
        /// <summary>
        /// Life is set by SpawnLooseGlyphs right after AddComponent, and Update reads it each
        /// frame. Mat belongs to this glyph and is destroyed with it.
        /// </summary>
        public float Life = 0.7f;
        public Material Mat;
        private float _born;
        private Vector3 _vel;

        private void Awake() { _born = Time.time; _vel = Vector3.up * 1.15f; }

        private void Update()
        {
            // t runs from 0 to 1 over Life; the 0.05 floor avoids a division by zero.
            float t = Mathf.Clamp01((Time.time - _born) / Mathf.Max(0.05f, Life));
            transform.position += _vel * Time.deltaTime;
            transform.localScale = Vector3.one * Mathf.Lerp(0.40f, 0.26f, t);
            var cam = Camera.main;
            if (cam != null)
            {
                // The camera offset is flattened so the glyph turns only about Y, facing away from
                // the camera.
                var dir = cam.transform.position - transform.position; dir.y = 0;
                if (dir.sqrMagnitude > 0.0001f)
                    transform.rotation = Quaternion.LookRotation(-dir.normalized, Vector3.up);
            }
            if (Mat != null)
            {
                Color c = RuneVisual.GlyphColor;
                // Alpha falls off quadratically. For example, at t = 0.5 it is 0.92 × 0.25 = 0.23.
                c.a = 0.92f * (1f - t) * (1f - t);
                FxUtil.SetMatColor(Mat, c);
            }
            if (t >= 1f)
            {
                // The material was made per glyph, so it is destroyed here along with the object.
                if (Mat != null) UnityEngine.Object.Destroy(Mat);
                UnityEngine.Object.Destroy(gameObject);
            }
        }
    }
}

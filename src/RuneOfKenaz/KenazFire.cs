/*
 * Holds the Kenaz fire effects that live on scene objects. KenazPatch is a timed patch of ground
 * fire with a ring, flickering line tongues and a point light; unless Look is set, it damages
 * valid enemies in its radius once a second. KenazBurn sits on a struck character, either as a
 * look-only effect from ApplyLook or as a timed burn from Apply that deals damage each second.
 * Apply upgrades a look to a real burn, and ApplyLook never downgrades a real one. KenazFlash is a
 * short, expanding bolt with a fading light that destroys its own object. All damage goes through
 * KenazDamage.Deal.
 */
using System.Collections.Generic;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfKenaz
{
    /// <summary>0.42.145 płomień na ziemi: krąg, kilka cienkich języków i światło; co sekundę obrażenia w promieniu.</summary>
    internal class KenazPatch : MonoBehaviour
    {
        private Player _caster;
        private int _level;
        private float _until;
        private float _next;
        private Light _light;
        private LineRenderer _ring;
        private LineRenderer[] _tongues;
        private float _radius;
        private float _power;
        /// <summary>
        /// When true, the patch is drawn but deals no damage.
        /// </summary>
        internal bool Look;

        /// <summary>
        /// Must run right after AddComponent, before the first Update. Until it runs, _until is 0
        /// and Update destroys the object.
        /// </summary>
        internal void Arm(Player caster, int level, float seconds, float charge)
        {
            _caster = caster;
            _level = level;
            // The clamped charge drives the radius, the tongue count and the light strength
            // together.
            _power = Mathf.Clamp01(charge);
            _radius = RuneOfKenazPlugin.PatchRadiusFor(_power);
            _until = Time.time + seconds;
            _ring = MagiaBeam.Ring(transform, new Color(1f, 0.45f, 0.15f, 0.55f));
            // Charges of 0.55 and above get four tongues; lower charges get two.
            int n = _power >= 0.55f ? 4 : 2;
            _tongues = new LineRenderer[n];
            for (int i = 0; i < _tongues.Length; i++) _tongues[i] = Tongue(i);
            _light = gameObject.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = new Color(1f, 0.45f, 0.12f);
            _light.intensity = 0.7f + 1.1f * _power;
            // The light reaches past the ring: radius 3 gives range 4.8.
            _light.range = _radius * 1.6f;
            _light.shadows = LightShadows.None;
        }

        private LineRenderer Tongue(int index)
        {
            GameObject g = new GameObject("Język");
            g.transform.SetParent(transform, false);
            LineRenderer lr = g.AddComponent<LineRenderer>();
            lr.positionCount = 4;
            lr.useWorldSpace = true;
            lr.numCapVertices = 3;
            lr.widthMultiplier = 0.05f + index * 0.008f;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            if (KenazShot.LineMat() != null) lr.sharedMaterial = KenazShot.LineMat();
            lr.startColor = new Color(1f, 0.85f, 0.35f, 0.95f);
            lr.endColor = new Color(1f, 0.25f, 0.05f, 0f);
            return lr;
        }

        private void Flicker(float life)
        {
            Vector3 origin = transform.position;
            for (int i = 0; i < _tongues.Length; i++)
            {
                LineRenderer lr = _tongues[i];
                if (lr == null) continue;
                // Tongues are spaced evenly on a circle at 35% of the radius and rotate together
                // at 0.7 rad per second.
                float angle = (float)i / _tongues.Length * Mathf.PI * 2f + Time.time * 0.7f;
                Vector3 foot = origin + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (_radius * 0.35f);
                // Height grows with power, pulses between 0.7 and 1.2 of its base at a different
                // rate per tongue, and shrinks with life.
                float height = (0.22f + 0.28f * _power) * (0.7f + 0.5f * Mathf.Abs(Mathf.Sin(Time.time * (6f + i) + i))) * life;
                float sway = Mathf.Sin(Time.time * 9f + i) * 0.08f;
                lr.SetPosition(0, foot + Vector3.up * 0.05f);
                lr.SetPosition(1, foot + Vector3.up * (height * 0.4f) + Vector3.right * sway);
                lr.SetPosition(2, foot + Vector3.up * (height * 0.75f) - Vector3.right * sway);
                lr.SetPosition(3, foot + Vector3.up * height);
                lr.startColor = new Color(1f, 0.9f, 0.45f, 0.9f * life);
                lr.endColor = new Color(1f, 0.2f, 0.02f, 0f);
            }
            if (_light != null) _light.intensity = (0.7f + 1.1f * _power) * (0.85f + 0.15f * Mathf.Sin(Time.time * 8f)) * life;
        }

        private void Update()
        {
            if (Time.time >= _until)
            {
                Object.Destroy(gameObject);
                return;
            }
            float remain = _until - Time.time;
            // For example, 0.3 s left gives life 0.67, which fades the ring alpha, tongue height
            // and light together.
            float life = remain >= 0.45f ? 1f : Mathf.Clamp01(remain / 0.45f); // w ostatniej chwili gaśnie
            MagiaBeam.LayRing(_ring, transform.position, _radius, new Color(1f, 0.45f, 0.15f, 0.4f * life));
            Flicker(life);
            // Visuals above still update on look-only patches; only damage is skipped.
            if (Look) return;
            if (Time.time < _next) return;
            _next = Time.time + 1f;
            // Damage per tick depends only on level. Charge widens the area but doesn't raise the
            // damage.
            float dps = RuneOfKenazPlugin.ShotFireDamage(_level);
            long casterId = 0L;
            // casterId stays 0 when there is no caster or the lookup throws.
            try { if (_caster != null) casterId = _caster.GetPlayerID(); } catch (System.Exception e) { MagiaLog.Site("RuneOfKenaz/KenazShot.Update#1", e); }
            List<Character> hits = MagiaBeam.Collect(transform.position, transform.position + Vector3.up * 0.2f, _radius);
            for (int i = 0; i < hits.Count; i++)
            {
                Character m = hits[i];
                if (m == null) continue;
                if (!MagiaHostileFilter.IsValidEnemy(m, casterId)) continue;
                try
                {
                    // The push direction points outward from the patch centre. If Deal throws, the
                    // enemy isn't marked as burned.
                    KenazDamage.Deal(m, dps, _caster, m.transform.position - transform.position, KenazDamage.Src.Plomien);
                    MagiaKenazCookedDrops.MarkBurnedByKenaz(m);
                }
                catch (System.Exception e) { MagiaLog.Site("RuneOfKenaz/KenazShot.Update#2", e); }
            }
        }
    }

    /// <summary>0.42.145 Kenaz na celu: nie wrzucamy gotowego ognia całego ogniska, tylko cienkie języki.</summary>
    internal class KenazBurn : MonoBehaviour
    {
        internal const bool ShotThinFlames = false;
        private Character _ch;
        private Player _caster;
        private float _until;
        private float _next;
        private float _dmg;
        private LineRenderer[] _tongues;
        private bool _look;

        internal static void ApplyLook(Character ch)
        {
            if (ch == null) return;
            KenazBurn b = ch.GetComponent<KenazBurn>();
            // A look-only component, or none, falls through and is refreshed below.
            if (b != null && !b._look) return; // prawdziwe spalanie ma pierwszeństwo
            if (b == null)
            {
                b = ch.gameObject.AddComponent<KenazBurn>();
                b._look = true;
            }
            b._ch = ch;
            // Each call restarts the look at a fresh ShotFireSeconds from now rather than adding
            // to it.
            b._until = Time.time + RuneOfKenazPlugin.ShotFireSeconds();
            // Tongues are made once and kept by later calls and by a later real burn.
            if (b._tongues == null)
            {
                b._tongues = new LineRenderer[2];
                for (int i = 0; i < b._tongues.Length; i++) b._tongues[i] = b.Tongue();
            }
        }

        /// <summary>
        /// For example, last 3.2 and now 4.2 gives true; exactly one second counts as due.
        /// </summary>
        internal static bool SendDue(float last, float now)
        {
            return now - last >= 1f;
        }

        internal static void Apply(Character ch, Player caster, int level, float charge = 0f)
        {
            if (ch == null) return;
            KenazBurn b = ch.GetComponent<KenazBurn>();
            // A look component is reused with its tongues. The burn timers are replaced, not
            // stacked.
            if (b == null) b = ch.gameObject.AddComponent<KenazBurn>();
            b._look = false;
            b.Arm(ch, caster, level, charge);
        }

        private void Arm(Character ch, Player caster, int level, float charge)
        {
            _ch = ch;
            _caster = caster;
            _dmg = RuneOfKenazPlugin.ChargedFireDps(level, charge);
            _until = Time.time + RuneOfKenazPlugin.ChargedFireSeconds(charge);
            // Zero makes the first damage land on the next Update.
            _next = 0f;
            // A burn that was never a look gets an empty array, so it draws no tongues.
            if (_tongues == null) _tongues = new LineRenderer[0];
            try { MagiaKenazCookedDrops.MarkBurnedByKenaz(ch); }
            catch (System.Exception e) { MagiaLog.Site("KenazShot.Arm#1", e); }
        }

        // Cienki język ognia, nie gotowy prefabrykat.
        private LineRenderer Tongue()
        {
            GameObject g = new GameObject("Ogień");
            g.transform.SetParent(transform, false);
            LineRenderer lr = g.AddComponent<LineRenderer>();
            lr.positionCount = 3;
            lr.useWorldSpace = true;
            lr.numCapVertices = 2;
            lr.widthMultiplier = 0.045f;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            if (KenazShot.LineMat() != null) lr.sharedMaterial = KenazShot.LineMat();
            return lr;
        }

        private void Update()
        {
            if (_ch == null || _ch.IsDead() || Time.time >= _until)
            {
                Clear();
                Object.Destroy(this);
                return;
            }
            float remain = _until - Time.time;
            float life = remain >= 0.45f ? 1f : Mathf.Clamp01(remain / 0.45f);
            Vector3 c = _ch.GetCenterPoint();
            for (int i = 0; i < _tongues.Length; i++)
            {
                LineRenderer lr = _tongues[i];
                if (lr == null) continue;
                // The two tongues stand 0.18 to either side of the centre, along the character's
                // right axis.
                float side = i == 0 ? -0.18f : 0.18f;
                float flick = 0.42f * (0.75f + 0.25f * Mathf.Abs(Mathf.Sin(Time.time * 8f + i)));
                Vector3 foot = c + transform.right * side;
                lr.SetPosition(0, foot);
                lr.SetPosition(1, foot + Vector3.up * (flick * 0.55f));
                lr.SetPosition(2, foot + Vector3.up * (flick * life));
                lr.startColor = new Color(1f, 0.75f, 0.25f, 0.9f * life);
                lr.endColor = new Color(1f, 0.25f, 0.05f, 0f);
            }
            if (_look) return; // sam widok, bez obrażeń
            if (Time.time < _next) return;
            _next = Time.time + 1f;
            // Real burns deal the full _dmg each second until _until, with no fade in damage.
            try { KenazDamage.Deal(_ch, _dmg, _caster, Vector3.up, KenazDamage.Src.Palenie); }
            catch (System.Exception e) { MagiaLog.Site("RuneOfKenaz/KenazShot.Update#3", e); }
        }

        /// <summary>
        /// Runs from Update and again from OnDestroy. The second call exits early because _tongues
        /// is already null.
        /// </summary>
        private void Clear()
        {
            if (_tongues == null) return;
            for (int i = 0; i < _tongues.Length; i++)
                if (_tongues[i] != null) Object.Destroy(_tongues[i].gameObject);
            _tongues = null;
        }

        /// <summary>
        /// Also removes the tongue objects when the component is destroyed some other way.
        /// </summary>
        private void OnDestroy() { Clear(); }
    }

    /// <summary>0.42.131 błysk Kenaz (bolt + mała poświata) zamiast wybuchu kulą.</summary>
    internal class KenazFlash : MonoBehaviour
    {
        private float _age;
        private MeshRenderer _mr;
        private Light _light;

        private void Awake()
        {
            MagiaBeam.BoltBody(transform, new Color(1f, 0.85f, 0.4f, 1f), 0.3f);
            // Child 0, if present, is taken as the bolt body for the renderer and the scale
            // animation.
            if (transform.childCount > 0) _mr = transform.GetChild(0).GetComponent<MeshRenderer>();
            _light = gameObject.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = new Color(1f, 0.5f, 0.15f);
            _light.intensity = 4f;
            _light.range = 6f;
            _light.shadows = LightShadows.None;
        }

        private void Update()
        {
            _age += Time.deltaTime;
            // The lifetime is 0.38 s. At age 0.19, t is 0.5, the scale is 0.875 and the light
            // intensity is 2.
            float t = _age / 0.38f;
            if (t >= 1f) { Object.Destroy(gameObject); return; }
            if (transform.childCount > 0) transform.GetChild(0).localScale = Vector3.one * Mathf.Lerp(0.25f, 1.5f, t);
            if (_light != null) _light.intensity = Mathf.Lerp(4f, 0f, t);
            // Alpha falls from 1 to 0 over the lifetime, matching the light fade.
            if (_mr != null && _mr.sharedMaterial != null)
                _mr.sharedMaterial.color = new Color(1f, 0.7f, 0.25f, 1f - t);
        }
    }
}

/*
 * A glowing projectile that sphere-casts ahead each frame. It either blinds the first untamed,
 * living non-player character in its path or settles on the first surface it meets. Launch builds
 * it; Configure627 can switch it to the timed-circle mode and adds it to a static set that
 * Pending628 counts per caster. Update moves it and picks the nearest hit, Blind sends the
 * blinding effect, and Land spawns a light circle and destroys the bolt.
 */
using System.Collections.Generic;
using UnityEngine;
using MagiaRuniczna;

namespace RuneOfLight
{
    /// <summary>
    /// 6.2.5 pocisk Sowilo: leci w kierunku niosąc Eitr.
    /// Na trafieniu w istotę: Oślepienie.
    /// Na ziemi/ścianie: krąg Światła (albo krąg czasowy 6.2.7).
    /// </summary>
    internal class SowiloBolt : MonoBehaviour
    {
        internal const float EitrPerSecond = 3f;

        private Vector3 _dir;
        /// <summary>
        /// Distance still allowed; Update spends it and lands the bolt when it runs out.
        /// </summary>
        private float _left;
        private float _mana;
        private int _level;
        private Light _light;
        /// <summary>
        /// Shared by all bolts and made on the first Launch; HideAndDontSave keeps it hidden and
        /// out of unused-asset unloading.
        /// </summary>
        private static Material s_ballMat;

        /// <summary>
        /// One buffer reused by every bolt; hits beyond 64 in a single cast are lost.
        /// </summary>
        private static readonly RaycastHit[] s_hits = new RaycastHit[64];
        /// <summary>Promień kręgu Światła po lądowaniu starego pocisku.</summary>
        internal const float GroundRadius = 3.5f;
        private float _seconds627; // bolt z 6.2.7: na ziemi zapala KRĄG czasowy (>0) — puste = stary Światło-lokacyjny
        private float _radius627;
        private bool _extended627;
        private long _caster627;
        /// <summary>
        /// Timed-mode bolts still in flight; Land and OnDestroy remove them.
        /// </summary>
        private static readonly HashSet<SowiloBolt> s_pending628 = new HashSet<SowiloBolt>();

        private void Start() { MagiaRuniczna.MagiaRuneFx.Attach(this, MagiaRuniczna.MagiaRuneId.Light, null, 1); }

        internal static int Pending628(long pid)
        {
            int n = 0;
            // Destroyed Unity objects compare equal to null, so stale entries are not counted.
            foreach (SowiloBolt b in s_pending628)
                if (b != null && b._caster627 == pid) n++;
            return n;
        }

        private void OnDestroy() { s_pending628.Remove(this); }

        internal void Configure627(float seconds, float radius, bool extended, long caster)
        {
            _seconds627 = seconds;
            _radius627 = radius;
            _extended627 = extended;
            _caster627 = caster;
            s_pending628.Add(this);
        }

        internal static GameObject Launch(Vector3 from, Vector3 dir, float mana, float maxDist, int level)
        {
            GameObject go = new GameObject("SowiloPocisk");
            SowiloBolt b = go.AddComponent<SowiloBolt>();
            // Energy is at least 3, range is at least 0.35 m, and a near-zero direction becomes
            // world forward.
            b._mana = Mathf.Max(3f, mana);
            b._level = level;
            b._dir = dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.forward;
            b._left = Mathf.Max(0.35f, maxDist);
            go.transform.position = from;

            // Świecąca kula (ciepłe Sowilo-złoto) + lekki punktowy blask.
            b._light = go.AddComponent<Light>();
            b._light.type = LightType.Point;
            b._light.color = new Color(1f, 0.86f, 0.55f);
            b._light.intensity = 2.4f;
            b._light.range = 7f;
            b._light.shadows = LightShadows.None;

            GameObject ball = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            var col = ball.GetComponent<Collider>();
            // The collider is removed so the cast cannot hit the bolt's own ball.
            if (col != null) { col.enabled = false; Destroy(col); }
            ball.transform.SetParent(go.transform, false);
            ball.transform.localScale = Vector3.one * 0.28f;
            MeshRenderer mr = ball.GetComponent<MeshRenderer>();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            if (s_ballMat == null)
            {
                var sh = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
                if (sh != null)
                    s_ballMat = new Material(sh) { color = new Color(1f, 0.92f, 0.70f, 1f), hideFlags = HideFlags.HideAndDontSave };
            }
            if (s_ballMat != null) mr.sharedMaterial = s_ballMat;
            return go;
        }

        private void Update()
        {
            // Moves at 28 m/s, clipped to the remaining distance; at 60 fps that is about 0.47 m a
            // frame.
            float step = 28f * Time.deltaTime;
            if (step > _left) step = _left;
            // Range used up: the bolt lands where it is, even in midair.
            if (step <= 0.001f) { Land(transform.position); return; }
            int n = Physics.SphereCastNonAlloc(transform.position, 0.45f, _dir, s_hits, step,
                -1, QueryTriggerInteraction.Ignore); // -1 = wszystkie warstwy
            RaycastHit[] hits = s_hits;
            float best = float.MaxValue;
            Character victim = null;
            bool wall = false;
            Vector3 wallPoint = transform.position;
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = hits[i];
                // Keeps only the nearest usable hit, so a nearer wall overrides a victim and a
                // nearer victim overrides a wall.
                if (h.collider == null || h.distance >= best) continue;
                if (h.collider.transform == transform || h.collider.transform.IsChildOf(transform)) continue;
                Character ch = h.collider.GetComponentInParent<Character>();
                if (ch != null)
                {
                    // Players, tamed characters and dead characters are flown through, not treated
                    // as walls.
                    if (ch is Player || ch.IsTamed() || ch.IsDead()) continue;
                    victim = ch; best = h.distance; wall = false;
                }
                else
                {
                    // The point is raised 0.4 m off the surface. A cast that starts inside a
                    // collider reports distance 0 and a zero point, so the current position is
                    // used instead.
                    victim = null; wall = true; wallPoint = (h.distance <= 0f && h.point == Vector3.zero ? transform.position : h.point) + h.normal * 0.4f; best = h.distance;
                }
            }
            if (victim != null)
            {
                Blind(victim);
                if (_seconds627 > 0f) Land(victim.GetCenterPoint()); // 6.2.7: trafiony → wybuch w nim, krąg czasowy
                else Destroy(gameObject);
                return;
            }
            if (wall) { Land(wallPoint); return; }
            transform.position += _dir * step;
            _left -= step;
        }

        private void Blind(Character ch)
        {
            // A third of the carried energy, at least 1: 30 gives 10.
            float eitr = Mathf.Max(1f, _mana / 3f);
            var zn = ch.GetComponent<ZNetView>();
            // Without a valid network view, or if the RPC throws, the effect is applied locally
            // through DeterrentPatch.Dazzle.
            if (zn != null && zn.IsValid())
            {
                try
                {
                    // Timed bolts cap the strength at a third of the full-charge shot cost and
                    // pass the caster id; older bolts broadcast to everyone.
                    if (_seconds627 > 0f)
                        zn.InvokeRPC("SowiloBlind627", Mathf.Min(eitr, RuneOfLightPlugin.ShotCostFor(_level, 1f) / 3f), _caster627);
                    else
                        zn.InvokeRPC(ZNetView.Everybody, "SowiloOslep", eitr);
                }
                catch (System.Exception e) { MagiaLog.Site("SowiloBolt.L112", e); DeterrentPatch.Dazzle(ch, eitr); }
            }
            else DeterrentPatch.Dazzle(ch, eitr);
            try { RuneSounds.PlayAt(RuneSounds.Kind.Sparkle, ch.GetCenterPoint(), 0.55f, 22f, 1.1f); }
            catch (System.Exception e) { MagiaLog.Site("SowiloBolt.Blind#1", e); }
            var lp = Player.m_localPlayer;
            // Shown on the client that runs this bolt.
            if (lp != null) lp.Message(MessageHud.MessageType.Center, "Oślepienie.");
        }

        private void Land(Vector3 pos)
        {
            // Removed first so Pending628 stops counting this bolt even if spawning throws.
            s_pending628.Remove(this);
            float eitr = Mathf.Max(1f, _mana / 3f);
            try
            {
                if (_seconds627 > 0f)
                    RuneLight.Spawn627(pos, _radius627, _seconds627, _level, false, _extended627, false); // 6.2.7 krąg czasowy
                else
                    RuneLight.SpawnPuddle(pos, GroundRadius, eitr, _level); // stary pocisk Sowilo: krąg Światła
            }
            catch (System.Exception e) { MagiaLog.Once(RuneOfLightPlugin.Log, "light.bolt", "Pocisk nie został na ziemi: " + e, BepInEx.Logging.LogLevel.Error); }
            // Outside the try, so the bolt is destroyed even if no circle spawned.
            Destroy(gameObject);
        }
    }
}

/*
 * Implements a rune seal status effect that slows and bleeds a character, plus the ground visuals
 * and area patch that apply it. SE_TiwazSeal merges repeated applications through MagiaMaxStack
 * instances. It writes its state into the owner's ZDO after each SetLevel, Configure or
 * BoostBleedFromPour call and on every fifteenth updated frame. The static readers prefer the live
 * effect and fall back to those ZDO markers. TiwazHaze lazily builds a purple ground disc and
 * particle haze that a caller drives each frame through Tick. TiwazPatch is a timed ground patch
 * that applies the seal once per character in its radius on the casting client, while patches
 * spawned from peer packages only draw.
 */
using System;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfTiwaz
{
    /// <summary>
    /// Status effect whose slow and lifetime come from merged stacks rather than from a single set
    /// value, with bleed tracked in its own fields and mirrored to the network.
    /// </summary>
    public class SE_TiwazSeal : SE_Stats
    {
        public const string SEName = "SE_RuneOfTiwazSeal";
        public static readonly int Hash = SEName.GetStableHashCode();

        /// <summary>
        /// ZDO keys for the networked markers; WriteZdoMarkers, ClearZdoMarkers and TryReadSeal
        /// must use the same set.
        /// </summary>
        private static readonly int ZEnd = "TiwazSealEnd".GetStableHashCode();
        private static readonly int ZBleed = "TiwazSealBleed".GetStableHashCode();
        private static readonly int ZSlow = "TiwazSealSlow".GetStableHashCode();
        private static readonly int ZActive = "TiwazSealOn".GetStableHashCode();
        private static readonly int ZBleedDps = "TiwazSealBleedDps".GetStableHashCode();

        /// <summary>
        /// Bleed rate reported to markers and readers; _bleedLeft is the seconds of bleed
        /// remaining, counted down in UpdateStatusEffect.
        /// </summary>
        float _bleedDps;
        float _bleedLeft;
        float _tick;
        Character _attacker;

        /// <summary>
        /// Created lazily on first merge. _slowS holds slow fractions, _timeS holds a constant 1
        /// per application so its Remain gives the effect lifetime, and _bleedS holds bleed rates.
        /// </summary>
        MagiaRuniczna.MagiaMaxStack _slowS, _timeS, _bleedS;
        /// <summary>
        /// Set by BoostBleedFromPour so later stack merges cannot lower the boosted rate; cleared
        /// when _bleedLeft reaches zero.
        /// </summary>
        bool _poured;

        /// <summary>
        /// Adds one application to the slow and time stacks, then rederives the speed modifiers and
        /// m_ttl from the stacks.
        /// </summary>
        void MergeSlow(float slowFrac, float seconds)
        {
            float now = Time.time;
            if (_slowS == null)
            {
                _slowS = new MagiaRuniczna.MagiaMaxStack();
                _timeS = new MagiaRuniczna.MagiaMaxStack();
            }

            // Floors the duration so a zero or negative value still creates a short-lived entry.
            seconds = Mathf.Max(0.05f, seconds);
            // A near-zero slow is not added, so an application that carries only bleed extends the
            // lifetime without adding a slow entry.
            if (slowFrac > 0.0001f)
            {
                _slowS.Add(slowFrac, seconds, now);
            }
            _timeS.Add(1f, seconds, now);

            m_speedModifier = -_slowS.Value(now);
            m_swimSpeedModifier = m_speedModifier * 0.5f;
            // m_ttl is measured against elapsed m_time, so adding the stack's remaining time sets
            // the end point from now. Example: m_time 4 and Remain 6 give m_ttl 10.
            m_ttl = m_time + Mathf.Max(0.05f, _timeS.Remain(now));
        }

        /// <summary>
        /// Adds a bleed entry lasting the configured BleedDuration and refreshes the rate and
        /// remaining bleed time.
        /// </summary>
        void MergeBleed(float dps)
        {
            float now = Time.time;
            if (_bleedS == null) _bleedS = new MagiaRuniczna.MagiaMaxStack();
            float dur = RuneOfTiwazPlugin.BleedDuration.Value;
            _bleedS.Add(dps, dur, now);
            float smax = _bleedS.Value(now);
            // While a pour boost is active, the larger of the boosted rate and the stack value
            // wins; otherwise the stack value replaces the rate outright.
            _bleedDps = _poured ? Mathf.Max(_bleedDps, smax) : smax;
            _bleedLeft = Mathf.Max(_bleedLeft, dur);
            _tick = 0f;
        }

        /// <summary>
        /// Reuses the base signature: itemLevel is read as a slow percent and skillLevel as a
        /// duration in seconds, falling back to the current m_ttl when it is near zero.
        /// </summary>
        public override void SetLevel(int itemLevel, float skillLevel)
        {
            // Slow is capped at 90 percent. Example: itemLevel 120 becomes 0.9, and -5 becomes 0.
            float slowNow = Mathf.Clamp(itemLevel, 0, 90) / 100f;
            MergeSlow(slowNow,
                skillLevel > 0.01f ? skillLevel : m_ttl);

            // m_hitVariant carries the bleed rate as a whole number, as written by Configure and
            // BoostBleedFromPour.
            if (m_hitVariant > 0)
            {
                MergeBleed(m_hitVariant);
            }

            WriteZdoMarkers();
        }

        /// <summary>
        /// Main entry for applying the seal. Slow always merges, while bleed merges only when
        /// refreshBleed is set and the rate is meaningful.
        /// </summary>
        public void Configure(int slowPct, float durationSec, float bleedDps, bool refreshBleed)
        {
            float slowNow = Mathf.Clamp(slowPct, 0, 90) / 100f;
            MergeSlow(slowNow, durationSec);

            // Stores the rounded, non-negative rate in the short field. Example: 7.6 becomes 8,
            // and -3 becomes 0.
            m_hitVariant = (short)Mathf.Clamp(Mathf.RoundToInt(Mathf.Max(0f, bleedDps)), 0, short.MaxValue);

            if (refreshBleed && bleedDps > 0.01f)
            {
                MergeBleed(bleedDps);
            }
            else if (bleedDps <= 0.01f && _bleedDps <= 0.01f)
            {
                _bleedDps = 0f;
            }

            WriteZdoMarkers();
        }

        /// <summary>
        /// Raises the bleed rate by addDps up to maxDps and keeps at least a full bleed duration.
        /// Example: rate 5, add 4, cap 8 gives 8.
        /// </summary>
        public void BoostBleedFromPour(float addDps, float maxDps)
        {
            if (addDps <= 0f) return;
            _bleedDps = Mathf.Min(maxDps, _bleedDps + addDps);
            _bleedLeft = Mathf.Max(_bleedLeft, RuneOfTiwazPlugin.BleedDuration.Value);
            _poured = true;
            m_hitVariant = (short)Mathf.Clamp(Mathf.RoundToInt(_bleedDps), 0, short.MaxValue);
            // Caps the accumulated tick time at 0.15 seconds.
            _tick = Mathf.Min(_tick, 0.15f);
            WriteZdoMarkers();
        }

        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { base.ModifySpeed(baseSpeed, ref speed, character, dir); }
        /// <summary>
        /// Scales horizontal walk velocity by 1 plus the negative speed modifier, never below 0.2.
        /// Example: modifier -0.9 gives 0.1, raised to 0.2; vertical velocity is untouched.
        /// </summary>
        public override void ModifyWalkVelocity(ref Vector3 vel)
        {
            float m = 1f + m_speedModifier;
            if (m < 0.2f) m = 0.2f;
            // Near-unit multipliers skip scaling entirely.
            if (m < 0.999f) { vel.x *= m; vel.z *= m; }
            base.ModifyWalkVelocity(ref vel);
        }

        /// <summary>
        /// For characters that TiwazStripRules.Resists accepts by boss flag, passes each of the
        /// eight damage modifiers through StepDown by its integer value.
        /// </summary>
        public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
        {
            base.ModifyDamageMods(ref modifiers);
            if (m_character == null || !TiwazStripRules.Resists(m_character.IsBoss())) return;

            modifiers.m_blunt = Step(modifiers.m_blunt);
            modifiers.m_slash = Step(modifiers.m_slash);
            modifiers.m_pierce = Step(modifiers.m_pierce);
            modifiers.m_fire = Step(modifiers.m_fire);
            modifiers.m_frost = Step(modifiers.m_frost);
            modifiers.m_lightning = Step(modifiers.m_lightning);
            modifiers.m_poison = Step(modifiers.m_poison);
            modifiers.m_spirit = Step(modifiers.m_spirit);
        }

        static HitData.DamageModifier Step(HitData.DamageModifier m)
        {
            return (HitData.DamageModifier)TiwazStripRules.StepDown((int)m);
        }

        public override void SetAttacker(Character attacker) { _attacker = attacker; }
        public override void Setup(Character character) { base.Setup(character); }

        /// <summary>
        /// Keeps the speed modifiers in line with the slow stack, counts down bleed, and
        /// periodically republishes markers.
        /// </summary>
        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            float now = Time.time;
            if (_slowS != null)
            {
                float sv = _slowS.Value(now);
                // When the slow stack reads zero, the last modifier is left in place.
                if (sv > 0.0001f)
                {
                    m_speedModifier = -sv;
                    m_swimSpeedModifier = m_speedModifier * 0.5f;
                }
            }
            if (_bleedLeft > 0f) { _bleedLeft = Mathf.Max(0f, _bleedLeft - dt); _tick += dt; }
            // Once bleed has run out, the pour boost no longer protects the rate.
            if (_bleedLeft <= 0f) _poured = false;
            // Without a pour boost, the rate follows the stack's current value while bleed lasts.
            if (_bleedS != null && !_poured && _bleedLeft > 0f)
            {
                float bv = _bleedS.Value(now);
                if (bv > 0.01f) _bleedDps = bv;
            }
            // Throttles ZDO writes to every fifteenth frame.
            if (UnityEngine.Time.frameCount % 15 == 0) WriteZdoMarkers();
        }

        /// <summary>
        /// Markers are cleared before the base stop so peers stop seeing the seal.
        /// </summary>
        public override void Stop()
        {
            ClearZdoMarkers();
            base.Stop();
        }

        /// <summary>
        /// Publishes the end time, bleed flag and rate, and slow percent for other clients.
        /// </summary>
        void WriteZdoMarkers()
        {
            try
            {
                if (m_character == null) return;
                ZNetView zview = m_character.GetComponent<ZNetView>();
                // Only the ZDO owner writes, so non-owners never fight over the values.
                if (zview == null || !zview.IsValid() || !zview.IsOwner()) return;
                ZDO z = zview.GetZDO();
                float rem = GetRemaningTime();
                // A nearly expired effect clears its markers instead of publishing an end time.
                if (rem <= 0.05f) { ClearZdoMarkers(); return; }
                // The end is stored as an absolute time on the network clock, so peers can compare
                // it with their own GetTimeSeconds; Time.time is used only when no ZNet instance
                // exists.
                double wallEnd = ZNet.instance != null
                    ? ZNet.instance.GetTimeSeconds() + rem
                    : Time.time + rem;
                z.Set(ZEnd, (float)wallEnd);
                z.Set(ZBleed, (_bleedDps > 0.01f && _bleedLeft > 0.05f) ? 1 : 0);
                z.Set(ZBleedDps, _bleedDps);
                // Example: a modifier of -0.35 publishes 35.
                z.Set(ZSlow, Mathf.RoundToInt(Mathf.Abs(m_speedModifier) * 100f));
                z.Set(ZActive, 1);
            }
            catch (Exception ex) { MagiaLog.Site("TiwazSeal.WriteZdoMarkers#1", ex); }
        }

        internal void ForceWriteMarkersNow() { WriteZdoMarkers(); }

        void ClearZdoMarkers()
        {
            try
            {
                if (m_character == null) return;
                ZNetView zview = m_character.GetComponent<ZNetView>();
                if (zview == null || !zview.IsValid() || !zview.IsOwner()) return;
                ZDO z = zview.GetZDO();
                z.Set(ZEnd, 0f);
                z.Set(ZBleed, 0);
                z.Set(ZBleedDps, 0f);
                z.Set(ZSlow, 0);
                z.Set(ZActive, 0);
            }
            catch (Exception ex) { MagiaLog.Site("TiwazSeal.ClearZdoMarkers#1", ex); }
        }

        /// <summary>
        /// Convenience overload that discards the slow percent.
        /// </summary>
        internal static bool TryReadSeal(Character ch, out float endTime, out bool bleeding)
        {
            int slowPct;
            return TryReadSeal(ch, out endTime, out bleeding, out slowPct);
        }

        /// <summary>
        /// Reads the live status effect first, then the ZDO markers, and returns true only while
        /// the seal has more than 0.05 seconds left.
        /// </summary>
        internal static bool TryReadSeal(Character ch, out float endTime, out bool bleeding, out int slowPct)
        {
            endTime = 0f; bleeding = false; slowPct = 0;
            try
            {
                if (ch == null) return false;
                var seman = ch.GetSEMan();
                SE_TiwazSeal live = seman != null ? seman.GetStatusEffect(Hash) as SE_TiwazSeal : null;
                // A live effect gives exact values and reports its end time on the same clock the
                // writer uses.
                if (live != null)
                {
                    float rem = live.GetRemaningTime();
                    if (rem > 0.05f)
                    {
                        double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
                        endTime = (float)(now + rem);
                        bleeding = live._bleedDps > 0.01f && live._bleedLeft > 0.05f;
                        slowPct  = live.SlowPctLive;
                        return true;
                    }
                }
                // Falls back to the markers for characters this client does not simulate.
                var zview = ch.GetComponent<ZNetView>();
                if (zview == null || !zview.IsValid()) return false;
                var z = zview.GetZDO();
                endTime = z.GetFloat(ZEnd, 0f);
                bleeding = z.GetInt(ZBleed, 0) != 0;
                slowPct  = z.GetInt(ZSlow, 0);

                double ts = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
                // Example: endTime 100.2 at network time 100.1 is still active, but 100.12 is not.
                if (endTime > ts + 0.05) return true;
                // Leftover active markers are reset by the owner so later reads take the fast
                // path.
                if (z.GetInt(ZActive, 0) != 0) {
                    try { if (zview.IsOwner()) { z.Set(ZActive, 0); z.Set(ZEnd, 0f); z.Set(ZBleed, 0); z.Set(ZSlow, 0); } }
                    catch (Exception ex) { MagiaLog.Site("TiwazSeal.TryReadSeal#1", ex); }
                }
                return false;
            }
            catch (Exception ex) { MagiaLog.Site("TiwazSeal.L253", ex); return false; }
        }

        internal float BleedDpsLive { get { return _bleedDps; } }

        internal float BleedLeftLive { get { return _bleedLeft; } }

        /// <summary>
        /// Slow as a whole percent, matching the value WriteZdoMarkers publishes.
        /// </summary>
        internal int SlowPctLive { get { return Mathf.RoundToInt(Mathf.Abs(m_speedModifier) * 100f); } }

        /// <summary>
        /// Returns the live bleed rate when it is above 0.01, otherwise the published marker, and 0
        /// on any failure.
        /// </summary>
        internal static float ReadBleedDps(Character ch)
        {
            try
            {
                SE_TiwazSeal live = ch?.GetSEMan()?.GetStatusEffect(Hash) as SE_TiwazSeal;
                if (live != null && live._bleedDps > 0.01f) return live._bleedDps;
                var zv = ch?.GetComponent<ZNetView>();
                if (zv != null && zv.IsValid())
                    return zv.GetZDO().GetFloat(ZBleedDps, 0f);
            }
            catch (Exception ex) { MagiaLog.Site("TiwazSeal.ReadBleedDps#1", ex); }
            return 0f;
        }
    }

    /// <summary>
    /// Binds the shared surface ring base to this rune's name, log, green color and label, with
    /// fixed numeric settings.
    /// </summary>
    internal sealed class SurfaceRing : MagiaRuniczna.MagiaSurfaceRing
    {
        public SurfaceRing(string name)
            : base("RuneOfTiwaz", RuneOfTiwazPlugin.Log, name,
                MagiaRuniczna.MagiaSurfaceRing.Green, "Tiwaz",
                2.2f, 0.28f, false)
        {
        }
    }

    /// <summary>
    /// Ground haze made of a flat translucent disc and drifting particles, built lazily on first
    /// use and then moved and resized each Tick.
    /// </summary>
    internal sealed class TiwazHaze : UnityEngine.MonoBehaviour
    {
        GameObject _root, _disc;
        Material _discMat;
        ParticleSystem _puff;
        Material _puffMat;
        bool _failed;

        /// <summary>
        /// Mesh and texture are static and shared by every haze instance, so OnDestroy leaves them
        /// alone.
        /// </summary>
        static Mesh s_disc;
        static Texture2D s_puff;

        /// <summary>
        /// Hides the haze when it is off or its radius is below 0.5; otherwise it positions, scales
        /// and tints the parts, with presence feeding the alpha and emission through
        /// CirclePresence.
        /// </summary>
        internal void Tick(Vector3 ground, float radius, bool on, Vector3 runePos, Vector3 runeRight, Vector3 runeUp, float presence = 1f)
        {
            if (!on || radius < 0.5f)
            {
                if (_root != null && _root.activeSelf) _root.SetActive(false);
                return;
            }
            // If building failed, the haze stays absent.
            if (!Ensure()) return;
            if (!_root.activeSelf) _root.SetActive(true);
            _root.transform.position = ground + UnityEngine.Vector3.up * 0.06f;
            // The disc mesh has radius 0.5, so scaling by twice the radius matches it. Example:
            // radius 3 gives scale 6.
            _disc.transform.localScale = new UnityEngine.Vector3(
                radius * 2f, 1f, radius * 2f);
            if (_discMat != null)
                FxUtil.SetMatColor(_discMat,
                    new UnityEngine.Color(0.42f, 0.16f, 0.72f,
                        CirclePresence.Alpha(0.20f, 0.30f, presence, 0.03f)));
            if (_puff != null)
            {
                _puff.transform.position = ground + UnityEngine.Vector3.up * 0.28f;
                var sh = _puff.shape;
                sh.radius = UnityEngine.Mathf.Max(0.4f, radius * 0.92f);
                sh.radiusThickness = 1f;
                var mn = _puff.main;
                // Example: radius 3 gives 0.48, so particles start between 0.264 and 0.48.
                float ls = UnityEngine.Mathf.Clamp(radius * 0.16f, 0.28f, 1.15f);
                mn.startSize = new UnityEngine.ParticleSystem.MinMaxCurve(
                    ls * 0.55f, ls);
                mn.startColor = new UnityEngine.Color(0.62f, 0.32f, 0.95f, 0.55f);
                var em = _puff.emission;
                // Example: radius 3 gives 30, raised to the floor of 36 before the presence
                // factor.
                em.rateOverTime = new UnityEngine.ParticleSystem.MinMaxCurve(
                    UnityEngine.Mathf.Clamp(radius * 10f, 36f, 110f)
                    * UnityEngine.Mathf.Max(0.3f, CirclePresence.Mul(0.30f, presence)));
                if (_puffMat != null)
                    FxUtil.SetMatColor(_puffMat,
                        new UnityEngine.Color(0.72f, 0.40f, 1f,
                            0.85f * CirclePresence.Mul(0.50f, presence)));
            }
        }

        /// <summary>
        /// Per-instance materials are created with HideAndDontSave, so they must be destroyed
        /// explicitly.
        /// </summary>
        void OnDestroy()
        {
            if (_discMat != null) UnityEngine.Object.Destroy(_discMat);
            if (_puffMat != null) UnityEngine.Object.Destroy(_puffMat);
        }

        /// <summary>
        /// Builds the haze hierarchy once. It returns false without retrying when no transparent
        /// shader is found, so the lookup is not repeated every frame.
        /// </summary>
        bool Ensure()
        {
            if (_root != null) return true;
            if (_failed) return false;
            var shader = FxUtil.FindTransparentShader(out _);
            if (shader == null) { _failed = true; return false; }

            _root = new UnityEngine.GameObject("TiwazHaze");
            _root.transform.SetParent(transform, false);

            _disc = new UnityEngine.GameObject("Pool");
            _disc.transform.SetParent(_root.transform, false);
            _disc.AddComponent<MeshFilter>().sharedMesh = Disc();
            Renderer dr = _disc.AddComponent<MeshRenderer>();
            // Queue 3001 draws just after Unity's default transparent queue.
            _discMat = new Material(shader) {
                name = "TiwazHaze", renderQueue = 3001,
                hideFlags = UnityEngine.HideFlags.HideAndDontSave };
            if (_discMat.HasProperty("_MainTex"))
                _discMat.mainTexture = UnityEngine.Texture2D.whiteTexture;
            dr.sharedMaterial = _discMat;
            dr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            dr.receiveShadows = false;

            var pgo = new UnityEngine.GameObject("Puffs");
            pgo.transform.SetParent(_root.transform, false);
            _puff = pgo.AddComponent<ParticleSystem>();
            var main = _puff.main;
            main.loop = true;
            main.playOnAwake = true;
            main.duration = 2f;
            main.startLifetime = new UnityEngine.ParticleSystem.MinMaxCurve(3.2f, 5.2f);
            main.startSpeed = 0.08f;
            main.gravityModifier = 0f;
            main.startSize = 2.4f;
            main.startColor = new UnityEngine.Color(0.72f, 0.40f, 1f, 0.72f);
            main.maxParticles = 140;
            main.simulationSpace = UnityEngine.ParticleSystemSimulationSpace.World;
            var em = _puff.emission;
            em.rateOverTime = 28f;
            var shape = _puff.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radiusThickness = 1f;
            var col = _puff.colorOverLifetime;
            col.enabled = true;
            var g = new UnityEngine.Gradient();
            g.SetKeys(
                new[] { new UnityEngine.GradientColorKey(new UnityEngine.Color(0.72f, 0.38f, 1f), 0f),
                        new UnityEngine.GradientColorKey(new UnityEngine.Color(0.38f, 0.12f, 0.62f), 1f) },
                new[] { new UnityEngine.GradientAlphaKey(0f, 0f),
                        new UnityEngine.GradientAlphaKey(0.62f, 0.16f),
                        new UnityEngine.GradientAlphaKey(0.38f, 0.55f),
                        new UnityEngine.GradientAlphaKey(0f, 1f) });
            col.color = g;
            // A ParticleSystem brings its own renderer, which is fetched rather than added.
            Renderer pr = pgo.GetComponent<ParticleSystemRenderer>();
            {
                _puffMat = new Material(shader) { hideFlags = UnityEngine.HideFlags.HideAndDontSave };
                if (_puffMat.HasProperty("_MainTex"))
                    _puffMat.mainTexture = SoftPuff();
                pr.sharedMaterial = _puffMat;
            }
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pr.receiveShadows = false;
            _puff.Play();
            return true;
        }

        /// <summary>
        /// Builds and caches a 64x64 white texture whose alpha falls from the centre to zero at the
        /// edge circle.
        /// </summary>
        static Texture2D SoftPuff()
        {
            if (s_puff != null) return s_puff;
            var t = new UnityEngine.Texture2D(64, 64,
                UnityEngine.TextureFormat.RGBA32, false);
            t.wrapMode = UnityEngine.TextureWrapMode.Clamp;
            t.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
            var px = new UnityEngine.Color[64 * 64];
            float mid = 31.5f;
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Offsets are normalised by 31.5, so the edge pixel centres land at plus or
                    // minus 1.
                    float dx = (x - mid) / mid, dy = (y - mid) / mid;
                    float d = UnityEngine.Mathf.Sqrt(dx * dx + dy * dy);
                    float a = UnityEngine.Mathf.Clamp01(1f - d);
                    a = a * a * (3f - 2f * a); // smoothstep
                    // Smoothstep followed by squaring softens the falloff. Example: d 0.5 gives a
                    // 0.5, smoothstep 0.5, then alpha 0.25.
                    a *= a;
                    px[y * 64 + x] = new UnityEngine.Color(1f, 1f, 1f, a);
                }
            }
            t.SetPixels(px);
            // Uploads the pixels without mipmaps and discards the CPU copy.
            t.Apply(false, true);
            s_puff = t;
            return t;
        }

        /// <summary>
        /// Builds and caches a 28-segment triangle fan of radius 0.5 in the XZ plane, centred on
        /// vertex 0.
        /// </summary>
        static Mesh Disc()
        {
            if (s_disc != null) return s_disc;
            const int seg = 28;
            var v = new UnityEngine.Vector3[seg + 1];
            var tri = new int[seg * 3];
            v[0] = UnityEngine.Vector3.zero;
            for (int i = 0; i < seg; i++)
            {
                float a = i * UnityEngine.Mathf.PI * 2f / seg;
                v[i + 1] = new UnityEngine.Vector3(
                    UnityEngine.Mathf.Cos(a) * 0.5f, 0f,
                    UnityEngine.Mathf.Sin(a) * 0.5f);
                tri[i * 3] = 0;
                tri[i * 3 + 1] = i + 1;
                // The last triangle wraps back to the first rim vertex. Example: i 27 would need
                // vertex 29, so it uses 1.
                tri[i * 3 + 2] = (i + 2 <= seg) ? i + 2 : 1;
            }
            var m = new Mesh {
                name = "TiwazHazeDisc", vertices = v, triangles = tri };
            m.RecalculateNormals();
            m.RecalculateBounds();
            s_disc = m;
            return m;
        }
    }

    /// <summary>
    /// Timed ground patch that draws a fading ring and light and, unless Look is set, applies the
    /// seal to characters inside its radius.
    /// </summary>
    internal class TiwazPatch : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// When true, the patch only draws and never applies effects.
        /// </summary>
        internal bool Look;
        /// <summary>
        /// Count of patches created from peer packages.
        /// </summary>
        internal static int Received;
        Player _caster;
        int _level;
        float _charge;
        float _until, _born, _next;
        /// <summary>
        /// Characters already sealed by this patch, so each one is affected at most once.
        /// </summary>
        readonly System.Collections.Generic.HashSet<Character> _hit =
            new System.Collections.Generic.HashSet<Character>();
        float _radius;
        UnityEngine.LineRenderer _ring;

        /// <summary>
        /// Recreates a peer's patch from position, charge and duration. Charge is clamped to 0..1
        /// and duration to 1..60 seconds, and the patch is display-only with no caster.
        /// </summary>
        internal static void OnPeer(Player from, ZPackage pkg)
        {
            UnityEngine.Vector3 pos = pkg.ReadVector3();
            float charge = UnityEngine.Mathf.Clamp01(pkg.ReadSingle());
            float secs = UnityEngine.Mathf.Clamp(pkg.ReadSingle(), 1f, 60f);
            var tp = new UnityEngine.GameObject("TiwazPietnoObce");
            tp.transform.position = pos;
            var bg = tp.AddComponent<TiwazPatch>();
            bg.Look = true;
            bg.Arm(null, 1, charge, secs);
            TiwazShot.Puff(pos);
            Received++;
        }

        /// <summary>
        /// Must be called right after AddComponent, since Update relies on the times, radius and
        /// ring set here.
        /// </summary>
        internal void Arm(Player caster, int level, float charge, float seconds)
        {
            _caster = caster;
            _level = level;
            _charge = charge;
            _radius = RuneOfTiwazPlugin.PatchRadiusFor(charge);
            _born = UnityEngine.Time.time;
            _until = UnityEngine.Time.time + seconds;
            _ring = MagiaRuniczna.MagiaBeam.Ring(transform,
                new UnityEngine.Color(0.62f, 0.40f, 0.95f, 0.55f));
            var lt = gameObject.AddComponent<UnityEngine.Light>();
            lt.type = UnityEngine.LightType.Point;
            lt.color = new UnityEngine.Color(0.62f, 0.35f, 0.9f);
            // Example: charge 0.5 gives intensity 0.9.
            lt.intensity = 0.55f + 0.7f * UnityEngine.Mathf.Clamp01(charge);
            lt.range = _radius * 1.6f;
            lt.shadows = UnityEngine.LightShadows.None;
        }

        /// <summary>
        /// Destroys the patch at expiry, fades the ring over its life, and every 0.4 seconds seals
        /// new hostile characters in range.
        /// </summary>
        void Update()
        {
            if (UnityEngine.Time.time >= _until)
            {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }
            // Example: born 0, ending 10, now 7.5 gives 0.25. The 0.2 floor guards against
            // dividing by a near-zero lifetime.
            float life01 = UnityEngine.Mathf.Clamp01((_until - UnityEngine.Time.time) / UnityEngine.Mathf.Max(0.2f, _until - _born));
            MagiaRuniczna.MagiaBeam.LayRing(_ring, transform.position, _radius, new UnityEngine.Color(0.62f, 0.40f, 0.95f, 0.40f * life01));
            if (Look) return;
            float now = UnityEngine.Time.time;
            if (now < _next) return;
            _next = now + 0.4f;
            // A missing caster leaves the ID at 0 for the hostility check.
            long cid = 0;
            try { if (_caster != null) cid = _caster.GetPlayerID(); }
            catch (Exception ex) { MagiaLog.Site("RuneOfTiwaz/TiwazShot.Update#1", ex); }
            var list = MagiaRuniczna.MagiaBeam.Collect(transform.position,
                transform.position + UnityEngine.Vector3.up * 0.2f, _radius);
            for (int i = 0; i < list.Count; i++)
            {
                Character c = list[i];
                if (c == null || _hit.Contains(c)) continue;
                if (!MagiaRuniczna.MagiaHostileFilter.IsValidEnemy(c, cid)) continue;
                _hit.Add(c);
                float slowDur; int bleed; bool refresh;
                // The output values from TiwazSeal.Apply are not used here.
                TiwazSeal.Apply(_caster, c, _level, _charge,
                    out slowDur, out bleed, out refresh);
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Audio;

namespace MagiaRuniczna
{
    // Blast spreading from the caster: for 6 s the wave burns living creatures in range every 0.5 s
    // and also hits trees. Pillars of light stand over the caster and over struck creatures.
    internal static class MagiaPozoga
    {
        internal const float Seconds = 6f;
        internal const float TickSeconds = 0.5f;
        /// <summary>
        /// 6 s / 0.5 s gives 12 ticks; tick numbers in Reached and KillTime run 1..12.
        /// </summary>
        internal const int Ticks = (int)(Seconds / TickSeconds);
        internal const float DefaultCost = 400f;
        internal const float DefaultCooldown = 60f;

        internal const float DefaultFullRadius = 40f;
        internal const float DefaultWaveRadius = 70f;
        internal const float DefaultWaveSeconds = 1.2f;
        internal const float DefaultEdgeMul = 0.25f;
        internal const int MaxEnemyPillars = 24;
        internal const float FlameSeconds = 3f;
        internal const float PlayerPillarHeight = 16f;
        internal const float EnemyPillarHeight = 9f;

        internal const int MaxTreesPerFrame = 6;
        internal const int DefaultMaxTrees = 120;
        internal const int MaxMeatStacks = 30;
        internal const int MaxSpawners = 12;
        internal const int DefaultMaxSmall = 200;
        internal const float LogRescanUntil = 4f;
        internal const float TreeRetrySeconds = 0.6f;
        internal const int TreeMaxHits = 3;
        internal const int MeatTick = 3;

        // The sound lasts past the blow by a ringing tail.
        internal const float SoundTailSeconds = 1.8f;
        internal const float SoundSeconds = Seconds + SoundTailSeconds;
        internal const float DefaultShake = 1.2f;
        internal const float DefaultShakeRange = DefaultWaveRadius;
        internal const float DefaultSoundVolume = 0.80f;

        // Number of air-pressure waves (see WaveStart/WaveDuration).
        internal const int WaveCount = 4;

        // Wave travels. A point at distance d from the centre is reached at time t
        // when max * t / secs >= d. Before that it does not burn, does not tick, has no shake:
        // spatial and time effects use exactly the same wavefront.
        internal static float WaveRadius(float t, float max, float secs)
        {
            // A zero or negative duration returns 0, so nothing is ever reached rather than
            // dividing by zero.
            if (t <= 0f || secs <= 0f) return 0f;
            // Linear front. With max 70 and secs 1.2 it reaches 29.2 at t = 0.5 and the full 70 at
            // t = 1.2, then stays at 70.
            float r = max * t / secs;
            return r < max ? r : max;
        }

        // Full strength up to the full radius, then falls linearly to edge at max.
        internal static float Falloff(float d, float full, float max, float edge)
        {
            if (d <= full) return 1f;
            // When max <= full there is no slope, so anything past full gets edge directly and the
            // division below never divides by zero.
            if (d >= max || max <= full) return edge;
            // Linear between full and max. With full 40, max 70 and edge 0.25, d = 55 gives f =
            // 0.5 and a multiplier of 0.625.
            float f = (d - full) / (max - full);
            return 1f + (edge - 1f) * f;
        }

        // Will the wave already come? (tick = number of the half-second, 1..12).
        internal static bool Reached(float d, int tick, float max, float secs)
            => d <= WaveRadius(tick * TickSeconds, max, secs);

        // Damage per second for one creature: flat value plus % of max health (capped), scaled for bosses.
        internal static float CreatureRate(float flat, float pct, float cap, float maxHp, bool boss, float bossFactor = 1f)
        {
            // The percentage part is skipped for non-positive max health. With pct 0.02 and maxHp
            // 1000 that is 20, then capped at cap before the flat part is added.
            float r = maxHp > 0f ? maxHp * pct : 0f;
            if (r > cap) r = cap;
            float b = flat + r;
            return boss ? b * bossFactor : b;
        }

        // Damage for one tick at distance d.
        internal static float CreatureTick(float rate, float d, float full, float max, float edge)
            => rate * TickSeconds * Falloff(d, full, max, edge);

        // After how many seconds it dies (-1 = will not die within 6 s). Counts whole ticks.
        internal static float KillTime(float hp, float rate, float d, float full, float max, float secs, float edge)
        {
            float left = hp;
            for (int i = 1; i <= Ticks; i++)
            {
                // Ticks before the front arrives do no damage, so a far creature loses its early
                // ticks. At d = 60 with max 70 and secs 1.2 the first tick that counts is tick 3
                // (t = 1.5).
                if (!Reached(d, i, max, secs)) continue;
                left -= CreatureTick(rate, d, full, max, edge);
                // The result is always a whole multiple of 0.5 s because damage lands only on
                // ticks.
                if (left <= 0f) return i * TickSeconds;
            }
            return -1f;
        }

        // Level from two values: the weaker of the two counts. 1..4.
        internal static int LevelOf(int potential, int resonance)
        {
            // A value below 1 still gives level 1, and anything above 4 is held at 4.
            int n = potential < resonance ? potential : resonance;
            return n < 1 ? 1 : (n > 4 ? 4 : n);
        }

        // What the world can be at that point.
        internal enum WorldKind { None, Tree, Spawner, Log, Stump, Bush, Young }

        // Kind of a world object from its components. Buildings never count.
        internal static WorldKind Classify(bool wearNTear, bool piece, bool treeBase, bool treeLog, bool destructibleTree,
            bool spawner, bool stump, bool bush = false, bool young = false)
        {
            // The order decides ties. Building components win over everything, then stump, log,
            // tree base and spawner, in that order.
            if (wearNTear || piece) return WorldKind.None; // building
            if (stump) return WorldKind.Stump;
            if (treeLog) return WorldKind.Log;
            if (treeBase) return WorldKind.Tree;
            if (spawner) return WorldKind.Spawner;
            // young trees come before the destructible tree check
            if (young) return WorldKind.Young;
            // trunk with a destructible tree flag but no TreeBase
            if (destructibleTree) return WorldKind.Tree;
            if (bush) return WorldKind.Bush;
            return WorldKind.None;
        }

        // Bush by name (bush / shrub), excluding rocks, ore, nests and piles.
        internal static bool IsBushName(string n)
        {
            if (string.IsNullOrEmpty(n)) return false;
            string l = n.ToLowerInvariant();
            // The exclusions run before the bush test, so a name containing both "bush" and e.g.
            // "rock" is not a bush.
            if (l.Contains("rock") || l.Contains("stone") || l.Contains("_ore") || l.Contains("ore_") || l.EndsWith("ore") ||
                l.Contains("scrap") || l.Contains("mound") || l.Contains("nest") || l.Contains("pile"))
                return false;
            return l.Contains("bush") || l.Contains("shrub");
        }

        // Small tree by name, excluding saplings, logs, stumps, rocks and nests.
        internal static bool IsYoungTreeName(string n)
        {
            if (string.IsNullOrEmpty(n)) return false;
            string l = n.ToLowerInvariant();
            // "small" is required. Every other check only narrows the names that already contain
            // it.
            if (!l.Contains("small")) return false;
            if (l.Contains("sapling") || l.Contains("log") || l.Contains("stub") || l.Contains("stump") ||
                l.Contains("rock") || l.Contains("stone") || l.Contains("nest") || l.Contains("sack"))
                return false;
            return l.Contains("tree") || l.Contains("beech") || l.Contains("birch") || l.Contains("oak") ||
                   l.Contains("fir") || l.Contains("pine") || l.Contains("ygga") || l.Contains("shoot");
        }

        // Classify from prefab flags; bushes and young trees count only when destructible and hittable.
        internal static WorldKind ClassifyPrefab(string name, bool wearNTear, bool piece, bool treeBase, bool treeLog,
            bool destructible, bool destructibleTree, bool spawner, bool takesHit)
        {
            // Bushes and young trees need all of these: destructible, not a tree or log, a
            // matching name and able to take hits. A name match alone is not enough.
            bool bush = destructible && !treeBase && !treeLog && IsBushName(name) && takesHit;
            bool young = destructible && !treeBase && !treeLog && IsYoungTreeName(name) && takesHit;
            // A spawner counts only when it is also destructible. The stump flag comes only from
            // the name.
            return Classify(wearNTear, piece, treeBase, treeLog, destructibleTree, destructible && spawner,
                IsStumpName(name), bush, young);
        }

        internal static void ApplyHitType(HitData hit, int type, float v)
        {
            // For a non-chop type the chop part is cleared first, so only the chosen type carries
            // v.
            if (type != 0) hit.m_damage.m_chop = 0f;
            switch (type)
            {
                case 1: hit.m_damage.m_blunt = v; break;
                case 2: hit.m_damage.m_slash = v; break;
                case 3: hit.m_damage.m_pierce = v; break;
                case 4: hit.m_damage.m_pickaxe = v; break;
                default: hit.m_damage.m_chop = v; break;
            }
        }

        // Damage type by resistance: chop whenever it does any damage, otherwise the strongest of
        // blunt/slash/pierce/pickaxe (1..4). -1 = immune to everything.
        internal static int PickHitType(HitData.DamageModifier chop, HitData.DamageModifier blunt, HitData.DamageModifier slash,
            HitData.DamageModifier pierce, HitData.DamageModifier pickaxe)
        {
            // Chop wins whenever it lets through more than 1% of the damage, even when another
            // type would do more.
            if (ModifierMul(chop) > 0.01f) return 0;
            float[] xs = { ModifierMul(blunt), ModifierMul(slash), ModifierMul(pierce), ModifierMul(pickaxe) };
            // The threshold of 0.01 means a type must let some damage through. If none does, best
            // stays -1.
            int best = -1; float bv = 0.01f;
            for (int i = 0; i < xs.Length; i++)
                if (xs[i] > bv) { bv = xs[i]; best = i + 1; }
            return best;
        }

        internal static bool IsStumpName(string n)
        {
            if (string.IsNullOrEmpty(n)) return false;
            return n.IndexOf("stub", StringComparison.OrdinalIgnoreCase) >= 0
                   || n.IndexOf("stump", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Raw meat or fish by name; never cooked food.
        internal static bool IsMeatName(string n)
        {
            if (string.IsNullOrEmpty(n)) return false;
            // Cooked, grilled and dough names are rejected before the meat test, so names
            // containing "meat" in those forms are not raw meat.
            if (n.IndexOf("cooked", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("grilled", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("dough", StringComparison.OrdinalIgnoreCase) >= 0)
                return false;
            return n.IndexOf("meat", StringComparison.OrdinalIgnoreCase) >= 0
                   || n.IndexOf("necktail", StringComparison.OrdinalIgnoreCase) >= 0
                   || n.StartsWith("fish", StringComparison.OrdinalIgnoreCase);
        }

        // Inside the full radius and already reached by the wave at this tick.
        internal static bool WorldReached(float d, float full, int tick, float max, float secs)
            => d <= full && Reached(d, tick, max, secs);

        // Inside the full radius and already reached by the wave at time t.
        internal static bool TreeReachedAt(float d, float full, float t, float max, float secs)
            => d <= full && d <= WaveRadius(t, max, secs);

        // Amount per tick from a per-second value.
        internal static float WorldTick(float perSecond) => perSecond * TickSeconds;

        // Budget: ids already in the set pass; new ones only while the set is below cap.
        internal static bool Admit(HashSet<int> set, int id, int cap)
        {
            // A null set admits nothing.
            if (set == null) return false;
            // Ids already admitted pass again, so repeated ticks on the same object do not use
            // more of the budget.
            if (set.Contains(id)) return true;
            // New ids are refused once the set holds cap entries.
            if (set.Count >= cap) return false;
            set.Add(id);
            return true;
        }

        // Damage multiplier for a resistance: what actually reaches the health.
        internal static float ModifierMul(HitData.DamageModifier m)
        {
            switch (m)
            {
                case HitData.DamageModifier.SlightlyResistant: return 0.75f;
                case HitData.DamageModifier.Resistant: return 0.5f;
                // VeryResistant reuses DefaultEdgeMul, so it is 0.25.
                case HitData.DamageModifier.VeryResistant: return DefaultEdgeMul;
                case HitData.DamageModifier.SlightlyWeak: return 1.25f;
                case HitData.DamageModifier.Weak: return 1.5f;
                case HitData.DamageModifier.VeryWeak: return 2f;
                case HitData.DamageModifier.Immune: return 0f;
                case HitData.DamageModifier.Ignore: return 0f;
                default: return 1f; // Normal
            }
        }

        // Minimal chop for a creature to die in one hit; when chop does nothing, the minimum.
        internal static float LethalChop(float hp, float chopMul, float minimum)
        {
            // With chop at or near zero no amount helps, so the minimum is returned.
            if (chopMul <= 0.01f || hp <= 0f) return minimum;
            // 5% margin plus 1 over the exact amount needed. With hp 100 and chop ×0.5 that is 100
            // / 0.5 × 1.05 + 1 = 211.
            float need = hp / chopMul * 1.05f + 1f;
            return need > minimum ? need : minimum;
        }

        internal static bool TierOk(int tier, int minTier) => tier >= minTier;

        // Fire grows fast and then dims at the end. 0..1.
        internal static float Ramp(float age)
        {
            if (age <= 0f) return 0f;
            // Growth runs over 4.5 s with exponent 1.6. At 2.25 s grow is 0.5 and the ramp about
            // 0.33.
            float grow = Mathf.Clamp01(age / 4.5f);
            // The fade starts at 5.2 s and reaches 0 at 6.2 s.
            float die = Mathf.Clamp01((6.2f - age) / 1f);
            return Mathf.Pow(grow, 1.6f) * die;
        }

        // Camera shake strength at distance d: 0 outside the range or before the wave arrives.
        internal static float ShakeStrength(float age, float d, float wave, float waveSecs, float baseStrength = DefaultShake)
        {
            if (baseStrength <= 0f || d > DefaultShakeRange) return 0f;
            // Same arrival time as the wavefront. At d = 35 with wave 70 and secs 1.2 the shake
            // starts at 0.6 s. Wave is held at least 1 so it never divides by zero.
            if (age < d / Mathf.Max(1f, wave) * waveSecs) return 0f;
            // The base strength is clamped to 0..1.6 before the fire ramp scales it.
            return Mathf.Clamp(baseStrength, 0f, 1.6f) * Ramp(age);
        }

        // Volume of the sound by time after release: rises until the strike at 6 s,
        // then a decaying ring on the tail. 0..1.
        internal static float SoundEnvelope(float t)
        {
            if (t <= 0f) return 0f;
            const float strike = Seconds;
            if (t < strike)
                return 0.10f + 0.90f * Mathf.Pow(t / strike, 1.5f);
            // The ring decays by e^-2.4 per second after the strike.
            float ring = Mathf.Exp(-(t - strike) * 2.4f);
            // The last 0.25 s before SoundSeconds (7.8 s) fade to exactly 0, so the clip ends
            // silent.
            float die = Mathf.Clamp01((SoundSeconds - t) / DefaultEdgeMul);
            return ring * die;
        }

        // Wavefronts: the i-th starts 0.45 s after the previous one and lasts longer.
        internal static float WaveStart(int i) => i * 0.45f;
        /// <summary>
        /// Later waves are slower. Wave 3 starts at 1.35 s and with waveSecs 1.2 lasts 1.2 × 1.9 =
        /// 2.28 s.
        /// </summary>
        internal static float WaveDuration(int i, float waveSecs) => waveSecs * (1f + 0.3f * i);

        /// <summary>
        /// Duration is held at least 0.1 s to avoid dividing by zero. Progress before a wave's
        /// start clamps to 0.
        /// </summary>
        internal static float WaveProgress(int i, float age, float waveSecs)
            => Mathf.Clamp01((age - WaveStart(i)) / Mathf.Max(0.1f, WaveDuration(i, waveSecs)));

        // Air bubble radius: ease-out growth to max.
        internal static float BubbleRadius(float f, float max)
        {
            f = Mathf.Clamp01(f);
            // Ease-out: at f = 0.5 the radius is already 0.75 of max.
            float easeOut = 1f - (1f - f) * (1f - f);
            return max * easeOut;
        }

        // Fades in quickly, then out; 0 at both ends.
        internal static float BubbleAlpha(float f)
        {
            if (f <= 0f || f >= 1f) return 0f;
            // Fades in over the first 8% of progress. At f = 0.04 the result is 0.5 × 0.96^1.4,
            // about 0.47.
            return Mathf.Clamp01(f / 0.08f) * Mathf.Pow(1f - f, 1.4f);
        }
    }

    // Visuals of the blow: rings, a pillar over the caster and one over each struck creature, a light,
    // sound and camera shake.
    internal sealed class MagiaPozogaFx : MonoBehaviour
    {
        private const int RingSlots = 3;
        private const int RingPoints = 72;

        /// <summary>
        /// One additive material shared by every line of every cast. It is created once.
        /// </summary>
        private static Material s_mat;

        private sealed class Pillar
        {
            public LineRenderer Core;
            public LineRenderer Halo;
            public Entry E;
            public bool Own;
            public float Born = -1f;
        }

        internal sealed class Entry
        {
            public Character C;
            public ZDOID Id;
            public float Delay;
        }

        private readonly LineRenderer[] _rings = new LineRenderer[RingSlots];
        /// <summary>
        /// One slot for the caster's own pillar plus up to MaxEnemyPillars for creatures.
        /// </summary>
        private readonly List<Pillar> _pillars = new List<Pillar>(MagiaPozoga.MaxEnemyPillars + 1);
        private Player _caster;
        private Vector3 _center;
        private float _t0;
        private float _wave;
        private float _waveSecs;
        private Light _light;
        private MagiaPozogaWaves _waves;
        private bool _shakeOn;
        private float _shakeBase;
        private float _shakeMax;
        private float _shakeFirstAt = -1f;

        private static Material Mat()
        {
            // Sprites/Default is the fallback when the particle shader is not found.
            if (s_mat == null)
                s_mat = new Material(Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Sprites/Default"));
            return s_mat;
        }

        internal static void Spawn(Player caster, Vector3 center, float wave, float waveSecs, List<Entry> enemies)
        {
            var go = new GameObject("MR_Pozoga");
            var fx = go.AddComponent<MagiaPozogaFx>();
            fx._caster = caster;
            fx._center = center;
            fx._wave = wave;
            // At least 0.2 s, so later divisions by the wave time stay finite.
            fx._waveSecs = Mathf.Max(0.2f, waveSecs);
            fx._t0 = Time.time;
            fx.Build(enemies);
            fx.StartSoundAndShake();
        }

        // Sound and shake only where there is a player (not on a dedicated server).
        private void StartSoundAndShake()
        {
            try
            {
                // On a dedicated server nothing is heard or seen, so sound and shake are skipped.
                // A failure in this check is logged and the effects go ahead.
                if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
            }
            catch (Exception e) { MagiaLog.Site("MagiaPozogaFx.Dedicated", e); }

            float vol = MagiaBindrune.PozogaVolume != null ? MagiaBindrune.PozogaVolume.Value : MagiaPozoga.DefaultSoundVolume;
            bool shake = MagiaBindrune.PozogaShake == null || MagiaBindrune.PozogaShake.Value;
            _shakeBase = MagiaBindrune.PozogaShakeStrength != null ? MagiaBindrune.PozogaShakeStrength.Value : MagiaPozoga.DefaultShake;

            float dist = -1f;
            try
            {
                var cam = GameCamera.instance;
                if (cam != null) dist = Vector3.Distance(cam.transform.position, _center);
            }
            catch (Exception e) { MagiaLog.Site("MagiaPozogaFx.ShakeDist", e); }

            // Shake is decided once at cast from the camera distance. A camera that comes into
            // range later does not turn it on.
            _shakeOn = shake && _shakeBase > 0.001f && dist >= 0f && dist <= MagiaPozoga.DefaultShakeRange;
            bool sound = MagiaPozogaSound.Play(_center, vol);

            MagiaRunicznaPlugin.Log?.LogInfo(
                "[Magia] Pożoga: dźwięk " + (sound
                    ? "uruchomiony (głośność " + vol.ToString("0.00") + ", " + MagiaPozoga.Seconds.ToString("0")
                      + " s + ogon " + MagiaPozoga.SoundTailSeconds.ToString("0.0") + " s)"
                    : "pominięty (głośność 0 albo brak clipu)")
                + ", drżenie kamery " + (_shakeOn
                    ? "włączone (odległość od środka " + dist.ToString("0") + " m, siła bazowa " + _shakeBase.ToString("0.00") + ")"
                    : (shake ? "pominięte (poza zasięgiem " + MagiaPozoga.DefaultShakeRange.ToString("0") + " m albo brak kamery)" : "wyłączone w ustawieniach"))
                + ", rzucający " + (_caster != null && _caster == Player.m_localPlayer ? "ja" : "inny gracz"));
        }

        private LineRenderer Line(string n, float w, int points)
        {
            var go = new GameObject(n);
            go.transform.SetParent(transform, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.sharedMaterial = Mat();
            lr.useWorldSpace = true;
            lr.positionCount = points;
            lr.startWidth = lr.endWidth = w;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            // Lines start hidden and are shown only when an update places them.
            lr.enabled = false;
            return lr;
        }

        private void Build(List<Entry> enemies)
        {
            for (int i = 0; i < RingSlots; i++)
            {
                _rings[i] = Line("pierscien", 1.6f, RingPoints);
                // Loop closes each ring from the last point back to the first.
                _rings[i].loop = true;
            }

            // The own pillar is born at 0 and appears immediately. Creature pillars wait for their
            // Delay.
            var own = new Pillar { Own = true, Born = 0f };
            own.Core = Line("slup", 2.2f, 2);
            own.Halo = Line("poswiata", 5.5f, 2);
            _waves = new MagiaPozogaWaves(transform, _center, _wave, _waveSecs);
            _pillars.Add(own);

            var light = new GameObject("swiatlo");
            light.transform.SetParent(transform, false);
            _light = MagiaGraphics.Track(light.AddComponent<Light>());
            _light.type = LightType.Point;
            _light.color = new Color(1f, 0.5f, 0.15f);
            _light.range = 30f;
            _light.intensity = 5f;
            _light.shadows = LightShadows.None;

            if (enemies != null)
                for (int i = 0; i < enemies.Count && _pillars.Count <= MagiaPozoga.MaxEnemyPillars; i++)
                {
                    var p = new Pillar { E = enemies[i] };
                    p.Core = Line("slupWroga", 1.2f, 2);
                    p.Halo = Line("poswiataWroga", 3.2f, 2);
                    _pillars.Add(p);
                }
        }

        private static Vector3 Ground(Vector3 p, float lift)
        {
            float g = p.y;
            try
            {
                // Uses the terrain height when the zone system exists, otherwise the given height.
                // A failure falls back to the given height.
                if (ZoneSystem.instance != null) g = ZoneSystem.instance.GetGroundHeight(p);
            }
            catch (Exception e) { MagiaLog.Site("MagiaPozogaFx.Ground", e); }
            return new Vector3(p.x, g + lift, p.z);
        }

        private static void Paint(LineRenderer lr, Color c, float a)
        {
            c.a *= Mathf.Clamp01(a);
            lr.startColor = c;
            // End alpha is 0, so each line fades out toward its far end.
            lr.endColor = new Color(c.r, c.g * 0.6f, c.b * 0.5f, 0f);
        }

        private void LateUpdate()
        {
            float age = Time.time - _t0;
            // Everything is faded by 6.5 s. The object is destroyed a little after that.
            if (age > 6.6f)
            {
                Destroy(gameObject);
                return;
            }
            // Fade-out factor: 1 until 6.0 s, 0 at 6.5 s.
            float end = Mathf.Clamp01((6.5f - age) / 0.5f);

            UpdateRings(age, end);
            if (_waves != null) _waves.Tick(age, end);
            UpdateShake(age);
            for (int i = 0; i < _pillars.Count; i++) UpdatePillar(_pillars[i], age, end);
        }

        // Shake from the centre, once the wave has reached the camera.
        private void UpdateShake(float age)
        {
            if (!_shakeOn) return;
            try
            {
                var cam = GameCamera.instance;
                if (cam == null) return;
                float d = Vector3.Distance(cam.transform.position, _center);
                float s = MagiaPozoga.ShakeStrength(age, d, _wave, _waveSecs, _shakeBase);
                if (s <= 0.001f) return;
                // Only the local camera is shaken. The strength already includes the wave arrival
                // and the fire ramp.
                cam.AddShake(_center, MagiaPozoga.DefaultShakeRange, s, true);
                if (_shakeFirstAt < 0f) _shakeFirstAt = age;
                if (s > _shakeMax) _shakeMax = s;
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaPozogaFx.UpdateShake", e);
                _shakeOn = false; // stop after the first failure, do not fail every frame
            }
        }

        private void OnDestroy()
        {
            // Logs only when a shake actually played.
            if (_shakeFirstAt < 0f) return;
            // How long the jolt actually played, and how hard — to calibrate it from a real log, not by eye.
            MagiaRunicznaPlugin.Log?.LogInfo(
                "[Magia] Pożoga: drżenie kamery trwało od " + _shakeFirstAt.ToString("0.0") + " s, najsilniej siła "
                + _shakeMax.ToString("0.00") + " (obrót kamery do ok. " + (_shakeMax * _shakeMax * _shakeMax).ToString("0.0") + " stopnia)");
        }

        // Rings for the last few started ticks; slots are reused round-robin.
        private void UpdateRings(float age, float end)
        {
            // Each tick starts a new ring. Only the last RingSlots started ticks are drawn, and
            // tick indices stop at Ticks - 1 (11).
            int lastStarted = Mathf.Max(0, Mathf.FloorToInt(age / MagiaPozoga.TickSeconds));
            int firstShown = Mathf.Max(0, lastStarted - RingSlots + 1);
            for (int tk = firstShown; tk <= lastStarted && tk < MagiaPozoga.Ticks; tk++)
            {
                // tk % 3 reuses a slot once its tick falls out of the window.
                var lr = _rings[tk % RingSlots];
                float r = MagiaPozoga.WaveRadius(age - tk * MagiaPozoga.TickSeconds, _wave, _waveSecs);
                // A ring that has reached the full radius is hidden instead of drawn at the edge.
                if (r >= _wave) { lr.enabled = false; continue; }

                lr.enabled = true;
                lr.widthMultiplier = Mathf.Lerp(1.4f, 3.6f, r / _wave);
                Paint(lr, new Color(1f, 0.55f, 0.14f), (1f - r / _wave * 0.75f) * end);
                for (int i = 0; i < RingPoints; i++)
                {
                    float a = i * 2f * Mathf.PI / RingPoints;
                    // The tick number shifts the noise, so rings drawn together wobble
                    // differently.
                    float wob = Mathf.PerlinNoise(i * 0.45f + tk * 9.1f, age * 3.2f) * 1.6f;
                    lr.SetPosition(i, Ground(_center + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r), 0.35f + wob));
                }
            }
        }

        // One pillar: grows to its height and follows the caster or the creature.
        private void UpdatePillar(Pillar p, float age, float end)
        {
            Vector3 foot; float height, grow;
            if (p.Own)
            {
                foot = _caster != null ? _caster.transform.position : _center;
                height = MagiaPozoga.PlayerPillarHeight;
                grow = Mathf.Clamp01(age / 0.4f);
                _light.transform.position = foot + Vector3.up * 1.5f;
                _light.intensity = 5f * (0.6f + 0.4f * MagiaPozoga.Ramp(age)) * end
                                 * (1f + 0.12f * Mathf.Sin(age * 9f));
            }
            else
            {
                // Each creature's pillar waits until its Delay has passed.
                if (age < p.E.Delay) return;
                // Creatures given only by network id are looked up here, and the lookup repeats
                // every frame until it succeeds.
                if (p.E.C == null && p.E.Id != ZDOID.None && ZNetScene.instance != null)
                {
                    var inst = ZNetScene.instance.FindInstance(p.E.Id);
                    if (inst != null) p.E.C = inst.GetComponent<Character>();
                }
                // A dead or missing creature hides its pillar. Born stays set, so a creature that
                // comes back does not replay the growth.
                if (p.E.C == null || p.E.C.IsDead())
                { p.Core.enabled = false; p.Halo.enabled = false; return; }
                if (p.Born < 0f) p.Born = age;
                foot = p.E.C.transform.position;
                height = MagiaPozoga.EnemyPillarHeight;
                grow = Mathf.Clamp01((age - p.Born) / 0.3f);
            }

            // The hash gives each pillar its own pulse phase.
            float pulse = 1f + 0.12f * Mathf.Sin(age * 11f + p.GetHashCode());
            Vector3 a0 = foot - Vector3.up * 0.2f;
            Vector3 a1 = foot + Vector3.up * (height * grow * pulse);
            p.Core.enabled = p.Halo.enabled = true;
            p.Core.SetPosition(0, a0); p.Core.SetPosition(1, a1);
            p.Halo.SetPosition(0, a0); p.Halo.SetPosition(1, a1);
            if (p.Own)
            {
                float w = 0.6f + 0.4f * MagiaPozoga.Ramp(age);
                p.Core.widthMultiplier = w;
                p.Halo.widthMultiplier = w * (1f + 0.1f * Mathf.Sin(age * 7f));
            }
            Paint(p.Core, new Color(1f, 0.9f, 0.55f), end);
            Paint(p.Halo, new Color(1f, 0.4f, 0.08f), end * 0.5f);
        }
    }

    // Synthesized blast sound, played once per cast. Built once on first cast.
    internal static class MagiaPozogaSound
    {
        private const int Rate = 22050;

        private static AudioClip s_clip;
        private static MethodInfo s_setData;
        private static AudioMixerGroup s_mixer;
        private static bool s_mixerTried;
        internal static int Played;

        // Clip length: the blow plus the ringing tail.
        internal static float ClipSeconds => MagiaPozoga.SoundSeconds;

        // Lazily built clip: low tones, filtered noise, crackle and a short chirp at the start.
        internal static AudioClip Clip()
        {
            if (s_clip != null) return s_clip;
            // 7.8 s × 22050 = 171990 mono samples.
            int n = (int)(ClipSeconds * Rate);
            var buf = new float[n];
            // Fixed seed, so every build produces the same clip.
            var rand = new System.Random(4015);

            // Two chained low-pass filters on white noise and three tones rising over the blow.
            float lpF = 0f, lpS = 0f, agitation = 0f;
            float w1 = 0f, w2 = 0f, w3 = 0f;
            float crackle = 0f, crackleEnv = 0f, crackleNext = 0f;

            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float env = MagiaPozoga.SoundEnvelope(t);
                float pst = Mathf.Clamp01(t / MagiaPozoga.Seconds);

                float noise = (float)(rand.NextDouble() * 2.0 - 1.0);
                // Phases are accumulated per sample, so frequency sweeps stay continuous.
                w1 += 2f * Mathf.PI * (36f + 14f * pst + 1.6f * Mathf.Sin(t * 2.3f)) / Rate;
                w2 += 2f * Mathf.PI * (53f + 22f * pst + 2.2f * Mathf.Sin(t * 3.1f + 1f)) / Rate;
                w3 += 2f * Mathf.PI * (79f + 34f * pst) / Rate;
                float tone = 0.55f * Mathf.Sin(w1) + 0.38f * Mathf.Sin(w2) + 0.2f * pst * Mathf.Sin(w3);

                float lpcF = Mathf.Lerp(0.015f, 0.12f, pst) * (1f + 0.25f * Mathf.Sin(t * 5.3f));
                // Two one-pole low passes in series. The cutoff opens as the blow progresses, so
                // the rumble brightens.
                lpF += lpcF * (noise - lpF);
                lpS += lpcF * (lpF - lpS);
                float slow = lpS * (2.4f + 3.2f * pst);

                // Sparse random crackle, high-pass filtered.
                float crackleGap = 0.00025f + 0.0016f * pst * pst;
                // Crackle chance per sample grows from 0.00025 to 0.00185. Each pop then decays by
                // 0.9985 per sample.
                if (rand.NextDouble() < crackleGap) crackleNext = 0.9f * (0.4f + (float)rand.NextDouble());
                crackleNext *= 0.9985f;
                float spark = noise * crackleNext;
                // A leaky difference of successive sparks acts as a high pass.
                agitation = 0.85f * (agitation + spark - crackleEnv);
                crackleEnv = spark;

                float attack;
                if (t < 0.7f)
                {
                    // Integrated frequency of a chirp falling from about 70 Hz to 32 Hz over the
                    // first 0.7 s.
                    float warn = 32f * t + 38f * (1f - Mathf.Exp(-t * 7f)) / 7f;
                    attack = Mathf.Sin(2f * Mathf.PI * warn) * Mathf.Exp(-t * 5.5f) * 1.1f;
                }
                else attack = 0f;

                // Half-sine window over the first 1.6 s shapes the early crackle.
                float stroke = t < 1.6f ? Mathf.Sin(Mathf.PI * Mathf.Clamp01(t / 1.6f)) : 0f;
                crackle += (0.05f + 0.12f * stroke) * (noise - crackle);
                float crackleOut = crackle * stroke * 2.2f;

                // A 2 Hz swell, the 0.5 s tick rate, growing deeper as the blow goes on.
                float susHum = 1f + (0.08f + 0.14f * pst) * Mathf.Sin(2f * Mathf.PI * t / 0.5f);

                buf[i] = (tone * (0.55f + 0.6f * pst) + slow * 0.9f + agitation * 0.35f * (0.3f + pst)) * env * susHum + attack + crackleOut * 0.7f * Mathf.Clamp01(env + 0.3f);
            }

            // Soft clip, normalize to headroom, zero the last sample.
            float peak = 0.0001f;
            for (int i = 0; i < n; i++)
            {
                // tanh soft-clips the sum before normalization.
                buf[i] = (float)System.Math.Tanh(buf[i] * 0.9f);
                peak = Mathf.Max(peak, Mathf.Abs(buf[i]));
            }
            // Peak starts at 0.0001, so an all-silent buffer never divides by zero.
            float gain = 0.9f / peak;  // headroom below 1; volume control separately
            for (int i = 0; i < n; i++) buf[i] *= gain;
            buf[n - 1] = 0f;

            var clip = AudioClip.Create("MR_PozogaRyk", n, 1, Rate, false);
            // The SetData method is looked up once and cached.
            if (s_setData == null)
            {
                s_setData = typeof(AudioClip).GetMethod("SetData", BindingFlags.Public | BindingFlags.Instance, null,
                    new[] { typeof(float[]), typeof(int) }, null);
            }
            s_setData?.Invoke(clip, new object[] { buf, 0 });
            s_clip = clip;
            return clip;
        }

        // SFX mixer group of the master mixer. Fallback: ambience mixer group.
        private static AudioMixerGroup Mixer()
        {
            // The lookup runs once, and only after AudioMan exists. Calls before that return null
            // and try again later.
            if (s_mixerTried) return s_mixer;
            if (AudioMan.instance == null) return null;
            s_mixerTried = true;
            try
            {
                var master = AudioMan.instance.m_masterMixer;
                if (master != null)
                {
                    var hit = master.FindMatchingGroups("SFX");
                    if (hit != null && hit.Length > 0) s_mixer = hit[0];
                }
                // The ambience group is used only when no SFX group is found.
                if (s_mixer == null) s_mixer = AudioMan.instance.m_ambientMixer;
            }
            catch (Exception e) { MagiaLog.Site("MagiaPozogaSound.Mixer", e); }
            return s_mixer;
        }

        // 3D sound above the centre with full reverb mix; the object is destroyed after the clip ends.
        internal static bool Play(Vector3 center, float volume)
        {
            // Near-zero volume plays nothing and reports false, so the log says the sound was
            // skipped.
            if (volume <= 0.001f) return false;
            try
            {
                var clip = Clip();
                if (clip == null) return false;
                var go = new GameObject("MR_PozogaDzwiek");
                go.transform.position = center + Vector3.up * 1.5f;
                var src = go.AddComponent<AudioSource>();
                src.playOnAwake = false;
                src.loop = false;
                var mixer = Mixer();
                if (mixer != null) src.outputAudioMixerGroup = mixer;
                src.spatialBlend = 1f;
                src.rolloffMode = AudioRolloffMode.Linear;
                src.minDistance = 10f;
                src.maxDistance = 110f;
                src.dopplerLevel = 0f;
                src.reverbZoneMix = 1f;
                src.clip = clip;
                src.volume = Mathf.Clamp01(volume);
                src.Play();
                // The source object removes itself 0.5 s after the clip ends.
                UnityEngine.Object.Destroy(go, clip.length + 0.5f);
                Played++;
                return true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaPozogaSound.Play", e); return false; }
        }
    }
}

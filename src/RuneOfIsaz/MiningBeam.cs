/*
 * Drives a channelled beam from the player's hand, once per frame through Tick. Tick first clears
 * the per-frame diagnostic properties, then looks for a metal deposit along the camera ray (and,
 * in concentrated mode, beneath terrain), applies timed damage to it, and runs a separate timer
 * for secondary damage to enemies and plain rock. When no metal is targeted but terrain is, Tick
 * digs terrain on its own timer, paying either from the cast-flow pool held in _digE or directly
 * from energy. Visual objects are built lazily under one persistent root by Ensure, placed by
 * UpdateVisual, hidden by Stop and destroyed by Dispose. All physics queries reuse preallocated
 * arrays, and layer masks are cached in statics on first use.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace RuneOfIsaz
{
    // Wiązka Izy: odkrywa minerały. Metal jest celem głównym; zwykła skała i przeciwnicy dostają
    // obrażenia pomocnicze. Tryb skupiony przebija teren w poszukiwaniu ukrytych złóż i kopie teren.
    // Dig jest scentralizowany w CastFlow; stary ręczny Eitr jest tylko fallbackiem.
    // Wizual: LineRenderer + cylinder fallback + cząsteczki + światło.
    internal class MiningBeam
    {
        /// <summary>
        /// In normal mode the core colour starts the line and the edge colour ends it; in
        /// concentrated mode UpdateVisual uses the concentrate colour as the core and the core
        /// colour as the edge.
        /// </summary>
        static readonly Color BeamCore = new Color(0.45f, 0.85f, 1f, 1f);
        static readonly Color BeamEdge = new Color(0.25f, 0.55f, 0.95f, 0.95f);
        static readonly Color BeamConcentrate = new Color(0.9f, 0.98f, 1f, 1f);

        // Metale i złoża. Kamień/głaz/drzewo/krzak/kość nie należą do tej listy.
        static readonly string[] MetalKeywords = {
            "copper", "tin", "silver", "ironscrap", "scrapiron", "mudpile", "iron_ore", "ironore",
            "obsidian", "flametal", "blackmetal", "meteorite", "silvervein"
        };
        /// <summary>
        /// IsMetalDeposit checks these before MetalKeywords, and only against the object name, so a
        /// name containing both kinds of word is rejected. The biome-deposit and ancient-metal
        /// checks run earlier and are not subject to this list. The list is also passed to the
        /// rejection-reason diagnostics.
        /// </summary>
        static readonly string[] ExcludeKeywords = {
            "tree", "log", "wood", "stub", "stump", "bush", "beech", "fir", "pine", "oak", "birch", "ancient",
            "ygg", "berry", "thistle", "dandelion", "mushroom", "bonepile", "skull"
        };

        /// <summary>
        /// -2 marks "not looked up yet", because LayerMask.NameToLayer returns -1 for a missing
        /// layer. A cached -1 therefore means no terrain layer exists, and IsTerrain falls back to
        /// the Heightmap search.
        /// </summary>
        static int s_terrainLayer = -2;

        /// <summary>
        /// ResolveDeposit fills at most one of Mr5, Mr and Dest, taking the first one found among
        /// the collider's parents in that priority. Root is the object carrying that component,
        /// while Col is the collider actually hit, which may be a child of Root.
        /// </summary>
        private struct Target
        {
            public Collider Col;
            // Punkt trafienia złoża.
            public Vector3 Point;
            /// <summary>
            /// Set only when the hit belongs to a MineRock5; ApplyDamage then maps Col to one of
            /// its hit areas.
            /// </summary>
            public MineRock5 Mr5;
            public MineRock Mr;
            public Destructible Dest;
            public GameObject Root;
        }

        /// <summary>
        /// Energy gathered through the cast flow for terrain digging. AdvanceDigFlow zeroes it
        /// after a gap of more than two frames, so stored energy does not carry over between
        /// separate digging sessions. It is reduced only after TryDigAt succeeds.
        /// </summary>
        private float _digE;
        private GameObject _root;
        private LineRenderer _beam;
        private Material _beamMat;
        private Transform _cyl;
        private Material _cylMat;
        private ParticleSystem _ps;
        private Light _glow;
        /// <summary>
        /// Time accumulated toward the next metal-damage tick. It is kept apart from _basicAccum so
        /// that enemy and rock damage keep their own rhythm.
        /// </summary>
        private float _lastTick;
        /// <summary>
        /// Earliest time the next sparkle sound may play. The dig path pushes it forward by 0.7 s
        /// and the metal-hit path by 0.85 s, so the two paths share one throttle.
        /// </summary>
        private float _sparkleAt;
        private float _nextHitLog;
        /// <summary>
        /// Time accumulated toward the next terrain dig. It is primed to a full tick when
        /// concentrated digging starts, so the first frame digs at once.
        /// </summary>
        private float _digAccum;
        /// <summary>
        /// True while the previous frame was a concentrated dig; Tick uses it to detect when
        /// digging has just begun.
        /// </summary>
        private bool _digWasConcentrated;

        /// <summary>
        /// True from Tick or ShowRemote until Stop.
        /// </summary>
        internal bool Active { get; private set; }

        // Diag HUD.
        internal float LastHitDist { get; private set; }
        internal bool HittingMetal { get; private set; }
        internal string LastTargetName { get; private set; }
        internal Vector3 EndPoint { get; private set; }
        internal int LastDamageHits { get; private set; }
        internal float LastAppliedDamage { get; private set; }
        internal string LastError { get; private set; }
        internal string LastDebugLine { get; private set; }
        /// <summary>
        /// Tick and ShowRemote clamp this to at least 0.1. BasicDamage uses it as the enemy capsule
        /// radius source, and ApplyDamage uses half of it as the spread radius.
        /// </summary>
        internal float Width { get; private set; } = 0.5f;

        /// <summary>
        /// Starts far enough in the past that the first AdvanceDigFlow call sees a gap of more than
        /// two frames and clears _digE. For example, at frameCount 0 the gap is 0 - (-10) = 10.
        /// </summary>
        int _digFrame = -10;

        internal bool ThroughTerrain { get; private set; }
        internal float ThroughDepth { get; private set; }
        internal Vector3 TerrainEntry { get; private set; }
        internal bool HittingTerrain { get; private set; }
        internal bool LastDidDig { get; private set; }

        /// <summary>
        /// Reset to 1 every Tick and set from DifficultyFor only when a deposit is found. Tick
        /// divides metal damage by it.
        /// </summary>
        internal float LastDifficulty { get; private set; } = 1f;

        /// <summary>
        /// Scratch buffers for the NonAlloc queries. Results past each array's length are dropped,
        /// and every buffer is overwritten by the next query that uses it. _overlap is shared by
        /// the ApplyDamage spread and the FindUnderground capsule, which never run at the same
        /// time.
        /// </summary>
        private readonly RaycastHit[] _rayHits = new RaycastHit[32];
        private readonly Collider[] _overlap = new Collider[64];
        private readonly RaycastHit[] _deepHits = new RaycastHit[48];
        private readonly Collider[] _chars = new Collider[32];

        // Maska złóż szukanych pod terenem.
        static int DepositMask()
        {
            // Zero means "not computed yet". The mask leaves out terrain, so the deep raycast in
            // FindUnderground passes through the ground and reports only objects beneath it.
            if (s_depositMask == 0)
            {
                s_depositMask = LayerMask.GetMask("piece", "Default", "static_solid", "Default_small");
            }

            return s_depositMask;
        }

        // Aim maska: zawiera piece/Default z late-dodanymi prefabami modów.
        static int AimMask()
        {
            if (s_aimMask == 0)
            {
                // Includes terrain and vehicle layers, so the first hit can be the ground itself.
                // FindTarget and TryTerrainAim rely on this to get the entry point for underground
                // search and digging.
                s_aimMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid", "Default_small", "terrain", "vehicle");
            }

            return s_aimMask;
        }

        // Fallback: skała / teren.
        static int RockMask()
        {
            if (s_rockMask == 0)
            {
                // Used by the MineRock5 spread overlap. It also picks up terrain and other
                // objects, which ApplyDamage filters out by requiring a hit-area index on the same
                // vein.
                s_rockMask = LayerMask.GetMask("piece", "Default", "static_solid", "Default_small", "terrain");
            }

            return s_rockMask;
        }

        static int s_aimMask;
        static int s_rockMask;
        static int s_depositMask;
        /// <summary>
        /// Timer for BasicDamage, advanced every Tick whether or not metal is found.
        /// </summary>
        float _basicAccum;

        /// <summary>
        /// Character-layer mask, computed lazily the first time BasicDamage deals enemy damage.
        /// </summary>
        static int s_charMask;
        /// <summary>
        /// Earliest time DiagReject may run again; it allows at most one diagnostic pass per
        /// second.
        /// </summary>
        float _nextRejectLog;

        /// Isaz ma własny przepływ kosztu kopania terenu przez CastFlow. Energia zebrana w `_digE`
        /// jest wydawana dopiero po udanym kopnięciu.
        void AdvanceDigFlow(int level)
        {
            // With cast-flow digging off, _digE is left untouched and Tick falls back to a direct
            // energy check.
            if (!MagiaRuniczna.MagiaCastFlow.IsazDigOn)
            {
                return;
            }

            // A gap of more than two frames means digging was interrupted, so the pool starts over
            // from zero.
            if (Time.frameCount - _digFrame > 2)
            {
                _digE = 0f;
            }

            // Recording the frame on each call keeps continuous digging from tripping the reset
            // above.
            _digFrame = Time.frameCount;
            // The cost scales with the live dig radius. For example, a per-tick cost of 2 with
            // base radius 1 and live radius 1.5 gives 3.
            float cost = DigCostNow(level);
            if (cost <= 0.0001f)
            {
                return;
            }

            // Grant is given the current pool and the target cost under the "IsazKop" key. Any
            // positive amount it returns is merged into the pool with CastFlowRules.Add.
            float add = MagiaRuniczna.MagiaCastFlow.Grant("IsazKop", _digE, cost);
            if (add > 0f)
            {
                _digE = MagiaRuniczna.CastFlowRules.Add(_digE, add);
            }
        }

        static float DigCostNow(int level)
        {
            // The base radius is floored at 0.4 to keep the ratio bounded. If DigRadiusFor returns
            // 0.2, the divisor becomes 0.4, so a live radius of 0.8 doubles the per-tick cost.
            float live = TerrainDig.RadiusNow(level);
            float baseRadius = Mathf.Max(0.4f, RuneOfIsazPlugin.DigRadiusFor(level));
            return RuneOfIsazPlugin.DigEitrPerTickFor(level) * (live / baseRadius);
        }

        bool DigFlowReady(float cost)
        {
            // Decides through CastFlowRules.Complete whether the pool covers one dig at this cost.
            return MagiaRuniczna.CastFlowRules.Complete(_digE, cost);
        }

        void SpendDigFlow(float cost)
        {
            // Clamped at zero so the pool never goes negative.
            _digE = Mathf.Max(0f, _digE - cost);
        }

        internal bool Tick(Player p, int level, float width, float range, float dps, bool concentrated, float dt)
        {
            // Builds the visuals on first use and re-activates the root after Stop, which
            // deactivates it.
            Ensure();
            if (_root != null && !_root.activeSelf)
            {
                _root.SetActive(true);
            }

            // These are cleared every frame so the diagnostic display reflects only the current
            // frame. The order of the steps below matters: BasicDamage reads the EndPoint set
            // here, the dig step may override it, and UpdateVisual draws the final value.
            Active = true;
            Width = Mathf.Max(0.1f, width);
            HittingMetal = false;
            HittingTerrain = false;
            LastDidDig = false;
            ThroughTerrain = false;
            ThroughDepth = 0f;
            LastTargetName = null;
            LastDifficulty = 1f;
            LastError = null;

            Vector3 hand = GetHand(p);
            // Penetration depth is passed only in concentrated mode. A depth of 0 disables the
            // underground search, because FindTarget requires more than 0.05.
            bool found = FindTarget(p, hand, range, concentrated ? RuneOfIsazPlugin.PenetrationDepthFor(level) : 0f, out Target target, out Vector3 aimPoint);
            if (!found)
            {
                DiagReject(p, hand, range);
            }

            // Without a deposit, the beam ends at the aim point, which is either the nearest ray
            // hit or the far end of the ray.
            EndPoint = found ? target.Point : aimPoint;
            LastHitDist = Vector3.Distance(hand, EndPoint);
            if (found)
            {
                HittingMetal = true;
                LastTargetName = PrettyName(target.Root);
                LastDifficulty = DifficultyFor(target.Root);
            }

            _lastTick += dt;
            float tick = RuneOfIsazPlugin.TickFor();
            // Metal damage fires once the timer reaches the configured tick. The step is capped at
            // 0.5 s so that a long frame hitch cannot release a burst. Example: dps 30, difficulty
            // 2, step 0.26 gives 30 / 2 × 0.26 = 3.9. The difficulty floor of 0.25 limits the
            // boost for easy ores to at most ×4.
            if (found && _lastTick >= tick)
            {
                float step = Mathf.Min(_lastTick, 0.5f);
                _lastTick = 0f;
                float dmg = dps / Mathf.Max(0.25f, LastDifficulty) * step;
                ApplyDamage(p, target, hand, dmg);
            }
            else if (!found)
            {
                // While nothing is targeted, the timer is clamped to one tick. A newly acquired
                // deposit is then hit on the first frame, without stored-up extra damage.
                _lastTick = Mathf.Min(_lastTick, tick);
            }

            _basicAccum += dt;
            if (_basicAccum >= tick)
            {
                // Exceptions from BasicDamage are kept in LastError, so they do not stop the dig
                // step or the visual update below.
                float step = Mathf.Min(_basicAccum, 0.5f);
                _basicAccum = 0f;
                try
                {
                    BasicDamage(p, level, hand, range, found, step);
                }
                catch (Exception ex)
                {
                    LastError = "basic: " + ex.Message;
                }
            }

            bool digging = false;
            // Terrain digging is considered only when no metal deposit was found and the camera
            // ray's first hit is terrain within range.
            if (!found && RuneOfIsazPlugin.DigEnabledFor() && TryTerrainAim(p, hand, range, out Vector3 digPoint))
            {
                HittingTerrain = true;
                EndPoint = digPoint;
                LastHitDist = Vector3.Distance(hand, EndPoint);
                if (concentrated)
                {
                    digging = true;
                    float digTick = RuneOfIsazPlugin.DigTickFor();
                    // On the first concentrated dig frame the accumulator is primed to a full
                    // tick, so the dig happens immediately.
                    if (!_digWasConcentrated)
                    {
                        _digAccum = digTick;
                    }

                    _digWasConcentrated = true;
                    _digAccum += dt;
                    // Called every frame while digging, which keeps _digFrame current so the pool
                    // is not reset between dig ticks.
                    AdvanceDigFlow(level);
                    if (_digAccum >= digTick)
                    {
                        _digAccum = 0f;
                        float radius = TerrainDig.RadiusNow(level);
                        float baseRadius = Mathf.Max(0.4f, RuneOfIsazPlugin.DigRadiusFor(level));
                        // Same formula as DigCostNow, applied to the radius that TryDigAt will
                        // actually receive.
                        float cost = RuneOfIsazPlugin.DigEitrPerTickFor(level) * (radius / baseRadius);
                        if (cost > 0.0001f)
                        {
                            // rawCost is the cost scaled by the energy rate when that rate is
                            // positive. Only the non-flow check uses it, and only half of it.
                            // Example: cost 4 and rate 1.5 give rawCost 6, so HaveRaw must find 3.
                            float rawCost = cost;
                            try
                            {
                                float rate = Mathf.Max(0f, MagiaRuniczna.MagiaEnergy.Rate());
                                if (rate > 0f)
                                {
                                    rawCost = cost * rate;
                                }
                            }
                            catch (Exception ex)
                            {
                                MagiaRuniczna.MagiaLog.Site("RuneOfIsaz/MiningBeam.Tick#1", ex);
                            }

                            // The cast-flow pool gates the dig when that mode is on; otherwise the
                            // player's energy is checked directly.
                            bool affordable = MagiaRuniczna.MagiaCastFlow.IsazDigOn
                                ? DigFlowReady(cost)
                                : MagiaRuniczna.MagiaEnergy.HaveRaw(p, rawCost * 0.5f);
                            // TryDigAt runs only when affordable, and energy is taken only if it
                            // reports success, so a failed dig costs nothing.
                            if (affordable && TerrainDig.TryDigAt(p, digPoint, level, radius))
                            {
                                if (MagiaRuniczna.MagiaCastFlow.IsazDigOn)
                                {
                                    SpendDigFlow(cost);
                                }
                                else
                                {
                                    // Pay receives the unscaled cost under the Channel use, while
                                    // the check above tested the rate-scaled figure.
                                    MagiaRuniczna.MagiaEnergy.Pay(p, cost, MagiaRuniczna.EnergyUse.Channel);
                                }

                                try
                                {
                                    MagiaRuniczna.MagiaRuneStats.AddEitr(MagiaRuniczna.MagiaRuneId.Isaz, cost);
                                }
                                catch (Exception ex)
                                {
                                    MagiaRuniczna.MagiaLog.Site("RuneOfIsaz/MiningBeam.Tick#2", ex);
                                }

                                LastDidDig = true;
                                // Sparkle sound for digging, no more than once per 0.7 s and
                                // shared with the metal-hit throttle. Its volume ranges from 0.12
                                // to 0.24 depending on the config.
                                if (Time.time >= _sparkleAt)
                                {
                                    _sparkleAt = Time.time + 0.7f;
                                    float volume = 0.16f;
                                    try
                                    {
                                        volume = 0.12f + 0.12f * Mathf.Clamp01(RuneOfIsazPlugin.MineSoundVolume.Value);
                                    }
                                    catch (Exception ex)
                                    {
                                        MagiaRuniczna.MagiaLog.Site("RuneOfIsaz/MiningBeam.Tick#3", ex);
                                    }

                                    try
                                    {
                                        RuneSounds.PlayAt(RuneSounds.Kind.Sparkle, digPoint, volume, 14f, 0.85f);
                                    }
                                    catch (Exception ex)
                                    {
                                        MagiaRuniczna.MagiaLog.Site("RuneOfIsaz/MiningBeam.Tick#4", ex);
                                    }
                                }
                            }
                        }
                        else if (TerrainDig.TryDigAt(p, digPoint, level, TerrainDig.RadiusNow(level)))
                        {
                            LastDidDig = true;
                        }
                    }
                }
            }

            // Leaving the dig state resets the entry flag and caps the accumulator at one tick.
            if (!digging)
            {
                _digWasConcentrated = false;
                _digAccum = Mathf.Min(_digAccum, RuneOfIsazPlugin.DigTickFor());
            }

            // Drawn last so the beam ends at whichever end point the steps above settled on.
            UpdateVisual(hand, EndPoint, concentrated);
            return true;
        }

        internal void Ensure()
        {
            // _root serves as the "already built" marker, so only the first call builds anything.
            if (_root != null)
            {
                return;
            }

            _root = new GameObject("IsazMiningBeam");
            // The root survives scene loads, so its lifetime ends only in Dispose.
            UnityEngine.Object.DontDestroyOnLoad(_root);
            // Each visual part is built in its own try block, so a failure in one still leaves the
            // others usable.
            try
            {
                BuildVisual();
            }
            catch (Exception ex)
            {
                RuneOfIsazPlugin.Log.LogWarning("Wiązka Isaz: wizual pominięty: " + ex.Message);
            }

            try
            {
                EnsureCylinderFallback();
            }
            catch (Exception ex)
            {
                RuneOfIsazPlugin.Log.LogWarning("Wiązka Isaz: cylinder fallback: " + ex.Message);
            }

            try
            {
                EnsureParticles();
            }
            catch (Exception ex)
            {
                RuneOfIsazPlugin.Log.LogWarning("Wiązka Isaz: particles: " + ex.Message);
            }
        }

        internal void Stop()
        {
            // Hides the beam and clears the hit counters and diagnostics. _digE and the damage and
            // dig timers are not touched here.
            Active = false;
            HittingMetal = false;
            LastTargetName = null;
            LastDamageHits = 0;
            LastAppliedDamage = 0f;
            LastError = null;
            LastDebugLine = null;
            if (_beam != null)
            {
                _beam.enabled = false;
            }

            if (_glow != null)
            {
                _glow.enabled = false;
            }

            if (_cyl != null)
            {
                _cyl.gameObject.SetActive(false);
            }

            if (_ps != null)
            {
                _ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                _ps.gameObject.SetActive(false);
            }

            if (_root != null)
            {
                _root.SetActive(false);
            }
        }

        internal void Dispose()
        {
            // Materials made with new Material are destroyed separately from the root hierarchy.
            // Afterwards every reference is nulled, so a later Ensure rebuilds from scratch.
            Stop();
            if (_beamMat != null)
            {
                UnityEngine.Object.Destroy(_beamMat);
            }

            if (_cylMat != null)
            {
                UnityEngine.Object.Destroy(_cylMat);
            }

            if (_root != null)
            {
                UnityEngine.Object.Destroy(_root);
            }

            _root = null;
            _beam = null;
            _beamMat = null;
            _cyl = null;
            _cylMat = null;
            _ps = null;
            _glow = null;
        }

        internal bool HittingRock { get; private set; }

        void BasicDamage(Player p, int level, Vector3 hand, float range, bool metalFound, float step)
        {
            // Works from the EndPoint that Tick set before this call. Enemy damage is applied in
            // every case; rock damage applies only when no metal was found.
            HittingRock = false;
            Vector3 end = EndPoint;
            Vector3 dir = end - hand;
            float len = dir.magnitude;
            // A beam shorter than 0.1 has no usable direction, so nothing is hit.
            if (len < 0.1f)
            {
                return;
            }

            dir /= len;

            // Przeciwnicy: jedno trafienie na postać na tick, najwyżej 6 postaci.
            if (RuneOfIsazPlugin.EnemyDpsFor(level) > 0f)
            {
                if (s_charMask == 0)
                {
                    s_charMask = LayerMask.GetMask("character", "character_net", "character_ghost", "character_noenv", "hitbox");
                }

                // Kapsuła wzdłuż wiązki, promień ~połowa szerokości.
                float r = Mathf.Max(0.35f, Width * 0.5f);
                // The capsule runs from 0.6 along the beam to its end, with radius half the beam
                // width but no less than 0.35. A width of 1.2 gives 0.6.
                int cn = Physics.OverlapCapsuleNonAlloc(hand + dir * 0.6f, end, r, _chars, s_charMask, QueryTriggerInteraction.Collide);
                // Several hitbox colliders can belong to one character; the set makes each
                // character take damage only once per tick.
                var hitChars = new HashSet<Character>();
                long pid = p.GetPlayerID();
                for (int i = 0; i < cn; i++)
                {
                    // The caster is skipped here as well as by the enemy filter below.
                    Character ch = _chars[i] != null ? _chars[i].GetComponentInParent<Character>() : null;
                    if (ch == null || ch == p || !hitChars.Add(ch))
                    {
                        continue; // jeden obiekt raz na tick, pod kolidery hitboxa
                    }

                    if (!MagiaRuniczna.MagiaHostileFilter.IsValidEnemy(ch, pid))
                    {
                        continue; // tylko wrogowie
                    }

                    // Damage depends on level, the target's maximum health and its boss flag, and
                    // is scaled by the tick step and then by the belt multiplier.
                    float dmg = RuneOfIsazPlugin.EnemyDamageFor(level, MagiaRuniczna.Core.MrEffects.MaxHp(ch), MagiaRuniczna.Core.MrEffects.Boss(ch)) * step;
                    try { dmg *= MagiaRuniczna.MagiaBeltPas684.IsazEnemyMul(); } catch (Exception pe) { MagiaRuniczna.MagiaLog.Site("MiningBeam.EnemyPas", pe); }
                    var eh = new HitData();
                    // Damage is split evenly between frost and blunt, with no push and no skill
                    // gain.
                    eh.m_damage.m_frost = dmg * 0.5f;
                    eh.m_damage.m_blunt = dmg * 0.5f;
                    eh.m_point = ch.GetCenterPoint();
                    eh.m_dir = dir;
                    eh.m_pushForce = 0f;
                    eh.m_hitType = HitData.HitType.PlayerHit;
                    eh.m_skill = Skills.SkillType.ElementalMagic;
                    eh.m_skillRaiseAmount = 0f;
                    eh.SetAttacker(p);
                    ch.Damage(eh);
                    try { MagiaRuniczna.MagiaBeltIJ.OnBeamEnemy(ch); } catch (Exception pe) { MagiaRuniczna.MagiaLog.Site("MiningBeam.Paraliz", pe); }
                    // The set also holds characters that failed the enemy filter, because they
                    // were added before the check. They therefore count toward the limit of 6.
                    if (hitChars.Count >= 6)
                    {
                        break;
                    }
                }
            }

            if (metalFound)
            {
                return; // metal obsługuje ApplyDamage
            }

            // Skała / głaz (rudy z modów): raycast z kamery, hit.point = trafiony collider.
            float pickDps = RuneOfIsazPlugin.RockDpsFor(level);
            if (pickDps <= 0f)
            {
                return;
            }

            // Casts a separate camera ray for rock, with the same reach as in FindTarget.
            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            Vector3 origin = cam != null ? cam.position : p.GetEyePoint();
            Vector3 look = cam != null ? cam.forward : p.GetLookDir();
            float maxDist = Vector3.Distance(origin, p.GetEyePoint()) + range + 1f;
            if (!FirstHit(p, origin, look, maxDist, out RaycastHit rh))
            {
                return;
            }

            // Terrain, and hits farther than range + 0.5 from the hand, are not treated as rock.
            if (IsTerrain(rh.collider) || Vector3.Distance(hand, rh.point) > range + 0.5f)
            {
                return;
            }

            // Building pieces, metal deposits and non-rock destructibles yield null here.
            Component rock = PlainRock(rh.collider);
            if (rock == null)
            {
                return; // drzewo/skrzynia/metal - nie nasza rola
            }

            HittingRock = true;
            EndPoint = rh.point;
            var hit = new HitData();
            // Unlike metal hits, rock takes pickaxe damage, with a tool tier that depends on
            // level.
            hit.m_damage.m_pickaxe = pickDps * step;
            hit.m_toolTier = (short)RuneOfIsazPlugin.RockTierFor(level);
            hit.m_point = rh.point;
            hit.m_dir = look;
            hit.m_hitCollider = rh.collider;
            hit.m_hitType = HitData.HitType.PlayerHit;
            hit.m_skill = Skills.SkillType.Pickaxes;
            hit.m_skillRaiseAmount = 0f;
            hit.SetAttacker(p);
            (rock as IDestructible).Damage(hit);
        }

        /// Trafienie narzędziem w złoże; kierunek od dłoni do punktu trafienia.
        static HitData NewHit(Player p, float dmg, Vector3 point, Vector3 from, Collider col)
        {
            // Damage goes into the generic damage field, and the tool tier and item levels are set
            // to fixed values. The direction runs from the hand to the hit point, falling back to
            // straight down when the two points coincide.
            var hit = new HitData();
            hit.m_damage.m_damage = dmg;
            hit.m_toolTier = 1000;
            hit.m_itemWorldLevel = 255;
            hit.m_itemLevel = 4;
            hit.m_point = point;
            Vector3 d = point - from;
            hit.m_dir = d.sqrMagnitude > 0.0001f ? d.normalized : Vector3.down;
            hit.m_hitCollider = col;
            hit.m_radius = 0f;
            hit.m_hitType = HitData.HitType.PlayerHit;
            hit.m_skill = Skills.SkillType.Pickaxes;
            hit.m_skillRaiseAmount = 0f;
            hit.SetAttacker(p);
            return hit;
        }

        void ApplyDamage(Player p, Target t, Vector3 hand, float dmg)
        {
            // Amounts of 0.001 or less are dropped without updating any diagnostics.
            if (dmg <= 0.001f)
            {
                return;
            }

            int sent = 0;
            string err = null;
            try
            {
                if (t.Mr5 != null)
                {
                    // MineRock5 takes damage per hit area, so the hit collider has to be mapped to
                    // an area index.
                    int idx = MineRock5Util.AreaIndex(t.Mr5, t.Col);
                    Collider birth = t.Col;
                    if (idx < 0)
                    {
                        // Kolider spoza obszarów MineRock5: bierzemy najbliższy żywy obszar.
                        birth = MineRock5Util.NearestAliveArea(t.Mr5, t.Point);
                        // If the collider is not one of the areas, the nearest living area stands
                        // in for it. If none remains, an error is recorded and no hit is sent.
                        idx = birth != null ? MineRock5Util.AreaIndex(t.Mr5, birth) : -1;
                    }

                    if (idx < 0)
                    {
                        err = "brak hit-area";
                    }
                    else
                    {
                        t.Mr5.Damage(NewHit(p, dmg, t.Point, hand, birth));
                        sent++;

                        // Szeroka wiązka rani też sąsiednie obszary tej samej żyły.
                        float spread = Width * 0.5f;
                        // Spread applies only when half the width is above 0.3, so only beams
                        // wider than 0.6 damage neighbouring areas. Example: width 1 gives radius
                        // 0.5, and with dmg 5 each extra area takes 3.
                        if (spread > 0.3f)
                        {
                            int n = Physics.OverlapSphereNonAlloc(
                                t.Point, spread, _overlap, RockMask(), QueryTriggerInteraction.Ignore);
                            int extra = 0;
                            // At most 10 extra areas are hit. Colliders without an area index on
                            // the same MineRock5, such as terrain or other rocks, are skipped.
                            for (int i = 0; i < n && extra < 10; i++)
                            {
                                Collider c2 = _overlap[i];
                                if (c2 == null || c2 == birth)
                                {
                                    continue;
                                }

                                // Tylko obszary tej samej żyły.
                                if (MineRock5Util.AreaIndex(t.Mr5, c2) < 0)
                                {
                                    continue;
                                }

                                t.Mr5.Damage(NewHit(p, dmg * 0.6f, c2.bounds.center, hand, c2));
                                extra++;
                                sent++;
                            }
                        }
                    }
                }
                else if (t.Mr != null)
                {
                    t.Mr.Damage(NewHit(p, dmg, t.Point, hand, t.Col));
                    sent++;
                }
                else if (t.Dest != null)
                {
                    t.Dest.Damage(NewHit(p, dmg, t.Point, hand, t.Col));
                    sent++;
                }
            }
            catch (Exception ex)
            {
                // An exception keeps the hits already counted in sent, and its message becomes
                // LastError.
                err = ex.GetType().Name + ": " + ex.Message;
            }

            LastError = err;
            if (sent > 0)
            {
                // LastDamageHits accumulates across ticks until Stop or ResetChannelStats.
                // LastAppliedDamage holds the base per-hit amount, not the reduced spread amount.
                LastDamageHits += sent;
                LastAppliedDamage = dmg;
            }

            LastDebugLine = (t.Root != null ? t.Root.name : "?")
                + " [" + (t.Mr5 != null ? "MineRock5" : t.Mr != null ? "MineRock" : "Destructible") + "] dmg=" + dmg.ToString("0.#")
                + " sent=" + sent + (err != null ? " ERR " + err : "");

            // Log: pierwszy udany hit raz; błędy tylko okresowo, by nie zalewać logu.
            if (Time.time >= _nextHitLog)
            {
                // At most one log attempt per second. A success is logged once under its key, and
                // misses are further throttled to one per 30 s.
                _nextHitLog = Time.time + 1f;
                if (err == null)
                {
                    MagiaRuniczna.MagiaLog.Once(RuneOfIsazPlugin.Log, "isaz.hit", "Isaz HIT: " + LastDebugLine, LogLevel.Info);
                }
                else
                {
                    MagiaRuniczna.MagiaLog.Throttled(RuneOfIsazPlugin.Log, "isaz.miss", "Isaz MISS: " + LastDebugLine, 30f, LogLevel.Warning);
                }
            }

            // Sparkle on a successful hit, no more than once per 0.85 s. Its volume ranges from
            // 0.18 to 0.30.
            if (sent > 0 && Time.time >= _sparkleAt)
            {
                _sparkleAt = Time.time + 0.85f;
                float volume = 0.22f;
                try
                {
                    volume = 0.18f + 0.12f * Mathf.Clamp01(RuneOfIsazPlugin.MineSoundVolume.Value);
                }
                catch (Exception ex)
                {
                    MagiaRuniczna.MagiaLog.Site("MiningBeam.ApplyDamage#1", ex);
                }

                try
                {
                    RuneSounds.PlayAt(RuneSounds.Kind.Sparkle, t.Point, volume, 18f, 0.92f);
                }
                catch (Exception ex)
                {
                    MagiaRuniczna.MagiaLog.Site("MiningBeam.ApplyDamage#2", ex);
                }
            }
        }

        /// Trudność złoża wg nazwy obiektu.
        internal static float DifficultyFor(GameObject go)
        {
            // Matching is by substring in this order, and the first match wins. A name containing
            // both "blackmetal" and "scrap" therefore gets the flametal value, not iron-scrap.
            // Every result is floored at 0.25.
            string name = (go.name ?? "").ToLowerInvariant();
            if (name.Contains("copper") || name.Contains("tin"))
            {
                return Mathf.Max(0.25f, RuneOfIsazPlugin.DiffCopperTin.Value);
            }

            if (name.Contains("silver"))
            {
                return Mathf.Max(0.25f, RuneOfIsazPlugin.DiffSilver.Value);
            }

            if (name.Contains("obsidian"))
            {
                return Mathf.Max(0.25f, RuneOfIsazPlugin.DiffObsidian.Value);
            }

            if (name.Contains("flametal") || name.Contains("blackmetal") || name.Contains("meteor"))
            {
                return Mathf.Max(0.25f, RuneOfIsazPlugin.DiffFlametal.Value);
            }

            if (name.Contains("iron") || name.Contains("scrap") || name.Contains("mudpile"))
            {
                return Mathf.Max(0.25f, RuneOfIsazPlugin.DiffIronScrap.Value);
            }

            return Mathf.Max(0.25f, RuneOfIsazPlugin.DiffDefault.Value);
        }

        internal void ResetChannelStats()
        {
            // Clears only the channel counters and the dig timer state; _digE and the damage
            // timers remain.
            LastDamageHits = 0;
            LastAppliedDamage = 0f;
            LastDebugLine = null;
            _digAccum = 0f;
            _digWasConcentrated = false;
        }

        internal static string TargetPrefabName(GameObject go)
        {
            if (go == null)
            {
                return "";
            }

            try
            {
                // Prefers the registered prefab name found through the network object's prefab
                // hash, which is independent of the instance name. Otherwise, or when the lookup
                // throws, it falls back to Utils.GetPrefabName.
                ZNetView view = go.GetComponent<ZNetView>();
                if (view != null && view.IsValid() && ZNetScene.instance != null)
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(view.GetZDO().GetPrefab());
                    if (prefab != null)
                    {
                        return prefab.name;
                    }
                }
            }
            catch (Exception ex)
            {
                MagiaRuniczna.MagiaLog.Site("MiningBeam.TargetPrefabName#1", ex);
            }

            return Utils.GetPrefabName(go);
        }

        // Diagnostyka: dlaczego cel w zasięgu nie został przyjęty jako złoże.
        void DiagReject(Player p, Vector3 hand, float range)
        {
            // Runs at most once per second, and only after FindTarget has failed.
            if (Time.time < _nextRejectLog)
            {
                return;
            }

            _nextRejectLog = Time.time + 1f;
            try
            {
                Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : Camera.main != null ? Camera.main.transform : null;
                Vector3 origin = cam != null ? cam.position : p.GetEyePoint();
                Vector3 look = cam != null ? cam.forward : p.GetLookDir();
                // Repeats the camera ray. Misses, terrain hits and out-of-range hits produce no
                // log, so only nearby objects that were turned down are reported.
                if (!FirstHit(p, origin, look, Vector3.Distance(origin, p.GetEyePoint()) + range + 1f, out RaycastHit hit))
                {
                    return;
                }

                if (IsTerrain(hit.collider))
                {
                    return;
                }

                float dist = Vector3.Distance(hand, hit.point);
                if (dist > range + 0.5f)
                {
                    return;
                }

                MineRock5 mr5 = hit.collider.GetComponentInParent<MineRock5>();
                MineRock mr = mr5 == null ? hit.collider.GetComponentInParent<MineRock>() : null;
                Destructible dest = mr5 == null && mr == null ? hit.collider.GetComponentInParent<Destructible>() : null;
                GameObject root = mr5 != null ? mr5.gameObject : mr != null ? mr.gameObject : dest != null ? dest.gameObject : null;
                string kind = mr5 != null ? "MineRock5" : mr != null ? "MineRock" : dest != null ? "Destructible" : "brak";
                string prefab = root != null ? TargetPrefabName(root) : Utils.GetPrefabName(hit.collider.gameObject);
                string nameText = mr5 != null ? mr5.m_name : mr != null ? mr.m_name : null;
                string cleanedName = MagiaRuniczna.MagiaIsazTargetRules.CleanName(root != null ? root.name : "");
                bool ancientMetal = MagiaRuniczna.MagiaIsazTargetRules.IsAncientMetalPrefab(prefab);
                // If the object's root really is a metal deposit, the reason given is that another
                // collider won the selection. Otherwise the target rules explain the rejection
                // from the kind, cleaned name, exclusion list and ancient-metal flag.
                string reason = root != null && IsMetalDeposit(root)
                    ? "złoże metalu w zasięgu, ale wiązka go nie wybrała (inny kolider w linii)"
                    : MagiaRuniczna.MagiaIsazTargetRules.Reason(kind, cleanedName, ExcludeKeywords, RuneOfIsazPlugin.AncientMetalOn, ancientMetal);
                string line = MagiaRuniczna.MagiaIsazTargetRules.Line(kind, prefab, nameText, reason, PlainRock(hit.collider) != null, dist);
                // Throttled per prefab and kind for 8 s, so repeated looks at the same object do
                // not flood the log.
                MagiaRuniczna.MagiaLog.Throttled(RuneOfIsazPlugin.Log, "isaz.cel:" + prefab + ":" + kind, line, 8f, LogLevel.Info);
            }
            catch (Exception ex)
            {
                MagiaRuniczna.MagiaLog.Site("MiningBeam.DiagReject#1", ex);
            }
        }

        static bool IsTerrain(Collider c)
        {
            if (c == null)
            {
                return false;
            }

            // The layer lookup runs once; the -2 sentinel is replaced by the real index or -1.
            if (s_terrainLayer == -2)
            {
                s_terrainLayer = LayerMask.NameToLayer("terrain");
            }

            if (s_terrainLayer >= 0 && c.gameObject.layer == s_terrainLayer)
            {
                return true;
            }

            try
            {
                // When the layer test fails or no terrain layer exists, a Heightmap on the
                // collider or one of its parents also counts as terrain.
                return c.GetComponent<Heightmap>() != null || c.GetComponentInParent<Heightmap>() != null;
            }
            catch (Exception ex)
            {
                MagiaRuniczna.MagiaLog.Site("MiningBeam.L106", ex);
                return false;
            }
        }

        bool FindTarget(Player p, Vector3 hand, float range, float penetrate, out Target tgt, out Vector3 aimPoint)
        {
            tgt = default;
            // The camera ray goes past the eye by the camera-to-eye distance, so a third-person
            // camera does not shorten the reach. Example: camera 4 from the eye and range 10 give
            // a ray of 15. Hits are accepted only within range + 0.5 of the hand.
            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : Camera.main != null ? Camera.main.transform : null;
            Vector3 origin = cam != null ? cam.position : p.GetEyePoint();
            Vector3 look = cam != null ? cam.forward : p.GetLookDir();
            float maxDist = Vector3.Distance(origin, p.GetEyePoint()) + range + 1f;
            aimPoint = origin + look * maxDist;

            // CameraRay: najpierw z kamery, potem (przy przebiciu) pod teren.
            if (FirstHit(p, origin, look, maxDist, out RaycastHit camHit))
            {
                aimPoint = camHit.point;
                if (Vector3.Distance(hand, camHit.point) <= range + 0.5f && ResolveDeposit(camHit.collider, camHit.point, out tgt))
                {
                    return true;
                }

                // The underground search starts from the camera hit only when that hit is terrain
                // within reach.
                if (penetrate > 0.05f && IsTerrain(camHit.collider) && Vector3.Distance(hand, camHit.point) <= range + 0.5f
                    && FindUnderground(camHit.point, look, hand, range, penetrate, out tgt))
                {
                    return true;
                }
            }

            // Z dłoni w stronę punktu celowania.
            Vector3 toAim = aimPoint - hand;
            // If the aim point coincides with the hand, the look direction is used instead.
            if (toAim.sqrMagnitude < 0.01f)
            {
                toAim = look;
            }

            Vector3 handDir = toAim.normalized;
            // The reported aim point is pulled back to the beam's range when the hand ray finds
            // nothing.
            if (toAim.magnitude > range)
            {
                aimPoint = hand + handDir * range;
            }

            if (FirstHit(p, hand, handDir, range, out RaycastHit handHit))
            {
                // aimPoint ends up as the last hit found, and Tick uses it as the end point when
                // no deposit is resolved.
                aimPoint = handHit.point;
                if (ResolveDeposit(handHit.collider, handHit.point, out tgt))
                {
                    return true;
                }

                if (penetrate > 0.05f && IsTerrain(handHit.collider) && FindUnderground(handHit.point, handDir, hand, range, penetrate, out tgt))
                {
                    return true;
                }
            }

            return false;
        }

        // Ukryte złoże pod terenem: raycast wgłąb, a gdy nic nie trafi - kapsuła wzdłuż wiązki.
        bool FindUnderground(Vector3 entry, Vector3 dir, Vector3 hand, float range, float depth, out Target tgt)
        {
            tgt = default;
            dir = dir.normalized;
            // Depth is limited by the range still left after the entry point. Example: range 10
            // with the entry 7 from the hand leaves 3.5, so a depth of 2 gives a reach of 2.
            float remaining = range + 0.5f - Vector3.Distance(hand, entry);
            float reach = Mathf.Min(depth, remaining);
            if (reach <= 0.1f)
            {
                return false;
            }

            // The ray starts 0.05 before the entry point so that colliders touching the surface
            // are not missed.
            int n = Physics.RaycastNonAlloc(entry - dir * 0.05f, dir, _deepHits, reach + 0.05f, DepositMask(), QueryTriggerInteraction.Ignore);
            float bestDist = float.MaxValue;
            Target best = default;
            bool found = false;
            // Hits arrive unordered, so the nearest one that resolves to a deposit is kept.
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = _deepHits[i];
                if (h.collider == null || h.distance >= bestDist)
                {
                    continue;
                }

                if (ResolveDeposit(h.collider, h.point, out Target candidate))
                {
                    bestDist = h.distance;
                    best = candidate;
                    found = true;
                }
            }

            // If the ray finds nothing, a capsule of radius 0.6 along the same segment catches
            // deposits slightly off the axis.
            if (!found)
            {
                Vector3 exit = entry + dir * reach;
                int cn = Physics.OverlapCapsuleNonAlloc(entry, exit, 0.6f, _overlap, DepositMask(), QueryTriggerInteraction.Ignore);
                float bestScore = float.MaxValue;
                for (int i = 0; i < cn; i++)
                {
                    Collider c = _overlap[i];
                    if (c == null || !c.enabled)
                    {
                        continue;
                    }

                    // Each collider's bounds centre is projected onto the segment, and the
                    // distance from that point to the bounds is measured.
                    float along = Mathf.Clamp(Vector3.Dot(c.bounds.center - entry, dir), 0f, reach);
                    Vector3 onRay = entry + dir * along;
                    Vector3 closest = c.bounds.ClosestPoint(onRay);
                    float off = (closest - onRay).magnitude;
                    if (off > 0.6f + 0.05f)
                    {
                        continue;
                    }

                    // Sideways offset counts three times as much as depth. For example, 1 deep and
                    // 0.2 off scores 1.6, which beats 0.5 deep and 0.5 off at 2.0.
                    float score = along + off * 3f;
                    if (score < bestScore && ResolveDeposit(c, closest, out Target candidate))
                    {
                        bestScore = score;
                        best = candidate;
                        found = true;
                        bestDist = Vector3.Distance(entry, closest);
                    }
                }
            }

            if (!found)
            {
                return false;
            }

            tgt = best;
            // These properties report the through-terrain case to the diagnostics; ThroughDepth is
            // measured from the entry point.
            ThroughTerrain = true;
            ThroughDepth = Mathf.Max(0f, bestDist);
            TerrainEntry = entry;
            return true;
        }

        bool TryTerrainAim(Player p, Vector3 hand, float range, out Vector3 digPoint)
        {
            digPoint = default;
            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : Camera.main != null ? Camera.main.transform : null;
            Vector3 origin = cam != null ? cam.position : p.GetEyePoint();
            Vector3 look = cam != null ? cam.forward : p.GetLookDir();
            float maxDist = Vector3.Distance(origin, p.GetEyePoint()) + range + 1f;
            // The first camera-ray hit must be terrain within range + 0.5 of the hand and must not
            // resolve to a deposit.
            if (!FirstHit(p, origin, look, maxDist, out RaycastHit hit))
            {
                return false;
            }

            if (!IsTerrain(hit.collider))
            {
                return false;
            }

            if (Vector3.Distance(hand, hit.point) > range + 0.5f)
            {
                return false;
            }

            if (ResolveDeposit(hit.collider, hit.point, out _))
            {
                return false;
            }

            digPoint = hit.point;
            return true;
        }

        // Najbliższe trafienie, z pominięciem własnej postaci.
        bool FirstHit(Player p, Vector3 origin, Vector3 dir, float dist, out RaycastHit best)
        {
            best = default;
            // RaycastNonAlloc returns hits in no particular order, so the nearest one is picked by
            // distance.
            int n = Physics.RaycastNonAlloc(origin, dir, _rayHits, dist, AimMask(), QueryTriggerInteraction.Ignore);
            float bestDist = float.MaxValue;
            bool found = false;
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = _rayHits[i];
                if (h.collider == null)
                {
                    continue;
                }

                // Colliders on the player's own rigidbody or under the player's transform are
                // skipped, so the caster never blocks their own beam.
                if (h.collider.attachedRigidbody != null && h.collider.attachedRigidbody.gameObject == p.gameObject)
                {
                    continue;
                }

                if (h.collider.transform.IsChildOf(p.transform))
                {
                    continue;
                }

                if (h.distance < bestDist)
                {
                    bestDist = h.distance;
                    best = h;
                    found = true;
                }
            }

            return found;
        }

        // Zwykła skała (nie metal, nie budowla).
        internal static Component PlainRock(Collider col)
        {
            if (col == null)
            {
                return null;
            }

            // Anything with a WearNTear in its parents counts as a building piece and is never
            // plain rock.
            if (col.GetComponentInParent<WearNTear>() != null)
            {
                return null;
            }

            // MineRock5 is preferred, then MineRock, then a Destructible. BasicDamage casts the
            // result to IDestructible.
            Component rock = col.GetComponentInParent<MineRock5>();
            if (rock == null)
            {
                rock = col.GetComponentInParent<MineRock>();
            }

            if (rock == null)
            {
                Destructible dest = col.GetComponentInParent<Destructible>();
                if (dest == null)
                {
                    return null;
                }

                string name = (dest.gameObject.name ?? "").ToLowerInvariant();
                // A Destructible counts only if its lowercase name contains a rock word, or it
                // matches the ice or giant-rock prefab rules while those options are on.
                bool rockName = name.Contains("rock") || name.Contains("boulder") || name.Contains("stone") || name.Contains("minerock");
                if (!rockName
                    && !(RuneOfIsazPlugin.IceOn && MagiaRuniczna.MagiaIsazTargetRules.IsIcePrefab(name))
                    && !(RuneOfIsazPlugin.GiantOn && MagiaRuniczna.MagiaIsazTargetRules.IsGiantRockPrefab(name)))
                {
                    return null;
                }

                rock = dest;
            }

            // Metal deposits are left to ApplyDamage, so they are excluded here.
            if (IsMetalDeposit(rock.gameObject))
            {
                return null;
            }

            return rock;
        }

        static bool ResolveDeposit(Collider col, Vector3 point, out Target tgt)
        {
            tgt = default;
            if (col == null)
            {
                return false;
            }

            // The component priority matches PlainRock and DiagReject, so all three classify a
            // collider the same way.
            MineRock5 mr5 = col.GetComponentInParent<MineRock5>();
            MineRock mr = mr5 == null ? col.GetComponentInParent<MineRock>() : null;
            Destructible dest = mr5 == null && mr == null ? col.GetComponentInParent<Destructible>() : null;
            GameObject root = mr5 != null ? mr5.gameObject : mr != null ? mr.gameObject : dest != null ? dest.gameObject : null;
            // A component alone is not enough; the root must also pass IsMetalDeposit.
            if (root == null || !IsMetalDeposit(root))
            {
                return false;
            }

            tgt.Col = col;
            tgt.Point = point;
            tgt.Mr5 = mr5;
            tgt.Mr = mr;
            tgt.Dest = dest;
            tgt.Root = root;
            return true;
        }

        static string PrettyName(GameObject go)
        {
            if (go == null)
            {
                return "złoże";
            }

            try
            {
                // A non-empty hover name comes first, localised when localisation is available.
                Hoverable hoverable = go.GetComponent<Hoverable>();
                if (hoverable != null)
                {
                    string hover = hoverable.GetHoverName();
                    if (!string.IsNullOrEmpty(hover))
                    {
                        return Localization.instance != null ? Localization.instance.Localize(hover) : hover;
                    }
                }
            }
            catch (Exception ex)
            {
                MagiaRuniczna.MagiaLog.Site("MiningBeam.PrettyName#1", ex);
            }

            string name = go.name ?? "złoże";
            // Cuts off a "(...)" suffix; for example, "rock_copper(Clone)" becomes "rock_copper".
            // A name with no parenthesis, or one starting with "(", is returned unchanged.
            int paren = name.IndexOf('(');
            if (paren <= 0)
            {
                return name;
            }

            return name.Substring(0, paren);
        }

        internal static bool IsMetalDeposit(GameObject go)
        {
            if (go == null)
            {
                return false;
            }

            // The biome-deposit match and the ancient-metal prefab check come first and bypass the
            // exclusion list.
            if (MiningBiomeDeposits.Matches(go))
            {
                return true;
            }

            if (RuneOfIsazPlugin.AncientMetalOn && MagiaRuniczna.MagiaIsazTargetRules.IsAncientMetalPrefab(TargetPrefabName(go)))
            {
                return true;
            }

            string name = go.name ?? "";
            int paren = name.IndexOf('(');
            if (paren > 0)
            {
                name = name.Substring(0, paren);
            }

            // The object name has its parenthesis suffix removed, is lowercased and trimmed, then
            // is matched by ordinal substring.
            string lower = name.ToLowerInvariant().Trim();
            foreach (string ex in ExcludeKeywords)
            {
                if (lower.IndexOf(ex, StringComparison.Ordinal) >= 0)
                {
                    return false;
                }
            }

            foreach (string kw in MetalKeywords)
            {
                if (lower.IndexOf(kw, StringComparison.Ordinal) >= 0)
                {
                    return true;
                }
            }

            try
            {
                string nameText = null;
                // If an object has both components, the MineRock name replaces the MineRock5 name.
                MineRock5 mr5 = go.GetComponent<MineRock5>();
                if (mr5 != null)
                {
                    nameText = mr5.m_name;
                }

                MineRock mr = go.GetComponent<MineRock>();
                if (mr != null)
                {
                    nameText = mr.m_name;
                }

                if (!string.IsNullOrEmpty(nameText))
                {
                    string nameLower = nameText.ToLowerInvariant();
                    foreach (string kw in MetalKeywords)
                    {
                        if (nameLower.IndexOf(kw, StringComparison.Ordinal) >= 0)
                        {
                            return true;
                        }
                    }

                    // Any display name that contains "deposit" but not "stone" is also accepted as
                    // metal.
                    if (nameLower.Contains("deposit") && !nameLower.Contains("stone"))
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                MagiaRuniczna.MagiaLog.Site("MiningBeam.IsMetalDeposit#1", ex);
            }

            return false;
        }

        void BuildVisual()
        {
            // Without a shader neither the line nor the glow light is created, and the cylinder
            // built by Ensure is the only beam shape.
            Shader shader = FindBeamShader(out string shaderName);
            if (shader == null)
            {
                RuneOfIsazPlugin.Log.LogWarning("Wiązka Isaz: brak shadera LineRenderer — używam cylinder.");
                return;
            }

            var beamGo = new GameObject("Beam");
            beamGo.transform.SetParent(_root.transform, false);
            _beam = beamGo.AddComponent<LineRenderer>();
            _beam.positionCount = 2;
            _beam.widthMultiplier = 1f;
            _beam.numCapVertices = 6;
            _beam.numCornerVertices = 4;
            _beam.useWorldSpace = true;
            _beam.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _beam.receiveShadows = false;
            _beam.textureMode = LineTextureMode.Stretch;
            // Queue 3005 places the beam just after the standard transparent queue of 3000.
            _beamMat = new Material(shader) { name = "RoI_Beam", renderQueue = 3005 };
            if (_beamMat.HasProperty("_MainTex"))
            {
                _beamMat.mainTexture = Texture2D.whiteTexture;
            }

            MagiaRuniczna.FxUtil.SetMatColor(_beamMat, BeamCore);
            _beam.sharedMaterial = _beamMat;
            _beam.startColor = BeamCore;
            _beam.endColor = BeamEdge;
            _beam.enabled = false;
            RuneOfIsazPlugin.Log.LogInfo("Wiązka Isaz LineRenderer shader: " + shaderName);

            var glowGo = new GameObject("Glow");
            glowGo.transform.SetParent(_root.transform, false);
            _glow = glowGo.AddComponent<Light>();
            _glow.type = LightType.Point;
            _glow.color = new Color(0.55f, 0.82f, 1f);
            _glow.intensity = 1.2f;
            _glow.range = 8f;
            _glow.enabled = false;
        }

        static Shader FindBeamShader(out string name)
        {
            // Candidates are tried in order, and the first one that exists and is supported is
            // used. If none qualifies, the shared transparent-shader lookup decides.
            foreach (string candidate in new[] { "Sprites/Default", "UI/Default", "Unlit/Color", "Unlit/Transparent", "Legacy Shaders/Particles/Alpha Blended", "Particles/Standard Unlit", "Standard", "Diffuse", "Legacy Shaders/Diffuse" })
            {
                Shader shader = null;
                try
                {
                    shader = Shader.Find(candidate);
                }
                catch (Exception ex)
                {
                    MagiaRuniczna.MagiaLog.Site("MiningBeam.FindBeamShader#1", ex);
                }

                if (shader != null && shader.isSupported)
                {
                    name = candidate;
                    return shader;
                }
            }

            return MagiaRuniczna.FxUtil.FindTransparentShader(out name);
        }

        void EnsureCylinderFallback()
        {
            if (_cyl != null)
            {
                return;
            }

            // The primitive's collider is removed because the Default layer is in AimMask. Left in
            // place, the beam's own cylinder would be hit by FirstHit.
            GameObject cylGo = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            Collider col = cylGo.GetComponent<Collider>();
            if (col != null)
            {
                UnityEngine.Object.DestroyImmediate(col);
            }

            cylGo.name = "BeamCylinder";
            cylGo.transform.SetParent(_root.transform, false);
            _cyl = cylGo.transform;

            Shader shader = null;
            foreach (string candidate in new[] { "Unlit/Color", "Sprites/Default", "Standard", "Diffuse", "Legacy Shaders/Diffuse", "UI/Default" })
            {
                try
                {
                    shader = Shader.Find(candidate);
                }
                catch (Exception ex)
                {
                    MagiaRuniczna.MagiaLog.Site("MiningBeam.EnsureCylinderFallback#1", ex);
                }

                // The loop stops at the first supported shader; if none is found, the shared
                // transparent-shader lookup is tried afterwards.
                if (shader != null && shader.isSupported)
                {
                    break;
                }
            }

            if (shader == null)
            {
                shader = MagiaRuniczna.FxUtil.FindTransparentShader(out _);
            }

            if (shader != null)
            {
                _cylMat = new Material(shader) { name = "RoI_BeamCyl", renderQueue = 3000 };
                MagiaRuniczna.FxUtil.SetMatColor(_cylMat, BeamCore);
                if (_cylMat.HasProperty("_MainTex"))
                {
                    _cylMat.mainTexture = Texture2D.whiteTexture;
                }

                MeshRenderer mr = cylGo.GetComponent<MeshRenderer>();
                if (mr != null)
                {
                    mr.sharedMaterial = _cylMat;
                    mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    mr.receiveShadows = false;
                }
            }

            // The cylinder stays hidden until UpdateVisual shows it.
            cylGo.SetActive(false);
            RuneOfIsazPlugin.Log.LogInfo("Wiązka Isaz: cylinder fallback gotowy.");
        }

        void EnsureParticles()
        {
            if (_ps != null)
            {
                return;
            }

            var psGo = new GameObject("BeamParticles");
            psGo.transform.SetParent(_root.transform, false);
            _ps = psGo.AddComponent<ParticleSystem>();
            var main = _ps.main;
            main.loop = true;
            main.playOnAwake = false;
            main.startLifetime = 0.35f;
            main.startSize = 0.12f;
            main.startColor = BeamCore;
            // Particles are simulated in world space so they stay where they were emitted as the
            // hand moves. UpdateVisual sets the start speed to 2.2 × beam length, so over the 0.35
            // s lifetime each particle covers about 0.77 of the beam.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 64;
            var emission = _ps.emission;
            emission.rateOverTime = 28f;
            var shape = _ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 2f;
            shape.radius = 0.05f;
            var velocity = _ps.velocityOverLifetime;
            velocity.enabled = false;

            ParticleSystemRenderer psr = psGo.GetComponent<ParticleSystemRenderer>();
            if (psr != null)
            {
                Shader shader = null;
                try
                {
                    shader = Shader.Find("Particles/Standard Unlit");
                }
                catch (Exception ex)
                {
                    MagiaRuniczna.MagiaLog.Site("MiningBeam.EnsureParticles#1", ex);
                }

                if (shader == null)
                {
                    try
                    {
                        shader = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
                    }
                    catch (Exception ex)
                    {
                        MagiaRuniczna.MagiaLog.Site("MiningBeam.EnsureParticles#2", ex);
                    }
                }

                if (shader == null)
                {
                    shader = MagiaRuniczna.FxUtil.FindTransparentShader(out _);
                }

                if (shader != null)
                {
                    var mat = new Material(shader) { name = "RoI_BeamPS" };
                    MagiaRuniczna.FxUtil.SetMatColor(mat, BeamCore);
                    psr.sharedMaterial = mat;
                }
            }

            // Inactive until UpdateVisual turns it on and starts playback.
            psGo.SetActive(false);
        }

        /// <summary>
        /// Draws a beam for another player from their hand to a supplied end point. It runs no
        /// target search, damage or digging.
        /// </summary>
        internal void ShowRemote(Player p, Vector3 end, float width, bool concentrated)
        {
            if (p == null)
            {
                return;
            }

            Ensure();
            if (_root != null && !_root.activeSelf)
            {
                _root.SetActive(true);
            }

            Active = true;
            Width = Mathf.Max(0.1f, width);
            EndPoint = end;
            UpdateVisual(GetHand(p), end, concentrated);
        }

        void UpdateVisual(Vector3 start, Vector3 end, bool concentrated)
        {
            // With the beam display turned off, every visual part is hidden and no position is
            // updated.
            if (!RuneOfIsazPlugin.ShowBeam.Value)
            {
                if (_beam != null)
                {
                    _beam.enabled = false;
                }

                if (_glow != null)
                {
                    _glow.enabled = false;
                }

                if (_cyl != null)
                {
                    _cyl.gameObject.SetActive(false);
                }

                if (_ps != null)
                {
                    _ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    _ps.gameObject.SetActive(false);
                }

                return;
            }

            Vector3 delta = end - start;
            float length = delta.magnitude;
            // Beams shorter than 0.25 are redrawn at a length of 0.6 along their direction, or
            // straight down when they have no direction.
            if (length < 0.25f)
            {
                Vector3 fallbackDir = delta.sqrMagnitude > 0.0001f ? delta.normalized : Vector3.down;
                end = start + fallbackDir * 0.6f;
                length = 0.6f;
                delta = end - start;
            }

            // Tryb skupiony: cieńsza, jaśniejsza wiązka.
            float width = concentrated ? Mathf.Min(Width, RuneOfIsazPlugin.ConcentrateWidth.Value) : Width;
            width = Mathf.Max(0.28f, width);
            Color core = concentrated ? BeamConcentrate : BeamCore;
            Color edge = concentrated ? BeamCore : BeamEdge;
            // The pulse swings between 0.7 and 1.0 at 8 rad/s when concentrated and 4 rad/s
            // otherwise. Multiplying the colour scales alpha along with the other channels.
            float pulse = 0.85f + 0.15f * Mathf.Sin(Time.time * (concentrated ? 8f : 4f));
            core.a = 1f;
            edge.a = 0.95f;
            core *= pulse;

            bool lineShown = false;
            if (_beam != null)
            {
                _beam.enabled = true;
                _beam.SetPosition(0, start);
                _beam.SetPosition(1, end);
                // Chip effects are spawned at the end point every frame the line is drawn.
                MagiaRuniczna.MagiaRuneFx.IsazChips(end, concentrated);
                _beam.startWidth = width * (concentrated ? 0.75f : 0.95f);
                _beam.endWidth = width * (concentrated ? 0.5f : 0.7f);
                _beam.startColor = MagiaRuniczna.FxUtil.Shade(core, 0.15f);
                _beam.endColor = MagiaRuniczna.FxUtil.Shade(edge, 1f);
                if (_beamMat != null)
                {
                    MagiaRuniczna.FxUtil.SetMatColor(_beamMat, Color.white);
                }

                lineShown = true;
            }

            // The cylinder is drawn along with the line when both exist. The primitive is two
            // units tall, so a y-scale of half the length makes it span the whole beam.
            if (_cyl != null)
            {
                _cyl.gameObject.SetActive(true);
                _cyl.position = (start + end) * 0.5f;
                _cyl.up = delta.normalized;
                float thickness = Mathf.Max(0.14f, width * (concentrated ? 0.4f : 0.5f));
                _cyl.localScale = new Vector3(thickness, length * 0.5f, thickness);
                if (_cylMat != null)
                {
                    MagiaRuniczna.FxUtil.SetMatColor(_cylMat, core);
                }
            }
            else if (!lineShown)
            {
                try
                {
                    EnsureCylinderFallback();
                }
                catch (Exception ex)
                {
                    MagiaRuniczna.MagiaLog.Site("MiningBeam.UpdateVisual#1", ex);
                }
            }

            if (_ps != null)
            {
                _ps.gameObject.SetActive(true);
                _ps.transform.position = start;
                _ps.transform.rotation = Quaternion.LookRotation(delta.normalized, Vector3.up);
                var main = _ps.main;
                main.startColor = core;
                main.startSpeed = length * 2.2f;
                if (!_ps.isPlaying)
                {
                    _ps.Play();
                }
            }

            // The light sits 35% of the way along the beam, and its range grows with width: 5 +
            // 2.5 × width.
            if (_glow != null)
            {
                _glow.enabled = true;
                _glow.transform.position = Vector3.Lerp(start, end, 0.35f);
                _glow.intensity = concentrated ? 1.8f : 1.2f;
                _glow.range = 5f + width * 2.5f;
                _glow.color = core;
            }
        }

        static Vector3 GetHand(Player p)
        {
            try
            {
                // The start point is taken from the right-hand bone, offset slightly up and
                // forward. If the bone is missing or the lookup throws, a fixed point to the right
                // of and in front of the body centre is used.
                VisEquipment vis = p.GetComponentInChildren<VisEquipment>();
                if (vis != null && vis.m_rightHand != null)
                {
                    Transform rightHand = vis.m_rightHand;
                    return rightHand.position + rightHand.up * 0.05f + rightHand.forward * 0.08f;
                }
            }
            catch (Exception ex)
            {
                MagiaRuniczna.MagiaLog.Site("MiningBeam.GetHand#1", ex);
            }

            return p.GetCenterPoint() + p.transform.right * 0.25f + Vector3.up * 0.15f + p.transform.forward * 0.35f;
        }

        /// <summary>
        /// Prefers the game camera's forward direction, then the main camera's, and finally the
        /// player's look direction.
        /// </summary>
        static Vector3 GetAimDir(Player p)
        {
            try
            {
                GameCamera cam = GameCamera.instance;
                if (cam != null)
                {
                    return cam.transform.forward;
                }

                if (Camera.main != null)
                {
                    return Camera.main.transform.forward;
                }
            }
            catch (Exception ex)
            {
                MagiaRuniczna.MagiaLog.Site("MiningBeam.GetAimDir#1", ex);
            }

            return p.GetLookDir();
        }
    }
}

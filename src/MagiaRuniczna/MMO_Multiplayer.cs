/*
 * Implements four left-button spells and the networking behind them. The Hagalaz bone is resolved
 * by an instant cast from the hand. The Eihwaz dash or leap is driven frame by frame by a
 * DashMover component. The Ehwaz repel makes nearby AI flee, and the Mannaz brand is stored as an
 * expiry time on the target's ZDO and raises the damage it takes. Each cast entry checks its
 * target and then calls Pay, which either spends eitr at once or, when the cast flow is on, parks
 * the cast until FlowTick has gathered the cost and replays the same entry. Brand and repel reach
 * creatures owned by other peers through routed RPCs that EnsureRpc registers once per ZRoutedRpc
 * instance. Harmony prefixes installed by Apply multiply damage on branded targets and replace
 * UpdateAI with fleeing while a fear entry lasts.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Magiczny lewy przycisk: Kość (Hagalaz), Zryw (Eihwaz),
    /// Odstraszenie (Ehwaz) i Piętno (Mannaz).
    /// </summary>
    public static class MagiaLmbExtras
    {
        /// <summary>The replay body. Set by every LMB entry just before its first Pay;
        /// FlowTick invokes it once the cost has been gathered, with the charge spent then.</summary>
        private static Func<bool> s_lmbReplay;
        /// <summary>
        /// True while a cast's cost is being gathered; FlowTick returns immediately unless it is
        /// set.
        /// </summary>
        private static bool      s_lmbPend;
        /// <summary>
        /// Set only while FlowTick invokes s_lmbReplay, so LmbFlowPay can tell the replay from a
        /// fresh click and spend the charge instead of starting another hold.
        /// </summary>
        private static bool      s_lmbReplaying;
        /// <summary>
        /// Charge key of the pending cast; together with s_lmbCost it identifies a repeated click
        /// on the same spell.
        /// </summary>
        private static string    s_lmbKey;
        /// <summary>
        /// Cost to gather, eitr gathered so far, time the hold started (checked against
        /// FlowMaxSeconds) and time of the last gain (checked against FlowIdleSeconds).
        /// </summary>
        private static float     s_lmbCost, s_lmbE, s_lmbStart, s_lmbProg;
        /// <summary>
        /// Player who started the hold; FlowTick cancels if the local player is no longer this one.
        /// </summary>
        private static Player    s_lmbPlayer;

        internal const float BoltScale = 0.5f;
        /// <summary>
        /// Limits for a held cost in FlowTick: it is cancelled after 3 s without any gain or after
        /// 60 s in total.
        /// </summary>
        internal const float FlowIdleSeconds = 3f, FlowMaxSeconds = 60f;

        /// <summary>
        /// Settings bound in Bind. Every reader checks them for null and substitutes its own
        /// literal default, so casts still work before binding.
        /// </summary>
        internal static ConfigEntry<float> BoneEitr, BoneRange, BoneSpeed;
        internal static ConfigEntry<float> DashMeters, DashEitr;
        internal static ConfigEntry<float> RepelRadius, RepelSeconds, RepelEitr;
        internal static ConfigEntry<float> BrandMul, BrandSeconds, BrandEitr, BrandRange;

        /// <summary>
        /// ZDO key holding a brand's expiry as DateTime ticks. SetBrand writes it and IsBranded
        /// reads it, so every peer must use this same name.
        /// </summary>
        public const string ZBrand = "mr_pietno_do";
        private const string RpcBrand = "MR_Pietno";
        /// <summary>
        /// Layer mask built lazily by HitMask; 0 means it has not been built yet.
        /// </summary>
        private static int s_mask;
        /// <summary>
        /// Damage rule for the bone, looked up on the first BoneDamageFor call and reused
        /// afterwards.
        /// </summary>
        private static MagiaRuniczna.Core.MrScaleRule s_boneRule;

        /// <summary>Stała część obrażeń kości Hagalaz na poziom (indeksy 1–4).</summary>
        internal static BepInEx.Configuration.ConfigEntry<float>[] BoneDamageL = new BepInEx.Configuration.ConfigEntry<float>[5];
        /// <summary>Kolor kości.</summary>
        internal static readonly UnityEngine.Color BoneColor = new UnityEngine.Color(0.93f, 0.90f, 0.82f, 1f);
        /// <summary>
        /// Counters raised after a bone damages a character and after BoneLook builds a mesh.
        /// </summary>
        internal static int BoneHits, BoneMeshUsed;

/// <summary>
/// Lets a Hagalaz bolt effect linger briefly. It counts its own lifetime, and after 0.18 s it stops
/// the peer bolt on the same object and removes itself. It never deals damage.
/// </summary>
private sealed class HagalazBoltEnd : UnityEngine.MonoBehaviour
        {
            private float _t;
            // Krótki powidok (trafienie liczy promień).
            private void Update()
            {
                _t += UnityEngine.Time.deltaTime;
                // Frame time accumulates, so the check passes on the first frame past 0.18 s; at
                // 60 fps that is the 11th frame.
                if (_t < 0.18f) return;
                try { GetComponent<Eng957GromnicaBolt>()?.StopPeer(); }
                catch (Exception ex) { MagiaLog.Site("MagiaLmbExtras.HagalazBoltEnd", ex); }
                // Destroys only this component, not the bolt object; ending the visual is left to
                // StopPeer.
                UnityEngine.Object.Destroy(this);
            }
        }

        /// <summary>
        /// Moving bone projectile. Each frame it casts ahead by the distance it will travel and
        /// hits the nearest collider that does not belong to the caster. Without a hit it advances
        /// until its distance budget runs out.
        /// </summary>
        private class BoneFly : MonoBehaviour
        {
            private Player _p;
            private long _pid;
            private Vector3 _dir;
            private float _speed, _left, _dmg;
            private int _lvl;
            private readonly MagiaProjectileQuery _query = new MagiaProjectileQuery();

            /// <summary>
            /// Sets the flight state. An instance whose Init has not run has zero speed and range,
            /// so it destroys itself on its first Update.
            /// </summary>
            internal void Init(Player p, Vector3 dir, float speed, float dist, float dmg, int lvl)
            {
                _p = p; _pid = p.GetPlayerID(); _dir = dir;
                _speed = speed; _left = dist; _dmg = dmg; _lvl = lvl;
            }

            private void Update()
            {
                // Distance covered this frame, e.g. 0.75 m at 45 m/s and 60 fps. The cast uses the
                // same length, so nothing between two frames is skipped.
                float step = _speed * Time.deltaTime;
                int nHit = _query.Cast(transform.position, 0.12f, _dir, step, MagiaLmbExtras.HitMask());
                // A negative count from the query ends the projectile without hitting anything.
                if (nHit < 0) { Destroy(gameObject); return; }
                RaycastHit[] hits = _query.Hits;
                RaycastHit best = default(RaycastHit);
                float bestDist = float.MaxValue;
                bool found = false;
                // Hits are not assumed to be ordered, so the nearest is chosen by distance.
                // Colliders under the caster's transform are skipped so the bone cannot hit its
                // thrower.
                for (int i = 0; i < nHit; i++)
                {
                    RaycastHit h = hits[i];
                    if (h.collider == null) continue;
                    if (_p != null && h.collider.transform.IsChildOf(_p.transform)) continue;
                    if (h.distance < bestDist) { bestDist = h.distance; best = h; found = true; }
                }
                if (found)
                {
                    Character target = best.collider.GetComponentInParent<Character>();
                    // A character that fails the hostility check absorbs the bone without damage.
                    // Only a collider with no Character among its parents is treated as world
                    // geometry.
                    if (target != null && MagiaHostileFilter.IsValidEnemy(target, _pid))
                    {
                        HitData hit = new HitData();
                        // Kość Hagalaz: dwie trzecie kłute, jedna trzecia obuchowe.
                        float total = MagiaLmbExtras.BoneDamageFor(_lvl,
                            MagiaRuniczna.Core.MrEffects.MaxHp(target),
                            MagiaRuniczna.Core.MrEffects.Boss(target));
                        // A total of 30 gives 20 pierce and 10 blunt.
                        hit.m_damage.m_pierce = total * 2f / 3f;
                        hit.m_damage.m_blunt = total / 3f;
                        hit.m_point = best.point; hit.m_dir = _dir; hit.m_pushForce = 4f;
                        hit.m_hitType = HitData.HitType.PlayerHit;
                        // Skill raise is zeroed, so hits from this spell do not train
                        // ElementalMagic.
                        hit.m_skill = Skills.SkillType.ElementalMagic; hit.m_skillRaiseAmount = 0f;
                        if (_p != null) hit.SetAttacker(_p);
                        target.Damage(hit); BoneHits++;
                    }
                    else if (target == null)
                    {
                        // Ściana lub skała: uderzenie w świat w punkcie trafienia.
                        try { MagiaWorldHit.HitNear(best.point, 0.8f, _dmg, _dir, _p,
                            MagiaWorldHit.TierFor(MagiaRuneId.Dance)); }
                        catch (Exception ex) { MagiaLog.Site("MagiaLmbExtras.BoneFly#world", ex); }
                    }
                    Destroy(gameObject); return;
                }
                // With no hit, the bone moves the full step and its remaining distance shrinks; it
                // is destroyed once its range is used up.
                transform.position += _dir * step;
                _left -= step;
                if (_left <= 0f) Destroy(gameObject);
            }
        }

        /// <summary>
        /// Serves both as the hold time for the Hagalaz bolt effect and, in DashMover, as the start
        /// height of the ground probe and the largest drop a run snaps up from.
        /// </summary>
        internal const float LongEHold = 0.6f;
        internal const float HighJumpMeters = 5f;

        /// <summary>
        /// Reflection handles for private Character members. Detach looks them up on first use and
        /// retries while they are still null.
        /// </summary>
        private static System.Reflection.MethodInfo s_resetGround;
        private static System.Reflection.FieldInfo s_lastGround, s_jumpTimer;
        /// <summary>
        /// Counts Detach calls that completed without an exception.
        /// </summary>
        internal static int JumpDetached;

        /// <summary>
        /// Moves the player along a fixed direction for a fixed distance over a short time by
        /// writing the transform and rigidbody directly each frame. One instance is reused per
        /// player, and it disables itself when the move is done or blocked.
        /// </summary>
        private class DashMover : MonoBehaviour
        {
            private Player _p;
            private Vector3 _dir;
            private bool _leap;
            private float _left, _speed, _until;

            internal void Begin(Player p, Vector3 dir, float meters, float secs)
            {
                // A direction whose vertical part exceeds LeapMinY makes this a leap; AimDir only
                // leaves y non-zero in that case.
                _p = p; _dir = dir; _leap = dir.y > LeapMinY;
                if (_leap)
                {
                    Leaps++;                           // skok Eihwaza
                    MagiaLmbExtras.Detach(p);          // skacze, nie biegnie po stoku
                }
                // Speed spreads the distance over secs, with secs floored at 0.05. Dash passes 7 m
                // over 0.22 s, which is about 31.8 m/s, or roughly 0.53 m per frame at 60 fps.
                _left = meters; _speed = meters / Mathf.Max(0.05f, secs);
                // The deadline is secs plus 0.1 s, so the move stops shortly after its planned
                // duration even if slow frames leave distance unused.
                _until = Time.time + secs + LeapMinY;
                enabled = true;
            }

            // LateUpdate: po wszystkim co walka/fizyka mogly zrobic w tej klatce.
            private void LateUpdate()
            {
                // Stops on a destroyed or dead player, exhausted distance or a passed deadline.
                // Once disabled, LateUpdate no longer runs until Begin enables the component
                // again.
                if (_p == null || _left <= 0f || Time.time > _until || _p.IsDead())
                {
                    enabled = false; return;
                }
                // The last frame takes only what remains, so the total never exceeds the requested
                // meters.
                float step = Mathf.Min(_left, _speed * Time.deltaTime);
                Vector3 before = _p.transform.position;
                int mask = UnityEngine.LayerMask.GetMask("Default", "static_solid", "Default_small",
                    "piece", "terrain", "vehicle", "character", "character_net", "blocker");
                // Bieg idzie wzdluz zbocza rzutowanego na podloze; skok odrywa od podloza.
                Vector3 dir = _dir;
                // A leap detaches the character every frame. A run probes 1.6 m down from 0.6 m
                // above the feet and follows the slope it finds there.
                if (_leap)
                    MagiaLmbExtras.Detach(_p);
                else if (Physics.Raycast(before + Vector3.up * LongEHold, Vector3.down,
                        out RaycastHit ground, 1.6f, mask, QueryTriggerInteraction.Ignore))
                    dir = SlopeDir(_dir, ground.normal);
                // The capsule spans 0.45 m to 1.9 m above the feet (sphere centres at 0.75 and
                // 1.6, radius 0.3), so low ground and small steps are not treated as obstacles.
                // Any other collider within step plus 0.05 m ends the move.
                Vector3 low = before + Vector3.up * 0.75f, high = before + Vector3.up * 1.6f;
                RaycastHit[] hits = Physics.CapsuleCastAll(low, high, 0.3f, dir, step + 0.05f, mask,
                    QueryTriggerInteraction.Ignore);
                foreach (RaycastHit h in hits)
                    if (h.collider != null && !h.collider.transform.IsChildOf(_p.transform))
                    { enabled = false; return; }
                Vector3 to = before + dir * step;
                // Snaps the run onto ground under the new position without ever pushing it down.
                // With the target at y 10, ground at 9.7 leaves it at 10 and ground at 10.2 lifts
                // it to 10.2. A leap reacts only to ground above its path, so it never sinks while
                // airborne.
                if (Physics.Raycast(to + Vector3.up * 1.2f, Vector3.down, out RaycastHit down, 3f, mask,
                        QueryTriggerInteraction.Ignore))
                    if (!_leap || down.point.y > to.y)          // lot nie opada
                        if (down.point.y > to.y - LongEHold) to.y = Mathf.Max(to.y, down.point.y);
                // The transform and the rigidbody position are both written so the two agree at
                // the new point.
                _p.transform.position = to;
                Rigidbody body = _p.GetComponent<Rigidbody>();
                if (body != null)
                {
                    body.position = to;
                    // Leaves momentum of 35% of the dash speed, about 11 m/s for a 7 m dash; for a
                    // leap the upward part is capped at LeapEndMaxUp.
                    Vector3 v = dir * (_speed * 0.35f);
                    body.linearVelocity = _leap ? LeapExitVel(v) : v;  // skok nie wystrzeliwuje jak pocisk
                }
                _left -= step;
            }
        }

        /// <summary>
        /// Pays the light-step cost as a non-basic cast, so the light-throw shortcut in Pay never
        /// waives it.
        /// </summary>
        public static bool LightStepPay(Player p)
        {
            return p != null && !p.IsDead() && Pay(p,
                "Eihwaz", MagiaEihwazLightStep.Eitr, false);
        }

        /// <summary>
        /// Entry pattern shared by all LMB spells: when the cast flow is on, the entry first stores
        /// itself as the replay body so FlowTick can rerun it once the cost is gathered. The replay
        /// stores the same body again.
        /// </summary>
        public static bool LightStepCast(Player p)
        {
            if (MagiaCastFlow.LmbOn)
                s_lmbReplay = () => LightStepCast(p);
            if (p == null || p.IsDead()) return false;
            // A light step that is already running refuses a new one and reports its remaining
            // time before anything is paid.
            StatusEffect running = MagiaEihwazLightStep.Running(p);
            if (running != null)
            {
                Msg(p, EihwazLightStepRules.Running(running.GetRemaningTime()));
                return false;
            }
            // Returns false both when the cost is refused and while the cost is still being
            // gathered under the flow.
            if (!LightStepPay(p)) return false;
            // Payment comes before Start, so a start that fails has already spent the cost.
            if (!MagiaEihwazLightStep.Start(p, false))
            {
                Msg(p, "Zwinny krok Eihwaz: brak efektu");
                return false;
            }
            return true;
        }

        /// <summary>Odrywa postać od podłoża, by skok nie zacinał się na krawędzi.</summary>
        internal static void Detach(Character c)
        {
            if (c == null) return;
            try
            {
                if (s_resetGround == null) s_resetGround = AccessTools.Method(typeof(Character), "ResetGroundContact");
                if (s_lastGround == null) s_lastGround = AccessTools.Field(typeof(Character), "m_lastGroundTouch");
                if (s_jumpTimer == null) s_jumpTimer = AccessTools.Field(typeof(Character), "m_jumpTimer");
                // Resets ground contact, then writes 1 to the last-ground-touch field and 0 to the
                // jump timer. Any member that was not found is skipped without error.
                s_resetGround?.Invoke(c, null);
                s_lastGround?.SetValue(c, 1f);
                s_jumpTimer?.SetValue(c, 0f);
                JumpDetached++;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaLmbExtras.Detach", ex); }
        }

        /// <summary>Zryw Eihwaz: bieg lub skok w kierunku celownika.</summary>
        public static bool Dash(Player p)
        {
            if (MagiaCastFlow.LmbOn)
                s_lmbReplay = () => Dash(p);
            if (p == null) return false;
            Transform cam = Cam();
            // Aim comes from the camera when there is one, else from the player's facing. Under
            // the flow, the replay reads the camera again at release time.
            Vector3 dir = AimDir(cam != null ? cam.forward : p.transform.forward, p.transform.forward);
            // A basic cast, so with light throw on it spends only the charge.
            if (!Pay(p, "Eihwaz", DashEitr != null ? DashEitr.Value : 12f, true))
                return false;
            // Reuses an existing DashMover, so a repeated dash restarts the same component rather
            // than adding a second mover.
            DashMover mover = p.gameObject.GetComponent<DashMover>() ?? p.gameObject.AddComponent<DashMover>();
            mover.Begin(p, dir, DashMeters != null ? DashMeters.Value : 7f, 0.22f);
            try { MagiaRuneStats.AddCast(MagiaRuneId.Eihwaz); }
            catch (Exception ex) { MagiaLog.Site("MagiaLmbExtras.Dash#1", ex); }
            return true;
        }

        /// <summary>Kierunek biegu rzutowany na zbocze; strome podłoże zostawia kierunek płaski.</summary>
        internal static Vector3 SlopeDir(Vector3 flat, Vector3 normal)
        {
            // Ground steeper than 60 degrees (normal y below 0.5) keeps the direction flat. A
            // projection that shrinks to nearly zero also falls back to the flat direction.
            if (normal.y < 0.5f) return flat;
            Vector3 along = Vector3.ProjectOnPlane(flat, normal);
            return along.sqrMagnitude > 0.0001f ? along.normalized : flat;
        }

        /// <summary>Celownik w górę = skok; inaczej kierunek poziomy.</summary>
        internal static Vector3 AimDir(Vector3 aim, Vector3 fallback)
        {
            if (aim.sqrMagnitude < 0.0001f) aim = fallback;
            aim.Normalize();
            // An aim of (0, 0.5, 0.87) keeps its climb and leaps, while (0.6, -0.3, 0.74) flattens
            // to about (0.63, 0, 0.78). Looking almost straight down leaves too little to flatten,
            // so the fallback's horizontal part is used, and Vector3.forward if that is empty too.
            if (aim.y > LeapMinY) return aim;
            aim.y = 0f;
            if (aim.sqrMagnitude < 0.01f) { aim = fallback; aim.y = 0f; }
            return aim.sqrMagnitude < 0.0001f ? Vector3.forward : aim.normalized;
        }

        /// <summary>
        /// Counters: fear requests issued by Repel, and fears applied locally by Fear.
        /// </summary>
        internal static int RepelSent, RepelApplied;
        private const string RpcRepel = "MR_Odstrasz";
        /// <summary>
        /// ZRoutedRpc instance the handlers were registered on; EnsureRpc compares against it.
        /// </summary>
        private static ZRoutedRpc s_reg;
        /// <summary>
        /// Counts damage hits scaled by RpcDamagePrefix.
        /// </summary>
        internal static int BrandBoosts;

        internal static int Leaps; // zryw Eihwaz uczynil skok (inaczej szybki bieg)
        /// <summary>Próg pionowej składowej celownika, od którego zryw jest skokiem.</summary>
        internal const float LeapMinY = 0.1f;
        /// <summary>Górny limit pionowej prędkości po skoku.</summary>
        internal const float LeapEndMaxUp = 4f;
        /// <summary>
        /// Only the upward part is capped; sideways and downward speed pass through, so (3, 9, 2)
        /// becomes (3, 4, 2).
        /// </summary>
        internal static Vector3 LeapExitVel(Vector3 v) { if (v.y > LeapEndMaxUp) v.y = LeapEndMaxUp; return v; }

        /// <summary>Kość Hagalaz: natychmiastowe trafienie w punkt celownika (zasięg BoneRange).</summary>
        public static bool ThrowBone(Player p)
        {
            if (MagiaCastFlow.LmbOn)
                s_lmbReplay = () => ThrowBone(p);
            if (p == null) return false;
            Transform cam = Cam();
            if (cam == null) return false;
            // Range is clamped to 5–80 m whatever the config holds.
            float range = Mathf.Clamp(BoneRange != null ? BoneRange.Value : 40f, 5f, 80f);

            Vector3 aim;
            // The aim point is whatever the camera ray hits. Without a hit it is range metres past
            // the eye along the camera forward; the camera-to-eye distance is added to match the
            // reach of CamHit.
            if (CamHit(p, range, out RaycastHit hit))
                aim = hit.point;
            else aim = cam.position + cam.forward * (range + Vector3.Distance(cam.position, p.GetEyePoint()));

            // Punkt startu: dłoń gracza (od ziemi w górę), kierunek ku celowi celownika.
            Vector3 from = p.transform.position + Vector3.up * 1.45f
                                                + p.transform.right * 0.3f + p.transform.forward * 0.4f;
            // Falls back to the camera forward when the aim point is within 0.1 m of the hand, so
            // a near-zero vector is never normalised.
            Vector3 dir = aim - from;
            if (dir.sqrMagnitude < 0.01f) dir = cam.forward;
            dir.Normalize();

            // The cost is paid only after aim is resolved but before any hit is made. Under the
            // cast flow this returns false, and the bone is thrown later by the replay.
            if (!Pay(p, "Hagalaz", BoneEitr != null ? BoneEitr.Value : 8f, true))
                return false;

            // Level comes from the Dance unlock. Discharge applies damage immediately, and the
            // visuals below only draw from the hand to the point it returns.
            int lvl = Level(MagiaRuneId.Dance);

            // Trafienie liczone promieniem; wizualny pocisk leci do punktu trafienia.
            Vector3 to = Discharge(p, from, dir, range, lvl);

            try
            {
                // The local bolt is held for LongEHold but cut short by HagalazBoltEnd after 0.18
                // s. A failure in any visual is logged and does not undo the cast.
                Eng957GromnicaBolt hail = Eng957GromnicaBolt.HoldPeer(null, from, to,
                    LongEHold);
                if (hail != null)
                    hail.gameObject.AddComponent<HagalazBoltEnd>();
            }
            catch (Exception ex) { MagiaLog.Site("MagiaLmbExtras.HagalazBolt", ex); }
            // Zimna wiązka widoczna dla innych graczy.
            try { MagiaPeerLook.Bolt(p, from, to, new Color(0.75f, 0.85f, 1f, 1f),
                new Color(0.45f, 0.6f, 1f, 0.6f), 400f, null, 0, 0f, 0f); }
            catch (Exception ex) { MagiaLog.Site("MagiaLmbExtras.ThrowBone#1", ex); }
            try { MagiaRuneStats.AddCast(MagiaRuneId.Dance); }
            catch (Exception ex) { MagiaLog.Site("MagiaLmbExtras.ThrowBone#2", ex); }
            return true;
        }

        // Trafienie kości liczone promieniem od dłoni: wróg dostaje obrażenia,
        // świat dostaje uderzenie w punkcie; zwraca punkt końca lotu.
        private static Vector3 Discharge(Player p, Vector3 from, Vector3 dir, float range, int lvl)
        {
            // A fresh query per throw, with a 0.25 radius and the whole range in a single cast. As
            // in BoneFly, the nearest hit is taken and the caster's own colliders are skipped.
            MagiaProjectileQuery query = new MagiaProjectileQuery();
            int n = query.Cast(from, 0.25f, dir, range, HitMask());
            RaycastHit[] hits = query.Hits;
            RaycastHit best = default(RaycastHit); float bestDist = float.MaxValue; bool found = false;
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = hits[i];
                if (h.collider == null) continue;
                if (h.collider.transform.IsChildOf(p.transform)) continue;
                if (h.distance < bestDist) { bestDist = h.distance; best = h; found = true; }
            }
            // Bez trafienia kość leci na pełny zasięg.
            if (!found) return from + dir * range;
            try
            {
                Character c = best.collider.GetComponentInParent<Character>();
                if (c != null && MagiaHostileFilter.IsValidEnemy(c, p.GetPlayerID()))
                {
                    HitData hit = new HitData();
                    // This bone deals half the rule total as lightning rather than BoneFly's
                    // pierce and blunt split; a total of 40 gives 20 lightning.
                    hit.m_damage.m_lightning = 0.5f * BoneDamageFor(lvl,
                        MagiaRuniczna.Core.MrEffects.MaxHp(c),
                        MagiaRuniczna.Core.MrEffects.Boss(c));
                    hit.m_point = best.point; hit.m_dir = dir; hit.m_pushForce = 4f;
                    hit.m_hitType = HitData.HitType.PlayerHit;
                    hit.m_skill = Skills.SkillType.ElementalMagic; hit.m_skillRaiseAmount = 0f;
                    hit.SetAttacker(p);
                    c.Damage(hit); BoneHits++;
                    return best.point;
                }
                // A non-hostile character stops the bone at its hit point without damage. Only
                // non-characters get the world hit, which uses the flat level damage rather than
                // the rule total.
                if (c == null)
                    MagiaWorldHit.HitNear(best.point, 0.8f, BoneFlat(lvl),
                        dir, p, MagiaWorldHit.TierFor(MagiaRuneId.Dance));
            }
            catch (Exception ex) { MagiaLog.Site("MagiaLmbExtras.Discharge", ex); }
            return best.point;
        }

        /// <summary>Stała część obrażeń kości dla poziomu 1–4 (domyślnie 20/28/38/50).</summary>
        internal static float BoneFlat(int lvl)
        {
            // Levels outside 1–4 are clamped, so index 0 of BoneDamageL is never read; level 6
            // reads the L4 entry.
            int level = Mathf.Clamp(lvl, 1, 4);
            // Until Bind has filled the slot, the spec value is used, with 20 as its fallback.
            return BoneDamageL[level] != null ? BoneDamageL[level].Value
                : MagiaRuniczna.Core.MrSpec.Level("hagalaz_kosc.staly", level, 20f);
        }
        /// <summary>
        /// Combines the flat part with the target's max health and boss flag through the bone rule,
        /// which is fetched once and kept in s_boneRule.
        /// </summary>
        internal static float BoneDamageFor(int lvl, float maxHp, bool boss)
            => MagiaRuniczna.Core.MrDamage.Total(s_boneRule ?? (s_boneRule =
                MagiaRuniczna.Core.MrDamage.Rule("hagalaz_kosc")), Mathf.Clamp(lvl, 1, 4),
                BoneFlat(lvl), maxHp, boss);
        /// <summary>Wizualna kość pod rodzicem: siatka z prefabu kości, przeskalowana do
        /// 0,4 m, najdłuższa oś obrócona na lokalne Y i wyśrodkowana.</summary>
        internal static bool BoneLook(Transform parent)
        {
            try
            {
                // Tries each prefab name in order, checking ObjectDB items first and then
                // ZNetScene, and stops at the first one found.
                GameObject pf = null;
                foreach (string nm in new[] { "BoneFragments", "TrophySkeleton" })
                {
                    pf = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(nm) : null;
                    if (pf == null && ZNetScene.instance != null) pf = ZNetScene.instance.GetPrefab(nm);
                    if (pf != null) break;
                }
                if (pf == null) return false;

                // Picks the child mesh with the largest bounds diagonal.
                MeshFilter sourceFilter = null; float best = 0f;
                foreach (MeshFilter f in pf.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (f == null || f.sharedMesh == null) continue;
                    float d = f.sharedMesh.bounds.size.sqrMagnitude;
                    if (d > best) { best = d; sourceFilter = f; }
                }
                if (sourceFilter == null) return false;
                MeshRenderer sm = sourceFilter.GetComponent<MeshRenderer>();
                GameObject go = new GameObject("Kosc");
                go.transform.SetParent(parent, false);
                go.AddComponent<MeshFilter>().sharedMesh = sourceFilter.sharedMesh;
                MeshRenderer mr = go.AddComponent<MeshRenderer>();
                if (sm != null) mr.sharedMaterials = sm.sharedMaterials;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                Vector3 size = sourceFilter.sharedMesh.bounds.size;
                float extent = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
                // A mesh 2 m long gets scale 0.2, so its longest side becomes 0.4 m. A degenerate
                // mesh under 1 mm keeps scale 1.
                go.transform.localScale = Vector3.one
                    * (extent > 0.001f ? 0.4f / extent : 1f);
                // Align the long axis to local Y, then centre the mesh on the parent.
                if (size.x >= size.y && size.x >= size.z)
                    go.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
                else if (size.z >= size.y && size.z >= size.x)
                    go.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                // Offsets by the scaled, rotated bounds centre so the mesh's centre lands on the
                // parent's origin.
                go.transform.localPosition = -(go.transform.localRotation
                    * Vector3.Scale(sourceFilter.sharedMesh.bounds.center, go.transform.localScale));
                BoneMeshUsed++;
                return true;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaLmbExtras.L177", ex); return false; }
        }

        // ---------------- Piętno Mannaz ----------------

        public static bool Brand(Player p)
        {
            if (MagiaCastFlow.LmbOn)
                s_lmbReplay = () => Brand(p);
            if (p == null) return false;
            float range = BrandRange != null ? BrandRange.Value : 40f;
            Character target = null;
            // Only the collider the camera ray reaches first is considered; nothing around it is
            // searched.
            if (CamHit(p, range, out RaycastHit hit))
                target = hit.collider.GetComponentInParent<Character>();
            if (target == null || !MagiaHostileFilter.IsValidEnemy(target, p.GetPlayerID()))
            { Msg(p, "Wyceluj w wroga, by nałożyć Piętno"); return false; }
            ZNetView zn = target.GetComponent<ZNetView>();
            // The target needs a valid network view because the brand lives on its ZDO. This check
            // comes before payment, so an unsuitable target costs nothing.
            if (zn == null || !zn.IsValid()) return false;
            if (!Pay(p, "Mannaz", BrandEitr != null ? BrandEitr.Value : 10f, true))
                return false;
            float secs = BrandSeconds != null ? BrandSeconds.Value : 8f;
            EnsureRpc();
            // The owner writes the expiry directly. Otherwise the owner is asked through RpcBrand
            // with the ZDO id and duration, and OnBrand on that peer checks and clamps the
            // request.
            if (zn.IsOwner()) SetBrand(zn.GetZDO(), secs);
            else ZRoutedRpc.instance.InvokeRoutedRPC(zn.GetZDO().GetOwner(), RpcBrand,
                zn.GetZDO().m_uid, secs);
            // Shows the bonus as a percentage of the multiplier; 1.2 prints +20%.
            Msg(p, $"Piętno: +{((BrandMul != null ? BrandMul.Value : 1.2f) - 1f) * 100f:0}% obrażeń przez {secs:0} s");
            try { MagiaRuneStats.AddCast(MagiaRuneId.Mannaz); }
            catch (Exception ex) { MagiaLog.Site("MagiaLmbExtras.Brand#1", ex); }
            return true;
        }

        private static void OnBrand(long sender, ZDOID id, float secs)
        {
            try
            {
                // Acts only on the peer that currently owns the target ZDO.
                ZDO z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
                if (z == null || !z.IsOwner()) return;
                float range = BrandRange != null ? BrandRange.Value : 40f;
                // The sender is passed to Accept with whether its player was found and that
                // player's distance to the target, against the brand range plus 15 m. A refusal is
                // logged at most once per 10 s.
                if (!LmbSenderRules818.Accept(SenderPlayerPos(sender, out Vector3 spos),
                    (spos - z.GetPosition()).magnitude, range + 15f))
                { MagiaLog.Throttled("lmb.brand.reject", $"0.40.818: odrzucono Piętno od nadawcy {sender} (brak gracza w pobliżu celu)", 10f, LogLevel.Warning); return; }
                // The duration is capped at the local BrandSeconds, and SetBrand then clamps it to
                // 1–60 s.
                float cap = BrandSeconds != null ? BrandSeconds.Value : 8f;
                SetBrand(z, Mathf.Min(secs, cap));
            }
            catch (Exception ex) { MagiaLog.Site("MagiaLmbExtras.OnBrand#1", ex); }
        }

        /// <summary>Pozycja gracza wysyłającego RPC (dopasowanie ZDO->Player).</summary>
        internal static bool SenderPlayerPos(long sender, out Vector3 pos)
        {
            pos = Vector3.zero;
            try
            {
                // Matches the RPC sender id against the owner of each player's ZDO. With no match
                // it returns false and a zero position.
                foreach (Player pl in Player.GetAllPlayers())
                {
                    if (pl == null) continue;
                    ZNetView v = pl.GetComponent<ZNetView>();
                    ZDO z = v != null && v.IsValid() ? v.GetZDO() : null;
                    if (z != null && z.GetOwner() == sender) { pos = pl.transform.position; return true; }
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaLmbExtras.SenderPlayerPos", ex); }
            return false;
        }

        /// <summary>Prefiks Character.RPC_Damage: cel z Piętnem dostaje obrażenia
        /// pomnożone przez BrandMul.</summary>
        private static void RpcDamagePrefix(Character __instance, HitData hit)
        {
            try
            {
                // Runs before the original and never skips it. The multiplier is clamped to 1–3,
                // so a brand never lowers damage.
                if (hit == null || !IsBranded(__instance)) return;
                hit.ApplyModifier(Mathf.Clamp(BrandMul != null ? BrandMul.Value : 1.2f, 1f, 3f));
                BrandBoosts++;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaRuniczna/MagiaLmbExtras.RpcDamagePrefix#1", ex); }
        }

        private static void SetBrand(ZDO z, float secs)
        {
            if (z == null || ZNet.instance == null) return;
            // Stores an absolute expiry in network-time ticks. A later brand overwrites the value,
            // so the latest duration wins even if it is shorter.
            z.Set(ZBrand, ZNet.instance.GetTime().AddSeconds(
                Mathf.Clamp(secs, 1f, 60f)).Ticks);
        }

        public static bool IsBranded(Character c)
        {
            try
            {
                ZNetView zn = c != null ? c.GetComponent<ZNetView>() : null;
                // SetBrand pisze ZBrand; test czyta ten sam klucz.
                if (zn == null || !zn.IsValid() || ZNet.instance == null) return false;
                // A missing key reads as 0, which is always in the past, so an unbranded creature
                // reports false.
                return zn.GetZDO().GetLong(ZBrand, 0L) > ZNet.instance.GetTime().Ticks;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaLmbExtras.L529", ex); return false; }
        }

        /// <summary>
        /// Per-frame driver: it advances the held LMB cost, keeps the RPCs registered, and manages
        /// a spinning triangle marker above each branded non-player character.
        /// </summary>
        public class BrandTicker : MonoBehaviour
        {
            /// <summary>
            /// Markers are keyed by character. _drop collects keys to remove, so the dictionary is
            /// never modified while it is being enumerated.
            /// </summary>
            private readonly Dictionary<Character, GameObject> _vis =
                new Dictionary<Character, GameObject>();
            private readonly List<Character> _drop = new List<Character>();
            private float _next;

            private void Update()
            {
                // FlowTick is called from here once per frame, so a held LMB cost advances only
                // while a BrandTicker is active.
                MagiaLmbExtras.FlowTick();
                try
                {
                    // Rejestracja RPC sprawdzana co klatkę (nowa instancja ZRoutedRpc po zmianie świata).
                    MagiaLmbExtras.EnsureRpc();
                }
                catch (Exception ex)
                {
                    MagiaLog.Site("MagiaRuniczna/MagiaLmbExtras.Update#1", ex);
                }
                // Znacznik podąża za celem co klatkę
                foreach (KeyValuePair<Character, GameObject> kv in _vis)
                {
                    if (kv.Value == null || kv.Key == null) continue;
                    // The marker sits 0.35 m above the character's height and turns 90 degrees per
                    // second.
                    kv.Value.transform.position = kv.Key.transform.position + Vector3.up * (kv.Key.GetHeight() + 0.35f);
                    kv.Value.transform.Rotate(Vector3.up, 90f * Time.deltaTime, Space.World);
                }
                // The brand scan below runs at most four times a second.
                if (Time.time < _next) return;
                _next = Time.time + 0.25f;
                _drop.Clear();
                foreach (KeyValuePair<Character, GameObject> kv in _vis)
                {
                    // Destroyed characters compare equal to null in Unity, so their markers are
                    // removed along with expired brands.
                    if (kv.Key == null || !IsBranded(kv.Key)) _drop.Add(kv.Key);
                }
                foreach (Character c in _drop)
                {
                    if (_vis.TryGetValue(c, out GameObject g) && g != null) Destroy(g);
                    _vis.Remove(c);
                }
                // Nowe Piętna: trójkątny znacznik nad głową celu
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (c == null || c.IsPlayer() || _vis.ContainsKey(c)) continue;
                    if (!IsBranded(c)) continue;
                    // Markers are created only here, so a fresh brand shows within about 0.25 s.
                    _vis[c] = MakeMark();
                }
            }

            private static GameObject MakeMark()
            {
                GameObject go = new GameObject("MannazPietno");
                LineRenderer lr = go.AddComponent<LineRenderer>();
                // The points are in local space on the horizontal plane and form a closed triangle
                // whose tip is 0.28 m from the centre.
                lr.useWorldSpace = false;
                lr.loop = true;
                lr.positionCount = 3;
                lr.SetPosition(0, new Vector3(0f, 0f, 0.28f));
                lr.SetPosition(1, new Vector3(0.24f, 0f, -0.14f));
                lr.SetPosition(2, new Vector3(-0.24f, 0f, -0.14f));
                lr.startWidth = lr.endWidth = 0.05f;
                Shader shader = Shader.Find("Sprites/Default");
                if (shader != null)
                {
                    // A new material is created for each marker and recorded on a
                    // MagiaOwnedMaterial on the same object. Without the shader, the line gets no
                    // material.
                    lr.sharedMaterial = new Material(shader);
                    go.AddComponent<MagiaOwnedMaterial>().Mat = lr.sharedMaterial;
                }
                lr.startColor = lr.endColor = new Color(1f, 0.25f, 0.2f, 0.95f);
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                return go;
            }
        }

        // ---------------- top-level binding and explicit registration ----------------

        public static void Bind(ConfigFile cfg)
        {
            // Every setting is flagged admin-only for the configuration manager.
            ConfigDescription D(string desc, AcceptableValueBase r)
                => new ConfigDescription(desc, r,
                    new ConfigurationManagerAttributes { IsAdminOnly = true });
            // Fallback defaults per level; index 0 is a placeholder so indices match levels. The
            // bound default itself comes from the spec, with these values as its fallback.
            float[] lHi = { 0f, 20f, 28f, 38f, 50f };
            // Binds slots 1–4 only, matching the clamp in BoneFlat.
            for (int l = 1; l <= 4; l++)
                BoneDamageL[l] = cfg.Bind("10 - Lewy przycisk: kosc, zryw, odstraszenie, pietno (synchronizowane z serwera)",
                    "HagalazKoscObrazeniaV2L" + l,
                    MagiaRuniczna.Core.MrSpec.Level("hagalaz_kosc.staly", l, lHi[l]),
                    D($"0.38.25: stała część obrażeń kości Hagalaz L{l} (2/3 kłute, 1/3 obuchowe), do tego % zdrowia celu. L1–L4 = 20/28/38/50.",
                    new AcceptableValueRange<float>(0f, 200f)));
            BoneEitr = cfg.Bind("10 - Lewy przycisk: kosc, zryw, odstraszenie, pietno (synchronizowane z serwera)",
                "HagalazKoscEitrV1", 8f, D("0.36.130: eitr za jedną kość.",
                new AcceptableValueRange<float>(0f, 100f)));
            BoneRange = cfg.Bind("10 - Lewy przycisk: kosc, zryw, odstraszenie, pietno (synchronizowane z serwera)",
                "HagalazKoscZasiegV1", 40f, D("0.36.130: zasięg kości (m).",
                new AcceptableValueRange<float>(5f, 80f)));
            BoneSpeed = cfg.Bind("10 - Lewy przycisk: kosc, zryw, odstraszenie, pietno (synchronizowane z serwera)",
                "HagalazKoscPredkoscV1", 45f, D("0.36.130: prędkość kości (m/s).",
                new AcceptableValueRange<float>(10f, 120f)));
            DashMeters = cfg.Bind("10 - Lewy przycisk: kosc, zryw, odstraszenie, pietno (synchronizowane z serwera)",
                "EihwazZrywMetryV1", 7f, D("0.36.131: długość zrywu Eihwaz (m).",
                new AcceptableValueRange<float>(2f, 15f)));
            DashEitr = cfg.Bind("10 - Lewy przycisk: kosc, zryw, odstraszenie, pietno (synchronizowane z serwera)",
                "EihwazZrywEitrV1", 12f, D("0.36.131: eitr za zryw Eihwaz.",
                new AcceptableValueRange<float>(0f, 100f)));
            RepelRadius = cfg.Bind("10 - Lewy przycisk: kosc, zryw, odstraszenie, pietno (synchronizowane z serwera)",
                "EhwazOdstraszPromienV1", 6f, D("0.36.131: promień odstraszenia Ehwaz (m).",
                new AcceptableValueRange<float>(2f, 20f)));
            RepelSeconds = cfg.Bind("10 - Lewy przycisk: kosc, zryw, odstraszenie, pietno (synchronizowane z serwera)",
                "EhwazOdstraszSekundyV1", 4f, D("0.36.131: jak długo stworzenia uciekają (s).",
                new AcceptableValueRange<float>(1f, 15f)));
            RepelEitr = cfg.Bind("10 - Lewy przycisk: kosc, zryw, odstraszenie, pietno (synchronizowane z serwera)",
                "EhwazOdstraszEitrV1", 8f, D("0.36.131: eitr za odstraszenie.",
                new AcceptableValueRange<float>(0f, 100f)));
            BrandMul = cfg.Bind("10 - Lewy przycisk: kosc, zryw, odstraszenie, pietno (synchronizowane z serwera)",
                "MannazPietnoMnoznikV1", 1.2f, D("0.36.130: mnożnik obrażeń na celu z Piętnem (1,2 = +20%).",
                new AcceptableValueRange<float>(1f, 3f)));
            BrandSeconds = cfg.Bind("10 - Lewy przycisk: kosc, zryw, odstraszenie, pietno (synchronizowane z serwera)",
                "MannazPietnoSekundyV1", 8f, D("0.36.130: jak długo trwa Piętno (s).",
                new AcceptableValueRange<float>(1f, 60f)));
            BrandEitr = cfg.Bind("10 - Lewy przycisk: kosc, zryw, odstraszenie, pietno (synchronizowane z serwera)",
                "MannazPietnoEitrV1", 10f, D("0.36.130: eitr za Piętno.",
                new AcceptableValueRange<float>(0f, 100f)));
            BrandRange = cfg.Bind("10 - Lewy przycisk: kosc, zryw, odstraszenie, pietno (synchronizowane z serwera)",
                "MannazPietnoZasiegV1", 40f, D("0.36.130: zasięg celowania Piętna (m).",
                new AcceptableValueRange<float>(5f, 100f)));
        }

        public static void Apply(Harmony h)
        {
            try
            {
                // A missing RPC_Damage only logs a warning, but an exception skips all remaining
                // patches.
                MethodInfo dmg = AccessTools.Method(typeof(Character), "RPC_Damage");
                if (dmg != null) h.Patch(dmg,
                    prefix: new HarmonyMethod(typeof(MagiaLmbExtras), nameof(RpcDamagePrefix)));
                else MagiaRunicznaPlugin.Log?.LogWarning("Piętno: brak Character.RPC_Damage");
                // Both AI types are tried; PatchFlee skips any type that only inherits UpdateAI.
                PatchFlee(h, typeof(MonsterAI));
                PatchFlee(h, typeof(AnimalAI));
            }
            catch (Exception ex) { MagiaRunicznaPlugin.Log?.LogWarning("Piętno patch: " + ex.Message); }
        }

        private static int Level(MagiaRuneId id)
        {
            // The unlock level is clamped to 1–4, and an error while reading it counts as level 1.
            try { return Mathf.Clamp(MagiaBookState.GetUnlock(id), 1, 4); }
            catch (Exception ex) { MagiaLog.Site("MagiaLmbExtras.L62", ex); return 1; }
        }

        private static void Msg(Player p, string t)
        {
            try { p.Message(MessageHud.MessageType.Center, t); }
            catch (Exception ex) { MagiaLog.Site("MagiaLmbExtras.Apply#1", ex); }
        }
        /// <summary>
        /// Energy rate multiplier, floored at 0.
        /// </summary>
        private static float Rate => Mathf.Max(0f, MagiaEnergy.Rate());

        /// <summary>Cooldown zatrzymuje przycisk; brak eitru daje komunikat.</summary>
        private static bool Pay(Player p, string chargeKey, float cost, bool basic = false)
        {
            // Charge availability is checked first in every mode; a null reason refuses without a
            // message.
            if (!MagiaCharges.CanSpend(chargeKey, out string reason))
            {
                if (reason != null) Msg(p, reason);
                return false;
            }
            // With light throw on, basic casts spend only the charge and skip both eitr and the
            // cast flow.
            if (basic && MagiaLightThrow.On)
                return MagiaCharges.TrySpend(chargeKey, out _);
            // While the cast flow is on, the cost is gathered over time instead.
            if (MagiaCastFlow.LmbOn) return LmbFlowPay(p, chargeKey, cost);
            // The affordability check scales the cost by Rate, so cost 8 at rate 1.5 needs 12 eitr
            // on hand. Pay itself receives the unscaled cost.
            if (cost > 0f && !MagiaEnergy.Have(p, cost * Rate)) { Msg(p, "Za mało eitru"); return false; }
            if (cost > 0f) MagiaEnergy.Pay(p, cost, EnergyUse.Cast);
            // The charge is spent after eitr, and its result is ignored because CanSpend has
            // already passed.
            MagiaCharges.TrySpend(chargeKey, out _);
            return true;
        }

        /// <summary>LMB mini cast under the held-flow truth. A previous one held
        /// means the player clicked again: it is released first (its scatter is
        /// the cost of re-pressing). The charge is NOT spent here — the body runs
        /// only with the cost fully paid; until then nothing fires and the bar
        /// shows the money.</summary>
        private static bool LmbFlowPay(Player p, string chargeKey, float cost)
        {
            // On replay, the charge is spent only if the gathered amount completes the cost;
            // otherwise the body is refused and nothing fires.
            if (s_lmbReplaying)
            {
                bool full = cost <= 0.0001f || CastFlowRules.Complete(s_lmbE, cost);
                if (!full) return false;
                MagiaCharges.TrySpend(chargeKey, out _);
                return true;
            }
            // A repeated call for the same spell and cost during a hold keeps the current hold and
            // refuses again.
            if (s_lmbPend && s_lmbKey == chargeKey
                && Mathf.Abs(cost - s_lmbCost) < 0.01f) return false;     // mid-hold re-entry

            // Any other pending hold is cancelled, scattering what it gathered, before a new one
            // starts.
            LmbCancel(true);
            // Free casts skip the hold and proceed at once.
            if (cost <= 0.0001f) { MagiaCharges.TrySpend(chargeKey, out _); return true; }
            // Without a replay body, FlowTick would have nothing to run later, so the cast is
            // refused.
            if (s_lmbReplay == null) return false;                        // no entry set the body: legacy refusal
            // Records the hold and returns false, so the entry stops here and FlowTick finishes
            // the cast.
            s_lmbPend   = true;
            s_lmbKey    = chargeKey;
            s_lmbCost   = cost;
            s_lmbE      = 0f;
            s_lmbStart  = Time.time;
            s_lmbProg   = Time.time;
            s_lmbPlayer = p;
            return false;
        }

        /// <summary>Drain + release the held flow. Called every frame from
        /// BrandTicker.Update.</summary>
        internal static void FlowTick()
        {
            // Cancels with scatter when the flow is off, the local player has changed or died, the
            // hold has passed 60 s, or no eitr has arrived for 3 s.
            if (!s_lmbPend) return;
            Player p = Player.m_localPlayer;
            if (!MagiaCastFlow.LmbOn || p == null || p.IsDead()
                || s_lmbPlayer != p || Time.time - s_lmbStart > FlowMaxSeconds
                || Time.time - s_lmbProg > FlowIdleSeconds)
            { LmbCancel(true); return; }
            // Asks the flow each frame for part of the remaining cost; any gain resets the idle
            // timer.
            float gave = MagiaCastFlow.Grant("Lmb", s_lmbE, s_lmbCost);
            if (gave > 0f)
            {
                s_lmbE = CastFlowRules.Add(s_lmbE, gave);
                s_lmbProg = Time.time;
            }
            if (!CastFlowRules.Complete(s_lmbE, s_lmbCost))
            {
                // Until the cost is complete, the hint shows gathered over total, such as 5 / 8.
                MagiaHintHud.Set("Lmb.koszt", $"<color=#E8C878>{s_lmbKey}  •  przepływ {s_lmbE:0} / {s_lmbCost:0} Y</color>", 36f);
                return;
            }
            // The body is read before the flag is set, and the replay stores the same body again
            // when it runs its entry.
            Func<bool> run = s_lmbReplay;
            s_lmbReplaying = true;
            try { run?.Invoke(); }
            catch (Exception ex) { MagiaLog.Site("MagiaLmbExtras.FlowTick", ex); }
            finally { s_lmbReplaying = false; }
            // Clears the hold without scattering, even if the body threw or refused.
            LmbCancel(false);
        }

        /// <summary>Drop the held LMB cost; scatter what was gathered when asked.</summary>
        private static void LmbCancel(bool scatter)
        {
            // Does nothing without a hold. Otherwise it resets the amounts and player, releases
            // the "Lmb" flow and clears the hint; the key and timers keep their values until the
            // next hold overwrites them.
            if (!s_lmbPend) return;
            if (scatter && s_lmbE > 0f) MagiaCastFlow.Cancel(s_lmbE);
            s_lmbPend = false; s_lmbE = 0f; s_lmbCost = 0f; s_lmbPlayer = null;
            MagiaCastFlow.Release("Lmb");
            MagiaHintHud.Clear("Lmb.koszt");
        }

        // ------------------------------ geometria -------------------------------

        private static Transform Cam()
        {
            // Prefers the game camera, then the main camera, and returns null when neither exists.
            if (GameCamera.instance != null) return GameCamera.instance.transform;
            return Camera.main != null ? Camera.main.transform : null;
        }

        internal static int HitMask()
        {
            // Covers characters, hitboxes and world geometry in one mask.
            if (s_mask == 0)
                s_mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
                    "terrain", "vehicle", "character", "character_net", "character_ghost", "hitbox", "character_noenv");
            return s_mask;
        }

        /// <summary>
        /// RaycastAll returns hits in no fixed order, so the nearest one not belonging to the
        /// player is picked; triggers are ignored.
        /// </summary>
        private static bool CamHit(Player p, float range, out RaycastHit best)
        {
            best = default(RaycastHit);
            Transform cam = Cam();
            if (cam == null) return false;
            // The ray is lengthened by the camera-to-eye distance, so reach is roughly range from
            // the eye; a camera 4 m behind with range 40 casts 44 m.
            float off = Vector3.Distance(cam.position, p.GetEyePoint());
            RaycastHit[] hits = Physics.RaycastAll(cam.position, cam.forward, range + off, HitMask(), QueryTriggerInteraction.Ignore);
            float d = float.MaxValue; bool found = false;
            foreach (var h in hits)
            {
                if (h.collider == null || h.collider.transform.IsChildOf(p.transform)) continue;
                if (h.distance < d) { d = h.distance; best = h; found = true; }
            }
            return found;
        }

        // v = sqrt(2·g·h) — pionowa prędkość skoku na zadaną wysokość.
        internal static float JumpVelocity(float meters, float g)
            => Mathf.Sqrt(2f * Mathf.Max(LeapMinY, g) * Mathf.Max(0f, meters));

        private static FieldInfo s_target;

        public static void EnsureRpc()
        {
            // Registers both handlers once per ZRoutedRpc instance. A new instance after a world
            // change gets them again on the next call.
            if (ZRoutedRpc.instance == null || s_reg == ZRoutedRpc.instance) return;
            ZRoutedRpc.instance.Register<ZDOID, float>(RpcBrand, OnBrand);
            ZRoutedRpc.instance.Register<ZDOID, Vector3, float>(RpcRepel, OnRepel);
            s_reg = ZRoutedRpc.instance;
        }

        /// <summary>Odstraszenie nie rusza chowańców ani sług; oswojone tylko gdy walczą z graczem.</summary>
        internal static bool RepelAffects(Character c, long pid)
        {
            // Dead characters and players are never repelled.
            if (c == null || c.IsDead() || c.IsPlayer()) return false;
            // Components are looked up by type name; a creature carrying either one is exempt.
            if (c.GetComponent("AlgizFamiliar") != null || c.GetComponent("DanceMinion") != null) return false;
            // A tamed creature qualifies only while its MonsterAI target is a player. One without
            // MonsterAI, or without a target, is left alone.
            if (c.IsTamed())
            {
                try
                {
                    MonsterAI m = c.GetComponent<MonsterAI>();
                    if (s_target == null) s_target = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
                    Character t = m != null && s_target != null ? s_target.GetValue(m) as Character : null;
                    return t != null && t.IsPlayer();
                }
                catch (Exception ex) { MagiaLog.Site("MagiaLmbExtras.L338", ex); return false; }
            }
            // Any creature with a BaseAI passes, hostile or not.
            return MagiaHostileFilter.IsValidEnemy(c, pid) || c.GetComponent<BaseAI>() != null;
        }

        /// <summary>Odstraszenie Ehwaz: stworzenia w promieniu uciekają od gracza.</summary>
        public static bool Repel(Player p)
        {
            if (MagiaCastFlow.LmbOn)
                s_lmbReplay = () => Repel(p);
            if (p == null) return false;
            float radius = RepelRadius != null ? RepelRadius.Value : 6f;
            float secs = RepelSeconds != null ? RepelSeconds.Value : 4f;
            Vector3 from = p.transform.position;
            long pid = p.GetPlayerID();
            List<Character> targets = new List<Character>();
            // Targets are gathered before payment, so an empty area costs nothing and shows a
            // message instead.
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null) continue;
                if ((c.transform.position - from).sqrMagnitude <= radius * radius && RepelAffects(c, pid))
                    targets.Add(c);
            }
            if (targets.Count == 0) { Msg(p, "W pobliżu nie ma kogo odstraszyć"); return false; }
            if (!Pay(p, "Ehwaz", RepelEitr != null ? RepelEitr.Value : 8f, true))
                return false;
            EnsureRpc();
            // RepelSent counts requests applied locally or sent by RPC, not fears confirmed by the
            // owner.
            foreach (Character c in targets)
                if (SendFear(c, from, secs)) RepelSent++;
            Msg(p, $"Odstraszenie: {targets.Count} stworzeń ucieka przez {secs:0} s");
            try { MagiaRuneStats.AddCast(MagiaRuneId.Ehwaz); }
            catch (Exception ex) { MagiaLog.Site("MagiaLmbExtras.Repel#1", ex); }
            return true;
        }

        /// <summary>Straszy stworzenia w promieniu (z regułą dominacji nad bossami).</summary>
        internal static int FearAround(Player p, float r, float secs)
        {
            if (p == null) return 0;
            Vector3 from = p.transform.position;
            long pid = p.GetPlayerID();
            int count = 0;
            EnsureRpc();
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null) continue;
                if ((c.transform.position - from).sqrMagnitude > r * r) continue;
                // DominateTarget decides from whether the creature qualifies and whether it is a
                // boss.
                if (!MagiaRules596.DominateTarget(RepelAffects(c, pid), c.IsBoss())) continue;
                if (SendFear(c, from, secs)) count++;
            }
            return count;
        }

        /// <summary>Straszy słabe stworzenia w promieniu (bez bossów, max zdrowia do maxHp).</summary>
        internal static int FearWeakAround(Player p, float r, float secs, float maxHp)
        {
            if (p == null) return 0;
            Vector3 from = p.transform.position;
            long pid = p.GetPlayerID();
            int count = 0;
            EnsureRpc();
            foreach (Character c in Character.GetAllCharacters())
            {
                // Bosses and creatures whose max health exceeds maxHp are skipped before the
                // distance and eligibility checks.
                if (c == null || c.IsBoss() || c.GetMaxHealth() > maxHp) continue;
                if ((c.transform.position - from).sqrMagnitude > r * r) continue;
                if (!RepelAffects(c, pid)) continue;
                if (SendFear(c, from, secs)) count++;
            }
            return count;
        }

        /// <summary>Właściciel straszy lokalnie, inaczej RPC do właściciela. False gdy brak ważnego ZNetView.</summary>
        private static bool SendFear(Character c, Vector3 from, float secs)
        {
            // Without a valid network view there is no owner to ask, so nothing is sent.
            ZNetView zn = c.GetComponent<ZNetView>();
            if (zn == null || !zn.IsValid()) return false;
            if (zn.IsOwner()) Fear(c, from, secs);
            else ZRoutedRpc.instance.InvokeRoutedRPC(zn.GetZDO().GetOwner(), RpcRepel,
                zn.GetZDO().m_uid, from, secs);
            return true;
        }

        /// <summary>
        /// Acts only on the owner. The request is passed to Accept with the distance from the
        /// sender's player to the flee point against 15 m, and it is refused outright if the
        /// creature is more than 45 m from that point.
        /// </summary>
        private static void OnRepel(long sender, ZDOID id, Vector3 from, float secs)
        {
            try
            {
                if (ZNetScene.instance == null) return;
                GameObject go = ZNetScene.instance.FindInstance(id);
                Character c = go != null ? go.GetComponent<Character>() : null;
                ZNetView zn = go != null ? go.GetComponent<ZNetView>() : null;
                if (c == null || zn == null || !zn.IsOwner()) return;
                if (!LmbSenderRules818.Accept(SenderPlayerPos(sender, out Vector3 spos), (spos - from).magnitude, 15f)
                    || (c.transform.position - from).magnitude > 45f)
                { MagiaLog.Throttled("lmb.repel.reject", $"0.40.818: odrzucono Odstraszenie od nadawcy {sender}", 10f, LogLevel.Warning); return; }
                Fear(c, from, secs);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaLmbExtras.OnRepel#1", ex); }
        }

        /// <summary>Odstraszone stworzenie ucieka od punktu przez zadany czas.</summary>
        internal static void Fear(Character c, Vector3 from, float secs)
        {
            // Creatures without BaseAI are ignored. The duration is clamped to 0.5–15 s, and a new
            // fear replaces any earlier one for the same AI.
            BaseAI ai = c.GetComponent<BaseAI>();
            if (ai == null) return;
            _fear[ai] = new KeyValuePair<float, Vector3>(Time.time + Mathf.Clamp(secs, 0.5f, 15f), from);
            // The target field is looked up once; clearing it applies only to MonsterAI.
            try { if (s_target == null) s_target = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
                  if (ai is MonsterAI) s_target?.SetValue(ai, null); } // potwory zrywają z celem
            catch (Exception ex) { MagiaLog.Site("MagiaLmbExtras.Fear#1", ex); }
            RepelApplied++;
        }

        /// <summary>
        /// Expiry time and flee-from point per AI. An entry is removed when FleeStep finds it
        /// expired.
        /// </summary>
        private static readonly Dictionary<BaseAI, KeyValuePair<float, Vector3>> _fear =
            new Dictionary<BaseAI, KeyValuePair<float, Vector3>>();
        private static MethodInfo s_flee;

        /// <summary>Ucieczka przez BaseAI.Flee(dt, from).</summary>
        private static bool FleeStep(BaseAI ai, float dt)
        {
            // Returns true for as long as the fear lasts, even if the Flee call fails, so the
            // normal AI stays suppressed for the whole duration.
            if (ai == null || !_fear.TryGetValue(ai, out KeyValuePair<float, Vector3> f)) return false;
            if (Time.time > f.Key) { _fear.Remove(ai); return false; }
            try
            {
                // BaseAI.Flee(float, Vector3) is looked up once. If it is absent, nothing is
                // invoked, but the original UpdateAI is still skipped.
                if (s_flee == null) s_flee = AccessTools.Method(typeof(BaseAI), "Flee",
                    new Type[] { typeof(float), typeof(Vector3) });
                s_flee?.Invoke(ai, new object[] { dt, f.Value });
            }
            catch (Exception ex) { MagiaLog.Site("MagiaLmbExtras.FleeStep#1", ex); }
            return true;
        }

        /// <summary>Prefiksy UpdateAI: wystraszone AI ucieka zamiast zwykłej logiki.
        /// Patchowane tylko typy, które same deklarują UpdateAI.</summary>
        private static bool FleePrefixBool(BaseAI __instance, float dt, ref bool __result)
        {
            // Returning false skips the original UpdateAI, with its result forced to true.
            if (!FleeStep(__instance, dt)) return true;
            __result = true;
            return false;
        }
        private static bool FleePrefixVoid(BaseAI __instance, float dt)
        {
            // Skips the original UpdateAI exactly while FleeStep reports a live fear.
            return !FleeStep(__instance, dt);
        }
        private static void PatchFlee(Harmony h, Type t)
        {
            // Only a type that declares UpdateAI(float) itself is patched. The prefix is picked by
            // the method's return type.
            MethodInfo m = AccessTools.Method(t, "UpdateAI", new Type[] { typeof(float) });
            if (m == null || m.DeclaringType != t) return;
            h.Patch(m, prefix: new HarmonyMethod(typeof(MagiaLmbExtras),
                m.ReturnType == typeof(bool) ? nameof(FleePrefixBool) : nameof(FleePrefixVoid)));
        }
    }
}

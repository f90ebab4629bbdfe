/*
 * Runs a fire projectile from charge to impact. Fire pays the cost, aims, and builds a moving
 * object with shells, a line trail and a light. Each frame, Update moves it 24 m/s along a fixed
 * direction and sphere-casts ahead. The nearest valid hit decides the ending: a creature is burned
 * and either pierced or blasted, and a surface is blasted and left with a fire patch. While
 * charging, one static hand orb is shared and reused. KenazShotRules holds the flight and blast
 * arithmetic, KenazPeer mirrors patches and burns on other clients, and SE_KenazSlow merges
 * repeated slows and keeps the strongest.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfKenaz
{
    /// <summary>Rzucony Kenaz: pocisk lecący po prostej w stronę celu,
    /// z ognistą nicią, przy trafieniu wybucha w kuli.
    /// Na ziemi wybucha i zostawia Kenaz-Ognik.</summary>
    internal class KenazShot : MonoBehaviour
    {
        /// <summary>
        /// Passed to MagiaGameFx.AttachVisual for both the hand orb and every projectile. When that
        /// call returns null, the own BoltBody shells keep their full size.
        /// </summary>
        internal static readonly string[] GameFire = new string[] {
            "staff_fireball_projectile","Imp_fireball_projectile","projectile_fireball" };
        /// <summary>
        /// Shared by every projectile, and its contents are only meaningful inside one Update call.
        /// The cast writes at most 64 hits, so any further hits in a frame are dropped.
        /// </summary>
        private static readonly RaycastHit[] s_hits = new RaycastHit[64];
        /// <summary>
        /// A single comparer instance is reused so that sorting hits allocates nothing per frame.
        /// </summary>
        private static readonly ByDist s_byDist = new ByDist();
        /// <summary>
        /// -1 means the layer mask is not built yet; Blast fills it on first use and reuses it
        /// afterwards.
        /// </summary>
        private static int s_charMask = -1;
        /// <summary>
        /// Overlap buffer for blasts, capped at 64 colliders. s_blastSeen stops a creature with
        /// several colliders from being damaged more than once per blast.
        /// </summary>
        private static readonly Collider[] s_blast = new Collider[64];
        private static readonly HashSet<Character> s_blastSeen = new HashSet<Character>();
        /// <summary>
        /// These counters are only incremented, never reset here.
        /// </summary>
        internal static int BlastHits;
        internal static int Blasts;
        private sealed class ByDist : IComparer<RaycastHit>
        {
            public int Compare(RaycastHit a, RaycastHit b) { return a.distance.CompareTo(b.distance); }
        }
        /// <summary>
        /// _dir is normalized once in Fire. _left is the remaining distance budget, starting at
        /// 300.
        /// </summary>
        private Vector3 _dir;
        private float _left;
        private float _charge;
        private bool _light;
        /// <summary>
        /// Damage multiplier for this shot. It shrinks by 0.75 for each pierce, so after two
        /// pierces it is 0.5625.
        /// </summary>
        private float _mul = 1f;
        private int _level;
        /// <summary>
        /// Compared against SpawnGrace, to ignore surfaces at launch, and against MaxFlight.
        /// </summary>
        private float _flown;          // ile już przeleciał (do uzbrojenia)
        private float _age;
        private Player _caster;
        private LineRenderer _trail;
        /// <summary>
        /// Ten points by default; Fire replaces the array when _look is above 0.
        /// </summary>
        private Vector3[] _trailPts = new Vector3[10];
        /// <summary>
        /// Each pierce uses one from _pierceLeft. Targets in _pierced are skipped by later casts
        /// and by the final blast.
        /// </summary>
        private int _pierceLeft;
        private List<Character> _pierced;
        private float _shock;          // ST-KENAZ-OGNICY521: ładunek uderzeniowy
        private float _look;
        private Transform _shell2;

        private static Transform s_hand;          // ST-KENAZ-HAND443: ogniowa kula w dłoni
        private static Transform s_handCore;
        private static Transform s_handShell;
        private static Light s_handLight;
        private static GameObject s_handFire;
        private static Material s_lineMat;

        /// <summary>
        /// Spin and flicker use Time.deltaTime and Time.time, so the orb rotates at 120° and 40°
        /// per second only when this runs once per frame.
        /// </summary>
        internal static void ShowCharge(Player p, int level, float charge)
        {
            if (p == null) return;
            // Range has a floor of 4 m. Direction falls back to the player's forward when the aim
            // point is within 0.1 m of the eye.
            float range = Mathf.Max(4f, RuneOfKenazPlugin.RangeFor(level));
            Vector3 eye, to;
            MagiaBeam.Aim(p, range, out eye, out to, false);
            Vector3 dir = to - eye;
            if (dir.sqrMagnitude < 0.01f) dir = p.transform.forward; else dir.Normalize();
            EnsureHand();
            s_hand.gameObject.SetActive(true);
            if (MagiaCastPresentation.Enabled)
                MagiaHandCast.Follow(s_hand.gameObject, p, to, 0.41f, false);
            else s_hand.position = eye + dir * 0.55f;
            s_hand.Rotate(0f, 120f * Time.deltaTime, 40f * Time.deltaTime);
            // Example with charge 0.5: the core scale is 0.23 and the shell 0.45, each times a
            // flicker between 0.93 and 1.07.
            float e = Mathf.Clamp01(charge);
            float flick = 1f + 0.07f * Mathf.Sin(Time.time * 11f);
            s_handCore.localScale = Vector3.one * (0.12f + e * 0.22f) * flick;
            s_handShell.localScale = Vector3.one * (0.24f + e * 0.42f) * flick;
            var cr = s_handCore.GetComponent<MeshRenderer>();
            if (cr != null && cr.sharedMaterial != null)
                cr.sharedMaterial.color = Color.Lerp(new Color(1f, .96f, .72f),
                    Color.white, MagiaCastPresentation.Enabled ? MagiaCastPresentation.Extra(charge) : 0f);
            if (s_handFire != null)
            {
                s_handFire.transform.localScale = Vector3.one * (0.25f + e * 0.45f) * flick;
                // This multiplies the shell scale set earlier in this same call, so the 45% shrink
                // does not compound across frames.
                s_handShell.localScale *= 0.45f;
            }
            // At full charge, intensity is 3.8 and range 5.6.
            s_handLight.intensity = 1.2f + e * 2.6f;
            s_handLight.range = 2.4f + e * 3.2f;
        }

        internal static void HideCharge()
        {
            // The orb is only deactivated. EnsureHand keeps reusing it until Unity destroys it,
            // after which it is rebuilt.
            if (s_hand != null) s_hand.gameObject.SetActive(false);
        }

        /// <summary>
        /// Builds the hand orb once. The child indices assume each BoltBody call appends one child,
        /// core first and shell second.
        /// </summary>
        private static void EnsureHand()
        {
            if (s_hand != null) return;
            var go = new GameObject("KenazWDłoni");
            s_hand = go.transform;
            MagiaBeam.BoltBody(s_hand, new Color(1f, .96f, .72f), 0.16f);
            MagiaBeam.BoltBody(s_hand, new Color(1f, .40f, .08f, .75f), 0.34f);
            s_handCore = s_hand.GetChild(0);
            s_handShell = s_hand.GetChild(1);
            s_handLight = MagiaGraphics.Track(go.AddComponent<Light>());
            s_handLight.type = LightType.Point;
            s_handLight.color = new Color(1f, .45f, .12f);
            s_handLight.shadows = LightShadows.None;
            s_handFire = MagiaGameFx.AttachVisual(GameFire, s_hand, Vector3.zero, 0.30f);
            MagiaRunicznaPlugin.Log?.LogInfo("Kenaz 0.42.147: ogień gry w dłoni " + (s_handFire != null ? s_handFire.name : "BRAK – dawny wygląd"));
        }

        /// <summary>
        /// Spawns a standalone flash object at the position; it does not belong to the projectile.
        /// </summary>
        private static void Burst(Vector3 pos)
        {
            new GameObject("KenazBlysk") { transform = { position = pos } }.AddComponent<KenazFlash>();
        }

        /// <summary>Koszt liczony z poziomu i ładunku, zapłata tu.</summary>
        internal static bool Fire(Player p, int level, float charge, bool paid = false, float over = 0f, bool lightThrow = false)
        {
            // 574 Q2: ogien kosztuje przy odpaleniu; bez pelnego pokrycia nie ma pocisku.
            float cash = RuneOfKenazPlugin.ShotCostFor(level, charge);
            // When paid is true the cost is skipped, and costs under 0.01 are free. If the energy
            // does not cover the cost, nothing is paid or spawned and false is returned.
            if (paid) cash = 0f;
            if (cash > 0.01f && !MagiaEnergy.HaveRaw(p, cash))
            { p.Message(MessageHud.MessageType.Center, "Za mało eitru na pocisk ognia."); return false; }
            if (cash > 0.01f) MagiaEnergy.Pay(p, cash, EnergyUse.Cast);
            float range = Mathf.Max(4f, RuneOfKenazPlugin.RangeFor(level));
            Vector3 eye0, to0;
            // MagiaBeam.Aim sets the default eye and target. MagiaHandCast.Aim overwrites both
            // when presentation is enabled.
            MagiaBeam.Aim(p, range, out eye0, out to0, true);
            if (MagiaCastPresentation.Enabled)
                MagiaHandCast.Aim(p, range, 0.41f, out eye0, out to0);
            Vector3 dir = to0 - eye0;
            // Falls back to the player's forward when the aim is degenerate; the direction is
            // normalized at _dir below.
            if (dir.sqrMagnitude < 0.01f) dir = p.transform.forward;
            GameObject go = new GameObject("KenazPocisk");
            var sp = go.AddComponent<KenazShot>();
            sp._caster = p;
            sp._level = level;
            // Damage uses the ShotCharge-mapped value, while the visuals below use the raw charge.
            sp._charge = RuneOfKenazPlugin.ShotCharge(charge);
            sp._light = lightThrow;
            // The overflow value "over" sets pierce count, shock strength and the extra look.
            sp._pierceLeft = MagiaSatFx.PierceLeft(over);
            sp._shock = MagiaSatFx.ShockU(over);
            sp._look = MagiaSatFx.LookU(over);
            if (sp._look > 0f)
                sp._trailPts = new Vector3[MagiaSatFxRules.LookTrailPoints(sp._look)];
            sp._dir = dir.normalized;
            // ST-KENAZ-PROJECTILE544: nie chowaj calej ognistej wiazki w glowie/kamerze.
            go.transform.position = MagiaCastPresentation.Enabled ? eye0 : eye0 + sp._dir * 0.85f;
            // Equal to MaxFlight, so the distance budget and the expiry check run out together.
            sp._left = 300f;
            // Every trail point starts at the spawn point so the first frames draw no line back to
            // the world origin.
            for (int i = 0; i < sp._trailPts.Length; i++) sp._trailPts[i] = go.transform.position;
            // The remote bolt runs 300 m ahead at 24 m/s, the same speed Update uses.
            MagiaPeerLook.Bolt(p, go.transform.position, go.transform.position + sp._dir * sp._left, new Color(1f, .96f, .70f), new Color(1f, .40f, .08f, .78f), 24f, go, MagiaCastPresentation.Enabled ? 1 : 0, sp._look, charge);
            MagiaBeam.BoltBody(go.transform, new Color(1f, .96f, .70f), 0.18f);
            MagiaBeam.BoltBody(go.transform, new Color(1f, .40f, .08f, .78f), 0.42f);
            MagiaCastPresentation.KenazBody(go.transform, charge);
            var gf = MagiaGameFx.AttachVisual(GameFire, go.transform, Vector3.zero, 0.55f + 0.65f * Mathf.Clamp01(charge));
            // ST-KENAZ-CLOUD546: z ogniem gry własna powłoka maleje o połowę.
            if (gf != null && go.transform.childCount > 1)
                go.transform.GetChild(1).localScale *= 0.5f;

            // ognista nić
            sp._trail = go.AddComponent<LineRenderer>();
            sp._trail.positionCount = sp._trailPts.Length;
            sp._trail.useWorldSpace = true;
            sp._trail.numCapVertices = 4;
            sp._trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            sp._trail.startWidth = 0.16f; sp._trail.endWidth = 0.02f;
            sp._trail.startColor = new Color(1f, .75f, .25f, 0.85f);
            sp._trail.endColor = new Color(1f, .25f, .05f, 0f);
            // If LineMat finds no shader it returns null, and the renderer keeps its default
            // material.
            if (LineMat() != null) sp._trail.sharedMaterial = LineMat();
            var l = MagiaGraphics.Track(go.AddComponent<Light>());
            l.type = LightType.Point; l.color = new Color(1f, .45f, 0.15f);
            l.intensity = 3.2f; l.range = 8f; l.shadows = LightShadows.None;
            // The extra shell returned here is slowed every frame in Update.
            if (sp._look > 0f) sp._shell2 = MagiaSatLook.Apply(go, l, sp._look);
            return true;
        }

        /// <summary>
        /// Built once and cached. HideAndDontSave keeps the material across scene loads and out of
        /// saves.
        /// </summary>
        internal static Material LineMat()
        {
            if (s_lineMat != null) return s_lineMat;
            var sh = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            if (sh != null) s_lineMat = new Material(sh) { name = "RoK_ShotLine", hideFlags = HideFlags.HideAndDontSave };
            return s_lineMat;
        }

        /// <summary>
        /// Each frame moves the shot 24·dt metres, clamped to the remaining budget; at 60 fps that
        /// is 0.4 m. Covering 300 m takes 12.5 s of game time.
        /// </summary>
        private void Update()
        {
            float step = 24f * Time.deltaTime;
            if (step > _left) step = _left;
            MagiaBeam.Spin(transform);
            if (_shell2 != null) MagiaSatLook.SlowShell(_shell2);
            // Shifts the trail, dropping the oldest point. Point 0 is the position before this
            // frame's move.
            for (int i = _trailPts.Length - 1; i > 0; i--) _trailPts[i] = _trailPts[i - 1];
            _trailPts[0] = transform.position;
            if (_trail != null)
                for (int i = 0; i < _trailPts.Length; i++) _trail.SetPosition(i, _trailPts[i]);
            _age += Time.deltaTime;
            // Runs before the cast. Once _left reaches 0, step becomes 0 and the shot ends in the
            // air.
            if (step <= 0.001f || KenazShotRules.Expired(_flown, _age)) { AirEnd(transform.position); return; }
            // co pocisk trafił pierwsze → wybuch, koniec
            int n = Physics.SphereCastNonAlloc(transform.position, 0.2f, _dir, s_hits,
                step, MagiaBeam.AimMask(), QueryTriggerInteraction.Ignore);
            // NonAlloc results come unordered, so only the first n are sorted, nearest first;
            // stale entries beyond n are ignored.
            System.Array.Sort(s_hits, 0, n, s_byDist);   // po kolei wg odległości
            var hits = s_hits;
            for (int i = 0; i < n; i++)
            {
                var h = hits[i];
                if (h.collider == null) continue;
                // The caster's own colliders never stop the shot.
                if (_caster != null && h.collider.transform.IsChildOf(_caster.transform)) continue;
                var ch = h.collider.GetComponentInParent<Character>();
                if (ch != null)
                {
                    // Players, tamed, dead and already pierced creatures are passed over, so the
                    // loop moves on to the next hit.
                    if (ch is Player || ch.IsTamed() || ch.IsDead() || (_pierced != null && _pierced.Contains(ch))) continue;
                    Burst(ch.GetCenterPoint());
                    Burn(ch);
                    if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Ogień.");
                    // With _pierceLeft 1, the first creature is burned at _mul 1 and _mul drops to
                    // 0.75. The next creature is burned at 0.75, then blasted and the shot is
                    // destroyed.
                    if (_pierceLeft > 0)   // 414: przebicie – kolejny cel i słabszy
                    {
                        _pierceLeft--;
                        _mul *= 0.75f;
                        if (_pierced == null) _pierced = new List<Character>(3);
                        _pierced.Add(ch);
                        continue;
                    }
                    // The direct target is excluded from the blast because Burn already hit it.
                    Blast(ch.GetCenterPoint(), ch);
                    Destroy(gameObject);
                    return;
                }
                // A distance of 0 means the sphere began inside a collider, where the hit point is
                // unusable. During the first 0.6 m the surface is ignored; after that the shot
                // lands 0.3 m back along its path.
                if (KenazShotRules.StartOverlap(h.distance))
                {
                    // Start w powierzchni: tuż po rzucie pomiń, potem wybuchnij trochę wstecz.
                    if (_flown < KenazShotRules.SpawnGrace) continue;
                    Land(transform.position - _dir * 0.3f);
                    return;
                }
                // Offset 0.3 m along the surface normal so the blast and the patch sit outside the
                // surface.
                Land(h.point + h.normal * 0.3f);   // ziemia/skała pierwsza → wybuch
                return;
            }
            // Reached only when no hit ended the flight this frame.
            transform.position += _dir * step; _left -= step; _flown += step;
        }

        /// <summary>
        /// The "dps" value is total fire damage: rate × seconds × _mul. Shock fires only on a hit
        /// that will not pierce, because _pierceLeft is decremented after Burn returns.
        /// </summary>
        private void Burn(Character ch)
        {
            float dps = RuneOfKenazPlugin.ChargedFireDps(_level, _charge) * RuneOfKenazPlugin.ChargedFireSeconds(_charge) * _mul;
            MagiaRuniczna.Core.MrEffects.Apply(ch, _caster, new MagiaRuniczna.Core.MrPacket { BurnFire = dps, Source = "KenazPocisk" });
            try { MagiaKenazCookedDrops.MarkBurnedByKenaz(ch); } catch (System.Exception _e) { MagiaLog.Site("KenazShot.Burn#cooked", _e); }
            float hit = (_light ? RuneOfKenazPlugin.LightImpact(_level) : RuneOfKenazPlugin.ChargedImpact(_level, _charge)) * _mul;
            // Each wrapped call logs its own failure, so a failure there does not stop the later
            // steps.
            if (hit > 0.01f) try { KenazDamage.Deal(ch, hit, _caster, _dir, KenazDamage.Src.Uderzenie); } catch (System.Exception _e) { MagiaLog.Site("KenazShot.Burn#1", _e); }
            try { MagiaGameFx.Once("kenaz-istota", 0.8f, new string[] { "fx_fireball_staff_explosion" }, ch.GetCenterPoint(), 1.10f, 0.32f); } catch (System.Exception _e) { MagiaLog.Site("KenazShot.Burn#2", _e); }
            if (_shock > 0f && _pierceLeft <= 0) MagiaSatShock.Blast(_caster, ch.GetCenterPoint(), _shock, _dir);
        }

        // ST-KENAZ-RADIUS419: odległość liczona do ciała celu, nie tylko do jego środka.

        private void Blast(Vector3 pos, Character direct)
        {
            // A light throw uses charge 0 for the radius. Example: charge 0.5 with no look gives
            // 1.2 + 1.15 = 2.35 m.
            float radius = KenazShotRules.BlastRadius(_light ? 0f : Mathf.Clamp01(_charge), Mathf.Clamp01(_look));
            // Counted before the try, so a blast that fails later is still counted.
            Blasts++;
            try {
                MagiaGameFx.Once("kenaz-wybuch", 0.05f, new string[] { "fx_fireball_staff_explosion" }, pos,
                    1.3f, KenazShotRules.BlastFxScale(radius), true);
            } catch (System.Exception _e) { MagiaLog.Site("KenazShot.Blast#fx", _e); }
            // ST-KENAZ-BLAST396: obrażenia i podpalenie wszystkich w kuli,
            // malejące z odległością od środka.
            try
            {
                if (s_charMask < 0) s_charMask = LayerMask.GetMask("character", "character_net",
                    "character_ghost", "character_noenv", "hitbox");
                // Collide is used so trigger hitboxes are included.
                int n = Physics.OverlapSphereNonAlloc(pos, radius,
                    s_blast, s_charMask, QueryTriggerInteraction.Collide);
                // Cleared per blast; Add returning false skips a creature already handled in this
                // blast.
                s_blastSeen.Clear();
                float hit = (_light ? RuneOfKenazPlugin.LightImpact(_level)
                    : RuneOfKenazPlugin.ChargedImpact(_level, _charge)) * _mul;
                float dps = RuneOfKenazPlugin.ChargedFireDps(_level, _charge)
                    * RuneOfKenazPlugin.ChargedFireSeconds(_charge) * _mul;
                for (int i = 0; i < n; i++)
                {
                    var ch = s_blast[i] != null ? s_blast[i].GetComponentInParent<Character>() : null;
                    if (ch == null || ch == direct || ch is Player
                        || ch.IsTamed() || ch.IsDead() || !s_blastSeen.Add(ch)
                        || (_pierced != null && _pierced.Contains(ch))) continue;
                    float center = Vector3.Distance(ch.GetCenterPoint(), pos);
                    float body = center;
                    try
                    {
                        // Uses the distance to the nearest point of the collider. On an exception
                        // it falls back to the centre distance.
                        body = Vector3.Distance(MagiaSurfaceCircle.SafeClosest(s_blast[i], pos), pos);
                    }
                    catch (System.Exception _e) { MagiaLog.Site("KenazShot.Blast#closest", _e); }
                    // Example: radius 2.35 at distance 1.175 gives Lerp(1, 0.4, 0.5) × 0.5 = 0.35
                    // of the hit and fire values.
                    float k = KenazShotRules.SplashAt(KenazShotRules.BlastDistance(center, body), radius);
                    // Counts only creatures that actually receive splash.
                    if (k > 0f) BlastHits++;   // ST-KENAZ-BLASTDIAG427: diagnostyka
                    if (k <= 0f) continue;
                    // Each effect is applied only when its scaled amount exceeds 0.01.
                    if (dps * k > 0.01f)
                        MagiaRuniczna.Core.MrEffects.Apply(ch, _caster, new MagiaRuniczna.Core.MrPacket { BurnFire = dps * k, Source = "KenazWybuch" });
                    if (hit * k > 0.01f)
                        KenazDamage.Deal(ch, hit * k, _caster, (ch.GetCenterPoint() - pos).normalized, KenazDamage.Src.Uderzenie);
                }
            }
            catch (System.Exception _e) { MagiaLog.Site("KenazShot.Blast", _e); }
        }

        // Koniec lotu w powietrzu: błysk, wybuch i uderzenie w świat.
        private void AirEnd(Vector3 pos) { Burst(pos); Blast(pos, null); try { MagiaWorldHit.HitNear(pos, 0.8f, _light ? RuneOfKenazPlugin.LightWorldDamage(_level, _charge) : RuneOfKenazPlugin.WorldDamage(_level, _charge), _dir, _caster, RuneOfThurisaz.ThurisazTrees.ToolTierFor(_level)); } catch (System.Exception _e) { MagiaLog.Site("KenazShot.AirEnd#world", _e); } Destroy(gameObject); }

        /// <summary>
        /// Unlike the mid-air ending, landing adds no flash but does add shock, a local fire patch
        /// and a peer message; no creature is excluded from the blast.
        /// </summary>
        private void Land(Vector3 pos)
        {
            Blast(pos, null);
            try { MagiaWorldHit.HitNear(pos, 0.8f, _light ? RuneOfKenazPlugin.LightWorldDamage(_level, _charge) : RuneOfKenazPlugin.WorldDamage(_level, _charge), _dir, _caster, RuneOfThurisaz.ThurisazTrees.ToolTierFor(_level)); } catch (System.Exception _e) { MagiaLog.Site("KenazShot.Land#world", _e); }
            if (_shock > 0f) MagiaSatShock.Blast(_caster, pos, _shock, _dir);   // ST-KENAZ-OGNICY521
            var patch = new GameObject("KenazOgnik") { transform = { position = pos } };
            patch.AddComponent<KenazPatch>().Arm(_caster, _level, RuneOfKenazPlugin.ShotFireSeconds(), _charge);
            // SendPatch returns early unless the caster is the local player, so only the owner
            // broadcasts.
            KenazPeer.SendPatch(_caster, pos, RuneOfKenazPlugin.ShotFireSeconds(), _charge);   // ST-KENAZ-OGNICY-PEER326
            Destroy(gameObject);
        }
    }
    // ST-KENAZ-RULES440: czyste reguły lotu i wybuchu.
    internal static class KenazShotRules
    {
        // ST-KENAZ-SPAWNOVERLAP333: tuż po starcie pocisk nie wybucha o powierzchnię,
        // w której stoi.
        internal const float SpawnGrace = 0.6f;

        // ST-KENAZ-FLIGHT547: sufit lotu i czasu pocisku.
        internal const float MaxFlight = 300f;
        /// <summary>
        /// At 24 m/s, 300 m is covered in 12.5 s of game time.
        /// </summary>
        internal const float MaxSeconds = 15f;

        // ST-KENAZ-BLAST396: promień wybuchu od 1.2 m do 3.5 m z ładunkiem;
        // nasycenie rozszerza go najwyżej do 4.5 m.
        internal const float BlastMin = 1.2f;
        /// <summary>
        /// BlastMin + 2.3 equals BlastFull, and adding BlastSatBonus reaches exactly BlastCap.
        /// </summary>
        internal const float BlastFull = 3.5f;
        internal const float BlastSatBonus = 1f;
        internal const float BlastCap = 4.5f;
        internal const float BlastFxBase = 0.48f;

        // Na krawędzi kuli zostaje ta część pełnej siły.
        internal const float SplashEdge = 0.4f;

        /// <summary>
        /// Unity reports distance 0 for colliders already overlapping the sphere at the start of a
        /// cast.
        /// </summary>
        internal static bool StartOverlap(float distance) { return distance <= 0.0001f; }

        /// <summary>
        /// Checks that the overlap threshold accepts 0 and rejects 0.05.
        /// </summary>
        internal static bool SelfTest()
        {
            return StartOverlap(0f) && !StartOverlap(0.05f);
        }

        /// <summary>
        /// Both limits are inclusive: 300 m or 15 s ends the flight.
        /// </summary>
        internal static bool Expired(float flown, float age) { return flown >= MaxFlight || age >= MaxSeconds; }
        internal static float BlastRadius(float charge, float sat)
        {
            // NaN counts as 0 and inputs are clamped to 0..1, so the result always lies between
            // 1.2 and 4.5.
            float ch = float.IsNaN(charge) ? 0f : Mathf.Clamp01(charge);
            float s = float.IsNaN(sat) ? 0f : Mathf.Clamp01(sat);
            return Mathf.Min(BlastCap, BlastMin + 2.3f * ch + BlastSatBonus * s);
        }
        internal static float BlastFxScale(float radius)
        {
            // A radius below BlastMin is floored. Full charge (3.5 m) gives 0.48 × 3.5 / 1.2 =
            // 1.4, and the cap gives 1.8.
            return BlastFxBase * Mathf.Max(BlastMin, radius) / BlastMin;
        }

        // Bliższa z odległości do środka i do powierzchni ciała.
        internal static float BlastDistance(float center, float body)
        { return float.IsNaN(body) || body < 0f ? center : Mathf.Min(center, body); }
        /// <summary>
        /// Checks a small 1.2 m blast. A creature whose centre is about 1.645 m away gets no splash
        /// by centre distance. With a body 0.9 m away it gets 0.275.
        /// </summary>
        internal static bool SelfTest574()
        {
            float small = BlastRadius(0f, 0f), big = BlastRadius(1f, 0f);
            float cResidue = Mathf.Sqrt(1.81f) + 0.3f, eResidue = 0.9f;
            return SplashAt(cResidue, small) == 0f && SplashAt(BlastDistance(cResidue, eResidue), small) > 0.2f &&
                BlastDistance(2f, float.NaN) == 2f && BlastDistance(2f, 0.5f) == 0.5f && BlastDistance(1f, 3f) == 1f && big >= 2.5f * small && BlastFxScale(big) / BlastFxScale(small) >= 2.5f &&
                SplashAt(BlastDistance(5f, 3.4f), big) > 0f && SplashAt(BlastDistance(5f, 3.4f), small) == 0f;
        }

        /// <summary>
        /// Gives 0.5 at the centre, falling linearly to 0.2 at the edge, and 0 beyond the edge or
        /// when r ≤ 0. A blast therefore deals at most half the direct values.
        /// </summary>
        internal static float SplashAt(float d, float r)
        {
            return r <= 0f || d > r ? 0f : Mathf.Lerp(1f, SplashEdge, Mathf.Clamp01(d / r)) * 0.5f;
        }

        /// <summary>
        /// Checks that the limits are inclusive and the radius endpoints are exact. Also checks NaN
        /// handling, fx scaling and the 0.5 and 0.2 splash endpoints.
        /// </summary>
        internal static bool SelfTest547()
        {
            return !Expired(299f, 14.9f) && Expired(MaxFlight, 1f) && Expired(10f, MaxSeconds)
                && Mathf.Abs(BlastRadius(0f, 0f) - BlastMin) < .0001f
                && Mathf.Abs(BlastRadius(1f, 0f) - BlastFull) < .0001f
                && Mathf.Abs(BlastRadius(1f, 1f) - BlastCap) < .0001f
                && BlastRadius(.5f, 0f) > 2f && BlastRadius(.5f, 0f) < 2.5f
                && Mathf.Abs(BlastRadius(5f, 5f) - BlastCap) < .0001f
                && Mathf.Abs(BlastRadius(float.NaN, float.NaN) - BlastMin) < .0001f
                && Mathf.Abs(BlastFxScale(BlastMin) - BlastFxBase) < .0001f
                && BlastFxScale(BlastFull) > 1.3f && BlastFxScale(BlastCap) > BlastFxScale(BlastFull)
                && Mathf.Abs(SplashAt(0f, 3f) - .5f) < .0001f
                && Mathf.Abs(SplashAt(3f, 3f) - .2f) < .0001f
                && SplashAt(3.1f, 3f) == 0f && SplashAt(1f, 0f) == 0f;
        }
    }

    /// <summary>Ogniki i podpalenia Kenaz widoczne dla innych graczy.</summary>
    internal static class KenazPeer
    {
        /// <summary>
        /// Counts incoming patch and burn packets that were processed.
        /// </summary>
        internal static int Received;   // diag 429

        // 461: ogniste patche postrzegane zdalnie.
        internal static void SendPatch(Player p, Vector3 pos, float seconds, float charge)
        {
            // Only the local player's own shots are broadcast, so received effects are not
            // re-sent.
            if (p == null || p != Player.m_localPlayer) return;
            var pkg = MagiaPeerFx.Begin(MagiaPeerFx.Kind.KenazPatch);
            pkg.Write(pos);
            pkg.Write(seconds);
            pkg.Write(charge);
            MagiaPeerFx.Send(p, pkg);
        }

        /// <summary>
        /// Identifies the creature by its ZDO id, and does nothing without a valid network view.
        /// </summary>
        internal static void SendBurn(Player p, Character ch)
        {
            if (p == null || p != Player.m_localPlayer || ch == null) return;
            var nv = ch.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            var pkg = MagiaPeerFx.Begin(MagiaPeerFx.Kind.KenazBurn);
            pkg.Write(nv.GetZDO().m_uid);
            MagiaPeerFx.Send(p, pkg);
        }

        /// <summary>
        /// Reads in the same order SendPatch writes: position, seconds, charge. Remote values are
        /// clamped to 0.5–30 s and 0–1, and the patch has a null caster, level 1 and Look set.
        /// </summary>
        internal static void OnPatch(Player from, ZPackage pkg)
        {
            Vector3 pos = pkg.ReadVector3();
            float seconds = Mathf.Clamp(pkg.ReadSingle(), 0.5f, 30f);
            float charge = Mathf.Clamp01(pkg.ReadSingle());
            var go = new GameObject("KenazOgnikObcy") { transform = { position = pos } };
            var look = go.AddComponent<KenazPatch>();
            look.Look = true;
            look.Arm(null, 1, seconds, charge);
            Received++;
        }

        /// <summary>
        /// Returns silently when the creature is not instantiated on this client.
        /// </summary>
        internal static void OnBurn(Player from, ZPackage pkg)
        {
            var zdoid = pkg.ReadZDOID();
            GameObject go = null;
            try { if (ZNetScene.instance != null) go = ZNetScene.instance.FindInstance(zdoid); } catch (System.Exception _e) { MagiaLog.Site("KenazShot.OnBurn#1", _e); }
            var ch = go != null ? go.GetComponent<Character>() : null;
            if (ch == null) return;
            KenazBurn.ApplyLook(ch);
            Received++;
        }
    }
    // ST-KENAZ-SLOW315 / 389: spowolnienie od trafień Kenaz; kolejne trafienia
    // łączą się w stosie, liczy się najsilniejsze aktywne.
    public class SE_KenazSlow : SE_Stats
    {
        /// <summary>
        /// KenazSlow hashes this same literal to find the effect.
        /// </summary>
        public const string SEName = "SE_RuneOfKenazSlow";
        private MagiaMaxStack _slowS;
        /// <summary>
        /// The fraction is clamped to 0–0.9, and swimming gets half the slow. For 0.3, speed is
        /// -0.3 and swim -0.15.
        /// </summary>
        public void SetSlow(float fraction)
        {
            m_speedModifier = -Mathf.Clamp(fraction, 0f, 0.9f);
            m_swimSpeedModifier = m_speedModifier * 0.5f;
        }
        /// <summary>389: kolejne trafienie ODŚWIEŻA spowolnienie.</summary>
        public void Merge(float fraction, float ttl)
        {
            // Each entry's lifetime is floored at 0.4 s. The applied slow is the stack's value,
            // and m_ttl is extended so the effect lasts as long as the stack's reported remaining
            // time.
            float now = Time.time;
            if (_slowS == null) _slowS = new MagiaMaxStack();
            ttl = Mathf.Max(0.4f, ttl);
            _slowS.Add(Mathf.Clamp(fraction, 0f, 0.9f), ttl, now);
            m_speedModifier = -_slowS.Value(now);
            m_swimSpeedModifier = m_speedModifier * 0.5f;
            m_ttl = m_time + Mathf.Max(0.4f, _slowS.Remain(now));  // czas do końca stosu
        }

        /// <summary>
        /// Reapplies the stack value each tick, but only while it is above 0.0001.
        /// </summary>
        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            if (_slowS == null) return;
            float v = _slowS.Value(Time.time);
            if (v > 0.0001f) { m_speedModifier = -v; m_swimSpeedModifier = m_speedModifier * 0.5f; }
        }
    }

    internal static class KenazSlow
    {
        private static readonly int s_hash = "SE_RuneOfKenazSlow".GetStableHashCode();
        private static bool s_reg;
        public static void Register()
        {
            // s_reg stops the effect being registered twice.
            if (s_reg) return;
            s_reg = true;
            var se = ScriptableObject.CreateInstance<SE_KenazSlow>();
            se.name = SE_KenazSlow.SEName;
            se.m_name = "$se_runeofkenaz_slow";
            se.m_tooltip = "$se_runeofkenaz_slow_tooltip";
            // Default lifetime is 1.2 s and the effect is hidden, until Merge sets its own ttl.
            se.m_ttl = 1.2f;
            se.m_hidden = true;
            ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(se, fixReference: false));
        }

        /// <summary>
        /// Slows of 0.01 or less are ignored. The effect is added, or its time reset, then merged
        /// with the new slow; any exception is logged.
        /// </summary>
        public static void Apply(Character ch, float slowFraction, float ttl)
        {
            if (ch == null || slowFraction <= 0.01f) return;
            try
            {
                var sem = ch.GetSEMan();
                if (sem == null) return;
                sem.AddStatusEffect(s_hash, resetTime: true, 0, 0f, -1);
                var se = sem.GetStatusEffect(s_hash) as SE_KenazSlow;
                if (se != null) { se.ResetTime(); se.Merge(slowFraction, ttl); }
            }
            catch (System.Exception e) { MagiaLog.Site("KenazSlow.Apply#1", e); }
        }
    }
}

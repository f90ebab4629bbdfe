/*
 * Fires a charged rune projectile from the caster. Fire pays the cost, picks a start and an end
 * point, builds the visible bolt, trail, light and sparks, and attaches a TiwazShot. Update then
 * moves that shot along a fixed direction at Speed until it reaches the planned distance or hits
 * something. A hit on a living creature that is neither a player nor tamed applies TiwazSeal and
 * shows a gas puff; a hit without a Character, or running out of distance, calls Land, which
 * damages the world, arms a TiwazPatch and puffs. The local caster mirrors puffs and patches to
 * peers through MagiaPeerFx packets, while ShowCharge and HideCharge manage one shared in-hand
 * model during charging.
 */
using BepInEx.Logging;
using MagiaRuniczna;
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace RuneOfTiwaz
{
    /// <summary>
    /// Rune projectile: flies from the hand along the crosshair line, marks the first creature it hits
    /// or leaves a patch where it lands, with a gas cloud, sparks and sound.
    /// </summary>
    internal class TiwazShot : MonoBehaviour
    {
        /// <summary>
        /// Travel speed in units per second; Update moves at most Speed * deltaTime per frame, e.g.
        /// 16 * 0.02 s = 0.32 units.
        /// </summary>
        internal const float Speed = 16f;
        /// <summary>
        /// Extra scale multiplier for the flying bolt's model in Fire, applied on top of the
        /// charge-based size.
        /// </summary>
        internal const float Look580 = 1.55f;
        internal const float TrailStart = 0.24f;
        internal const float TrailEnd = 0.02f;
        internal const float GlowIntensity = 3.2f;
        internal const float GlowRange = 7.5f;
        internal const float SparkRate = 26f;
        internal const float PuffVolume = 0.35f;
        internal const float PuffSeconds = 2.5f;
        internal const float GasAlpha = 0.34f;

        /// <summary>
        /// Diagnostic counters that are only ever incremented; AimFixes also limits the aim log to
        /// the first 30 shots.
        /// </summary>
        internal static int PuffsShown;
        internal static int GlowsBuilt;
        internal static int ImpactsShown;
        internal static int AimFixes;
        internal static int WaterFixes;
        internal static int CamLineStarts;

        internal static readonly Color Core = new Color(0.55f, 0.95f, 0.3f, 1f);
        internal static readonly Color Shell = new Color(0.16f, 0.36f, 0.08f, 1f);
        internal static readonly Vector3 BodyBase = new Vector3(0.13f, 0.13f, 0.58f);
        internal static readonly Vector3 TipBase = new Vector3(0.06f, 0.06f, 0.36f);
        /// <summary>
        /// Passed to MagiaGameFx.ShowSoundOnly in Puff, while ImpactFx goes to MagiaGameFx.Show for
        /// the visual.
        /// </summary>
        internal static readonly string[] PuffFx = new string[] { "vfx_bonemass_aoe", "fx_Bonemass_aoe_start", "vfx_blob_attack", "vfx_blob_hit", "fx_blobtar_tarball_hit" };
        internal static readonly string[] ImpactFx = new string[] { "vfx_blob_hit", "vfx_blob_attack" };
        internal static readonly Color Glow = new Color(0.72f, 1f, 0.35f, 1f);
        internal static readonly Color GasA = new Color(0.56f, 0.62f, 0.24f);
        internal static readonly Color GasB = new Color(0.36f, 0.43f, 0.17f);

        /// <summary>
        /// Buffer for the camera ray in AimFix580, shared by all calls; only the first 32 hits are
        /// seen.
        /// </summary>
        private static readonly RaycastHit[] s_aimHits = new RaycastHit[32];
        /// <summary>
        /// Single in-hand model built once and reused by ShowCharge and HideCharge; s_handBody and
        /// s_handHead are its first two children.
        /// </summary>
        private static Transform s_hand;
        private static Transform s_handBody;
        private static Transform s_handHead;
        /// <summary>
        /// Gas material created lazily by GasMaterial and shared by every spark and cloud renderer.
        /// </summary>
        private static Material s_gasMat;

        /// <summary>
        /// Unit flight direction, fixed at fire time.
        /// </summary>
        private Vector3 _dir;
        /// <summary>
        /// Distance still to fly; Update lands the shot when it reaches zero.
        /// </summary>
        private float _left;
        /// <summary>
        /// A third of this value, at least 1, becomes the strength passed to the seal and the
        /// patch.
        /// </summary>
        private float _mana;
        private int _level;
        private float _charge;
        private Player _caster;
        private LineRenderer _trail;
        private Light _light;
        private readonly MagiaProjectileQuery _query = new MagiaProjectileQuery();
        /// <summary>
        /// Recent positions for the trail, newest at index 0.
        /// </summary>
        private readonly Vector3[] _trailPts = new Vector3[12];

        /// <summary>
        /// Caps the value at the cost of a full-charge shot of this level, so over-charging does
        /// not raise it; Fire then raises it to at least 3.
        /// </summary>
        internal static float PatchMana(int level, float cost)
        {
            return Mathf.Min(cost, RuneOfTiwazPlugin.ShotCostFor(level, 1f));
        }

        /// <summary>
        /// Returns false without spawning only when the caster cannot pay; paid = true skips both
        /// the check and the payment.
        /// </summary>
        internal static bool Fire(Player p, int level, float charge, bool paid = false)
        {
            float cost = RuneOfTiwazPlugin.ShotCostFor(level, charge);
            float toPay = paid ? 0f : cost;
            // Costs of 0.01 or less count as free and are neither checked nor paid.
            if (toPay > 0.01f && !MagiaEnergy.HaveRaw(p, toPay))
            {
                p.Message(MessageHud.MessageType.Center, "Za mało eitru na pocisk ciężaru.", 0, null, false);
                return false;
            }
            if (toPay > 0.01f)
            {
                MagiaEnergy.Pay(p, toPay, EnergyUse.Cast);
            }

            // Range has a floor of 4, so a level with a lower range still gets a 4-unit shot.
            float range = Mathf.Max(4f, RuneOfTiwazPlugin.RangeFor(level));
            Vector3 origin, end;
            // Base aim, replaced by the hand-cast aim when presentation is enabled, then corrected
            // by AimFix580; if the correction throws, the earlier aim is kept.
            MagiaBeam.Aim(p, range, out origin, out end, true);
            if (MagiaCastPresentation.Enabled)
            {
                MagiaHandCast.Aim(p, range, 0.41f, out origin, out end);
            }
            try
            {
                AimFix580(p, range, ref origin, ref end);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("TiwazShot.AimFix580", ex);
            }

            Vector3 dir = end - origin;
            // A near-zero direction falls back to the player's facing, so normalizing and
            // LookRotation get a usable vector.
            if (dir.sqrMagnitude < 0.01f)
            {
                dir = p.transform.forward;
            }

            GameObject go = new GameObject("TiwazPocisk");
            TiwazShot shot = go.AddComponent<TiwazShot>();
            shot._caster = p;
            shot._level = level;
            shot._charge = charge;
            shot._mana = Mathf.Max(3f, PatchMana(level, cost));
            shot._dir = dir.normalized;
            // Without the hand presentation, the bolt starts 0.7 ahead of the origin.
            go.transform.position = MagiaCastPresentation.Enabled ? origin : origin + shot._dir * 0.7f;
            // Flight length is measured from the actual spawn point, with a floor of 0.35 so
            // Update always has some distance to cover.
            shot._left = Vector3.Distance(go.transform.position, end);
            if (shot._left < 0.35f)
            {
                shot._left = 0.35f;
            }
            go.transform.rotation = Quaternion.LookRotation(shot._dir);
            // Model scale is the charge-based size (or 1 without presentation) times Look580.
            BuildWeight(go.transform, (MagiaCastPresentation.Enabled ? MagiaCastPresentation.TiwazSize(charge) : 1f) * Look580);
            MagiaCastPresentation.TiwazCore(go.transform, charge);
            MagiaPeerLook.Bolt(p, go.transform.position, go.transform.position + shot._dir * shot._left, Core, Shell, Speed, go, MagiaCastPresentation.Enabled ? 2 : 0, 0f, charge);

            // World-space points let the trail stay behind as the bolt moves; width and alpha fade
            // from head to tail.
            shot._trail = go.AddComponent<LineRenderer>();
            shot._trail.positionCount = shot._trailPts.Length;
            shot._trail.useWorldSpace = true;
            shot._trail.numCapVertices = 0;
            shot._trail.shadowCastingMode = ShadowCastingMode.Off;
            shot._trail.startWidth = TrailStart;
            shot._trail.endWidth = TrailEnd;
            shot._trail.startColor = new Color(Glow.r, Glow.g, Glow.b, 0.95f);
            shot._trail.endColor = new Color(0.25f, 0.6f, 0.1f, 0f);
            // The trail material is made per shot and registered with MagiaOwnedMaterial on the
            // same object; if neither shader exists, the trail keeps its default material.
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            if (shader != null)
            {
                Material mat = new Material(shader);
                shot._trail.sharedMaterial = mat;
                go.AddComponent<MagiaOwnedMaterial>().Mat = mat;
            }
            // All points start at the spawn point, so the first frames draw no line back to the
            // origin.
            for (int i = 0; i < shot._trailPts.Length; i++)
            {
                shot._trailPts[i] = go.transform.position;
            }

            // Point light whose intensity Update varies between 70% and 100% of GlowIntensity.
            Light light = MagiaGraphics.Track(go.AddComponent<Light>());
            light.type = LightType.Point;
            light.color = new Color(0.45f, 0.85f, 0.25f);
            light.intensity = GlowIntensity;
            light.range = GlowRange;
            light.shadows = LightShadows.None;
            shot._light = light;

            // Sparks are decoration only: a failure is logged and the shot still fires.
            try
            {
                AddSparks(go);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("TiwazShot.Sparks", ex);
            }
            return true;
        }

        /// <summary>
        /// Re-aims along the crosshair: takes the nearest solid hit on the camera ray beyond the
        /// player, cuts it at the water surface, and moves the start onto the camera line when the
        /// hand's path is blocked; the end is then clamped to reach from the start.
        /// </summary>
        internal static void AimFix580(Player p, float reach, ref Vector3 origin, ref Vector3 end)
        {
            GameCamera cam = GameCamera.instance;
            if (p == null || cam == null)
            {
                return;
            }
            Vector3 camPos = cam.transform.position;
            Vector3 camFwd = cam.transform.forward;
            // Depth along the camera axis of a point 1.32 above the player's feet; hits nearer
            // than half of it lie between camera and player and are ignored.
            float playerDepth = Vector3.Dot(p.transform.position + Vector3.up * 1.32f - camPos, camFwd);
            // Ray length covers camera-to-player depth (at least 2) plus reach plus 1, e.g. depth
            // 5 and reach 20 give 26.
            float maxDist = Mathf.Max(2f, playerDepth) + reach + 1f;
            int mask = MagiaBeam.AimMask();
            int count = Physics.RaycastNonAlloc(camPos, camFwd, s_aimHits, maxDist, mask, QueryTriggerInteraction.Ignore);
            // If nothing qualifies, the target is the far end of the ray.
            float targetDist = maxDist;
            Vector3 target = camPos + camFwd * maxDist;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = s_aimHits[i];
                // RaycastNonAlloc results are unsorted, so the nearest qualifying hit is tracked
                // by distance; the caster's own colliders are skipped.
                if (hit.collider == null || hit.distance >= targetDist || hit.distance < playerDepth * 0.5f || hit.collider.transform.IsChildOf(p.transform))
                {
                    continue;
                }
                Character ch = hit.collider.GetComponentInParent<Character>();
                // Terrain, objects and living non-player characters stop the aim; players and dead
                // characters are looked through.
                if (ch == null || (!ch.IsPlayer() && !ch.IsDead()))
                {
                    targetDist = hit.distance;
                    target = hit.point;
                }
            }

            // Without a ZoneSystem, a water level of 30 is assumed.
            float waterLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            float waterDist;
            // When the camera looks down into water before reaching the target, the aim goes to
            // the point on the water surface instead.
            if (TiwazAimRules.WaterCut(camPos.y, camFwd.y, waterLevel, targetDist, out waterDist))
            {
                target = camPos + camFwd * waterDist;
                targetDist = waterDist;
                WaterFixes++;
            }

            Vector3 start = origin;
            Vector3 dir = target - start;
            float len = dir.magnitude;
            if (len > 0.05f)
            {
                dir /= len;
                RaycastHit block;
                // Sweeps a 0.15-radius sphere from the hand; the path is blocked only if a
                // non-caster collider lies before 90% of the way.
                bool blocked = Physics.SphereCast(start, 0.15f, dir, out block, len, mask, QueryTriggerInteraction.Ignore)
                    && !block.collider.transform.IsChildOf(p.transform)
                    && TiwazAimRules.HandBlocked(block.distance, len);
                if (blocked)
                {
                    // On a blocked hand, the shot starts on the camera ray 0.8 past the player's
                    // depth (at least 0.5 from the camera), and this start is handed back through
                    // origin.
                    start = camPos + camFwd * Mathf.Max(0.5f, playerDepth + 0.8f);
                    CamLineStarts++;
                    origin = start;
                    dir = target - start;
                    len = dir.magnitude;
                    if (len > 0.05f)
                    {
                        dir /= len;
                    }
                }
            }
            // The end stays within reach of the chosen start along the aimed direction.
            if (len > reach)
            {
                target = start + dir * reach;
            }
            end = target;
            AimFixes++;
            // Only the first 30 shots are logged; the start label comes from comparing start with
            // the camera-line point again.
            if (AimFixes <= 30)
            {
                RuneOfTiwazPlugin.Log?.LogInfo("Tiwaz cel (0.40.580) " + AimFixes.ToString() + "/30: start "
                    + (start == camPos + camFwd * Mathf.Max(0.5f, playerDepth + 0.8f) ? "z linii celownika" : "z dłoni")
                    + " " + start.ToString("F2") + ", koniec " + end.ToString("F2")
                    + ", odchyłka od osi celownika " + Vector3.Angle(end - camPos, camFwd).ToString("0.0")
                    + "°, woda " + WaterFixes.ToString() + ", odległość celu " + targetDist.ToString("0.0") + " m");
            }
        }

        /// <summary>
        /// Builds a looping world-space spark emitter parented to the bolt, so emitted particles
        /// stay put while the bolt moves on.
        /// </summary>
        private static void AddSparks(GameObject go)
        {
            GameObject sparks = new GameObject("TiwazIskry");
            sparks.transform.SetParent(go.transform, false);
            ParticleSystem ps = MagiaGraphics.Track(sparks.AddComponent<ParticleSystem>());
            // Stopped and cleared before setup because a fresh particle system may already be
            // playing, and duration cannot be set while it plays.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.duration = 1f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.25f, 0.45f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.4f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.18f, 0.38f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(Glow.r, Glow.g, Glow.b, 0.85f), new Color(1f, 1f, 0.7f, 0.9f));
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 60;

            ParticleSystem.EmissionModule emission = ps.emission;
            emission.rateOverTime = SparkRate;
            // Emits both over time and per distance travelled, so faster movement gives a denser
            // stream.
            emission.rateOverDistance = 6f;

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.08f;

            ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
            size.enabled = true;
            // Sparks shrink linearly to zero while fading from pale yellow to Glow.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0f));

            ParticleSystem.ColorOverLifetimeModule color = ps.colorOverLifetime;
            color.enabled = true;
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new GradientColorKey[] { new GradientColorKey(new Color(1f, 1f, 0.75f), 0f), new GradientColorKey(Glow, 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            color.color = gradient;

            ParticleSystemRenderer renderer = sparks.GetComponent<ParticleSystemRenderer>();
            if (renderer != null)
            {
                // GasMaterial may return null, in which case the renderer keeps its default
                // material.
                renderer.sharedMaterial = GasMaterial();
            }
            ps.Play();
            GlowsBuilt++;
        }

        /// <summary>
        /// Called repeatedly during charging; it only repositions and rescales the shared model,
        /// and its aim skips AimFix580.
        /// </summary>
        internal static void ShowCharge(Player p, int level, float charge)
        {
            if (p == null)
            {
                return;
            }
            float range = Mathf.Max(4f, RuneOfTiwazPlugin.RangeFor(level));
            Vector3 origin, end;
            MagiaBeam.Aim(p, range, out origin, out end, false);
            Vector3 dir = end - origin;
            if (dir.sqrMagnitude < 0.01f)
            {
                dir = p.transform.forward;
            }
            else
            {
                dir.Normalize();
            }
            // Built on first use; if the object has been destroyed, Unity's null comparison makes
            // this branch rebuild it.
            if (s_hand == null)
            {
                GameObject hand = new GameObject("TiwazWDłoni");
                s_hand = hand.transform;
                BuildWeight(s_hand, 1f);
                s_handBody = s_hand.childCount > 0 ? s_hand.GetChild(0) : null;
                s_handHead = s_hand.childCount > 1 ? s_hand.GetChild(1) : null;
            }
            s_hand.gameObject.SetActive(true);
            if (MagiaCastPresentation.Enabled)
            {
                MagiaHandCast.Follow(s_hand.gameObject, p, end, 0.41f, true);
            }
            else
            {
                s_hand.position = origin + dir * 0.7f;
            }
            s_hand.rotation = Quaternion.LookRotation(dir);
            // Scale grows linearly from 0.65 at no charge to 1.35 at full, with charge clamped to
            // 0..1.
            float scale = 0.65f + 0.7f * Mathf.Clamp01(charge);
            if (s_handBody != null)
            {
                s_handBody.localScale = BodyBase * scale;
            }
            if (s_handHead != null)
            {
                s_handHead.localScale = TipBase * scale;
            }
            MagiaCastPresentation.TiwazCore(s_hand, charge);
        }

        internal static void HideCharge()
        {
            if (s_hand != null)
            {
                s_hand.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Adds shell and core bodies through MagiaBeam.BoltBody, then treats child 0 as the body
        /// (set back 0.06 on z) and child 1 as the tip (0.3 forward); missing children are skipped.
        /// </summary>
        internal static void BuildWeight(Transform parent, float scale)
        {
            MagiaBeam.BoltBody(parent, Shell, 1f);
            MagiaBeam.BoltBody(parent, Core, 1f);
            if (parent.childCount > 0)
            {
                Transform body = parent.GetChild(0);
                body.localScale = BodyBase * scale;
                body.localPosition = new Vector3(0f, 0f, -0.06f);
            }
            if (parent.childCount > 1)
            {
                Transform tip = parent.GetChild(1);
                tip.localScale = TipBase * scale;
                tip.localPosition = new Vector3(0f, 0f, 0.3f);
            }
        }

        private void Update()
        {
            // The step is capped at the remaining distance, so the shot never flies past its
            // planned end.
            float step = Speed * Time.deltaTime;
            if (step > _left)
            {
                step = _left;
            }
            transform.rotation = Quaternion.LookRotation(_dir.sqrMagnitude > 0.01f ? _dir : Vector3.forward);
            // With nothing left to fly, the shot lands where it is.
            if (step <= 0.001f)
            {
                Land(transform.position);
                return;
            }
            // Sweeps a 0.2-radius sphere over this frame's step; a negative count removes the shot
            // without landing.
            int count = _query.Cast(transform.position, 0.2f, _dir, step, -1);
            if (count < 0)
            {
                Destroy(gameObject);
                return;
            }
            RaycastHit[] hits = _query.Hits;
            // Hits are handled in query order; players and tamed or dead characters are passed
            // over, while the first valid creature or non-creature hit ends the frame.
            for (int i = 0; i < count; i++)
            {
                if (hits[i].collider == null)
                {
                    continue;
                }
                Character target = hits[i].collider.GetComponentInParent<Character>();
                if (target != null)
                {
                    if (!(target is Player) && !target.IsTamed() && !target.IsDead())
                    {
                        float sealValue;
                        int sealCount;
                        bool sealFlag;
                        // Seal strength is a third of the mana value, at least 1; the out results
                        // are not used here.
                        TiwazSeal.Apply(_caster, target, _level, _charge, Mathf.Max(1f, _mana / 3f), out sealValue, out sealCount, out sealFlag);
                        Puff(target.GetCenterPoint());
                        SendPuff(target.GetCenterPoint());
                        Player local = Player.m_localPlayer;
                        if (local != null)
                        {
                            // Shown to the local player of whichever client runs this instance.
                            local.Message(MessageHud.MessageType.Center, "Ciężar.", 0, null, false);
                        }
                        Destroy(gameObject);
                        return;
                    }
                }
                else
                {
                    // Hits without a Character are terrain or objects; landing 0.3 out along the
                    // surface normal keeps the patch above the surface.
                    Land(hits[i].point + hits[i].normal * 0.3f);
                    return;
                }
            }

            // No stopping hit: advance, then shift the trail points one place, dropping the
            // oldest.
            transform.position += _dir * step;
            _left -= step;
            if (_trail != null)
            {
                for (int i = _trailPts.Length - 1; i > 0; i--)
                {
                    _trailPts[i] = _trailPts[i - 1];
                }
                _trailPts[0] = transform.position;
                for (int i = 0; i < _trailPts.Length; i++)
                {
                    _trail.SetPosition(i, _trailPts[i]);
                }
            }
            if (_light != null)
            {
                // Flickers between 0.7 and 1.0 of GlowIntensity, at about 2.9 cycles per second.
                _light.intensity = GlowIntensity * (0.85f + 0.15f * Mathf.Sin(Time.time * 18f));
            }
        }

        /// <summary>
        /// Plays the impact visual, the sound and a short gas cloud; each part has its own try, so
        /// one failure does not stop the others. Used for creature hits, landings and peer packets.
        /// </summary>
        internal static void Puff(Vector3 at)
        {
            PuffsShown++;
            try
            {
                MagiaGameFx.Show(ImpactFx, at, 1.6f, 1.2f, true);
                ImpactsShown++;
            }
            catch (Exception ex)
            {
                MagiaLog.Site("TiwazShot.Impact", ex);
            }
            try
            {
                string result = MagiaGameFx.ShowSoundOnly(PuffFx, at, 3f, PuffVolume, true);
                // Logged once per key, with whatever ShowSoundOnly returned.
                MagiaLog.Once("tiwaz.puff.vol", "Tiwaz: dźwięk obłoku x" + PuffVolume.ToString() + " – " + result, LogLevel.Warning);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("TiwazShot.Puff#1", ex);
            }
            try
            {
                GameObject cloud = new GameObject("TiwazObłok");
                cloud.transform.position = at;
                ParticleSystem ps = MagiaGraphics.Track(cloud.AddComponent<ParticleSystem>());
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ConfigureGas(ps);
                ParticleSystemRenderer renderer = cloud.GetComponent<ParticleSystemRenderer>();
                if (renderer != null)
                {
                    renderer.sharedMaterial = GasMaterial();
                }
                ps.Play();
                // Removed after 2.8 s, covering 0.5 s of emission plus up to 2 s of particle life.
                Destroy(cloud, 2.8f);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("TiwazShot.Puff#2", ex);
            }
        }

        /// <summary>
        /// One-shot cloud: a burst of 14 at start plus 24 per second for 0.5 s (about 26 in all,
        /// capped at 40), drifting up slowly from a flat ring of radius 0.6.
        /// </summary>
        internal static void ConfigureGas(ParticleSystem ps)
        {
            ParticleSystem.MainModule main = ps.main;
            main.loop = false;
            main.duration = 0.5f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.7f, 2f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.15f, 0.45f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.7f, 1.2f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.2831855f);
            main.startColor = new Color(GasA.r, GasA.g, GasA.b, GasAlpha);
            main.gravityModifier = 0.01f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 40;

            ParticleSystem.EmissionModule emission = ps.emission;
            emission.rateOverTime = 24f;
            emission.SetBursts(new ParticleSystem.Burst[] { new ParticleSystem.Burst(0f, (short)14) });

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 0.6f;
            // The circle shape lies in the local XY plane; -90° about x lays it flat on the
            // ground.
            shape.rotation = new Vector3(-90f, 0f, 0f);

            ParticleSystem.VelocityOverLifetimeModule velocity = ps.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = new ParticleSystem.MinMaxCurve(-0.08f, 0.08f);
            velocity.y = new ParticleSystem.MinMaxCurve(0.02f, 0.1f);
            velocity.z = new ParticleSystem.MinMaxCurve(-0.08f, 0.08f);

            ParticleSystem.RotationOverLifetimeModule rotation = ps.rotationOverLifetime;
            rotation.enabled = true;
            rotation.z = new ParticleSystem.MinMaxCurve(-0.5f, 0.5f);

            ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
            size.enabled = true;
            // Particles grow from 0.6 to 1.7 times their start size over their life.
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe[] { new Keyframe(0f, 0.6f), new Keyframe(0.5f, 1.3f), new Keyframe(1f, 1.7f) }));

            ParticleSystem.ColorOverLifetimeModule color = ps.colorOverLifetime;
            color.enabled = true;
            color.color = GasGradient();
        }

        /// <summary>
        /// Colour shifts from GasA to GasB; alpha fades in over the first 15% of life, holds until
        /// 60%, drops to 0.35 by 85% and reaches 0 at the end.
        /// </summary>
        internal static Gradient GasGradient()
        {
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new GradientColorKey[] { new GradientColorKey(GasA, 0f), new GradientColorKey(GasB, 1f) },
                new GradientAlphaKey[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(1f, 0.15f),
                    new GradientAlphaKey(1f, 0.6f),
                    new GradientAlphaKey(0.35f, 0.85f),
                    new GradientAlphaKey(0f, 1f)
                });
            return gradient;
        }

        /// <summary>
        /// Cached after the first success; if no shader is found it returns null and tries again on
        /// the next call.
        /// </summary>
        private static Material GasMaterial()
        {
            if (s_gasMat != null)
            {
                return s_gasMat;
            }
            string shaderInfo;
            Shader shader = FxUtil.FindTransparentShader(out shaderInfo) ?? Shader.Find("Sprites/Default");
            if (shader == null)
            {
                return null;
            }
            s_gasMat = new Material(shader) { name = "TiwazGaz" };
            if (s_gasMat.HasProperty("_MainTex"))
            {
                s_gasMat.mainTexture = GasTexture();
            }
            return s_gasMat;
        }

        /// <summary>
        /// Builds a 64×64 soft round sprite of white pixels whose alpha falls off towards a noisy
        /// edge, smoothed with a smoothstep curve.
        /// </summary>
        internal static Texture2D GasTexture()
        {
            Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.name = "TiwazGazTex";
            Color32[] pixels = new Color32[4096];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Maps pixel centres to -1..1, so the distance is near 0 at the centre and
                    // about 1.41 at the corners.
                    float u = (x + 0.5f) / 64f * 2f - 1f;
                    float v = (y + 0.5f) / 64f * 2f - 1f;
                    float dist = Mathf.Sqrt(u * u + v * v);
                    float noise = 0.18f * Mathf.PerlinNoise(x * 0.11f, y * 0.11f);
                    // The edge radius is about 0.82 to 1.0 depending on the noise; e.g. dist 0.41
                    // with noise 0 gives alpha 0.5, which smoothstep leaves at 0.5.
                    float alpha = Mathf.Clamp01(1f - dist / (0.82f + noise));
                    alpha = alpha * alpha * (3f - 2f * alpha);
                    pixels[y * 64 + x] = new Color32(255, 255, 255, (byte)(alpha * 255f));
                }
            }
            tex.SetPixels32(pixels);
            // Uploads without mipmaps and marks the texture non-readable, dropping its CPU copy.
            tex.Apply(false, true);
            return tex;
        }

        private void SendPuff(Vector3 at)
        {
            // Sends only when this client is the caster.
            if (_caster == null || _caster != Player.m_localPlayer)
            {
                return;
            }
            ZPackage pkg = MagiaPeerFx.Begin(MagiaPeerFx.Kind.TiwazPuff);
            pkg.Write(at);
            MagiaPeerFx.Send(_caster, pkg);
        }

        /// <summary>
        /// Reads the position written by SendPuff and plays the same puff locally.
        /// </summary>
        internal static void OnPeerPuff(Player from, ZPackage pkg)
        {
            Puff(pkg.ReadVector3());
        }

        private void Land(Vector3 pos)
        {
            try
            {
                // A world-damage failure is logged and does not stop the patch or the puff.
                MagiaWorldHit.HitNear(pos, 0.8f, RuneOfTiwazPlugin.WorldDamage(_level), _dir, _caster, RuneOfThurisaz.ThurisazTrees.ToolTierFor(_level));
            }
            catch (Exception ex)
            {
                MagiaLog.Site("TiwazShot.Land#world", ex);
            }
            GameObject patch = new GameObject("TiwazPietno");
            patch.transform.position = pos;
            // Patch strength is a third of the mana value, at least 1, matching the seal applied
            // on a creature hit.
            patch.AddComponent<TiwazPatch>().Arm(_caster, _level, _charge, Mathf.Max(1f, _mana / 3f));
            Puff(pos);
            if (_caster != null && _caster == Player.m_localPlayer)
            {
                // The TiwazPatch packet holds position, charge and strength, in that order; the
                // reader must use the same order.
                ZPackage pkg = MagiaPeerFx.Begin(MagiaPeerFx.Kind.TiwazPatch);
                pkg.Write(pos);
                pkg.Write(_charge);
                pkg.Write(Mathf.Max(1f, _mana / 3f));
                MagiaPeerFx.Send(_caster, pkg);
            }
            Destroy(gameObject);
        }
    }
}

/*
 * Provides shared helpers for a spell beam: a once-per-frame detector for fresh presses of the use
 * key, the aim calculation, a capsule query for living characters, and several procedural visuals
 * (a wavy line, a glowing ball, a child spinner, a breathing ground ring and a two-layer ribbon
 * with a tip and a travelling spark). Aim first casts a ray from the camera's screen centre to
 * find a target, skipping the caster, players, dead characters and pets or summons. It then casts
 * a second ray from just in front of the chest so that obstacles shorten the flight. The static
 * buffers are reused on every call, so the list returned by Collect is overwritten by the next
 * call. Materials created at runtime are attached to a MagiaOwnedMaterial so they are destroyed
 * with their GameObject. A small rule set scales and bills a per-pulse cost and checks those rules
 * with a self test.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    // ---- SHARED HELPERS ---------------------------------------------------
    internal static class MagiaBeam
    {
        // Ground-hit tolerance used by callers of the beam.
        internal const float GroundRadius = 2.5f;

        // Game camera, used to aim along the centre of the screen (the crosshair).
        private static Camera s_cam;

        // The E edge is computed once per frame and buffered, so every caller in
        // the same frame sees the same value.
        private static int s_useFrame = -1;
        /// <summary>
        /// Result buffered for the frame stored in s_useFrame; later calls in that frame return it
        /// unchanged.
        /// </summary>
        private static bool s_useDown;
        /// <summary>
        /// Held state recorded at the last evaluation, used to tell a new press from a continued
        /// hold.
        /// </summary>
        private static bool s_prevHeld;
        /// <summary>
        /// Frame of the last evaluation. It starts at -10 so the first evaluation never counts as
        /// continuing an earlier hold, because frame counts are not negative.
        /// </summary>
        private static int s_seenFrame = -10;
        /// <summary>
        /// Running count of detected press edges. Nothing in this class resets it.
        /// </summary>
        internal static int UseEdges;

        /// <summary>
        /// Merges the game's virtual Use and JoyUse buttons with the raw E key, applies EdgeRule,
        /// and buffers the answer so every caller in one frame agrees.
        /// </summary>
        internal static bool UseDown()
        {
            int frame = UnityEngine.Time.frameCount;
            // A second call in the same frame must not re-run EdgeRule, because s_prevHeld has
            // already been updated and a held key would then read as not new.
            if (s_useFrame == frame)
            {
                return s_useDown;
            }

            bool down = false;
            bool held = false;
            try
            {
                down = ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse");
                held = ZInput.GetButton("Use") || ZInput.GetButton("JoyUse");
            }
            catch (Exception ex)
            {
                // If the game input layer throws, down and held stay false and the raw keyboard
                // check below still runs.
                MagiaLog.Site("MagiaBeam.UseDown#1", ex);
            }

            try
            {
                // The raw key is OR-ed in, so either source alone can produce a press.
                down |= Input.GetKeyDown(KeyCode.E);
                held |= Input.GetKey(KeyCode.E);
            }
            catch (Exception ex2)
            {
                MagiaLog.Site("MagiaBeam.UseDown#2", ex2);
            }

            // The previous held state only counts if the last evaluation was at most two frames
            // ago. If the last call was at frame 100 and this is frame 103, gap is false, so a key
            // still held is treated as a fresh press.
            bool gap = frame - s_seenFrame <= 2;
            // The prevHeld argument is forced to false after a gap, which lets a hold that resumes
            // after a pause start a new edge.
            s_useDown = EdgeRule(down, held, gap && s_prevHeld);
            s_prevHeld = held;
            s_seenFrame = frame;
            s_useFrame = frame;

            // The diagnostics are informational only. The returned value does not depend on them.
            if (s_useDown)
            {
                UseEdges++;
                MagiaDiag.Info("e.down", "Krąg: E w trakcie ładowania (zdarzenie=" + down
                    + ", trzymane=" + held + ")");
            }
            else if (held)
            {
                MagiaDiag.Info("e.held", "Krąg: E trzymane w trakcie ładowania (bez nowego wciśnięcia)");
            }

            return s_useDown;
        }

        /// <summary>
        /// Reports a press when the input layer gave a down event, or when the key is held now but
        /// was not before. For example, down=false, held=true, prevHeld=false gives true, while
        /// held=true, prevHeld=true gives false.
        /// </summary>
        internal static bool EdgeRule(bool down, bool held, bool prevHeld)
        {
            return down || (held && !prevHeld);
        }

        // Beam impact: solid world + character layers. Never zero - with 0 the
        // mask falls back to -1 (everything).
        private static int s_aimMask;

        /// <summary>
        /// Builds the mask lazily and caches it. Because a zero result is replaced by -1, the cache
        /// test passes after the first call and the mask is computed only once.
        /// </summary>
        internal static int AimMask()
        {
            if (s_aimMask != 0)
            {
                return s_aimMask;
            }

            int mask = LayerMask.GetMask(MagiaAimRules.SolidLayers)
                       | LayerMask.GetMask(MagiaAimRules.CharacterLayers);
            // -1 selects every layer, so the aim still hits something if neither set of layer
            // names resolves.
            if (mask == 0)
            {
                mask = -1;
            }

            s_aimMask = mask;
            return mask;
        }

        // Characters that the aim ignores: the caster, other players, dead
        // characters and pets / summons.
        private static bool AimSkips(Collider col, Player p)
        {
            // Looks up the parent chain so that child colliders such as limbs resolve to their
            // owning character.
            Character ch = col.GetComponentInParent<Character>();
            if (ch == null)
            {
                return false; // props/terrain are judged by the layer alone
            }

            // A skipped collider does not stop the ray; the callers keep looking for a farther
            // hit.
            if (ch == p || ch.IsPlayer() || ch.IsDead())
            {
                return true;
            }

            return MagiaHostileFilter.IsPetOrSummon(ch);
        }

        // ---- LOG ------------------------------------------------------------
        // Shot protocol: what the camera ray hit, where the bolt starts and ends,
        // and the angles between the bolt and the camera.
        private static int s_aimLogs;

        /// <summary>
        /// Formats each component with invariant culture, so the separator is a dot whatever the
        /// system locale is.
        /// </summary>
        private static string AimV(Vector3 v)
        {
            return v.x.ToString("0.00", CultureInfo.InvariantCulture)
                   + ", " + v.y.ToString("0.00", CultureInfo.InvariantCulture)
                   + ", " + v.z.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Describes a collider for the log. Layer or prefab lookups that throw are logged and
        /// shown as "?".
        /// </summary>
        private static string AimWhat(Collider c)
        {
            if (c == null)
            {
                return "brak trafienia";
            }

            string layer = "?";
            try
            {
                layer = LayerMask.LayerToName(c.gameObject.layer);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaBeam.AimWhat#1", ex);
            }

            string name = "?";
            try
            {
                name = Utils.GetPrefabName(c.gameObject);
            }
            catch (Exception ex2)
            {
                MagiaLog.Site("MagiaBeam.AimWhat#2", ex2);
            }

            return "warstwa „" + layer + "”, obiekt „" + name + "” (" + c.name + ")";
        }

        /// <summary>
        /// Writes one detailed line per shot while MagiaAimRules.ShouldLog allows it. The counter
        /// advances only when a line is actually written.
        /// </summary>
        private static void AimLog(Player p, float range, Vector3 camPos, Vector3 camDir, Collider camHit,
            Vector3 target, bool hit, Vector3 origin, Vector3 end, int rays)
        {
            if (!MagiaAimRules.ShouldLog(s_aimLogs))
            {
                return;
            }

            s_aimLogs++;
            try
            {
                Vector3 out_ = end - origin;
                // The angle to this vector shows how far the bolt deviates from the camera's line
                // to its target, which grows when the chest and the camera are far apart.
                Vector3 to = target - camPos; // the ray from the camera towards its hit
                float angle = MagiaAimRules.AngleDeg(out_.x, out_.y, out_.z, to.x, to.y, to.z);
                // the angle between the bolt and the camera axis
                float offAxis = MagiaAimRules.AngleDeg(out_.x, out_.y, out_.z, camDir.x, camDir.y, camDir.z);
                // the angle between the screen-centre ray and the camera axis
                float screen = -1f;
                if (s_cam != null)
                {
                    Vector3 vray = s_cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f)).direction;
                    screen = MagiaAimRules.AngleDeg(vray.x, vray.y, vray.z, camDir.x, camDir.y, camDir.z);
                }

                // Skips normalising a near-zero vector, which would otherwise produce a
                // meaningless direction in the log.
                string dir = out_.sqrMagnitude > 0.0001f ? AimV(out_.normalized) : "0, 0, 0";

                MagiaRunicznaPlugin.Log?.LogInfo(
                    "Celowanie: strzał " + s_aimLogs + "/" + 30
                    + ": kamera (" + AimV(camPos) + "), kierunek kamery (" + AimV(camDir)
                    + "), punkt trafienia promienia kamery (" + AimV(target) + ") "
                    + (hit ? "" : "[brak trafienia, punkt na końcu zasięgu] ")
                    + "– " + AimWhat(camHit)
                    + "; pierś (" + AimV(origin) + "), koniec lotu (" + AimV(end)
                    + "), kierunek pocisku (" + dir
                    + "), zasięg " + range.ToString("0.0", CultureInfo.InvariantCulture)
                    + " m, odległość do końca lotu " + out_.magnitude.ToString("0.0", CultureInfo.InvariantCulture)
                    + " m; kąt między kierunkiem pocisku a kierunkiem kamery do trafienia "
                    + angle.ToString("0.0", CultureInfo.InvariantCulture)
                    + "°, kąt między kierunkiem pocisku a osią kamery "
                    + offAxis.ToString("0.0", CultureInfo.InvariantCulture)
                    + "°, rozjazd promienia widoku (środek ekranu) względem osi kamery "
                    + (screen < 0f ? "brak kamery" : screen.ToString("0.00", CultureInfo.InvariantCulture) + "°")
                    + ", trafień promienia " + rays
                    + ", pocisk z gracza " + (p != null ? p.GetPlayerName() : "?"));
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaBeam.AimLog#1", ex);
            }
        }

        // Where the beam goes: origin = player chest, end = aim point.
        internal static void Aim(Player p, float range, out Vector3 origin, out Vector3 end, bool shot = false)
        {
            // Ranges below 2 m are raised to 2 m.
            range = Mathf.Max(2f, range);
            // The beam origin is 1.32 m above the player's transform position, roughly chest
            // height.
            origin = p.transform.position + (Vector3.up * 1.32f);
            Vector3 dir = p.transform.forward;

            // Aim along the camera's screen-centre ray when a camera exists,
            // otherwise straight ahead from the chest. The caster and allies are
            // skipped when picking the hit.
            Vector3 aimStart = origin;
            GameCamera gc = GameCamera.instance;
            // The camera is looked up once and cached. After a camera is found, later calls reuse
            // it without checking GameCamera again.
            if ((s_cam == null) && gc != null)
            {
                s_cam = gc.GetComponent<Camera>();
                if (s_cam == null)
                {
                    s_cam = gc.GetComponentInChildren<Camera>();
                }
            }

            if (s_cam != null)
            {
                // The viewport point (0.5, 0.5) is the screen centre, so the beam follows the
                // crosshair rather than the player's facing.
                Ray vray = s_cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
                aimStart = vray.origin;
                dir = vray.direction;
            }

            // Guards against a degenerate direction before normalising.
            if (dir.sqrMagnitude < 0.01f)
            {
                dir = Vector3.forward;
            }

            dir.Normalize();

            int mask = AimMask();
            // If nothing valid is hit, the target lies 6 m past the range, so the chest-to-target
            // direction still points down the camera ray.
            Vector3 target = aimStart + (dir * (range + 6f));
            // The ray is 2 m longer than the default target distance. Hit order is not guaranteed,
            // so the loop below keeps the nearest accepted hit, and at most 64 hits are seen.
            int rays = Physics.RaycastNonAlloc(aimStart, dir, s_hits, range + 8f, mask, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            Collider camHit = null; // what the ray from the camera reached, only for the shot protocol
            for (int i = 0; i < rays; i++)
            {
                RaycastHit h = s_hits[i];
                // Skips a hit that is farther than the best one so far, before doing the more
                // costly character lookup.
                if (h.collider == null || h.distance >= best)
                {
                    continue;
                }

                if (AimSkips(h.collider, p))
                {
                    continue;
                }

                best = h.distance;
                target = h.point;
                camHit = h.collider;
            }

            bool hit = camHit != null; // the ray hit a real surface, not the end of the reach

            // Direction from the chest to the target; the bolt starts a little in
            // front of the chest and is clamped to the range.
            Vector3 to = target - origin;
            // If the target is within 0.2 m of the chest (squared length 0.04), the camera
            // direction is used instead, so the shot direction is never undefined.
            if (to.sqrMagnitude < 0.04f)
            {
                to = dir;
            }

            // Clamps the flight to the range. For example, a target 30 m away with range 20 gives
            // distance 20; the launch point is 0.4 m out and remaining is 19.6, so the end is 20 m
            // from the chest.
            float distance = Mathf.Min(to.magnitude, range);
            Vector3 shotDir = to.normalized;
            Vector3 launch = origin + (shotDir * 0.4f);
            // Very near targets still get a 0.2 m flight. A distance of 0.5 gives max(0.2, 0.1) =
            // 0.2, which ends 0.6 m from the chest.
            float remaining = Mathf.Max(0.2f, distance - 0.4f);
            end = launch + (shotDir * remaining);

            // Obstacles between the launch point and the end shorten the flight.
            int blockRays = Physics.RaycastNonAlloc(launch, shotDir, s_hits, remaining, mask, QueryTriggerInteraction.Ignore);
            best = float.MaxValue;
            for (int i = 0; i < blockRays; i++)
            {
                RaycastHit h = s_hits[i];
                if (h.collider == null || h.distance >= best)
                {
                    continue;
                }

                if (AimSkips(h.collider, p))
                {
                    continue;
                }

                best = h.distance;
                // The end moves back to the nearest blocking surface, which is never farther than
                // the clamped end.
                end = h.point;
            }

            // Trajectory protocol only for the shot itself.
            if (shot)
            {
                // The log is written only for an actual shot, so per-frame preview calls stay
                // silent.
                AimLog(p, range, aimStart, dir, camHit, target, hit, origin, end, rays);
            }
        }

        // Characters inside a capsule between segments a-b - without allocation.
        internal static List<Character> Collect(Vector3 a, Vector3 b, float radius)
        {
            // The returned list is the shared s_found itself; a caller that keeps it must copy it
            // before calling again.
            s_found.Clear();
            int mask = LayerMask.GetMask("character", "character_net", "character_ghost");
            if (mask == 0)
            {
                mask = -1;
            }

            // Unlike the aim rays, triggers are included here. At most 32 colliders are
            // considered.
            int n = Physics.OverlapCapsuleNonAlloc(a, b, radius, s_buf, mask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < n; i++)
            {
                Collider c = s_buf[i];
                if (c == null)
                {
                    continue;
                }

                Character ch = c.GetComponentInParent<Character>();
                // Deduplicates because one character can own several colliders inside the capsule.
                // Dead characters are excluded.
                if (ch != null && !ch.IsDead() && !s_found.Contains(ch))
                {
                    s_found.Add(ch);
                }
            }

            return s_found;
        }

        // A wavy line between a and b; the renderer is created once and reused
        // every frame.
        internal static void Flow(ref LineRenderer line, string name, Vector3 a, Vector3 b, Color color)
        {
            const int Pts = 10;
            // The renderer is created lazily through the ref parameter, so the caller's field
            // holds it between frames.
            if (line == null)
            {
                GameObject go = new GameObject(name);
                line = go.AddComponent<LineRenderer>();
                line.positionCount = Pts;
                line.useWorldSpace = true;
                line.numCapVertices = 0;
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false;
                // If neither shader is found, the line keeps the default material Unity gives a
                // new LineRenderer.
                Shader sh = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
                if (sh != null)
                {
                    Material m = new Material(sh);
                    if (m.HasProperty("_MainTex"))
                    {
                        m.mainTexture = Texture2D.whiteTexture;
                    }

                    line.sharedMaterial = m;
                }
            }

            line.enabled = true;
            Vector3 axis = b - a;
            // The wave offset lies horizontally across the beam. An almost vertical axis makes the
            // cross product with up near zero, so world right is used instead.
            Vector3 perp = Vector3.Cross(axis.sqrMagnitude > 0.01f ? axis.normalized : Vector3.forward, Vector3.up);
            if (perp.sqrMagnitude < 0.01f)
            {
                perp = Vector3.right;
            }

            perp.Normalize();
            float phase = Time.time * 7f;
            for (int i = 0; i < Pts; i++)
            {
                float t = i / (Pts - 1f);
                // The offset is a sine of amplitude 0.07 m with 12 radians spread along the line,
                // scrolled by time at 7 rad/s. At t = 0 the offset is sin(-phase) * 0.07, so the
                // endpoints wobble too.
                Vector3 p = Vector3.Lerp(a, b, t) + (perp * (Mathf.Sin((t * 12f) - phase) * 0.07f));
                line.SetPosition(i, p);
            }

            // Alpha rises from 0.28 at a to 0.9 at b, so the line brightens towards the target.
            line.startColor = new Color(color.r, color.g, color.b, 0.28f);
            line.endColor = new Color(color.r, color.g, color.b, 0.9f);
            // The width pulses between 0.028 and 0.052.
            line.widthMultiplier = 0.04f + (0.012f * Mathf.Sin(Time.time * 6f));
        }

        // A glowing ball body; its material is released together with it.
        internal static void BoltBody(Transform parent, Color color, float scale)
        {
            // A primitive sphere comes with a collider. It is disabled at once because Destroy
            // only takes effect later, so the ball never blocks rays or physics.
            GameObject core = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Collider col = core.GetComponent<Collider>();
            if (col != null)
            {
                col.enabled = false;
                UnityEngine.Object.Destroy(col);
            }

            core.transform.SetParent(parent, false);
            core.transform.localScale = Vector3.one * scale;
            MeshRenderer mr = core.GetComponent<MeshRenderer>();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            Shader sh = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            if (sh != null)
            {
                Material m = new Material(sh);
                m.color = color;
                mr.sharedMaterial = m;
                // The material is released when this ball's GameObject is destroyed.
                core.AddComponent<MagiaOwnedMaterial>().Mat = m;
            }
        }

        // Slow spin of the children of the root, advanced every frame.
        internal static void Spin(Transform root)
        {
            if (root == null)
            {
                return;
            }

            // Rates are in degrees per second (280 about local Y, 80 about local Z), scaled by
            // frame time so the spin speed does not depend on frame rate.
            float y = 280f * Time.deltaTime;
            float z = 80f * Time.deltaTime;
            for (int i = 0; i < root.childCount; i++)
            {
                root.GetChild(i).Rotate(0f, y, z, Space.Self);
            }
        }

        /// <summary>
        /// Shared overlap buffer used by Collect; results past 32 colliders are dropped.
        /// </summary>
        private static readonly Collider[] s_buf = new Collider[32];
        private static readonly List<Character> s_found = new List<Character>(8);

        // Raycast buffer for aiming (no allocation).
        private static readonly RaycastHit[] s_hits = new RaycastHit[64];

        // A flat ring drawn on the ground at the player's feet while charging.
        internal static LineRenderer Ring(Transform parent, Color color)
        {
            // Creates the ring renderer only. Its positions are set by LayRing each frame.
            GameObject go = new GameObject("Krawedz");
            go.transform.SetParent(parent, false);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.positionCount = 48;
            lr.loop = true;
            lr.useWorldSpace = true;
            lr.widthMultiplier = 0.018f;
            lr.startWidth = lr.endWidth = 0.018f;
            lr.numCapVertices = 0;
            lr.numCornerVertices = 0;
            // With TransformZ alignment the line faces along the object's Z axis, so the rotation
            // from RingFlat keeps the strip lying flat instead of turning towards the camera.
            lr.alignment = LineAlignment.TransformZ;
            go.transform.rotation = MagiaSurfaceRing.RingFlat(Vector3.up);
            lr.widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 1f);
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            // The alpha is capped at 0.42 at creation. LayRing later overwrites the colours with a
            // cap of 0.55.
            color.a = Mathf.Min(color.a, 0.42f);
            lr.startColor = lr.endColor = color;

            Shader sh = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            if (sh != null)
            {
                Material cm = new Material(sh);
                if (cm.HasProperty("_MainTex"))
                {
                    cm.mainTexture = MagiaSurfaceRing.SoftLineTex();
                }

                lr.sharedMaterial = cm;
            }

            MagiaRunicznaPlugin.Log?.LogInfo("[658-krag] create class=MagiaBeam.Ring width=0.018 align=TransformZ");
            return lr;
        }

        internal static void LayRing(LineRenderer ring, Vector3 center, float radius, Color color)
        {
            if (ring == null)
            {
                return;
            }

            // The radius breathes by ±2.5%; for example, a radius of 2 swings between 1.95 and
            // 2.05.
            float breathe = radius * (1f + (0.025f * Mathf.Sin(Time.time * 2.2f)));
            color.a = Mathf.Min(color.a, 0.55f);
            ring.startColor = ring.endColor = color;
            int n = ring.positionCount;
            // The ring is lifted 0.06 m, which helps keep it from sinking into flat ground.
            Vector3 p = center + (Vector3.up * 0.06f);
            for (int i = 0; i < n; i++)
            {
                // The angles run from 0 up to just below 2π. The loop flag closes the circle, so
                // no duplicate end point is needed.
                float a = ((i / (float)n) * Mathf.PI) * 2f;
                ring.SetPosition(i, p + new Vector3(Mathf.Cos(a) * breathe, 0f, Mathf.Sin(a) * breathe));
            }

            if (ring.transform != null)
            {
                ring.transform.rotation = MagiaSurfaceRing.RingFlat(Vector3.up); // flat on the ground
            }
        }

        // A two-layer beam (core + veil) with a ball at the tip and a spark
        // travelling along it; created once and reused.
        internal sealed class Ribbon
        {
            /// <summary>
            /// Both lines use 18 points, which sets the smoothness of the wave.
            /// </summary>
            private const int Points = 18;

            private LineRenderer _core;
            private LineRenderer _veil;
            private Transform _tip;
            private Transform _mote;
            private MeshRenderer _tipMr;
            private MeshRenderer _moteMr;

            /// <summary>
            /// Must be called each frame while the ribbon is visible. It rebuilds any missing
            /// parts, re-enables everything that Hide turned off, and recomputes every point from
            /// Time.time.
            /// </summary>
            internal void Draw(string name, Vector3 a, Vector3 b, RibbonLook look)
            {
                Ensure(name, look);
                _core.enabled = true;
                _veil.enabled = true;
                _tip.gameObject.SetActive(true);
                _mote.gameObject.SetActive(true);

                Vector3 axis = b - a;
                // Builds a frame around the beam: fwd along it, perp horizontal across it, and
                // side perpendicular to both. This gives the vine mode a second axis to twist in.
                Vector3 fwd = axis.sqrMagnitude > 0.01f ? axis.normalized : Vector3.forward;
                Vector3 perp = Vector3.Cross(fwd, Vector3.up);
                if (perp.sqrMagnitude < 0.01f)
                {
                    perp = Vector3.right;
                }

                perp.Normalize();
                Vector3 side = Vector3.Cross(perp, fwd);
                float time = Time.time;
                for (int i = 0; i < Points; i++)
                {
                    float t = i / (Points - 1f);
                    Vector3 p = Vector3.Lerp(a, b, t);
                    // The main wave uses look.Freq radians along the beam and scrolls at
                    // look.Speed. Vine mode adds a slower wave moving the other way at 0.85 of the
                    // amplitude, plus a 0.35-amplitude sway on the side axis.
                    float wave = Mathf.Sin((t * look.Freq) - (time * look.Speed)) * look.Amp;
                    if (look.Vine)
                    {
                        wave += Mathf.Sin((t * look.Freq * 0.42f) + (time * look.Speed * 0.7f)) * look.Amp * 0.85f;
                    }

                    p += perp * wave;
                    if (look.Vine)
                    {
                        p += side * (Mathf.Sin((t * 3.1f) + (time * 1.4f)) * look.Amp * 0.35f);
                    }

                    _core.SetPosition(i, p);
                    // Both layers share the same points; only their widths and colours differ.
                    _veil.SetPosition(i, p);
                }

                _core.startColor = new Color(look.Core.r, look.Core.g, look.Core.b, 0.45f);
                _core.endColor = look.Core;
                // The veil's start alpha is a quarter of its own end alpha, so it fades in towards
                // the tip.
                _veil.startColor = new Color(look.Veil.r, look.Veil.g, look.Veil.b, look.Veil.a * 0.25f);
                _veil.endColor = look.Veil;

                // The widths pulse ±8%, slower in vine mode (3 against 7 rad/s).
                float pulse = 1f + (0.08f * Mathf.Sin(time * (look.Vine ? 3f : 7f)));
                _core.widthMultiplier = look.CoreWidth * pulse;
                _veil.widthMultiplier = look.VeilWidth * pulse;

                _tip.position = b;
                _tip.localScale = Vector3.one * look.TipScale * (1f + (0.12f * Mathf.Sin(time * 8f)));
                // The spark loops from a to b and then restarts, once every 1/0.35 ≈ 2.9 s in vine
                // mode and 1/0.85 ≈ 1.2 s otherwise.
                float along = Mathf.Repeat(time * (look.Vine ? 0.35f : 0.85f), 1f);
                _mote.position = Vector3.Lerp(a, b, along);
                _mote.localScale = Vector3.one * (look.TipScale * 0.55f);

                if (_tipMr != null && _tipMr.sharedMaterial != null)
                {
                    // Each ball has its own material from MakeBall, so recolouring it here affects
                    // only that ball.
                    _tipMr.sharedMaterial.color = look.Core;
                }

                if (_moteMr != null && _moteMr.sharedMaterial != null)
                {
                    _moteMr.sharedMaterial.color = look.Veil;
                }
            }

            /// <summary>
            /// Only disables the parts; they stay alive for reuse by the next Draw.
            /// </summary>
            internal void Hide()
            {
                if (_core != null)
                {
                    _core.enabled = false;
                }

                if (_veil != null)
                {
                    _veil.enabled = false;
                }

                if (_tip != null)
                {
                    _tip.gameObject.SetActive(false);
                }

                if (_mote != null)
                {
                    _mote.gameObject.SetActive(false);
                }
            }

            /// <summary>
            /// Destroys the GameObjects behind each renderer. The tip and spark transforms belong
            /// to the ball renderers' objects, so they go too, and each MagiaOwnedMaterial frees
            /// its material.
            /// </summary>
            internal void Dispose()
            {
                DisposePart(_core);
                DisposePart(_veil);
                DisposePart(_tipMr);
                DisposePart(_moteMr);
                _core = null;
                _veil = null;
                _tip = null;
                _mote = null;
                _tipMr = null;
                _moteMr = null;
            }

            private static void DisposePart(Renderer part)
            {
                if (part == null)
                {
                    return;
                }

                UnityEngine.Object.Destroy(part.gameObject);
            }

            private void Ensure(string name, RibbonLook look)
            {
                // Unity's null check also reports destroyed objects, so parts destroyed from
                // outside count as missing.
                if (_core != null && _veil != null && _tip != null && _mote != null)
                {
                    return;
                }

                // In a partial state, the surviving parts are destroyed before rebuilding so no
                // orphan objects remain.
                if (_core != null || _veil != null || _tipMr != null || _moteMr != null)
                {
                    Dispose();
                }

                _core = MakeLine(name + "Rdzen", Points, look.Core);
                _veil = MakeLine(name + "Welon", Points, look.Veil);
                _tip = MakeBall(name + "Czubek", look.Core, out _tipMr);
                _mote = MakeBall(name + "Iskra", look.Veil, out _moteMr);
            }

            private static LineRenderer MakeLine(string name, int count, Color color)
            {
                GameObject go = new GameObject(name);
                LineRenderer lr = go.AddComponent<LineRenderer>();
                lr.positionCount = count;
                lr.useWorldSpace = true;
                // Four cap vertices round the line ends.
                lr.numCapVertices = 4;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                lr.startColor = lr.endColor = color;
                Shader sh = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
                if (sh != null)
                {
                    Material m = new Material(sh);
                    if (m.HasProperty("_MainTex"))
                    {
                        m.mainTexture = Texture2D.whiteTexture;
                    }

                    m.color = color;
                    lr.sharedMaterial = m;
                    go.AddComponent<MagiaOwnedMaterial>().Mat = m;
                }

                return lr;
            }

            /// <summary>
            /// Returns the transform and hands back the renderer through mr, so the ribbon can
            /// recolour the material each frame.
            /// </summary>
            private static Transform MakeBall(string name, Color color, out MeshRenderer mr)
            {
                GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                go.name = name;
                Collider col = go.GetComponent<Collider>();
                if (col != null)
                {
                    col.enabled = false;
                    UnityEngine.Object.Destroy(col);
                }

                mr = go.GetComponent<MeshRenderer>();
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                Shader sh = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
                if (sh != null)
                {
                    Material m = new Material(sh);
                    m.color = color;
                    mr.sharedMaterial = m;
                    go.AddComponent<MagiaOwnedMaterial>().Mat = m;
                }

                return go.transform;
            }
        }

        /// <summary>
        /// Amp is the wave offset in metres, Freq is radians of wave along the beam, Speed is
        /// radians per second, and the widths and TipScale are world units. Vine switches on the
        /// layered, twisting motion.
        /// </summary>
        internal struct RibbonLook
        {
            internal Color Core;
            internal Color Veil;
            internal float Amp;
            internal float Freq;
            internal float Speed;
            internal float CoreWidth;
            internal float VeilWidth;
            internal float TipScale;
            internal bool Vine;
        }
    }

    // Owns a Material created at runtime and destroys it together with its
    // GameObject, so the material does not leak.
    internal sealed class MagiaOwnedMaterial : MonoBehaviour
    {
        internal Material Mat;

        /// <summary>
        /// Runs when the owning GameObject is destroyed, which releases the runtime material along
        /// with it.
        /// </summary>
        private void OnDestroy()
        {
            if (Mat != null)
            {
                UnityEngine.Object.Destroy(Mat);
            }

            Mat = null;
        }
    }

    // ---- BERKANO: BEAST COST ----------------------------------------------
    internal static class MagiaBerkanoBeastRules
    {
        /// <summary>
        /// The amount returned by CapPerPulse; callers use it as the most that one pulse may take.
        /// </summary>
        internal const float BeastCapPerPulse = 0.5f;

        internal static float CapPerPulse()
        {
            return BeastCapPerPulse;
        }

        /// <summary>
        /// Returns the fraction of fullCost that the amount left can cover, clamped to 0..1. For
        /// example, left 0.5 and full 10 give 0.05, so the scaled cost is 0.5. A cost of 0.0001 or
        /// less is always paid in full, and a negative left gives 0.
        /// </summary>
        internal static float BeastScale(float left, float fullCost)
        {
            if (fullCost <= 0.0001f)
            {
                return 1f;
            }

            return Mathf.Clamp01(left / fullCost);
        }

        /// <summary>
        /// Subtracts a non-negative bonus and floors the result at zero. For example, missing 3
        /// with bonus 1 gives 2, and a bonus of -2 is treated as 0, giving 3.
        /// </summary>
        internal static float BillMissing(float missing, float circleBonus)
        {
            return Mathf.Max(0f, missing - Mathf.Max(0f, circleBonus));
        }

        // Self test
        internal static bool SelfTest(out string d)
        {
            d = "";
            const float fullCost = 10f;
            float scale = BeastScale(0.5f, fullCost);
            // With a full cost of 10 and 0.5 left, the scaled cost must come out at exactly 0.5.
            if (Math.Abs((fullCost * scale) - 0.5f) > 0.0001f)
            {
                d = "stwór ponad limit";
                return false;
            }

            // A cost of 0.2 is below the 0.5 left, so the ratio 2.5 clamps to 1 and the cost is
            // paid whole.
            if (BeastScale(0.5f, 0.2f) != 1f)
            {
                d = "mały koszt w całości";
                return false;
            }

            // Nothing left must scale the cost to zero.
            if (BeastScale(0f, 1f) != 0f)
            {
                d = "limit wyczerpany";
                return false;
            }

            return true;
        }
    }
}

/*
 * Picks, at most once per frame, the active rune circle whose glyph lies nearest the screen
 * centre, and tracks the best aim score among other aimable objects so they can block the circle
 * pick or take right-click input. EnsurePick is keyed to Time.frameCount and does the work: it
 * resets the shared static pick state, scans priority objects through PointAimScore and
 * ClaimObjectAim, stops early if the player hovers a pickup, then scores each active circle with
 * TryGlyphScreenScore and keeps the lowest. TryGetAimedCircle, IsAimedAt, AimScore, PeekAimed and
 * RmbBelongsToAimedObject all read that cached state, so repeated calls in one frame reuse a
 * single scan. LockHover and UnlockHover hold a separate pour-highlight lock that does not depend
 * on the per-frame pick.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Wybór koła pod celownikiem: ekranowa odleglosc litery kola od srodka ekranu. Nigdy odleglosc od
    /// srodka kola jako pierwszy klucz — inaczej dalsze koła "wysysają" trafienia do siebie.
    /// </summary>
    public static class CircleAimHover
    {
        /// <summary>Stozek celowania w litere kola z daleka (stopnie).</summary>
        public const float GlyphConeDegFar = 12f;

        /// <summary>Stozek celowania w litere kola z bliska (stopnie), nieco szerszy.</summary>
        public const float GlyphConeDegNear = 22f;

        /// <summary>
        /// Has two uses: it is the height above the circle's Pos.y taken as the glyph point when a
        /// slot has no GlyphY, and it is a widening multiplier in PointAimScore's tolerance and its
        /// near-hit test.
        /// </summary>
        public const float GlyphLift = 1.15f;
        /// <summary>
        /// Half size of the glyph in metres, used by TryGlyphScreenScore; diagonal samples sit 0.18
        /// * sqrt(2) ≈ 0.25 m from the centre.
        /// </summary>
        public const float GlyphHalfExtent = 0.18f;
        /// <summary>
        /// Circle pick range in EnsurePick; with the half extent added twice, a glyph still counts
        /// up to 14 + 0.36 = 14.36 m away.
        /// </summary>
        public const float DefaultMaxDist = 14f;

        public const float NearWorldTol = 0.65f;

        /// <summary>
        /// Lowest object score claimed in the current frame, where lower is better; the first
        /// EnsureObjectFrame call of a new frame resets it to infinity, and callers treat values
        /// below 1.35 as "object under crosshair".
        /// </summary>
        public static float BestObjectAimScore { get; private set; } = float.PositiveInfinity;
        /// <summary>
        /// Frame number that BestObjectAimScore belongs to; the initial -1 forces a reset on first
        /// use.
        /// </summary>
        private static int s_objectFrame = -1;

        /// <summary>
        /// Cached layer mask; 0 means it has not been built yet.
        /// </summary>
        private static int s_mask;
        /// <summary>
        /// s_pickId through s_pickOk cache the circle pick for frame s_frame; the id, kind and
        /// position mean something only while s_pickOk is true.
        /// </summary>
        private static int s_pickId;
        private static RuneCircleCore.CircleKind s_pickKind;
        private static Vector3 s_pickPos;
        private static bool s_pickOk;
        /// <summary>
        /// Set only when no circle was picked and an object scored below 1.35; it makes IsAimedAt
        /// and AimScore report no aim.
        /// </summary>
        private static bool s_objectBlocks;
        /// <summary>
        /// Makes the first successful pick log once for the lifetime of the process.
        /// </summary>
        private static bool s_loggedAim;

        /// <summary>
        /// Layers whose colliders can hide a target from PointAimScore's raycast; LayerMask.GetMask
        /// runs on the first call only.
        /// </summary>
        private static int AimMask()
        {
            if (s_mask == 0)
            {
                s_mask = LayerMask.GetMask(
                    "Default",
                    "static_solid",
                    "Default_small",
                    "piece",
                    "piece_nonsolid",
                    "terrain",
                    "vehicle");
            }
            return s_mask;
        }

        private static Transform Cam()
        {
            // Prefers the game camera's transform, falls back to Camera.main, and yields null when
            // neither exists, which callers treat as "cannot aim".
            return GameCamera.instance != null ? GameCamera.instance.transform : (Camera.main != null ? Camera.main.transform : null);
        }

        private static Camera CamComponent()
        {
            // The Camera component is needed for pixel size and WorldToScreenPoint; an exception
            // while reading it is logged and Camera.main is used instead.
            try
            {
                if (GameCamera.instance != null)
                {
                    Camera c = GameCamera.instance.GetComponent<Camera>();
                    if (c != null)
                    {
                        return c;
                    }
                }
            }
            catch (Exception ex)
            {
                MagiaLog.Site("CircleAimHover.CamComponent#1", ex);
            }
            return Camera.main;
        }

        /// <summary>
        /// Circle id whose pour highlight is held by LockHover; 0 means nothing is locked.
        /// </summary>
        private static int s_lockId;
        private static RuneCircleCore.CircleKind s_lockKind;

        /// <summary>
        /// Records the lock and turns on the pour highlight for that circle; the lock persists
        /// across frames until an Unlock call clears it.
        /// </summary>
        public static void LockHover(RuneCircleCore.CircleKind kind, int instanceId)
        {
            s_lockId = instanceId;
            s_lockKind = kind;
            RuneCircleCore.SetPourHighlight(kind, instanceId);
        }

        /// <summary>
        /// An argument of 0 unlocks unconditionally; a non-zero id unlocks only if it matches the
        /// lock. Example: with circle 7 locked, UnlockHover(5) does nothing, while UnlockHover(7)
        /// or UnlockHover(0) clears the lock and calls ClearPourHighlight(7).
        /// </summary>
        public static void UnlockHover(int instanceId = 0)
        {
            if (instanceId != 0 && s_lockId != 0 && s_lockId != instanceId)
            {
                return;
            }
            // The old id is kept so the highlight is cleared on that circle; when nothing was
            // locked, no clear call is made.
            int prev = s_lockId;
            s_lockId = 0;
            if (prev != 0)
            {
                RuneCircleCore.ClearPourHighlight(prev);
            }
        }

        /// <summary>
        /// Clears the lock only when the locked circle is of the given kind, so one circle type
        /// cannot drop another type's pour highlight.
        /// </summary>
        public static void UnlockHoverIfKind(RuneCircleCore.CircleKind kind)
        {
            if (s_lockId == 0 || s_lockKind != kind)
            {
                return;
            }
            int prev = s_lockId;
            s_lockId = 0;
            RuneCircleCore.ClearPourHighlight(prev);
        }

        /// <summary>
        /// Returns the angle in degrees between the camera's forward direction and the direction to
        /// the point. It uses 999 as a "not aimable" sentinel when there is no camera, and returns
        /// 0 when the point is within 5 cm, because the direction there is meaningless.
        /// </summary>
        public static float GlyphAngularDeg(Vector3 worldPoint)
        {
            Transform cam = Cam();
            if (cam == null)
            {
                return 999f;
            }
            Vector3 to = worldPoint - cam.position;
            float dist = to.magnitude;
            if (dist < 0.05f)
            {
                return 0f;
            }
            float ang = Vector3.Angle(cam.forward, to);
            // Punkt za plecami przy bliskim zasiegu: odrzut calkowity.
            if (dist < 1.2f && ang > 90f)
            {
                return 999f;
            }
            // Beyond 1.2 m a point behind the camera is not rejected here; it simply returns its
            // angle, which is above 90.
            return ang;
        }

        /// <summary>
        /// Wynik ekranowy litery: najmniejsza odleglosc w pikselach probek litery od srodka ekranu plus
        /// kat celownika do litery * 2,5. False, gdy litera jest poza zasiegiem, za plecami albo dalej od
        /// srodka ekranu niz prog pikseli.
        /// </summary>
        public static bool TryGlyphScreenScore(
            Vector3 glyphCenter,
            float halfExtent,
            float maxDist,
            out float pxDist,
            out float worldDist)
        {
            // Both outputs start at infinity, so every false return leaves them unusable, except
            // worldDist once the distance has been measured.
            pxDist = float.PositiveInfinity;
            worldDist = float.PositiveInfinity;
            // Scoring and worldDist both use the position returned by
            // MagiaSurfaceCircle.GlyphRemap, not the raw glyph centre.
            glyphCenter = MagiaSurfaceCircle.GlyphRemap(glyphCenter);
            Transform cam = Cam();
            Camera cam2 = CamComponent();
            if (cam == null || cam2 == null)
            {
                return false;
            }
            Vector3 camPos = cam.position;
            Vector3 camFwd = cam.forward;
            Vector3 toG = glyphCenter - camPos;
            float dist = toG.magnitude;
            worldDist = dist;
            // Range test padded by the glyph's full width; for example, 14 + 2 * 0.18 = 14.36 m.
            if (dist > maxDist + halfExtent * 2f)
            {
                return false;
            }
            // toG is not normalised, so -0.2 means "slightly behind" scaled by distance; within
            // 1.5 m the glyph goes on to per-sample tests, where samples behind the camera are
            // dropped one by one.
            if (Vector3.Dot(camFwd, toG) < -0.2f && dist > 1.5f)
            {
                return false;
            }

            float bestPx = float.PositiveInfinity;
            Vector3[] samples;
            // Nine world-space samples: the centre plus eight offsets in the world X/Y plane. They
            // fill a shared static buffer that each call overwrites, so no array is allocated per
            // call.
            for (int i = 0; i < GlyphSampleDirs.Length; i++)
            {
                s_glyphSamples[i] = glyphCenter + GlyphSampleDirs[i] * halfExtent;
            }
            samples = s_glyphSamples;
            Vector2 center = new Vector2(cam2.pixelWidth * 0.5f, cam2.pixelHeight * 0.5f);
            // The hit radius is 2.2% of the larger screen side; at 1920x1080 that is 42.24 px.
            float hitBase = Mathf.Max(cam2.pixelHeight, cam2.pixelWidth) * 0.022f;
            for (int si = 0; si < samples.Length; si++)
            {
                Vector3 s = cam2.WorldToScreenPoint(samples[si]);
                // A z below 0.05 means the sample is behind or at the camera, where screen
                // coordinates are not meaningful.
                if (s.z < 0.05f)
                {
                    continue;
                }
                float dPx = Vector2.Distance(new Vector2(s.x, s.y), center);
                if (dPx < bestPx)
                {
                    bestPx = dPx;
                }
            }

            // Every sample was behind the camera.
            if (float.IsInfinity(bestPx))
            {
                return false;
            }
            float ang = GlyphAngularDeg(glyphCenter);
            // Only the pixel distance decides whether the glyph is hit; the angle merely adds to
            // the score.
            if (bestPx > hitBase)
            {
                return false;
            }
            // Example: the nearest sample is 10 px from centre and the glyph is 1.5° off axis,
            // giving 10 + 1.5 * 2.5 = 13.75. EnsurePick keeps the circle with the smallest value.
            pxDist = bestPx + ang * 2.5f;
            return true;
        }

        /// <summary>
        /// Punkt / sfera obiektu — wynik to odchylenie punktu od osi wzroku (m) plus drobna kara za odleglosc.
        /// +Infinity: poza zasiegiem, za plecami, poza tolerancja albo zasloniety.
        /// </summary>
        public static float PointAimScore(Vector3 point, float aimRadius, float maxDist = 40f)
        {
            // A radius under 5 cm is rejected outright.
            Transform cam = Cam();
            if (cam == null || aimRadius < 0.05f)
            {
                return float.PositiveInfinity;
            }
            point = MagiaSurfaceCircle.GlyphRemap(point);
            Vector3 origin = cam.position;
            Vector3 fwd = cam.forward;
            // Range is never below 4 m, even when a smaller maxDist is passed.
            float range = Mathf.Max(4f, maxDist);

            Vector3 toPt = point - origin;
            float dist = toPt.magnitude;
            if (dist > range + aimRadius)
            {
                return float.PositiveInfinity;
            }
            float along = Vector3.Dot(toPt, fwd);
            // How far behind the camera plane the point may be: 1.25 m at distance 0, shrinking to
            // 0.05 m at 3.5 m or more. Example: at 1.75 m the limit is 0.65 m.
            float minAlong = Mathf.Lerp(1.25f, 0.05f, Mathf.Clamp01(dist / 3.5f));
            if (along < -minAlong)
            {
                return float.PositiveInfinity;
            }
            // Points behind the camera are measured from a spot 2 cm ahead, and tAlong never
            // exceeds the range.
            float tAlong = Mathf.Clamp(along, 0.02f, range);
            Vector3 onRay = origin + fwd * tAlong;
            float offAxis = Vector3.Distance(onRay, point);

            // Tolerancja odchylenia od osi: z bliska nieco szersza niz promien celu, z daleka rowna promieniowi.
            float approx = Mathf.Max(
                aimRadius,
                Mathf.Lerp(
                    aimRadius * GlyphLift,
                    aimRadius * 0.85f,
                    Mathf.Clamp01(dist / 4f)));
            // Example with aimRadius 0.95: at 0 m the tolerance is max(0.95, 1.0925) = 1.0925;
            // from 4 m on it is max(0.95, 0.8075) = 0.95.
            if (offAxis > approx)
            {
                return float.PositiveInfinity;
            }

            // Przeszkoda na linii wzroku przed punktem (np. ściana między graczem a obiektem): blokuje,
            // chyba że z bliska patrzysz niemal prosto w punkt. Trafienie tuż przy punkcie liczy się jako cel.
            bool near = dist < 2.6f;
            // The ray follows the view axis, not the line to the point, so the hit is whatever the
            // crosshair rests on.
            if (Physics.Raycast(origin, fwd, out RaycastHit hit, range, AimMask(), QueryTriggerInteraction.Ignore))
            {
                float dt = Vector3.Distance(hit.point, point);
                // A hit this close to the point counts as hitting the target itself; the score
                // uses the hit's distance from the point, scaled by 0.85, plus the usual range
                // penalty.
                if (dt <= approx * GlyphLift)
                {
                    return dt * 0.85f + tAlong * 0.02f;
                }
                float tol = near ? Mathf.Max(0.12f, approx * 0.25f) : 0.35f;
                // Blocks only when the hit lies clearly before the target. Example far away:
                // tAlong 10, approx 0.95, tol 0.35 blocks when hit.distance < 8.7.
                if (hit.distance + tol < tAlong - approx)
                {
                    // Close up, a nearly centred look passes through the obstruction.
                    if (near && offAxis <= aimRadius * 1.05f)
                    {
                        return offAxis + tAlong * 0.02f;
                    }
                    return float.PositiveInfinity;
                }
            }

            // Unobstructed score: metres off the axis plus 0.02 per metre of range. Example: 0.3 m
            // off at 10 m gives 0.5.
            return offAxis + tAlong * 0.02f;
        }

        /// <summary>
        /// Frame of the cached circle pick; -1 forces the first EnsurePick to compute.
        /// </summary>
        private static int s_frame = -1;
        private static float s_pickAimScore = float.PositiveInfinity;

        /// <summary>
        /// Glyph offsets: the centre, four axis directions and four diagonals in the X/Y plane,
        /// later scaled by the half extent.
        /// </summary>
        private static readonly Vector3[] GlyphSampleDirs =
        {
            Vector3.zero,
            new Vector3(1f, 0f, 0f), new Vector3(-1f, 0f, 0f),
            new Vector3(0f, 1f, 0f), new Vector3(0f, -1f, 0f),
            new Vector3(1f, 1f, 0f), new Vector3(-1f, 1f, 0f),
            new Vector3(1f, -1f, 0f), new Vector3(-1f, -1f, 0f)
        };
        /// <summary>
        /// Reused buffer for the scaled glyph samples, sized to match GlyphSampleDirs.
        /// </summary>
        private static readonly Vector3[] s_glyphSamples = new Vector3[9];
        /// <summary>
        /// Orb offsets: the centre and six axis directions in 3D, later scaled by the effective
        /// radius.
        /// </summary>
        private static readonly Vector3[] OrbSampleDirs =
        {
            Vector3.zero,
            new Vector3(1f, 0f, 0f), new Vector3(-1f, 0f, 0f),
            new Vector3(0f, 1f, 0f), new Vector3(0f, -1f, 0f),
            new Vector3(0f, 0f, 1f), new Vector3(0f, 0f, -1f)
        };
        /// <summary>
        /// Reused buffer for the scaled orb samples, sized to match OrbSampleDirs.
        /// </summary>
        private static readonly Vector3[] s_orbSamples = new Vector3[7];

        /// <summary>True, gdy krąg wybrany w tej klatce leży (w poziomie do 0,35 m) w podanym środku
        /// i żaden obiekt nie blokuje wyboru.</summary>
        public static bool IsAimedAt(Vector3 center, float radius, float maxDist = 40f)
        {
            EnsurePick();
            if (s_objectBlocks || !s_pickOk)
                return false;
            // Only x and z are compared, so height does not matter; the threshold is 0.35 m,
            // compared squared (0.1225).
            float dx = s_pickPos.x - center.x, dz = s_pickPos.z - center.z;
            return dx * dx + dz * dz < 0.35f * 0.35f;
        }

        /// <summary>Jak <see cref="IsAimedAt"/>, tylko zwraca kąt (stopnie) patrzenia na literę tego kręgu.
        /// +Infinity: patrzysz nie na ten krąg.</summary>
        public static float AimScore(Vector3 center, float radius, float glyphHeight = 1.6f, float maxDist = 40f)
        {
            EnsurePick();
            if (s_objectBlocks || !s_pickOk)
                return float.PositiveInfinity;
            float dx = s_pickPos.x - center.x, dz = s_pickPos.z - center.z;
            if (dx * dx + dz * dz >= 0.35f * 0.35f)
                return float.PositiveInfinity;
            // The glyph is taken at least 0.5 m above the centre; GlyphAngularDeg can still return
            // its 999 sentinel here.
            return GlyphAngularDeg(center + Vector3.up * Mathf.Max(0.5f, glyphHeight));
        }

        private static void EnsureObjectFrame()
        {
            // A lazy per-frame reset: whichever object call comes first in a frame clears the
            // previous frame's best score.
            int f = Time.frameCount;
            if (f != s_objectFrame)
            {
                s_objectFrame = f;
                BestObjectAimScore = float.PositiveInfinity;
            }
        }

        /// <summary>Zgłasza wynik celowania w obiekt w tej klatce; zapamiętywany jest najmniejszy.</summary>
        public static void ClaimObjectAim(float score)
        {
            // Nieskończony lub ujemny wynik: odrzuć.
            if (float.IsInfinity(score) || score < 0f)
                return;
            // The reset must happen before comparing, or a stale lower score from an earlier frame
            // would win.
            EnsureObjectFrame();
            if (score < BestObjectAimScore)
                BestObjectAimScore = score;
        }

        /// <summary>Orb: pod celownikiem po próbkach sfery na ekranie (nie odległość metrowa). Wynik: odległość w pikselach
        /// od środka ekranu do najbliższej próbki sfery (im mniejszy, tym lepszy).</summary>
        public static bool TryOrbUnderCrosshair(Vector3 orbCenter, float orbRadius, float maxDist, out float score, out float worldDist)
        {
            score = float.PositiveInfinity;
            worldDist = float.PositiveInfinity;
            Transform cam = Cam();
            Camera cam2 = CamComponent();
            if (cam == null || cam2 == null)
            {
                return false;
            }
            Vector3 camPos = cam.position;
            Vector3 to = orbCenter - camPos;
            worldDist = to.magnitude;
            // Tiny orbs are treated as having at least a 0.14 m radius.
            float eff = Mathf.Max(0.14f, orbRadius);
            if (worldDist > maxDist + eff)
            {
                return false;
            }
            // The behind-camera test scales with radius. Example: radius 0.2 rejects when the dot
            // is below -0.3 and the orb is more than 0.5 m away.
            if (Vector3.Dot(cam.forward, to) < -eff * 1.5f && worldDist > eff * 2.5f)
            {
                return false;
            }
            Vector2 center = new Vector2(cam2.pixelWidth * 0.5f, cam2.pixelHeight * 0.5f);
            // Threshold is 2.8% of the larger screen side; at 1920 px that is 53.76 px, a bit
            // looser than the glyph's 2.2%.
            float thresh = Mathf.Max(cam2.pixelHeight, cam2.pixelWidth) * 0.028f;
            for (int i = 0; i < OrbSampleDirs.Length; i++)
            {
                // Samples are offset along world axes by the effective radius, so they cover the
                // sphere's extent in every direction.
                s_orbSamples[i] = orbCenter + OrbSampleDirs[i] * eff;
            }
            Vector3[] samples = s_orbSamples;
            float best = float.PositiveInfinity;
            for (int si = 0; si < samples.Length; si++)
            {
            Vector3 s = cam2.WorldToScreenPoint(samples[si]);
            if (s.z < 0.05f)
            {
                // Within 2.2 m, a sample behind the camera is not dropped. Its sideways offset is
                // projected onto the view plane and placed 0.35 m ahead, so an orb around or
                // beside the camera can still be selected.
                if (worldDist > 2.2f)
                {
                    continue;
                }
                Vector3 synth = camPos + cam.forward * 0.35f
                    + Vector3.ProjectOnPlane(samples[si] - camPos, cam.forward);
                s = cam2.WorldToScreenPoint(synth);
                if (s.z < 0.02f)
                {
                    continue;
                }
            }
            float d = Vector2.Distance(new Vector2(s.x, s.y), center);
                if (d < best)
                {
                    best = d;
                }
            }
            // The score is the pixel distance alone, with no angle or range term.
            if (float.IsInfinity(best) || best > thresh)
            {
                return false;
            }
            score = best;
            return true;
        }

        /// <summary>Zgłasza w tej klatce wyniki celowania w obiekty priorytetowe (światła run, chowańce, tancerzy),
        /// niezależnie od kolejności, w jakiej obiekty same się zgłaszają.</summary>
        public static void ScanPriorityObjects(float maxDist = 40f)
        {
            // Each object group has its own try block, so an exception in one group does not skip
            // the others.
            EnsureObjectFrame();
            try
            {
                var lamps = RuneOfLight.RuneLight.s_all;
                if (lamps != null)
                {
                    for (int i = 0; i < lamps.Count; i++)
                    {
                        var lamp = lamps[i];
                        if (lamp == null || !lamp.IsActive || lamp.IsDispelling)
                            continue;
                        // Lights are aimed at their Center with a 0.95 m radius.
                        float a = PointAimScore(lamp.Center, 0.95f, maxDist);
                        if (!float.IsInfinity(a))
                            ClaimObjectAim(a);
                    }
                }
            }
            catch (Exception ex)
            {
                MagiaLog.Site("CircleAimHover.ScanPriorityObjects#1", ex);
            }

            try
            {
                foreach (var algiz in RuneOfAlgiz.AlgizFamiliar.All)
                {
                    // The second check goes through Unity's overloaded equality, catching
                    // components that are destroyed but not yet null references.
                    if (algiz == null || (UnityEngine.Object)algiz == null)
                        continue;
                    // Familiars are aimed 0.6 m above their origin, dancers 0.9 m, both with a
                    // 0.85 m radius.
                    float a = PointAimScore(algiz.transform.position + Vector3.up * 0.6f, 0.85f, maxDist);
                    if (!float.IsInfinity(a))
                        ClaimObjectAim(a);
                }
            }
            catch (Exception ex)
            {
                MagiaLog.Site("CircleAimHover.ScanPriorityObjects#2", ex);
            }

            try
            {
                foreach (var dh in RuneOfDanceMacabre.DanceMinion.All)
                {
                    if (dh == null || (UnityEngine.Object)dh == null)
                        continue;
                    float a = PointAimScore(dh.transform.position + Vector3.up * 0.9f, 0.85f, maxDist);
                    if (!float.IsInfinity(a))
                        ClaimObjectAim(a);
                }
            }
            catch (Exception ex)
            {
                MagiaLog.Site("CircleAimHover.ScanPriorityObjects#3", ex);
            }
        }

        /// <summary>Odświeża wybór kręgu w tej klatce; obiekt nie wygrywa z wybranym kręgiem.</summary>
        public static bool ObjectBeatsAimedCircle()
        {
            // Called only to refresh this frame's pick; the result is always false.
            TryGetAimedCircle(out _, out _, out _);
            return false;
        }

        /// <summary>Licz wynik obiektu i zgłoś go w tej klatce.</summary>
        public static float ScoreAndClaimObject(Vector3 point, float aimRadius = 0.85f, float maxDist = 40f)
        {
            // Returns the raw score, including infinity, but claims only finite scores.
            float s = PointAimScore(point, aimRadius, maxDist);
            if (!float.IsInfinity(s))
                ClaimObjectAim(s);
            return s;
        }

        /// <summary>
        /// True when any active, non-dispelling light scores below 1.35, the same cut-off
        /// EnsurePick uses for objects; exceptions give false.
        /// </summary>
        public static bool AimingAtLight()
        {
            try
            {
                var lamps = RuneOfLight.RuneLight.s_all;
                if (lamps == null)
                    return false;
                for (int i = 0; i < lamps.Count; i++)
                {
                    var lamp = lamps[i];
                    if (lamp == null || !lamp.IsActive || lamp.IsDispelling)
                        continue;
                    if (PointAimScore(lamp.Center, 0.95f, 40f) < 1.35f)
                        return true;
                }
            }
            catch (Exception ex)
            {
                MagiaLog.Site("CircleAimHover.AimingAtLight", ex);
            }
            return false;
        }

        /// <summary>
        /// Akcja PRAWYM przyciskiem przypada celowanemu kręgowi, własnemu znakowi strefy lub obiektowi
        /// pod celownikiem — tylko gdy księga jest w ręce.
        /// </summary>
        public static bool RmbBelongsToAimedObject()
        {
            try
            {
                // Without the book in hand, right-click never goes to an aimed target.
                if (!MagiaBookAccess.InHandForInput(Player.m_localPlayer))
                    return false;
                // An aimed circle takes priority; after it come the sign checks in fixed order,
                // then objects.
                if (TryGetAimedCircle(out _, out _, out _))
                    return true;
                // Własne znaki stref (laguz, ingwaz, dagaz, gebo) i własne więzi/znaki (ehwaz, pertho) przejmują akcję.
                try
                {
                    // Each check has its own try block, so a failing zone does not stop the checks
                    // after it.
                    if (RuneOfLaguz.LaguzZone.AimingAtOwnSign())
                        return true;
                }
                catch (Exception zx)
                {
                    MagiaLog.Site("CircleAimHover.RmbBelongsToAimedObject#1", zx);
                }

                try
                {
                    if (RuneOfIngwaz.IngwazZone.AimingAtOwnSign())
                        return true;
                }
                catch (Exception zx)
                {
                    MagiaLog.Site("CircleAimHover.RmbBelongsToAimedObject#2", zx);
                }

                try
                {
                    if (RuneOfDagaz.DagazZone.AimingAtOwnSign())
                        return true;
                }
                catch (Exception zx)
                {
                    MagiaLog.Site("CircleAimHover.RmbBelongsToAimedObject#3", zx);
                }

                try
                {
                    if (RuneOfGebo.GeboZone.AimingAtOwnSign())
                        return true;
                }
                catch (Exception zx)
                {
                    MagiaLog.Site("CircleAimHover.RmbBelongsToAimedObject#4", zx);
                }

                try
                {
                    if (RuneOfEhwaz.EhwazBond.AimedOwn() != null)
                        return true;
                }
                catch (Exception zx)
                {
                    MagiaLog.Site("CircleAimHover.RmbBelongsToAimedObject#5", zx);
                }

                try
                {
                    if (RuneOfPertho.PerthoSign.AimedOwn() != null)
                        return true;
                }
                catch (Exception zx)
                {
                    MagiaLog.Site("CircleAimHover.RmbBelongsToAimedObject#6", zx);
                }

                // A second scan in the same frame only re-claims the same scores, and only the
                // minimum is kept, so repeats are harmless.
                ScanPriorityObjects();
                return !float.IsInfinity(BestObjectAimScore) && BestObjectAimScore < 1.35f;
            }
            catch (Exception ex)
            {
                MagiaLog.Site("CircleAimHover.L437", ex);
            }
            return false;
        }

        /// <summary>Obiekt wygrywa z kręgiem, gdy jego wynik jest nie gorszy od wyniku kręgu o więcej niż 0,15
        /// albo gdy krąg nie jest celowany.</summary>
        public static bool ObjectBeatsCircle(float circleAimScore)
        {
            // Example: an object score of 1.0 beats a circle at 0.9 (1.0 ≤ 1.05) but not a circle
            // at 0.8.
            EnsureObjectFrame();
            if (float.IsInfinity(BestObjectAimScore))
                return false;
            if (float.IsInfinity(circleAimScore))
                return true;
            return BestObjectAimScore <= circleAimScore + 0.15f;
        }

        public static bool TryGetAimedCircle(out RuneCircleCore.CircleKind kind, out int instanceId, out Vector3 pos)
        {
            // When this returns false, instanceId is 0 while kind and pos may still hold an
            // earlier pick's values.
            EnsurePick();
            kind = s_pickKind;
            instanceId = s_pickId;
            pos = s_pickPos;
            return s_pickOk;
        }

        internal static bool HasPickThisFrame()
        {
            // Unlike TryGetAimedCircle, this does not compute a pick; it is false until something
            // has run EnsurePick this frame.
            return Time.frameCount == s_frame && s_pickOk;
        }

        /// <summary>
        /// Also exposes the pick's screen score, which is infinity when nothing is picked.
        /// </summary>
        internal static void PeekAimed(out bool ok, out RuneCircleCore.CircleKind kind, out int instanceId, out float score)
        {
            if (Time.frameCount != s_frame)
            {
                EnsurePick();
            }
            ok = s_pickOk;
            kind = s_pickKind;
            instanceId = s_pickId;
            score = s_pickAimScore;
        }

        private static void EnsurePick()
        {
            int f = Time.frameCount;
            // Every query within a frame after the first returns here, reusing the cached pick.
            if (f == s_frame)
            {
                return;
            }
            s_frame = f;
            // Starts the frame with no pick, no block and an infinite score before scanning
            // anything.
            s_pickOk = false;
            s_pickId = 0;
            s_pickAimScore = float.PositiveInfinity;
            s_objectBlocks = false;
            // Obiekty priorytetowe liczone przed kręgami, żeby wybór widział je niezależnie od kolejności wywołań.
            ScanPriorityObjects(40f);

            // Przedmiot do podniesienia pod celownikiem ma pierwszeństwo przed kręgiem.
            if (HoverIsPickup(Player.m_localPlayer))
            {
                // Podświetlenia trwającego wlewania nie kasuj.
                if (RuneCircleCore.PourHighlightId == 0)
                {
                    // With a pickup hovered, the circle hover highlight is dropped and the pick
                    // stays empty.
                    RuneCircleCore.HoverHighlightId = 0;
                }
                return;
            }

            float bestScore = float.PositiveInfinity;
            int bestId = 0;
            // A placeholder that is read only once bestId becomes non-zero.
            RuneCircleCore.CircleKind bestKind = RuneCircleCore.CircleKind.Shelter;
            Vector3 bestPos = Vector3.zero;
            float maxDist = DefaultMaxDist;
            RuneCircleCore.ForEachActive(slot =>
            {
                // Punkt celowania = wysokość litery w TYM kręgu (GlyphY), a bez niej Pos.y + GlyphLift —
                // rozne kregi sa na roznych wysokosciach.
                float gy = slot.GlyphY > 0.05f ? slot.GlyphY : (slot.Pos.y + GlyphLift);
                // The circle's own x/z combined with its glyph height.
                Vector3 glyph = new Vector3(slot.Pos.x, gy, slot.Pos.z);
                if (!TryGlyphScreenScore(glyph, GlyphHalfExtent, maxDist,
                        out float pxDist, out _))
                {
                    return true;
                }
                // A strict comparison, so on a tie the circle reached first keeps the pick.
                if (pxDist >= bestScore)
                {
                    return true;
                }
                bestScore = pxDist;
                bestId = slot.Id;
                bestKind = slot.Kind;
                bestPos = slot.Pos;
                return true;
            });

            // A bestId of 0 means no circle passed TryGlyphScreenScore.
            if (bestId != 0)
            {
                s_pickOk = true;
                s_pickId = bestId;
                s_pickKind = bestKind;
                s_pickPos = bestPos;
                s_pickAimScore = bestScore;
                s_objectBlocks = false;
                // Marks the winning circle with the hover highlight; the object-block flag stays
                // false because a circle was found.
                RuneCircleCore.SetHoverHighlight(bestKind, bestId);
                // Logged on the first successful pick only.
                if (!s_loggedAim)
                {
                    s_loggedAim = true;
                    try
                    {
                        MagiaRunicznaPlugin.Log.LogInfo(
                            string.Format("CircleAim: pick {0} id={1} score={2:0.#} pos={3}",
                                bestKind, bestId, bestScore, bestPos));
                    }
                    catch (Exception ex)
                    {
                        MagiaLog.Site("CircleAimHover.EnsurePick#1", ex);
                    }
                }
                return;
            }

            // Brak kręgu: obiekt pod celownikiem blokuje wybór kręgu.
            if (!float.IsInfinity(BestObjectAimScore) && BestObjectAimScore < 1.35f)
            {
                // Both branches clear the hover highlight unless a pour highlight is active; this
                // branch also sets the block flag.
                s_objectBlocks = true;
                if (RuneCircleCore.PourHighlightId == 0)
                {
                    RuneCircleCore.HoverHighlightId = 0;
                }
            }
            else if (RuneCircleCore.PourHighlightId == 0)
            {
                RuneCircleCore.HoverHighlightId = 0;
            }
        }

        public static bool HoverIsPickup(Player p)
        {
            // Only the local player's hover counts; any other player gives false.
            if (p == null || p != Player.m_localPlayer)
            {
                return false;
            }

            try
            {
                GameObject go = p.GetHoverObject();
                if (go == null)
                {
                    return false;
                }
                // A hover counts as a pickup if an ItemDrop, Pickable or PickableItem sits
                // anywhere up the parent chain.
                bool pickup = go.GetComponentInParent<ItemDrop>() != null
                    || go.GetComponentInParent<Pickable>() != null
                    || go.GetComponentInParent<PickableItem>() != null;
                // Nasze obiekty (światło runy, słup, ołtarz, stół run) rozstrzyga HoverOwnsE osobno od zwykłych przedmiotów.
                bool ownHover = go.GetComponentInParent<RuneOfLight.RuneLight>() != null
                    || go.GetComponentInParent<MagiaPillarPiece>() != null
                    || go.GetComponentInParent<MagiaAltarPiece>() != null
                    || go.GetComponentInParent<MagiaRuneStationPiece>() != null;
                // The final call is left to MagiaCircleAimRules.HoverOwnsE; an exception is logged
                // and treated as "not a pickup".
                return MagiaCircleAimRules.HoverOwnsE(true, ownHover, pickup);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("CircleAimHover.HoverIsPickup", ex);
                return false;
            }
        }
    }
}

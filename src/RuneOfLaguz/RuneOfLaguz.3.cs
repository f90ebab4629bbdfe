/*
 * Pulls small, untamed, non-player creatures inside a powered LaguzZone toward nearby deep water,
 * makes building pieces covered by a zone count as roofed, and can swallow mouse-wheel input. Tick
 * scans each zone every 0.35 s, finds a deep-water point and records a Grab for each accepted
 * creature the local client owns, turning its MonsterAI off. The Character.UpdateMotion hook
 * replaces each motion step with a push from the pre-motion position; when that hook is missing,
 * LateMove pushes instead. LateMove also ends grabs whose zone is gone or unpowered and keeps
 * finished grabs until their rest time ends, so Tick leaves those creatures alone. All pull state
 * lives in the static s_grabs list shared by these paths.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RuneOfLaguz
{
    internal static class LaguzWheelBlock
    {
        /// <summary>
        /// When true, Postfix zeroes nonzero scroll results; it starts false.
        /// </summary>
        internal static bool Consume;

        /// <summary>
        /// Registers Postfix through MagiaScrollLatch.Filter only when ZInput.GetMouseScrollWheel
        /// resolves; any exception is logged as a warning instead of being thrown.
        /// </summary>
        internal static void TryApply(Harmony harmony)
        {
            try
            {
                var scroll = AccessTools.Method(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel));
                if (scroll == null) return;
                MagiaRuniczna.MagiaScrollLatch.Filter(harmony, "RuneOfLaguz.LaguzWheelBlock", Postfix);
            }
            catch (Exception ex)
            {
                RuneOfLaguzPlugin.Log?.LogWarning("Laguz kółko: " + ex.Message);
            }
        }

        /// <summary>
        /// While building, the scroll value passes through untouched; otherwise, with Consume set,
        /// any value above 0.0001 in magnitude becomes 0, so jitter such as 0.00005 is left as is.
        /// </summary>
        private static void Postfix(ref float __result)
        {
            if (MagiaRuniczna.MagiaBuildGuard.Building()) return;
            if (Consume && Mathf.Abs(__result) > 0.0001f) __result = 0f;
        }

        internal static int ReadNotch()
        {
            return MagiaRuniczna.MagiaScrollLatch.UnityNotch();
        }
    }

    internal static class LaguzWorld
    {
        /// <summary>
        /// The roof check is hooked first; if WearNTear.HaveRoof cannot be found, nothing is
        /// patched, not even the motion hook. MotionHooked is set only after UpdateMotion is
        /// patched, and that tells LateMove not to push creatures itself.
        /// </summary>
        internal static void TryApply(Harmony harmony)
        {
            try
            {
                var susActual = AccessTools.Method(typeof(WearNTear), "HaveRoof");
                if (susActual == null)
                {
                    RuneOfLaguzPlugin.Log?.LogWarning("Laguz: nie znaleziono sprawdzania dachu.");
                    return;
                }
                harmony.Patch(susActual, postfix: new HarmonyMethod(typeof(LaguzWorld), nameof(RoofPostfix)));
                var susBydlo = AccessTools.Method(typeof(Character), "UpdateMotion");
                if (susBydlo != null)
                {
                    harmony.Patch(susBydlo,
                        prefix: new HarmonyMethod(typeof(LaguzWorld), nameof(MotionPrefix)),
                        postfix: new HarmonyMethod(typeof(LaguzWorld), nameof(MotionPostfix)));
                    LaguzTide.MotionHooked = true;
                }
            }
            catch (Exception ex)
            {
                RuneOfLaguzPlugin.Log?.LogWarning("Laguz: dach niepodpięty: " + ex.Message);
            }
        }

        /// <summary>
        /// Records the position before the game moves the character; Harmony hands it to
        /// MotionPostfix through __state.
        /// </summary>
        private static void MotionPrefix(Character __instance, ref Vector3 __state)
        {
            __state = __instance != null ? __instance.transform.position : Vector3.zero;
        }

        /// <summary>
        /// Passes the pre-motion position along, so the pull starts from where the creature stood
        /// and not from where its own movement took it this step.
        /// </summary>
        private static void MotionPostfix(Character __instance, float dt, Vector3 __state)
        {
            LaguzTide.UndoShoreAndPush(__instance, dt, __state);
        }

        /// <summary>
        /// Only turns a false result into true: a piece inside a covering LaguzZone counts as
        /// roofed. True results and null instances are left alone, and an exception is logged
        /// without changing the result.
        /// </summary>
        private static void RoofPostfix(WearNTear __instance, ref bool __result)
        {
            if (__result || __instance == null) return;
            try
            {
                if (LaguzZone.Covers(__instance.transform.position))
                    __result = true;
            }
            catch (Exception nic) { MagiaRuniczna.MagiaLog.Site("RuneOfLaguz/LaguzWorld.RoofPostfix#1", nic); }
        }
    }

    internal static class LaguzTide
    {
        /// <summary>
        /// Per-creature pull record. Until ends the active pull, RestUntil ends the cooldown during
        /// which Tick skips the creature, and From with ExitAt limits how far from the zone centre
        /// the push keeps working.
        /// </summary>
        private sealed class Grab
        {
            public Character Who;
            public LaguzZone Source;
            public float Until;
            public float RestUntil;
            public Vector3 Deep;
            public Vector3 SeaDir;
            public Vector3 From;
            public float ExitAt;
            public float Far;
            public float NextAim;
            public MonsterAI Ai;
            /// <summary>
            /// True only while this code has the MonsterAI disabled, so ReleaseAi re-enables only
            /// an AI that HoldStill turned off.
            /// </summary>
            public bool AiOff;
        }

        private static readonly List<Grab> s_grabs = new List<Grab>();
        /// <summary>
        /// One follow target shared by all pulled creatures; each Lure call moves it to the deep
        /// point of the grab being pushed.
        /// </summary>
        private static GameObject s_lure;
        internal static bool MotionHooked;
        /// <summary>
        /// Fixed buffer for the overlap scan, which keeps at most 48 hits; the later pass over all
        /// characters picks up creatures beyond that.
        /// </summary>
        private static readonly Collider[] s_hits = new Collider[48];
        /// <summary>
        /// Frame of the last LateMove run, so repeated calls in the same frame do nothing.
        /// </summary>
        private static int s_movedFrame = -1;

        /// <summary>
        /// Drops every grab belonging to the given zone and re-enables its AI first; the loop runs
        /// backwards so RemoveAt does not skip entries.
        /// </summary>
        internal static void ReleaseSource(LaguzZone source)
        {
            for (int i = s_grabs.Count - 1; i >= 0; i--)
            {
                if (ReferenceEquals(s_grabs[i].Source, source))
                {
                    ReleaseAi(s_grabs[i]);
                    s_grabs.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Called per zone; it rescans at most every 0.35 s and only while the zone is powered. If
        /// no deep-water point is in reach, nothing is grabbed. Grabbed creatures past their rest
        /// time are re-aimed and handed to this zone.
        /// </summary>
        internal static void Tick(LaguzZone zone)
        {
            if (zone == null) return;
            if (Time.time < zone.TideScanAt) return;
            if (!zone.Powered) return;

            zone.TideScanAt = Time.time + 0.35f;
            Vector3 seaDir;
            if (!FindDeep(zone.transform.position, zone.Radius, out seaDir)) return;

            int mask = LayerMask.GetMask("character", "character_net", "character_ghost");
            // GetMask gives 0 when none of the layer names exist; in that case every layer is
            // scanned instead of none.
            if (mask == 0) mask = ~0;
            int n = Physics.OverlapSphereNonAlloc(zone.transform.position, zone.Radius + 0.5f, s_hits, mask,
                QueryTriggerInteraction.Collide);
            // Shared by both passes, so a creature already handled from the physics hits is not
            // handled again in the full character scan.
            var seen = new List<Character>();
            float rest = RuneOfLaguzPlugin.PullRestSeconds != null ? RuneOfLaguzPlugin.PullRestSeconds.Value : 6f;
            float speed = PullSpeed();
            // The push stops once a creature is farther than this horizontally from the zone
            // centre: the distance to the deep point plus 6 m.
            float exitAt = Flat(zone.transform.position, seaDir) + 6f;
            float far = SearchFar(zone.Radius);

            for (int i = 0; i < n; i++)
            {
                var hit = s_hits[i];
                if (hit == null) continue;
                var ch = hit.GetComponentInParent<Character>();
                if (!Consider(ch, zone, seen)) continue;
                Grab g = null;
                for (int j = 0; j < s_grabs.Count; j++)
                {
                    if (s_grabs[j].Who == ch) { g = s_grabs[j]; break; }
                }
                if (g != null)
                {
                    // Still resting after a finished pull, so it is left free.
                    if (Time.time < g.RestUntil) continue;
                    if (Aim(g, ch, seaDir, zone.transform.position, exitAt, far, speed, rest))
                    {
                        g.Source = zone;
                        HoldStill(g);
                    }
                    continue;
                }
                AddGrab(zone, ch, seaDir, zone.transform.position, exitAt, far, speed, rest);
            }

            // Second pass for creatures in the zone that the overlap missed or that did not fit in
            // the buffer; it only adds new grabs and does not re-aim existing ones.
            foreach (var ch in Character.GetAllCharacters())
            {
                if (!Consider(ch, zone, seen)) continue;
                Grab g = null;
                for (int j = 0; j < s_grabs.Count; j++) if (s_grabs[j].Who == ch) { g = s_grabs[j]; break; }
                if (g == null) AddGrab(zone, ch, seaDir, zone.transform.position, exitAt, far, speed, rest);
            }
        }

        /// <summary>
        /// Creates a grab only if Aim accepts it. MonsterAI is looked up once and stored, so
        /// HoldStill and ReleaseAi act on the same component.
        /// </summary>
        private static void AddGrab(LaguzZone source, Character ch, Vector3 zoneSea, Vector3 from, float exitAt,
            float far, float speed, float rest)
        {
            var g = new Grab
            {
                Who = ch,
                Source = source,
                From = from,
                ExitAt = exitAt,
                Far = far,
                Ai = ch.GetComponent<MonsterAI>()
            };
            if (!Aim(g, ch, zoneSea, from, exitAt, far, speed, rest)) return;
            s_grabs.Add(g);
            HoldStill(g);
        }

        /// <summary>
        /// Sets a grab's target and timing. It returns false when the creature already stands in
        /// water at least MinDepth deep, or when the target is under 1 m away horizontally. The
        /// creature's own nearest sea wins over the zone's point. Example: 45 m at 9 m/s gives
        /// Until = now + 5.8 s, and with a rest of 6 s, RestUntil comes 6 s later.
        /// </summary>
        private static bool Aim(Grab grab, Character ch, Vector3 zoneSea, Vector3 from, float exitAt,
            float far, float speed, float rest)
        {
            if (grab == null || ch == null) return false;
            float waterY = WaterY();
            float underfoot;
            if (TryDepth(ch.transform.position, waterY, out underfoot) && underfoot >= MinDepth()) return false;

            Vector3 deep = zoneSea;
            Vector3 own;
            if (FindSea(ch.transform.position, far, out own)) deep = own;

            var ahead = deep - ch.transform.position;
            ahead.y = 0f;
            if (ahead.sqrMagnitude < 1f) return false;
            ahead.Normalize();

            float until = PullTime(ch.transform.position, deep, speed);

            grab.Who = ch;
            grab.Until = Time.time + until;
            grab.RestUntil = grab.Until + rest;
            grab.Deep = deep;
            grab.SeaDir = ahead;
            grab.From = from;
            grab.ExitAt = exitAt;
            grab.Far = far;
            grab.NextAim = Time.time + 0.8f;
            return true;
        }

        /// <summary>
        /// Accepts a living, untamed, non-player creature that is not too big, lies inside the zone
        /// and has not been seen this tick. It is marked seen before the ownership test, so a
        /// creature owned by another client is also skipped in the second pass; only creatures this
        /// client owns are accepted.
        /// </summary>
        private static bool Consider(Character ch, LaguzZone zone, List<Character> seen)
        {
            if (ch == null || ch.IsDead() || ch.IsPlayer()) return false;
            if (seen.Contains(ch)) return false;
            try { if (ch.IsTamed()) return false; } catch (Exception wyj) { MagiaRuniczna.MagiaLog.Site("LaguzTide.Consider#1", wyj); }
            if (IsTooBig(ch)) return false;
            if (!zone.Contains(ch.transform.position)) return false;
            seen.Add(ch);

            var netview = ch.GetComponent<ZNetView>();
            return netview != null && netview.IsValid() && netview.IsOwner();
        }

        private static float PullSpeed()
        {
            return RuneOfLaguzPlugin.PullSpeedV2 != null ? RuneOfLaguzPlugin.PullSpeedV2.Value : 9f;
        }

        /// <summary>
        /// Turns MonsterAI off while the grab lasts; AiOff keeps this from happening twice.
        /// </summary>
        private static void HoldStill(Grab g)
        {
            if (g == null || g.Ai == null || g.AiOff) return;
            g.Ai.enabled = false;
            g.AiOff = true;
        }

        private static void ReleaseAi(Grab g)
        {
            if (g == null || !g.AiOff || g.Ai == null) return;
            g.Ai.enabled = true;
            g.AiOff = false;
        }

        /// <summary>
        /// Runs at most once per frame, with dt capped at 0.1 s. A grab ends at once if its zone is
        /// gone or unpowered, ownership is lost or the creature dies. After Until the AI is
        /// restored, but the grab stays in the list until RestUntil as a cooldown marker.
        /// </summary>
        internal static void LateMove()
        {
            if (s_movedFrame == Time.frameCount) return;
            s_movedFrame = Time.frameCount;
            float dt = Mathf.Clamp(Time.deltaTime, 0f, 0.1f);
            for (int i = s_grabs.Count - 1; i >= 0; i--)
            {
                Grab grab = s_grabs[i];
                var ch = grab.Who;
                var netview = ch != null ? ch.GetComponent<ZNetView>() : null;

                if (grab.Source == null || !grab.Source.Powered ||
                    netview == null || !netview.IsValid() || !netview.IsOwner() || ch.IsDead())
                {
                    ReleaseAi(grab);
                    s_grabs.RemoveAt(i);
                    continue;
                }

                if (Time.time >= grab.Until)
                {
                    ReleaseAi(grab);
                    if (Time.time >= grab.RestUntil) s_grabs.RemoveAt(i);
                    continue;
                }

                // With the motion hook in place, MotionPostfix does the pushing; here it happens
                // only as a fallback, from the current position.
                if (!MotionHooked) Nudge(grab, dt, ch.transform.position);
            }
        }

        /// <summary>
        /// Applies the first active grab for this creature from the pre-motion position; Nudge sets
        /// transform.position outright, so it replaces the game's own movement for this step.
        /// </summary>
        internal static void UndoShoreAndPush(Character ch, float dt, Vector3 before)
        {
            if (ch == null) return;
            for (int i = 0; i < s_grabs.Count; i++)
            {
                Grab g = s_grabs[i];
                if (g.Who != ch || Time.time >= g.Until) continue;
                Nudge(g, dt, before);
                return;
            }
        }

        /// <summary>
        /// Stops pushing when the start point is already deep enough or more than ExitAt from From.
        /// Every 0.8 s it re-aims toward the nearest sea from the creature's current spot, and it
        /// keeps the old aim if the new point is within 1 m.
        /// </summary>
        private static void Nudge(Grab g, float dt, Vector3 fromPos)
        {
            if (g == null || g.Who == null) return;
            float waterY = WaterY();
            float underfoot;
            if (TryDepth(fromPos, waterY, out underfoot) && underfoot >= MinDepth()) return;

            var offset = fromPos - g.From;
            offset.y = 0f;
            if (offset.magnitude > g.ExitAt) return;

            if (Time.time >= g.NextAim)
            {
                g.NextAim = Time.time + 0.8f;
                Vector3 own;
                if (FindSea(fromPos, g.Far, out own))
                {
                    var d = own - fromPos;
                    d.y = 0f;
                    if (d.sqrMagnitude > 1f)
                    {
                        g.SeaDir = d.normalized;
                        g.Deep = own;
                    }
                }
            }

            Vector3 ahead = g.SeaDir;
            if (ahead.sqrMagnitude < 0.01f) return;

            Calm(g.Who);
            Lure(g.Who, g.Deep);
            float speed = PullSpeed();
            // A dt near zero is replaced by the frame time, and the step is still capped at 0.1 s.
            // Example: speed 9 and dt 0.02 move the creature 0.18 m.
            if (dt < 0.0001f) dt = Time.deltaTime;
            Vector3 next = fromPos + ahead * speed * Mathf.Clamp(dt, 0f, 0.1f);
            float nextDepth;
            if (TryDepth(next, waterY, out nextDepth))
            {
                // floor is the ground height. Where the water is at least 0.15 deep, the creature
                // is held at the surface unless the ground is higher; in shallower spots it sits
                // 0.05 m above the ground.
                float floor = waterY - nextDepth;
                next.y = nextDepth >= 0.15f ? Mathf.Max(floor + 0.05f, waterY) : floor + 0.05f;
            }
            g.Who.transform.position = next;

            // Sets the horizontal velocity to the pull, so physics keeps moving the creature the
            // same way; vertical velocity is kept.
            var body = g.Who.GetComponent<Rigidbody>();
            if (body != null)
            {
                var flat = body.linearVelocity;
                flat.x = ahead.x * speed;
                flat.z = ahead.z * speed;
                body.linearVelocity = flat;
            }
        }

        /// <summary>
        /// Points the creature's MonsterAI at the shared lure placed at the deep point; errors from
        /// SetFollowTarget are logged.
        /// </summary>
        private static void Lure(Character ch, Vector3 deep)
        {
            if (s_lure == null)
            {
                s_lure = new GameObject("LaguzWoda");
                s_lure.transform.position = deep;
            }
            else
            {
                s_lure.transform.position = deep;
            }

            var ai = ch.GetComponent<MonsterAI>();
            if (ai == null) return;
            try { ai.SetFollowTarget(s_lure); }
            catch (Exception wyj) { MagiaRuniczna.MagiaLog.Site("LaguzTide.Lure#1", wyj); }
        }

        /// <summary>
        /// Clears alert state and target by reflection: it calls SetAlerted(false) if a public
        /// SetAlerted(bool) exists and sets a public m_targetCreature field to null. Each step is
        /// tried on its own, and failures are logged.
        /// </summary>
        private static void Calm(Character ch)
        {
            var ai = ch.GetComponent<BaseAI>();
            if (ai == null) return;

            try
            {
                var m = typeof(BaseAI).GetMethod("SetAlerted", new[] { typeof(bool) });
                if (m != null) m.Invoke(ai, new object[] { false });
            }
            catch (Exception wyj) { MagiaRuniczna.MagiaLog.Site("LaguzTide.Calm#1", wyj); }

            try
            {
                var f = ai.GetType().GetField("m_targetCreature");
                if (f != null) f.SetValue(ai, null);
            }
            catch (Exception wyj2) { MagiaRuniczna.MagiaLog.Site("LaguzTide.Calm#2", wyj2); }
        }

        /// <summary>
        /// Bosses, and creatures whose max health reaches PullSkipHealth (400 by default), are
        /// never pulled; a max health of exactly 400 counts as too big.
        /// </summary>
        private static bool IsTooBig(Character ch)
        {
            try { if (ch.m_boss) return true; } catch (Exception wyj) { MagiaRuniczna.MagiaLog.Site("LaguzTide.IsTooBig#1", wyj); }
            float limit = RuneOfLaguzPlugin.PullSkipHealth != null ? RuneOfLaguzPlugin.PullSkipHealth.Value : 400f;
            try
            {
                if (ch.GetMaxHealth() >= limit) return true;
            }
            catch (Exception wyj2) { MagiaRuniczna.MagiaLog.Site("LaguzTide.IsTooBig#2", wyj2); }
            return false;
        }

        /// <summary>
        /// Horizontal distance, with height ignored.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b)
        {
            a.y = 0f;
            b.y = 0f;
            return Vector3.Distance(a, b);
        }

        /// <summary>
        /// Travel time at the pull speed plus 0.8 s, clamped between PullSeconds and
        /// PullMaxSecondsV2. With the defaults, 10 m at 9 m/s gives 1.9 s, raised to 5.5; 300 m
        /// gives 34.1, cut to 28. Any speed below 0.5 counts as 0.5.
        /// </summary>
        private static float PullTime(Vector3 from, Vector3 deep, float speed)
        {
            float floor = RuneOfLaguzPlugin.PullSeconds != null ? RuneOfLaguzPlugin.PullSeconds.Value : 5.5f;
            float cap = RuneOfLaguzPlugin.PullMaxSecondsV2 != null ? RuneOfLaguzPlugin.PullMaxSecondsV2.Value : 28f;
            return Mathf.Clamp(Flat(from, deep) / Mathf.Max(0.5f, speed) + 0.8f, floor, cap);
        }

        /// <summary>
        /// Sea level, or 30 when ZoneSystem is missing.
        /// </summary>
        private static float WaterY()
        {
            float level = 30f;
            try { if (ZoneSystem.instance != null) level = ZoneSystem.instance.m_waterLevel; }
            catch (Exception wyj) { MagiaRuniczna.MagiaLog.Site("LaguzTide.WaterY#1", wyj); }
            return level;
        }

        private static float MinDepth()
        {
            return RuneOfLaguzPlugin.MinDepth != null ? RuneOfLaguzPlugin.MinDepth.Value : 2.5f;
        }

        /// <summary>
        /// Search radius is the zone reach plus at least 8 m; for example, reach 20 with the
        /// default 96 gives 116.
        /// </summary>
        private static float SearchFar(float reach)
        {
            float extra = RuneOfLaguzPlugin.PullPastMetersV2 != null ? RuneOfLaguzPlugin.PullPastMetersV2.Value : 96f;
            return reach + Mathf.Max(8f, extra);
        }

        private static bool FindDeep(Vector3 from, float reach, out Vector3 deep)
        {
            return FindSea(from, SearchFar(reach), out deep);
        }

        /// <summary>
        /// Samples 24 directions 15 degrees apart, every 4 m out to far. shoreAt is the first
        /// sample with 0.45 m of water and openAt the first with MinDepth. The score shoreAt*10000
        /// + openAt prefers the direction where water starts nearest, then the nearest deep spot.
        /// Example: shore 4 with open 40 scores 40040 and beats shore 8 with open 20 at 80020.
        /// </summary>
        private static bool FindSea(Vector3 from, float far, out Vector3 deep)
        {
            // Left unchanged when no direction qualifies.
            deep = from;
            float waterY = WaterY();
            float need = MinDepth();
            float best = float.MaxValue;
            bool found = false;

            for (int i = 0; i < 24; i++)
            {
                float ang = i * Mathf.PI * 2f / 24f;
                var dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));

                float shoreAt = -1f;
                float openAt = -1f;
                for (float dist = 4f; dist <= far + 0.1f; dist += 4f)
                {
                    float d;
                    if (!TryDepth(from + dir * dist, waterY, out d)) continue;
                    if (shoreAt < 0f && d >= 0.45f) shoreAt = dist;
                    if (d >= need)
                    {
                        openAt = dist;
                        break;
                    }
                }
                if (openAt < 0f) continue;
                float score = (shoreAt < 0f ? 0f : shoreAt) * 10000f + openAt;
                if (score >= best) continue;

                // Walks up to 12 m further while the water stays deep and within far, so the
                // target lies past the edge of deep water rather than on it.
                float stand = openAt;
                for (float dist = 4f; dist <= 12f; dist += 4f)
                {
                    float want = openAt + dist;
                    float d;
                    if (want > far || !TryDepth(from + dir * want, waterY, out d) || d < need) break;
                    stand = want;
                }
                best = score;
                deep = from + dir * stand;
                deep.y = waterY;
                found = true;
            }
            return found;
        }

        /// <summary>
        /// Depth is water level minus terrain height, positive when the ground is underwater. It
        /// returns false when ZoneSystem is missing or gives no height for the point; FindSea then
        /// skips the sample, and Aim and Nudge treat the point as not deep.
        /// </summary>
        private static bool TryDepth(Vector3 p, float waterY, out float depth)
        {
            depth = 0f;
            bool known = false;
            float ground = p.y;
            try
            {
                float gh;
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out gh))
                {
                    ground = gh;
                    known = true;
                }
            }
            catch (Exception wyj) { MagiaRuniczna.MagiaLog.Site("LaguzTide.TryDepth#1", wyj); }

            if (!known) return false;
            depth = waterY - ground;
            return true;
        }
    }
}

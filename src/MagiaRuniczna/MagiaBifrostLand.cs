/*
 * Finds a safe spot for the player to land at the end of a Bifrost jump, and keeps the destination
 * zone loading until that spot can be judged. Resolve reads solid height, water level and lava
 * from the game's ZoneSystem at the wanted point. It then tests a player-sized capsule and a roof
 * ray with Unity physics, and if the spot fails it searches rings of points around it.
 * ResolveAtKnown instead casts rays down over candidate points near a pillar's known end and hands
 * the choice to the rule classes; RecoverIfInside reuses those candidates after the teleport.
 * Preload binds zone hooks by reflection once, throttles itself, and logs load-state changes.
 * Every method shares static collider buffers and caches, with no locking.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Destination safety for Bifrost (audit 903, 905, 917_SRC, 925, 926, 928). One landing predicate,
    /// read ONLY through ZoneSystem (never pick from stale client height).
    /// Zone poke/create hooks are bound by name through reflection; the loaded-zone gate decides whether
    /// the known end may be trusted yet.
    /// </summary>
    internal static class MagiaBifrostLand
    {
        /// <summary>
        /// Number of valid entries in s_chest. ProbeCollision fills it and IsGroundCollider reads
        /// it; it is reset to zero when each probe ends.
        /// </summary>
        private static int s_chestN;
        /// <summary>
        /// Shared non-allocating result buffer for the capsule overlap. Any overlaps beyond 16
        /// colliders are not reported.
        /// </summary>
        private static readonly Collider[] s_hits = new Collider[16];
        /// <summary>
        /// Buffer for the small chest-height sphere. Colliders listed here are never accepted as
        /// ground, even when they look like terrain.
        /// </summary>
        private static readonly Collider[] s_chest = new Collider[16];
        /// <summary>
        /// Cached layer mask from AllSolidMask, valid once s_allSolidMaskSet is true. Layer names
        /// are looked up only on the first call.
        /// </summary>
        private static int s_allSolidMask;
        private static bool s_allSolidMaskSet;
        /// <summary>
        /// Time and position of the last Preload run that got past the throttle. These feed
        /// PreloadShouldRun on the next call.
        /// </summary>
        private static float s_preloadAt;
        private static Vector3 s_preloadPos;
        /// <summary>
        /// s_hooksResolved makes the reflection lookup run once. s_hooksOk records whether both
        /// methods were found. s_hooksLogged keeps the outcome from being logged twice.
        /// </summary>
        private static bool s_hooksResolved;
        private static bool s_hooksOk;
        private static bool s_hooksLogged;
        private static MethodInfo s_pokeLocal;
        private static MethodInfo s_createLocal;
        /// <summary>
        /// Position of the last logged load state. It starts at the origin, so the first note made
        /// more than 1 m from the origin always logs.
        /// </summary>
        private static Vector3 s_lastStateAt;

        /// <summary>
        /// Safe carries a landing point. WaitingTerrain means the height could not be read yet.
        /// None means neither the spot nor the search found a safe place. Resolve itself never
        /// returns Searching.
        /// </summary>
        internal enum Result { Safe, WaitingTerrain, Searching, None }

        /// <summary>
        /// Verdict for one sampled point. Safe is the combined answer from SpotSafe, and the other
        /// flags are its inputs.
        /// </summary>
        private struct Sample
        {
            internal bool HeightKnown;
            internal bool Lava;
            internal bool WaterTooDeep;
            internal bool Inside;
            internal bool UnderRoof;
            internal bool Safe;
        }

        /// <summary>Land at <paramref name="desired"/> (its Y is the last known LAND, has no offset).
        /// Altitude is tested as HORIZONTAL distance, bifrost-Y never changed.</summary>
        internal static Result Resolve(Vector3 desired, out Vector3 land, out string why)
        {
            land = desired;
            why = "";
            try
            {
                Vector3 at;
                Sample s;
                // No solid height from ZoneSystem means the zone is not built yet, so this is
                // reported as waiting rather than unsafe.
                if (!TrySample(desired, out at, out s))
                {
                    why = "terrain";
                    return Result.WaitingTerrain;
                }

                // The sampled point keeps the wanted X/Z and only takes the solid height as its Y.
                if (s.Safe)
                {
                    land = at;
                    return Result.Safe;
                }

                // TrySearch sets land and why itself. On failure its "none" is overwritten with
                // the same value below.
                if (TrySearch(desired, out land, out why))
                {
                    return Result.Safe;
                }

                why = "none";
                return Result.None;
            }
            catch (Exception ex)
            {
                // An exception maps to WaitingTerrain, the same result as an unknown height, not
                // to None.
                MagiaLog.Site("Bifrost.Land.Resolve", ex);
                why = "ex";
                return Result.WaitingTerrain;
            }
        }

        /// <summary>Player-facing text for a non-safe result; empty when the landing is safe.</summary>
        internal static string Message(Result r)
        {
            // Mapping: WaitingTerrain gives the loading text, Searching gives the searching text,
            // None gives the unsafe text, and Safe gives an empty string.
            if (r == Result.WaitingTerrain)
            {
                return MagiaBifrostAudit901Rules.LoadingTargetMessage();
            }

            if (r == Result.Searching || r == Result.None)
            {
                if (r != Result.None)
                {
                    return MagiaBifrostAudit905Rules.SearchingLandMessage();
                }

                return MagiaBifrostAudit905Rules.UnsafeLandMessage();
            }

            return "";
        }

        /// <summary>
        /// Returns false only when no solid height could be read. In every other case it returns
        /// true with the sample filled, and s.Safe holds the verdict.
        /// </summary>
        private static bool TrySample(Vector3 want, out Vector3 at, out Sample s)
        {
            at = want;
            s = default(Sample);
            float h = want.y;
            bool haveHeight = false;
            try
            {
                if (ZoneSystem.instance != null)
                {
                    // The query starts 80 m above the wanted Y. A floor up to 80 m higher than the
                    // stored landing height is still found. For example, want.y 30 probes from
                    // 110.
                    Vector3 probe = new Vector3(want.x, want.y + 80f, want.z);
                    haveHeight = ZoneSystem.instance.GetSolidHeight(probe, out h, 1);
                }
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Bifrost.Land.Height", ex);
            }

            s.HeightKnown = haveHeight;
            if (!haveHeight)
            {
                return false;
            }

            at = new Vector3(want.x, h, want.z);
            float water = h - 10f;
            try
            {
                if (ZoneSystem.instance != null)
                {
                    water = ZoneSystem.instance.m_waterLevel;
                }
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Bifrost.Land.Water", ex);
            }

            bool lava = false;
            try
            {
                if (ZoneSystem.instance != null)
                {
                    lava = ZoneSystem.instance.IsLava(at, false);
                }
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Bifrost.Land.Lava", ex);
            }

            bool inside;
            bool roof;
            // The capsule and roof test sits on the ZoneSystem height, so it judges the actual
            // colliders at that height.
            ProbeCollision(at, out inside, out roof);

            s.Lava = lava;
            // Water depth is judged against the solid height with a 0.5 m margin passed to the
            // rule.
            s.WaterTooDeep = MagiaBifrostAudit905Rules.WaterTooDeep(h, water, 0.5f);
            s.Inside = inside;
            s.UnderRoof = roof;
            s.Safe = MagiaBifrostAudit905Rules.SpotSafe(haveHeight, lava, s.WaterTooDeep, inside, roof);
            return true;
        }

        /// <summary>
        /// Walks the radii from LandSearchRadii in order and samples 12 points per ring. It stops
        /// after the first ring that holds any safe point, so a nearer ring always beats a farther
        /// one.
        /// </summary>
        private static bool TrySearch(Vector3 origin, out Vector3 land, out string why)
        {
            land = origin;
            why = "search";
            float[] ring = MagiaBifrostAudit905Rules.LandSearchRadii;
            int steps = 12;
            float best = float.MaxValue;
            Vector3 bestAt = origin;
            bool found = false;
            for (int r = 0; r < ring.Length; r++)
            {
                float radius = ring[r];
                for (int i = 0; i < steps; i++)
                {
                    // The angle step is 2π/12, which is 30°. At i=0 the point lies at +X, and at
                    // i=3 (a=π/2) it lies at origin + (0, 0, radius).
                    float a = (float)(i * (Math.PI * 2 / steps));
                    Vector3 try_ = new Vector3(origin.x + radius * Mathf.Cos(a), origin.y, origin.z + radius * Mathf.Sin(a));
                    Vector3 got;
                    Sample s;
                    if (!TrySample(try_, out got, out s) || !s.Safe)
                    {
                        continue;
                    }

                    // This is the squared horizontal distance only; Y is ignored. TrySample keeps
                    // X/Z, so every point on one ring gives radius². The strict < therefore keeps
                    // the first safe angle in ring order.
                    float dist = (got.x - origin.x) * (got.x - origin.x) + (got.z - origin.z) * (got.z - origin.z);
                    if (dist < best)
                    {
                        best = dist;
                        bestAt = got;
                        found = true;
                    }
                }

                if (found)
                {
                    break;
                }
            }

            if (!found)
            {
                why = "none";
                return false;
            }

            land = bestAt;
            why = "ok";
            return true;
        }

        /// <summary>
        /// Builds a mask of every layer except the character, trigger, effect, water and UI layers
        /// named below. Any name that does not exist returns -1 and is skipped, so missing layers
        /// stay in the mask.
        /// </summary>
        internal static int AllSolidMask()
        {
            if (s_allSolidMaskSet)
            {
                return s_allSolidMask;
            }

            int mask = ~0;
            // clear character/trigger/non-solid layers by NAME (not numbers)
            foreach (string name in new[] { "character", "character_net", "character_ghost", "character_noenv",
                "character_trigger", "hitbox", "item", "Water", "WaterVolume", "smoke", "effect", "UI", "skybox",
                "piece_nonsolid", "viewblock", "Ignore Raycast", "TransparentFX", "ragdoll", "weapon", "projectile" })
            {
                int li = LayerMask.NameToLayer(name);
                if (li >= 0)
                {
                    // Clears that layer's bit. For example, if a name maps to layer 9, the mask
                    // loses 1<<9, which is 512.
                    mask &= ~(1 << li);
                }
            }
            s_allSolidMask = mask;
            s_allSolidMaskSet = true;
            return mask;
        }

        /// <summary>
        /// Recognises ground in this order: collider type name, a Heightmap on the object or a
        /// parent, the 'terrain' layer, then an object name containing either substring, ignoring
        /// case.
        /// </summary>
        private static bool IsTerrainFamily(Collider c)
        {
            if (c == null)
            {
                return false;
            }

            // Ground: TerrainCollider, a Heightmap on the collider or its parents, the 'terrain' layer,
            // or a voxel-ground object recognised by name.
            if (c.GetType().Name == "TerrainCollider")
            {
                return true;
            }

            // The name is read before the checks but is only needed by the last one.
            string n = c.gameObject.name ?? "";
            if (c.GetComponent<Heightmap>() != null || c.GetComponentInParent<Heightmap>() != null)
            {
                return true;
            }

            int terrainLayer = LayerMask.NameToLayer("terrain");
            if (terrainLayer >= 0 && c.gameObject.layer == terrainLayer)
            {
                return true;
            }

            return n.IndexOf("voxel", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   n.IndexOf("voxheim", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Fills both flags for a standing spot. insideSolid is set by the first capsule overlap
        /// that is neither ground nor a character. underRoof is set by any non-ground hit within
        /// 2.2 m straight up. If anything throws, both flags stay false.
        /// </summary>
        private static void ProbeCollision(Vector3 ground, out bool insideSolid, out bool underRoof)
        {
            insideSolid = false;
            underRoof = false;
            try
            {
                // audit 926: real capsule from the local Player, never an invented body.
                // PlayerSize has the 0.35 fallback.
                float r;
                float tall;
                PlayerSize(out r, out tall);
                // Enforces a radius of at least 0.35 m, whatever PlayerSize reports.
                r = Mathf.Max(r, 0.35f);
                Vector3 lift = ground + Vector3.up * MagiaBifrostAudit926Rules.CapsuleBottom(r);
                Vector3 lo = lift;
                // The capsule top is at least 2.2 m above the ground, matching the roof ray's
                // reach below.
                Vector3 hi = ground + Vector3.up * Mathf.Max(MagiaBifrostAudit926Rules.CapsuleTop(r, tall), 2.2f);
                // chest probe: colliders found here are never treated as ground
                s_chestN = Physics.OverlapSphereNonAlloc(ground + Vector3.up * 1.3f, 0.15f, s_chest, -1, QueryTriggerInteraction.Ignore);
                // Layer mask -1 checks every layer and triggers are skipped. The chest sphere must
                // be filled first, because IsGroundCollider consults it inside this loop.
                int m = Physics.OverlapCapsuleNonAlloc(lo, hi, r, s_hits, -1, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < m; i++)
                {
                    Collider c = s_hits[i];
                    if (c == null || IsGroundCollider(c, ground) || IsCharacter(c))
                    {
                        continue;
                    }

                    insideSolid = true;
                    break;
                }

                RaycastHit roof;
                // The ray starts 0.2 m up, so the floor the spot stands on is not reported as a
                // roof.
                if (Physics.Raycast(ground + Vector3.up * 0.2f, Vector3.up, out roof, 2.2f, -1, QueryTriggerInteraction.Ignore))
                {
                    if (!IsGroundCollider(roof.collider, ground) &&
                        roof.distance < 2.2f)
                    {
                        underRoof = true;
                    }
                }
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Bifrost.Land.Collide", ex);
            }
            // Clears the chest count after every probe, including after an exception.
            // IsGroundCollider then matches no stale chest entries until the next probe fills
            // them.
            s_chestN = 0;
        }

        /// <summary>Character bodies are identified by component, which covers every species/variant name.</summary>
        private static bool IsCharacter(Collider c)
        {
            // Anything with a Character component on itself or a parent is skipped, so creatures
            // standing on the spot do not count as geometry.
            try
            {
                return c != null && c.GetComponentInParent<Character>() != null;
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Bifrost.Land.IsChar", ex);
                return false;
            }
        }

        /// <summary>
        /// Scales the collider by the player's world scale. The radius uses the larger of the X and
        /// Z scales. For example, radius 0.4 at scale (1.2, 1, 0.9) gives 0.48.
        /// </summary>
        private static void PlayerSize(out float r, out float h)
        {
            // a missing player leaves NaN, which PlayerCapsule replaces with its fallback
            float rr = float.NaN, hh = float.NaN;
            try
            {
                Player p = Player.m_localPlayer;
                CapsuleCollider cap = p != null ? p.GetComponent<CapsuleCollider>() : null;
                if (cap != null)
                {
                    Vector3 s = p.transform.lossyScale;
                    rr = cap.radius * Mathf.Max(s.x, s.z);
                    hh = cap.height * s.y;
                }
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Bifrost.Land.PlayerSize", ex);
            }
            MagiaBifrostAudit926Rules.PlayerCapsule(rr, hh, out r, out h);
        }

        /// <summary>
        /// Reports only the inside-geometry flag; the roof result is discarded.
        /// </summary>
        internal static bool CapsuleBlocked(Vector3 feet)
        {
            bool inside;
            bool roof;
            ProbeCollision(feet, out inside, out roof);
            return inside;
        }

        /// <summary>928 recovery: if the player ended up inside geometry or above the land after teleport,
        /// move to a real floor near the landing reference. Returns true when the position was changed.</summary>
        internal static bool RecoverIfInside(Player player, Vector3 landRef, out Vector3 moved)
        {
            // This method only computes moved and logs the result; it does not change the player's
            // transform itself.
            moved = Vector3.zero;
            if (player == null)
            {
                return false;
            }

            Vector3 cur = player.transform.position;
            // A player more than 1.5 m over the reference counts as above the land. For example,
            // landRef.y 30 and cur.y 31.6 trigger recovery even with a free capsule.
            bool aboveLand = cur.y > landRef.y + 1.5f;
            if (!aboveLand && !CapsuleBlocked(cur))
            {
                return false;
            }

            int cand;
            // The current X/Z takes the place of the exit point, so candidate ordering is biased
            // toward where the player already stands.
            if (FindFreeNear(landRef, cur.x, cur.z, out moved, out cand))
            {
                MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag Land RECOVER " + (aboveLand ? "above-land" : "inside-geometry") + " " + V3(cur) + " → " + V3(moved) + " land=" + V3(landRef) + " cand=" + cand);
                return true;
            }

            MagiaRunicznaPlugin.Log?.LogWarning("Bifrost.Diag Land RECOVER brak wolnego miejsca przy " + V3(cur) + " land=" + V3(landRef));
            return false;
        }

        /// <summary>Free floor inside the same candidate set used by known-land (audit 928).</summary>
        internal static bool FindFreeNear(Vector3 landRef, float curX, float curZ, out Vector3 spot, out int idx)
        {
            // Returns the first candidate, in LandCandidates order, whose downward ray hit is
            // accepted by the recover rule. If none qualifies or an exception occurs, it returns
            // false with spot = landRef and idx = -1.
            spot = landRef;
            idx = -1;
            try
            {
                int mask = AllSolidMask();
                MagiaBifrostAudit926Rules.XZ[] cand = MagiaBifrostAudit926Rules.LandCandidates(landRef.x, landRef.z, curX, curZ);
                for (int i = 0; i < cand.Length; i++)
                {
                    float hy;
                    bool inside;
                    // The ray uses the solid-only mask, so character and water layers cannot stop
                    // it. RayDown also runs the capsule probe at the hit and reports inside.
                    bool hit = RayDown(MagiaBifrost928Rules.RecoverRayStartY(landRef.y), MagiaBifrost928Rules.RecoverRayLength(), cand[i].X, cand[i].Z, mask, out hy, out inside);
                    float land;
                    if (!MagiaBifrost928Rules.AcceptRecoverHit(landRef.y, hit, hy, inside, out land))
                    {
                        continue;
                    }

                    // The accepted land Y comes from the rule and can differ from the raw hit Y.
                    spot = new Vector3(cand[i].X, land, cand[i].Z);
                    idx = i;
                    return true;
                }
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Bifrost.Land.FindFreeNear", ex);
            }
            return false;
        }

        /// <summary>Only Valheim ground (TerrainCollider / Heightmap / layer 'terrain' / voxel name) and a
        /// collider whose whole bounds sit at or below our ground plane count as "ground"; a chest collider
        /// or anything sitting ON top is kept, so the capsule test still applies.</summary>
        private static bool IsGroundCollider(Collider c, Vector3 ground)
        {
            // A null collider counts as ground, so it can never mark a spot as blocked or roofed.
            if (c == null)
            {
                return true;
            }

            if (IsTerrainFamily(c))
            {
                // A terrain-family collider that also overlaps the chest sphere is treated as an
                // obstacle.
                for (int i = 0; i < s_chestN; i++)
                {
                    if (s_chest[i] == c)
                    {
                        return false; // it IS a chest, even when the voxel scan names it a ground
                    }
                }
                return true;
            }

            Bounds b = c.bounds;
            // A collider counts as ground when its top is no more than 0.25 m above the ground
            // plane and its bottom is no more than 0.05 m above it. At ground 30, a slab spanning
            // 29.0–30.2 is ground. A crate spanning 30.0–31.0 is not, because its top of 31
            // exceeds 30.25.
            if (b.max.y <= ground.y + 0.25f && b.min.y <= ground.y + 0.05f)
            {
                return true;
            }
            return false;
        }

        // --- AUDIT 901 diagnostics. Read-only. ---

        /// <summary>Zone load state across the cycle (894 §3.3): a zone forms over SECONDS, so "not loaded at
        /// preload" is not yet "unsafe". The preload keeps asking until this reads Ready.</summary>
        internal enum LoadState { Unknown, NoZone, ZoneNoColliders, Ready, ReadyNoSafeLanding }

        /// <summary>
        /// Starts as Unknown, which Diagnose never returns, so the first NoteState always sees a
        /// state change.
        /// </summary>
        private static LoadState s_lastState = LoadState.Unknown;

        /// <summary>Generated terrain height at a world point, <paramref name="fallback"/> when there is no
        /// world yet. Pure read.</summary>
        internal static float WorldHeight(float x, float z, float fallback)
        {
            // Returns the fallback when there is no generator, when the read throws, or when the
            // height is not finite.
            try
            {
                WorldGenerator wg = WorldGenerator.instance;
                // The cast to object forces a plain reference comparison, bypassing any
                // user-defined equality on the type.
                if ((object)wg != null)
                {
                    float h = wg.GetHeight(x, z);
                    if (RaidhoCloudRules.Finite(h))
                    {
                        return h;
                    }
                }
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Bifrost.Land.WorldHeight", ex);
            }
            return fallback;
        }

        /// <summary>Landing at the KNOWN end of the pillar: waits for the zone and its heightmap, then rays
        /// down over the candidate ring (exit first, centre second) and falls back to the known Y.</summary>
        internal static Result ResolveAtKnown(Vector3 known, float exitX, float exitZ, out Vector3 land, out string why)
        {
            // Default result, used while waiting or when no candidate is accepted: the known Y
            // raised by 0.3 m.
            land = new Vector3(known.x, known.y + 0.3f, known.z);
            why = "known-wait";
            try
            {
                ZoneSystem zs = ZoneSystem.instance;
                // The zone must be loaded and have a heightmap at the known point before any ray
                // is cast. Without that, the colliders tested may not exist yet.
                bool ready = zs != null && zs.IsZoneLoaded(known) && Heightmap.FindHeightmap(known) != null;
                if (!ready)
                {
                    return Result.WaitingTerrain;
                }

                int mask = AllSolidMask();
                MagiaBifrostAudit926Rules.XZ[] cand = MagiaBifrostAudit926Rules.LandCandidates(known.x, known.z, exitX, exitZ);
                MagiaBifrostAudit926Rules.Probe[] probes = new MagiaBifrostAudit926Rules.Probe[cand.Length];
                bool[] hits = new bool[cand.Length];
                float[] hitYs = new float[cand.Length];
                bool[] insides = new bool[cand.Length];
                int pick = -1;
                float landY = known.y + 0.3f;
                int count = 0;
                // Probes candidates in order and stops at the first hit the known rule accepts.
                // count ends as the number actually probed, so later candidates stay unprobed.
                for (int i = 0; i < cand.Length; i++)
                {
                    float hy;
                    bool inside;
                    bool hit = RayDown(MagiaBifrost928Rules.KnownRayStartY(known.y), MagiaBifrost928Rules.KnownRayLength(), cand[i].X, cand[i].Z, mask, out hy, out inside);
                    probes[i] = new MagiaBifrostAudit926Rules.Probe { Hit = hit, HitY = hy, Inside = inside };
                    hits[i] = hit;
                    hitYs[i] = hy;
                    insides[i] = inside;
                    count = i + 1;
                    float accepted;
                    if (MagiaBifrost928Rules.AcceptKnownHit(known.y, hit, hy, inside, out accepted))
                    {
                        break;
                    }
                }

                Vector3 atKnown = new Vector3(known.x, known.y + 0.3f, known.z);
                bool knownInside = CapsuleBlocked(atKnown);
                // The arrays are trimmed to the probed prefix so KnownVerdict sees only real
                // probes. The probes array keeps its full length, and its unprobed entries stay
                // default, with Hit false.
                Array.Resize(ref hits, count);
                Array.Resize(ref hitYs, count);
                Array.Resize(ref insides, count);
                // KnownVerdict sets pick and landY. The result is translated into the other rule
                // class's verdict, and any value other than Blocked or Candidate becomes KnownY.
                MagiaBifrost928Rules.Known known928 = MagiaBifrost928Rules.KnownVerdict(known.y, hits, hitYs, insides, knownInside, out pick, out landY);
                MagiaBifrostAudit926Rules.KnownVerdict verdict =
                    known928 == MagiaBifrost928Rules.Known.Blocked ? MagiaBifrostAudit926Rules.KnownVerdict.Blocked :
                    known928 == MagiaBifrost928Rules.Known.Candidate ? MagiaBifrostAudit926Rules.KnownVerdict.Candidate :
                    MagiaBifrostAudit926Rules.KnownVerdict.KnownY;
                MagiaBifrostAudit926Rules.Probe exitProbe = probes[0];
                // With a single candidate there is no centre probe, and the log shows a default
                // probe with Hit false.
                MagiaBifrostAudit926Rules.Probe centerProbe = probes.Length > 1 ? probes[1] : default(MagiaBifrostAudit926Rules.Probe);

                if (verdict == MagiaBifrostAudit926Rules.KnownVerdict.Blocked)
                {
                    why = "known-blocked";
                    MagiaRunicznaPlugin.Log?.LogWarning("Bifrost.Diag LandAtKnown BLOCKED known=" + V3(known) +
                        " exitHit=" + exitProbe.Hit + (exitProbe.Inside ? "/inside" : "") +
                        " centerHit=" + centerProbe.Hit + (centerProbe.Inside ? "/inside" : "") +
                        " kandydatów=" + cand.Length + " knownYInside=" + knownInside + " → None");
                    return Result.None;
                }

                if (verdict == MagiaBifrostAudit926Rules.KnownVerdict.Candidate)
                {
                    // pick indexes cand: 0 is the exit point, 1 is the centre, and higher values
                    // are ring points, reflected in why as "known-ringN".
                    land = new Vector3(cand[pick].X, landY, cand[pick].Z);
                    if (pick == 0)
                    {
                        why = "known-exit";
                    }
                    else if (pick == 1)
                    {
                        why = "known-center";
                    }
                    else
                    {
                        why = "known-ring" + pick;
                    }
                }
                else
                {
                    // The KnownY verdict lands at the known Y + 0.3 m. Before this point, the
                    // capsule at that spot was tested only to feed the verdict.
                    land = atKnown;
                    why = "known-y";
                }

                MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag LandAtKnown known=" + V3(known) +
                    " exit=" + exitX.ToString("0.##") + "," + exitZ.ToString("0.##") +
                    " exitHit=" + exitProbe.Hit + (exitProbe.Hit ? "@" + exitProbe.HitY.ToString("0.##") + (exitProbe.Inside ? "/inside" : "") : "") +
                    " centerHit=" + centerProbe.Hit + (centerProbe.Hit ? "@" + centerProbe.HitY.ToString("0.##") + (centerProbe.Inside ? "/inside" : "") : "") +
                    " → " + why + " land=" + V3(land));
                return Result.Safe;
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Bifrost.Land.ResolveAtKnown", ex);
                why = "ex";
                return Result.WaitingTerrain;
            }
        }

        /// <summary>
        /// Casts down from startY over length at (x, z) through the given mask, ignoring triggers.
        /// On a hit it reports the hit Y and whether a player capsule standing there would overlap
        /// solid geometry. On a miss, hitY stays NaN.
        /// </summary>
        private static bool RayDown(float startY, float length, float x, float z, int mask, out float hitY, out bool inside)
        {
            hitY = float.NaN;
            inside = false;
            RaycastHit rh;
            if (!Physics.Raycast(new Vector3(x, startY, z), Vector3.down, out rh, length, mask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            hitY = rh.point.y;
            bool roof;
            ProbeCollision(rh.point, out inside, out roof);
            return true;
        }

        /// <summary>
        /// Formats with up to two decimals using the current culture. For example, (1.234, 5, -2.5)
        /// gives "1.23/5/-2.5", and the decimal mark may be a comma.
        /// </summary>
        internal static string V3(Vector3 v)
        {
            return v.x.ToString("0.##") + "/" + v.y.ToString("0.##") + "/" + v.z.ToString("0.##");
        }

        /// <summary>Destination Y kept at least 0.5 m above the generated terrain height.</summary>
        internal static float KnownDestY(Vector3 desired)
        {
            // For example, desired.y 30 over terrain at 31 gives 31.5. desired.y 40 over terrain
            // at 31 stays 40. With no world generator the height is NaN and desired.y is returned
            // unchanged.
            float y = desired.y;
            float h = WorldHeight(desired.x, desired.z, float.NaN);
            if (RaidhoCloudRules.Finite(h) && h + 0.5f > y)
            {
                y = h + 0.5f;
            }
            return y;
        }

        /// <summary>Zone poke/create hooks resolved once from the attested API (894 PLAN). Other mods hook
        /// this method, so binding by NAME + one (Vector3) parameter is the contract evidence we have.</summary>
        internal static bool HooksResolved { get { return s_hooksResolved; } }
        /// <summary>
        /// True only when both PokeLocalZone and CreateLocalZones were bound. Preload invokes
        /// neither hook otherwise.
        /// </summary>
        internal static bool HooksOk { get { return s_hooksOk; } }

        internal static void ResolveZoneHooks()
        {
            if (s_hooksResolved)
            {
                return;
            }

            // The flag is set before the lookup, so a lookup that throws or finds nothing is never
            // retried.
            s_hooksResolved = true;
            s_hooksOk = false;
            s_pokeLocal = null;
            s_createLocal = null;
            try
            {
                foreach (MethodInfo mi in typeof(ZoneSystem).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (mi == null)
                    {
                        continue;
                    }

                    ParameterInfo[] ps = mi.GetParameters();
                    // PokeLocalZone is matched on name and one parameter of any type.
                    // CreateLocalZones must also take a Vector3. If overloads share a name, the
                    // last one enumerated wins.
                    if (mi.Name == "PokeLocalZone" && ps.Length == 1)
                    {
                        s_pokeLocal = mi;
                    }
                    else if (mi.Name == "CreateLocalZones" && ps.Length == 1 && ps[0].ParameterType == typeof(Vector3))
                    {
                        s_createLocal = mi;
                    }
                }

                s_hooksOk = s_pokeLocal != null && s_createLocal != null;
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Bifrost.Land.ResolveHooks", ex);
                s_hooksOk = false;
            }

            // The outcome is logged at most once per process, whether or not the hooks were found.
            if (s_hooksLogged)
            {
                return;
            }

            s_hooksLogged = true;
            if (s_hooksOk)
            {
                MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Land preload hooks ok poke=" + s_pokeLocal.Name + "(" +
                                                 s_pokeLocal.GetParameters()[0].ParameterType.Name + ") create=" + s_createLocal.Name);
                return;
            }

            MagiaRunicznaPlugin.Log?.LogWarning("Bifrost.Land preload hooks missing poke=" + (s_pokeLocal != null) +
                                                " create=" + (s_createLocal != null) + " — settle on known dest");
        }

        /// <summary>
        /// Checks run in order, so a missing zone wins over everything else. For example,
        /// zoneLoaded true with heightKnown false gives ZoneNoColliders, and all three true gives
        /// Ready.
        /// </summary>
        internal static LoadState Diagnose(Vector3 at, bool zoneLoaded, bool heightKnown, bool safe)
        {
            if (!zoneLoaded)
            {
                return LoadState.NoZone;
            }

            if (!heightKnown)
            {
                return LoadState.ZoneNoColliders;
            }

            if (safe)
            {
                return LoadState.Ready;
            }

            return LoadState.ReadyNoSafeLanding;
        }

        /// <summary>Asks the zone system to build the destination zone and records its load state.</summary>
        internal static void Preload(Vector3 at)
        {
            try
            {
                ResolveZoneHooks();
                float now = Time.time;
                // Positions within 1 m (squared distance < 1) count as the same target.
                // PreloadShouldRun decides with a 0.5 s interval whether this call is skipped.
                bool samePos = (at - s_preloadPos).sqrMagnitude < 1f;
                if (!MagiaBifrostAudit918Rules.PreloadShouldRun(now, s_preloadAt, 0.5f, samePos))
                {
                    return;
                }

                // The time and position are stored only after the throttle lets the call through,
                // so skipped calls do not push the next run back.
                s_preloadAt = now;
                s_preloadPos = at;
                ZoneSystem zs = ZoneSystem.instance;
                if (zs == null)
                {
                    NoteState(at, LoadState.NoZone);
                    return;
                }

                object zone = null;
                bool loaded = false;
                try
                {
                    zone = ZoneSystem.GetZone(at);
                }
                catch (Exception ex)
                {
                    MagiaLog.Site("Bifrost.Land.GetZone", ex);
                }

                try
                {
                    loaded = zs.IsZoneLoaded(at);
                }
                catch (Exception ex)
                {
                    MagiaLog.Site("Bifrost.Land.ZoneLoaded", ex);
                }

                if (s_hooksOk)
                {
                    try
                    {
                        if (s_pokeLocal != null)
                        {
                            ParameterInfo[] ps = s_pokeLocal.GetParameters();
                            // The poke argument is chosen from the bound method's parameter type.
                            // The zone object is passed when it fits that type or when the type
                            // name contains "Vector2"; otherwise the world position is passed.
                            if (ps.Length == 1 && zone != null && ps[0].ParameterType.IsInstanceOfType(zone))
                            {
                                s_pokeLocal.Invoke(zs, new object[] { zone });
                            }
                            else if (ps.Length == 1 && ps[0].ParameterType.Name.Contains("Vector2"))
                            {
                                s_pokeLocal.Invoke(zs, new object[] { zone });
                            }
                            else if (ps.Length == 1)
                            {
                                s_pokeLocal.Invoke(zs, new object[] { at });
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        MagiaLog.Site("Bifrost.Land.Poke", ex);
                    }

                    try
                    {
                        if (s_createLocal != null)
                        {
                            // The create hook always takes the world position, as required when it
                            // was bound.
                            s_createLocal.Invoke(zs, new object[] { at });
                        }
                    }
                    catch (Exception ex)
                    {
                        MagiaLog.Site("Bifrost.Land.CreateZone", ex);
                    }
                }

                bool heightKnown = false;
                try
                {
                    float h;
                    // Uses the same 80 m raised probe as TrySample, so the diagnosis matches what
                    // Resolve will see.
                    heightKnown = zs.GetSolidHeight(new Vector3(at.x, at.y + 80f, at.z), out h, 1);
                }
                catch (Exception ex)
                {
                    MagiaLog.Site("Bifrost.Land.HeightPre", ex);
                }

                bool safe = false;
                if (heightKnown)
                {
                    try
                    {
                        Vector3 land;
                        string why;
                        // A full Resolve is run only once the height is known. Its search over
                        // rings can cast many physics queries during a preload.
                        safe = Resolve(at, out land, out why) == Result.Safe;
                    }
                    catch (Exception ex)
                    {
                        MagiaLog.Site("Bifrost.Land.DiagResolve", ex);
                    }
                }

                // A known solid height also counts as a loaded zone, even if IsZoneLoaded reported
                // false.
                NoteState(at, Diagnose(at, loaded || heightKnown, heightKnown, safe));
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Bifrost.Land.Preload", ex);
            }
        }

        private static void NoteState(Vector3 at, LoadState st)
        {
            // log only on a transition or a >1 m move, so a parked cycle stays quiet
            bool moved = (at - s_lastStateAt).sqrMagnitude > 1f;
            if (st == s_lastState && !moved)
            {
                return;
            }
            // The state and position are stored only when a log line is written, so small drifts
            // add up until they pass 1 m from the last logged point.
            s_lastState = st;
            s_lastStateAt = at;
            MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Land state=" + st + " at=" + at.x.ToString("0.##") + "," +
                                             at.z.ToString("0.##") + " hooks=" + s_hooksOk);
        }
    }
}

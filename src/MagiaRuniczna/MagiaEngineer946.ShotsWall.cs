/*
 * Handles several Engineer 946 abilities: aiming shots, a lightning sweep, bolt spawning with
 * network echo, hit and burst effects, and a held shield wall that other players also see. AimShot
 * takes a ray from the screen centre and a raycast to find the aimed point, then turns the
 * muzzle-to-target line into a shot direction. SpawnBolt passes that result to SpawnBoltAt, which
 * creates the local bolt, shows a peer-visible copy and broadcasts an RPC that OnRpcShot replays
 * as effects on other clients. CastLightning sweeps a sphere along a direction and damages
 * characters and world objects once each, stopping at terrain, built pieces or solid layers.
 * TickWall runs every frame while the wall is held: it charges heat, lays out the plate, pulses
 * damage once a second and publishes an on/off flag in the player's ZDO, which TickPeerWalls reads
 * to mirror other players' walls.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Elegant end-game tool: beam cannon, broad lightning-shield wall, wide Grom bolt (eng8 keystone).
    /// </summary>
    internal static partial class MagiaEngineer946
    {
        /// <summary>
        /// Sweeps a 0.38 m sphere up to 45 m and returns the beam end, hit counts and spark points.
        /// Characters never stop the sweep; it passes through them. Terrain, pieces with a creator,
        /// and static_solid or Default colliders end it at the hit. With damage false it only
        /// gathers end and sparks, so it can serve as a preview; nChar and nWorld then stay 0. The
        /// sparks list is the shared s_beamSparks, so the next call clears and refills it.
        /// </summary>
        private static void CastLightning(
            Player p, Vector3 from, Vector3 dir, float lightning, float chop, float pick, float charge, bool damage, float heldSec,
            out Vector3 end, out int nChar, out int nWorld, out List<Vector3> sparks)
        {
            // The default end is the full reach. It is returned unchanged when no hit stops the
            // sweep.
            end = from + dir.normalized * 45f;
            nChar = 0;
            nWorld = 0;
            // The out list points at the same static buffer that was just cleared, so a caller
            // must read it before the next call.
            s_beamSparks.Clear();
            sparks = s_beamSparks;
            // A zero direction would make the sweep meaningless, so world forward is used for the
            // cast.
            if (dir.sqrMagnitude < 1e-8f)
            {
                dir = Vector3.forward;
            }

            dir.Normalize();
            float range = 45f;
            float rad = 0.38f;
            // If GetMask throws, the mask stays 0. Unity matches no layer against a 0 mask, so the
            // sweep then finds nothing and the method returns early.
            int mask = 0;
            try
            {
                mask = LayerMask.GetMask(
                    "character", "character_net", "character_ghost",
                    "Default", "Default_small", "piece", "piece_nonsolid",
                    "static_solid", "terrain", "hitbox");
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Engineer946.GromMask", ex);
            }

            int nh = 0;
            try
            {
                // The non-alloc cast writes into the fixed s_beamHits buffer and drops any hits
                // past its capacity. Unity returns these hits in no particular order, which is why
                // they are sorted next.
                nh = Physics.SphereCastNonAlloc(
                    from, rad, dir, s_beamHits, range, mask,
                    QueryTriggerInteraction.Ignore);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Engineer946.GromCast", ex);
            }
            if (nh <= 0)
            {
                return;
            }

            if (nh > s_beamHits.Length)
            {
                nh = s_beamHits.Length;
            }
            // The loop breaks at the first blocker it meets, so the order set here decides which
            // hits before that blocker get damaged.
            Array.Sort(s_beamHits, 0, nh, s_hitDist);

            // One character or object can present several colliders along the sweep. These sets
            // make each one count once per cast.
            s_beamSeenCh.Clear();
            s_beamSeenWorld.Clear();

            // farthest is the cut-off distance. It only drops at a blocker, and each such
            // assignment is followed by a break.
            float farthest = range;
            for (int i = 0; i < nh; i++)
            {
                RaycastHit h = s_beamHits[i];
                if (h.collider == null)
                {
                    continue;
                }
                // Walls, swarm objects, players, dead characters and pets or summons are ignored
                // entirely and neither take damage nor block.
                if (AimSkipCol(h.collider, p))
                {
                    continue;
                }
                float d = h.distance;
                if (d > farthest + 0.05f)
                {
                    continue;
                }

                int lay = h.collider.gameObject.layer;
                bool terrain = false;
                try
                {
                    terrain = lay == LayerMask.NameToLayer("terrain");
                }
                catch (Exception ex)
                {
                    MagiaLog.Site("Engineer946.GromTerrain", ex);
                }

                // GetComponentInParent resolves hitbox or child colliders to the owning Character.
                Character ch = h.collider.GetComponentInParent<Character>();
                if (ch != null)
                {
                    if (p != null && ch == (Character)p)
                    {
                        continue; // LOS through your own body
                    }
                    // Characters that MayHarm rejects are skipped, and the beam keeps going past
                    // them.
                    if (!MayHarm(ch, p))
                    {
                        continue;
                    }
                    // The dedupe key prefers the ZNetView instance ID and falls back to the
                    // Character's own. If the lookup throws, the Character ID is still used, so
                    // the target is not lost.
                    int cid = 0;
                    try
                    {
                        ZNetView cz = ch.GetComponent<ZNetView>();
                        cid = cz != null ? cz.GetInstanceID() : ch.GetInstanceID();
                    }
                    catch (Exception ex)
                    {
                        MagiaLog.Site("Engineer946.GromCharId", ex);
                        cid = ch.GetInstanceID();
                    }
                    if (!s_beamSeenCh.Add(cid))
                    {
                        continue;
                    }
                    // A spark is recorded for every new character, even when damage is off, so
                    // previews show where the beam would hit.
                    sparks.Add(h.point);
                    if (damage)
                    {
                        // Only lightning damage is dealt here. The last argument scales with
                        // charge: 22 at charge 0, rising linearly to 30 at charge 1.
                        Hit(ch, p, 0f, 0f, 0f, lightning, dir, 22f + 8f * charge);
                        // Ingame.17 — near-max Grom splash burn/frost off Flow (not the bolt).
                        if (MagiaEngineer957Rules.GromNearMax(heldSec))
                        {
                            Eng958GromAffix.Apply(ch, p, dir);
                        }
                        nChar++;
                    }
                    continue;
                }

                // Terrain ends the sweep at the strike point, and later hits are ignored.
                if (terrain)
                {
                    // Rock wall: stop beam on terrain strike.
                    farthest = d;
                    end = h.point;
                    sparks.Add(h.point);
                    break;
                }

                // Trees win over logs, and either wins over a generic Destructible. Mine rocks are
                // resolved separately; MineRock5 is preferred over MineRock.
                Component tb = h.collider.GetComponentInParent<TreeBase>();
                if (tb == null)
                {
                    tb = h.collider.GetComponentInParent<TreeLog>();
                }
                Component dest =
                    tb != null ? tb : h.collider.GetComponentInParent<Destructible>();
                MineRock5 mine5 = h.collider.GetComponentInParent<MineRock5>();
                Component mineB =
                    mine5 != null ? (Component)mine5 : h.collider.GetComponentInParent<MineRock>();
                Piece pc = h.collider.GetComponentInParent<Piece>();
                if (pc != null)
                {
                    try
                    {
                        // A piece with a nonzero creator blocks the beam without taking damage.
                        // Pieces with creator 0, or where the lookup throws, fall through to the
                        // world-object and solid-layer checks.
                        if (pc.GetCreator() != 0L)
                        {
                            farthest = d;
                            end = h.point;
                            sparks.Add(h.point);
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        MagiaLog.Site("Engineer946.GromPiece", ex);
                    }
                }

                // When an object resolves to both a destructible and a mine rock, the destructible
                // is the one damaged.
                Component hit = dest != null ? dest : mineB;
                if (hit != null)
                {
                    // World objects, like characters, never stop the beam. Repeated colliders of
                    // the same object are skipped silently.
                    int wid = hit.GetInstanceID();
                    if (s_beamSeenWorld.Add(wid))
                    {
                        sparks.Add(h.point);
                        if (damage)
                        {
                            try
                            {
                                // The IDestructible cast relies on each resolved component type
                                // implementing it. Any failure in building or applying the hit is
                                // logged, and nWorld is not counted for that object.
                                HitData hd = BeamWorldHit(
                                    lightning, chop, pick, h.point, dir, p, h.collider);
                                ((IDestructible)hit).Damage(hd);
                                nWorld++;
                                try
                                {
                                    // The global counter sits in its own try, so a failure there
                                    // still lets the note below be written.
                                    MagiaWorldHit.Hits++;
                                }
                                catch (Exception ex)
                                {
                                    MagiaLog.Site("Engineer946.GromHits", ex);
                                }
                                // Keeps a readable record of the last world hit and its three
                                // damage values for inspection.
                                TestLastWorldNote = "Gromnica: świat "
                                    + hit.GetType().Name
                                    + " chop " + chop.ToString("0")
                                    + " kilof " + pick.ToString("0")
                                    + " piorun " + lightning.ToString("0");
                            }
                            catch (Exception ex)
                            {
                                MagiaLog.Site("Engineer946.GromWorld", ex);
                            }
                        }
                    }
                    continue;
                }

                // Of the remaining hits, only static_solid and Default layers block.
                // Default_small, piece_nonsolid and bare hitbox colliders are passed through.
                bool solid = false;
                try
                {
                    solid = lay == LayerMask.NameToLayer("static_solid")
                        || lay == LayerMask.NameToLayer("Default");
                }
                catch (Exception ex)
                {
                    MagiaLog.Site("Engineer946.GromSolid", ex);
                }
                if (solid)
                {
                    farthest = d;
                    end = h.point;
                    sparks.Add(h.point);
                    break;
                }
            }

            // Snaps the end onto the beam axis at the cut-off distance. The sphere-cast point may
            // sit up to the radius off-axis. Example: a terrain hit 12 m away sets end to from +
            // dir*12 rather than the contact point.
            if (farthest < range - 0.01f)
            {
                end = from + dir * farthest;
            }
        }

        /// <summary>
        /// Builds the world-object hit: negative damage inputs are clamped to 0, tool tier is fixed
        /// at 2, and the hit cannot be dodged but can be blocked. The attacker is attached only
        /// when one is given.
        /// </summary>
        private static HitData BeamWorldHit(
            float lightning, float chop, float pick, Vector3 point, Vector3 dir, Character atk,
            Collider col)
        {
            HitData h = new HitData();
            h.m_damage.m_lightning = Mathf.Max(0f, lightning);
            h.m_damage.m_chop = Mathf.Max(0f, chop);
            h.m_damage.m_pickaxe = Mathf.Max(0f, pick);
            h.m_toolTier = 2;
            h.m_point = point;
            h.m_dir = dir.sqrMagnitude > 1e-8f ? dir.normalized : Vector3.forward;
            h.m_pushForce = 25f;
            h.m_hitType = HitData.HitType.PlayerHit;
            h.m_hitCollider = col;
            h.m_dodgeable = false;
            h.m_blockable = true;
            if (atk != null)
            {
                h.SetAttacker(atk);
            }
            return h;
        }

        // ================= Gromnica (eng9) =================
        private static void PlayGromFx(Vector3 from, Vector3 to, float charge)
        {
        }

        /// <summary>
        /// Returns true only when a ZNetScene exists and has a prefab registered under the name.
        /// Any exception yields false.
        /// </summary>
        private static bool HasFx(string name)
        {
            try
            {
                return ZNetScene.instance != null
                    && ZNetScene.instance.GetPrefab(name) != null;
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Engineer946.HasFx", ex);
                return false;
            }
        }

        /// <summary>
        /// Chooses the shot origin and direction so a bolt leaving the muzzle travels toward what
        /// the crosshair covers, not parallel to the camera. A null player leaves the defaults:
        /// muzzle at zero and direction forward.
        /// </summary>
        private static void AimShot(
            Player p, int kind, out Vector3 muzzle, out Vector3 dir, out Vector3 aim)
        {
            muzzle = Vector3.zero;
            dir = Vector3.forward;
            aim = Vector3.zero;
            if (p == null)
            {
                return;
            }
            Eng957AimArm.Snap(p);
            Vector3 eye = p.GetEyePoint();
            Vector3 origin = eye;
            Vector3 look = p.GetLookDir();
            try
            {
                // The viewport-centre ray is the crosshair line. If no camera is found or this
                // throws, origin and look stay at the eye point and look direction.
                GameCamera gc = GameCamera.instance;
                Camera cam = null;
                if (gc != null)
                {
                    cam = gc.GetComponent<Camera>();
                    if (cam == null)
                    {
                        cam = gc.GetComponentInChildren<Camera>();
                    }
                }
                if (cam != null)
                {
                    Ray r = cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
                    origin = r.origin;
                    look = r.direction;
                }
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Engineer946.Cam", ex);
            }
            // A degenerate look vector falls back to the body's facing so the normalize and the
            // ray below stay valid.
            if (look.sqrMagnitude < 1e-6f)
            {
                look = p.transform.forward;
            }
            look.Normalize();

            // Authoritative barrel tip — shaping may add small hand-slot nudge only (Ingame.14 §(a)).
            if (!TryMuzzle(p, kind, out muzzle))
            {
                // Without a weapon muzzle, the shot starts 0.7 m ahead of the eye along the look
                // ray.
                muzzle = eye + look * 0.7f;
            }
            int mask = 0;
            try
            {
                mask = MagiaBeam.AimMask();
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Engineer946.AimMask", ex);
            }
            // A 0 mask from AimMask, whether returned or left by an exception, is replaced by this
            // fixed set of world and character layers.
            if (mask == 0)
            {
                mask = LayerMask.GetMask(
                    "Default", "Default_small", "static_solid", "piece", "piece_nonsolid",
                    "terrain", "hitbox", "character", "character_net", "character_ghost");
            }
            bool haveAim = false;
            // With no usable hit, the aim point is 60 m along the crosshair ray, matching the
            // raycast length.
            Vector3 aimPt = origin + look * 60f;
            try
            {
                // Raycast results are unordered, so the loop keeps the nearest accepted hit in
                // best. Skipped colliders don't stop the search, so the crosshair sees through
                // them to what lies behind.
                int n = Physics.RaycastNonAlloc(origin, look, s_aimHits, 60f, mask,
                    QueryTriggerInteraction.Ignore);
                float best = float.MaxValue;
                if (n > 0)
                {
                    if (n > s_aimHits.Length)
                    {
                        n = s_aimHits.Length;
                    }
                    for (int i = 0; i < n; i++)
                    {
                        RaycastHit h = s_aimHits[i];
                        if (h.collider == null || h.distance >= best)
                        {
                            continue;
                        }
                        if (AimSkipCol(h.collider, p))
                        {
                            continue; // your character / wall / hostile summon — no self-hit
                        }
                        best = h.distance;
                        haveAim = true;
                        aimPt = h.point;
                    }
                }
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Engineer946.AimCast", ex);
            }
            // AAA aim cone — near collimation so mid-air bolts fly where the crosshair points.
            MagiaEngineer957Rules.ShotDir(
                muzzle.x, muzzle.y, muzzle.z, origin.x, origin.y, origin.z, look.x, look.y, look.z,
                haveAim, aimPt.x, aimPt.y, aimPt.z,
                out float dx, out float dy, out float dz);
            // A zero result from ShotDir falls back to the plain look direction.
            dir = new Vector3(dx, dy, dz);
            if (dir.sqrMagnitude < 1e-8f)
            {
                dir = look;
            }
            dir.Normalize();
            aim = haveAim ? aimPt : (origin + look * 60f);
            // These fields snapshot the last shot. TestWorldHitsAtShot stores the world-hit
            // counter at shot time, so a later read of MagiaWorldHit.Hits can be compared against
            // it.
            TestLastMuzzle = muzzle;
            TestLastDir = dir;
            TestLastAim = aim;
            try
            {
                TestWorldHitsAtShot = MagiaWorldHit.Hits;
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Engineer946.TestWorldHits", ex);
            }
        }

        /// <summary>Skip the caster and carry-gear FX / wall / pets before aim.</summary>
        private static bool AimSkipCol(Collider col, Player p)
        {
            // A null collider counts as skipped.
            if (col == null)
            {
                return true;
            }
            try
            {
                // The name test walks the whole parent chain, so any child under a wall or swarm
                // root is skipped, and names match as substrings regardless of case.
                for (Transform t = col.transform; t != null; t = t.parent)
                {
                    string name = t.name;
                    if (name.IndexOf("MR_Eng946Wall", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                    // Thurisaz wall shares the LOS layer as architecture.
                    if (name.IndexOf("ThurisazWall", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                    if (name.IndexOf("MR957_Roj", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
                // Colliders that are not characters and did not match a name above are kept as
                // valid aim and beam targets.
                Character ch = col.GetComponentInParent<Character>();
                if (ch == null)
                {
                    return false;
                }
                // IsPlayer covers every player, not only the caster, so aim and the lightning
                // sweep pass through all players and corpses.
                if (ch == (Character)p || ch.IsPlayer() || ch.IsDead())
                {
                    return true;
                }
                return MagiaHostileFilter.IsPetOrSummon(ch);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Engineer946.AimSkip", ex);
                // On an exception the collider is treated as a normal target, not skipped.
                return false;
            }
        }

        /// <summary>
        /// Wraps TryMuzzleWorld. It returns false, with world left at zero, for a null player or
        /// when the lookup throws, so callers fall back to the eye-based muzzle.
        /// </summary>
        private static bool TryMuzzle(Player p, int kind, out Vector3 world)
        {
            world = default(Vector3);
            if (p == null)
            {
                return false;
            }
            try
            {
                return TryMuzzleWorld(p, kind, out world);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Engineer946.TryMuzzle", ex);
                return false;
            }
        }

        /// <summary>
        /// Runs AimShot, then spawns from the aimed muzzle and direction with local effects on.
        /// </summary>
        private static void SpawnBolt(
            Player p, int kind, float pierce, float frost, float blunt, float radius, float speed,
            float fire = 0f)
        {
            Vector3 muzzle, dir, aim;
            AimShot(p, kind, out muzzle, out dir, out aim);
            SpawnBoltAt(p, kind, pierce, frost, blunt, radius, speed, muzzle, dir, true, fire);
        }

        /// <summary>
        /// Creates the local bolt and makes it visible elsewhere in two ways: a peer-look bolt
        /// bound to the object, and a broadcast RPC for remote effects. Callers that supply their
        /// own muzzle can pass fx false to skip the local shot effect.
        /// </summary>
        private static void SpawnBoltAt(
            Player p, int kind, float pierce, float frost, float blunt, float radius, float speed,
            Vector3 muzzle, Vector3 dir, bool fx, float fire = 0f)
        {
            // Near-zero directions become world forward before normalizing, so LookRotation and
            // the bolt's travel stay defined.
            if (dir.sqrMagnitude < 0.0001f)
            {
                dir = Vector3.forward;
            }
            dir.Normalize();
            if (fx)
            {
                PlayShotFx(kind, muzzle, dir);
            }
            // The bolt is a plain local GameObject with no ZNetView added here. Peers learn of it
            // only through the two calls below.
            GameObject go = new GameObject("MR_Eng946Bolt");
            go.transform.position = muzzle;
            go.transform.rotation = Quaternion.LookRotation(dir);
            go.AddComponent<Eng946Bolt>().Init(p, kind, dir, speed, pierce, frost, blunt, radius, fire);
            // Ingame.8 review R1 — remote view must see the caster's projectile.
            try
            {
                Color pc, pgl;
                Palette(kind, out pc, out pgl);
                // The peer visual takes a 24 m segment along the direction. Its last argument is 1
                // for kind 2 and 0.4 for every other kind.
                MagiaPeerLook.Bolt(p, muzzle, muzzle + dir * 24f, pc, pgl, speed, go, 0, 0f,
                    kind == 2 ? 1f : 0.4f);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Engineer946.PeerBolt", ex);
            }
            try
            {
                EnsureRpc();
                if (ZRoutedRpc.instance != null)
                {
                    // Target 0L is ZRoutedRpc.Everybody, which also reaches the sender. OnRpcShot
                    // therefore drops its own session's echo.
                    ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcShot, kind, muzzle, dir, radius);
                }
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Engineer946.SendShot", ex);
            }
        }

        // ---------- RPC ----------
        private static void OnRpcShot(long sender, int kind, Vector3 pos, Vector3 dir, float radius)
        {
            // Network input is checked before use: non-finite radius, position or direction is
            // dropped, as is a near-zero direction.
            if (!MagiaTx.Finite(radius) || !MagiaTx.Finite(pos.x) || !MagiaTx.Finite(pos.y)
                || !MagiaTx.Finite(pos.z) || !MagiaTx.Finite(dir.x) || !MagiaTx.Finite(dir.y)
                || !MagiaTx.Finite(dir.z) || dir.sqrMagnitude < 1e-6f)
            {
                return;
            }
            // Only kinds 0 to 8 are accepted; anything else is ignored.
            if (kind < 0 || kind > 8)
            {
                return;
            }
            try
            {
                if (sender == ZDOMan.GetSessionID())
                {
                    return;
                }
                // Without a local player, for example on a dedicated server, no effects are
                // played.
                if (Player.m_localPlayer == null)
                {
                    return;
                }
                PlayShotFx(kind, pos, dir);
                // Kind 2 also plays the frost burst 8 m ahead of the shot position.
                if (kind == 2)
                {
                    PlayBurstFx(pos + dir.normalized * 8f);
                }
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Engineer946.OnShot", ex);
            }
        }

        /// <summary>
        /// Replays another player's Grom bolt from its endpoints. Charge is clamped to 0..1 for the
        /// bolt display, and the sender's own echo is dropped.
        /// </summary>
        private static void OnRpcGrom(long sender, Vector3 from, Vector3 to, float charge)
        {
            if (!MagiaTx.Finite(from.x) || !MagiaTx.Finite(to.x) || !MagiaTx.Finite(charge))
            {
                return;
            }
            try
            {
                if (sender == ZDOMan.GetSessionID())
                {
                    return;
                }
                Eng957GromnicaBolt.Show(from, to, Mathf.Clamp01(charge), null);
                PlayGromFx(from, to, charge);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Engineer946.OnGrom", ex);
            }
        }

        // ---------- FX helpers ----------
        private static void Palette(int kind, out Color core, out Color glow)
        {
            // Kinds 2, 4 and 5 have their own core and glow colours. Every other kind, including
            // 1, uses the amber fire default.
            if (kind == 2)
            {
                core = new Color(0.7f, 0.9f, 1f, 1f);
                glow = new Color(0.35f, 0.65f, 1f, 0.85f);
                return;
            }
            if (kind == 4)
            {
                core = new Color(1f, 0.88f, 0.45f, 1f);
                glow = new Color(0.9f, 0.7f, 0.2f, 0.8f);
                return;
            }
            if (kind == 5)
            {
                core = new Color(0.7f, 0.92f, 1f, 1f);
                glow = new Color(0.95f, 0.82f, 0.35f, 0.9f);
                return;
            }
            // Default: amber fire.
            core = new Color(1f, 0.75f, 0.3f, 1f);
            glow = new Color(0.95f, 0.45f, 0.1f, 0.85f);
        }

        private static void PlayShotFx(int kind, Vector3 pos, Vector3 dir)
        {
            Eng957Feel.PlayShot(kind, pos, dir);
            // Kind 1 adds the small spark burst on top of the shared shot effect, both locally and
            // on peers through OnRpcShot.
            if (kind == 1)
            {
                // Fire shot: small spark burst at the given position.
                FireSpark(pos);
            }
        }

        /// <summary>Fire Bolt impact — short spark stack (Ingame.27, eng18(a) sizing).</summary>
        internal static void FireSpark(Vector3 pos)
        {
            // Reuse the game's `sfx_fireball_hit` burst + spark cluster in MINIATURE.
            // Eng18(a): ~42% of a projectile fireball hit, field-ready but quieter.
            SpawnFx("vfx_HitSparks", pos);
            // Only the fireball sound prefab is shrunk. If it cannot be spawned, the hit sparks
            // above still play alone.
            GameObject pop = SpawnFxGo("sfx_fireball_hit", pos);
            if (pop == null)
            {
                return;
            }
            // Scaling the root doesn't change light intensity and may not change particle size, so
            // both get the same 0.42 factor below.
            pop.transform.localScale *= 0.42f;
            // Fade lights and particles as well as the scale.
            foreach (Light lt in pop.GetComponentsInChildren<Light>(true))
            {
                if (lt != null)
                {
                    lt.intensity *= 0.42f;
                }
            }
            foreach (ParticleSystem ps in pop.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (ps == null)
                {
                    continue;
                }
                ParticleSystem.MainModule m = ps.main;
                m.startSizeMultiplier *= 0.42f;
            }
        }

        private static void PlayBurstFx(Vector3 pos)
        {
            // Ice — game frost field.
            SpawnFx("vfx_frost_projectile_hit", pos);
            SpawnFx("sfx_frost_cast", pos);
        }

        private static void SpawnFx(string name, Vector3 pos)
        {
            SpawnFxGo(name, pos);
        }

        /// <summary>
        /// Returns the spawned instance, or null when there is no ZNetScene, no prefab by that
        /// name, or an exception. Instances are placed unparented with identity rotation.
        /// </summary>
        private static GameObject SpawnFxGo(string name, Vector3 pos)
        {
            try
            {
                if (ZNetScene.instance == null)
                {
                    return null;
                }
                GameObject pre = ZNetScene.instance.GetPrefab(name);
                if (pre == null)
                {
                    return null;
                }
                return UnityEngine.Object.Instantiate(pre, pos, Quaternion.identity);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Engineer946.Fx " + name, ex);
                return null;
            }
        }

        // ---------- Tarcza wall ----------
        private static void TickWall(Player p, bool want)
        {
            // Called every frame with the hold state. Releasing drops the wall with residual heat
            // and clears the ZDO flag; the flag is written even when no wall was up.
            if (!want)
            {
                if (s_wallOn)
                {
                    DropWall(true);
                }
                SetWallZdo(p, false);
                return;
            }
            // held includes this frame's time before the upkeep check, so the heat for this frame
            // is priced before it is committed.
            float held = s_wallHeld + Time.deltaTime;
            float upkeep = MagiaEngineer946Rules.ShieldHeat(TarczaUpkeep, TarczaRamp, held, 16f);
            float free = 0f;
            try
            {
                // The wall's current heat is added back because it is about to be replaced.
                // Example: Free 3, current heat 2, upkeep 4.5 gives 4.5 ≤ 5, so the wall stays. If
                // Free throws, only the current heat counts.
                free = MagiaEnergyEngineer946.Free() + s_heatT;
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Engineer946.WallFree", ex);
            }
            // Q21 — never drive heat past Free (no overheat wedge). Remainder joins residual path.
            if (upkeep > free + 0.0005f)
            {
                Msg("Ściana opada — za mało wolnego przepływu.",
                    "The wall falls — not enough free Flow.");
                DropWall(true);
                SetWallZdo(p, false);
                return;
            }
            // raised is true only on the first frame of a new hold. It triggers the raise effect
            // and an immediate damage pulse.
            bool raised = !s_wallOn;
            s_wallHeld += Time.deltaTime;
            s_heatT = upkeep;
            s_lastT = Time.time;
            s_wallOn = true;
            HoldHeat("eng:tarcza", s_heatT);
            // The wall is laid out again every frame so it follows the player's position and look.
            LayoutWall(ref s_wallFx, p, TarczaWidth, TarczaHeight, TarczaOffset);
            SetWallZdo(p, true);
            if (raised)
            {
                s_wallTick = 0f;
                // For the local player, s_wallGround was just set by LayoutWall. The player
                // position is used only if that ground is still near zero.
                Eng957Feel.PlayRaise(s_wallGround.sqrMagnitude > 0.01f
                    ? s_wallGround : p.transform.position);
                WallPulse(p);
            }
            else
            {
                // After the raise, pulses come once per accumulated second. The timer resets to 0
                // rather than subtracting, so leftover fractions are dropped.
                s_wallTick += Time.deltaTime;
                if (s_wallTick >= 1f)
                {
                    s_wallTick = 0f;
                    WallPulse(p);
                }
            }
        }

        /// <summary>
        /// Takes down the local wall. Ground and facing are copied before the state is cleared so
        /// the expiry effect can play where the wall stood.
        /// </summary>
        private static void DropWall(bool residual)
        {
            bool wasOn = s_wallOn;
            Vector3 ground = s_wallGround;
            Vector3 fwd = s_wallFwd;
            // With no recorded ground, the plate's root position is used instead.
            if (ground.sqrMagnitude < 1e-6f && s_wallFx != null && s_wallFx.Root != null)
            {
                ground = s_wallFx.Root.transform.position;
            }
            s_wallOn = false;
            s_wallHeld = 0f;
            s_wallTick = 0f;
            // Residual reuses the Engineer 8 heat path: the client clock still owns the burned
            // pool for the spec'd window instead of a hidden server-only timer disagreement.
            if (residual && TarczaResid > 0f && TarczaResidSec > 0f)
            {
                // Residual heat keeps at least TarczaResid held until s_residUntil. It applies
                // only when residual is requested and both settings are positive.
                s_heatT = Mathf.Max(s_heatT, TarczaResid);
                s_residUntil = Time.time + TarczaResidSec;
            }
            if (s_wallFx != null)
            {
                try
                {
                    if (s_wallFx.Root != null)
                    {
                        UnityEngine.Object.Destroy(s_wallFx.Root.gameObject);
                    }
                }
                catch (Exception ex)
                {
                    MagiaLog.Site("Engineer946.DropWall", ex);
                }
                s_wallFx = null;
            }
            // The expiry effect plays only if the wall was up, so repeated calls to DropWall are
            // silent.
            if (wasOn)
            {
                // Local snuff; connected peers thin out on ZDO removal (already owned by SetWallZdo).
                Eng957Feel.WallExpiry(Player.m_localPlayer, ground, fwd, true);
            }
        }

        /// <summary>
        /// Removes the local wall without residual heat and destroys every mirrored peer wall.
        /// </summary>
        private static void HideWalls()
        {
            DropWall(false);
            foreach (KeyValuePair<long, RuneOfThurisaz.ThurisazWallFx> kv in s_peerWall)
            {
                try
                {
                    if (kv.Value != null && kv.Value.Root != null)
                    {
                        UnityEngine.Object.Destroy(kv.Value.Root.gameObject);
                    }
                }
                catch (Exception ex)
                {
                    MagiaLog.Site("Engineer946.HidePeer", ex);
                }
            }
            s_peerWall.Clear();
        }

        /// <summary>
        /// Publishes the wall state as 1 or 0 under ZdoWall on the player's ZDO. It does nothing
        /// when the player has no valid net view.
        /// </summary>
        private static void SetWallZdo(Player p, bool on)
        {
            try
            {
                ZNetView nv = p != null ? MagiaAmuletWorn.NView(p) : null;
                ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                if (z == null)
                {
                    return;
                }
                z.Set(ZdoWall, on ? 1 : 0);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Engineer946.WallZdo", ex);
            }
        }

        /// <summary>
        /// Mirrors other players' walls from their ZDO flags. It creates or updates a plate while
        /// the flag is 1, removes it with an expiry effect when the flag drops, and cleans up
        /// entries for players no longer listed.
        /// </summary>
        private static void TickPeerWalls()
        {
            try
            {
                List<Player> ps = Player.GetAllPlayers();
                if (ps == null)
                {
                    return;
                }
                // alive collects the IDs seen in this pass, so entries for departed players can be
                // found afterwards.
                HashSet<long> alive = new HashSet<long>();
                Player local = Player.m_localPlayer;
                for (int i = 0; i < ps.Count; i++)
                {
                    Player o = ps[i];
                    if (o == null || o == local)
                    {
                        continue;
                    }
                    long id = o.GetPlayerID();
                    alive.Add(id);
                    bool on = false;
                    try
                    {
                        ZNetView nv = MagiaAmuletWorn.NView(o);
                        ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                        on = z != null && z.GetInt(ZdoWall, 0) == 1;
                    }
                    catch (Exception ex)
                    {
                        MagiaLog.Site("Engineer946.PeerZdo", ex);
                    }
                    if (!on)
                    {
                        RuneOfThurisaz.ThurisazWallFx off;
                        if (s_peerWall.TryGetValue(id, out off) && off != null)
                        {
                            Vector3 g = off.Root != null ? off.Root.transform.position : Vector3.zero;
                            Eng957Feel.WallExpiry(null, g, WallFwd(o), false);
                            try
                            {
                                if (off.Root != null)
                                {
                                    UnityEngine.Object.Destroy(off.Root.gameObject);
                                }
                            }
                            catch (Exception ex)
                            {
                                MagiaLog.Site("Engineer946.PeerDrop", ex);
                            }
                            s_peerWall.Remove(id);
                        }
                        continue;
                    }
                    RuneOfThurisaz.ThurisazWallFx fx;
                    // A missing or dead plate counts as fresh. LayoutWall recreates it, and only
                    // fresh plates play the raise effect.
                    bool fresh = !s_peerWall.TryGetValue(id, out fx) || fx == null || !fx.Alive;
                    LayoutWall(ref fx, o, TarczaWidth, TarczaHeight, TarczaOffset);
                    s_peerWall[id] = fx;
                    if (fresh && fx != null && fx.Root != null)
                    {
                        Eng957Feel.PlayRaise(fx.Root.transform.position);
                    }
                }
                // Keys are gathered first because the dictionary cannot be changed while it is
                // being enumerated.
                List<long> gone = new List<long>();
                foreach (KeyValuePair<long, RuneOfThurisaz.ThurisazWallFx> kv in s_peerWall)
                {
                    if (!alive.Contains(kv.Key))
                    {
                        gone.Add(kv.Key);
                    }
                }
                for (int i = 0; i < gone.Count; i++)
                {
                    RuneOfThurisaz.ThurisazWallFx rem = s_peerWall[gone[i]];
                    if (rem != null && rem.Root != null)
                    {
                        // A departed player's facing is unknown, so the expiry effect uses world
                        // forward.
                        Eng957Feel.WallExpiry(null, rem.Root.transform.position, Vector3.forward, false);
                    }
                    try
                    {
                        if (rem != null && rem.Root != null)
                        {
                            UnityEngine.Object.Destroy(rem.Root.gameObject);
                        }
                    }
                    catch (Exception ex)
                    {
                        MagiaLog.Site("Engineer946.PeerGone", ex);
                    }
                    s_peerWall.Remove(gone[i]);
                }
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Engineer946.PeerWalls", ex);
            }
        }

        /// <summary>
        /// Creates the plate when it is missing or dead, then places it offset ahead of the player
        /// along the flattened look direction. For the local player, ground and facing are also
        /// stored for TickWall and DropWall.
        /// </summary>
        private static void LayoutWall(ref RuneOfThurisaz.ThurisazWallFx fx, Player p, float width, float height, float offset)
        {
            if (p == null)
            {
                return;
            }
            if (fx == null || !fx.Alive)
            {
                fx = RuneOfThurisaz.ThurisazWallFx.Create(null, false, "MR_Eng946Wall");
            }
            if (fx == null)
            {
                return;
            }
            Vector3 fwdN = WallFwd(p);
            Vector3 ground = p.transform.position + fwdN * offset;
            if (p == Player.m_localPlayer)
            {
                s_wallGround = ground;
                s_wallFwd = fwdN;
            }
            // Yaw comes from atan2(x, z): facing (0,0,1) gives 0°, and (1,0,0) gives 90°.
            float yaw = Mathf.Atan2(fwdN.x, fwdN.z) * Mathf.Rad2Deg;
            // opaque 0.55 — solid protect plane (NOT emerald #01D758).
            fx.Layout(ground, yaw, width, height, 0.55f, 1f, 1f);
        }

        /// <summary>
        /// Flattens the look direction onto the ground plane. Looking straight up or down leaves
        /// almost nothing, so the body's forward is used instead.
        /// </summary>
        private static Vector3 WallFwd(Player p)
        {
            Vector3 fwd = p != null ? p.GetLookDir() : Vector3.forward;
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.0001f)
            {
                fwd = p != null ? p.transform.forward : Vector3.forward;
            }
            fwd.Normalize();
            return fwd;
        }

        /// <summary>Ingame.5: burn <b>enemies</b> inside the wall plate (NOT the raise tap).</summary>
        private static void WallPulse(Player p)
        {
            // A zero or negative TarczaDps disables the pulse entirely.
            if (p == null || TarczaDps <= 0f)
            {
                return;
            }
            float qual = MagiaEngineer957Rules.AtQuality(TarczaDps, 1f, ShieldQuality(p));
            Vector3 fwd = WallFwd(p);
            Vector3 ground = p.transform.position + fwd * TarczaOffset;
            Vector3 mid = ground + Vector3.up * (TarczaHeight * 0.5f);
            // The overlap sphere is a broad pass that encloses the plate. For example, width 4 and
            // height 3 give 4 × 0.65 + 0.8 = 3.4 m. WallTouches then does the exact plate test.
            float rad = Mathf.Max(TarczaWidth, TarczaHeight) * 0.65f + 0.8f;
            Collider[] cols = Physics.OverlapSphere(
                mid, rad, LayerMask.GetMask("character", "character_net", "character_ghost"));
            if (cols == null)
            {
                return;
            }
            long myId = p.GetPlayerID();
            HashSet<int> seen = new HashSet<int>();
            for (int i = 0; i < cols.Length; i++)
            {
                Character c = cols[i] != null ? cols[i].GetComponentInParent<Character>() : null;
                if (c == null || c == p || c.IsDead())
                {
                    continue;
                }
                // A character with several colliders in the sphere is hit only once per pulse.
                if (!seen.Add(c.GetInstanceID()))
                {
                    continue;
                }
                try
                {
                    // Only valid enemies of this player are burned. If the filter throws, the
                    // character is skipped.
                    if (!MagiaHostileFilter.IsValidEnemy(c, myId))
                    {
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    MagiaLog.Site("Engineer946.WallHost", ex);
                    continue;
                }
                Vector3 cm = c.GetCenterPoint();
                if (!MagiaEngineer957Rules.WallTouches(
                        cm.x, cm.y, cm.z, ground.x, ground.y, ground.z, fwd.x, fwd.z,
                        TarczaWidth, TarczaHeight, 0.55f))
                {
                    continue;
                }
                // The hit direction points from the player to the target. A target exactly at the
                // player's position uses the wall's forward instead.
                Vector3 hp = cm - p.transform.position;
                if (hp.sqrMagnitude < 0.0001f)
                {
                    hp = fwd;
                }
                HitWall(c, p, qual, hp.normalized, cm);
            }
        }
    }
}

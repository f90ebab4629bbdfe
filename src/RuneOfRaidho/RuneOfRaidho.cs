/*
 * Gathers the anchor destinations a player can pick from three sources, in this order: live anchor
 * objects, stored network objects of the RaidhoAnchor prefab, and an in-memory cache for the
 * current world. Each destination is identified by a long key derived from its ZDO id. Anything
 * seen live or as a ZDO is written back into the cache, so it can still be listed once it is no
 * longer loaded. The cache and the set of pillar-anchored keys are wiped whenever the world key
 * changes. The file also draws a fading set of line-renderer pillars, a spiral and a ground ring
 * around a point each frame. Finally, it builds a lifted flight route from the player's rigidbody,
 * trying several lift heights and falling back to the furthest clear partial path.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using MagiaRuniczna;
using Jotunn.Utils;
using System;
using UnityEngine;

namespace RuneOfRaidho
{
    /// <summary>
    /// One selectable destination. Key is the ZDO-derived key, and Live is set only when the
    /// destination came from a loaded anchor. The static members form a per-world cache shared by
    /// every caller.
    /// </summary>
    internal struct RaidhoAnchorDest
    {
        public long Key;
        public Vector3 Ground;
        public Quaternion Rot;
        public int Level;
        public RaidhoAnchor Live;
        public long OwnerPid;
        public string OwnerName;
        public string Name;

        /// <summary>
        /// Scan cursor for the iterative ZDO prefab query; it is reset to 0 before each full scan
        /// in CollectForRecall.
        /// </summary>
        private static int s_zdoIndex;
        /// <summary>
        /// Incremented each time EnsureWorld detects a different world key, so callers can tell
        /// that cached data was dropped.
        /// </summary>
        internal static int WorldResets;

        private static readonly System.Collections.Generic.List<ZDO> s_zdoBuf = new System.Collections.Generic.List<ZDO>(32);
        /// <summary>
        /// Cache of destinations seen this session, keyed like RaidhoAnchorDest.Key and cleared on
        /// a world change.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<long, Mem> s_remembered = new System.Collections.Generic.Dictionary<long, Mem>(16);
        private static string s_worldKey = "";
        /// <summary>
        /// Keys of anchors flagged as pillar anchors, filled by AddLive and AddZdo and cleared on a
        /// world change.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<long> s_pillarKeys = new System.Collections.Generic.HashSet<long>();

        private struct Mem
        {
            public string Name;
            public Vector3 Ground;
            public long OwnerPid;
            public string OwnerName;
            public int Level;
        }

        /// <summary>
        /// Builds a string that identifies the current world: the world uid and name when a World
        /// object is available, otherwise the server peer's host name behind a fixed prefix. It
        /// returns an empty string when ZNet is absent or on any exception.
        /// </summary>
        internal static string CurrentWorldKey()
        {
            try
            {
                if (ZNet.instance == null) return "";
                World w = ZNet.instance.GetWorld();
                if (w != null) return w.m_uid + "|" + w.m_name;
                var sp = ZNet.instance.GetServerPeer();
                return "gosc|" + (sp != null && sp.m_socket != null ? sp.m_socket.GetHostName() : "");
            }
            catch (Exception e) { MagiaLog.Site("RaidhoMapPins.L199", e); return ""; }
        }

        internal static bool IsPillarKey(long key) { return key != 0L && s_pillarKeys.Contains(key); }
        internal static void MarkPillar(long key) { if (key != 0L) s_pillarKeys.Add(key); }

        /// <summary>
        /// Must run before the cache is read or written. When the world key differs from the last
        /// one seen, it drops the remembered anchors, the pillar keys and the server list. Because
        /// an absent ZNet yields an empty key, leaving a world also clears everything on the next
        /// call.
        /// </summary>
        internal static void EnsureWorld()
        {
            string k = CurrentWorldKey();
            if (k == s_worldKey) return;
            s_pillarKeys.Clear();
            // The log line is skipped only on the very first switch from the initial empty key
            // while nothing is remembered.
            if (s_remembered.Count > 0 || s_worldKey.Length > 0)
                RuneOfRaidhoPlugin.Log?.LogInfo("Raidho: nowy świat (" + k + "), zapomniano " + s_remembered.Count + " kotwic z poprzedniego");
            s_remembered.Clear();
            RaidhoServerList.ResetForWorld();
            s_worldKey = k;
            WorldResets++;
        }

        internal static int RememberedCount { get { return s_remembered.Count; } }

        public static void Remember(long key, Vector3 ground, long ownerPid, string ownerName, int level)
        {
            Remember(key, ground, ownerPid, ownerName, level, null);
        }

        /// <summary>
        /// Stores or overwrites the cache entry for key after normalising it: an empty owner name
        /// becomes "?", level is at least 1, and an empty name keeps the previously stored name or
        /// falls back to "Kotwica". Nothing is stored without ZNet or for key 0.
        /// </summary>
        public static void Remember(long key, Vector3 ground,
                                    long ownerPid, string ownerName, int level, string name)
        {
            // Runs first so that a world change wipes the old entries before this one is added,
            // instead of mixing worlds.
            EnsureWorld();
            if (ZNet.instance == null) return;
            if (key == 0) return;
            Mem staryM;
            s_remembered[key] = new Mem
            {
                Ground   = ground,
                OwnerPid = ownerPid,
                OwnerName = string.IsNullOrEmpty(ownerName) ? "?" : ownerName,
                Level    = Mathf.Max(1, level),
                Name     = !string.IsNullOrEmpty(name) ? name
                             : (s_remembered.TryGetValue(key, out staryM) && !string.IsNullOrEmpty(staryM.Name) ? staryM.Name : "Kotwica")
            };
        }

        public static void Remember(long key, Vector3 ground)
        {
            Remember(key, ground, 0L, "?", 1);
        }

        public static void Forget(long key)
        {
            if (key == 0) return;
            s_remembered.Remove(key);
        }

        /// <summary>
        /// Looks the key up among active, non-dispelling live anchors first, which gives the real
        /// rotation and a Live reference. It then falls back to the cache, which has identity
        /// rotation and Live null. ZDOs are not consulted here.
        /// </summary>
        internal static bool TryResolveByKey(long key, out RaidhoAnchorDest dest)
        {
            dest = default(RaidhoAnchorDest);
            if (key == 0) return false;
            EnsureWorld();
            for (int i = 0; i < RaidhoAnchor.s_all.Count; i++)
            {
                RaidhoAnchor a = RaidhoAnchor.s_all[i];
                if (a == null || !a.IsActive || a.IsDispelling) continue;
                if (a.ZdoKey == key)
                {
                    dest = new RaidhoAnchorDest
                    {
                        Name      = a.PortalName, Key = key,
                        Ground    = a.GroundCenter, Rot = a.transform.rotation,
                        Level     = a.Level, Live = a,
                        OwnerPid  = a.OwnerPid, OwnerName = a.OwnerName
                    };
                    return true;
                }
            }
            Mem m;
            if (s_remembered.TryGetValue(key, out m))
            {
                dest = new RaidhoAnchorDest
                {
                    Name      = m.Name, Key = key,
                    Ground    = m.Ground, Rot = Quaternion.identity,
                    Level     = m.Level, Live = null,
                    OwnerPid  = m.OwnerPid, OwnerName = m.OwnerName
                };
                return true;
            }
            return false;
        }

        /// <summary>
        /// Packs the user id into the upper 32 bits and XORs in the object id; for example UserID 5
        /// and ID 7 give 5·2^32 ^ 7 = 21474836487. Both KeyOf overloads must stay identical because
        /// keys from live anchors and ZDOs are compared against each other.
        /// </summary>
        internal static long KeyOf(ZDOID uid)
        {
            return ((long)uid.UserID << 32) ^ (long)uid.ID;
        }

        public static long KeyOf(ZDO zdo)
        {
            if (zdo == null) return 0L;
            try { ZDOID id = zdo.m_uid; return (long)id.UserID << 32 ^ (long)id.ID; }
            catch (Exception e) { MagiaLog.Site("RaidhoMapPins.L254", e); return 0L; }
        }

        /// <summary>
        /// Linear duplicate check. The lists are small, and it stops a ZDO or cached entry being
        /// added twice when the same anchor was already added from a live object.
        /// </summary>
        private static bool AlreadyHas(System.Collections.Generic.List<RaidhoAnchorDest> into, long key)
        {
            for (int i = 0; i < into.Count; i++)
                if (into[i].Key == key) return true;
            return false;
        }

        /// <summary>
        /// Also refreshes the cache from the live anchor, so its current name, level and position
        /// survive after it unloads.
        /// </summary>
        private static void AddLive(System.Collections.Generic.List<RaidhoAnchorDest> into, RaidhoAnchor a)
        {
            long key = a.ZdoKey, pid = a.OwnerPid;
            string owner = a.OwnerName, nm = a.PortalName;
            Remember(key, a.GroundCenter, pid, owner, a.Level, nm);
            if (a.IsPillar) MarkPillar(key);
            into.Add(new RaidhoAnchorDest
            {
                Name = nm, Key = key, Ground = a.GroundCenter, Rot = a.transform.rotation,
                Level = a.Level, Live = a, OwnerPid = pid, OwnerName = owner
            });
        }

        /// <summary>
        /// The ZDO stores the glyph position, so ground is recovered by subtracting glyphH straight
        /// down. Missing fields default to owner "?", level 1 and name "Kotwica", and the result is
        /// cached like a live anchor.
        /// </summary>
        private static void AddZdo(System.Collections.Generic.List<RaidhoAnchorDest> into,
                                   ZDO zdo, float glyphH)
        {
            long key = KeyOf(zdo);
            if (key == 0 || AlreadyHas(into, key)) return;
            long pid = zdo.GetLong("ror_owner_pid", 0L);
            string owner = zdo.GetString("ror_owner_name", "");
            if (string.IsNullOrEmpty(owner)) owner = "?";
            int lvl = Mathf.Max(1, zdo.GetInt("ror_level", 1));
            Vector3 ground = zdo.GetPosition() - Vector3.up * glyphH;
            string zn = zdo.GetString("ror_name", "");
            if (string.IsNullOrEmpty(zn)) zn = "Kotwica";
            Remember(key, ground, pid, owner, lvl, zn);
            if (MagiaRuniczna.CircleLifetime.IsPillarAnchored(zdo)) MarkPillar(key);
            into.Add(new RaidhoAnchorDest
            {
                Name = zn, Key = key, Ground = ground, Rot = zdo.GetRotation(),
                Level = lvl, Live = null, OwnerPid = pid, OwnerName = owner
            });
        }

        public static void CollectMine(long pid, System.Collections.Generic.List<RaidhoAnchorDest> into)
        {
            CollectForRecall(pid, false, into);
        }

        /// <summary>
        /// Clears into and refills it with destinations owned by pid, or with anchors of any owner
        /// when includeOthers is true. A pid of 0 yields an empty list. Anchors with owner pid 0
        /// are never taken from live objects or ZDOs.
        /// </summary>
        public static void CollectForRecall(long pid, bool includeOthers,
                                            System.Collections.Generic.List<RaidhoAnchorDest> into)
        {
            into.Clear();
            EnsureWorld();
            if (pid == 0) return;
            // The server list request is triggered here even though its result is not read in this
            // method.
            RaidhoServerList.RequestIfDue();

            // 1) Żywe kotwice
            for (int i = 0; i < RaidhoAnchor.s_all.Count; i++)
            {
                // Step 1 adds loaded anchors; the owner filter runs before the zero-owner check,
                // but both must pass.
                RaidhoAnchor a = RaidhoAnchor.s_all[i];
                if (a == null || !a.IsActive || a.IsDispelling) continue;
                long op = a.OwnerPid;
                if (op != pid && !includeOthers) continue;
                if (op == 0) continue;   // (pid)0 = nikt
                AddLive(into, a);
            }

            // 2) ZDO z prefabem RaidhoAnchor (nie wczytane / inna sesja)
            try
            {
                if (ZDOMan.instance != null)
                {
                    // The shared buffer and cursor are reset so each call scans the whole prefab
                    // list. The query returns true once finished, and the guard caps the loop at
                    // 512 calls so it cannot spin forever.
                    s_zdoBuf.Clear();
                    s_zdoIndex = 0;
                    int guard = 0;
                    while (guard++ < 512)
                    {
                        if (ZDOMan.instance.GetAllZDOsWithPrefabIterative("RaidhoAnchor", s_zdoBuf, ref s_zdoIndex)) break;
                    }

                    // Falls back to 1.05 when the config entry has not been created yet.
                    float glyphH = RuneOfRaidhoPlugin.GlyphHeight != null ? RuneOfRaidhoPlugin.GlyphHeight.Value : 1.05f;
                    for (int i = 0; i < s_zdoBuf.Count; i++)
                    {
                        ZDO zdo = s_zdoBuf[i];
                        if (zdo == null || !zdo.IsValid()) continue;
                        // Dispelled anchors are skipped here, matching the IsDispelling check used
                        // for live anchors.
                        if (zdo.GetBool("ror_dispelled", false)) continue;
                        long op = zdo.GetLong("ror_owner_pid", 0L);
                        if (op == 0) continue;                       // (pid)0 → nikt
                        if (op != pid && !includeOthers) continue;
                        AddZdo(into, zdo, glyphH);
                    }
                }
            }
            catch (Exception e) { MagiaLog.Site("RaidhoMapPins.CollectForRecall#1", e); }

            // 3) Zapamiętane w tej sesji destynacje
            foreach (System.Collections.Generic.KeyValuePair<long, Mem> kv in s_remembered)
            {
                // Step 3 adds cached entries not already collected in this call, for example
                // anchors whose ZDO is not present locally.
                if (AlreadyHas(into, kv.Key)) continue;
                Mem m = kv.Value;
                // Entries with a known owner follow the same owner filter. Entries with owner 0
                // are shown only in the own-anchors view, and are then attributed to pid with the
                // name "Ty" when no name was stored.
                if (m.OwnerPid != 0)
                {
                    if (m.OwnerPid != pid && !includeOthers) continue;
                }
                else if (includeOthers) continue;
                into.Add(new RaidhoAnchorDest
                {
                    Name = string.IsNullOrEmpty(m.Name) ? "Kotwica" : m.Name, Key = kv.Key, Ground = m.Ground,
                    Rot = Quaternion.identity, Level = Mathf.Max(1, m.Level),
                    Live = null, OwnerPid = m.OwnerPid != 0 ? m.OwnerPid : pid,
                    OwnerName = string.IsNullOrEmpty(m.OwnerName) || m.OwnerName == "?"
                                ? (m.OwnerPid == pid || m.OwnerPid == 0 ? "Ty" : "?") : m.OwnerName
                });
            }
        }
    }

    /// <summary>
    /// Draws three tilted-free vertical glow lines, a spiral and a ground ring around a point. Tick
    /// must be called every frame, because the visibility fade and the rotation are driven by
    /// Time.deltaTime and Time.time. The GameObjects are created lazily on the first visible tick
    /// and reused afterwards.
    /// </summary>
    internal sealed class RaidhoPillars
    {
        private const int Count = 3;
        internal const float Scale = 0.5f;
        internal const float Height = 1.6f;
        private const int SpiralSteps = 28;
        private const int RingSteps = 36;
        /// <summary>
        /// One material shared by every instance; it is created on the first Style call and never
        /// destroyed.
        /// </summary>
        private static Material s_mat;

        private GameObject _root;
        private LineRenderer[] _lr = new LineRenderer[Count];
        private LineRenderer _spiral, _ring;
        private Gradient _grad = new Gradient();
        private GradientColorKey[] _ck = new GradientColorKey[4];
        private GradientAlphaKey[] _ak = new GradientAlphaKey[4];
        private Gradient _spiralGrad = new Gradient();
        private GradientColorKey[] _sck = new GradientColorKey[4];
        private GradientAlphaKey[] _sak = new GradientAlphaKey[4];
        /// <summary>
        /// Current visibility from 0 to 1. It eases toward the requested target and scales height,
        /// alpha and ring colour.
        /// </summary>
        private float _shown;

        internal void Tick(Vector3 ground, float target, float radius, float phase, bool anchor = false)
        {
            // target: 0 | 0.5 (dispel) | 1 (aktywna). Wejście szybciej niż zejście.
            target = Mathf.Clamp01(target);
            // Fading in takes 0.4 s from 0 to 1 at 2.5 per second, and fading out takes 0.8 s at
            // 1.25 per second.
            float spd = target > _shown ? 2.5f : 1.25f;
            _shown = Mathf.MoveTowards(_shown, target, Time.deltaTime * spd);
            // Below 0.01 the root is only deactivated, not destroyed, so the next fade-in reuses
            // the same objects.
            if (_shown < 0.01f)
            {
                if (_root != null && _root.activeSelf) _root.SetActive(false);
                return;
            }
            if (!Ensure()) return;
            if (!_root.activeSelf) _root.SetActive(true);

            float t = Time.time;
            // Pillars grow with visibility: at _shown 1 the height is 1.6, and at 0.5 it is 1.6 ×
            // 0.86 = 1.376.
            float h  = Height * (0.72f + 0.28f * _shown);
            float a  = 0.85f * _shown;

            FillAmber(_ck, _ak, a, 0.35f, 1f, 0.15f);
            _grad.SetKeys(_ck, _ak);

            for (int i = 0; i < Count; i++)
            {
                LineRenderer l = _lr[i];
                if (l == null) continue;
                // Hold anchor: the pillars are hidden while the anchor is held.
                l.enabled = !anchor;
                // 2.0943952 is 2π/3, so the three pillars sit 120° apart and the whole set turns
                // at 0.18 rad/s.
                float ang = phase + i * 2.0943952f + t * 0.18f;
                Vector3 u = ground + new Vector3(Mathf.Cos(ang) * radius * RaidhoPillars.Scale, 0.04f,
                                                 Mathf.Sin(ang) * radius * RaidhoPillars.Scale);
                l.SetPosition(0, u);
                l.SetPosition(1, u + Vector3.up * h);
                l.colorGradient = _grad;
            }
            // Spirala wokół promienia
            if (_spiral != null)
            {
                float swirl = t * 0.7f + phase;
                for (int i = 0; i < SpiralSteps; i++)
                {
                    // f runs from 0 to 1 over the 28 points, covering two full turns (4π). The
                    // radius shrinks from 0.95 to 0.28 of the scaled radius while the height rises
                    // to h, giving a narrowing coil.
                    float f = i / (float)(SpiralSteps - 1);
                    float ang = swirl + f * Mathf.PI * 4f;
                    float rr = radius * RaidhoPillars.Scale * Mathf.Lerp(0.95f, 0.28f, f);
                    _spiral.SetPosition(i, ground + new Vector3(Mathf.Cos(ang) * rr, 0.05f + f * h,
                                                                Mathf.Sin(ang) * rr));
                }
                // The spiral uses a fainter copy of the amber ramp whose tip alpha is 0, so its
                // top end fades out completely.
                FillAmber(_sck, _sak, a * 0.75f, 0.2f, 0.95f, 0.0f);
                _spiralGrad.SetKeys(_sck, _sak);
                _spiral.colorGradient = _spiralGrad;
            }
            // Okrąg na ziemi pod wszystkim
            if (_ring != null)
            {
                // The hold-anchor flag also hides the ring, but the spiral stays drawn.
                _ring.enabled = !anchor;
                // The ring sits 15% outside the pillar radius and turns at 0.25 rad/s. Its 36
                // points form a closed loop because Ensure sets loop to true.
                float rr = radius * 1.15f;
                for (int i = 0; i < RingSteps; i++)
                {
                    float ang = i / (float)RingSteps * Mathf.PI * 2f + t * 0.25f;
                    _ring.SetPosition(i, ground + new Vector3(Mathf.Cos(ang) * rr * RaidhoPillars.Scale, 0.03f,
                                                              Mathf.Sin(ang) * rr * RaidhoPillars.Scale));
                }
                Color rc = new Color(1f, 0.62f, 0.22f, 0.55f * _shown);
                _ring.startColor = new Color(0.45f, 0.12f, 0.03f, 0.25f * _shown);
                _ring.endColor = rc;
            }
        }

        /// <summary>
        /// Fills fixed colour keys from dark to pale at times 0, 0.35, 0.72 and 1. The alpha keys
        /// are a times the per-call factors at 0, 0.22 and 1, with a fixed 0.8 at 0.7; for example,
        /// the pillars use 0.35, 1 and 0.15.
        /// </summary>
        private static void FillAmber(GradientColorKey[] ck, GradientAlphaKey[] ak, float a,
                                      float a0, float aMid, float aTip)
        {
            ck[0] = new GradientColorKey(new Color(0.42f, 0.08f, 0.02f), 0.0f);   // ciemna lawa
            ck[1] = new GradientColorKey(new Color(0.92f, 0.28f, 0.06f), 0.35f);  // rdzeń
            ck[2] = new GradientColorKey(new Color(1f, 0.72f, 0.28f),    0.72f);  // płomień
            ck[3] = new GradientColorKey(new Color(1f, 0.96f, 0.82f),    1.0f);   // szczyt
            ak[0] = new GradientAlphaKey(a * a0,  0.0f);
            ak[1] = new GradientAlphaKey(a * aMid, 0.22f);
            ak[2] = new GradientAlphaKey(a * 0.8f, 0.7f);
            ak[3] = new GradientAlphaKey(a * aTip, 1.0f);
        }

        /// <summary>
        /// Releases the whole hierarchy and resets visibility so the next visible Tick rebuilds
        /// through Ensure.
        /// </summary>
        internal void Destroy()
        {
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null;
            _spiral = null;
            _ring = null;
            _shown = 0f;
        }

        /// <summary>
        /// Builds the root, kept across scene loads, with three 2-point pillar lines tapering from
        /// 0.08 to 0.0175, plus the spiral and the ring. If any step throws, the partly built
        /// hierarchy is destroyed and false makes Tick skip drawing.
        /// </summary>
        private bool Ensure()
        {
            if (_root != null) return true;
            try
            {
                _root = new GameObject("RaidhoPillars");
                UnityEngine.Object.DontDestroyOnLoad(_root);

                for (int i = 0; i < Count; i++)
                {
                    GameObject go = new GameObject("Pillar" + i);
                    go.transform.SetParent(_root.transform, false);
                    LineRenderer lr = go.AddComponent<LineRenderer>();
                    Style(lr, 2);
                    lr.startWidth = 0.080f;
                    lr.endWidth   = 0.0175f;
                    _lr[i] = lr;
                }
                GameObject sg = new GameObject("Spiral");
                sg.transform.SetParent(_root.transform, false);
                _spiral = sg.AddComponent<LineRenderer>();
                Style(_spiral, SpiralSteps);
                _spiral.widthMultiplier = 0.0225f;

                GameObject rg = new GameObject("Ring");
                rg.transform.SetParent(_root.transform, false);
                _ring = rg.AddComponent<LineRenderer>();
                Style(_ring, RingSteps);
                _ring.loop = true;
                _ring.widthMultiplier = 0.025f;
                return true;
            }
            catch { Destroy(); return false; }
        }

        /// <summary>
        /// World-space, view-aligned lines with shadows off. The position count must match the
        /// number of points Tick writes for each renderer.
        /// </summary>
        private static void Style(LineRenderer lr, int points)
        {
            lr.sharedMaterial = Mat();
            lr.useWorldSpace = true;
            lr.loop = false;
            lr.positionCount = points;
            lr.numCapVertices = 3;
            lr.numCornerVertices = 2;
            lr.alignment = LineAlignment.View;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
        }

        private static Material Mat()
        {
            if (s_mat != null) return s_mat;
            // Uses the first shader found among the three names.
            Shader sh = Shader.Find("Sprites/Default")
                     ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended Premultiply")
                     ?? Shader.Find("Unlit/Color");
            s_mat = new Material(sh) { name = "RaidhoPillarGlow", hideFlags = HideFlags.HideAndDontSave };
            return s_mat;
        }
    }

    internal static class RaidhoRoute
    {
        /// <summary>
        /// Builds a waypoint path of length range from the player's rigidbody. Unless aimed is set,
        /// the direction is first passed through RaidhoFlight.LaunchDirection. Returns false when
        /// there is no rigidbody, the direction is near zero, or no route gets at least 1 m along
        /// the direction.
        /// </summary>
        internal static bool TryBuild(Player player, Vector3 direction, float range,
                                      out Vector3[] route, bool aimed = false)
        {
            route = null;
            Rigidbody body = player != null ? player.GetComponent<Rigidbody>() : null;
            if (body == null || direction.sqrMagnitude < 0.01f) return false;
            Vector3 start = body.position;
            direction = aimed ? direction.normalized
                              : RaidhoFlight.LaunchDirection(player, start, direction.normalized);
            Vector3 end = start + direction * range;
            RaycastHit hit;
            // For non-aimed, roughly level launches, the end point snaps to 0.12 m above the
            // ground found by a 6 m downward ray. This applies only when the surface normal's y is
            // at least 0.5, meaning the slope is no steeper than 60°.
            if (!aimed && direction.y < 0.15f &&
                Physics.Raycast(RaidhoBlink.ProbeFrom(end, 3f), Vector3.down, out hit, 6f,
                                RaidhoBlink.Mask(), QueryTriggerInteraction.Ignore) &&
                hit.normal.y >= 0.5f) end = hit.point + Vector3.up * 0.12f;
            float distance = Vector3.Distance(start, end);
            int segments = RaidhoRouteRules.Segments(distance);
            float liftMeters = RuneOfRaidhoPlugin.FlightLiftMeters;
            Vector3[] partial = null;
            float partialProgress = 0.0f;
            // Lift heights are tried from low to high, each capped by the configured lift, with a
            // flat path last. The first fully clear attempt wins.
            float[] attempts = new float[] {
                Mathf.Min(0.65f, liftMeters), Mathf.Min(1.50f, liftMeters), liftMeters, 0f };
            foreach (float lift in attempts)
            {
                Vector3[] candidate = new Vector3[segments + 1];
                candidate[0] = start;
                int filled = 1;
                for (int i = 1; i <= segments; i++)
                {
                    float t = i / (float)segments;
                    Vector3 waypoint = Vector3.Lerp(start, end, t) +
                        Vector3.up * RaidhoRouteRules.Lift(t, range, lift);
                    Vector3 delta = waypoint - candidate[filled - 1];
                    float length = delta.magnitude;
                    float clear = RaidhoFlight.ClearDistance(player, candidate[filled - 1],
                                                             delta.normalized, length);
                    // On an obstruction, the clear part is kept only if it is longer than 0.2 m,
                    // and the attempt stops there in either case.
                    if (clear + 0.001f < length)
                    {
                        if (clear <= 0.20f) break;
                        candidate[filled] = candidate[filled - 1] + delta.normalized * clear;
                        filled++;
                        break;
                    }
                    candidate[filled++] = waypoint;
                }
                // Success needs every waypoint placed, the last one on the end point, and the end
                // point itself clear.
                if (filled == candidate.Length &&
                    Vector3.Distance(candidate[filled - 1], end) < 0.01f &&
                    RaidhoFlight.ClearAt(player, end))
                {
                    route = candidate;
                    return true;
                }
                if (filled > 1)
                {
                    // Progress is the distance travelled along the launch direction. A failed
                    // attempt is kept as the fallback only if it beats the previous best and its
                    // last point is clear.
                    float progress = Vector3.Dot(candidate[filled - 1] - start, direction);
                    if (progress > partialProgress && RaidhoFlight.ClearAt(player, candidate[filled - 1]))
                    {
                        partial = new Vector3[filled];
                        Array.Copy(candidate, partial, filled);
                        partialProgress = progress;
                    }
                }
            }
            // partialProgress starts at 0, so a partial path is accepted only when it reaches at
            // least 1 m along the direction.
            if (partialProgress < 1.0f) return false;
            route = partial;
            return true;
        }
    }

    internal static class RaidhoRouteRules
    {
        /// <summary>
        /// One segment per 2 m, clamped to between 2 and 24. For example, 7 m gives ceil(3.5) = 4,
        /// 1 m gives 2, and 100 m gives 24.
        /// </summary>
        internal static int Segments(float distance)
        {
            return Math.Max(2, Math.Min(24, (int)Math.Ceiling(distance / 2.0f)));
        }
        /// <summary>
        /// Returns height times a smoothstep of the distance to the nearer end, reaching full
        /// height within min(3, distance/2) of each end. For example, with distance 10, t = 0.1 and
        /// height 1.5: edge is 1, peak is 3 and arc is 1/3, so 1.5 × 7/27 ≈ 0.39. At t = 0.5 the
        /// result is the full 1.5.
        /// </summary>
        internal static float Lift(float t, float distance, float height)
        {
            t = Math.Max(0f, Math.Min(1f, t));
            float edge = Math.Min(t, 1.0f - t) * distance;
            float peak = Math.Max(0.01f, Math.Min(3f, distance * 0.5f));
            float arc = Math.Max(0f, Math.Min(1f, edge / peak));
            return Math.Max(0f, height) * arc * arc * (3f - 2f * arc);
        }
    }
}

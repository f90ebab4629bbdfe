/*
 * Drives a ritual in which a glowing body falls from the sky onto a networked ore object, with
 * impact timed from the object's launch timestamp in milliseconds at launch + 8000. Static rule
 * classes check landing spots, match five torches to star vertices, debit a wallet, time the
 * beacon and size the start pool. MagiaStarSky.Tick scans world objects that have a launch time
 * and spawns one visual per object, and its MagiaStarSkyDriver calls Frame every frame until the
 * beacon ends. MagiaStarOre keeps the rock hidden and unmineable until impact, and MagiaStarTorch
 * points a pulsing ray at its bound target.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Rytuał Gwiezdnej Bryły: reguły odległości, lądowania, znaków i portfela.
    /// </summary>
    internal static class MagiaStarRules
    {
        /// <summary>
        /// The distance band for a landing spot, and how far the water surface may sit above the
        /// ground; Landing checks both.
        /// </summary>
        internal const float MinDistance = 300f, MaxDistance = 500f, MaxWaterDepth = 1.0f;
        /// <summary>
        /// BeaconSeconds is multiplied by 1000L wherever it meets the millisecond clock, so 120 s
        /// becomes 120000 ms.
        /// </summary>
        internal const int BeaconSeconds = 120, TorchCount = 5, DefaultCost = 100, DefaultYield = 10;
        /// <summary>
        /// Fall duration; the sky, ore and tick code also use the literal 8000 ms for the same
        /// impact moment, so the two values must stay equal.
        /// </summary>
        internal const float FlightSeconds = 8f;
        /// <summary>
        /// The largest distance at which FiveTorches still counts a torch as standing on a star
        /// vertex.
        /// </summary>
        internal const float VertexTolerance = 0.65f;
        internal const float OfferingRadius = 1.1f;

        internal static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
        /// <summary>
        /// The holding state covers phase 1, and phase 2 only while it is not finalized; any other
        /// phase returns false.
        /// </summary>
        internal static bool HoldState(int phase, bool finalized) { return phase == 1 || (phase == 2 && !finalized); }
        internal static bool Position(float x, float y, float z) { return Finite(x) && Finite(y) && Finite(z); }
        /// <summary>
        /// Accepts a spot only if every input is finite, the distance is within 300–500, the water
        /// is at most 1 above the ground and the slope range is 0–2. Nothing may obstruct it. For
        /// example, water at 10.8 over ground at 10 passes, and NaN fails the finite checks first.
        /// </summary>
        internal static bool Landing(float distance, float ground, float water, float slopeRange, bool obstruction)
        {
            return Finite(distance) && Finite(ground) && Finite(water) && Finite(slopeRange) &&
                distance >= MinDistance && distance <= MaxDistance && water - ground <= MaxWaterDepth &&
                slopeRange >= 0f && slopeRange <= 2f && !obstruction;
        }
        /// <summary>
        /// Maps a 0–1 sample to a radius so that points spread evenly by area across the 300–500
        /// ring, because the squared radius is interpolated. Sample 0.5 gives sqrt(90000 +
        /// 0.5·160000) ≈ 412.3, and NaN counts as 0, giving 300.
        /// </summary>
        internal static float Radius(float sample) { return Mathf.Sqrt(300f * 300f + Clamp01(sample) * (500f * 500f - 300f * 300f)); }
        internal static float Clamp01(float v) { return Finite(v) ? Math.Max(0f, Math.Min(1f, v)) : 0f; }

        /// <summary>
        /// Tries to give each of the five star vertices (rows) its own torch (columns) within
        /// VertexTolerance, and on success selection holds the torch index for each vertex. A null
        /// or wrong-shaped matrix returns false at once and leaves selection as zeros rather than
        /// -1.
        /// </summary>
        internal static bool FiveTorches(float[,] distances, out int[] selection)
        {
            selection = new int[5];
            if (distances == null || distances.GetLength(0) != 5 || distances.GetLength(1) < 5) return false;
            for (int i = 0; i < 5; i++) selection[i] = -1;
            return Match(distances, selection, 0);
        }
        /// <summary>
        /// Depth-first backtracking: for the current vertex it tries each column in order and skips
        /// entries that are not finite, negative, too far, or already used by an earlier vertex,
        /// then recurses. A dead end resets the slot to -1, so the first complete assignment in
        /// column order wins and a failed search leaves every slot at -1.
        /// </summary>
        private static bool Match(float[,] d, int[] s, int vertex)
        {
            if (vertex >= 5) return true;
            for (int t = 0; t < d.GetLength(1); t++)
            {
                float dist = d[vertex, t];
                if (!Finite(dist) || dist < 0f || dist > MagiaStarRules.VertexTolerance) continue;
                bool used = false; for (int j = 0; j < vertex; j++) used |= s[j] == t; if (used) continue;
                s[vertex] = t; if (Match(d, s, vertex + 1)) return true; s[vertex] = -1;
            }
            return false;
        }
        /// <summary>
        /// Accepts current either still equal to before or already equal to before − amount, so
        /// repeating an applied debit gives the same result. With before 100 and amount 100,
        /// current 100 or 0 gives after 0, while current 50 fails and leaves after at 50.
        /// </summary>
        internal static bool Debit(int before, int current, int amount, out int after)
        {
            after = current;
            if (before < 1 || amount < 1 || amount > before || (current != before && current != before - amount)) return false;
            after = before - amount; return true;
        }
        /// <summary>
        /// True for the 120000 ms starting exactly at impact; an impact of 0 or less never shows a
        /// beacon.
        /// </summary>
        internal static bool Beacon(long now, long impact) { return impact > 0 && now >= impact && now - impact < BeaconSeconds * 1000L; }
        /// <summary>
        /// Valid when the clock is positive and either no expiry is set (until ≤ 0) or now is still
        /// before it.
        /// </summary>
        internal static bool Fresh(long now, long until) { return now > 0 && (until <= 0 || now < until); }
    }

    internal static class MagiaStarSky
    {
        /// <summary>
        /// Per-object visual state: the id and data it follows, the root that owns every visual,
        /// and the ball, trail and beacon lines.
        /// </summary>
        internal sealed class Sky { internal ZDOID Id; internal ZDO Data; internal GameObject Root; internal GameObject Ball; internal LineRenderer Trail; internal LineRenderer Beacon; }
        /// <summary>
        /// Keyed by object id, so each falling object gets at most one visual.
        /// </summary>
        private static readonly Dictionary<ZDOID, Sky> Active = new Dictionary<ZDOID, Sky>();
        /// <summary>
        /// A reusable buffer, needed because Active cannot be changed while it is being enumerated.
        /// </summary>
        private static readonly List<ZDOID> Remove = new List<ZDOID>();

        internal static void Tick()
        {
            // Visuals are skipped on a dedicated server.
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
            long now = MagiaStarRitual.Now;
            foreach (ZDO z in MagiaStarRitual.Scan("MagiaRuniczna_GwiezdnaBryla"))
            {
                long launch = z.GetLong("mr_star_launch494", 0);
                // Skips unlaunched objects, objects whose flight plus beacon (8000 + 120000 ms
                // after launch) is already over, and objects already shown.
                if (launch <= 0 || now >= launch + 8000 + MagiaStarRules.BeaconSeconds * 1000L || Active.ContainsKey(z.m_uid)) continue;
                GameObject go = new GameObject("GwiezdnyUpadek");
                Sky d = new Sky { Root = go, Data = z, Id = z.m_uid };
                d.Trail = MagiaStarRitual.Line(go.transform, "OgnistySlad", .70f, new Color(1f, .40f, .08f, .90f));
                d.Beacon = MagiaStarRitual.Line(go.transform, "DogasajacySlad", .70f, new Color(1f, .45f, .16f, .45f));
                d.Ball = GameObject.CreatePrimitive(PrimitiveType.Sphere); d.Ball.transform.SetParent(go.transform, false);
                // The sphere's collider is disabled and destroyed so that the purely visual ball
                // never collides.
                Collider c = d.Ball.GetComponent<Collider>(); c.enabled = false; UnityEngine.Object.Destroy(c);
                d.Ball.transform.localScale = Vector3.one * 1.7f; d.Ball.GetComponent<Renderer>().sharedMaterial = MagiaStarRitual.GlowMaterial;
                go.AddComponent<MagiaStarSkyDriver>().State = d; Active[z.m_uid] = d;
            }
            Remove.Clear();
            // Drops entries whose root Frame destroyed (Unity reports destroyed objects as null)
            // or whose world object can no longer be found.
            foreach (KeyValuePair<ZDOID, Sky> p in Active) if (p.Value.Root == null || MagiaStarRitual.Find(p.Key) == null) Remove.Add(p.Key);
            foreach (ZDOID id in Remove) { if (Active[id].Root != null) UnityEngine.Object.Destroy(Active[id].Root); Active.Remove(id); }
        }
        /// <summary>
        /// Destroys the root when the object turns invalid, changes id or prefab, or its beacon
        /// time ends. Exceptions are logged so that they never escape Update.
        /// </summary>
        internal static void Frame(Sky d)
        {
            if (d == null || d.Root == null) return;
            GameObject outer = d.Root;
            try
            {
                if (d.Data == null || !d.Data.IsValid() || d.Data.m_uid != d.Id || d.Data.GetPrefab() != "MagiaRuniczna_GwiezdnaBryla".GetStableHashCode()) { UnityEngine.Object.Destroy(outer); return; }
                long launch = d.Data.GetLong("mr_star_launch494", 0); long now = MagiaStarRitual.Now; long fly = launch + 8000;
                // Flight progress from 0 to 1; 2000 ms after launch gives 0.25, and times before
                // launch clamp to 0.
                float f = Mathf.Clamp01((now - launch) / (MagiaStarRules.FlightSeconds * 1000f));
                Vector3 target = d.Data.GetPosition(), origin = d.Data.GetVec3("mr_star_origin494", target); Vector3 across = target - origin; across.y = 0;
                // The fall starts 320 above the target and 160 back along the horizontal direction
                // from origin to target, so the ball arrives from the origin's side. If the two
                // are within 0.1 of each other horizontally, forward is used instead.
                Vector3 along = across.sqrMagnitude > .01f ? across.normalized : Vector3.forward; Vector3 sky = target + Vector3.up * 320f - along * 160f;
                bool visible = launch > 0 && now >= launch && now < fly;
                d.Ball.SetActive(visible); d.Trail.enabled = visible;
                if (visible)
                {
                    d.Ball.transform.position = Vector3.Lerp(sky, target, f); d.Trail.positionCount = 2;
                    // The trail's tail lags the ball by 0.12 of the path, clamped at the start
                    // point.
                    d.Trail.SetPosition(0, Vector3.Lerp(sky, target, Mathf.Max(0, f - .12f))); d.Trail.SetPosition(1, d.Ball.transform.position);
                    d.Trail.startColor = new Color(1, .25f, .04f, 0); d.Trail.endColor = new Color(1, .65f, .18f, .95f);
                }
                bool beacon = MagiaStarRules.Beacon(now, fly); d.Beacon.enabled = beacon;
                if (beacon)
                {
                    d.Beacon.positionCount = 2; d.Beacon.SetPosition(0, target + Vector3.up * 1.5f); d.Beacon.SetPosition(1, target + Vector3.up * 35f);
                    // Beacon opacity falls linearly from 1 at impact; 60 s after impact a is 0.5
                    // and the start alpha is 0.225.
                    float a = 1f - (now - fly) / (MagiaStarRules.BeaconSeconds * 1000f);
                    d.Beacon.startColor = new Color(1, .45f, .16f, .45f * a); d.Beacon.endColor = new Color(1, .45f, .16f, 0);
                }
                // Destroying the root ends this driver, and the next Tick drops the entry.
                if (now >= fly + MagiaStarRules.BeaconSeconds * 1000L) UnityEngine.Object.Destroy(outer);
            }
            catch (Exception e) { MagiaLog.Site("StarSky.Frame", e); }
        }
    }

    internal sealed class MagiaStarSkyDriver : MonoBehaviour
    {
        internal MagiaStarSky.Sky State;
        private void Update() { MagiaStarSky.Frame(State); }
    }

    /// <summary>
    /// Keeps the ore hidden and without colliders until impact, then reveals it, applies the stored
    /// tool tier and yield, and flashes a glint when the camera is near.
    /// </summary>
    internal sealed class MagiaStarOre : MonoBehaviour
    {
        private ZNetView _view; private MineRock _rock; private GameObject _visual; private Collider[] _colliders; private LineRenderer _glint; private bool _landed; private Vector3 _glintOffset;
        private void Awake() { _view = GetComponent<ZNetView>(); _rock = GetComponent<MineRock>(); _visual = transform.Find("Visual")?.gameObject; _colliders = GetComponentsInChildren<Collider>(true); }
        /// <summary>
        /// Re-hides the visual after the other updates in case anything activated it before
        /// landing.
        /// </summary>
        private void LateUpdate() { if (!_landed && _visual != null && _visual.activeSelf) _visual.SetActive(false); }
        private void Start() { if (_visual != null) _visual.SetActive(false); foreach (Collider c in _colliders) c.enabled = false; }

        private void Update()
        {
            if (_view == null || !_view.IsValid()) return;
            ZDO z = _view.GetZDO(); long launch = z.GetLong("mr_star_launch494", 0); bool hit = launch > 0 && MagiaStarRitual.Now >= launch + 8000;
            if (!_landed && hit)
            {
                // _landed latches, so the reveal and the drop setup run once per component.
                _landed = true; float topY = transform.position.y;
                // The glint sits 0.025 above the highest renderer bound, or above the object's own
                // position if no bound is higher.
                if (_visual != null) foreach (Renderer r in _visual.GetComponentsInChildren<Renderer>(true)) topY = Mathf.Max(topY, r.bounds.max.y);
                _glintOffset = Vector3.up * (topY - transform.position.y + .025f);
                if (_visual != null) _visual.SetActive(true); foreach (Collider c in _colliders) c.enabled = true;
                // Tool tier defaults to 2 and is clamped to 0–10. Yield defaults to 10, is clamped
                // to 1–200 and is set as both minimum and maximum, so the drop amount is fixed.
                if (_rock != null) { _rock.m_minToolTier = Mathf.Clamp(z.GetInt("mr_star_tool494", 2), 0, 10); int y = Mathf.Clamp(z.GetInt("mr_star_yield494", 10), 1, 200); _rock.m_dropItems.m_dropMin = _rock.m_dropItems.m_dropMax = y; }
            }
            if (!_landed) return;
            // The glint shows only within 90 units of the main camera.
            Camera c0 = Camera.main; bool near = c0 != null && (c0.transform.position - transform.position).sqrMagnitude < 90f * 90f;
            if (!near) { if (_glint != null) _glint.enabled = false; return; }
            if (_glint == null) _glint = MagiaStarRitual.Line(transform, "BlyskRudy", .08f, new Color(1, .65f, .45f));
            // sin(2.4t), clipped at zero and raised to the 16th power, gives a brief flash about
            // every 2.6 s, and the line shows only while the pulse is above 0.1.
            float beat = Mathf.Pow(Mathf.Max(0, Mathf.Sin(Time.time * 2.4f)), 16f); _glint.enabled = beat > .1f;
            _glint.positionCount = 2; _glint.SetPosition(0, transform.position + _glintOffset + Vector3.left * .15f); _glint.SetPosition(1, transform.position + _glintOffset + Vector3.right * .15f);
            _glint.startColor = _glint.endColor = new Color(1, .65f, .45f, beat);
        }
    }

    /// <summary>
    /// A ritual torch that points a short pulsing ray toward its stored target, and lets its
    /// creator rebind it by interacting.
    /// </summary>
    internal sealed class MagiaStarTorch : MonoBehaviour, Hoverable, Interactable
    {
        private ZNetView _view; private LineRenderer _ray; private ZDO _target; private float _next;
        private void Awake() { _view = GetComponent<ZNetView>(); }
        private void Update()
        {
            try
            {
            if (_view == null || !_view.IsValid()) return;
            // The target is looked up at most twice a second in unscaled time, so time scaling
            // does not change the rate.
            if (Time.unscaledTime >= _next) { _next = Time.unscaledTime + .5f; _target = MagiaStarRitual.Find(_view.GetZDO().GetZDOID("mr_star_target494")); }
            // The ray needs a valid target whose id matches the stored one, with the star prefab
            // and a launch time, and a camera within 80 units.
            Camera c = Camera.main; bool aligned = _target != null && _target.IsValid() && _target.m_uid == _view.GetZDO().GetZDOID("mr_star_target494") && _target.GetPrefab() == "MagiaRuniczna_GwiezdnaBryla".GetStableHashCode() && _target.GetLong("mr_star_launch494", 0) > 0 && c != null && (c.transform.position - transform.position).sqrMagnitude < 80f * 80f;
            // sin(πt), clipped at zero and raised to the 12th power, pulses once every 2 s; below
            // 0.05 the ray is hidden.
            float beat = Mathf.Pow(Mathf.Max(0, Mathf.Sin(Time.time * Mathf.PI)), 12f);
            if (!aligned || beat < .05f) { if (_ray != null) _ray.enabled = false; return; }
            if (_ray == null) _ray = MagiaStarRitual.Line(transform, "KierunekBryly", .045f, new Color(.45f, .8f, 1f, .8f));
            // Only the horizontal direction counts, so a target almost directly above or below
            // hides the ray.
            Vector3 dir = _target.GetPosition() - transform.position; dir.y = 0; if (dir.sqrMagnitude < .01f) { _ray.enabled = false; return; } dir.Normalize();
            Vector3 origin = transform.position + Vector3.up * 1.56f; _ray.enabled = true; _ray.positionCount = 2; _ray.SetPosition(0, origin); _ray.SetPosition(1, origin + dir * .8f); _ray.startColor = new Color(.45f, .8f, 1, beat); _ray.endColor = new Color(.45f, .8f, 1, 0);
            }
            catch (Exception e) { MagiaLog.Site("StarTorch.Update", e); }
        }
        public string GetHoverName() { return "Pochodnia rytualna"; }
        public string GetHoverText()
        {
            return GetHoverName() + ((Player.m_localPlayer != null && MagiaBookAccess.InHandForInput(Player.m_localPlayer)) ?
                "\n[<color=yellow><b>E</b></color>] Dostrój do najbliższej bryły" : "");
        }
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            Player player = user as Player;
            // Refuses hold presses, non-players, players without the book in hand, anyone but the
            // stored creator, and places where the private-area check fails; otherwise it sends
            // the bind and reports the interaction as handled.
            if (hold || player == null || !MagiaBookAccess.InHandForInput(player) || _view == null || !_view.IsValid() ||
                _view.GetZDO().GetLong("creator", 0) != player.GetPlayerID() ||
                !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return false;
            MagiaStarRitual.SendBind(_view.GetZDO()); return true;
        }
        public float GetHoverOffset() { return 0f; }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }

    /// <summary>
    /// Pula startu wyzwolenia: ograniczona wolnym przepływem × 1 s albo równa energii zebranej rzutem.
    /// </summary>
    internal static class StartPoolRules
    {
        internal const float Seconds = 1f;
        /// <summary>Klucz: pula startu z energii zebranej rzutem, nie z wolnego przepływu.</summary>
        internal const string CastKey = "StartPuliZZebranegoV1";

        /// <summary>
        /// With the flag off, start passes through unchanged, even NaN. With it on, the result is
        /// min(start, flow × 1 s), and negative, NaN or infinite flow counts as 0: start 12 with
        /// flow 7 gives 7, and a negative start stays as it is.
        /// </summary>
        internal static float Start(float start, bool on, float freePerSec)
        {
            if (!on) return start;
            float budget = (float.IsNaN(freePerSec) || float.IsInfinity(freePerSec) || freePerSec < 0f) ? 0f : (freePerSec * Seconds);
            return start < budget ? start : budget;
        }
        // pula po rzucie opłaconym z przepływu = energia zebrana rzutem; w pozostałych przypadkach reguła Start.
        internal static float FromCast(float start, bool castKeyOn, bool paidFromFlow, float collected, bool flowKeyOn, float freePerSec)
        {
            // Collected energy becomes the pool only when the cast flag is on and the cast was
            // paid from flow, and NaN, infinite or negative energy gives 0.
            if (castKeyOn && paidFromFlow) return (!float.IsNaN(collected) && !float.IsInfinity(collected) && collected >= 0f) ? collected : 0f;
            return Start(start, flowKeyOn, freePerSec);
        }

        internal static bool SelfTest(out string detail)
        {
            bool ok = true;
            // wejście (wyłączone)
            ok &= Start(100f, false, 1f) == 100f && Start(100f, false, 0f) == 100f && float.IsNaN(Start(float.NaN, false, 1f)) == true;
            // włączone: start = min(start, flow × 1 s)
            ok &= Start(100f, true, 1f) == 1f && Start(100f, true, 2.5f) == 2.5f && Start(100f, true, 500f) == 100f && Start(12f, true, 7f) == 7f && Start(12f, true, 30f) == 12f;
            // dolna i brudne wejścia
            ok &= Start(100f, true, 0f) == 0f && Start(100f, true, -3f) == 0f && Start(100f, true, float.NaN) == 0f && Start(100f, true, float.PositiveInfinity) == 0f;
            ok &= Start(0f, true, 5f) == 0f && Start(-1f, true, 5f) == -1f;
            // pula po rzucie = energia zebrana; bez klucza albo bez opłaty z przepływu reguła Start
            ok &= FromCast(100f, true, true, 1.5f, true, 0.5f) == 1.5f && FromCast(100f, true, true, 250f, true, 1f) == 250f && FromCast(100f, true, true, 0f, true, 5f) == 0f;
            ok &= FromCast(100f, true, true, float.NaN, true, 5f) == 0f && FromCast(100f, true, true, -2f, true, 5f) == 0f && FromCast(100f, true, true, float.PositiveInfinity, true, 5f) == 0f;
            // Missing either cast condition falls back to Start: with the flow flag on the pool is
            // min(100, 2) = 2, and with it off it stays 100.
            ok &= FromCast(100f, false, true, 7f, true, 2f) == 2f && FromCast(100f, true, false, 7f, true, 2f) == 2f && FromCast(100f, false, false, 7f, false, 2f) == 100f;
            detail = ok ? "start = min(start, wolny przepływ × 1 s), wyłączone = wejście; 0.40.465: pula = zebrana energia rzutu" : "BŁĄD reguł startu puli";
            return ok;
        }
    }
}

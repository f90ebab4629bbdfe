/*
 * Implements the visible side of a star-fall ritual and the pure rules around it. MagiaStarRules
 * checks landing sites, matches five torches to star vertices by backtracking, and accepts debits
 * or credits of a count even when repeated. MagiaStarSky.Tick scans networked objects of one
 * prefab and builds a fireball, trail, pillar and light for each launched one. MagiaStarSkyDriver
 * then calls Frame every frame, which places them by time since launch: 8 s of flight, then a 120
 * s fading pillar. MagiaStarOre stays hidden until the flight ends, and MagiaStarTorch points a
 * pulsing ray at its target object.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaStarRules
    {
        internal const float MinDistance = 300f, MaxDistance = 500f, MaxWaterDepth = 1f;
        internal const int BeaconSeconds = 120;
        internal const int TorchCount = 5;
        internal const float VertexSizeFrac = 0.28f, ChargeY = 150f, ChargeReach = 5f;
        internal const int DefaultCost = 100, DefaultYield = 10;
        internal const float FlightSeconds = 8f;
        internal const float VertexTolerance = 1.2f;
        internal const float OfferingRadius = 2.5f;
        internal const long CollectTimeoutMs = 10000;
        /// <summary>
        /// Builds a 5×5 table with 1 on the diagonal and 9 elsewhere, which must match. It then
        /// raises the diagonal to 1.5, past VertexTolerance, which must fail. On success it returns
        /// true with d left null.
        /// </summary>
        internal static bool SelfTest819(out string d)
        {
            d = null;
            float[,] m = new float[5,5];
            for (int v=0; v<5; v++) for (int i=0; i<5; i++) m[v,i] = v == i ? 1f : 9f;
            int[] sel;
            if (!FiveTorches(m, out sel)) { d = "1 m od czubka"; return false; }
            for (int v=0; v<5; v++) m[v,v] = 1.5f;
            if (FiveTorches(m, out sel)) { d = "1,5 m za daleko"; return false; }
            return true;
        }
        internal static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
        /// <summary>
        /// True in phase 1, or in phase 2 until finalized.
        /// </summary>
        internal static bool HoldState(int phase, bool finalized) { return phase == 1 || (phase == 2 && !finalized); }
        internal static bool Position(float x, float y, float z) { return Finite(x) && Finite(y) && Finite(z); }
        /// <summary>
        /// Accepts a site only when every input is finite, the distance is within 300..500, the
        /// water surface is at most 1 above the ground, the slope range is within 0..2, and there
        /// is no obstruction.
        /// </summary>
        internal static bool Landing(float distance, float ground, float water, float slopeRange, bool obstruction)
        {
            return Finite(distance) && Finite(ground) && Finite(water) && Finite(slopeRange) &&
                distance >= MinDistance && distance <= MaxDistance && water - ground <= MaxWaterDepth && slopeRange >= 0f && slopeRange <= 2f && !obstruction;
        }
        /// <summary>
        /// Maps a sample to a distance in the landing ring: 0 gives 300, 1 gives 500 and 0.5 gives
        /// about 412, because the squared distance is linear in the sample. A non-finite sample
        /// counts as 0.
        /// </summary>
        internal static float Radius(float sample) { return (float)Math.Sqrt(90000 + Clamp01(sample) * 160000); }
        internal static float Clamp01(float v) { return Finite(v) ? Math.Max(0f, Math.Min(1f, v)) : 0f; }
        /// <summary>
        /// Rows are the five vertices and columns are candidate torches. On success, each selection
        /// entry holds a distinct column. A wrongly shaped table leaves every entry 0, while a
        /// failed search leaves every entry -1.
        /// </summary>
        internal static bool FiveTorches(float[,] distances, out int[] selection)
        {
            selection = new int[5];
            if (distances == null || distances.GetLength(0) != 5 || distances.GetLength(1) < 5) return false;
            for (int v=0; v<selection.Length; v++) selection[v] = -1;
            return Match(distances, selection, 0);
        }
        /// <summary>
        /// Runs a depth-first search that gives this vertex the first unused column within
        /// VertexTolerance, recurses, and clears the slot on a dead end. For example, if vertex 0
        /// fits columns 0 and 1 but vertex 1 fits only column 0, the first try fails and vertex 0
        /// moves to column 1.
        /// </summary>
        static bool Match(float[,] distances, int[] selection, int vertex)
        {
            if (vertex == 5) return true;
            for (int i=0; i<distances.GetLength(1); i++)
            {
                float d = distances[vertex,i];
                if (!Finite(d) || d < 0f || d > VertexTolerance) continue;
                bool used = false;
                for (int p=0; p<vertex; p++) used |= selection[p] == i;
                if (used) continue;
                selection[vertex] = i;
                if (Match(distances, selection, vertex+1)) return true;
                selection[vertex] = -1;
            }
            return false;
        }
        /// <summary>
        /// Accepts the count either untouched or already reduced by amount, so repeating a debit
        /// does no harm. With before 100 and amount 10, a current of 100 or 90 gives after 90 and
        /// true. A current of 95 fails and leaves after at 95.
        /// </summary>
        internal static bool Debit(int before, int current, int amount, out int after)
        {
            after = current;
            if (before < 1 || amount < 1 || amount > before || (current != before && current != before - amount)) return false;
            after = before - amount; return true;
        }
        /// <summary>
        /// A current equal to before means the count is already restored, and a current equal to
        /// before minus amount is restored now; both give after = before. Any other current fails
        /// and keeps current.
        /// </summary>
        internal static bool Credit(int before, int current, int amount, out int after)
        {
            after = current;
            if (before < 1 || amount < 1 || amount > before) return false;
            if (current == before) { after = before; return true; }
            if (current != before - amount) return false;
            after = before; return true;
        }
        /// <summary>
        /// Times out only when payment is required, is still incomplete, a positive deadline is
        /// set, and now has reached that deadline.
        /// </summary>
        internal static bool CollectTimedOut(bool payGate, bool allPaid, long now, long until)
        { return payGate && !allPaid && until > 0 && now >= until; }
        internal static bool ShouldJournalMeteor(bool createdOrSaved, bool alreadyNoted) { return createdOrSaved && !alreadyNoted; }
        /// <summary>
        /// True for 120 000 ms from impact, which matches the pillar's lifetime in
        /// MagiaStarSky.Frame.
        /// </summary>
        internal static bool Beacon(long now, long impact) { return impact > 0 && now >= impact && now - impact < (long)(BeaconSeconds * 1000); }
        internal static bool Fresh(long now, long until) { return now > 0 && (until <= 0 || now < until); }
    }
    internal static class MagiaStarSky
    {
        /// <summary>
        /// Holds one Sky per networked id, so Tick never builds a second set of visuals for the
        /// same object.
        /// </summary>
        private static readonly Dictionary<ZDOID, Sky> Active = new Dictionary<ZDOID, Sky>();
        /// <summary>
        /// Reused scratch list that lets Tick drop keys after the loop, because a dictionary cannot
        /// change while it is being enumerated.
        /// </summary>
        private static readonly List<ZDOID> Remove = new List<ZDOID>();
        internal sealed class Sky { internal ZDOID Id; internal ZDO Data; internal GameObject Root, Ball; internal LineRenderer Trail, Beacon; internal Light Lamp; }
        internal static void Tick()
        {
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
            MagiaStarRitual.RetryLook();
            long now = MagiaStarRitual.Now;
            foreach (ZDO z in MagiaStarRitual.Scan("MagiaRuniczna_GwiezdnaBryla"))
            {
                long launch = z.GetLong("mr_star_launch494", 0);
                // 128 000 ms is the 8 000 ms flight plus the 120 s pillar. Objects past that
                // point, not yet launched, or already tracked are skipped.
                if (launch <= 0 || now >= launch + 128000 || Active.ContainsKey(z.m_uid)) continue;
                GameObject root = new GameObject("GwiezdnyUpadek"); Sky s = new Sky { Root = root, Data = z, Id = z.m_uid };
                s.Trail = MagiaStarRitual.Line(root.transform, "OgnistySlad", 0.7f, new Color(1f, 0.4f, 0.08f, 0.9f));
                s.Beacon = MagiaStarRitual.Line(root.transform, "DogasajacySlad", 2f, new Color(1f, 0.78f, 0.4f, 0.95f));
                s.Lamp = MagiaStarMetalLook.PointLight(root.transform, "SlupSwiatlo");
                s.Ball = GameObject.CreatePrimitive(PrimitiveType.Sphere); s.Ball.transform.SetParent(root.transform, false);
                // The collider is disabled first because Destroy only takes effect at the end of
                // the frame.
                Collider zCollider = s.Ball.GetComponent<Collider>(); zCollider.enabled = false; UnityEngine.Object.Destroy(zCollider); s.Ball.transform.localScale = Vector3.one * 1.7f;
                // Falls back to MagiaStarMetalLook.Glow(). If neither material exists, the sphere
                // keeps its default material.
                Renderer zRenderer = s.Ball.GetComponent<Renderer>(); if (MagiaStarRitual.GlowMaterial != null) zRenderer.sharedMaterial = MagiaStarRitual.GlowMaterial; else if (MagiaStarMetalLook.Glow() != null) zRenderer.sharedMaterial = MagiaStarMetalLook.Glow();
                root.AddComponent<MagiaStarSkyDriver>().State = s; Active[z.m_uid] = s;
            }
            Remove.Clear();
            foreach (KeyValuePair<ZDOID, Sky> pair in Active)
                if (pair.Value.Root == null || MagiaStarRitual.Find(pair.Key) == null) Remove.Add(pair.Key);
            foreach (ZDOID z in Remove) { if (Active[z].Root != null) UnityEngine.Object.Destroy(Active[z].Root); Active.Remove(z); }
        }
        internal static void Frame(Sky sky)
        {
            if (sky == null || sky.Root == null) return; GameObject root = sky.Root;
            try
            {
                // Destroys the visuals when the ZDO is invalid, now carries another id, or belongs
                // to another prefab.
                if (sky.Data == null || !sky.Data.IsValid() || sky.Data.m_uid != sky.Id || sky.Data.GetPrefab() != "MagiaRuniczna_GwiezdnaBryla".GetStableHashCode()) { UnityEngine.Object.Destroy(root); return; }
                // Impact is 8 000 ms after launch, and t is the flight fraction clamped to 0..1.
                long launch = sky.Data.GetLong("mr_star_launch494", 0), now = MagiaStarRitual.Now, impact = launch + 8000;
                float t = Mathf.Clamp01((now - launch)/8000f);
                Vector3 impactPos = sky.Data.GetPosition();
                Vector3 launchPos = sky.Data.GetVec3("mr_star_origin494", impactPos);
                // Takes the horizontal direction from the origin to the impact point, or forward
                // when the two are under 0.1 apart. A missing origin defaults to the impact
                // position, so it also takes the fallback.
                Vector3 away = impactPos - launchPos; away.y=0; away = away.sqrMagnitude>0.01f?away.normalized:Vector3.forward;
                // The fall starts 320 above and 160 behind the impact point, so it arrives from
                // the origin's side.
                Vector3 start2 = impactPos + Vector3.up*320f - away*160f;
                bool flying = launch>0 && now>=launch && now<impact;
                if (sky.Ball != null) sky.Ball.SetActive(flying);
                if (sky.Trail != null) sky.Trail.enabled = flying;
                if (flying) { if (sky.Ball != null) sky.Ball.transform.position = Vector3.Lerp(start2,impactPos,t);
                    // The trail's tail lags the ball by 0.12 of the flight. At t 0.5 it spans 0.38
                    // to 0.5 of the path, transparent at the tail end.
                    if (sky.Trail != null && sky.Ball != null) { sky.Trail.positionCount = 2; sky.Trail.SetPosition(0, Vector3.Lerp(start2,impactPos,Mathf.Max(0, t-0.12f))); sky.Trail.SetPosition(1, sky.Ball.transform.position);
                        sky.Trail.startColor = new Color(1f,0.25f,0.04f,0f); sky.Trail.endColor = new Color(1f,0.65f,0.18f,0.95f);} }
                bool pillar = MagiaStarRules.Beacon(now, impact);
                // Converts to seconds after impact. Before impact BeaconFade returns 1, but the
                // pillar is disabled then.
                float alpha = MagiaStarSteel4160Rules.BeaconFade((float)(now-impact)/1000f, MagiaStarRules.BeaconSeconds);
                Color gold = new Color(1f, 0.78f, 0.4f);
                if (sky.Beacon != null)
                {
                    sky.Beacon.enabled = pillar;
                    if (pillar) { sky.Beacon.positionCount = 2; sky.Beacon.SetPosition(0, impactPos + Vector3.up*2f); sky.Beacon.SetPosition(1, impactPos + Vector3.up*90f);
                        sky.Beacon.startColor = new Color(gold.r, gold.g, gold.b, 0.95f * alpha); sky.Beacon.endColor = new Color(gold.r, gold.g, gold.b, 0.55f * alpha); }
                }
                if (sky.Lamp != null)
                {
                    sky.Lamp.enabled = pillar;
                    if (pillar) { sky.Lamp.transform.position = impactPos + Vector3.up*2f; sky.Lamp.color = gold; sky.Lamp.range = MagiaStarSteel4160Rules.LightRange; sky.Lamp.intensity = MagiaStarSteel4160Rules.LightIntensity * alpha; }
                }
                // Destroying the root here lets Tick remove the entry on its next pass.
                if (now >= impact + MagiaStarRules.BeaconSeconds*1000) UnityEngine.Object.Destroy(root);
            } catch (Exception e) { MagiaLog.Site("StarSky.Frame", e); }
        }
    }
    internal sealed class MagiaStarSkyDriver : MonoBehaviour
    { internal MagiaStarSky.Sky State; private void Update() { MagiaStarSky.Frame(State); } }
    /// <summary>
    /// Keeps the object without visible renderers or colliders until 8 000 ms after launch. After
    /// that it sets the mining tier and drop count from the ZDO and shows a periodic glint.
    /// </summary>
    internal sealed class MagiaStarOre : MonoBehaviour
    {
        private ZNetView _view; private MineRock _rock; private GameObject _visual; private Collider[] _colliders; private LineRenderer _glint; private bool _landed; private Vector3 _glintOffset; private Renderer[] _rends;
        /// <summary>
        /// Collects colliders including those on inactive children, so Hide reaches every one of
        /// them.
        /// </summary>
        void Awake() { _view = GetComponent<ZNetView>(); _rock = GetComponent<MineRock>(); if (transform.Find("Visual") != null) _visual = transform.Find("Visual").gameObject; _colliders = GetComponentsInChildren<Collider>(true); }
        void Hide(bool show)
        {
            // Renderers are collected once, after Start has activated the visual.
            if (_rends == null && _visual != null) _rends = _visual.GetComponentsInChildren<Renderer>(true);
            if (_rends != null) foreach (Renderer rr in _rends) if (rr != null) rr.enabled = show && !MagiaStarMetalLook.Dedicated();
            foreach (Collider cc in _colliders) if (cc != null) cc.enabled = show;
        }
        /// <summary>
        /// Re-hides every frame until landing, overriding anything that re-enables renderers or
        /// colliders.
        /// </summary>
        void LateUpdate() { if (!_landed) Hide(false); }
        void Start() { if (_visual != null && !_visual.activeSelf) _visual.SetActive(true); Hide(false); }
        void Update()
        {
            if (_view == null || !_view.IsValid()) return; ZDO z = _view.GetZDO();
            long launch = z.GetLong("mr_star_launch494", 0); bool landed = launch > 0 && MagiaStarRitual.Now >= launch + 8000;
            if (!_landed && landed)
            {
                // The glint sits 0.025 above the highest renderer bound, or above the object
                // origin if no renderer reaches higher.
                _landed = true; float visualTop = transform.position.y;
                if (_visual != null) foreach (Renderer rr in _visual.GetComponentsInChildren<Renderer>(true)) visualTop = Mathf.Max(visualTop, rr.bounds.max.y);
                _glintOffset = Vector3.up * (visualTop - transform.position.y + 0.025f);
                Hide(true);
                if (_rock != null)
                {
                    // The tier defaults to 2 within 0..10 and the drop defaults to 10 within
                    // 1..200. Setting min and max to the same value fixes the drop count.
                    _rock.m_minToolTier = Mathf.Clamp(z.GetInt("mr_star_tool494", 2), 0, 10);
                    int drop = Mathf.Clamp(z.GetInt("mr_star_yield494", 10), 1, 200);
                    _rock.m_dropItems.m_dropMax = drop; _rock.m_dropItems.m_dropMin = drop;
                }
            }
            if (!_landed) return;
            if (MagiaStarMetalLook.Dedicated()) return;
            // The glint is shown only within 90 units of the main camera.
            Camera main = Camera.main; if (main == null || (main.transform.position - transform.position).sqrMagnitude >= 90f * 90f)
            { if (_glint != null) _glint.enabled = false; return; }
            if (_glint == null) _glint = MagiaStarRitual.Line(transform, "BlyskRudy", 0.08f, new Color(1f,0.65f,0.45f));
            if (_glint == null) return;
            // Raising sin to the 16th power gives short flashes. Each period is about 2.6 s, and p
            // exceeds 0.1 only while sin is above about 0.87, roughly 0.44 s per period.
            float p = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(Time.time * 2.4f)), 16f);
            _glint.enabled = p > 0.1f;
            _glint.positionCount = 2; _glint.SetPosition(0, transform.position + _glintOffset + Vector3.left*0.15f); _glint.SetPosition(1, transform.position + _glintOffset + Vector3.right*0.15f);
            _glint.startColor = _glint.endColor = new Color(1f,0.65f,0.45f,p);
        }
    }
    internal sealed class MagiaStarTorch : MonoBehaviour, Hoverable, Interactable
    {
        private ZNetView _view; private LineRenderer _ray; private ZDO _target; private float _next;
        void Awake() { _view = GetComponent<ZNetView>(); }
        void Update()
        {
            try
            {
                if (_view == null || !_view.IsValid()) return;
                // Limits the target lookup to once every 0.5 s of unscaled time.
                if (Time.unscaledTime >= _next) { _next = Time.unscaledTime + 0.5f; _target = MagiaStarRitual.Find(_view.GetZDO().GetZDOID("mr_star_target494")); }
                Camera main = Camera.main;
                // The id check drops a cached target as soon as the torch's stored target changes.
                // The ray also needs a launched object and a camera within 80 units.
                bool visible = _target != null && _target.IsValid() && _target.m_uid == _view.GetZDO().GetZDOID("mr_star_target494") && _target.GetPrefab() == "MagiaRuniczna_GwiezdnaBryla".GetStableHashCode() && _target.GetLong("mr_star_launch494", 0)>0 && main != null && (main.transform.position-transform.position).sqrMagnitude<80f*80f;
                // Raising sin(πt) to the 12th power gives one flash every two seconds, hidden
                // while below 0.05.
                float pulse = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(Time.time*Mathf.PI)), 12f);
                if (!visible || pulse < 0.05f) { if (_ray != null) _ray.enabled=false; return; }
                if (_ray == null) _ray = MagiaStarRitual.Line(transform, "KierunekBryly", 0.045f, new Color(0.45f,0.8f,1f,0.8f));
                Vector3 dir = _target.GetPosition()-transform.position; dir.y=0;
                // A target straight above or below gives no horizontal direction to point at.
                if (dir.sqrMagnitude<0.01f) { _ray.enabled=false; return; }
                dir.Normalize(); Vector3 start = transform.position + Vector3.up*1.56f; _ray.enabled=true; _ray.positionCount=2; _ray.SetPosition(0,start); _ray.SetPosition(1,start+dir*0.8f); _ray.startColor=new Color(0.45f,0.8f,1f,pulse); _ray.endColor=new Color(0.45f,0.8f,1f,0);
            } catch (Exception e) { MagiaLog.Site("StarTorch.Update", e); }
        }
        public string GetHoverName() { return "Pochodnia rytualna"; }
        /// <summary>
        /// The E prompt appears only while the local player holds the book.
        /// </summary>
        public string GetHoverText() { return GetHoverName() + (Player.m_localPlayer != null && MagiaBookAccess.InHandForInput(Player.m_localPlayer) ? "\n[<color=yellow><b>E</b></color>] Dostrój do najbliższej bryły" : ""); }
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            Player p = user as Player;
            // Refuses held use, non-players, players without the book in hand, an invalid view,
            // anyone whose id differs from the stored creator, and a failed PrivateArea check at
            // the torch.
            if (hold || p == null || !MagiaBookAccess.InHandForInput(p) || _view == null || !_view.IsValid() || _view.GetZDO().GetLong("creator", 0) != p.GetPlayerID() || !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return false;
            MagiaStarRitual.SendBind(_view.GetZDO()); return true;
        }
        public float GetHoverOffset() { return 0f; }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }
}

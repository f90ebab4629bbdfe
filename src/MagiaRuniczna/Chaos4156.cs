/*
 * Drives a hopping chaos creature and an offering shrine. In Awake each creature joins a static
 * registry, registers a hop RPC and a death handler, and builds its glowing core, particle clouds
 * and light unless graphics are off. Update animates those visuals on every client. Only the owner
 * of the network object runs the hop timer: it picks a landing spot, records the phase in the ZDO,
 * moves the body and broadcasts the RPC. Every client then plays bursts at both ends and may
 * debuff its local player. The shrine spends one essence from the local player's inventory to
 * grant a ward effect.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    public class MagiaChaos4156Beast : MonoBehaviour
    {
        /// <summary>
        /// Static registry of live creatures; entries are added in Awake and removed in OnDestroy,
        /// so it holds only instances not yet destroyed.
        /// </summary>
        internal static readonly List<MagiaChaos4156Beast> All =
            new List<MagiaChaos4156Beast>();
        private ZNetView _nv;
        private Character _ch;
        private MonsterAI _ai;
        private Transform _core;
        private Light _light;
        /// <summary>
        /// Time.time at which the owner next considers a hop; each reschedule lands 10.5 to 13.5 s
        /// ahead (12 ± 1.5).
        /// </summary>
        private float _nextHop;
        /// <summary>
        /// Random phase in 0–10 added to the animation sines, so neighbouring creatures do not
        /// spin, bob or flicker in step.
        /// </summary>
        private float _seed;
        /// <summary>
        /// Set on the first OnDeath call so the loot roll happens at most once per instance.
        /// </summary>
        private bool _dead;

        private void Awake()
        {
            All.Add(this);
            _nv = GetComponent<ZNetView>();
            _ch = GetComponent<Character>();
            _ai = GetComponent<MonsterAI>();
            _seed = UnityEngine.Random.value * 10f;
            _nextHop = Time.time + MagiaChaos4156Rules.HopEvery
                       + UnityEngine.Random.Range(-MagiaChaos4156Rules.HopJitter,
                           MagiaChaos4156Rules.HopJitter);
            try
            {
                // The RPC is registered only when the view is valid; without it, a hop broadcast
                // would get no OnHop here.
                if (_nv != null && _nv.IsValid())
                    _nv.Register<Vector3, Vector3>(MagiaChaos4156Rules.RpcHop,
                        OnHop);
            }
            catch (Exception e) { MagiaLog.Site("Chaos4156.Rpc", e); }
            // Subscribes after the components are cached, because OnDeath reads _nv and needs the
            // ZDO ownership check.
            if (_ch != null) _ch.m_onDeath += OnDeath;
            if (!MagiaTeczoweMat960.NoGfx())
                try { BuildLook(); }
                catch (Exception e) { MagiaLog.Site("Chaos4156.Look", e); }
        }

        private void OnDestroy() { All.Remove(this); }

        private void BuildLook()
        {
            var root = new GameObject("MR4156_Chaos");
            var t = root.transform;
            t.SetParent(transform, false);
            t.localPosition = new Vector3(0f, MagiaChaos4156Rules.CoreY, 0f);
            float diam;
            Mesh sphere = MagiaChaos4156.CoreMesh(out diam);
            Material coreMat = MagiaChaos4156.CoreMat();
            if (sphere != null && coreMat != null)
            {
                var co = new GameObject("Rdzen");
                co.transform.SetParent(t, false);
                co.AddComponent<MeshFilter>().sharedMesh = sphere;
                co.AddComponent<MeshRenderer>().sharedMaterial = coreMat;
                // Scales by 1.43 / diam, so the size follows the diameter that CoreMesh reports;
                // with diam 2, the scale is 0.715.
                co.transform.localScale =
                    Vector3.one * (1.43f / diam);
                // Stays null when the mesh or material is missing, and Update then skips the core
                // animation.
                _core = co.transform;
            }
            Particles(t, "Poswiata", false, 0.55f, 1.1f, 22f, 0.55f);
            Particles(t, "Dym", true, 0.45f, 0.9f, 14f, 0.35f);
            var lo = new GameObject("Swiatlo");
            lo.transform.SetParent(t, false);
            _light = lo.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.range = MagiaChaos4156Rules.LightRange;
            _light.intensity = MagiaChaos4156Rules.LightIntensity;
            _light.color = new Color(MagiaChaos4156Rules.GlowR,
                MagiaChaos4156Rules.GlowG, MagiaChaos4156Rules.GlowB);
            _light.shadows = LightShadows.None;
        }

        private static ParticleSystem Particles(Transform parent, string name,
            bool smoke, float sizeMin, float sizeMax, float rate, float radius)
        {
            Material mat = MagiaChaos4156.CloudMat(smoke);
            if (mat == null) return null;
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            // A newly added particle system may already be playing, so it is stopped and cleared
            // before its modules are set, and Play is called at the end.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.1f, 1.8f);
            main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.35f);
            // World simulation space leaves emitted particles behind as a trail when the creature
            // moves or hops.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 60;
            main.startColor = smoke
                ? new Color(0.05f, 0.02f, 0.08f, 0.70f)
                : new Color(0.45f, 0.08f, 0.75f, 0.50f);
            main.startRotation = new ParticleSystem.MinMaxCurve(
                0f, Mathf.PI * 2f);
            var em = ps.emission;
            em.rateOverTime = rate;
            var sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Sphere;
            sh.radius = radius;
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            // The alpha fades in from 0 to full by a quarter of each particle's life, then fades
            // to 0 at death; the colour stays white, so the tint comes from startColor.
            grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f),
                                 new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f),
                        new GradientAlphaKey(1f, 0.25f),
                        new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            var pr = go.GetComponent<ParticleSystemRenderer>();
            pr.sharedMaterial = mat;
            pr.renderMode = ParticleSystemRenderMode.Billboard;
            ps.Play();
            return ps;
        }

        private void Update()
        {
            try
            {
                float now = Time.time;
                if (_core != null)
                {
                    // Visual animation runs on every client before the ownership check below, so
                    // non-owners still see the core spin and bob by ±0.08.
                    _core.localRotation = Quaternion.Euler(
                        now * 23f, now * 41f + _seed, 0f);
                    _core.localPosition = new Vector3(0f,
                        Mathf.Sin(now * 1.7f + _seed) * 0.08f, 0f);
                }
                // Intensity swings between 1.2 × 0.5 = 0.6 and 1.2 × 1.1 = 1.32 as the two sines
                // line up.
                if (_light != null)
                    _light.intensity = MagiaChaos4156Rules.LightIntensity
                        * (0.8f + 0.2f * Mathf.Sin(now * 3.1f + _seed)
                           + 0.1f * Mathf.Sin(now * 11f));
                // tylko właściciel ZDO, u niego to stwór
                if (_nv == null || !_nv.IsValid() || !_nv.IsOwner()) return;
                // A dead creature keeps its visuals animating but never hops.
                if (_ch == null || _ch.IsDead()) return;
                if (now < _nextHop) return;
                // The timer is reset before the AI check, so an idle creature waits a full new
                // interval before it checks again rather than hopping the moment it becomes alert.
                _nextHop = now + MagiaChaos4156Rules.HopEvery
                           + UnityEngine.Random.Range(
                               -MagiaChaos4156Rules.HopJitter,
                               MagiaChaos4156Rules.HopJitter);
                if (_ai == null) return;
                if (!_ai.IsAlerted() && _ai.GetTargetCreature() == null)
                    return;
                Hop();
            }
            catch (Exception e) { MagiaLog.Site("Chaos4156.Update", e); }
        }

        /// <summary>
        /// Reports whether p lies within any active Shelter circle, with a 0.5 m margin past its
        /// radius; the callback returns false on a hit and true otherwise.
        /// </summary>
        private static bool InOthala(Vector3 p)
        {
            bool inside = false;
            try
            {
                RuneCircleCore.ForEachActive(sl =>
                {
                    if (sl.Kind == RuneCircleCore.CircleKind.Shelter
                        && Utils.DistanceXZ(sl.Pos, p) <= sl.Radius + 0.5f)
                    { inside = true; return false; }
                    return true;
                });
            }
            catch (Exception e)
            {
                MagiaLog.Site("Chaos4156.Othala", e);
                // An error counts as inside, so a failed lookup rejects the candidate spot instead
                // of allowing a hop into a shelter.
                inside = true;   // BEZPIECZNY: przy awarii nie pchaj potwora do osłony
            }
            return inside;   // skok TYLKO poza kręgiem Othali, nigdy z niego
        }

        private void Hop()
        {
            Vector3 from = transform.position;
            float lift = 1f;
            // Water level falls back to 30 when no ZoneSystem instance exists.
            float water = ZoneSystem.instance
                ? ZoneSystem.instance.m_waterLevel : 30f;
            try
            {
                // Keeps the creature's current height above ground, clamped to 0.3–3 m, and
                // reapplies it at the landing spot; a creature 5 m up lands 3 m above the new
                // ground.
                lift = Mathf.Clamp(
                    from.y - ZoneSystem.instance.GetGroundHeight(from),
                    0.3f, 3f);
            }
            catch (Exception e) { MagiaLog.Site("Chaos4156.Lift", e); }
            // Up to 14 random candidates are tried at 4–8 m in a random direction; if all fail,
            // the creature stays put and no ZDO field or RPC changes.
            for (int tr = 0; tr < MagiaChaos4156Rules.HopTries; tr++)
            {
                float ang = UnityEngine.Random.value * Mathf.PI * 2f;
                float dist = Mathf.Lerp(MagiaChaos4156Rules.HopMin,
                    MagiaChaos4156Rules.HopMax, UnityEngine.Random.value);
                var to = from + new Vector3(Mathf.Cos(ang) * dist, 0f,
                    Mathf.Sin(ang) * dist);
                float ground;
                try { ground = ZoneSystem.instance.GetGroundHeight(to); }
                catch (Exception e)
                {
                    MagiaLog.Site("Chaos4156.Ground", e);
                    continue;
                }
                // Candidates whose ground is more than 0.3 m below the water level are rejected.
                if (ground < water - 0.3f) continue;   // nie do wody
                if (InOthala(to)) continue;            // odbicie od granicy
                to.y = ground + lift;
                var zdo = _nv.GetZDO();
                // The ZDO records the hop phase, its time in milliseconds and a running hop count,
                // so other clients can read the state; OnHop sets the phase back to idle.
                zdo.Set(MagiaChaos4156Rules.ZFaza,
                    MagiaChaos4156Rules.FHop);
                zdo.Set(MagiaChaos4156Rules.ZFazaT,
                    (long)(MagiaZjawy.NowSec() * 1000d));
                zdo.Set(MagiaChaos4156Rules.ZSkoki,
                    zdo.GetInt(MagiaChaos4156Rules.ZSkoki, 0) + 1);
                // The owner moves itself directly; the RPC carries only the endpoints for effects
                // and debuffs.
                transform.position = to;   // LOKALNIE = APLIKACJA
                var rb = GetComponent<Rigidbody>();
                // The rigidbody position and velocity are also reset, so physics does not pull the
                // body back or carry old momentum past the jump.
                if (rb != null) { rb.position = to;
                    rb.linearVelocity = Vector3.zero; }
                _nv.InvokeRPC(ZNetView.Everybody,
                    MagiaChaos4156Rules.RpcHop, from, to);
                MagiaChaos4156.Hops++;
                return;
            }
        }

        /// <summary>
        /// Runs on each client that receives the broadcast: visual bursts at both endpoints, then a
        /// debuff on the local player if it is alive within 5 m of either end and the debuff hash
        /// is known.
        /// </summary>
        private void OnHop(long sender, Vector3 from, Vector3 to)
        {
            try
            {
                if (!MagiaTeczoweMat960.NoGfx())
                {
                    Burst(from);
                    Burst(to);
                }
                Player pl = Player.m_localPlayer;
                if (pl != null && !pl.IsDead()
                    && MagiaChaos4156.DebuffHash != 0
                    && (Vector3.Distance(pl.transform.position, from)
                            <= MagiaChaos4156Rules.DebuffR
                        || Vector3.Distance(pl.transform.position, to)
                            <= MagiaChaos4156Rules.DebuffR))
                    pl.GetSEMan().AddStatusEffect(
                        MagiaChaos4156.DebuffHash, true, 0, 0f);
                // wracamy do BEZCZYNNOŚCI GDZIE STOI
                if (_nv != null && _nv.IsValid() && _nv.IsOwner())
                    _nv.GetZDO().Set(MagiaChaos4156Rules.ZFaza,
                        MagiaChaos4156Rules.FIdle);
            }
            catch (Exception e) { MagiaLog.Site("Chaos4156.OnHop", e); }
        }

        /// <summary>
        /// One-shot burst of 30 particles at 1.1 m height; the object is destroyed after 1.6 s,
        /// which is longer than the 0.3 s duration plus the 0.9 s maximum lifetime.
        /// </summary>
        private static void Burst(Vector3 at)
        {
            Material cl = MagiaChaos4156.CloudMat(false);
            if (cl == null) return;
            var go = new GameObject("MR4156_ChaosSkok");
            go.transform.position = at + Vector3.up * 1.1f;
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false;
            main.duration = 0.3f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 0.9f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.4f, 1f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.5f, 4f);
            main.startColor = new Color(0.45f, 0.08f, 0.75f, 0.70f);
            main.maxParticles = 40;
            var em = ps.emission;
            em.rateOverTime = 0;
            em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)30) });
            var sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Sphere;
            sh.radius = 0.4f;
            go.GetComponent<ParticleSystemRenderer>().sharedMaterial = cl;
            ps.Play();
            UnityEngine.Object.Destroy(go, 1.6f);
        }

        private void OnDeath()
        {
            if (_dead) return;
            _dead = true;
            try
            {
                // Only the owner rolls for loot, so a death seen by several clients drops at most
                // one item.
                if (_nv == null || !_nv.IsValid() || !_nv.IsOwner()
                    || ObjectDB.instance == null) return;
                // Chance of loot is 20% from the first roll; the second roll picks one of four
                // cores evenly. For example, rolls of 0.1 and 0.6 give index 2.
                int pick = MagiaChaos4156Rules.PickCore(
                    UnityEngine.Random.value, UnityEngine.Random.value);
                if (pick < 0) return;
                GameObject pf = ObjectDB.instance.GetItemPrefab(
                    MagiaChaos4156Rules.Cores[pick]);
                if (pf == null) return;
                // Spawns 1 m above the body with a random yaw.
                UnityEngine.Object.Instantiate(pf, transform.position
                    + Vector3.up, Quaternion.Euler(0f,
                    UnityEngine.Random.Range(0, 360), 0f));
                MagiaRunicznaPlugin.Log?.LogInfo(MagiaChaos4156Rules.LogPrefix
                    + "rzadki łup: " + MagiaChaos4156Rules.Cores[pick]);
            }
            catch (Exception e) { MagiaLog.Site("Chaos4156.Death", e); }
        }
    }

    /// <summary>
    /// Shrine piece that shows an offering prompt with the local player's essence count, and trades
    /// one essence for the ward status effect.
    /// </summary>
    public class MagiaChaos4156Kapliczka : MonoBehaviour, Hoverable,
                                            Interactable
    {
        private Piece _piece;

        private void Awake() { _piece = GetComponent<Piece>(); }

        /// <summary>
        /// Uses the essence item's shared display name from ObjectDB, since inventory counting and
        /// removal match on that name; if the lookup fails, it falls back to the rules token.
        /// </summary>
        private static string EssTok()
        {
            try
            {
                GameObject pf = ObjectDB.instance != null
                    ? ObjectDB.instance.GetItemPrefab(
                        MagiaChaos4156Rules.Essence) : null;
                ItemDrop id = pf != null
                    ? pf.GetComponent<ItemDrop>() : null;
                if (id != null) return id.m_itemData.m_shared.m_name;
            }
            catch (Exception e) { MagiaLog.Site("Chaos4156.EssTok", e); }
            return MagiaChaos4156Rules.EssenceToken;
        }

        public string GetHoverName()
        {
            return _piece != null ? _piece.m_name
                : MagiaChaos4156Rules.ShrineToken;
        }

        public float GetHoverOffset() { return 0f; }

        public string GetHoverText()
        {
            string es = EssTok();
            int n = 0;
            Player lp = Player.m_localPlayer;
            // Counts all essence stacks in the local player's inventory; on an error the count
            // shown stays 0.
            try { if (lp != null) n = lp.GetInventory().CountItems(es, -1, true); }
            catch (Exception e) { MagiaLog.Site("Chaos4156.Count", e); }
            // The last line joins the ward token and the same token with "_tip" as a second token;
            // the whole string is localized only when Localization exists.
            string raw = GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] "
                         + MagiaChaos4156Rules.OfferToken + ": " + es + " ("
                         + n.ToString() + ")\n" + MagiaChaos4156Rules.SeWardToken
                         + ": " + MagiaChaos4156Rules.SeWardToken + "_tip";
            return Localization.instance == null ? raw
                : Localization.instance.Localize(raw);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only a single press counts, and only the local player can offer, so another client's
            // humanoid never spends items here.
            if (hold) return false;
            var p = user as Player;
            if (p == null || !ReferenceEquals(p, Player.m_localPlayer))
                return false;
            string es = EssTok();
            Inventory inv = p.GetInventory();
            if (inv == null || inv.CountItems(es, -1, true) < 1)
            {
                p.Message(MessageHud.MessageType.Center,
                    Localization.instance.Localize(
                        MagiaChaos4156Rules.NoEssenceToken), 0, null);
                return false;
            }
            // Returns before RemoveItem when the ward effect hash is unset, so no essence is spent
            // without granting the ward.
            if (MagiaChaos4156.WardHash == 0) return false;
            inv.RemoveItem(es, 1, -1, true);
            p.GetSEMan().AddStatusEffect(MagiaChaos4156.WardHash, true, 0, 0f);
            p.Message(MessageHud.MessageType.Center,
                Localization.instance.Localize(MagiaChaos4156Rules.SeWardToken),
                0, null);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }
}

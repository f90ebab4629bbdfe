/*
 * Turns an embedded GLB ring model into a networked, buildable Valheim piece and runs each placed
 * ring at runtime. Build clones a vanilla stone piece that has Piece and WearNTear, strips its
 * visuals and colliders, and hangs the baked mesh, a solid collider, an entry trigger and this
 * component on a child named kamien. Build also fills static fields (s_hole, s_glowRadius, s_icon,
 * s_root), and Awake falls back on the first two when an instance's own values are unset. Each
 * frame, Update keeps the ring registered, ticks timers and travel, asks the server to let the
 * local player enter when they stand in the centre, and drives the glow. Server requests are sent
 * as a ZPackage over a routed RPC, or passed straight into OnServerAsk when this process is the
 * server.
 */
using System;
using BepInEx.Logging;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace MagiaRuniczna
{
    public partial class MagiaBifrostPiece : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Registers the prefab at most once per event. It returns without a prefab when the model
        /// is missing or unreadable, or when no template qualifies. When a prefab with this name
        /// already exists, it only re-runs EnsureOnPrefab on it and returns.
        /// </summary>
        internal static void Build()
        {
            // Unsubscribes itself first, so a later raise of the vanilla-prefabs event does not
            // run the whole build again.
            PrefabManager.OnVanillaPrefabsAvailable -= Build;
            byte[] model = MagiaPillar.ReadResourceBytes("MagiaRuniczna.Bifrost.portal-original.glb");
            if (model == null)
            {
                MagiaLog.Once("bifrost.brak-modelu", "Bifrost: brak modelu w paczce.", LogLevel.Warning);
                return;
            }

            string err;
            MagiaBifrostMesh.Baked b = MagiaBifrostMesh.Bake(model, out err);
            if (b == null)
            {
                MagiaLog.Once("bifrost.model", "Bifrost: model nieczytelny: " + err, LogLevel.Warning);
                return;
            }
            // ringFlat is whatever LevelRing returns and is logged as the "before" tilt. ringTilt
            // is measured after both LevelRing and Narrow have reshaped b.
            float ringFlat = MagiaBifrostMesh.LevelRing(b);
            MagiaBifrostMesh.Narrow(b, 0.75f, 4f);
            float ringTilt = MagiaBifrostMesh.RingTiltDeg(b);
            MagiaLog.Once("bifrost.poziom",
                "Bifrost: nachylenie pierścienia " + ringFlat.ToString("0.00") + "° → " + ringTilt.ToString("0.00") + "° (po LevelRing+Narrow).",
                LogLevel.Info);

            // Scale factor for the trigger offset below. At 1, the trigger centre sits 0.15 units
            // above kamien's origin.
            float s = 1f;

            // Kept statically so instances whose own fields are zero can recover them in Awake.
            // The glow radius is the hole plus half the band: for example, Hole 2 and Band 1 give
            // 2.5.
            s_hole = b.Hole;
            s_glowRadius = b.Hole + Band(b) * 0.5f;

            // An existing prefab is left untouched so saved objects keep resolving by the same
            // name. Only the Vegvisir4156 part is ensured on it.
            if (PrefabManager.Instance.GetPrefab(PrefabName) != null)
            {
                MagiaLog.Once("bifrost.prefab.jest",
                    "Bifrost: prefab już jest (Dance Macabre / ponowna rejestracja) — zostawiam nazwę MagiaRuniczna_Bifrost dla starych ZDO.",
                    LogLevel.Info);
                try { MagiaBifrostVegvisir4156.EnsureOnPrefab(PrefabManager.Instance.GetPrefab(PrefabName)); }
                catch (Exception ve) { MagiaLog.Site("Bifrost.Vegvisir4156.Istnieje", ve); }
                return;
            }

            // Klon gotowego elementu z WearNTear daje wygląd, trwałość i tryb budowania.
            string tpl = null;
            // Candidates are tried in order, and the first that exists and carries both Piece and
            // WearNTear wins. A lookup that throws is logged and treated as missing.
            foreach (string cand in new[] { "stone_pillar", "stone_wall_1x1", "wood_pole", "piece_stonefloor" })
            {
                GameObject tg = null;
                try { tg = PrefabManager.Instance.GetPrefab(cand); } catch (Exception te) { MagiaLog.Site("Bifrost.CloneProbe", te); }
                if (tg != null && tg.GetComponent<Piece>() != null && tg.GetComponent<WearNTear>() != null) { tpl = cand; break; }
            }
            if (tpl == null) { MagiaLog.Once("bifrost.prefab", "Bifrost: brak stone_* z WearNTear do sklonowania.", LogLevel.Warning); return; }

            // The clone brings Piece, WearNTear and build settings from the template, so none of
            // them are added at runtime here.
            GameObject root = PrefabManager.Instance.CreateClonedPrefab(PrefabName, tpl);
            if (root == null) { MagiaLog.Once("bifrost.prefab", "Bifrost: CreateClonedPrefab(" + tpl + ") się nie udało.", LogLevel.Warning); return; }
            MagiaLog.Once("bifrost.clone", "Bifrost: WearNTear z klonu " + tpl + " (nie AddComponent runtime).", LogLevel.Info);

            // Z roota goła bryła: wszystko co gra dała klonowi, wyrzucam.
            LODGroup lodOld = root.GetComponent<LODGroup>();
            // The LOD group, colliders, root renderer and filter, and all children are destroyed
            // immediately, so they are gone before new components are added later in this same
            // call.
            if (lodOld != null) UnityEngine.Object.DestroyImmediate(lodOld);
            foreach (Collider co in root.GetComponents<Collider>())
                UnityEngine.Object.DestroyImmediate(co);
            MeshRenderer rootRend = root.GetComponent<MeshRenderer>();
            if (rootRend != null) UnityEngine.Object.DestroyImmediate(rootRend);
            MeshFilter rootFilt = root.GetComponent<MeshFilter>();
            if (rootFilt != null) UnityEngine.Object.DestroyImmediate(rootFilt);
            // Children are destroyed from the last index down, so each removal does not shift
            // indices that are still to be visited.
            for (int ci = root.transform.childCount - 1; ci >= 0; ci--)
                UnityEngine.Object.DestroyImmediate(root.transform.GetChild(ci).gameObject);

            // The view must be persistent so each placed ring keeps a saved ZDO. Awake and Update
            // skip most work without a valid view and ZDO.
            ZNetView view = root.GetComponent<ZNetView>();
            if (view == null) view = root.AddComponent<ZNetView>();
            view.m_persistent = true;

            Piece piece = root.GetComponent<Piece>();
            if (piece == null) piece = root.AddComponent<Piece>();
            piece.m_name = "Bifrost";
            piece.m_description = "Krąg Bifrostu. Cel wybiera się na mapie. Wejście środkiem.";

            WearNTear wnt = root.GetComponent<WearNTear>();
            // Without WearNTear on the clone, the build stops here and nothing is registered.
            if (wnt == null) { MagiaLog.Once("bifrost.wear", "Bifrost: klon bez WearNTear — odmawiam AddComponent (to źródło NRE 888/889).", LogLevel.Warning); return; }
            // Durability is set explicitly: stone material, 600 health, and the wear, support, wet
            // and fragment flags below, rather than whatever the template carried.
            wnt.m_materialType = WearNTear.MaterialType.Stone;
            wnt.m_health = 600f;
            wnt.m_noSupportWear = false; wnt.m_noRoofWear = false; wnt.m_supports = false;
            wnt.m_wet = null;
            wnt.m_autoCreateFragments = false;
            try { CopyStoneWearEffects(wnt, piece); }
            catch (Exception sfx) { MagiaLog.Site("Bifrost.StoneEffects", sfx); }
            // Any effect list left null by the copy is replaced with an empty one, so code playing
            // these effects meets an empty list instead of null.
            if (wnt.m_hitEffect == null) wnt.m_hitEffect = new EffectList();
            if (wnt.m_destroyedEffect == null) wnt.m_destroyedEffect = new EffectList();
            if (wnt.m_switchEffect == null) wnt.m_switchEffect = new EffectList();

            // Bryła siedzi w dziecku "kamien", nie w roocie.
            GameObject kamien = new GameObject("kamien");
            // Passing false keeps local coordinates, so kamien sits exactly at the root's origin.
            kamien.transform.SetParent(root.transform, false);
            // NameToLayer returns -1 for an unknown layer name; in that case both objects keep
            // their current layer.
            int pieceLayerB = LayerMask.NameToLayer("piece");
            if (pieceLayerB >= 0) { root.layer = pieceLayerB; kamien.layer = pieceLayerB; }
            MeshFilter mf = kamien.AddComponent<MeshFilter>();
            MeshRenderer mr = kamien.AddComponent<MeshRenderer>();
            // The mesh built by MeshOf is shared by this renderer and by the mesh collider added
            // below.
            mf.sharedMesh = MeshOf(b);
            mr.sharedMaterials = new[] { Standard(true) };
            mr.enabled = true;

            // Obce renderery z klonu wyłączam; bryła, wstęga i tęcza zostają.
            int disabledCloneClutter = 0;
            // Includes inactive renderers. It skips the new body, any object named wstega, and any
            // direct child of an object named tecza, and disables every other renderer while
            // counting them.
            foreach (MeshRenderer childR in root.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (childR == null || childR == mr) continue;
                if (childR.transform != null && childR.transform.name == "wstega") continue;
                if (childR.transform != null && childR.transform.parent != null
                    && childR.transform.parent.name == "tecza") continue;
                childR.enabled = false;
                disabledCloneClutter++;
            }
            if (disabledCloneClutter > 0)
                MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag clone: wyłączono " + disabledCloneClutter + " obcych MeshRenderer z stone_*");

            // Non-convex so the collider follows the ring's opening; a convex hull would fill the
            // hole.
            MeshCollider mc = kamien.AddComponent<MeshCollider>();
            mc.sharedMesh = mf.sharedMesh;
            mc.convex = false;

            // Wyzwalacz wejścia w środku kręgu.
            SphereCollider spKolider = kamien.AddComponent<SphereCollider>();
            // The radius is 45% of the hole, so only the inner part of the opening counts: for
            // example, hole 2 gives a radius of 0.9.
            spKolider.isTrigger = true;
            spKolider.radius = b.Hole * 0.45f;
            spKolider.center = new Vector3(0f, 0.15f * s, 0f);

            // The component lives on kamien, not the root, so Awake reaches WearNTear and ZNetView
            // through parent lookups.
            var mb = kamien.AddComponent<MagiaBifrostPiece>();
            mb._view = view;
            mb._hole = s_hole;
            mb._glowRadius = b.Hole + Band(b) * 0.5f;

            // Every wear state points at kamien, so the ring looks the same at any health, and the
            // wet and snow variants are cleared.
            wnt.m_new = kamien; wnt.m_worn = kamien; wnt.m_broken = kamien;
            wnt.m_wet = null; wnt.m_snow = null; wnt.m_snowWorn = null; wnt.m_snowBroken = null;
            wnt.m_snowDamageImmune = true;
            wnt.m_ashDamageImmune = true;
            try { MagiaBifrostWearGuard.Sanitize(wnt); }
            catch (Exception sgE) { MagiaLog.Site("Bifrost.WearSanitize", sgE); }
            // When the mesh is null, a 1×1×1 box at the origin is passed as the bounds.
            MagiaPieceRules.EnsurePlacementFoot(root, kamien, mf.sharedMesh != null ? mf.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.one), "Bifrost");

            MagiaPieceRules.PlaceAnywhere(piece, "Bifrost");
            // Ikona: Ring → render → zapasowa.
            Sprite ringIcon = MagiaBifrostIcons.Ring();
            // The icon falls back in order: the Ring sprite, then an icon rendered from the root,
            // then BifrostIcon. The result is stored in s_icon even when it is null.
            if (ringIcon == null)
                ringIcon = RenderedIcon882(root);
            if (ringIcon == null)
                ringIcon = BifrostIcon();
            if (ringIcon != null && piece != null) piece.m_icon = ringIcon;
            s_icon = ringIcon;
            s_root = root;
            // The glow is built under the prefab root only if mb does not have one yet.
            if (mb._rainbow == null) mb._rainbow = mb.MakeGlow(root.transform);
            try { MagiaBifrostVegvisir4156.EnsureOnPrefab(root); }
            catch (Exception vegE) { MagiaLog.Site("Bifrost.Vegvisir4156.Build", vegE); }
            // Młotek wcześnie — przed AddPrefab.
            bool hammerEarly = false;
            // When TryHammer reports true, AddPrefab is skipped. Otherwise the prefab is added
            // unless one with this name is already registered. ApplyHammerGate runs in both cases.
            try { hammerEarly = TryHammer(root); }
            catch (Exception eh) { MagiaLog.Site("Bifrost.MlotekWczesnie", eh); }
            if (!hammerEarly)
            {
                try { if (PrefabManager.Instance.GetPrefab(PrefabName) == null) PrefabManager.Instance.AddPrefab(root); }
                catch (Exception e) { MagiaLog.Site("Bifrost.Prefab", e); }
            }
            ApplyHammerGate();

            // s_hooked keeps the config-sync handler from being subscribed again on a later Build.
            // Each extra subscription would add another OnSynced call per sync.
            if (!s_hooked)
            {
                s_hooked = true;
                try { SynchronizationManager.OnConfigurationSynchronized += (sender, args) => OnSynced(); }
                catch (Exception e) { MagiaLog.Site("Bifrost.Sync", e); }
            }

            // Hole is logged doubled as the opening's diameter: for example, Hole 1.2 is logged as
            // 2.40 m.
            MagiaLog.Once("bifrost.rejestr",
                "Bifrost: urządzenie zarejestrowane. Obrys " + b.Span.ToString("0.00") +
                " m, dziura " + (b.Hole * 2).ToString("0.00") + " m, pas " + Band(b).ToString("0.00") +
                " m. COLOR_0=" + b.Color0Verts + " COLOR_1=" + b.Color1Verts + " gold=" + b.GoldVerts +
                ". Wejście środkiem. Materiał: " + (MaterialSource880 ?? "?") + ". " + DumpVisual883(kamien, mr, mf),
                LogLevel.Info);
        }

        /// <summary>
        /// Runs for every instance. The !(x &gt; 0f) test also catches NaN, so zero, negative or
        /// NaN sizes fall back to the statics. Joining Live, device registration and RPC setup
        /// happen only with a valid view and ZDO.
        /// </summary>
        private void Awake()
        {
            if (!(_hole > 0f)) _hole = s_hole;
            if (!(_glowRadius > 0f)) _glowRadius = s_glowRadius;
            // The glow is rebuilt under transform.root if either the rainbow object or the glow
            // mesh array is missing.
            if (_rainbow == null || _glow == null) _rainbow = MakeGlow(transform.root);
            try { MagiaBifrostVegvisir4156.EnsureOnPrefab(transform.root.gameObject); }
            catch (Exception evA) { MagiaLog.Site("Bifrost.Vegvisir4156.Awake", evA); }
            if (_view == null) _view = GetComponent<ZNetView>() ?? GetComponentInParent<ZNetView>();
            WearNTear wnt = GetComponentInParent<WearNTear>() ?? GetComponent<WearNTear>();
            if (wnt != null)
            {
                // Delegate.Combine appends OnPieceDestroyed to any callbacks already set instead
                // of replacing them.
                wnt.m_onDestroyed = (Action)Delegate.Combine(wnt.m_onDestroyed, (Action)OnPieceDestroyed);
                try { MagiaBifrostWearGuard.Sanitize(wnt); } catch (Exception sgE) { MagiaLog.Site("Bifrost.WearAwake", sgE); }
            }
            // Without a view and ZDO, the instance stays untracked here. Update later adds it to
            // Live and registers view RPCs, but NoteDevice and EnsureServerRpc are not retried
            // there.
            if (_view == null || !_view.IsValid() || _view.GetZDO() == null) return;
            if (!Live.Contains(this)) Live.Add(this);
            NoteDevice(_view.GetZDO());
            TryMigrateChargesV2();
            EnsureServerRpc();
            EnsureViewRpc();
        }

        // Migracja skoków do v2; pisze tylko właściciel albo serwer.
        private void TryMigrateChargesV2()
        {
            try
            {
                if (_view == null || !_view.IsValid()) return;
                var zdo = _view.GetZDO();
                if (zdo == null) return;
                if (ZNet.instance == null) return;
                // Proceeds only on the ZDO owner or the server, so other clients never write these
                // keys.
                if (!_view.IsOwner() && !ZNet.instance.IsServer()) return;
                bool heart = zdo.GetInt(KHeart, 0) != 0;
                bool done = zdo.GetInt(KChargesMigratedV2, 0) != 0;
                // Setting KChargesMigratedV2 after the write feeds done = true into later checks.
                // This method is also called every frame from Update.
                if (!MagiaBifrostAudit903Rules.ShouldMigrateCharges(heart, done)) return;
                int old = zdo.GetInt(KCharges, 0);
                int neu = MagiaBifrostAudit903Rules.MigrateExistingCharges(old, 30, MagiaBifrostBoot.HeartChargesMax());
                zdo.Set(KCharges, neu);
                zdo.Set(KChargesMigratedV2, 1);
                MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag migrate skoki V2 " + old + " → " + neu);
            }
            catch (Exception e) { MagiaLog.Site("Bifrost.MigrateChargesV2", e); }
        }

        private void EnsureViewRpc()
        {
            // _viewRpc is set only after both registrations succeed, so a throw leaves it false
            // and the next call from Update tries again.
            if (_viewRpc || _view == null || !_view.IsValid()) return;
            try
            {
                _view.Register<long>("MR_BifrostZaplac", RpcPay);
                _view.Register<long, int, int>("MR_BifrostOdp", RpcReply);
                _viewRpc = true;
            }
            catch (Exception e) { MagiaLog.Site("Bifrost.Rpc", e); }
        }

        // Sprzątam most, rejestr, siatki i materiały blasku.
        private void OnDestroy()
        {
            // Unity does not free Mesh or Material objects when their GameObject is destroyed, so
            // the glow meshes and the rainbow renderers' materials are destroyed here explicitly.
            if (_bridge != 0) MagiaBifrostMapRules.Shared.End(_bridge);
            Live.Remove(this);
            // DropDevice receives null when the view is no longer valid.
            DropDevice(_view != null && _view.IsValid() ? _view.GetZDO() : null);
            if (_glow != null)
                foreach (Mesh m in _glow) if (m != null) Destroy(m);
            if (_rainbow != null)
                foreach (Renderer r in _rainbow.GetComponentsInChildren<Renderer>())
                    if (r != null && r.sharedMaterial != null) Destroy(r.sharedMaterial);
        }

        /// <summary>
        /// Order each frame: keep in Live, register RPCs, prepaid timeout, migration. With an
        /// invalid view, the bridge is ended and the rest is skipped. Everything after
        /// MagiaPassageTimerGui.Ensure sits in one try, so an exception is logged and the next
        /// frame starts over.
        /// </summary>
        private void Update()
        {
            MagiaPassageTimerGui.Ensure();
            try
            {
                if (_view != null && _view.IsValid() && _view.GetZDO() != null && !Live.Contains(this))
                    Live.Add(this);
                EnsureViewRpc();
                TickPrepaidTimeout();
                TryMigrateChargesV2();

                if (_view == null || !_view.IsValid())
                {
                    if (_bridge != 0) { MagiaBifrostMapRules.Shared.End(_bridge); _bridge = 0; }
                    return;
                }

                bool open = OpenNow();
                // The bridge id is ended as soon as the ring is no longer open. While the ring is
                // open, RememberBridge runs every frame.
                if (_bridge != 0 && !open)
                {
                    MagiaBifrostMapRules.Shared.End(_bridge);
                    _bridge = 0;
                }
                else if (open) RememberBridge();

                // A pending jump takes precedence: TickTravelSequence does not run in a frame
                // where TryJump does.
                if (_pendJump) TryJump();
                else if (_travelActive) TickTravelSequence();
                TickHoldE937();
                TickOpenWindow();
                TickCode6Watch();
                TickMarkerFromZdo();

                bool tel = Player.m_localPlayer != null && Player.m_localPlayer.IsTeleporting();
                // Entry is asked for only when the local player is inside, no block, wait, jump,
                // travel or teleport is active, the ring is open, and both time guards have
                // passed.
                if (_inside && !BlockEnter && !_waitLeave && !_pendJump && !_travelActive && !s_travel && !tel && open
                    && Player.m_localPlayer != null && Time.time >= _askEnter && Time.time >= _enterSent)
                {
                    Vector3 p = Player.m_localPlayer.transform.position;
                    // Offsets use only x and z, so the player's height does not affect the centre
                    // check.
                    float ex = p.x - transform.position.x, ez = p.z - transform.position.z;
                    // Lokalna blokada ponownego wejścia, per krąg i globalna.
                    if (MagiaBifrostTravelRules.InEnterCenter(ex, ez)
                        && !MagiaBifrostTravelRules.ReEntryLocked(Time.time, _reEntryLockUntil)
                        && !MagiaBifrostTravelRules.ReEntryLocked(Time.time, s_reEntryLockUntil))
                    {
                        // Both guards must pass: after an ask at t = 10, _askEnter allows 10.3 but
                        // _enterSent holds the next ask until 12.
                        _askEnter = Time.time + 0.3f;
                        _enterSent = Time.time + 2f;
                        AskServer(4, FreshNonce());
                    }
                }

                ObserveRemoteFx();

                bool devReady = _view != null && _view.IsValid() && _view.GetZDO() != null;
                if (_rainbow != null)
                {
                    // endLive is true while the ring is open, a local window is open, or travel
                    // waits in the OpenWaiting phase. It is passed to every glow rule below.
                    bool endLive = open || _windowOpenLocal
                        || (_travelActive && _travelPhase == MagiaBifrostTravelRules.Phase.OpenWaiting);
                    bool wantGlow = MagiaBifrostVisualRules.PassiveGlowActive(devReady, endLive);
                    if (_rainbow.activeSelf != wantGlow) _rainbow.SetActive(wantGlow);
                    if (wantGlow)
                    {
                        // Without a local player, the glow is computed as if a player stood 99
                        // units away.
                        float dplayer = 99f;
                        if (Player.m_localPlayer != null)
                        {
                            Vector3 q = Player.m_localPlayer.transform.position - transform.position;
                            dplayer = new Vector2(q.x, q.z).magnitude;
                        }
                        float prox = MagiaBifrostVisualRules.ProximityGlowScale(dplayer, endLive);
                        Wave(Time.time, MagiaBifrostVisualRules.GlowHeightScale(prox));
                        // The swiatlo light is looked up again only when the rainbow object
                        // changes, so the Find call is not repeated every frame.
                        if (_glowLightFor937 != _rainbow)
                        {
                            Transform swT = _rainbow.transform.Find("swiatlo");
                            _glowLight937 = swT != null ? swT.GetComponent<Light>() : null;
                            _glowLightFor937 = _rainbow;
                        }
                        Light lt = _glowLight937;
                        if (lt != null)
                        {
                            lt.intensity = MagiaBifrostVisualRules.LightIntensity(endLive, prox);
                            lt.range = MagiaBifrostVisualRules.LightRange(endLive, prox);
                        }
                    }
                    // The Vegvisir tick runs whenever a rainbow exists, even while the glow is
                    // inactive, using its own horizontal distance.
                    float dveg = 99f;
                    if (Player.m_localPlayer != null)
                    {
                        Vector3 q = Player.m_localPlayer.transform.position - transform.position;
                        dveg = new Vector2(q.x, q.z).magnitude;
                    }
                    MagiaBifrostVegvisir4156.Tick(this, _hole, MagiaBifrostVegvisir4156Rules.NearScale(dveg), endLive);
                }
            }
            catch (Exception e) { MagiaLog.Site("Bifrost.Odswiez", e); }
        }

        public string GetHoverName() { return "Bifrost"; }
        public float GetHoverOffset() { return 0f; }
        /// <summary>
        /// Priority: travel waiting in the open phase; then a window found by ZDO id or the local
        /// fallback; then the bridge or passage classification; otherwise the minimal ring text.
        /// </summary>
        public string GetHoverText()
        {
            if (_travelActive && _travelPhase == MagiaBifrostTravelRules.Phase.OpenWaiting)
            {
                // Adding 0.5 before truncation rounds to the nearest second: 4.6 gives 5 and 4.4
                // gives 4. A result below zero is clamped to 0.
                int passR = (int)(OpenRemain936() + 0.5f);
                if (passR < 0) passR = 0;
                string ext937 = "";
                try
                {
                    var z937 = Zdo();
                    if (z937 != null
                        && (TryGetPassage(z937, out _) || TryGetBridge(z937, out _)))
                        ext937 = MagiaPassageEssence936.HoverExtendLine(true) + CloseHover937(z937);
                }
                catch (Exception eH)
                {
                    MagiaLog.Site("Bifrost.HoverExt937", eH);
                }
                return MagiaBifrostTravelRules.RemainingOpenHover(passR) + ext937;
            }
            long widEarly = 0L;
            try { var ze = Zdo(); if (ze != null) widEarly = ze.GetLong("mr_bf_okno_id"); } catch (Exception eW) { MagiaLog.Site("Bifrost.HoverWin", eW); }
            // RemainOf is queried only for a nonzero window id; id 0 means no remaining time from
            // the ZDO.
            float earlyRem = widEarly != 0L ? MagiaBifrostWindows.RemainOf(widEarly, Time.time) : 0f;
            // Zapas: lokalny termin okna, gdy ZDO go jeszcze nie ma.
            if (earlyRem <= 0f && s_windowLive && Time.time < s_windowUntil)
                earlyRem = s_windowUntil - Time.time;
            if (earlyRem > 0f)
            {
                int earlyS = (int)(earlyRem + 0.5f);
                if (earlyS < 0) earlyS = 0;
                return MagiaBifrostTravelRules.RemainingOpenHover(earlyS) + " (powrót wolny)"
                    + MagiaPassageEssence936.HoverExtendLine(true);
            }

            try
            {
                var zdo = Zdo();
                bool hasBridge = TryGetBridge(zdo, out int bridgeT);
                bool hasPass = TryGetPassage(zdo, out int wendT);
                // Classify returning 1 gives the bridge text and 0 gives the passage text. Any
                // other value falls through to the minimal text.
                int sym = MagiaPassage932Rules.Classify(hasBridge, hasPass);
                if (sym == 1)
                    return MagiaPassage932Rules.BridgeHover(bridgeT)
                        + MagiaPassageEssence936.HoverExtendLine(false)
                        + CloseHover937(zdo);
                if (sym == 0)
                    return MagiaBifrostTravelRules.RemainingOpenHover(wendT)
                        + " · " + MagiaPassage932Rules.Clock(wendT)
                        + MagiaPassageEssence936.HoverExtendLine(true)
                        + CloseHover937(zdo);
            }
            catch (Exception e) { MagiaLog.Site("Bifrost.HoverZdo932", e); }

            return MagiaBifrostAudit912Rules.RingMinimalHover();
        }

        /// <summary>
        /// Reacts only to the local player holding the Serce item on a ring with a ZDO, and then
        /// only shows a message. Every path returns false.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            try
            {
                if (item == null || item.m_shared == null) return false;
                var p = user as Player;
                if (p == null || p != Player.m_localPlayer || _view == null || !_view.IsValid()) return false;
                if ((item.m_shared.m_name ?? "") != "$item_magiaruniczna_serce") return false;
                if (_view.GetZDO() == null) return false;
                Outcome(p, "Włóż Serce w piedestał Bifrostu.");
                // Nie konsumuj Serca z rąk — Outcome tylko komunikat.
                return false;
            }
            catch (Exception e) { MagiaLog.Site("Bifrost.UseItem", e); return false; }
        }

        /// <summary>
        /// Held presses are ignored. Starting a close hold, when enabled, wins over extending.
        /// Extending applies only when a bridge or passage exists.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            try
            {
                if (hold) return false;
                var p = user as Player;
                if (p == null || p != Player.m_localPlayer) return false;
                var zdo = Zdo();
                if (zdo != null && MagiaBifrostBoot.CloseOn && BeginHoldE937(zdo)) return true;
                if (zdo != null && MagiaBifrostBoot.ExtendOn
                    && (TryGetBridge(zdo, out _) || TryGetPassage(zdo, out _)))
                    return MagiaPassageEssence936.ExtendRingByE(zdo.m_uid);
                return false;
            }
            catch (Exception e) { MagiaLog.Site("Bifrost.Uzycie", e); return false; }
        }
        /// <summary>
        /// Does nothing without a valid view and ZDO.
        /// </summary>
        internal void OpenDestinationMap()
        {
            var zdo = _view != null && _view.IsValid() ? _view.GetZDO() : null;
            if (zdo != null) BeginChoose(zdo);
        }

        // Wybór celu: otwiera dużą mapę i pyta serwer o listę.
        private void BeginChoose(ZDO zdo)
        {
            // The map view is keyed by the two parts of the ring's ZDO id, which are also what the
            // diagnostic line prints.
            MagiaBifrostMapView.Begin(zdo.m_uid.UserID, zdo.m_uid.ID);
            MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag BeginChoose src=" + zdo.m_uid.UserID + "/" + ((long)zdo.m_uid.ID));
            try
            {
                if (Minimap.instance != null)
                {
                    Minimap.instance.SetMapMode(Minimap.MapMode.Large);
                    MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag SetMapMode Large ok mode=" + Minimap.instance.m_mode);
                }
                else
                    MagiaRunicznaPlugin.Log?.LogWarning("Bifrost.Diag SetMapMode — Minimap.instance null");
            }
            catch (Exception e) { MagiaLog.Site("Bifrost.MapaOtworz", e); }
            Say(Player.m_localPlayer,
                MagiaBifrostAuthRules.MapModeHint(MagiaBifrostBoot.Read().PointCost));
            // Reuses _nonce when it is nonzero, otherwise draws a fresh one. RequestList always
            // draws a fresh nonce.
            AskServer(8, _nonce == 0 ? FreshNonce() : _nonce);
        }

        private static long FreshNonce()
        {
            return MagiaBifrostAudit913Rules.FreshNonce();
        }

        // Właściciel obsługuje żądanie lokalnie, inni wysyłają RPC do właściciela.
        private void Ask(MagiaBifrostPiece piece, string name, long nonce, int touch)
        {
            // Any name other than the heart and reserve names is handled locally as RpcPay. Only
            // MR_BifrostRezerwuj passes touch, both locally and over the wire.
            if (piece == null || piece._view == null || !piece._view.IsValid()) return;
            if (piece._view.IsOwner())
            {
                if (name == "MR_BifrostSerce") RpcHeart(ZNet.GetUID(), nonce);
                else if (name == "MR_BifrostRezerwuj") RpcReserve(ZNet.GetUID(), nonce, touch);
                else RpcPay(ZNet.GetUID(), nonce);
                return;
            }
            if (name == "MR_BifrostRezerwuj") piece._view.InvokeRPC(name, nonce, touch);
            else piece._view.InvokeRPC(name, nonce);
        }

        private static void EnsureServerRpc()
        {
            ZRoutedRpc z = ZRoutedRpc.instance;
            // s_srv records which ZRoutedRpc instance already has the handlers. A different
            // instance gets them registered again, while the same one is skipped.
            if (z == null || s_srv == z) return;
            try
            {
                z.Register<ZPackage>(RpcSrv, OnServerAsk);
                z.Register<ZPackage>(RpcSrvReply, OnServerReply);
                z.Register<ZPackage>(RpcOwn, OnOwnerWrite);
                z.Register<ZPackage>("MR_BifrostTempPassage", MagiaBifrostTempPassage.OnRpc);
                s_srv = z;
            }
            catch (Exception e) { MagiaLog.Site("Bifrost.SerwerRpc", e); }
        }

        private void AskServer(int kind, long nonce)
        {
            AskServer(kind, nonce, 0, 0);
        }

        internal void RequestList()
        {
            AskServer(8, FreshNonce());
        }

        /// <summary>
        /// Resolves the ring's ZDO and hands its id to AskAbout. Without a ZDO, only the brak
        /// serwera message is shown.
        /// </summary>
        internal void AskServer(int kind, long nonce, long extraUser, long extraId)
        {
            var zdo = Zdo();
            if (zdo == null) { Say(Player.m_localPlayer, "brak serwera"); return; }
            AskAbout(zdo.m_uid, kind, nonce, extraUser, extraId);
        }

        internal void AskServerPoint(int kind, long nonce, float x, float z)
        {
            AskServerPoint(kind, nonce, x, z, 0);
        }

        // Przy braku serwera przedpłata wraca do gracza.
        internal void AskServerPoint(int kind, long nonce, float x, float z, int prepaid, int extra205 = 0)
        {
            // Every early exit before sending refunds the prepaid essence and shows brak serwera.
            // An exception inside the try is only logged.
            var zdo = Zdo();
            if (zdo == null) { RefundPrepaidEssence(Player.m_localPlayer); Say(Player.m_localPlayer, "brak serwera"); return; }
            try
            {
                EnsureServerRpc();
                if (ZRoutedRpc.instance == null || ZNet.instance == null) { RefundPrepaidEssence(Player.m_localPlayer); Say(Player.m_localPlayer, "brak serwera"); return; }
                ZPackage pk = new ZPackage();
                // Written in this order: kind, nonce, ring id, prepaid and extra205 as longs (a
                // negative extra205 is written as 0), then x and z. OnServerAsk receives this same
                // package.
                pk.Write(kind);
                pk.Write(nonce);
                pk.Write(zdo.m_uid);
                pk.Write((long)prepaid);
                pk.Write((long)(extra205 < 0 ? 0 : extra205));
                pk.Write(x);
                pk.Write(z);
                if (ZNet.instance.IsServer())
                {
                    // On the server, the package is rewound to position 0 and handed straight to
                    // OnServerAsk with the local session id, without going over the network.
                    pk.SetPos(0);
                    OnServerAsk(ZDOMan.GetSessionID(), pk);
                }
                else
                {
                    var peer = ZNet.instance.GetServerPeer();
                    if (peer == null) { RefundPrepaidEssence(Player.m_localPlayer); Say(Player.m_localPlayer, "brak serwera"); return; }
                    // Clients route the package to the server peer's uid under the RpcSrv name
                    // registered in EnsureServerRpc.
                    ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, RpcSrv, pk);
                }
            }
            catch (Exception e) { MagiaLog.Site("Bifrost.PytaniePunkt", e); }
        }
    }
}

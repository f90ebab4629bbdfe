/*
 * Adds a set of decorations for the custom biome value and places them only in zones generated for
 * the first time. Bind registers this module's setting and then the settings of related modules.
 * Register adds translations and a console command, and it defers prefab building to the Jotunn
 * event raised when vanilla prefabs are available. Apply patches ZoneSystem.PlaceVegetation: the
 * prefix keeps every decoration entry disabled for the vanilla pass and records whether the zone
 * qualifies, and the postfix hands qualifying zones to MagiaKraina4179Place.Zone. Materials are
 * built later, on first request through MatFor, from image bytes kept per prop in s_data.
 */
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace MagiaRuniczna
{
    internal static class MagiaKraina4177
    {
        private const string Section = "15 - Świat (synchronizowane z serwera)";

        // Biom krainy (poza zakresem biomów gry).
        private const Heightmap.Biome KrainaBiome = (Heightmap.Biome)1024;

        /// <summary>
        /// Stays null if binding fails. PrePlace treats null as enabled, and the command only
        /// reports "off" when the entry exists and is false.
        /// </summary>
        private static ConfigEntry<bool> s_on;

        /// <summary>
        /// Keeps OnVanilla from building the prefabs a second time.
        /// </summary>
        private static bool s_built;
        /// <summary>
        /// False when MagiaTeczoweMat960.NoGfx() reports no graphics. Build then adds no renderers,
        /// LODs, material data or Look component, so prefabs keep only colliders, hover text and
        /// the network view.
        /// </summary>
        internal static bool Gfx;
        /// <summary>
        /// Counters used only by the summary line in OnVanilla. Made counts published prefabs,
        /// VegAdded counts vegetation entries that ZoneManager accepted, and RemovedCount counts
        /// props skipped by Rules.Removed.
        /// </summary>
        internal static int Made;
        internal static int VegAdded;
        internal static int RemovedCount;

        /// <summary>
        /// Only this module's own entry is wrapped in try, so a failure there is logged and the
        /// sub-module Binds still run. An exception from a sub-module Bind is not caught here; it
        /// stops the later Binds and reaches the caller.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            try
            {
                s_on = cfg.Bind(Section, "KrainaGrzybniV1", true,
                    new ConfigDescription(
                        "0.42.177: Kraina Jotunów – grzyby, ciernie, skały i ruiny na wschodnim i zachodnim skraju świata (od ok. 6300 m od środka). Pojawia się tylko na nowych, jeszcze nieodwiedzonych ziemiach; odkrytych miejsc i budowli nie zmienia. Wyłączenie zatrzymuje nowe ozdoby, już postawione zostają.",
                        null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            }
            catch (System.Exception e) { MagiaLog.Site("Kraina4177.Bind", e); }
            MagiaKraina4177Swiat.Bind(cfg);
            MagiaKraina4195Mgla.Bind(cfg);
            MagiaKraina4178Biom.Bind(cfg);
            MagiaKraina4192Grzyb.Bind(cfg);
            MagiaKraina4209Skaly.Bind(cfg);
            MagiaKraina4198Olbrzymie.Bind(cfg);
            MagiaKraina4192Lekko.Bind(cfg);
        }

        /// <summary>
        /// Localization, the event subscription and the two sub-module registrations share one try.
        /// If Loc throws, OnVanilla is never subscribed, but the console command is still added
        /// because it has its own try.
        /// </summary>
        internal static void Register()
        {
            try
            {
                Loc();
                PrefabManager.OnVanillaPrefabsAvailable += OnVanilla;
                MagiaKraina4178Biom.Register();
                MagiaKraina4192Grzyb.Register();
            }
            catch (System.Exception e) { MagiaLog.Site("Kraina4177.Register", e); }
            try { CommandManager.Instance.AddConsoleCommand(new Cmd()); }
            catch (System.Exception e) { MagiaLog.Site("Kraina4177.Cmd", e); }
        }

        /// <summary>
        /// The sub-module patches are applied first. If PlaceVegetation cannot be found, only the
        /// decoration prefix and postfix are missing, and those earlier patches stay in place.
        /// </summary>
        internal static void Apply(Harmony h)
        {
            MagiaKraina4178Biom.Apply(h);
            MagiaKraina4192Grzyb.Apply(h);
            MagiaKraina4192Lekko.Apply(h);
            MagiaKraina4214Rama.Apply(h);
            var m = AccessTools.Method(typeof(ZoneSystem), "PlaceVegetation");
            if (m == null) { MagiaLog.Once("kraina4177.patch", "[Kraina 4177] brak ZoneSystem.PlaceVegetation – kraina się nie pojawi", LogLevel.Error); return; }
            h.Patch(m, prefix: new HarmonyMethod(typeof(MagiaKraina4177), nameof(PrePlace)),
                postfix: new HarmonyMethod(typeof(MagiaKraina4177), nameof(PostPlace)));
        }

        /// <summary>
        /// Carries the prefix's decision to the matching postfix. PostPlace reads it and resets it
        /// to false.
        /// </summary>
        private static bool s_zoneInside;

        /// <summary>
        /// This prefix returns void, so the original method always runs. The zone qualifies only
        /// when the setting is on or unbound, a WorldGenerator exists, the biome module is active,
        /// the heightmap contains KrainaBiome, and FirstGeneration confirms the zone is new.
        /// </summary>
        private static void PrePlace(ZoneSystem __instance, Vector3 zoneCenterPos, Heightmap hmap, ZoneSystem.SpawnMode mode, List<GameObject> spawnedObjects)
        {
            bool inside = false;
            try
            {
                if (s_on == null || s_on.Value)
                {
                    if (WorldGenerator.instance != null && MagiaKraina4178Biom.Active && hmap != null)
                        inside = hmap.HaveBiome(KrainaBiome);
                }
                // Ozdoby tylko przy pierwszej generacji strefy.
                if (inside && !FirstGeneration(__instance, zoneCenterPos)) inside = false;
                // Runs before the vanilla placement pass so that pass never spawns decoration
                // entries itself; they are placed only through PostPlace.
                Set(__instance, false);
            }
            catch (System.Exception e) { MagiaLog.Site("Kraina4177.PrePlace", e); }
            // Assigned outside the try, so the value reached before any exception is still stored
            // for PostPlace.
            s_zoneInside = inside;
        }

        /// <summary>
        /// Field accessor for the private m_generatedZones set, resolved on first use.
        /// s_generatedTried ensures a failed lookup is attempted only once, and s_generated then
        /// stays null.
        /// </summary>
        private static AccessTools.FieldRef<ZoneSystem, HashSet<Vector2s>> s_generated;
        private static bool s_generatedTried;

        /// <summary>
        /// Returns true only when the generated-zone set could be read and does not contain this
        /// zone. If the set is unreadable, known is false and the result is false, so decorations
        /// are withheld. A zone already in the set logs a single warning and also yields false.
        /// </summary>
        internal static bool FirstGeneration(ZoneSystem zs, Vector3 zoneCenterPos)
        {
            bool known;
            bool seen = ZoneGenerated(zs, ZoneSystem.GetZone(zoneCenterPos), out known);
            if (!seen) return known;
            MagiaLog.Once("kraina4177.regen", "[Kraina 4177] PlaceVegetation na już wygenerowanej strefie (inny mod?) – kraina pominięta, odkryte ziemie bez zmian", LogLevel.Warning);
            return false;
        }

        /// <summary>
        /// The return value is set membership. known tells the caller whether that answer comes
        /// from a real set. A null ZoneSystem, a missing field or a null set all give false with
        /// known false; only a readable set gives known true.
        /// </summary>
        internal static bool ZoneGenerated(ZoneSystem zs, Vector2s zone, out bool known)
        {
            known = false;
            if (zs == null) return false;
            if (!s_generatedTried)
            {
                s_generatedTried = true;
                try { s_generated = AccessTools.FieldRefAccess<ZoneSystem, HashSet<Vector2s>>("m_generatedZones"); }
                catch (System.Exception e) { MagiaLog.Site("Kraina4177.GeneratedZones", e); s_generated = null; }
            }
            if (s_generated == null)
            {
                MagiaLog.Once("kraina4177.gen", "[Kraina 4177] brak ZoneSystem.m_generatedZones – ozdoby, pagórki i gwiazdy wyłączone (nie da się sprawdzić, czy strefa jest nowa)", LogLevel.Error);
                return false;
            }
            var set = s_generated(zs);
            if (set == null) return false;
            known = true;
            return set.Contains(zone);
        }

        /// <summary>
        /// Disables the decoration entries again after the vanilla pass. The flag is cleared before
        /// Zone is called, so an exception thrown inside Zone cannot carry the flag over to the
        /// next zone.
        /// </summary>
        private static void PostPlace(ZoneSystem __instance, Vector2s zoneID, Heightmap hmap, object clearAreas, ZoneSystem.SpawnMode mode, List<GameObject> spawnedObjects)
        {
            try { Set(__instance, false); }
            catch (System.Exception e) { MagiaLog.Site("Kraina4177.PostPlace", e); }
            if (!s_zoneInside) return;
            s_zoneInside = false;
            try { MagiaKraina4179Place.Zone(zoneID, hmap, clearAreas, mode, spawnedObjects); }
            catch (System.Exception e) { MagiaLog.Site("Kraina4179.Place", e); }
        }

        /// <summary>
        /// Matches entries by an ordinal prefix on the prefab name. With on true, only names that
        /// Rules.NoSpawn does not exclude would be enabled. Both callers in this class pass false,
        /// so every matching entry is disabled.
        /// </summary>
        private static void Set(ZoneSystem zs, bool on)
        {
            var list = zs != null ? zs.m_vegetation : null;
            if (list == null) return;
            for (int i = 0; i < list.Count; i++)
            {
                var v = list[i];
                if (v == null || v.m_prefab == null) continue;
                if (v.m_prefab.name.StartsWith("MR4177_Kraina_", System.StringComparison.Ordinal))
                    v.m_enable = on && !MagiaKraina4177Rules.NoSpawn(v.m_prefab.name);
            }
        }

        /// <summary>
        /// Builds Polish and English tables keyed by each non-removed prop's token. If two props
        /// share a token, the later one overwrites the earlier one. The English table is produced
        /// by MagiaLoc951.EnglishTable from both dictionaries.
        /// </summary>
        private static void Loc()
        {
            var l = LocalizationManager.Instance.GetLocalization();
            var pl = new Dictionary<string, string>();
            var en = new Dictionary<string, string>();
            foreach (var p in MagiaKraina4177Rules.Props)
            {
                if (MagiaKraina4177Rules.Removed(p.Id)) continue;
                pl[p.Token] = p.Pl; en[p.Token] = p.En;
            }
            l.AddTranslation("Polish", pl);
            l.AddTranslation("English", MagiaLoc951.EnglishTable(pl, en));
        }

        /// <summary>
        /// Unsubscribes first so later raises of the event do not call it again; s_built also
        /// guards against a second build. A failing prop build is logged and skipped, so the
        /// remaining props are still built. Each follow-up builder has its own try, so one failing
        /// builder does not stop the later ones.
        /// </summary>
        private static void OnVanilla()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanilla;
            if (s_built) return;
            s_built = true;
            Gfx = !MagiaTeczoweMat960.NoGfx();

            foreach (var p in MagiaKraina4177Rules.Props)
            {
                if (MagiaKraina4177Rules.Removed(p.Id)) { RemovedCount++; continue; }
                GameObject prefab = null;
                try { prefab = Build(p); }
                catch (System.Exception e) { MagiaLog.Site("Kraina4177.Build " + p.Id, e); }
                if (prefab == null) continue;
                Publish(prefab, p);
            }
            try { MagiaKraina4177Swiat.Build(); }
            catch (System.Exception e) { MagiaLog.Site("Kraina4177.Swiat", e); }
            try { MagiaKraina4185Modele.Build(); }
            catch (System.Exception e) { MagiaLog.Site("Kraina4185.Build", e); }
            try { MagiaKraina4209Skaly.Build(); }
            catch (System.Exception e) { MagiaLog.Site("Kraina4209.Build", e); }
            try { MagiaKraina4192Lekko.Start(); }
            catch (System.Exception e) { MagiaLog.Site("Kraina4192.Start", e); }

            // The total excludes removed props. For example, 30 props with 2 removed and 27 built
            // prints 27/28.
            MagiaRunicznaPlugin.Log?.LogInfo("[Kraina 4177] ozdoby " + Made + "/" + (MagiaKraina4177Rules.Props.Length - RemovedCount) + " (usunięte: rama z fioletowego drewna), roślinność świata " + VegAdded + "; kraina na skraju świata |x| od ok. " + 6300d.ToString("0") + " m, tylko nowe strefy; polecenie mr_kraina" + (Gfx ? "" : "; serwer bez grafiki – bez tekstur"));
        }

        /// <summary>
        /// Loads LOD0 first; a missing or empty model logs once and returns null, and OnVanilla
        /// then skips Publish. The default BoxCollider, MeshRenderer and MeshFilter are destroyed
        /// so the only collider and visuals are the ones added below. A ZNetView, when present, is
        /// marked persistent.
        /// </summary>
        private static GameObject Build(MagiaKraina4177Rules.Prop p)
        {
            var glb = MagiaGlb971.FromResource(p.Res(0));
            if (glb == null || glb.Prims.Count == 0) { MagiaLog.Once("kraina4177.glb." + p.Id, "[Kraina 4177] brak modelu " + p.Res(0), LogLevel.Error); return null; }

            var go = PrefabManager.Instance.CreateEmptyPrefab(p.Prefab, true);
            var box = go.GetComponent<BoxCollider>();
            if (box != null) Object.DestroyImmediate(box, true);
            var mr = go.GetComponent<MeshRenderer>();
            if (mr != null) Object.DestroyImmediate(mr, true);
            var mf = go.GetComponent<MeshFilter>();
            if (mf != null) Object.DestroyImmediate(mf, true);
            var nv = go.GetComponent<ZNetView>();
            if (nv != null) nv.m_persistent = true;

            // Model-space bounds with no node filter. Placement code remembers them for every
            // prop, but remembers corners only for single-LOD props, together with whether the
            // prop uses a capsule collider.
            var local = glb.BoundsOf(null, true);
            MagiaKraina4179Place.Remember(p.Id, go, local);
            if (p.Lods == 1) MagiaKraina4179Place.RememberCorners(p.Id, local, p.Collider == MagiaKraina4177Rules.Col.Capsule);
            int solid = LayerMask.NameToLayer("static_solid");
            // Props that Rules.Drobna classifies as small from these bounds get no collider,
            // whatever p.Collider says, and later cast no shadow.
            bool small = MagiaKraina4177Rules.Drobna(local.size.x, local.size.y, local.size.z);
            var col = small ? MagiaKraina4177Rules.Col.None : p.Collider;
            // The static_solid layer is applied only when a collider will be added. If the layer
            // is missing, the prefab stays on its current layer and an error is logged once.
            if (col != MagiaKraina4177Rules.Col.None)
            {
                if (solid < 0) MagiaLog.Once("kraina4177.layer", "[Kraina 4177] brak warstwy static_solid – zderzacze na warstwie domyślnej", LogLevel.Error);
                else go.layer = solid;
            }
            switch (col)
            {
                case MagiaKraina4177Rules.Col.Box:
                    var bc = go.AddComponent<BoxCollider>();
                    bc.center = local.center;
                    // Shrinks the box by 15 % horizontally and 5 % vertically, so 2×4×2 bounds
                    // give a 1.7×3.8×1.7 box centred on the bounds.
                    bc.size = Vector3.Scale(local.size, new Vector3(0.85f, 0.95f, 0.85f));
                    break;
                case MagiaKraina4177Rules.Col.Capsule:
                    var cap = go.AddComponent<CapsuleCollider>();
                    // Height is 80 % of the bounds height, at least 0.5, and at least the diameter
                    // plus 0.01. The centre is raised by half the height so the capsule's base
                    // sits on the model's lowest point. For bounds 3 high with min.y 0 and radius
                    // 0.4, this gives height 2.4 and centre y 1.2.
                    float h = Mathf.Max(0.5f, local.size.y * 0.8f);
                    cap.direction = 1;
                    cap.radius = Trunk(glb, local);
                    cap.height = Mathf.Max(h, cap.radius * 2f + 0.01f);
                    cap.center = new Vector3(local.center.x, local.min.y + cap.height * 0.5f, local.center.z);
                    break;
                case MagiaKraina4177Rules.Col.Mesh:
                    // A single-LOD prop uses its own model for the mesh collider; otherwise
                    // resource index 2 is loaded. If no mesh results, a box at 85 % of the bounds
                    // on every axis is used instead.
                    var cm = p.Lods == 1 ? glb : MagiaGlb971.FromResource(p.Res(2));
                    var cmesh = cm != null ? MagiaGlb971.Build(p.Prefab + "_kolizja", cm.Prims, false, true) : null;
                    if (cmesh == null)
                    {
                        MagiaLog.Once("kraina4177.col." + p.Id, "[Kraina 4177] brak LOD2 do zderzacza " + p.Res(2) + " – zderzacz pudełkowy", LogLevel.Error);
                        var fb = go.AddComponent<BoxCollider>();
                        fb.center = local.center;
                        fb.size = local.size * 0.85f;
                        break;
                    }
                    // Bakes the collision mesh before it is assigned. If baking throws, the error
                    // is logged and the MeshCollider is still created.
                    try { Physics.BakeMesh(cmesh.GetInstanceID(), false); }
                    catch (System.Exception e) { MagiaLog.Site("Kraina4177.Bake " + p.Id, e); }
                    var mcol = go.AddComponent<MeshCollider>();
                    mcol.sharedMesh = cmesh;
                    mcol.convex = false;
                    break;
            }
            // Hover text depends on the declared collider type, not on the one actually added
            // after the small-prop check.
            if (p.Collider != MagiaKraina4177Rules.Col.None)
            {
                go.AddComponent<HoverText>().m_text = "$" + p.Token;
            }

            // Keeps only the raw base and emission image bytes of the first primitive's material.
            // Out-of-range material or image indices leave them null, which is logged. MatFor
            // turns the bytes into textures on first use.
            if (Gfx)
            {
                var dt = new MagiaKraina4177.Data { P = p };
                var prim = glb.Prims[0];
                if (prim.Material >= 0 && prim.Material < glb.Mats.Count)
                {
                    var m = glb.Mats[prim.Material];
                    if (m.BaseImg >= 0 && m.BaseImg < glb.Images.Count) dt.BaseImg = glb.Images[m.BaseImg];
                    if (m.EmitImg >= 0 && m.EmitImg < glb.Images.Count) dt.EmitImg = glb.Images[m.EmitImg];
                }
                if (dt.BaseImg == null) MagiaLog.Once("kraina4177.alb." + p.Id, "[Kraina 4177] model bez tekstury " + p.Id, LogLevel.Error);
                if (p.Glow && dt.EmitImg == null) MagiaLog.Once("kraina4177.emit." + p.Id, "[Kraina 4177] ozdoba " + p.Id + " bez mapy poświaty – bez świecenia", LogLevel.Warning);
                s_data[p.Id] = dt;

                // Shadows are cast only by props at least 0.6 high that are not small, and only
                // from LOD 0 and 1.
                bool shadow = local.size.y >= 0.6f && !small;
                var lods = new List<LOD>(3);
                // A missing LOD level is skipped and the remaining ones move up. The transition
                // height is therefore taken from lods.Count, not from i. A single-LOD prop uses
                // the last LodScreen value.
                for (int i = 0; i < p.Lods; i++)
                {
                    var glbL = i == 0 ? glb : MagiaGlb971.FromResource(p.Res(i));
                    if (glbL == null || glbL.Prims.Count == 0) { MagiaLog.Once("kraina4177.lod." + p.Id + i, "[Kraina 4177] brak " + p.Res(i) + " – mniej poziomów szczegółu", LogLevel.Error); continue; }
                    // The third argument to Build is true when MagiaKraina4187Rules.ArchOf returns
                    // anything for this prop.
                    bool bushFoliage = null != MagiaKraina4187Rules.ArchOf(p.Id);
                    var mesh = MagiaGlb971.Build(p.Prefab + "_LOD" + i, glbL.Prims, bushFoliage, true);
                    if (mesh == null) continue;
                    var child = new GameObject("LOD" + i);
                    child.transform.SetParent(go.transform, false);
                    child.layer = go.layer;
                    child.AddComponent<MeshFilter>().sharedMesh = mesh;
                    var rend = child.AddComponent<MeshRenderer>();
                    rend.shadowCastingMode = shadow && i < 2 ? ShadowCastingMode.On : ShadowCastingMode.Off;
                    rend.receiveShadows = true;
                    lods.Add(new LOD(p.Lods == 1 ? MagiaKraina4177Rules.LodScreen[MagiaKraina4177Rules.LodScreen.Length - 1] : MagiaKraina4177Rules.LodScreen[lods.Count], new Renderer[] { rend }));
                }
                if (lods.Count == 0)
                {
                    MagiaLog.Once("kraina4177.vis." + p.Id, "[Kraina 4177] ozdoba " + p.Id + " bez wyglądu", LogLevel.Error);
                }
                else
                {
                    // LOD is a struct, so the furthest level is copied, its cull height is
                    // adjusted by the fog module's CullScreen, and the copy is written back before
                    // SetLODs.
                    var far = lods[lods.Count - 1];
                    far.screenRelativeTransitionHeight = MagiaKraina4195MglaRules.CullScreen(far.screenRelativeTransitionHeight, MagiaKraina4195Mgla.CullV);
                    lods[lods.Count - 1] = far;
                    var group = go.AddComponent<LODGroup>();
                    group.SetLODs(lods.ToArray());
                    group.RecalculateBounds();
                }

                go.AddComponent<MagiaKraina4177Look>();
            }
            return go;
        }

        /// <summary>
        /// Estimates a trunk radius from the model. All vertices in the bottom quarter of the
        /// height are taken after each primitive's TRS, and their horizontal distance from the
        /// bounds centre is measured. The result is the median distance times 0.9, clamped to
        /// 0.12–1.2, or 0.3 when no vertex qualifies. For example, min.y 0 and height 4 give a cut
        /// at 1; a median of 0.5 gives radius 0.45.
        /// </summary>
        private static float Trunk(MagiaGlb971 glb, Bounds b)
        {
            var rs = new List<float>(512);
            float cut = b.min.y + b.size.y * 0.25f;
            foreach (var prim in glb.Prims)
            {
                if (prim.Pos == null) continue;
                var m = Matrix4x4.TRS(prim.T, prim.R, prim.S);
                foreach (var v in prim.Pos)
                {
                    var w = m.MultiplyPoint3x4(v);
                    if (w.y > cut) continue;
                    float dx = w.x - b.center.x, dz = w.z - b.center.z;
                    rs.Add(Mathf.Sqrt(dx * dx + dz * dz));
                }
            }
            if (rs.Count == 0) return 0.3f;
            rs.Sort();
            return Mathf.Clamp(rs[rs.Count / 2] * 0.9f, 0.12f, 1.2f);
        }

        /// <summary>
        /// Creates the vegetation entry disabled, so PrePlace and PostPlace keep it off and
        /// placement comes only from MagiaKraina4179Place. The prefab is added only when no prefab
        /// with that name is registered. Made is incremented even when the vegetation registration
        /// failed.
        /// </summary>
        private static void Publish(GameObject prefab, MagiaKraina4177Rules.Prop p)
        {
            CustomVegetation custom = null;
            try
            {
                var vc = new VegetationConfig
                {
                    Biome = KrainaBiome,
                    BiomeArea = Heightmap.BiomeArea.Everything,
                    Min = p.Min,
                    Max = p.Max,
                    GroupSizeMin = p.GroupMin,
                    GroupSizeMax = p.GroupMax,
                    GroupRadius = p.GroupRadius,
                    BlockCheck = true,
                    ForcePlacement = true,
                    MaxTilt = p.MaxTilt,
                    MinAltitude = 1f,
                    MaxAltitude = 1000f,
                    ScaleMin = p.ScaleMin,
                    ScaleMax = p.ScaleMax
                };
                custom = new CustomVegetation(prefab, true, vc);
                if (custom.Vegetation != null)
                {
                    custom.Vegetation.m_name = prefab.name;
                    custom.Vegetation.m_prefab = prefab;
                    custom.Vegetation.m_enable = false;
                }
                bool added = false;
                try { added = ZoneManager.Instance.AddCustomVegetation(custom); }
                catch (System.Exception e) { MagiaLog.Site("Kraina4177.VegAdd", e); }
                if (added) VegAdded++;
            }
            catch (System.Exception e) { MagiaLog.Site("Kraina4177.Veg " + prefab.name, e); }
            try
            {
                if (PrefabManager.Instance.GetPrefab(prefab.name) == null)
                    PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, true));
            }
            catch (System.Exception e) { MagiaLog.Site("Kraina4177.AddPrefab", e); }
            EnsureVegInZone(custom);
            Made++;
        }

        /// <summary>
        /// Adds the entry to an already existing ZoneSystem's vegetation list. It does nothing when
        /// there is no ZoneSystem yet, or when any entry already has the same prefab object or the
        /// same prefab name, so repeated calls cannot duplicate it.
        /// </summary>
        private static void EnsureVegInZone(CustomVegetation custom)
        {
            try
            {
                var zs = ZoneSystem.instance;
                if (zs == null || zs.m_vegetation == null || custom == null || custom.Vegetation == null) return;
                string name = custom.Prefab != null ? custom.Prefab.name : custom.Name;
                foreach (var v in zs.m_vegetation)
                {
                    if (v == null || v.m_prefab == null) continue;
                    if (v.m_prefab == custom.Prefab || v.m_prefab.name == name) return;
                }
                zs.m_vegetation.Add(custom.Vegetation);
            }
            catch (System.Exception e) { MagiaLog.Site("Kraina4177.VegEnsure", e); }
        }

        /// <summary>
        /// The prefab name is first mapped through MagiaMlotek4209Rules.Orig and then looked up
        /// among props. The result is cached per prop, and Tried is set before building, so a
        /// failed build is not retried and later calls return null. The elapsed time, including
        /// failed attempts, is added to MagiaKraina4192Lekko.MatMs.
        /// </summary>
        internal static Material MatFor(string prefabName)
        {
            var p = MagiaKraina4177Rules.Find(MagiaMlotek4209Rules.Orig(prefabName));
            Data dt;
            if (p == null || !s_data.TryGetValue(p.Id, out dt)) return null;
            if (dt.Tried) return dt.Mat;
            dt.Tried = true;
            var sw = Stopwatch.StartNew();
            try
            {
                string src;
                // Takes a game stone material from StoneSrc for the building role. The name of the
                // chosen source is appended to the new material's name.
                var stone = MagiaMaterialyGry.Z(StoneSrc, MagiaMaterialyGryRules.Rola.Budowla, out src);
                if (stone == null)
                {
                    MagiaLog.Once("kraina4177.mat", "[Kraina 4177] brak materiału kamienia gry (" + string.Join(", ", StoneSrc) + ") – ozdoby niewidoczne", LogLevel.Error);
                    return null;
                }
                var tex = MagiaGlb971.TexFromBytes(dt.BaseImg, "Kraina_" + p.Id, false, false);
                if (tex == null)
                {
                    MagiaLog.Once("kraina4177.tex." + p.Id, "[Kraina 4177] nie wczytano tekstury " + p.Id + " – ozdoba niewidoczna", LogLevel.Error);
                    return null;
                }
                var mat = new Material(stone) { name = "MR4177_" + p.Id + "_" + src };
                mat.mainTexture = tex;
                // Sets the tint to white so the base texture shows unchanged.
                if (mat.HasProperty("_Color")) mat.color = Color.white;

                Texture2D normal = null;
                if (p.Normal)
                {
                    var bytes = MagiaGlb971.Resource(p.NormalRes);
                    normal = bytes != null ? MagiaGlb971.TexFromBytes(bytes, "Kraina_" + p.Id + "_normal", true, false) : null;
                    if (normal == null) MagiaLog.Once("kraina4177.nrm." + p.Id, "[Kraina 4177] brak mapy normalnych " + p.NormalRes + " – kamień bez pęknięć w świetle", LogLevel.Error);
                }
                // The normal map is enabled only when it loaded and the shader has _BumpMap.
                // Otherwise any inherited bump map is removed and the keyword is turned off.
                if (normal != null && mat.HasProperty("_BumpMap"))
                {
                    mat.SetTexture("_BumpMap", normal);
                    if (mat.HasProperty("_BumpScale")) mat.SetFloat("_BumpScale", 1f);
                    mat.EnableKeyword("_NORMALMAP");
                }
                else
                {
                    if (mat.HasProperty("_BumpMap")) mat.SetTexture("_BumpMap", null);
                    mat.DisableKeyword("_NORMALMAP");
                }
                // Clears metallic settings inherited from the copied stone material.
                if (mat.HasProperty("_MetallicTex")) mat.SetTexture("_MetallicTex", null);
                if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0f);
                if (p.TwoSided)
                {
                    if (mat.HasProperty("_Cull")) mat.SetFloat("_Cull", 0f);
                    if (mat.HasProperty("_TwoSidedNormals")) mat.SetFloat("_TwoSidedNormals", 1f);
                }

                bool wantGlow = p.Glow && dt.EmitImg != null;
                var emit = wantGlow ? MagiaGlb971.TexFromBytes(dt.EmitImg, "Kraina_" + p.Id + "_emit", false, false) : null;
                if (wantGlow && emit == null)
                    MagiaLog.Once("kraina4177.etex." + p.Id, "[Kraina 4177] nie wczytano mapy poświaty " + p.Id + " – bez świecenia", LogLevel.Error);
                if (emit != null && mat.HasProperty("_EmissionMap"))
                {
                    mat.SetTexture("_EmissionMap", emit);
                    mat.EnableKeyword("_EMISSION");
                    // The emission colour is white scaled by MagiaKraina4177Glow.Current(). The
                    // material is then listed in GlowMats and MagiaKraina4177Glow.Ensure() is
                    // called.
                    mat.SetColor("_EmissionColor", Color.white * MagiaKraina4177Glow.Current());
                    GlowMats.Add(mat);
                    MagiaKraina4177Glow.Ensure();
                }
                else
                {
                    if (mat.HasProperty("_EmissionMap")) mat.SetTexture("_EmissionMap", null);
                    if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", Color.black);
                    mat.DisableKeyword("_EMISSION");
                }
                // The image bytes are released once the material exists; they are not needed again
                // because the cached material is returned from then on.
                dt.Mat = mat;
                dt.BaseImg = null;
                dt.EmitImg = null;
                return mat;
            }
            catch (System.Exception e)
            {
                MagiaLog.Site("Kraina4177.Mat " + p.Id, e);
                return null;
            }
            finally
            {
                MagiaKraina4192Lekko.MatMs.Add(sw.Elapsed.TotalMilliseconds);
            }
        }

        internal static readonly string[] StoneSrc = { "stone_wall_1x1", "stone_wall_2x1", "stone_floor" };

        /// <summary>
        /// Keyed by prop Id. It is filled only when Gfx is true, so without graphics MatFor always
        /// returns null.
        /// </summary>
        private static readonly Dictionary<string, Data> s_data = new Dictionary<string, Data>();

        internal static readonly List<Material> GlowMats = new List<Material>();

        /// <summary>
        /// Per-prop material state: the source image bytes until a material is built, the cached
        /// material, and whether building was already attempted.
        /// </summary>
        private sealed class Data
        {
            internal MagiaKraina4177Rules.Prop P;
            internal byte[] BaseImg;
            internal byte[] EmitImg;
            internal Material Mat;
            internal bool Tried;
        }

        /// <summary>
        /// Console command mr_kraina. With the first argument "pomiar" it delegates to
        /// MagiaKraina4192Lekko.Command; otherwise it reports where the biome is relative to the
        /// local player.
        /// </summary>
        private sealed class Cmd : Jotunn.Entities.ConsoleCommand
        {
            public override string Name { get { return "mr_kraina"; } }
            public override string Help { get { return MagiaLang.L("Kraina Jotunów: w którą stronę iść i jak daleko", "Land of the Jotuns: which way to go and how far"); } }

            public override void Run(string[] args)
            {
                try
                {
                    if (args != null && args.Length > 0 && args[0] == "pomiar") { MagiaKraina4192Lekko.Command(args, Print); return; }
                    var p = Player.m_localPlayer;
                    if (p == null || WorldGenerator.instance == null) { Print(MagiaLang.L("Kraina Jotunów: najpierw wejdź do świata.", "Land of the Jotuns: enter a world first.")); return; }
                    int seed = WorldGenerator.instance.GetSeed();
                    var pos = p.transform.position;
                    if (MagiaKraina4177.s_on != null && !MagiaKraina4177.s_on.Value)
                        Print(MagiaLang.L("Kraina Jotunów jest wyłączona w ustawieniach (KrainaGrzybniV1) – nowe ozdoby się nie pojawią.", "The Land of the Jotuns is turned off in the settings (KrainaGrzybniV1) – no new decorations will appear."));
                    if (!MagiaKraina4178Biom.Active)
                    {
                        Print(MagiaLang.L("Kraina Jotunów jest tylko w nowych światach (stworzonych od wersji 0.42.195) i w światach z listy KrainaBiomSwiatyV1. Ten świat był już zapisany, więc jej tu nie ma.", "The Land of the Jotuns exists only in new worlds (created since 0.42.195) and in worlds listed in KrainaBiomSwiatyV1. This world was already saved, so it is not here."));
                        return;
                    }
                    if (WorldGenerator.instance.GetBiome(pos) == KrainaBiome)
                    {
                        Print(MagiaLang.L("Jesteś w Krainie Jotunów. Ozdoby rosną tylko na ziemiach, których nikt jeszcze nie odwiedził – idź dalej w nowe miejsca.", "You are in the Land of the Jotuns. Decorations grow only on land nobody has visited yet – keep going into new places."));
                        return;
                    }
                    // A negative result means no distance was found in that direction. East is
                    // chosen when it was found and is not farther than west, so ties go east. For
                    // example, east 800 and west -1 gives east 800; east -1 and west 500 gives
                    // west 500; both negative prints the "none at this height" message.
                    double east = MagiaKraina4177Rules.Distance(seed, pos.x, pos.z, 1, 25.0);
                    double west = MagiaKraina4177Rules.Distance(seed, pos.x, pos.z, -1, 25.0);
                    bool goE = east >= 0 && (west < 0 || east <= west);
                    double dist = goE ? east : west;
                    if (dist < 0) { Print(MagiaLang.L("Kraina Jotunów: na tej wysokości mapy jej nie ma – idź bliżej środka osi północ-południe i spróbuj znów.", "Land of the Jotuns: none at this height of the map – move closer to the middle north-south and try again.")); return; }
                    Print(MagiaLang.L("Kraina Jotunów: ok. " + dist.ToString("0") + " m na " + (goE ? "wschód" : "zachód") + " (skraj świata). Ozdoby rosną tylko na nowych, jeszcze nieodkrytych ziemiach, nie w górach ani na morzu.", "Land of the Jotuns: about " + dist.ToString("0") + " m to the " + (goE ? "east" : "west") + " (edge of the world). Decorations grow only on new, unexplored land, not in mountains or at sea."));
                }
                catch (System.Exception e) { MagiaLog.Site("Kraina4177.Cmd.Run", e); }
            }

            /// <summary>
            /// Writes to the plugin log and, when a game console exists, to the console; a console
            /// failure is only logged.
            /// </summary>
            private static void Print(string msg)
            {
                MagiaRunicznaPlugin.Log?.LogInfo("[Kraina 4177] " + msg);
                try { if (Console.instance != null) Console.instance.Print(msg); }
                catch (System.Exception e) { MagiaLog.Site("Kraina4177.Print", e); }
            }
        }
    }
}

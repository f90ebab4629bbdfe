using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Gwiezdny rytuał: pentagram z pięcioma pochodniami rytualnymi przy wierzchołkach, naładowany
    /// przepływem (150 Y) i opłacony Esencją (domyślnie 100), ściąga z nieba gwiezdną bryłę
    /// 300–500 m dalej. Z bryły (kilof z brązu lub lepszy) wypada gwiezdny metal, który w piecu
    /// hutniczym daje 1:1 gwiezdną stal. Ten plik: ustawienia, przedmioty i prefaby, wygląd,
    /// rozpoznanie kręgu i pochodni, odczyty stanu z ZDO. Sieć i serwer: MagiaStarRitual.Network.cs.
    /// </summary>
    internal static partial class MagiaStarRitual
    {
        internal const string MetalPrefab = "MagiaRuniczna_GwiezdnyMetal";
        internal const string OrePrefab = "MagiaRuniczna_GwiezdnaBryla";
        internal const string TorchPrefab = "MagiaRuniczna_PochodniaRytualna";
        internal const string MetalToken = "item_mr_star_metal";
        internal const string OreToken = "mr_star_bryla";
        internal const string TorchToken = "piece_mr_pochodnia_rytualna";
        /// <summary>Base items for the metal: ore pieces first, Silver only as the last spare.</summary>
        internal static readonly string[] OreItemBases = Concat(MagiaStarSteel4160Rules.OreItemBases, "Silver");
        private static readonly string[] s_torchBases = { "piece_groundtorch_wood", "piece_groundtorch" };

        // ---- klucze ZDO kręgu, pochodni i bryły ----
        internal const string ZPhase = "mr_star_phase494";       // 0 spoczynek, 1 pobieranie, 2 przywołana
        internal const string ZEpoch = "mr_star_epoch494";
        internal const string ZAbortEpoch = "mr_star_abort_epoch494";
        internal const string ZPayGate = "mr_star_paygate494";
        internal const string ZPlan = "mr_star_plan494";
        internal const string ZUntil = "mr_star_until494";
        internal const string ZCommitted = "mr_star_committed494";
        internal const string ZFinal = "mr_star_final494";
        internal const string ZChunk = "mr_star_chunk494";
        internal const string ZTarget = "mr_star_target494";
        internal const string ZLock = "mr_star_lock494";
        internal const string ZBefore = "mr_star_before494";
        internal const string ZReserved = "mr_star_reserved494";
        internal const string ZReservedEpoch = "mr_star_reservedepoch494";
        internal const string ZPaid = "mr_star_paid494";

        private static ConfigEntry<bool> s_on;
        private static ConfigEntry<int> s_cost, s_yield, s_tool;

        internal static bool Enabled { get { return s_on == null || s_on.Value; } }
        internal static int Cost { get { return Mathf.Clamp(s_cost != null ? s_cost.Value : MagiaStarRules.DefaultCost, 1, 9999); } }
        internal static int Yield { get { return Mathf.Clamp(s_yield != null ? s_yield.Value : MagiaStarRules.DefaultYield, 1, 200); } }
        internal static int ToolTier { get { return Mathf.Clamp(s_tool != null ? s_tool.Value : 2, 0, 10); } }
        /// <summary>Server time in ms, the clock of every ritual and star timestamp.</summary>
        internal static long Now { get { return (long)CircleLifetime.NowMs(); } }

        /// <summary>The star chunk prefab; null until registered.</summary>
        internal static GameObject Ore;
        /// <summary>Bundled fallback meshes of the chunk (far and near); null when not shipped.</summary>
        internal static Mesh OreLow, OreHigh;
        internal static bool Registered;
        internal static Material GlowMaterial { get { return MagiaStarMetalLook.Glow(); } }

        private static CustomItem s_metal, s_steel;
        private static GameObject s_torch;
        private static bool s_lookTried, s_circleAttached, s_essenceAttached;
        private static float s_nextRetry;

        private static string[] Concat(string[] a, string b)
        {
            var r = new string[a.Length + 1];
            Array.Copy(a, r, a.Length);
            r[a.Length] = b;
            return r;
        }

        internal static void Bind(ConfigFile cfg)
        {
            if (cfg == null) return;
            try
            {
                const string sec = "0 - Esencja (synchronizowane)";
                ConfigurationManagerAttributes A() => new ConfigurationManagerAttributes { IsAdminOnly = true };
                s_on = cfg.Bind(sec, "GwiezdnyRytualV1", true, new ConfigDescription(
                    "Gwiezdny rytuał: pentagram, pięć pochodni rytualnych, Esencja w środku, E z Księgą – spada gwiezdna bryła. " +
                    "Synchronizowane z serwera (admin). V1.", null, A()));
                s_cost = cfg.Bind(sec, "GwiezdnyRytualEsencjaV1", MagiaStarRules.DefaultCost, new ConfigDescription(
                    "Ile Esencji pochłania rytuał. Synchronizowane z serwera (admin). V1.", new AcceptableValueRange<int>(1, 9999), A()));
                s_yield = cfg.Bind(sec, "GwiezdnyRytualMetalV1", MagiaStarRules.DefaultYield, new ConfigDescription(
                    "Ile gwiezdnego metalu daje bryła z rytuału. Synchronizowane z serwera (admin). V1.", new AcceptableValueRange<int>(1, 200), A()));
                s_tool = cfg.Bind(sec, "GwiezdnyRytualKilofV1", 2, new ConfigDescription(
                    "Najniższy poziom kilofa na bryłę (2 = brąz). Synchronizowane z serwera (admin). V1.", new AcceptableValueRange<int>(0, 10), A()));
            }
            catch (Exception e) { MagiaLog.Site("StarRitual.Bind", e); }
        }

        internal static void Register()
        {
            try
            {
                var loc = LocalizationManager.Instance.GetLocalization();
                var pl = new Dictionary<string, string>
                {
                    { MetalToken, "Gwiezdny metal" },
                    { "item_mr_star_metal_desc", MagiaGwiezdny976Rules.MetalDescPl },
                    { MagiaStarSteel4160Rules.SteelToken, MagiaStarSteel4160Rules.SteelNamePl },
                    { MagiaStarSteel4160Rules.SteelToken + "_desc", MagiaStarSteel4160Rules.SteelDescPl },
                    { OreToken, "Gwiezdna bryła" },
                    { TorchToken, "Pochodnia rytualna" },
                    { TorchToken + "_desc", "Pięć takich pochodni przy wierzchołkach pentagramu otwiera Gwiezdny rytuał. Po rytuale wskazują bryłę." }
                };
                var en = new Dictionary<string, string>
                {
                    { MetalToken, "Star metal" },
                    { "item_mr_star_metal_desc", MagiaGwiezdny976Rules.MetalDescEn },
                    { MagiaStarSteel4160Rules.SteelToken, MagiaStarSteel4160Rules.SteelNameEn },
                    { MagiaStarSteel4160Rules.SteelToken + "_desc", MagiaStarSteel4160Rules.SteelDescEn },
                    { OreToken, "Star chunk" },
                    { TorchToken, "Ritual torch" },
                    { TorchToken + "_desc", "Five of these at the points of a pentagram open the Star ritual. Afterwards they point at the chunk." }
                };
                loc.AddTranslation("Polish", pl);
                loc.AddTranslation("English", MagiaLoc951.EnglishTable(pl, en));
                PrefabManager.OnVanillaPrefabsAvailable -= OnVanilla;
                PrefabManager.OnVanillaPrefabsAvailable += OnVanilla;
                ItemManager.OnItemsRegistered -= TryLook;
                ItemManager.OnItemsRegistered += TryLook;
            }
            catch (Exception e) { MagiaLog.Site("StarRitual.Register", e); }
        }

        private static void OnVanilla()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanilla;
            try { LoadFallbackMeshes(); } catch (Exception e) { MagiaLog.Site("StarRitual.Meshes", e); }
            CustomItem metal = null, steel = null;
            try
            {
                metal = MakeItem(MetalPrefab, OreItemBases, "$" + MetalToken, "$item_mr_star_metal_desc");
                steel = MakeItem(MagiaStarSteel4160Rules.Steel, MagiaStarSteel4160Rules.BarItemBases,
                    "$" + MagiaStarSteel4160Rules.SteelToken, "$" + MagiaStarSteel4160Rules.SteelToken + "_desc");
                s_metal = metal; s_steel = steel;
                if (metal != null && steel != null) MagiaStarMetalLook.AddFurnace(metal.ItemDrop, steel.ItemDrop);
            }
            catch (Exception e) { MagiaLog.Site("StarRitual.Items", e); }
            try { BuildOre(metal != null ? metal.ItemPrefab : null); } catch (Exception e) { MagiaLog.Site("StarRitual.Ore", e); }
            try { BuildTorch(); } catch (Exception e) { MagiaLog.Site("StarRitual.Torch", e); }
            Attach();
            MagiaRunicznaPlugin.Log?.LogInfo("Gwiezdny rytuał: metal " + (metal != null ? "jest" : "BRAK") + ", stal " +
                (steel != null ? "jest" : "BRAK") + ", bryła " + (Registered ? "jest" : "BRAK") + ", pochodnia " + (s_torch != null ? "jest" : "BRAK"));
        }

        private static void LoadFallbackMeshes()
        {
            // Meshes of the earlier look, shipped as resources; when absent the look code keeps
            // its own fallbacks (a plain box on the chunk).
            if (OreHigh == null) OreHigh = MagiaRuneStation.ReadMrm("MagiaRuniczna.Rytual.ruda.mesh", "GwiezdnaRudaBlisko");
            if (OreLow == null) OreLow = MagiaRuneStation.ReadMrm("MagiaRuniczna.Rytual.ruda.mesh", "GwiezdnaRudaDaleko");
        }

        /// <summary>
        /// A material item cloned from the first base the game has; stack, weight and teleport
        /// follow the star steel rules.
        /// </summary>
        private static CustomItem MakeItem(string name, string[] bases, string token, string desc)
        {
            if (PrefabManager.Instance.GetPrefab(name) != null) return null;
            string baseName = null;
            foreach (string b in bases) if (PrefabManager.Instance.GetPrefab(b) != null) { baseName = b; break; }
            if (baseName == null) { MagiaRunicznaPlugin.Log?.LogWarning("Gwiezdny rytuał: brak bazy dla " + name); return null; }
            var item = new CustomItem(name, baseName, new ItemConfig
            {
                Name = token, Description = desc,
                Weight = MagiaStarSteel4160Rules.Weight, StackSize = MagiaStarSteel4160Rules.Stack
            });
            if (item.ItemDrop == null) return null;
            var sh = item.ItemDrop.m_itemData.m_shared;
            sh.m_name = token;
            sh.m_description = desc;
            sh.m_itemType = ItemDrop.ItemData.ItemType.Material;
            sh.m_maxStackSize = MagiaStarSteel4160Rules.Stack;
            sh.m_weight = MagiaStarSteel4160Rules.Weight;
            sh.m_teleportable = MagiaStarSteel4160Rules.Teleportable;
            ItemManager.Instance.AddItem(item);
            return item;
        }

        /// <summary>
        /// The chunk: a networked, persistent rock with a MineRock that drops star metal and the
        /// MagiaStarOre driver that hides it until impact. Its Visual child gets the bundled
        /// fallback first, before the prefab is added; the new look comes after registration.
        /// </summary>
        private static void BuildOre(GameObject metal)
        {
            if (PrefabManager.Instance.GetPrefab(OrePrefab) != null) { Ore = PrefabManager.Instance.GetPrefab(OrePrefab); Registered = Ore != null; return; }
            GameObject go = PrefabManager.Instance.CreateEmptyPrefab(OrePrefab, true);
            if (go == null) return;
            ZNetView nv = go.GetComponent<ZNetView>();
            if (nv != null) nv.m_persistent = true;
            var visual = new GameObject("Visual") { layer = go.layer };
            visual.transform.SetParent(go.transform, false);
            MagiaStarMetalLook.FallbackWorld(visual);
            MineRock rock = go.AddComponent<MineRock>();
            rock.m_name = "$" + OreToken;
            rock.m_minToolTier = ToolTier;
            rock.m_dropItems = new DropTable();
            if (rock.m_dropItems.m_drops == null) rock.m_dropItems.m_drops = new List<DropTable.DropData>();
            // One star metal a pick, Yield picks: the game drops a stack of m_stackMin..m_stackMax of the
            // picked item, so a drop left at 0..0 gave nothing.
            if (metal != null) rock.m_dropItems.m_drops.Add(new DropTable.DropData { m_item = metal, m_stackMin = 1, m_stackMax = 1, m_weight = 1f });
            rock.m_dropItems.m_dropMin = rock.m_dropItems.m_dropMax = Yield;
            go.AddComponent<MagiaStarOre>();
            PrefabManager.Instance.AddPrefab(go);
            Ore = go;
            Registered = Ore != null;
        }

        /// <summary>
        /// The ritual torch: a clone of the game's ground torch with a glowing rune band, in the
        /// hammer's Misc tab, and the MagiaStarTorch that points at the summoned chunk.
        /// </summary>
        private static void BuildTorch()
        {
            if (PrefabManager.Instance.GetPrefab(TorchPrefab) != null) return;
            GameObject go = null;
            foreach (string b in s_torchBases)
            {
                if (PrefabManager.Instance.GetPrefab(b) == null) continue;
                go = PrefabManager.Instance.CreateClonedPrefab(TorchPrefab, b);
                if (go != null) break;
            }
            if (go == null) { MagiaRunicznaPlugin.Log?.LogWarning("Gwiezdny rytuał: brak pochodni z gry – pochodnia rytualna niedostępna"); return; }
            if (go.GetComponent<MagiaStarTorch>() == null) go.AddComponent<MagiaStarTorch>();
            if (!MagiaStarMetalLook.Dedicated())
            {
                // Złoty pas run na drzewcu pochodni: stary shader bez oświetlenia sceny, widoczny nocą.
                Shader sh = Shader.Find("Legacy Shaders/VertexLit");
                if (sh == null) sh = Shader.Find("Standard");
                if (sh != null)
                {
                    GameObject band = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                    band.name = "PasRun";
                    Collider bc = band.GetComponent<Collider>();
                    if (bc != null) UnityEngine.Object.DestroyImmediate(bc);
                    band.transform.SetParent(go.transform, false);
                    band.transform.localPosition = new Vector3(0f, 0.95f, 0f);
                    band.transform.localScale = new Vector3(0.09f, 0.03f, 0.09f);
                    var m = new Material(sh) { name = "MR_PochodniaRytualna" };
                    m.color = new Color(1f, 0.78f, 0.4f);
                    band.GetComponent<Renderer>().sharedMaterial = m;
                }
            }
            Piece p = go.GetComponent<Piece>();
            Sprite icon = MagiaStarTorchIcon.FromModel(go);
            var cfg = new PieceConfig
            {
                Name = "$" + TorchToken,
                Description = "$" + TorchToken + "_desc",
                PieceTable = "Hammer",
                Category = "Misc",
                CraftingStation = "",
                Requirements = new[] { new RequirementConfig("Wood", 2, 0, true), new RequirementConfig("Resin", 2, 0, true) }
            };
            if (icon != null) cfg.Icon = icon;
            PieceManager.Instance.AddPiece(new CustomPiece(go, cfg));
            if (p != null) p.m_enabled = true;
            s_torch = go;
        }

        /// <summary>
        /// The glyph prefab gets the circle controller and the essence prefab the lock driver,
        /// whenever those prefabs exist; retried until both are done, even if the look fails.
        /// </summary>
        private static void Attach()
        {
            try
            {
                if (!s_circleAttached)
                {
                    GameObject glyph = PrefabManager.Instance.GetPrefab(MagiaGlyphWorld.PrefabName);
                    if (glyph != null && glyph.GetComponent<MagiaStarCircle>() == null) glyph.AddComponent<MagiaStarCircle>();
                    s_circleAttached = glyph != null;
                }
                if (!s_essenceAttached)
                {
                    GameObject ess = MagiaEssence.Prefab != null ? MagiaEssence.Prefab : PrefabManager.Instance.GetPrefab(MagiaEssence.PrefabName);
                    if (ess != null && ess.GetComponent<MagiaStarEssence>() == null) ess.AddComponent<MagiaStarEssence>();
                    s_essenceAttached = ess != null;
                }
            }
            catch (Exception e) { MagiaLog.Site("StarRitual.Attach", e); }
        }

        /// <summary>
        /// After all items are registered: the new look of ore, bar and chunk, built once.
        /// </summary>
        private static void TryLook()
        {
            Attach();
            if (s_lookTried) return;
            s_lookTried = true;
            try
            {
                MagiaStarMetalLook.ApplyAfterRegister(s_metal != null ? s_metal.ItemPrefab : null, s_metal != null ? s_metal.ItemDrop : null,
                    s_steel != null ? s_steel.ItemPrefab : null, s_steel != null ? s_steel.ItemDrop : null, Ore);
            }
            catch (Exception e) { MagiaLog.Site("StarRitual.TryLook", e); }
        }

        /// <summary>
        /// Called from the sky tick: finishes what registration could not (a late glyph or
        /// essence prefab, a look not yet tried), at most once a second. A tried look is never
        /// rebuilt.
        /// </summary>
        internal static void RetryLook()
        {
            if (s_circleAttached && s_essenceAttached && s_lookTried) return;
            if (Time.unscaledTime < s_nextRetry) return;
            s_nextRetry = Time.unscaledTime + 1f;
            if (PrefabManager.Instance == null) return;
            Attach();
            if (!s_lookTried && Registered && ObjectDB.instance != null) TryLook();
        }

        internal static LineRenderer Line(Transform parent, string name, float width, Color color)
        {
            return MagiaStarMetalLook.Line(parent, name, width, color);
        }

        // ---------- odczyty ZDO ----------

        private static readonly Dictionary<string, List<ZDO>> s_scan = new Dictionary<string, List<ZDO>>();
        private static readonly Dictionary<string, float> s_scanAt = new Dictionary<string, float>();

        /// <summary>
        /// ZDOs of one prefab known here, cached for 0.5 s of unscaled time, since circles, drops
        /// and torches each ask several times a second.
        /// </summary>
        internal static List<ZDO> Scan(string prefab)
        {
            List<ZDO> l;
            float at;
            if (s_scan.TryGetValue(prefab, out l) && s_scanAt.TryGetValue(prefab, out at) && Time.unscaledTime - at < 0.5f) return l;
            if (l == null) s_scan[prefab] = l = new List<ZDO>();
            l.Clear();
            s_scanAt[prefab] = Time.unscaledTime;
            if (ZDOMan.instance == null) return l;
            int cursor = 0, guard = 0;
            while (guard++ < 1024 && !ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, l, ref cursor)) { }
            l.RemoveAll(z => z == null || !z.IsValid());
            return l;
        }

        internal static ZDO Find(ZDOID id)
        {
            if (id == ZDOID.None || ZDOMan.instance == null) return null;
            ZDO z = ZDOMan.instance.GetZDO(id);
            return z != null && z.IsValid() ? z : null;
        }

        internal static bool IsCircle(ZDO z)
        {
            return z != null && z.IsValid() && z.GetPrefab() == MagiaGlyphWorld.PrefabName.GetStableHashCode()
                   && z.GetInt(MagiaGlyphWorld.ZKind, 0) == (int)GlyphKind.Pentagram;
        }

        /// <summary>
        /// Objects the ritual keeps alive: a pentagram while it collects (phase 1) or after the
        /// summoning until finalized (phase 2).
        /// </summary>
        internal static bool Holds(ZDO z)
        {
            if (!IsCircle(z)) return false;
            return MagiaStarRules.HoldState(z.GetInt(ZPhase, 0), z.GetBool(ZFinal, false));
        }

        /// <summary>
        /// A pentagram that can take the ritual: idle, not an Odyn site, not expired.
        /// </summary>
        internal static bool Open(ZDO z)
        {
            if (!Enabled || !IsCircle(z) || z.GetInt(ZPhase, 0) != 0) return false;
            if (z.GetInt("mr_od_l", 0) > 0) return false;                 // miejsce Mocy Odyna
            long until = z.GetLong(MagiaGlyphWorld.ZUntil, 0L);
            return until <= 0L || until > Now || MagiaStarCircle.Kept(z);
        }

        /// <summary>The pentagram's five points in the world, clockwise from the top.</summary>
        internal static Vector3[] Vertices(ZDO z)
        {
            var res = new Vector3[5];
            float[] sizes = MagiaGlyphRules.Sizes(GlyphKind.Pentagram);
            float size = Mathf.Clamp(z.GetFloat(MagiaGlyphWorld.ZSize, sizes[1]), sizes[0], sizes[sizes.Length - 1]);
            Quaternion rot = z.GetRotation();
            Vector3 c = z.GetPosition(), right = rot * Vector3.right, up = rot * Vector3.up;
            // The outline's points sit at radius 0.5 of the glyph size, the first one at 90°.
            for (int i = 0; i < 5; i++)
            {
                float a = Mathf.PI * 0.5f + i * Mathf.PI * 2f / 5f;
                res[i] = c + (right * Mathf.Cos(a) + up * Mathf.Sin(a)) * (0.5f * size);
            }
            return res;
        }

        /// <summary>
        /// Ritual torches standing at the points: one per point within MagiaStarRules'
        /// VertexTolerance (flat distance, at most 2.5 m of height apart), never one torch for
        /// two points. Fewer than five is a partial answer, for the hover count.
        /// </summary>
        internal static List<ZDO> Torches(ZDO circle)
        {
            var res = new List<ZDO>(5);
            if (!IsCircle(circle)) return res;
            Vector3[] v = Vertices(circle);
            Vector3 c = circle.GetPosition();
            var cand = new List<ZDO>();
            foreach (ZDO t in Scan(TorchPrefab))
            {
                Vector3 d = t.GetPosition() - c;
                if (Mathf.Abs(d.y) < 4f && new Vector2(d.x, d.z).magnitude < 6f) cand.Add(t);
            }
            if (cand.Count == 0) return res;
            var dist = new float[5, cand.Count];
            for (int i = 0; i < 5; i++)
                for (int k = 0; k < cand.Count; k++)
                {
                    Vector3 d = cand[k].GetPosition() - v[i];
                    dist[i, k] = Mathf.Abs(d.y) > 2.5f ? float.PositiveInfinity : new Vector2(d.x, d.z).magnitude;
                }
            int[] sel;
            if (cand.Count >= 5 && MagiaStarRules.FiveTorches(dist, out sel))
            {
                foreach (int k in sel) res.Add(cand[k]);
                return res;
            }
            var used = new bool[cand.Count];
            for (int i = 0; i < 5; i++)
            {
                int best = -1;
                for (int k = 0; k < cand.Count; k++)
                    if (!used[k] && dist[i, k] <= MagiaStarRules.VertexTolerance && (best < 0 || dist[i, k] < dist[i, best])) best = k;
                if (best >= 0) { used[best] = true; res.Add(cand[best]); }
            }
            return res;
        }

        /// <summary>Essence drops locked to this circle within the offering radius.</summary>
        internal static List<ZDO> Offerings(ZDO circle)
        {
            var res = new List<ZDO>();
            if (circle == null) return res;
            Vector3 c = circle.GetPosition();
            foreach (ZDO e in Scan(MagiaEssence.PrefabName))
                if (e.GetZDOID(ZLock) == circle.m_uid && e.GetInt(ZBefore, 0) > 0
                    && Vector3.Distance(e.GetPosition(), c) <= MagiaStarRules.OfferingRadius + 0.5f) res.Add(e);
            return res;
        }

        /// <summary>Essence offered to the circle: the stacks its locked drops report.</summary>
        internal static int Offered(ZDO circle)
        {
            int n = 0;
            foreach (ZDO e in Offerings(circle)) n += e.GetInt(ZBefore, 0);
            return n;
        }

        /// <summary>A circle whose summoning the server has committed; essence paid to it stays spent.</summary>
        internal static bool Committed(ZDO circle)
        {
            return circle != null && circle.IsValid() && circle.GetBool(ZCommitted, false);
        }

        /// <summary>One drop's share of the payment: its id, the stack it had, and what it pays.</summary>
        internal struct PlanStep
        {
            internal ZDOID Item;
            internal int Before;
            internal int Amount;
        }

        internal static List<PlanStep> ReadPlan(ZDO circle)
        {
            var res = new List<PlanStep>();
            byte[] data = circle != null ? circle.GetByteArray(ZPlan, null) : null;
            if (data == null || data.Length < 4) return res;
            try
            {
                var pkg = new ZPackage(data);
                int n = Mathf.Clamp(pkg.ReadInt(), 0, 256);
                for (int i = 0; i < n; i++)
                    res.Add(new PlanStep { Item = pkg.ReadZDOID(), Before = pkg.ReadInt(), Amount = pkg.ReadInt() });
            }
            catch (Exception e) { MagiaLog.Site("StarRitual.ReadPlan", e); res.Clear(); }
            return res;
        }

        internal static byte[] WritePlan(List<PlanStep> plan)
        {
            var pkg = new ZPackage();
            pkg.Write(plan.Count);
            foreach (PlanStep s in plan) { pkg.Write(s.Item); pkg.Write(s.Before); pkg.Write(s.Amount); }
            return pkg.GetArray();
        }

        /// <summary>Hover line of a circle in phase 1: what is reserved and paid so far.</summary>
        internal static string PaymentStatus(ZDO circle)
        {
            List<PlanStep> plan = ReadPlan(circle);
            int reserved = 0, paid = 0, all = 0;
            foreach (PlanStep s in plan)
            {
                all += s.Amount;
                ZDO item = Find(s.Item);
                if (item == null) continue;
                if (item.GetInt(ZReserved, 0) == s.Amount) reserved += s.Amount;
                paid += item.GetInt(ZPaid, 0);
            }
            bool gate = circle != null && circle.GetBool(ZPayGate, false);
            return "Wielki rytuał – " + (gate ? "pobieranie esencji: " + paid : "rezerwacja esencji: " + reserved) + " / " + all
                   + "\nNie podnoś esencji, dopóki rytuał jej nie pochłonie.";
        }

        // ---------- łatki ----------

        /// <summary>
        /// Essence drops held by a ritual cannot be picked up, used or merged while it pays.
        /// </summary>
        internal static void ApplyHooks(Harmony h)
        {
            if (h == null) return;
            Hook(h, "CanPickup", nameof(MagiaStarEssence.CanPickup));
            Hook(h, "Interact", nameof(MagiaStarEssence.Unlocked));
            Hook(h, "AutoStackItems", nameof(MagiaStarEssence.MayStack));
        }

        private static void Hook(Harmony h, string target, string prefix)
        {
            try
            {
                var m = AccessTools.DeclaredMethod(typeof(ItemDrop), target);
                if (m == null) { MagiaLog.Once("star.hook." + target, "Gwiezdny rytuał: brak ItemDrop." + target + " – blokada esencji bez tej łatki", BepInEx.Logging.LogLevel.Warning); return; }
                h.Patch(m, prefix: new HarmonyMethod(typeof(MagiaStarEssence), prefix));
            }
            catch (Exception e) { MagiaLog.Site("StarRitual.Hook." + target, e); }
        }
    }
}

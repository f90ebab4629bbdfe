using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using UnityEngine;
// PL: Paproć Jotuna (974) – roślina w kratownicy stref. Prefabrykat przedmiotu,
// zbieranie z młodym pędem i przerzedzanie (najwyżej 3 na miejsce, przez
// właściciela ZDO). Nowe strefy nie dostają starszej roślinności v.971 (hook).
// Recepta kociołka jest dodawana w module kociołka, nie tutaj.

namespace MagiaRuniczna {
  /// <summary>
  /// Keeps ferns sparse: new zones skip the older v.971 vegetation entry, and the ZDO owner
  /// destroys ferns outside a site or beyond three per site.
  /// </summary>
  internal static class MagiaPaproc974 {

    // EN: Paproć Jotuna 974: shared item prefab (mesh and texture), optional sprite.
    // EN: No recipe here - the recipe is in the cauldron module.
    internal static GameObject ItemPrefabGo;

    // EN: Paproć Jotuna 974: deterministically removed plants (for logs).
    internal static int Removed;
    /// <summary>
    /// Set before the try block, so a failed patch attempt is never retried.
    /// </summary>
    static bool s_patched;

    // EN: Paproć Jotuna 974: synchronised world time; fallback Time.time.
    internal static double WorldTime() {
      try {
        if (ZNet.instance != null)
          return ZNet.instance.GetTimeSeconds();
      } catch (Exception ex) { MagiaLog.Site("Paproc974.WorldTime", ex); }
      // Local time is not synchronised, so hue and timing can differ between clients until ZNet
      // exists.
      return Time.time;
    }

    // EN: Paproć Jotuna 974: hue based on world time.
    internal static float HueNow() {
      return MagiaPaproc974Rules.HueClock(WorldTime());
    }

    // EN: Paproć Jotuna 974: PL/EN texts - add without editing.
    internal static void Loc(Dictionary<string, string> pl, Dictionary<string, string> en) {
      // Localization keys are stored without the leading '$' that item names carry.
      string tok = MagiaPaproc974Rules.ItemToken.TrimStart('$');
      pl[tok] = MagiaPaproc974Rules.ItemPl;
      en[tok] = MagiaPaproc974Rules.ItemEn;
      pl[tok + "_desc"] = MagiaPaproc974Rules.ItemDescPl;
      en[tok + "_desc"] = MagiaPaproc974Rules.ItemDescEn;
    }

    // EN: Paproć Jotuna 974: patch that prevents new zones from using the older
    // EN: placement of vegetation v.971. Existing zones are unaffected.
    internal static void Patch() {
      if (s_patched)
        return;
      // Patch applies at most once per process, even if called again after a failure.
      s_patched = true;
      try {
        var harmony = new Harmony("magiaruniczna.paproc974");
        var place = HarmonyLib.AccessTools.Method(typeof(ZoneSystem), "PlaceVegetation");
        if (place == null) {
          MagiaLog.Once("paproc974.place", MagiaPaproc974Rules.LogPrefix
            + "brak ZoneSystem.PlaceVegetation – nowe strefy bez siatki (przerzedzanie działa)",
            BepInEx.Logging.LogLevel.Warning);
          return;
        }
        // The finalizer runs even when PlaceVegetation throws, so disabled entries are always
        // re-enabled; the prefix alone could leave them off for good.
        harmony.Patch(place,
          prefix: new HarmonyMethod(typeof(MagiaPaproc974), nameof(PlacePrefix)),
          finalizer: new HarmonyMethod(typeof(MagiaPaproc974), nameof(PlaceFinalizer)));
      } catch (Exception x) { MagiaLog.Site("Paproc974.Patch", x); }
    }

    // EN: Paproć Jotuna 974: prevents new zones from using the older prefab of vegetation v.971.
    // EN: Existing zones are unaffected. The finalizer re-enables the disabled entries.
    static void PlacePrefix(ZoneSystem __instance, Vector2s zoneID) {
      try {
        // The list is static and shared, so leftovers from an earlier call are dropped before new
        // entries are collected.
        s_off.Clear();
        if (__instance == null || __instance.m_vegetation == null)
          return;
        foreach (ZoneSystem.ZoneVegetation e in __instance.m_vegetation)
          if (e != null && e.m_enable && e.m_prefab != null
            && e.m_prefab.name == "MagiaRuniczna_RunicznaPaproc971") {
            // Only entries that were enabled are recorded, so the finalizer never enables one that
            // was already off.
            e.m_enable = false;
            s_off.Add(e);
          }
      } catch (Exception x) { MagiaLog.Site("Paproc974.PlacePrefix", x); }
    }

    /// <summary>
    /// Returning the exception unchanged lets any error from PlaceVegetation propagate after the
    /// entries are restored.
    /// </summary>
    static Exception PlaceFinalizer(Exception __exception) {
      foreach (ZoneSystem.ZoneVegetation e in s_off)
        if (e != null)
          e.m_enable = true;
      s_off.Clear();
      return __exception;
    }

    static readonly List<ZoneSystem.ZoneVegetation> s_off = new List<ZoneSystem.ZoneVegetation>();

    // EN: Paproć Jotuna 974: shared item prefab, optional sprite.
    // EN: No recipe here - the recipe is in the cauldron module.
    internal static void BuildItem(Mesh fernMesh, Material fernMat) {
      var ic = new ItemConfig();
      ic.Name = "$item_mr974_paproc_jotuna";
      ic.Description = "$item_mr974_paproc_jotuna_desc";
      ic.Weight = MagiaPaproc974Rules.ItemWeight;
      ic.StackSize = MagiaPaproc974Rules.ItemStack;
      var ci = new CustomItem(MagiaPaproc974Rules.ItemPrefab,
        MagiaPaproc974Rules.ItemBase, ic);
      // A missing base prefab leaves the item unregistered and ItemPrefabGo null, so pickables
      // built later drop nothing.
      if (ci.ItemPrefab == null || ci.ItemDrop == null) {
        MagiaRunicznaPlugin.Log?.LogError(MagiaPaproc974Rules.LogPrefix + "brak bazy " + MagiaPaproc974Rules.ItemBase);
        return;
      }
      ItemDrop.ItemData.SharedData sh = ci.ItemDrop.m_itemData.m_shared;
      sh.m_name = "$item_mr974_paproc_jotuna";
      sh.m_description = "$item_mr974_paproc_jotuna_desc";
      // These are set on the shared data as well as the config, so the values hold whatever the
      // base item carried.
      sh.m_maxStackSize = MagiaPaproc974Rules.ItemStack;
      sh.m_weight = MagiaPaproc974Rules.ItemWeight;
      sh.m_teleportable = true;
      // EN: Paproć Jotuna: material, not food.
      sh.m_food = 0f;
      sh.m_foodStamina = 0f;
      sh.m_foodEitr = 0f;
      sh.m_foodBurnTime = 0f;
      sh.m_foodRegen = 0f;
      sh.m_itemType = ItemDrop.ItemData.ItemType.Material;
      GameObject item = ci.ItemPrefab;
      if (fernMesh != null) {
        // Iterates backwards because each DestroyImmediate shifts the remaining child indices.
        for (int i = item.transform.childCount - 1; i >= 0; i--)
          UnityEngine.Object.DestroyImmediate(item.transform.GetChild(i).gameObject);
        // DestroyImmediate removes the base item's colliders at once, so the box added below is
        // the only collider.
        foreach (Collider old in item.GetComponents<Collider>())
          UnityEngine.Object.DestroyImmediate(old);
        GameObject child = new GameObject("PaprocJotunaModel") { layer = item.layer };
        child.transform.SetParent(item.transform, false);
        // EN: Paproć Jotuna 974: the drop uses the mesh scaled by ItemScale.
        child.transform.localScale = Vector3.one * MagiaPaproc974Rules.ItemScale;
        // Offsets by the scaled bounds centre so the mesh is centred on the item pivot; for
        // example, a centre of (0, 1, 0) gives a local position of (0, -0.32, 0).
        child.transform.localPosition = -fernMesh.bounds.center * MagiaPaproc974Rules.ItemScale;
        child.AddComponent<MeshFilter>().sharedMesh = fernMesh;
        MeshRenderer renderer = child.AddComponent<MeshRenderer>();
        if (fernMat != null) {
          // One material per submesh, with at least one. Each is a copy, so recolouring never
          // changes the shared fernMat.
          int n = Mathf.Max(1, fernMesh.subMeshCount);
          Material[] mats = new Material[n];
          for (int i = 0; i < n; i++) {
            var m = new Material(fernMat) { name = "MR974_PaprocJotuna_" + i.ToString() };
            if (m.HasProperty("_Color"))
              m.SetColor("_Color", Color.HSVToRGB(
                MagiaRosliny971Rules.BucketHue(i), 0.8f, 0.82f));
            mats[i] = m;
          }
          renderer.sharedMaterials = mats;
        }
        // EN: Box collider sized to the scaled mesh, so the dropped leaf collides.
        Vector3 full = fernMesh.bounds.size * MagiaPaproc974Rules.ItemScale;
        var box = item.AddComponent<BoxCollider>();
        // Each side is at least 0.1, so a flat mesh still gets a usable collider.
        box.size = new Vector3(Mathf.Max(0.1f, full.x), Mathf.Max(0.1f, full.y), Mathf.Max(0.1f, full.z));
        box.center = Vector3.zero;
        var rb = item.GetComponent<Rigidbody>();
        if (rb != null) {
          // Reduces the chance of a light, small drop tunnelling through the ground.
          rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
          rb.interpolation = RigidbodyInterpolation.Interpolate;
        }
        if (MagiaRosliny971.Gfx) {
          try {
            var rr = new RenderManager.RenderRequest(item) {
              Rotation = Quaternion.Euler(18f, -30f, 0f),
              Width = 128, Height = 128, FieldOfView = 0.5f, DistanceMultiplier = 1.0f
            };
            // The icon is rendered from the rebuilt model, so it runs only after the mesh and
            // materials are in place.
            Sprite spr = RenderManager.Instance.Render(rr);
            if (spr != null) {
              spr.name = "MR974_Ikona_PaprocJotuna";
              sh.m_icons = new Sprite[] { spr };
            }
          } catch (Exception x) { MagiaLog.Site("Paproc974.Icon", x); }
        }
      }
      // If the base item has no fernMesh, it is still registered, with its original model and
      // icon.
      ItemManager.Instance.AddItem(ci);
      ItemPrefabGo = item;
    }

    // EN: Paproć Jotuna 974: pickable + young sprout with its own LODGroup.
    internal static void MakePickable(GameObject go, GameObject adult,
        Mesh mesh, Material[] mats) {
      // The HoverText is removed so the Pickable supplies the hover name instead.
      var ht = go.GetComponent<HoverText>();
      if (ht != null)
        UnityEngine.Object.DestroyImmediate(ht, true);
      // EN: Paproć Jotuna 974: young sprout = child v.971.
      var baby = new GameObject("MR974_MlodaPaproc");
      // Kept as a separate child so it stays visible when m_hideWhenPicked hides the adult, and
      // acts as the regrowing sprout.
      baby.transform.SetParent(go.transform, false);
      baby.transform.localScale = Vector3.one * MagiaPaproc974Rules.YoungScale;
      Renderer br = MagiaRosliny971.MeshChild(baby, "Mloda", mesh, mats, false);
      var bl = baby.AddComponent<LODGroup>();
      // A single LOD; the sprout is culled once it covers less than 1.5% of screen height.
      bl.SetLODs(new[] { new LOD(0.015f, new[] { br }) });
      bl.RecalculateBounds();
      var bh = baby.AddComponent<MagiaRosliny971Hue>();
      var ah = adult.GetComponent<MagiaRosliny971Hue>();
      bh.Cycle = true;
      // EN: Paproć Jotuna 974: same light emission.
      if (ah != null) {
        // Copies emission settings only when the adult has a hue component; otherwise the sprout
        // keeps its defaults.
        bh.Emit = ah.Emit;
        bh.EmitDay = ah.EmitDay;
        bh.EmitNight = ah.EmitNight;
      }
      // Reuses an existing Pickable, so values already on the prefab are overwritten here.
      Pickable p = go.GetComponent<Pickable>() ?? go.AddComponent<Pickable>();
      p.m_hideWhenPicked = adult;
      p.m_itemPrefab = ItemPrefabGo;
      p.m_amount = MagiaPaproc974Rules.PickAmount;
      p.m_respawnTimeMinutes = MagiaPaproc974Rules.PickRespawnMin;
      p.m_overrideName = "$piece_mr971_paproc";
      p.m_extraDrops = new DropTable();
      p.m_bonusEffect = new EffectList();
      p.m_spawnOffset = 0.5f;
      try {
        // Borrows pick effects and the harvestable flag from the base dandelion; if it is missing,
        // those fields keep their defaults.
        GameObject df = PrefabManager.Instance.GetPrefab("Pickable_Dandelion");
        Pickable d = df != null ? df.GetComponent<Pickable>() : null;
        if (d != null) {
          p.m_pickEffector = d.m_pickEffector;
          p.m_useInteractAnimation = d.m_useInteractAnimation;
          p.m_harvestable = d.m_harvestable;
        }
      } catch (Exception x) { MagiaLog.Site("Paproc974.PickFx", x); }
      // Exactly one tracker per object, so each fern is in Live only once.
      if (go.GetComponent<MagiaPaproc974Fern>() == null)
        go.AddComponent<MagiaPaproc974Fern>();
    }

    // EN: Paproć Jotuna 974: reader for planting patch: true in the lattice grid.
    internal static bool CanPlantAt(Vector3 p) {
      int a, b;
      // Outside any site, planting is always refused.
      if (!MagiaPaproc978Rules.InSite(p.x, p.z, out a, out b))
        return false;
      // Every live fern in the same site counts, whoever owns it, so all clients apply the same
      // limit.
      int n = 0;
      // EN: Paproć Jotuna 974: dozwolone w kratownicy; najwyżej 3 na to samo miejsce.
      foreach (MagiaPaproc974Fern q in Live) {
        if (q == null)
          continue;
        Vector3 w = q.transform.position;
        int qa, qb;
        if (MagiaPaproc978Rules.InSite(w.x, w.z, out qa, out qb) && qa == a && qb == b)
          n++;
      }
      // A fourth fern is refused; for example, n = 3 with MaxNear = 3 returns false.
      return n < MagiaPaproc974Rules.MaxNear;
    }

    // EN: Paproć Jotuna 974: deterministic cleanup by the ZDO owner; ferns outside
    // EN: a site go, and each site keeps at most 3 in a fixed order.
    internal static readonly List<MagiaPaproc974Fern> Live = new List<MagiaPaproc974Fern>();
    /// <summary>
    /// A negative value means no pass has been scheduled yet. The first call only sets the 8 s
    /// start delay.
    /// </summary>
    static float s_next = -1f;
    static readonly Dictionary<long, List<MagiaPaproc974Fern>> s_sites = new Dictionary<long, List<MagiaPaproc974Fern>>();
    static readonly List<MagiaPaproc974Fern> s_kill = new List<MagiaPaproc974Fern>();
    static readonly List<long> s_users = new List<long>();
    static readonly List<uint> s_ids = new List<uint>();
    internal static void Tick() {
      float now = Time.time;
      if (s_next < 0f) {
        s_next = now + MagiaPaproc974Rules.ThinStartSec;
        return;
      }
      if (now < s_next)
        return;
      // Scheduled before the work, so a thrown exception still waits a full 5 s before the next
      // try.
      s_next = now + MagiaPaproc974Rules.ThinTickSec;
      try {
        ZNetScene sc = ZNetScene.instance;
        if (sc == null)
          return;
        // Lists are cleared, not removed, so they can be reused without allocating each pass.
        foreach (List<MagiaPaproc974Fern> l in s_sites.Values)
          l.Clear();
        s_kill.Clear();
        foreach (MagiaPaproc974Fern q in Live) {
          if (q == null || q.Nv == null || !q.Nv.IsValid())
            continue;
          Vector3 w = q.transform.position;
          int a, b;
          if (!MagiaPaproc978Rules.InSite(w.x, w.z, out a, out b)) {
            // Only the owner destroys. Other clients skip the fern but leave it to that owner.
            if (q.Nv.IsOwner())
              s_kill.Add(q);
            continue;
          }
          long key = MagiaPaproc978Rules.SiteKey(a, b);
          List<MagiaPaproc974Fern> lst;
          if (!s_sites.TryGetValue(key, out lst))
            s_sites[key] = lst = new List<MagiaPaproc974Fern>();
          // Non-owned ferns still join the site list, so every client ranks the same set.
          lst.Add(q);
        }
        foreach (List<MagiaPaproc974Fern> lst in s_sites.Values) {
          if (lst.Count <= MagiaPaproc974Rules.MaxNear)
            continue;
          s_users.Clear();
          s_ids.Clear();
          foreach (MagiaPaproc974Fern q in lst) {
            // s_users and s_ids are filled in lst order, so the indices from ToRemove point back
            // into lst.
            ZDOID u = q.Nv.GetZDO().m_uid;
            s_users.Add(u.UserID);
            s_ids.Add(u.ID);
          }
          foreach (int i in MagiaPaproc974Rules.ToRemove(true, s_users, s_ids)) {
            if (lst[i].Nv.IsOwner())
              s_kill.Add(lst[i]);
          }
        }
        // Destruction is deferred until after the scan so Live is not changed while it is being
        // iterated.
        foreach (MagiaPaproc974Fern q in s_kill) {
          try { sc.Destroy(q.gameObject); Removed++; }
          catch (Exception x) { MagiaLog.Site("Paproc974.Destroy", x); }
        }
        if (s_kill.Count > 0)
          MagiaLog.Throttled("paproc974.thin", MagiaPaproc974Rules.LogPrefix
            + "przerzedzone paprocie (najwyżej 2 w promieniu 70 m): " + Removed, 60f,
            BepInEx.Logging.LogLevel.Info);
        // Caps the reused site dictionary at 64 keys so it cannot grow without bound.
        if (s_sites.Count > 64)
          s_sites.Clear();
      } catch (Exception x) { MagiaLog.Site("Paproc974.Tick", x); }
    }
  }

  // EN: Paproć Jotuna 974: existing clump. Update = single-frame loop; cleanup every 5 s after an 8 s start.
  public class MagiaPaproc974Fern : MonoBehaviour {
    internal ZNetView Nv;
    void Awake() {
      Nv = GetComponent<ZNetView>();
    }
    void OnEnable() {
      MagiaPaproc974.Live.Add(this);
    }
    void OnDisable() {
      MagiaPaproc974.Live.Remove(this);
    }
    void Update() {
      // EN: Paproć Jotuna 974: single frame - only the first object in the list runs.
      if (MagiaPaproc974.Live.Count == 0 || MagiaPaproc974.Live[0] != this)
        return;
      MagiaPaproc974.Tick();
    }
  }
}

// The game's stand-in: Piece (a built thing: name, category, resources, crafting station, creator),
// PieceTable (the pieces a tool builds), CraftingStation and StationExtension, WearNTear (a piece's
// health, damage and destruction).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Piece : StaticTarget
{
    public enum PieceCategory { Misc = 0, Crafting = 1, Food = 6, Max = 8, All = 100 }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_extraAmountOnlyOneIngredient;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public bool m_upgraderResource;
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    internal static readonly List<Piece> s_allPieces = new List<Piece>();

    public bool m_enabled = true;
    public PieceCategory m_category;
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public int m_comfort;
    public bool m_groundPiece;
    public bool m_groundOnly;
    public bool m_cultivatedGroundOnly;
    public bool m_waterPiece;
    public bool m_clipGround;
    public bool m_clipEverything;
    public bool m_noInWater;
    public bool m_notOnWood;
    public bool m_notOnTiltingSurface;
    public bool m_inCeilingOnly;
    public bool m_notOnFloor;
    public bool m_noClipping;
    public bool m_onlyInTeleportArea;
    public bool m_allowedInDungeons;
    public bool m_canRotate = true;
    public bool m_canBeRemoved = true;
    public bool m_vegetationGroundOnly;
    public Heightmap.Biome m_onlyInBiome;
    public int m_extraPlacementDistance;
    public CraftingStation m_craftingStation;
    public bool m_isUpgrade;
    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new EffectList();
    public ZNetView m_nview;
    private long m_creator;

    protected virtual void Awake()
    {
        if (!s_allPieces.Contains(this)) s_allPieces.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_creator = m_nview.GetZDO().GetLong("creator", 0L);
    }
    protected virtual void OnDestroy() { s_allPieces.Remove(this); }

    public void SetCreator(long uid)
    {
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
        m_creator = uid;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set("creator", uid);
    }
    public long GetCreator() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong("creator", m_creator) : m_creator;
    public bool IsCreator() { var p = Player.m_localPlayer; return p != null && GetCreator() == p.GetPlayerID(); }
    public bool IsPlacedByPlayer() => GetCreator() != 0L;
    public bool CanBeRemoved() => m_canBeRemoved;
    public string FreeBuildKey() => "";
    public void DropResources()
    {
        foreach (var r in m_resources)
        {
            if (r.m_resItem == null || !r.m_recover) continue;
            int amount = r.m_amount;
            while (amount > 0)
            {
                int n = Mathf.Min(amount, r.m_resItem.m_itemData.m_shared.m_maxStackSize);
                amount -= n;
                var item = r.m_resItem.m_itemData.Clone(); item.m_dropPrefab = r.m_resItem.gameObject;
                ItemDrop.DropItem(item, n, transform.position + Vector3.up * 0.5f, Quaternion.identity);
            }
        }
    }
    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (var piece in s_allPieces) if (piece != null && Vector3.Distance(p, piece.transform.position) < radius) pieces.Add(piece);
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece.PieceCategory> m_categories = new List<Piece.PieceCategory>();
    public List<string> m_categoryLabels = new List<string>();
    public bool m_canRemovePieces = true;
    public bool m_hideAdvancedMenu;
    public Skills.SkillType m_skill;
    internal List<List<Piece>> m_availablePieces = new List<List<Piece>>();
    public Piece.PieceCategory m_selectedCategory;
    public Vector2Int[] m_selectedPiece = new Vector2Int[(int)Piece.PieceCategory.Max + 1];

    /// <summary>
    /// The player and hideUnavailable arguments are ignored in this stub, and a piece of category
    /// All lands only in list 0; the game leaves out pieces the player can't build when
    /// hideUnavailable is set and lists an All piece under every category.
    /// </summary>
    public void UpdateAvailable(HashSet<string> knownRecipies, Player player, bool hideUnavailable, bool noPlacementCost)
    {
        m_availablePieces.Clear();
        for (int i = 0; i < (int)Piece.PieceCategory.Max; i++) m_availablePieces.Add(new List<Piece>());
        foreach (var go in m_pieces)
        {
            var piece = go != null ? go.GetComponent<Piece>() : null;
            if (piece == null || !piece.m_enabled) continue;
            if (!noPlacementCost && !knownRecipies.Contains(piece.m_name)) continue;
            int cat = piece.m_category == Piece.PieceCategory.All ? 0 : (int)piece.m_category;
            while (m_availablePieces.Count <= cat) m_availablePieces.Add(new List<Piece>());   // a mod's own categories follow the game's
            m_availablePieces[cat].Add(piece);
        }
    }
    public List<Piece> GetPiecesInSelectedCategory()
    {
        int cat = (int)m_selectedCategory;
        return cat >= 0 && cat < m_availablePieces.Count ? m_availablePieces[cat] : new List<Piece>();
    }
    public Piece GetSelectedPiece()
    {
        var list = GetPiecesInSelectedCategory();
        int idx = m_selectedPiece[(int)m_selectedCategory].x;
        if (list.Count == 0) { if (m_pieces.Count > 0 && m_pieces[0] != null) return m_pieces[0].GetComponent<Piece>(); return null; }
        return list[Mathf.Clamp(idx, 0, list.Count - 1)];
    }
    public void SetSelected(Vector2Int p) { m_selectedPiece[(int)m_selectedCategory] = p; }
    public void SetCategory(Piece.PieceCategory category)
    {
        m_selectedCategory = category;
        if ((int)category >= m_selectedPiece.Length) System.Array.Resize(ref m_selectedPiece, (int)category + 1);
    }
}

public class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    internal static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();

    public string m_name = "";
    public Sprite m_icon;
    public float m_discoverRange = 4f;
    public float m_rangeBuild = 10f;
    public bool m_craftRequireRoof = true;
    public bool m_craftRequireFire = true;
    public Transform m_roofCheckPoint;
    public bool m_showBasicRecipies;
    public bool m_upgrader;
    public bool m_canRepair = true;
    public bool m_hasCraftTab = true;
    public float m_hoverOffset;
    public float m_extraRangePerLevel;
    public Skills.SkillType m_craftingSkill = Skills.SkillType.Crafting;
    public EffectList m_craftItemDoneFailEffects = new EffectList();
    public float m_useDistance = 2f;
    public int m_useAnimation;
    public GameObject m_areaMarker;
    public GameObject m_inUseObject;
    public GameObject m_haveFireObject;
    public EffectList m_craftItemEffects = new EffectList();
    public EffectList m_craftItemDoneEffects = new EffectList();
    public EffectList m_repairItemDoneEffects = new EffectList();
    internal ZNetView m_nview;
    private readonly List<StationExtension> m_attachedExtensions = new List<StationExtension>();

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_allStations.Contains(this)) m_allStations.Add(this);
    }
    protected virtual void OnDestroy() { m_allStations.Remove(this); }

    /// <summary>
    /// Always true in this stub: m_craftRequireRoof, m_craftRequireFire and m_roofCheckPoint are
    /// never read, whereas the game's check refuses a station that lacks a roof or fire and says
    /// why when showMessage is set.
    /// </summary>
    public bool CheckUsable(Player player, bool showMessage) => true;
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (repeat) return false;
        var player = user as Player;
        if (player == null || !CheckUsable(player, true)) return false;
        player.SetCraftingStation(this);
        if (InventoryGui.instance != null) InventoryGui.instance.Show(null);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    /// <summary>
    /// Counts each extension whose m_craftingStation has this name and that stands within its own
    /// m_maxStationDistance, so two extensions of one kind both add a level. In the game an
    /// extension links to one nearest station, and a kind adds only once unless m_stack is set.
    /// Example: a station with two such extensions in range gives 3 here, and GetExtentionCount
    /// gives 2.
    /// </summary>
    public int GetLevel(bool checkExtensions = true)
    {
        int level = 1;
        if (checkExtensions) foreach (var e in StationExtension.s_allExtensions) if (e != null && e.m_craftingStation != null && e.m_craftingStation.m_name == m_name && Vector3.Distance(e.transform.position, transform.position) < e.m_maxStationDistance) level++;
        return level;
    }
    public bool InUseDistance(Humanoid human) => Vector3.Distance(human.transform.position, transform.position) < m_useDistance;
    public int GetExtentionCount(bool checkExtensions = true) => GetLevel(checkExtensions) - 1;
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (var s in m_allStations) if (s != null && s.m_name == name && Vector3.Distance(s.transform.position, point) < s.m_rangeBuild) return s;
        return null;
    }
    public static CraftingStation FindClosestStationInRange(string name, Vector3 point, float range)
    {
        CraftingStation best = null; float bestD = float.MaxValue;
        foreach (var s in m_allStations) { if (s == null || s.m_name != name) continue; float d = Vector3.Distance(s.transform.position, point); if (d < range && d < bestD) { best = s; bestD = d; } }
        return best;
    }
}

public class StationExtension : MonoBehaviour, Hoverable
{
    internal static readonly List<StationExtension> s_allExtensions = new List<StationExtension>();
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;
    public bool m_stack;
    public bool m_continousConnection;
    public GameObject m_connectionPrefab;
    public Vector3 m_connectionOffset = new Vector3(0f, 0f, 0f);
    protected virtual void Awake() { if (!s_allExtensions.Contains(this)) s_allExtensions.Add(this); }
    protected virtual void OnDestroy() { s_allExtensions.Remove(this); }
    public string GetHoverText() => Localization.instance.Localize(m_craftingStation != null ? m_craftingStation.m_name : "");
    public string GetHoverName() => m_craftingStation != null ? m_craftingStation.m_name : "";
}

public class WearNTear : MonoBehaviour, IDestructible
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ancient, Dragon }

    internal static readonly List<WearNTear> s_allInstances = new List<WearNTear>();

    public Action m_onDestroyed;
    public Action m_onDamaged;
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public GameObject m_wet;
    public GameObject m_snow;
    public GameObject m_snowWorn;
    public GameObject m_snowBroken;
    public bool m_snowDamageImmune;
    public bool m_ashDamageImmune;
    public bool m_noRoofWear = true;
    public bool m_noSupportWear = true;
    public MaterialType m_materialType;
    public bool m_supports = true;
    public float m_health = 100f;
    public HitData.DamageModifiers m_damages;
    public int m_minToolTier;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_switchEffect = new EffectList();
    public bool m_autoCreateFragments = true;
    public GameObject[] m_fragmentRoots = new GameObject[0];
    internal ZNetView m_nview;
    protected Piece m_piece;
    private float m_healthValue = -1f;
    private List<Renderer> m_renderers;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null)
        {
            m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
            m_nview.Register<bool>("RPC_Remove", RPC_Remove);
            m_nview.Register<float>("RPC_HealthChanged", RPC_HealthChanged);
        }
        m_piece = GetComponent<Piece>();
        if (!s_allInstances.Contains(this)) s_allInstances.Add(this);
    }
    protected virtual void OnDestroy() { s_allInstances.Remove(this); }
    private void FixedUpdate() { UpdateWear(Time.fixedDeltaTime); }

    public void OnPlaced() { SetHealth(m_health); }
    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("health", m_health) : (m_healthValue < 0f ? m_health : m_healthValue);
    private void SetHealth(float health) { m_healthValue = health; if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("health", health); }
    public float GetHealthPercentage() => m_health > 0f ? Mathf.Clamp01(GetHealth() / m_health) : 0f;
    /// <summary>
    /// These are fixed values in this stub, whereas the game works out structural support from
    /// neighbouring pieces and casts rays upward to find a roof. With these values, UpdateWear
    /// never takes the support branch and treats every piece as unroofed. A piece with m_noRoofWear
    /// false and m_health 100 loses 0.1 per second until it reaches 50.
    /// </summary>
    public bool HaveSupport() => true;
    public bool HaveRoof() => false;
    public DestructibleType GetDestructibleType() => DestructibleType.Default;
    // A piece without support or roof wears down slowly, as the game's pieces do.
    private void UpdateWear(float time)
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        if (!HaveSupport() && !m_noSupportWear) ApplyDamage(m_health * 0.05f * time);
        else if (!HaveRoof() && !m_noRoofWear && GetHealthPercentage() > 0.5f) ApplyDamage(m_health * 0.001f * time);
    }
    public void Damage(HitData hit)
    {
        if (!Rpc.Send(m_nview, "RPC_Damage", hit.Clone())) RPC_Damage(0L, hit);
    }
    private void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null || GetHealth() <= 0f) return;
        hit.ApplyResistance(m_damages, out HitData.DamageModifier mod);
        if (hit.m_toolTier < m_minToolTier && hit.m_damage.m_chop + hit.m_damage.m_pickaxe > 0f) { hit.m_damage.m_chop = 0f; hit.m_damage.m_pickaxe = 0f; }
        ApplyDamage(hit.GetTotalDamage(), hit);
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform);
    }
    public bool ApplyDamage(float damage, HitData hitData = null)
    {
        if (damage <= 0f) return false;
        float health = GetHealth() - damage;
        SetHealth(health);
        m_onDamaged?.Invoke();
        if (health <= 0f) Destroy(hitData, false);
        return true;
    }
    public void Remove(bool blockDrop = false) { if (!Rpc.Send(m_nview, "RPC_Remove", blockDrop)) RPC_Remove(0L, blockDrop); }
    private void RPC_HealthChanged(long sender, float health) { m_healthValue = health; }
    private void RPC_Remove(long sender, bool blockDrop) { Destroy(null, blockDrop); }
    public void Destroy(HitData hitData = null, bool blockDrop = false)
    {
        m_onDestroyed?.Invoke();
        m_destroyedEffect.Create(transform.position, transform.rotation, transform);
        if (!blockDrop && m_piece != null) m_piece.DropResources();
        if (m_nview != null && m_nview.IsValid()) m_nview.Destroy(); else UnityEngine.Object.Destroy(gameObject);
    }
    public bool Repair() { if (GetHealth() >= m_health) return false; SetHealth(m_health); return true; }
    public List<Renderer> GetHighlightRenderers() { if (m_renderers == null) m_renderers = new List<Renderer>(GetComponentsInChildren<Renderer>(true)); return m_renderers; }
    public static List<WearNTear> GetAllInstances() => s_allInstances;
}

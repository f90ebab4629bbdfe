// The game's stand-in: things a player uses in the world: Switch, Door, Bed, Chair, PrivateArea (a ward),
// RuneStone, Vegvisir, Trader, Turret, EffectArea, TeleportWorld (a portal), OfferingBowl, StaticTarget,
// HoverText, Leviathan, and the vehicles Ship, ShipControlls, Vagon, Sadle.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Things a player hovers over and uses in the world, each answering the hover and interact
/// interfaces. Several keep their state in the object's shared network record and read it back, as
/// the door does on every frame. Wards, effect areas and portals add themselves to static lists in
/// Awake and leave them in OnDestroy, so other code can search them: a door asks the wards for
/// access, a bed asks for a heat area, and a portal looks for another loaded portal with the same
/// tag.
/// </summary>
public class StaticTarget : MonoBehaviour
{
}

public class HoverText : MonoBehaviour, Hoverable
{
    public string m_text = "";
    public string GetHoverText() => Localization.instance.Localize(m_text);
    public string GetHoverName() => Localization.instance.Localize(m_text);
}

public class Switch : MonoBehaviour, Interactable, Hoverable
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);
    public delegate string TooltipCallback();
    public Callback m_onUse;
    public TooltipCallback m_onHover;
    public string m_hoverText = "";
    public string m_name = "";
    public float m_holdRepeatInterval = -1f;
    private float m_lastUseTime;
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold && (m_holdRepeatInterval <= 0f || Time.time - m_lastUseTime < m_holdRepeatInterval)) return false;
        m_lastUseTime = Time.time;
        return m_onUse != null && m_onUse(this, character, null);
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => m_onUse != null && m_onUse(this, user, item);
    public string GetHoverText() => m_onHover != null ? m_onHover() : Localization.instance.Localize(m_hoverText);
    public string GetHoverName() => m_name;
}

public class Door : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "door";
    public ItemDrop m_keyItem;
    public bool m_canNotBeClosed;
    public bool m_checkGuardStone = true;
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
    public EffectList m_lockedEffects = new EffectList();
    protected ZNetView m_nview;
    private int m_state;
    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_state = m_nview.GetZDO().GetInt("state", 0);
    }
    // the door stands as its shared state says (whoever set it)
    protected virtual void Update() { if (m_nview != null && m_nview.IsValid()) m_state = m_nview.GetZDO().GetInt("state", 0); }
    public bool IsOpen() => m_state != 0;
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] " + (m_state != 0 ? "$piece_door_close" : "$piece_door_open"));
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position)) return false;
        if (m_keyItem != null && m_state == 0 && !character.GetInventory().HaveItem(m_keyItem.m_itemData.m_shared.m_name)) { m_lockedEffects.Create(transform.position, transform.rotation); character.Message(MessageHud.MessageType.Center, "$msg_door_needkey " + m_keyItem.m_itemData.m_shared.m_name); return true; }
        if (m_state != 0 && m_canNotBeClosed) return false;
        Vector3 toUser = (character.transform.position - transform.position).normalized;
        SetState(m_state == 0 ? (Vector3.Dot(transform.forward, toUser) < 0f ? -1 : 1) : 0);
        return true;
    }
    private void SetState(int state)
    {
        m_state = state;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("state", state);
        (state == 0 ? m_closeEffects : m_openEffects).Create(transform.position, transform.rotation);
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Bed : MonoBehaviour, Hoverable, Interactable
{
    public Transform m_spawnPoint;
    protected ZNetView m_nview;
    protected virtual void Awake() { m_nview = GetComponent<ZNetView>(); }
    public long GetOwner() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong("owner", 0L) : 0L;
    public string GetOwnerName() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("ownerName", "") : "";
    private void SetOwner(long uid, string name) { if (m_nview != null && m_nview.IsValid()) { m_nview.GetZDO().Set("owner", uid); m_nview.GetZDO().Set("ownerName", name); } }
    public bool IsMine() { var p = Player.m_localPlayer; return p != null && GetOwner() == p.GetPlayerID(); }
    public string GetHoverText() => Localization.instance.Localize("$piece_bed " + GetOwnerName() + "\n[<color=yellow><b>$KEY_Use</b></color>] " + (IsMine() ? "$piece_bed_sleep" : "$piece_bed_setspawn"));
    public string GetHoverName() => "$piece_bed";
    public bool Interact(Humanoid human, bool repeat, bool alt)
    {
        if (repeat) return false;
        var player = human as Player;
        if (player == null) return false;
        if (GetOwner() == 0L || !IsMine()) { SetOwner(player.GetPlayerID(), player.GetPlayerName()); player.Message(MessageHud.MessageType.Center, "$msg_spawnpointset"); return true; }
        // This stub checks only for a nearby fire, while the game's bed also refuses sleep when
        // the player is wet, has no roof overhead or has enemies nearby.
        if (!CheckFire(player)) return false;
        player.AttachStart(m_spawnPoint, gameObject, true, true, false, "attach_bed", new Vector3(0f, 0.5f, 0f));
        player.SetSleeping(true);
        return true;
    }
    // One sleeps only by a fire's warmth.
    private bool CheckFire(Player human)
    {
        if (EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.Heat) != null) return true;
        human.Message(MessageHud.MessageType.Center, "$msg_bednofire");
        return false;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Chair : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Chair";
    public float m_useDistance = 2f;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public string m_attachAnimation = "attach_chair";
    public bool m_inShip;
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold) return false;
        var player = human as Player;
        if (player == null || Vector3.Distance(player.transform.position, transform.position) > m_useDistance + 3f) return false;
        player.AttachStart(m_attachPoint, null, false, false, m_inShip, m_attachAnimation, m_detachOffset);
        return false;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class PrivateArea : MonoBehaviour, Hoverable, Interactable
{
    internal static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public string m_name = "Guardstone";
    public float m_radius = 10f;
    public Character.Faction m_ownerFaction = Character.Faction.Players;
    public bool m_enabledByDefault;
    public GameObject m_enabledEffect;
    public EffectList m_flashEffect = new EffectList();
    public EffectList m_activateEffect = new EffectList();
    public EffectList m_deactivateEffect = new EffectList();
    public EffectList m_addPermittedEffect = new EffectList();
    protected ZNetView m_nview;
    protected Piece m_piece;
    /// <summary>
    /// Here the permitted list lives only in this object's memory, while the game's ward stores it
    /// in the shared network data so that it reaches other clients and outlasts a reload.
    /// </summary>
    private readonly List<KeyValuePair<long, string>> m_permitted = new List<KeyValuePair<long, string>>();
    private bool m_enabled;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_enabled = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetBool("enabled", m_enabledByDefault) : m_enabledByDefault;
        if (m_nview != null) m_nview.Register<long>("ToggleEnabled", RPC_ToggleEnabled);
        if (!m_allAreas.Contains(this)) m_allAreas.Add(this);
    }
    protected virtual void OnDestroy() { m_allAreas.Remove(this); }
    public bool IsEnabled() => m_enabled;
    private void SetEnabled(bool enabled)
    {
        m_enabled = enabled;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("enabled", enabled);
        (enabled ? m_activateEffect : m_deactivateEffect).Create(transform.position, transform.rotation);
        if (m_enabledEffect != null) m_enabledEffect.SetActive(enabled);
    }
    public long GetCreator() => m_piece != null ? m_piece.GetCreator() : 0L;
    public bool IsPermitted(long playerID) { foreach (var kv in m_permitted) if (kv.Key == playerID) return true; return false; }
    private void AddPermitted(long playerID, string playerName) { if (!IsPermitted(playerID)) { m_permitted.Add(new KeyValuePair<long, string>(playerID, playerName)); m_addPermittedEffect.Create(transform.position, transform.rotation); } }
    public bool HaveLocalAccess() { var p = Player.m_localPlayer; return p == null || m_piece == null || m_piece.IsCreator() || IsPermitted(p.GetPlayerID()); }
    public bool IsInside(Vector3 point, float radius) => Vector3.Distance(new Vector3(transform.position.x, 0f, transform.position.z), new Vector3(point.x, 0f, point.z)) < m_radius + radius;
    public string GetHoverText()
    {
        string text = m_name + " ( " + (IsEnabled() ? "$piece_guardstone_active" : "$piece_guardstone_inactive") + " )";
        return Localization.instance.Localize(text + "\n[<color=yellow><b>$KEY_Use</b></color>] " + (IsEnabled() ? "$piece_guardstone_deactivate" : "$piece_guardstone_activate"));
    }
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold) return false;
        var player = human as Player;
        if (player == null) return false;
        if (m_piece != null && m_piece.IsCreator()) { if (!Rpc.Send(m_nview, "ToggleEnabled", player.GetPlayerID())) RPC_ToggleEnabled(0L, player.GetPlayerID()); return true; }
        if (IsEnabled()) { m_flashEffect.Create(transform.position, transform.rotation); return false; }
        if (IsPermitted(player.GetPlayerID())) m_permitted.RemoveAll(kv => kv.Key == player.GetPlayerID());
        else AddPermitted(player.GetPlayerID(), player.GetPlayerName());
        return true;
    }
    private void RPC_ToggleEnabled(long uid, long playerID) { if (m_piece == null || m_piece.GetCreator() == playerID) SetEnabled(!IsEnabled()); }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public void FlashShield(bool flashConnected) { m_flashEffect.Create(transform.position, Quaternion.identity); }
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        bool access = true;
        foreach (var a in m_allAreas)
            if (a != null && a.IsEnabled() && a.IsInside(point, radius) && !a.HaveLocalAccess()) { access = false; if (flash) a.FlashShield(false); }
        return access;
    }
}

public class RuneStone : MonoBehaviour, Hoverable, Interactable
{
    [Serializable] public class RandomRuneText { public string m_label = ""; public string m_text = ""; }
    public string m_name = "Rune stone";
    public string m_topic = "";
    public string m_label = "";
    public string m_text = "";
    public List<RandomRuneText> m_randomTexts = new List<RandomRuneText>();
    public string m_locationName = "";
    public bool m_showMap;
    public string m_dreamCinematic = "";
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_rune_read");
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        var player = character as Player;
        if (player == null) return false;
        var text = GetRandomText();
        string label = text != null ? text.m_label : m_label, body = text != null ? text.m_text : m_text;
        if (!string.IsNullOrEmpty(label)) player.AddKnownText(label, body);
        player.Message(MessageHud.MessageType.Center, body);
        return true;
    }
    private RandomRuneText GetRandomText() => m_randomTexts.Count == 0 ? null : m_randomTexts[Mathf.Abs(transform.position.GetHashCode()) % m_randomTexts.Count];
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Vegvisir : MonoBehaviour, Hoverable, Interactable
{
    [Serializable] public class VegvisrLocation { public string m_locationName = ""; public bool m_showMap; }
    public string m_name = "$piece_vegvisir";
    public string m_useText = "$piece_register_location";
    public string m_hoverName = "Pin";
    public string GetHoverText() => Localization.instance.Localize(m_name + " " + m_hoverName + "\n[<color=yellow><b>$KEY_Use</b></color>] " + m_useText);
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        // This stub only shows the message, while the game's Vegvisir also reveals a location on
        // the player's map.
        character.Message(MessageHud.MessageType.Center, "$msg_pin_added");
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Trader : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class TradeItem { public ItemDrop m_prefab; public int m_stack = 1; public int m_price = 100; }
    public string m_name = "Haldor";
    public List<TradeItem> m_items = new List<TradeItem>();
    public List<TradeItem> GetAvailableItems() { var l = new List<TradeItem>(); foreach (var t in m_items) if (t.m_prefab != null) l.Add(t); return l; }
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $raven_interact");
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        if (StoreGui.instance != null) StoreGui.instance.Show(this);
        return false;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Turret : MonoBehaviour, Hoverable, Interactable, IPieceMarker
{
    [Serializable] public class AmmoType { public ItemDrop m_ammo; public GameObject m_visual; }
    [Serializable] public class TrophyTarget { }
    public string m_name = "Turret";
    public Transform m_eye;
    public float m_viewDistance = 10f;
    public ItemDrop m_defaultAmmo;
    public float m_attackCooldown = 1f;
    public float m_hitNoise = 10f;
    public int m_maxAmmo = 40;
    public string m_ammoType = "$ammo_turretbolt";
    public List<AmmoType> m_allowedAmmo = new List<AmmoType>();
    public bool m_targetPlayers = true;
    public bool m_targetTamed = true;
    public bool m_targetEnemies = true;
    public EffectList m_shootEffect = new EffectList();
    public EffectList m_addAmmoEffect = new EffectList();
    protected ZNetView m_nview;
    protected Character m_target;
    private int m_ammo;
    private string m_ammoPrefab = "";
    private float m_attackTimer;
    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) { m_ammo = m_nview.GetZDO().GetInt("ammo", 0); m_ammoPrefab = m_nview.GetZDO().GetString("ammoType", ""); }
    }
    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        m_attackTimer -= dt;
        // This stub never turns the turret toward its target and checks no line of sight; the
        // game's turret rotates to aim before it fires.
        if (m_target == null || m_target.IsDead() || Vector3.Distance(m_target.transform.position, transform.position) > m_viewDistance) m_target = FindTarget();
        if (m_target != null && m_attackTimer <= 0f && HasAmmo()) { m_attackTimer = m_attackCooldown; ShootProjectile(); }
    }
    private Character FindTarget()
    {
        foreach (var c in Character.GetAllCharacters())
        {
            if (c.IsDead() || Vector3.Distance(c.transform.position, transform.position) > m_viewDistance) continue;
            if (c.IsPlayer() ? m_targetPlayers : (c.IsTamed() ? m_targetTamed : m_targetEnemies)) return c;
        }
        return null;
    }
    private void ShootProjectile()
    {
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(m_ammoPrefab) : null;
        var ammo = prefab != null ? prefab.GetComponent<ItemDrop>() : m_defaultAmmo;
        SetAmmo(m_ammo - 1);
        m_shootEffect.Create(transform.position, transform.rotation);
        if (ammo == null || ammo.m_itemData.m_shared.m_attack.m_attackProjectile == null || m_target == null) return;
        Vector3 from = m_eye != null ? m_eye.position : transform.position + Vector3.up;
        Vector3 dir = (m_target.GetCenterPoint() - from).normalized;
        var go = UnityEngine.Object.Instantiate(ammo.m_itemData.m_shared.m_attack.m_attackProjectile, from, Quaternion.LookRotation(dir));
        var hit = new HitData { m_damage = ammo.m_itemData.GetDamage(), m_hitType = HitData.HitType.Turret, m_point = from, m_dir = dir };
        var ip = go.GetComponent<IProjectile>();
        if (ip != null) ip.Setup(null, dir * ammo.m_itemData.m_shared.m_attack.m_projectileVel, m_hitNoise, hit, null, ammo.m_itemData);
    }
    public bool HasAmmo() => m_ammo > 0;
    private void SetAmmo(int ammo) { m_ammo = Mathf.Max(0, ammo); if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("ammo", m_ammo); }
    public string GetHoverText() => Localization.instance.Localize(m_name + " ( " + m_ammo + " / " + m_maxAmmo + " )");
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid character, bool hold, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null || m_ammo >= m_maxAmmo) return false;
        bool allowed = false;
        foreach (var a in m_allowedAmmo) if (a.m_ammo != null && a.m_ammo.m_itemData.m_shared.m_name == item.m_shared.m_name) allowed = true;
        if (!allowed) return false;
        user.GetInventory().RemoveItem(item.m_shared.m_name, 1);
        m_ammoPrefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : m_ammoPrefab;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("ammoType", m_ammoPrefab);
        SetAmmo(m_ammo + 1);
        m_addAmmoEffect.Create(transform.position, transform.rotation);
        return true;
    }
    public void ShowHoverMarker() { }
    public void ShowBuildMarker() { }
}

public interface IPieceMarker { void ShowHoverMarker(); void ShowBuildMarker(); }

public class EffectArea : MonoBehaviour
{
    [Flags] public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16 }
    internal static readonly List<EffectArea> s_allAreas = new List<EffectArea>();
    public Type m_type = Type.None;
    public string m_statusEffect = "";
    public bool m_playerOnly;
    public float m_radius = 5f;
    protected virtual void Awake() { if (!s_allAreas.Contains(this)) s_allAreas.Add(this); }
    protected virtual void OnDestroy() { s_allAreas.Remove(this); }
    private void FixedUpdate()
    {
        if (string.IsNullOrEmpty(m_statusEffect)) return;
        int hash = m_statusEffect.GetStableHashCode();
        foreach (var c in Character.GetAllCharacters())
            if ((!m_playerOnly || c.IsPlayer()) && Vector3.Distance(c.transform.position, transform.position) < m_radius) c.GetSEMan().AddStatusEffect(hash, true);
    }
    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        // This stub tests plain distance to each area's centre against m_radius, while the game
        // finds effect areas through physics overlap tests on their colliders.
        foreach (var a in s_allAreas) if (a != null && a.gameObject.activeInHierarchy && (a.m_type & type) != 0 && Vector3.Distance(a.transform.position, p) < a.m_radius + radius) return a;
        return null;
    }
    public static bool IsPointPlus025InsideBurningArea(Vector3 p) => IsPointInsideArea(p + Vector3.up * 0.25f, Type.Burning) != null;
    public static int GetBaseValue(Vector3 p, float radius)
    {
        int n = 0;
        foreach (var a in s_allAreas) if (a != null && (a.m_type & Type.PlayerBase) != 0 && Vector3.Distance(a.transform.position, p) < a.m_radius + radius) n++;
        return n;
    }
}

public class TeleportWorld : MonoBehaviour, Hoverable, Interactable, TextReceiver
{
    public float m_exitDistance = 1f;
    public Transform m_target_found;
    public bool m_allowAllItems;
    protected ZNetView m_nview;
    private string m_tag = "";
    internal static readonly List<TeleportWorld> s_all = new List<TeleportWorld>();
    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_tag = m_nview.GetZDO().GetString("tag", "");
        if (!s_all.Contains(this)) s_all.Add(this);
    }
    protected virtual void OnDestroy() { s_all.Remove(this); }
    public string GetText() => m_tag;
    public void SetText(string text) { m_tag = text ?? ""; if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("tag", m_tag); }
    private TeleportWorld GetTarget() { foreach (var t in s_all) if (t != null && t != this && t.m_tag == m_tag) return t; return null; }
    public bool HaveTarget() => GetTarget() != null;
    public string GetHoverText() => Localization.instance.Localize("$piece_portal $piece_portal_tag:\"" + m_tag + "\"  [" + (HaveTarget() ? "$piece_portal_connected" : "$piece_portal_unconnected") + "]\n[<color=yellow><b>$KEY_Use</b></color>] $piece_portal_settag");
    public string GetHoverName() => "Teleport";
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold) return false;
        if (TextInput.instance != null) TextInput.instance.RequestText(this, "$piece_portal_tag", 10);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    private void OnTriggerEnter(Collider collider) { var p = collider != null ? collider.GetComponentInParent<Player>() : null; if (p != null) Teleport(p); }
    public void Teleport(Player player)
    {
        var target = GetTarget();
        if (target == null || player == null) return;
        if (!m_allowAllItems && !player.IsTeleportable()) { player.Message(MessageHud.MessageType.Center, "$msg_noteleport"); return; }
        player.TeleportTo(target.transform.position + target.transform.forward * m_exitDistance + Vector3.up, target.transform.rotation, true);
    }
}

public class OfferingBowl : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Offer";
    public string m_useItemText = "Burn item";
    public ItemDrop m_bossItem;
    public int m_bossItems = 1;
    public GameObject m_bossPrefab;
    public ItemDrop m_itemPrefab;
    public EffectList m_fuelAddedEffects = new EffectList();
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>1-8</b></color>] " + m_useItemText);
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid user, bool hold, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_bossItem == null || item.m_shared.m_name != m_bossItem.m_itemData.m_shared.m_name) return false;
        if (user.GetInventory().CountItems(item.m_shared.m_name) < m_bossItems) { user.Message(MessageHud.MessageType.Center, "$msg_incompleteoffering"); return true; }
        user.GetInventory().RemoveItem(item.m_shared.m_name, m_bossItems);
        m_fuelAddedEffects.Create(transform.position, transform.rotation);
        if (m_bossPrefab != null) UnityEngine.Object.Instantiate(m_bossPrefab, transform.position + transform.forward * 5f, Quaternion.identity);
        return true;
    }
}

public class Leviathan : MonoBehaviour
{
    public MineRock m_mineRock;
    protected ZNetView m_nview;
    /// <summary>
    /// This stub only finds its components; the game's Leviathan also bobs on the water and dives
    /// once it has been mined.
    /// </summary>
    protected virtual void Awake() { m_nview = GetComponent<ZNetView>(); if (m_mineRock == null) m_mineRock = GetComponent<MineRock>(); }
}

public interface TextReceiver { string GetText(); void SetText(string text); }

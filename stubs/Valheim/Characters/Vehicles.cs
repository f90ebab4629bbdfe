// The game's stand-in: vehicles: Ship (sail, speed setting, players on board; its body floats on the
// water and falls above it; the engine's physics step moves it by its velocity), ShipControlls (the helm),
// Vagon (a cart), Sadle (a tamed mount's saddle) and the IDoodadController they share.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Vehicles a player boards or steers: a ship whose speed setting is stepped by its helm and reset
/// to stop whenever nobody is recorded aboard, a cart that trails behind whoever used it last, and
/// a saddle that passes movement to its mount and switches running off once its own stamina is
/// spent. The helm and the saddle each set themselves as the using player's doodad controller, so
/// that player's input reaches ApplyControlls until OnUseStop releases them.
/// </summary>
public interface IDoodadController
{
    void OnUseStop(Player player);
    void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);
    Component GetControlledComponent();
    Vector3 GetPosition();
    bool IsValid();
}

public class Ship : MonoBehaviour, IMonoUpdater
{
    public enum Speed { Stop, Back, Slow, Half, Full }
    internal static readonly List<Ship> s_currentShips = new List<Ship>();

    public ShipControlls m_shipControlls;
    public BoxCollider m_floatCollider;
    public float m_waterLevelOffset;
    public float m_disableLevel = -0.5f;
    public float m_sailForceFactor = 0.1f;
    public float m_backwardForce = 50f;
    protected ZNetView m_nview;
    protected Rigidbody m_body;
    private WaterVolume m_previousCenter;
    protected Vector3 m_sailForce = Vector3.zero;
    protected readonly List<Player> m_players = new List<Player>();
    protected Speed m_speed;
    protected float m_rudderValue;
    public static List<IMonoUpdater> Instances { get; } = new List<IMonoUpdater>();
    protected virtual void OnEnable() { if (!Instances.Contains(this)) Instances.Add(this); }
    protected virtual void OnDisable() { Instances.Remove(this); }
    public float GetRudderValue() => m_rudderValue;
    public void CustomUpdate(float deltaTime, float time) { }
    public void CustomLateUpdate(float deltaTime) { }

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        if (!s_currentShips.Contains(this)) s_currentShips.Add(this);
    }
    protected virtual void OnDestroy() { s_currentShips.Remove(this); }
    private void FixedUpdate() { CustomFixedUpdate(Time.fixedDeltaTime); }
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        if (!HasPlayerOnboard() && m_speed != Speed.Stop) m_speed = Speed.Stop;
        m_sailForce = GetSailForce(m_speed == Speed.Full ? 1f : m_speed == Speed.Half ? 0.5f : m_speed == Speed.Slow ? 0.25f : 0f, fixedDeltaTime);
        // This stub moves the ship by adding the sail force straight to its transform on each
        // step, while the game's ship applies its sail and water forces to its Rigidbody.
        transform.position += m_sailForce * fixedDeltaTime;
        if (m_body == null || m_body.isKinematic) return;
        // below the water line the water lifts the hull (and damps it); the body moves by its velocity
        float depth = Floating.GetWaterLevel(m_body.worldCenterOfMass, ref m_previousCenter) + m_waterLevelOffset - m_body.worldCenterOfMass.y;
        Vector3 v = m_body.linearVelocity;
        if (m_body.useGravity) v += Physics.gravity * fixedDeltaTime;
        if (depth > 0f) v += (Vector3.up * depth * 50f - v * 5f) * fixedDeltaTime;
        m_body.linearVelocity = v;
    }
    private Vector3 GetSailForce(float sailSize, float dt) => transform.forward * sailSize * m_sailForceFactor * 10f;
    public Speed GetSpeedSetting() => m_speed;
    public void Forward() { if (m_speed < Speed.Full) m_speed++; if (m_speed == Speed.Back) m_speed = Speed.Stop; }
    public void Backward() { if (m_speed > Speed.Back) m_speed = m_speed == Speed.Slow ? Speed.Stop : m_speed - 1; else m_speed = Speed.Back; }
    public void Stop() { m_speed = Speed.Stop; }
    public bool HasPlayerOnboard() => m_players.Count > 0;
    public bool CanBeRemoved() => m_players.Count == 0;
    public bool IsPlayerInBoat(Player player) => m_players.Contains(player);
    internal void AddPlayer(Player p) { if (!m_players.Contains(p)) m_players.Add(p); }
    public bool IsOwner() => m_nview == null || !m_nview.IsValid() || m_nview.IsOwner();
    public float GetSpeed() => Vector3.Dot(m_sailForce, transform.forward);
    public static Ship GetLocalShip()
    {
        var p = Player.m_localPlayer;
        if (p == null) return null;
        foreach (var s in s_currentShips) if (s != null && s.IsPlayerInBoat(p)) return s;
        return null;
    }
}

public class ShipControlls : MonoBehaviour, Interactable, Hoverable, IDoodadController
{
    public string m_hoverText = "";
    public Ship m_ship;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public string m_attachAnimation = "attach_chair";
    protected ZNetView m_nview;
    private long m_user;
    protected virtual void Awake() { m_nview = GetComponentInParent<ZNetView>(); if (m_ship == null) m_ship = GetComponentInParent<Ship>(); }
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat) return false;
        var player = character as Player;
        if (player == null || HaveValidUser()) return false;
        SetUser(player.GetPlayerID());
        player.AttachStart(m_attachPoint, null, false, false, true, m_attachAnimation, m_detachOffset);
        player.SetDoodadControlls(this);
        if (m_ship != null) m_ship.AddPlayer(player);
        return false;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverText() => Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] " + m_hoverText);
    public string GetHoverName() => Localization.instance.Localize(m_hoverText);
    public void OnUseStop(Player player) { if (player != null && player.GetPlayerID() == GetUser()) SetUser(0L); }
    private void SetUser(long uid) { m_user = uid; if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_user, uid); }
    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
    {
        if (m_ship == null) return;
        if (moveDir.z > 0.5f) m_ship.Forward(); else if (moveDir.z < -0.5f) m_ship.Backward();
    }
    public Component GetControlledComponent() => m_ship;
    public Vector3 GetPosition() => transform.position;
    public bool IsValid() => this != null;
    public bool HaveValidUser() => GetUser() != 0L && Player.GetPlayer(GetUser()) != null;
    public long GetUser() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_user, m_user) : m_user;
}

public class Vagon : MonoBehaviour, Hoverable, Interactable
{
    internal static readonly List<Vagon> m_instances = new List<Vagon>();
    public string m_name = "Wagon";
    public float m_detachDistance = 2f;
    public Container m_container;
    public float m_itemWeightMassFactor = 1f;
    protected ZNetView m_nview;
    private Humanoid m_attachedTo;
    protected virtual void Awake() { m_nview = GetComponent<ZNetView>(); if (!m_instances.Contains(this)) m_instances.Add(this); }
    protected virtual void OnDestroy() { m_instances.Remove(this); }
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_cart_use");
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        m_attachedTo = m_attachedTo == character ? null : character;
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public bool IsAttached() => m_attachedTo != null;
    public bool InUse() => IsAttached() || (m_container != null && m_container.IsInUse());
    private void FixedUpdate()
    {
        if (m_attachedTo == null) return;
        Vector3 target = m_attachedTo.transform.position - m_attachedTo.transform.forward * m_detachDistance;
        // This stub drags the cart by moving its transform at most 10 units a second toward a
        // point m_detachDistance behind the user, while the game's cart is pulled through a
        // physics joint.
        transform.position = Vector3.MoveTowards(transform.position, target, 10f * Time.fixedDeltaTime);
    }
}

public class Sadle : MonoBehaviour, Interactable, Hoverable, IDoodadController
{
    public string m_hoverText = "";
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public string m_attachAnimation = "attach_chair";
    public float m_maxStamina = 100f;
    public float m_runStaminaDrain = 10f;
    protected Character m_character;
    protected ZNetView m_nview;
    protected Tameable m_tambable;
    protected MonsterAI m_monsterAI;
    private float m_stamina = -1f;
    private Player m_rider;
    protected virtual void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_nview = GetComponentInParent<ZNetView>();
        m_tambable = GetComponentInParent<Tameable>();
        m_monsterAI = GetComponentInParent<MonsterAI>();
        m_stamina = m_maxStamina;
    }
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat) return false;
        var player = character as Player;
        if (player == null || m_rider != null) return false;
        m_rider = player;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_user, player.GetPlayerID());
        player.AttachStart(m_attachPoint, m_character != null ? m_character.gameObject : null, false, false, false, m_attachAnimation, m_detachOffset);
        player.SetDoodadControlls(this);
        return false;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverText() => Localization.instance.Localize(m_hoverText);
    public string GetHoverName() => Localization.instance.Localize(m_hoverText);
    public void OnUseStop(Player player) { if (player != m_rider) return; m_rider = null; if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_user, 0L); }
    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
    {
        if (m_character == null) return;
        if (run && !UseStamina(m_runStaminaDrain * Time.fixedDeltaTime)) run = false;
        m_character.SetMoveDir(moveDir); m_character.SetRun(run);
    }
    private bool UseStamina(float v) { if (v == 0f) return true; if (m_stamina <= 0f) return false; m_stamina = Mathf.Max(0f, m_stamina - v); return true; }
    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public Component GetControlledComponent() => m_character;
    public Vector3 GetPosition() => transform.position;
    public bool IsValid() => this != null;
    public bool HaveValidUser() => m_rider != null;
}

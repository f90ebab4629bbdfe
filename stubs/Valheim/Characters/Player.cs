// The game's stand-in: Player (the local player: stamina and eitr, food, inventory and hotbar, known
// recipes, pieces and items, custom data, build mode and placement, messages, teleporting, saving).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }
    public enum PlacementStatus { Valid, Invalid, NoBuildZone = 3, MoreSpace = 5, NotInDungeon = 11 }

    public class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;
        public bool CanEatAgain() => m_time < m_item.m_shared.m_foodBurnTime / 2f;
    }

    public static Player m_localPlayer;
    internal static readonly List<Player> s_players = new List<Player>();

    public float m_maxPlaceDistance = 5f;
    public float m_maxInteractDistance = 5f;
    public float m_staminaRegen = 5f;
    public float m_staminaRegenDelay = 1f;
    public float m_runStaminaDrain = 10f;
    public float m_sneakStaminaDrain = 5f;
    public float m_swimStaminaDrainMinSkill = 5f;
    public float m_eitrRegen = 2f;
    public float m_eitrRegenDelay = 1f;
    public float m_autoPickupRange = 2f;
    public float m_maxCarryWeight = 300f;
    public float m_hardDeathCooldown = 10f;
    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    public EffectList m_spawnEffects = new EffectList();
    public EffectList m_removeEffects = new EffectList();
    public EffectList m_autopickupEffects = new EffectList();
    public EffectList m_skillLevelupEffects = new EffectList();
    public GameObject m_tombstone;
    public float m_baseValueUpdateTimer;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public bool m_noPlacementCost;
    public bool m_debugFly;
    public bool m_godMode;
    public bool m_ghostMode;

    protected float m_stamina = 100f;
    protected float m_maxStamina = 100f;
    protected float m_staminaRegenTimer;
    protected float m_eitr;
    protected float m_maxEitr;
    protected float m_eitrRegenTimer;
    protected readonly List<Food> m_foods = new List<Food>();
    protected Skills m_skills;
    protected readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    protected readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    protected readonly HashSet<string> m_knownTexts = new HashSet<string>();
    protected long m_playerID;
    protected string m_playerName = "";
    protected PieceTable m_buildPieces;
    protected GameObject m_placementGhost;
    protected PlacementStatus m_placementStatus;
    protected int m_placeRotation;
    protected int m_removeRayMask;
    protected int m_placeRayMask;
    protected GameObject m_hovering;
    protected float m_lastHoverInteractTime;
    protected Character m_hoveringCreature;
    protected Piece m_hoveringPiece;
    protected float m_lookPitch;
    protected bool m_teleporting;
    protected bool m_distantTeleport;
    protected Vector3 m_teleportTargetPos;
    protected Quaternion m_teleportTargetRot;
    protected float m_teleportTimer;
    protected bool m_sleeping;
    protected bool m_crouch;
    public bool m_autoRun;
    protected string m_emoteState = "";
    protected CraftingStation m_currentStation;
    protected float m_timeSinceDeath = 999999f;
    protected bool m_firstSpawn = true;

    protected override void Awake()
    {
        base.Awake();
        if (!s_players.Contains(this)) s_players.Add(this);
        m_faction = Faction.Players;
        m_skills = GetComponent<Skills>();
        if (m_skills == null) m_skills = gameObject.AddComponent<Skills>();
        m_skills.m_player = this;
        m_customData = new Dictionary<string, string>(m_customData);   // each player its own
        SetupAwake();
        m_name = string.IsNullOrEmpty(m_name) ? "Human" : m_name;
        m_placeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
        m_placeWaterRayMask = m_placeRayMask | LayerMask.GetMask("Water");
        m_removeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
    }
    private void SetupAwake()
    {
        m_maxStamina = m_baseStamina;
        m_stamina = m_maxStamina;
        SetMaxHealth(m_baseHP);
    }
    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    // The engine's frame: input, stamina and eitr regen, food, placement, teleport.
    protected virtual void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float dt = Time.deltaTime;
        bool takeInput = TakeInput();
        UpdateTeleport(dt);
        if (IsDead()) { m_timeSinceDeath += dt; return; }
        UpdateBaseValue(dt);
        UpdateFood(dt, false);
        UpdateStats(dt);
        UpdateEnvStatusEffects(dt);
        UpdateStations(dt);
        UpdatePlacement(takeInput, dt);
        UpdateHover();
        UpdateCrouch(dt);
        AutoPickup(dt);
        if (takeInput) PlayerInput();
    }
    // The buttons the game handles in the Player itself: use (a press interacts; while Use is held, again as held
    // every 0.2 s), the hotbar, placing and removing pieces.
    private void PlayerInput()
    {
        if (ZInput.GetButtonDown("Use") && m_hovering != null) { Interact(m_hovering, false, ZInput.GetButton("AltPlace")); m_lastHoverInteractTime = Time.time; }
        else if (ZInput.GetButton("Use") && m_hovering != null && Time.time - m_lastHoverInteractTime >= 0.2f) { Interact(m_hovering, true, ZInput.GetButton("AltPlace")); m_lastHoverInteractTime = Time.time; }
        for (int i = 0; i < 8; i++) if (ZInput.GetKeyDown(KeyCode.Alpha1 + i)) UseHotbarItem(i + 1);
        if (InPlaceMode())
        {
            if (ZInput.GetButtonDown("BuildMenu") && Hud.instance != null) Hud.instance.TogglePieceSelection();
            else if (Hud.IsPieceSelectionVisible()) return;   // its clicks choose a piece
            if (ZInput.GetButtonDown("Attack")) PlaceSelectedPiece();
            if (ZInput.GetButtonDown("Remove")) RemovePiece();
        }
    }
    public void UseHotbarItem(int index)
    {
        var item = m_inventory.GetItemAt(index - 1, 0);
        if (item != null) UseItem(null, item, false);
    }
    private void AutoPickup(float dt)
    {
        if (IsTeleporting() || m_autoPickupRange <= 0f) return;
        foreach (var drop in ItemDrop.s_instances.ToArray())
        {
            if (drop == null || !drop.m_autoPickup || !drop.CanPickup(true) || Vector3.Distance(drop.transform.position, GetCenterPoint()) > m_autoPickupRange) continue;
            if (!m_inventory.CanAddItem(drop.m_itemData)) continue;
            if (Pickup(drop.gameObject, true, true)) m_autopickupEffects.Create(drop.transform.position, Quaternion.identity);
        }
    }
    protected virtual void LateUpdate()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        UpdateEyeRotation();
    }
    public bool TakeInput() => !IsDead() && !m_teleporting && !m_sleeping && !InventoryGui.IsVisible();
    private void UpdateEyeRotation() { m_lookDir = Quaternion.Euler(m_lookPitch, transform.rotation.eulerAngles.y, 0f) * Vector3.forward; }
    // The nearest thing that can be hovered in front of the eyes, within reach.
    private void UpdateHover()
    {
        // This stub scans every MonoBehaviour in the scene that is Hoverable or Interactable. It
        // keeps the nearest one within m_maxInteractDistance inside a 45 degree cone around
        // m_lookDir, with anything nearer than 0.5 passing whatever its angle, and it checks no
        // line of sight. The game casts a ray from the camera instead.
        GameObject best = null; float bestD = float.MaxValue;
        Vector3 eye = GetEyePoint();
        foreach (var mb in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>())
        {
            if (!(mb is Hoverable) && !(mb is Interactable)) continue;
            if (mb.gameObject == gameObject || mb.transform.IsChildOf(transform)) continue;
            if (m_placementGhost != null && mb.transform.IsChildOf(m_placementGhost.transform)) continue;
            Vector3 to = mb.transform.position - eye;
            float d = to.magnitude;
            if (d > m_maxInteractDistance || d >= bestD) continue;
            if (d > 0.5f && Vector3.Angle(m_lookDir, to) > 45f) continue;
            best = mb.gameObject; bestD = d;
        }
        SetHovering(best);
        if (InPlaceMode() && m_hoveringPiece != null) { var wear = m_hoveringPiece.GetComponent<WearNTear>(); if (wear != null) wear.GetHighlightRenderers(); }
    }
    private void UpdateCrouch(float dt) { }
    private void UpdateBaseValue(float dt)
    {
        m_baseValueUpdateTimer += dt;
        if (m_baseValueUpdateTimer < 2f) return;
        m_baseValueUpdateTimer = 0f;
        m_baseValue = EffectArea.GetBaseValue(transform.position, 20f);
    }
    protected int m_comfortLevel;
    protected float m_coverPercentage;
    protected bool m_underRoof = true;
    protected float m_nearFireTimer;
    protected float m_drownDamageTimer;
    protected float m_placePressedTime = -1000f;
    protected int m_placeWaterRayMask;
    protected Vector3 m_teleportFromPos;
    protected Quaternion m_teleportFromRot;
    public float GetStealthFactor() => IsCrouching() ? 0.5f : 1f;
    private void OnSwimming(Vector3 targetVel, float dt)
    {
        m_drownDamageTimer += dt;
        // Drains the fixed m_swimStaminaDrainMinSkill per second whatever the Swim skill; the game
        // scales the drain between that value and a max-skill value by the skill level.
        if (m_stamina > 0f) UseStamina(m_swimStaminaDrainMinSkill * dt);
        if (m_stamina <= 0f && m_drownDamageTimer > 1f)
        {
            m_drownDamageTimer = 0f;
            var hit = new HitData(); hit.m_damage.m_damage = Mathf.Ceil(GetMaxHealth() / 20f); hit.m_point = GetCenterPoint(); hit.m_dir = Vector3.down; hit.m_hitType = HitData.HitType.Drowning;
            Damage(hit);
        }
    }
    private void UpdateAvailablePiecesList()
    {
        if (m_buildPieces != null) m_buildPieces.UpdateAvailable(m_knownRecipes, this, false, m_noPlacementCost);
    }
    private void UpdateEnvStatusEffects(float dt)
    {
        m_nearFireTimer += dt;
        bool fire = EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.Heat, 1f) != null;
        if (fire) m_nearFireTimer = 0f;
        // Nothing in this class sets m_coverPercentage, so it stays 0 and shelter is never
        // granted; Resting then comes only from the fire timer. The game measures the cover around
        // the player.
        bool shelter = m_underRoof && m_coverPercentage >= 0.8f;
        if (shelter) m_seman.AddStatusEffect(SEMan.s_statusEffectShelter); else m_seman.RemoveStatusEffect(SEMan.s_statusEffectShelter, true);
        if (m_nearFireTimer < 0.25f) m_seman.AddStatusEffect(SEMan.s_statusEffectCampFire); else m_seman.RemoveStatusEffect(SEMan.s_statusEffectCampFire, true);
        m_comfortLevel = SE_Rested.CalculateComfortLevel(this);
        if (m_comfortLevel > 1 && (shelter || m_nearFireTimer < 0.25f)) m_seman.AddStatusEffect(SEMan.s_statusEffectResting); else m_seman.RemoveStatusEffect(SEMan.s_statusEffectResting, true);
        if (IsSwimming()) OnSwimming(m_moveDir, dt); else m_drownDamageTimer = 0f;
    }
    private void UpdateStations(float dt)
    {
        if (m_currentStation != null && (!InventoryGui.IsVisible() || Vector3.Distance(m_currentStation.transform.position, transform.position) > m_currentStation.m_useDistance + 2f)) m_currentStation = null;
    }
    private void UpdateStats(float dt)
    {
        if (InIntro() || IsTeleporting()) return;
        if (IsRunning() && IsOnGround() && !m_godMode)
        {
            float drain = m_runStaminaDrain * dt, use = drain;
            m_seman.ModifyRunStaminaDrain(drain, ref use, m_moveDir);
            UseStamina(use);
            if (!HaveStamina()) SetRun(false);
        }
        else if (IsCrouching() && m_moveDir.magnitude > 0.1f && !m_godMode)
        {
            float drain = m_sneakStaminaDrain * dt, use = drain;
            m_seman.ModifySneakStaminaUsage(drain, ref use);
            UseStamina(use);
        }
        m_staminaRegenTimer -= dt;
        if (m_stamina < m_maxStamina && m_staminaRegenTimer <= 0f)
        {
            float mult = 1f;
            m_seman.ModifyStaminaRegen(ref mult);
            m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * mult * dt);
        }
        m_eitrRegenTimer -= dt;
        if (m_eitr < m_maxEitr && m_eitrRegenTimer <= 0f)
        {
            float mult = 1f;
            m_seman.ModifyEitrRegen(ref mult);
            AddEitr(m_eitrRegen * mult * dt);
        }
    }
    /// <summary>
    /// Always false in this stub, so UpdateStats never pauses; the game reports true while the
    /// arrival intro is playing.
    /// </summary>
    public bool InIntro() => false;
    // What the player carries teaches recipes, as in the game.
    protected override void OnInventoryChanged()
    {
        foreach (var item in m_inventory.GetAllItems()) AddKnownItem(item);
        UpdateKnownRecipesList();
        if (InPlaceMode()) UpdateAvailablePiecesList();
    }
    public float m_jumpStaminaUsage = 10f;
    protected override float GetJumpStaminaUsage() => m_jumpStaminaUsage;
    public override float GetJogSpeedFactor() => base.GetJogSpeedFactor();
    public override float GetRunSpeedFactor() => base.GetRunSpeedFactor();
    public override float GetBodyArmor() => base.GetBodyArmor();
    public float m_slipperyControl = 0.1f;
    public float m_slipperyControlRun = 0.1f;
    protected float m_noise;
    protected bool m_pvp;
    protected int m_baseValue;
    protected readonly Dictionary<string, string> m_uniqueKeyValues = new Dictionary<string, string>();
    public ItemDrop.ItemData RightItem => m_rightItem;
    public ItemDrop.ItemData LeftItem => m_leftItem;
    public override bool InCutscene() => false;
    public bool IsPVPEnabled() => m_pvp;
    public void AddNoise(float v) { float noise = v; m_seman.ModifyNoise(v, ref noise); m_noise = Mathf.Max(m_noise, noise); }
    public int GetBaseValue() => m_baseValue;
    public void AddUniqueKeyValue(string key, string value) { m_uniqueKeyValues[key] = value; }
    public Heightmap.Biome GetCurrentBiome() => Heightmap.FindBiome(transform.position);
    public Ship GetControlledShip() { var dc = GetDoodadController(); return dc != null ? dc.GetControlledComponent() as Ship : null; }
    public IDoodadController m_doodadController;
    public IDoodadController GetDoodadController() => m_doodadController;
    public void SetDoodadControlls(IDoodadController dc) { m_doodadController = dc; }
    public bool IsAttachedToShip() => m_attached && m_attachedToShip;
    protected bool m_attachedToShip;
    public bool IsRiding() => m_doodadController is Sadle;
    public bool IsTargeted() { foreach (var ai in BaseAI.GetAllInstances()) if (ai != null && ai.GetTargetCreature() == this) return true; return false; }
    public bool InDebugFlyMode() => m_debugFly;
    public Quaternion GetLookYaw() => Quaternion.Euler(0f, transform.rotation.eulerAngles.y, 0f);
    public void UseHealth(float hp)
    {
        if (hp <= 0f || InGodMode()) return;
        float health = GetHealth() - hp;
        SetHealth(health < 1f && health > 0f ? health : Mathf.Max(health, 0f));
    }
    public override void AddStamina(float v) { m_stamina = Mathf.Clamp(m_stamina + v, 0f, m_maxStamina); }

    // Controls, as the game's PlayerController passes them each frame.
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        if (m_doodadController != null && m_doodadController.IsValid())
        {
            m_doodadController.ApplyControlls(movedir, m_lookDir, run, autoRun, blockHold);
            if (jump) AttachStop();
            return;
        }
        if (IsAttached() && (movedir.magnitude > 0.1f || jump)) AttachStop();
        if (m_emoteState != "" && movedir.magnitude > 0.1f) StopEmote();
        if (autoRun) m_autoRun = !m_autoRun;
        SetMoveDir(m_autoRun && movedir.magnitude < 0.1f ? transform.forward : movedir);
        SetRun(run);
        m_crouch = crouch;
        if (jump) Jump();
        if (!InPlaceMode())
        {
            if (attack || attackHold) StartAttack(null, false);
            else if (secondaryAttack || secondaryAttackHold) StartAttack(null, true);
            SetBlocking(blockHold);
        }
    }
    public void SetMouseLook(Vector2 mouseLook)
    {
        transform.rotation = Quaternion.Euler(0f, transform.rotation.eulerAngles.y + mouseLook.x, 0f);
        m_lookPitch = Mathf.Clamp(m_lookPitch - mouseLook.y, -89f, 89f);
        UpdateEyeRotation();
    }
    public override bool IsCrouching() => m_crouch;
    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        m_attached = true;
        m_attachedToShip = onShip;
        m_attachPoint = attachPoint;
        if (attachPoint != null) { transform.position = attachPoint.position; transform.rotation = attachPoint.rotation; }
        if (hideWeapons) HideHandItems();
    }
    private Transform m_attachPoint;
    // An attached player stays at the attach point as it moves (a helm on a sailing ship).
    protected override void UpdateMotion(float dt)
    {
        if (m_attached && m_attachPoint != null) { transform.position = m_attachPoint.position; if (m_body != null) m_body.linearVelocity = Vector3.zero; return; }
        base.UpdateMotion(dt);
    }
    public void AttachStop() { if (!m_attached) return; m_attached = false; m_attachPoint = null; m_attachedToShip = false; if (m_doodadController != null) { m_doodadController.OnUseStop(this); m_doodadController = null; } }
    public void StartEmote(string emote, bool oneshot = true) { m_emoteState = emote; }
    public void StopEmote() { m_emoteState = ""; }
    public override bool IsSitting() => m_emoteState == "sit";

    // Identity.
    public override bool IsPlayer() => true;
    public long GetPlayerID() => m_playerID != 0L ? m_playerID : (m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong("playerID", 0L) : 0L);
    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID; m_playerName = name;
        if (m_nview != null && m_nview.IsValid()) { m_nview.GetZDO().Set("playerID", playerID); m_nview.GetZDO().Set("playerName", name); }
    }
    public string GetPlayerName() => m_playerName;
    public void SetLocalPlayer() { if (m_localPlayer == this) return; m_localPlayer = this; }
    public override string GetHoverName() => m_playerName;
    public override string GetHoverText() => "";
    public static List<Player> GetAllPlayers() { s_players.RemoveAll(p => p == null); return s_players; }
    public static Player GetPlayer(long playerID) { foreach (var p in GetAllPlayers()) if (p.GetPlayerID() == playerID) return p; return null; }
    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player best = null; float bestD = float.MaxValue;
        foreach (var p in GetAllPlayers()) { float d = Vector3.Distance(p.transform.position, point); if (d < bestD && d < maxRange) { bestD = d; best = p; } }
        return best;
    }
    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players)
    {
        foreach (var p in GetAllPlayers()) if (Vector3.Distance(p.transform.position, point) < range) players.Add(p);
    }

    // Messages go to the HUD's message line.
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool showInChat = false)
    {
        if (m_nview == null || !m_nview.IsValid() || string.IsNullOrEmpty(msg)) return;
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    // Stamina and eitr.
    public override bool UseStamina(float v)
    {
        if (v == 0f || m_godMode) return true;
        m_stamina -= v;
        if (m_stamina < 0f) m_stamina = 0f;
        m_staminaRegenTimer = m_staminaRegenDelay;
        return true;
    }
    public override bool HaveStamina(float amount = 0f) => m_godMode || m_stamina > amount;
    public override float GetStamina() => m_stamina;
    public override float GetMaxStamina() => m_maxStamina;
    public void SetMaxStamina(float stamina, bool flashBar) { m_maxStamina = stamina; m_stamina = Mathf.Clamp(m_stamina, 0f, m_maxStamina); }
    public override void UseEitr(float v)
    {
        if (v == 0f) return;
        m_eitr -= v;
        if (m_eitr < 0f) m_eitr = 0f;
        m_eitrRegenTimer = m_eitrRegenDelay;
    }
    public override bool HaveEitr(float amount = 0f) => m_eitr > amount;
    public override float GetEitr() => m_eitr;
    public override float GetMaxEitr() => m_maxEitr;
    public void AddEitr(float v) { m_eitr = Mathf.Clamp(m_eitr + v, 0f, m_maxEitr); }
    public void SetMaxEitr(float eitr, bool flashBar) { m_maxEitr = eitr; m_eitr = Mathf.Clamp(m_eitr, 0f, m_maxEitr); }
    public override bool InGodMode() => m_godMode;
    public override bool InGhostMode() => m_ghostMode;
    public void SetGodMode(bool godMode) { m_godMode = godMode; }
    public void SetGhostMode(bool ghostmode) { m_ghostMode = ghostmode; }
    public bool NoCostCheat() => m_noPlacementCost;

    // Food sets max health, stamina and eitr.
    public List<Food> GetFoods() => m_foods;
    public bool CanEat(ItemDrop.ItemData item, bool showMessages)
    {
        foreach (var f in m_foods) if (f.m_item.m_shared.m_name == item.m_shared.m_name) { if (f.CanEatAgain()) return true; if (showMessages) Message(MessageHud.MessageType.Center, "$msg_nomore " + item.m_shared.m_name); return false; }
        foreach (var f in m_foods) if (f.CanEatAgain()) return true;
        if (m_foods.Count >= 3) { if (showMessages) Message(MessageHud.MessageType.Center, "$msg_isfull"); return false; }
        return true;
    }
    public bool EatFood(ItemDrop.ItemData item)
    {
        if (!CanEat(item, false)) return false;
        foreach (var f in m_foods)
            if (f.m_item.m_shared.m_name == item.m_shared.m_name && f.CanEatAgain())
            {
                f.m_time = item.m_shared.m_foodBurnTime; f.m_health = item.m_shared.m_food; f.m_stamina = item.m_shared.m_foodStamina; f.m_eitr = item.m_shared.m_foodEitr;
                UpdateFood(0f, true); return true;
            }
        if (m_foods.Count >= 3) { Food worst = null; foreach (var f in m_foods) if (f.CanEatAgain() && (worst == null || f.m_time < worst.m_time)) worst = f; if (worst == null) return false; m_foods.Remove(worst); }
        m_foods.Add(new Food { m_name = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name, m_item = item, m_time = item.m_shared.m_foodBurnTime, m_health = item.m_shared.m_food, m_stamina = item.m_shared.m_foodStamina, m_eitr = item.m_shared.m_foodEitr });
        UpdateFood(0f, true);
        return true;
    }
    private void UpdateFood(float dt, bool forceUpdate)
    {
        foreach (var f in m_foods.ToArray()) { f.m_time -= dt; if (f.m_time <= 0f) m_foods.Remove(f); }
        GetTotalFoodValue(out float hp, out float stamina, out float eitr);
        SetMaxHealth(hp, true);
        SetMaxStamina(stamina, true);
        SetMaxEitr(eitr, true);
    }
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = GetBaseFoodHP(); stamina = m_baseStamina; eitr = 0f;
        foreach (var f in m_foods) { hp += f.m_health; stamina += f.m_stamina; eitr += f.m_eitr; }
    }
    public float GetBaseFoodHP() => m_baseHP;
    public void SetMaxHealth(float health, bool flashBar) { SetMaxHealth(health); }
    public override bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (item == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) return false;
        bool food = item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f;
        if (food && !CanEat(item, true)) return false;
        if (item.m_shared.m_consumeStatusEffect != null) m_seman.AddStatusEffect(item.m_shared.m_consumeStatusEffect, true);
        if (food) EatFood(item);
        inventory.RemoveOneItem(item);
        return true;
    }
    public float GetMaxCarryWeight()
    {
        float limit = m_maxCarryWeight;
        m_seman.ModifyMaxCarryWeight(m_maxCarryWeight, ref limit);
        return limit;
    }
    public override bool IsEncumbered() => m_inventory.GetTotalWeight() > GetMaxCarryWeight();

    // Skills.
    public override Skills GetSkills() => m_skills;
    public override float GetSkillFactor(Skills.SkillType skill) { float level = m_skills.GetSkillLevel(skill); m_seman.ModifySkillLevel(skill, ref level); return Mathf.Clamp01(level / 100f); }
    public float GetSkillLevel(Skills.SkillType skill) { float level = m_skills.GetSkillLevel(skill); m_seman.ModifySkillLevel(skill, ref level); return level; }
    public override void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        if (skill == Skills.SkillType.None) return;
        float mult = 1f;
        m_seman.ModifyRaiseSkill(skill, ref mult);
        m_skills.RaiseSkill(skill, value * mult);
    }
    internal void OnSkillLevelup(Skills.SkillType skill, float level)
    {
        m_skillLevelupEffects.Create(GetHeadPoint(), transform.rotation, m_head != null ? m_head : transform);
    }

    // Known recipes, pieces, items.
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    public void AddKnownRecipe(Recipe recipe)
    {
        if (recipe == null || recipe.m_item == null || m_knownRecipes.Contains(recipe.m_item.m_itemData.m_shared.m_name)) return;
        m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
        Message(MessageHud.MessageType.TopLeft, "$msg_newrecipe: " + recipe.m_item.m_itemData.m_shared.m_name, 0, recipe.m_item.m_itemData.GetIcon());
    }
    public void AddKnownPiece(Piece piece)
    {
        if (piece == null || m_knownRecipes.Contains(piece.m_name)) return;
        m_knownRecipes.Add(piece.m_name);
        Message(MessageHud.MessageType.TopLeft, "$msg_newpiece: " + piece.m_name, 0, piece.m_icon);
    }
    public void AddKnownItem(ItemDrop.ItemData item)
    {
        if (item == null || m_knownMaterial.Contains(item.m_shared.m_name)) return;
        m_knownMaterial.Add(item.m_shared.m_name);
        UpdateKnownRecipesList();
    }
    public bool IsMaterialKnown(string materialName) => m_knownMaterial.Contains(materialName);
    public void AddKnownText(string label, string text) { if (!string.IsNullOrEmpty(label)) m_knownTexts.Add(label + "\u0001" + text); }
    private void UpdateKnownRecipesList()
    {
        if (ObjectDB.instance == null) return;
        foreach (var recipe in ObjectDB.instance.m_recipes)
            if (recipe != null && recipe.m_enabled && recipe.m_item != null && !m_knownRecipes.Contains(recipe.m_item.m_itemData.m_shared.m_name) && HaveRequirements(recipe, true, 0))
                AddKnownRecipe(recipe);
        // the pieces of the tools the player carries, once their materials are known
        foreach (var item in m_inventory.GetAllItems())
        {
            var table = item.m_shared.m_buildPieces;
            if (table == null) continue;
            foreach (var go in table.m_pieces)
            {
                var piece = go != null ? go.GetComponent<Piece>() : null;
                if (piece == null || !piece.m_enabled || m_knownRecipes.Contains(piece.m_name)) continue;
                bool known = true;
                foreach (var r in piece.m_resources) if (r.m_resItem != null && !m_knownMaterial.Contains(r.m_resItem.m_itemData.m_shared.m_name)) known = false;
                if (known) AddKnownPiece(piece);
            }
        }
    }
    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        if (ObjectDB.instance == null) return;
        foreach (var recipe in ObjectDB.instance.m_recipes)
            if (recipe != null && recipe.m_enabled && recipe.m_item != null && (m_knownRecipes.Contains(recipe.m_item.m_itemData.m_shared.m_name) || m_noPlacementCost)
                && (recipe.m_craftingStation == null || (m_currentStation != null && m_currentStation.m_name == recipe.m_craftingStation.m_name)))
                available.Add(recipe);
    }
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        if (discover) { foreach (var r in recipe.m_resources) if (r.m_resItem != null && !m_knownMaterial.Contains(r.m_resItem.m_itemData.m_shared.m_name)) return false; return true; }
        if (m_noPlacementCost) return true;
        foreach (var r in recipe.m_resources)
        {
            if (r.m_resItem == null) continue;
            if (m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.GetAmount(qualityLevel) * amount) return false;
        }
        return true;
    }
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece == null) return false;
        if (mode == RequirementMode.IsKnown) return m_knownRecipes.Contains(piece.m_name) || m_noPlacementCost;
        if (m_noPlacementCost) return true;
        foreach (var r in piece.m_resources)
        {
            if (r.m_resItem == null) continue;
            int have = m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name);
            if (mode == RequirementMode.CanAlmostBuild ? have <= 0 && r.m_amount > 0 : have < r.m_amount) return false;
        }
        return true;
    }
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1) => HaveRequirements(piece, discover, qualityLevel, amount);
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (var r in requirements)
            if (r.m_resItem != null) { int n = r.GetAmount(qualityLevel) * multiplier; if (n > 0) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, n, itemQuality); }
    }
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public void SetCraftingStation(CraftingStation station) { m_currentStation = station; }

    // Build mode and placement.
    // A tool in the right hand that builds pieces puts the player in build mode.
    protected override void SetupEquipment()
    {
        base.SetupEquipment();
        var table = m_rightItem != null ? m_rightItem.m_shared.m_buildPieces : null;
        if (table == m_buildPieces) return;
        m_buildPieces = table;
        if (m_buildPieces != null) UpdateAvailablePiecesList();
        else if (m_placementGhost != null) { UnityEngine.Object.Destroy(m_placementGhost); m_placementGhost = null; }
    }
    public bool InPlaceMode() => m_buildPieces != null;
    public Piece GetSelectedPiece() => m_buildPieces != null ? m_buildPieces.GetSelectedPiece() : null;
    public static bool IsPlacementGhost(GameObject obj) { foreach (var p in GetAllPlayers()) if (p.m_placementGhost != null && obj == p.m_placementGhost) return true; return false; }
    public override GameObject GetHoverObject() => m_hovering;
    public Character GetHoverCreature() => m_hoveringCreature;
    private void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlaceMode()) { if (m_placementGhost != null) m_placementGhost.SetActive(false); return; }
        UpdatePlacementGhost(false);
    }
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        var piece = GetSelectedPiece();
        if (piece == null) { if (m_placementGhost != null) m_placementGhost.SetActive(false); return; }
        if (m_placementGhost == null || m_placementGhost.name != piece.gameObject.name) SetupPlacementGhost();
        if (m_placementGhost == null) return;
        m_placementGhost.SetActive(true);
        // PieceRayTest always succeeds in this stub, so m_placementStatus is always Valid and
        // TryPlacePiece never shows $msg_invalidplacement. None of the Piece placement flags
        // (m_groundOnly, m_noInWater, m_onlyInBiome and the rest) is checked, whereas the game
        // tests them and sets statuses such as NoBuildZone or MoreSpace.
        if (PieceRayTest(out Vector3 point, out Vector3 normal, out Piece _, out Heightmap _, out Collider _, false))
        {
            m_placementGhost.transform.position = point;
            m_placementGhost.transform.rotation = Quaternion.Euler(0f, 22.5f * m_placeRotation, 0f);
            m_placementStatus = PlacementStatus.Valid;
        }
        else m_placementStatus = PlacementStatus.Invalid;
    }
    private void SetupPlacementGhost()
    {
        if (m_placementGhost != null) { UnityEngine.Object.Destroy(m_placementGhost); m_placementGhost = null; }
        var piece = GetSelectedPiece();
        if (piece == null) return;
        ZNetView.m_forceDisableInit = true;   // a ghost is no object of the world: it gets no ZDO
        try { m_placementGhost = UnityEngine.Object.Instantiate(piece.gameObject); } finally { ZNetView.m_forceDisableInit = false; }
        m_placementGhost.name = piece.gameObject.name;
    }
    private bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water)
    {
        // No ray is cast in this stub. The point is min(m_maxPlaceDistance, 3) ahead of the eyes
        // along m_lookDir, dropped to the height of the feet, so the default of 5 gives 3. The
        // game casts a ray from the camera against m_placeRayMask and fails when it hits nothing
        // within range.
        point = GetEyePoint() + m_lookDir * Mathf.Min(m_maxPlaceDistance, 3f);
        point.y = transform.position.y;
        normal = Vector3.up; piece = null; heightmap = null; waterSurface = null;
        return true;
    }
    private bool TryPlacePiece(Piece piece)
    {
        if (piece == null || m_placementGhost == null) return false;
        if (m_placementStatus != PlacementStatus.Valid) { Message(MessageHud.MessageType.Center, "$msg_invalidplacement"); return false; }
        if (!HaveRequirements(piece, RequirementMode.CanBuild)) { Message(MessageHud.MessageType.Center, "$msg_missingrequirement"); return false; }
        if (piece.m_craftingStation != null && !m_noPlacementCost && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, m_placementGhost.transform.position) == null) { Message(MessageHud.MessageType.Center, "$msg_missingstation"); return false; }
        PlacePiece(piece, m_placementGhost.transform.position, m_placementGhost.transform.rotation, true, true);
        ConsumeResources(piece.m_resources, 0);
        return true;
    }
    private void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool replace)
    {
        var go = UnityEngine.Object.Instantiate(piece.gameObject, pos, rot);
        var placed = go.GetComponent<Piece>();
        if (placed != null) placed.SetCreator(GetPlayerID());
        var wear = go.GetComponent<WearNTear>();
        if (wear != null) wear.OnPlaced();
        piece.m_placeEffect.Create(pos, rot, go.transform);
    }
    public bool PlaceSelectedPiece() { m_placePressedTime = Time.time; return TryPlacePiece(GetSelectedPiece()); }
    private bool RemovePiece()
    {
        if (m_hoveringPiece == null || !CheckCanRemovePiece(m_hoveringPiece)) return false;
        var piece = m_hoveringPiece;
        if (!piece.CanBeRemoved()) return false;
        piece.DropResources();
        var wear = piece.GetComponent<WearNTear>();
        if (wear != null) wear.Remove(); else UnityEngine.Object.Destroy(piece.gameObject);
        m_removeEffects.Create(piece.transform.position, Quaternion.identity);
        return true;
    }
    private bool CheckCanRemovePiece(Piece piece) => m_noPlacementCost || piece.m_craftingStation == null || CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) != null;

    // Interaction.
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null || InAttack() || InDodge()) return false;
        var interactable = go.GetComponentInParent<Interactable>();
        if (interactable == null) return false;
        return interactable.Interact(this, hold, alt);
    }
    public void SetHovering(GameObject go) { m_hovering = go; m_hoveringCreature = go != null ? go.GetComponentInParent<Character>() : null; m_hoveringPiece = go != null ? go.GetComponentInParent<Piece>() : null; }

    // Teleporting, sleeping, death and spawn.
    public override bool IsTeleporting() => m_teleporting;
    public bool IsTeleportable(bool checkOnly = false)
    {
        if (m_noPlacementCost) return true;
        foreach (var item in m_inventory.GetAllItems()) if (!item.m_shared.m_teleportable) return false;
        return true;
    }
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting()) return false;
        m_teleportFromPos = transform.position; m_teleportFromRot = transform.rotation;
        m_teleporting = true; m_distantTeleport = distantTeleport;
        m_teleportTargetPos = pos; m_teleportTargetRot = rot; m_teleportTimer = 0f;
        return true;
    }
    private void UpdateTeleport(float dt)
    {
        if (!m_teleporting) return;
        m_teleportTimer += dt;
        // A distant teleport lands after a fixed 2 s in this stub and a near one on the next
        // frame; the game waits until the target area has loaded.
        if (m_teleportTimer > (m_distantTeleport ? 2f : 0f))
        {
            transform.position = m_teleportTargetPos; transform.rotation = m_teleportTargetRot;
            m_currentVel = Vector3.zero; m_maxAirAltitude = m_teleportTargetPos.y;
            m_teleporting = false;
            ResetCloth();
        }
    }
    /// <summary>
    /// Empty in this stub; the game resets the cloth simulation on the player's clothing here so it
    /// doesn't stretch across the jump.
    /// </summary>
    public void ResetCloth() { }
    public bool IsSleeping() => m_sleeping;
    public void SetSleeping(bool sleep) { m_sleeping = sleep; }
    public bool InBed() => m_sleeping;
    public bool InShelter() => m_seman.HaveStatusEffect(SEMan.s_statusEffectShelter);
    public override void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        m_timeSinceDeath = 0f;
        // With the trailing "|| true", every death here counts as hard and lowers skills. In the
        // game, a death within m_hardDeathCooldown of the previous one spares the skills.
        bool hardDeath = m_timeSinceDeath > m_hardDeathCooldown || true;
        if (hardDeath) m_skills.OnDeath();
        m_seman.RemoveAllStatusEffects();
        CreateTombStone();
        m_foods.Clear();
        m_onDeath?.Invoke();
        Message(MessageHud.MessageType.TopLeft, "$msg_youdied");
        if (this != m_localPlayer || Game.instance == null) return;
        // the game keeps what the player knows in the profile, comes back after a while and removes the body
        var profile = Game.instance.GetPlayerProfile();
        profile.SetDeathPoint(transform.position);
        var pkg = new ZPackage(); Save(pkg); profile.m_playerData = pkg.GetArray();
        Game.instance.RequestRespawn(10f, true);
        if (m_nview != null && m_nview.IsValid()) m_nview.Destroy(); else UnityEngine.Object.Destroy(gameObject);
    }
    private void CreateTombStone()
    {
        if (m_inventory.NrOfItems() == 0) return;
        UnequipAllItems();
        GameObject go = m_tombstone != null ? UnityEngine.Object.Instantiate(m_tombstone, GetCenterPoint(), transform.rotation) : new GameObject("Player_tombstone");
        if (m_tombstone == null) go.transform.position = GetCenterPoint();
        var container = go.GetComponent<Container>() ?? go.AddComponent<Container>();
        container.GetInventory().MoveInventoryToGrave(m_inventory);
        var tomb = go.GetComponent<TombStone>() ?? go.AddComponent<TombStone>();
        tomb.Setup(m_playerName, GetPlayerID());
    }
    public void OnSpawned(bool spawnValkyrie)
    {
        m_firstSpawn = false;
        m_dead = false;
        m_timeSinceDeath = 999999f;
        SetHealth(GetMaxHealth());
        m_stamina = m_maxStamina;
        m_eitr = m_maxEitr;
        m_spawnEffects.Create(transform.position, Quaternion.identity);
    }

    // Saving into the player profile.
    public void Save(ZPackage pkg)
    {
        // The layout written here belongs to this stub and pairs only with Load below. The game's
        // player data holds more fields, such as known stations, trophies and biomes, so the two
        // formats can't be read in place of each other.
        pkg.Write(29);
        pkg.Write(GetMaxHealth()); pkg.Write(GetHealth()); pkg.Write(m_maxStamina); pkg.Write(m_firstSpawn); pkg.Write(m_timeSinceDeath);
        m_inventory.Save(pkg);
        pkg.Write(m_knownRecipes.Count); foreach (var r in m_knownRecipes) pkg.Write(r);
        pkg.Write(m_knownMaterial.Count); foreach (var r in m_knownMaterial) pkg.Write(r);
        pkg.Write(m_foods.Count);
        foreach (var f in m_foods) { pkg.Write(f.m_name); pkg.Write(f.m_time); }
        m_skills.Save(pkg);
        pkg.Write(m_customData.Count);
        foreach (var kv in m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_stamina); pkg.Write(m_maxEitr); pkg.Write(m_eitr);
    }
    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        float maxHealth = pkg.ReadSingle(); float health = pkg.ReadSingle(); m_maxStamina = pkg.ReadSingle(); m_firstSpawn = pkg.ReadBool(); m_timeSinceDeath = pkg.ReadSingle();
        m_inventory.Load(pkg);
        m_knownRecipes.Clear(); int n = pkg.ReadInt(); for (int i = 0; i < n; i++) m_knownRecipes.Add(pkg.ReadString());
        m_knownMaterial.Clear(); n = pkg.ReadInt(); for (int i = 0; i < n; i++) m_knownMaterial.Add(pkg.ReadString());
        m_foods.Clear(); n = pkg.ReadInt();
        for (int i = 0; i < n; i++)
        {
            string name = pkg.ReadString(); float time = pkg.ReadSingle();
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop != null) m_foods.Add(new Food { m_name = name, m_item = drop.m_itemData, m_time = time, m_health = drop.m_itemData.m_shared.m_food, m_stamina = drop.m_itemData.m_shared.m_foodStamina, m_eitr = drop.m_itemData.m_shared.m_foodEitr });
        }
        m_skills.Load(pkg);
        m_customData.Clear(); n = pkg.ReadInt(); for (int i = 0; i < n; i++) { string k = pkg.ReadString(); m_customData[k] = pkg.ReadString(); }
        m_stamina = pkg.ReadSingle(); m_maxEitr = pkg.ReadSingle(); m_eitr = pkg.ReadSingle();
        SetMaxHealth(maxHealth); SetHealth(health > 0f ? health : maxHealth);   // a body saved dead comes back whole
        foreach (var item in m_inventory.GetAllItems().ToArray()) if (item.m_equipped) { item.m_equipped = false; EquipItem(item, false); }
    }
    public void SetInventorySize(int rows) { m_inventory.SetHeight(rows); }
}

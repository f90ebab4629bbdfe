// The game's stand-in: the smaller HUD parts. EnemyHud (a bar and name over each character near the
// player, m_huds), DamageText (the floating numbers and words, kept in m_texts and written to the log),
// HotkeyBar (the player's hotbar slots 1-8), KeyHints (the key help), SkillsDialog (the skills window).
// Each frame (Update) they refresh from the local player; they draw nothing.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;

    public class HudData
    {
        public Character m_character;
        public GameObject m_gui;
        public TextMeshProUGUI m_name;
        public float m_hoverTimer = 99999f;
    }

    public float m_maxShowDistance = 10f;
    public float m_hoverShowDuration = 60f;
    private readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// Unlike the game, which places each HUD over its character and shows a health bar, this stub
    /// keeps only a name text per character and never moves or draws it.
    /// </summary>
    public void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player != null) ShowHud(player.GetHoverCreature());
        UpdateHuds(player, Time.deltaTime);
    }

    // A character the player looks at gets a HUD (the game calls this from the player's hover).
    public void ShowHud(Character c)
    {
        if (c == null) return;
        if (!m_huds.TryGetValue(c, out var hud))
        {
            hud = new HudData { m_character = c, m_gui = UiParts.Child(this, "EnemyHud") };
            hud.m_name = UiParts.Part<TextMeshProUGUI>(hud.m_gui, "Name");
            hud.m_name.text = c.m_name;
            m_huds[c] = hud;
        }
        hud.m_hoverTimer = 0f;
    }

    // Characters near the player keep their HUD; a HUD goes when its character dies or is gone, or some
    // time after the player last looked at it while it is out of range.
    private void UpdateHuds(Player player, float dt)
    {
        if (player != null)
            foreach (var c in Character.GetAllCharacters())
                if (c != null && c != player && !c.IsDead() && Vector3.Distance(c.transform.position, player.transform.position) < m_maxShowDistance) ShowHud(c);
        var gone = new List<Character>();
        foreach (var kv in m_huds)
        {
            HudData hud = kv.Value;
            hud.m_hoverTimer += dt;
            if (kv.Key == null || kv.Key.IsDead() || hud.m_hoverTimer > m_hoverShowDuration) gone.Add(kv.Key);
            else hud.m_name.text = kv.Key.m_name;
        }
        foreach (var c in gone)
        {
            Destroy(m_huds[c].m_gui);
            m_huds.Remove(c);
        }
    }
}

public class DamageText : MonoBehaviour
{
    public static DamageText instance;

    public enum TextType { Normal, Resistant, Weak, Immune, Heal, Blocked = 6, Bonus = 7 }

    public class WorldTextInstance
    {
        public TextType m_type;
        public Vector3 m_worldPos;
        public string m_text;
        public bool m_huge;
        public float m_timer;
    }

    public float m_textDuration = 1.5f;
    public readonly List<WorldTextInstance> m_texts = new List<WorldTextInstance>();

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void LateUpdate()
    {
        for (int i = m_texts.Count - 1; i >= 0; i--)
        {
            m_texts[i].m_timer += Time.deltaTime;
            if (m_texts[i].m_timer > m_textDuration) m_texts.RemoveAt(i);
        }
    }

    public void ShowText(TextType type, Vector3 pos, float dmg, bool huge = false)
    {
        ShowText(type, pos, type == TextType.Immune ? "$menu_immune" : Mathf.CeilToInt(dmg).ToString(), huge);
    }

    /// <summary>
    /// Unlike the game's DamageText, which shows the text floating at the world position, this stub
    /// only keeps an entry in m_texts until m_textDuration has passed and writes a line to the log.
    /// </summary>
    public void ShowText(TextType type, Vector3 pos, string text, bool huge = false)
    {
        m_texts.Add(new WorldTextInstance { m_type = type, m_worldPos = pos, m_text = text, m_huge = huge });
        Debug.Log("[DamageText] " + type + " " + text + " at " + pos);
    }
}

public class HotkeyBar : MonoBehaviour
{
    public class ElementData
    {
        public GameObject m_go;
        public Image m_icon;
        public TMP_Text m_amount;
        public bool m_used;
    }

    private readonly List<ElementData> m_elements = new List<ElementData>();
    private readonly List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();
    public int m_slots = 8;

    public void Awake()
    {
        for (int i = 0; i < m_slots; i++)
        {
            var go = UiParts.Child(this, "ElementData" + i);
            m_elements.Add(new ElementData { m_go = go, m_icon = UiParts.Part<Image>(go, "icon"), m_amount = UiParts.Part<TextMeshProUGUI>(go, "amount") });
        }
    }

    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (player != null) UpdateIcons(player);
    }

    // The first row of the player's inventory is the hotbar: slot x shows the item at (x, 0).
    private void UpdateIcons(Player player)
    {
        m_items.Clear();
        Inventory inv = player.GetInventory();
        if (inv != null)
            foreach (var item in inv.GetAllItems())
                if (item.m_gridPos.y == 0 && item.m_gridPos.x < m_slots) m_items.Add(item);
        foreach (var e in m_elements) e.m_used = false;
        foreach (var item in m_items)
        {
            ElementData e = m_elements[item.m_gridPos.x];
            e.m_used = true;
            e.m_icon.sprite = item.GetIcon();
            e.m_amount.text = item.m_shared.m_maxStackSize > 1 ? item.m_stack.ToString() : "";
        }
        foreach (var e in m_elements)
            if (!e.m_used) { e.m_icon.sprite = null; e.m_amount.text = ""; }
    }
}

public class KeyHints : MonoBehaviour
{
    public static KeyHints instance;

    public GameObject m_buildHints;
    public GameObject m_combatHints;
    public GameObject m_inventoryHints;
    public GameObject m_inventoryWithContainerHints;
    public GameObject m_fishingHints;
    public GameObject m_barberHints;
    public GameObject m_radialHints;
    public GameObject m_primaryAttackGP;
    public GameObject m_primaryAttackKB;
    public GameObject m_secondaryAttackGP;
    public GameObject m_secondaryAttackKB;
    public GameObject m_bowDrawGP;
    public GameObject m_bowDrawKB;
    public GameObject[] m_buildMenuHintsKB;
    public GameObject[] m_buildMenuHintsGP;
    public GameObject[] m_equipButtons;
    private bool m_keyHintsEnabled = true;

    public void Awake()
    {
        instance = this;
        m_buildHints = UiParts.Child(this, "KeyHintsBuild");
        m_combatHints = UiParts.Child(this, "KeyHintsCombat");
        m_inventoryHints = UiParts.Child(this, "KeyHintsInventory");
        m_inventoryWithContainerHints = UiParts.Child(this, "KeyHintsInventoryContainer");
        m_fishingHints = UiParts.Child(this, "KeyHintsFishing");
        m_barberHints = UiParts.Child(this, "KeyHintsBarber");
        m_radialHints = UiParts.Child(this, "KeyHintsRadial");
        m_primaryAttackGP = UiParts.Child(m_combatHints, "PrimaryAttackGP");
        m_primaryAttackKB = UiParts.Child(m_combatHints, "PrimaryAttackKB");
        m_secondaryAttackGP = UiParts.Child(m_combatHints, "SecondaryAttackGP");
        m_secondaryAttackKB = UiParts.Child(m_combatHints, "SecondaryAttackKB");
        m_bowDrawGP = UiParts.Child(m_combatHints, "BowDrawGP");
        m_bowDrawKB = UiParts.Child(m_combatHints, "BowDrawKB");
        m_buildMenuHintsKB = new[] { UiParts.Child(m_buildHints, "BuildMenuKB") };
        m_buildMenuHintsGP = new[] { UiParts.Child(m_buildHints, "BuildMenuGP") };
        m_equipButtons = new[] { UiParts.Child(m_inventoryHints, "EquipKB"), UiParts.Child(m_inventoryHints, "EquipGP") };
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void Update() => UpdateHints();

    private void UpdateHints()
    {
        Player player = Player.m_localPlayer;
        bool show = m_keyHintsEnabled && player != null && !Minimap.IsOpen();
        bool inv = show && InventoryGui.IsVisible();
        bool container = inv && InventoryGui.instance.IsContainerOpen();
        m_inventoryHints.SetActive(inv && !container);
        m_inventoryWithContainerHints.SetActive(container);
        m_combatHints.SetActive(show && !inv && !Hud.IsPieceSelectionVisible());
        m_buildHints.SetActive(show && !inv && Hud.IsPieceSelectionVisible());
    }
}

public class SkillsDialog : MonoBehaviour
{
    public Player m_player;
    private readonly List<GameObject> m_elements = new List<GameObject>();

    // One row a skill, in the order of the player's skill list: its name and level.
    public void Setup(Player player)
    {
        m_player = player;
        gameObject.SetActive(true);
        foreach (GameObject go in m_elements) UnityEngine.Object.Destroy(go);
        m_elements.Clear();
        foreach (Skills.Skill skill in player.GetSkills().GetSkillList())
        {
            var go = UiParts.Child(this, "SkillElement" + m_elements.Count);
            UiParts.Part<TextMeshProUGUI>(go, "name").text = skill.m_info.m_skill.ToString();
            UiParts.Part<TextMeshProUGUI>(go, "leveltext").text = ((int)skill.m_level).ToString();
            m_elements.Add(go);
        }
    }

    public void OnClose() => gameObject.SetActive(false);
}

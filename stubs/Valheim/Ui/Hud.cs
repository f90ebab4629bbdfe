// The game's stand-in: Hud, the heads-up display (health, food, guardian power, eitr and status-effect
// parts, the crosshair's hover text, the build menu), and BuildUi, its piece-selection panel. Each frame
// (Update, LateUpdate) it reads the local player into its parts; it draws nothing but the build menu
// (BuildUi.OnGUI).
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public GameObject m_rootObject;
    public BuildUi m_buildUi;
    public bool m_userHidden;
    public CanvasGroup m_loadingScreen;

    public RectTransform m_healthPanel;
    public RectTransform m_healthBarRoot;
    public GuiBar m_healthBarFast;
    public GuiBar m_healthBarSlow;
    public TMP_Text m_healthText;
    public Animator m_healthAnimator;

    public RectTransform m_eitrBarRoot;
    public Animator m_eitrAnimator;
    public float m_eitrBarSize;

    public RectTransform m_foodBarRoot;
    public Image m_foodBaseBar;
    public Image[] m_foodBars;
    public Image[] m_foodIcons;
    public TMP_Text[] m_foodTime;
    public Image m_foodIcon;
    public TMP_Text m_foodText;

    public RectTransform m_gpRoot;
    public Image m_gpIcon;
    public TMP_Text m_gpName;
    public TMP_Text m_gpCooldown;

    public TMP_Text m_hoverName;

    public RectTransform m_statusEffectListRoot;
    public RectTransform m_statusEffectTemplate;
    public float m_statusEffectSpacing = 55f;

    private bool m_staminaFlash;
    private float m_lastMaxEitr = -1f;
    private string m_pieceName = "";

    public void Awake()
    {
        instance = this;
        m_rootObject = UiParts.Child(this, "hudroot");
        Transform root = m_rootObject.transform;
        m_buildUi = UiParts.Part<BuildUi>(m_rootObject, "BuildHud");
        m_loadingScreen = UiParts.Part<CanvasGroup>(this, "LoadingBlack");
        m_healthPanel = UiParts.Part<RectTransform>(m_rootObject, "healthpanel");
        m_healthBarRoot = UiParts.Part<RectTransform>(m_healthPanel.gameObject, "Health");
        m_healthBarFast = UiParts.Part<GuiBar>(m_healthBarRoot.gameObject, "health_fast");
        m_healthBarSlow = UiParts.Part<GuiBar>(m_healthBarRoot.gameObject, "health_slow");
        m_healthText = UiParts.Part<TextMeshProUGUI>(m_healthBarRoot.gameObject, "HealthText");
        m_healthAnimator = m_healthPanel.gameObject.AddComponent<Animator>();
        m_eitrBarRoot = UiParts.Part<RectTransform>(m_rootObject, "EitrBar");
        m_eitrAnimator = m_eitrBarRoot.gameObject.AddComponent<Animator>();
        m_foodBarRoot = UiParts.Part<RectTransform>(m_healthPanel.gameObject, "Food");
        m_foodBaseBar = UiParts.Part<Image>(m_foodBarRoot.gameObject, "foodbar_base");
        m_foodBars = UiParts.Parts<Image>(m_foodBarRoot, "foodbar", 3);
        m_foodIcons = UiParts.Parts<Image>(m_foodBarRoot, "foodicon", 3);
        m_foodTime = UiParts.Parts<TextMeshProUGUI>(m_foodBarRoot, "foodtime", 3);
        m_foodIcon = UiParts.Part<Image>(m_foodBarRoot.gameObject, "food_icon");
        m_foodText = UiParts.Part<TextMeshProUGUI>(m_foodBarRoot.gameObject, "FoodText");
        m_gpRoot = UiParts.Part<RectTransform>(m_rootObject, "GuardianPower");
        m_gpIcon = UiParts.Part<Image>(m_gpRoot.gameObject, "gpicon");
        m_gpName = UiParts.Part<TextMeshProUGUI>(m_gpRoot.gameObject, "gpname");
        m_gpCooldown = UiParts.Part<TextMeshProUGUI>(m_gpRoot.gameObject, "gpcooldown");
        m_hoverName = UiParts.Part<TextMeshProUGUI>(m_rootObject, "HoverName");
        m_statusEffectListRoot = UiParts.Part<RectTransform>(m_rootObject, "StatusEffects");
        m_statusEffectTemplate = UiParts.Part<RectTransform>(m_statusEffectListRoot.gameObject, "SE_Template");
        UiParts.Part<Image>(m_statusEffectTemplate.gameObject, "Icon");
        UiParts.Part<TextMeshProUGUI>(m_statusEffectTemplate.gameObject, "Name");
        UiParts.Part<TextMeshProUGUI>(m_statusEffectTemplate.gameObject, "TimeText");
        m_statusEffectTemplate.gameObject.SetActive(false);
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void Update()
    {
        if (Input.GetKeyDown(KeyCode.F3) && Input.GetKey(KeyCode.LeftControl)) m_userHidden = !m_userHidden;
        m_rootObject.SetActive(!m_userHidden);
        Player player = Player.m_localPlayer;
        UpdateBlackScreen(player, Time.deltaTime);
        if (player == null) return;
        UpdateHealth(player);
        UpdateFood(player);
        UpdateEitr(player);
        UpdateStatusEffects(player.GetSEMan() != null ? player.GetSEMan().GetStatusEffects() : s_noEffects);
        UpdateCrosshair(player, 0f);
        if (player.InPlaceMode()) SetupPieceInfo(player.GetSelectedPiece());
        else if (IsPieceSelectionVisible()) HidePieceSelection();
    }

    public void LateUpdate()
    {
        if (Player.m_localPlayer != null && IsPieceSelectionVisible() && UiParts.TakeEscape()) HidePieceSelection();
    }

    // The loading screen: black while there is no live player or it is teleporting; it fades out and
    // switches off once the local player stands in the world.
    private void UpdateBlackScreen(Player player, float dt)
    {
        bool black = player == null || player.IsDead() || player.IsTeleporting();
        if (black) m_loadingScreen.gameObject.SetActive(true);
        m_loadingScreen.alpha = Mathf.MoveTowards(m_loadingScreen.alpha, black ? 1f : 0f, dt);
        if (!black && m_loadingScreen.alpha <= 0f) m_loadingScreen.gameObject.SetActive(false);
    }

    public static bool IsUserHidden() => instance != null && instance.m_userHidden;
    /// <summary>
    /// Always false in this stub, so no caller ever sees a radial menu open; the game's Hud reports
    /// whether its radial menu is showing.
    /// </summary>
    public static bool InRadial() => false;

    private bool IsVisible() => !m_userHidden && m_rootObject.activeSelf;

    private void UpdateHealth(Player player)
    {
        float max = player.GetMaxHealth(), hp = player.GetHealth();
        m_healthBarFast.SetMaxValue(max);
        m_healthBarFast.SetValue(hp);
        m_healthBarSlow.SetMaxValue(max);
        m_healthBarSlow.SetValue(hp);
        m_healthText.text = Mathf.CeilToInt(hp).ToString();
    }

    // One bar, icon and time per food the player has eaten.
    private void UpdateFood(Player player)
    {
        List<Player.Food> foods = player.GetFoods();
        for (int i = 0; i < m_foodBars.Length; i++)
        {
            Player.Food food = i < foods.Count ? foods[i] : null;
            m_foodBars[i].gameObject.SetActive(food != null);
            m_foodIcons[i].gameObject.SetActive(food != null);
            m_foodTime[i].gameObject.SetActive(food != null);
            if (food == null) continue;
            m_foodIcons[i].sprite = food.m_item != null ? food.m_item.GetIcon() : null;
            m_foodTime[i].text = Mathf.CeilToInt(food.m_time / 60f) + "m";
        }
        m_foodText.text = Mathf.CeilToInt(player.GetMaxHealth()).ToString();
    }

    private void UpdateEitr(Player player)
    {
        float max = player.GetMaxEitr();
        m_eitrBarRoot.gameObject.SetActive(max > 0f);
        if (max != m_lastMaxEitr)
        {
            m_lastMaxEitr = max;
            SetEitrBarSize(max);
        }
    }

    // The name of what the player looks at.
    private void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        // The bowDrawPercentage argument is ignored here, and Update always passes 0; the game
        // uses it to draw the bow-draw crosshair. This stub only sets the hover name, to the
        // hovered object's hover text or to an empty string when nothing is hovered.
        GameObject hover = player.GetHoverObject();
        Hoverable h = hover != null ? hover.GetComponentInParent<Hoverable>() : null;
        m_hoverName.text = h != null ? h.GetHoverText() : "";
    }

    // One element per status effect on the player, copied from the template: its icon, name and time.
    private static readonly List<StatusEffect> s_noEffects = new List<StatusEffect>();
    private readonly List<RectTransform> m_statusEffects = new List<RectTransform>();

    private void UpdateStatusEffects(List<StatusEffect> statusEffects)
    {
        int shown = 0;
        foreach (var se in statusEffects)
        {
            if (se == null || se.m_icon == null) continue;
            if (shown == m_statusEffects.Count)
            {
                RectTransform e = Instantiate(m_statusEffectTemplate, m_statusEffectListRoot);
                e.gameObject.SetActive(true);
                m_statusEffects.Add(e);
            }
            RectTransform el = m_statusEffects[shown];
            el.anchoredPosition = new Vector2(-shown * m_statusEffectSpacing, 0f);
            el.Find("Icon").GetComponent<Image>().sprite = se.m_icon;
            el.Find("Name").GetComponent<TMP_Text>().text = Localization.instance != null ? Localization.instance.Localize(se.m_name) : se.m_name;
            el.Find("TimeText").GetComponent<TMP_Text>().text = se.GetIconText();
            shown++;
        }
        while (m_statusEffects.Count > shown)
        {
            Destroy(m_statusEffects[m_statusEffects.Count - 1].gameObject);
            m_statusEffects.RemoveAt(m_statusEffects.Count - 1);
        }
    }

    /// <summary>
    /// Only the localized name is kept, in a field nothing else reads; the game fills the piece
    /// info panel with the selected piece's details.
    /// </summary>
    private void SetupPieceInfo(Piece piece)
    {
        m_pieceName = piece != null ? (Localization.instance != null ? Localization.instance.Localize(piece.m_name) : piece.m_name) : "";
    }

    /// <summary>
    /// Only stores the value; the game resizes the eitr bar to the new maximum.
    /// </summary>
    private void SetEitrBarSize(float size) => m_eitrBarSize = size;

    /// <summary>
    /// Sets a flag nothing in this stub reads, so no flash is shown; the game flashes the stamina
    /// bar when it runs empty.
    /// </summary>
    public void StaminaBarEmptyFlash() => m_staminaFlash = true;

    // The build menu.
    public static bool IsPieceSelectionVisible() => instance != null && instance.m_buildUi.gameObject.activeSelf && instance.m_buildUi.m_open;
    public void TogglePieceSelection() { if (IsPieceSelectionVisible()) HidePieceSelection(); else m_buildUi.m_open = true; }
    public static void HidePieceSelection() { if (instance != null) instance.m_buildUi.m_open = false; }
}

public class BuildUi : MonoBehaviour
{
    public bool m_open;
    public int m_selectedList;
    private readonly List<PieceTagList> m_pieceLists = new List<PieceTagList> { new ByUsagePieceList(), new ByMaterialPieceList() };
    private readonly List<Piece> m_shown = new List<Piece>();

    /// <summary>
    /// The playSound argument is ignored, so no sound is played here.
    /// </summary>
    public void SelectPieceList(int list, bool playSound) => m_selectedList = list;

    private static PieceTable Table(Player p) => p != null ? (PieceTable)typeof(Player).GetField("m_buildPieces", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(p) : null;

    // The build menu shows the pieces of the held tool's table under one tag of the selected list.
    private void SetCurrentTag(int tag, bool playSound)
    {
        PieceTable table = Table(Player.m_localPlayer);
        m_shown.Clear();
        if (table != null) m_pieceLists[Mathf.Clamp(m_selectedList, 0, m_pieceLists.Count - 1)].GetAvailablePiecesWithTag(tag, table, m_shown);
    }

    // The open menu, drawn the way the engine's IMGUI stand-in shows texts: a row of the table's
    // categories (its labels, else the category's name), under it the pieces of the chosen one that the
    // player knows. A click on a category chooses it; a click on a piece selects it and closes the menu.
    public void OnGUI()
    {
        PieceTable table = Table(Player.m_localPlayer);
        if (!m_open || table == null) return;
        GUI.Box(new Rect(340f, 160f, 1240f, 720f), "");
        var cats = new List<Piece.PieceCategory>(table.m_categories);
        foreach (GameObject go in table.m_pieces)
        {
            Piece piece = go != null ? go.GetComponent<Piece>() : null;
            if (piece != null && piece.m_category != Piece.PieceCategory.All && !cats.Contains(piece.m_category)) cats.Add(piece.m_category);
        }
        cats.Sort();
        for (int i = 0; i < cats.Count; i++)
        {
            int at = table.m_categories.IndexOf(cats[i]);
            string label = at >= 0 && at < table.m_categoryLabels.Count ? table.m_categoryLabels[at] : cats[i].ToString();
            if (GUI.Button(new Rect(360f + i % 8 * 150f, 180f + i / 8 * 34f, 146f, 30f), Localization.instance != null ? Localization.instance.Localize(label) : label)) table.SetCategory(cats[i]);
        }
        SetCurrentTag((int)table.m_selectedCategory, false);
        List<Piece> available = table.GetPiecesInSelectedCategory();
        float y = 200f + (cats.Count + 7) / 8 * 34f;
        int n = 0;
        foreach (Piece piece in m_shown)
        {
            int index = available.IndexOf(piece);
            if (index < 0) continue;
            string name = Localization.instance != null ? Localization.instance.Localize(piece.m_name) : piece.m_name;
            if (GUI.Button(new Rect(360f + n % 6 * 200f, y + n / 6 * 34f, 196f, 30f), name)) { table.SetSelected(new Vector2Int(index, 0)); Hud.HidePieceSelection(); }
            n++;
        }
    }
}

// The build menu's ways of grouping a piece table: by usage (the piece's category) and by material.
public abstract class PieceTagList
{
    public int TagCount => (int)Piece.PieceCategory.Max;
    public string GetTagDisplayName(int index) => ((Piece.PieceCategory)index).ToString();
    public int GetTagIdByIndex(int index) => index;
    public virtual void GetAvailablePiecesWithTag(int tagId, PieceTable pieceTable, IList<Piece> resultOut)
    {
        foreach (GameObject go in pieceTable.m_pieces)
        {
            Piece piece = go != null ? go.GetComponent<Piece>() : null;
            if (piece != null && (int)piece.m_category == tagId) resultOut.Add(piece);
        }
    }
}
public class ByUsagePieceList : PieceTagList
{
    public override void GetAvailablePiecesWithTag(int tagId, PieceTable pieceTable, IList<Piece> resultOut) => base.GetAvailablePiecesWithTag(tagId, pieceTable, resultOut);
}
public class ByMaterialPieceList : PieceTagList
{
    public override void GetAvailablePiecesWithTag(int tagId, PieceTable pieceTable, IList<Piece> resultOut)
    {
        base.GetAvailablePiecesWithTag(tagId, pieceTable, resultOut);
        var sorted = new List<Piece>(resultOut);
        sorted.Sort((a, b) => string.CompareOrdinal(a.m_resources.Length > 0 && a.m_resources[0].m_resItem != null ? a.m_resources[0].m_resItem.name : "",
                                                    b.m_resources.Length > 0 && b.m_resources[0].m_resItem != null ? b.m_resources[0].m_resItem.name : ""));
        resultOut.Clear();
        foreach (Piece piece in sorted) resultOut.Add(piece);
    }
}

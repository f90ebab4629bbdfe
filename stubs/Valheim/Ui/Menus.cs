// The game's stand-in: the game's windows and cursor. Menu (the Esc menu), TextInput (the text-entry
// dialog), StoreGui (the trader's window), ZCursor (who wants the mouse cursor free), GuiScaler and UIGamePad (parts of
// the game's panels). They hold their state and draw nothing.
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Holds the open or closed state of the Esc menu, the text-entry dialog and the trader window,
/// each read through a static IsVisible on its active root object, plus the requested cursor
/// visibility; nothing is drawn.
/// </summary>
public class Menu : MonoBehaviour
{
    public static Menu instance;

    public GameObject m_root;

    public void Awake()
    {
        instance = this;
        m_root = UiParts.Child(this, "Menu");
        m_root.SetActive(false);
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_root.activeSelf;

    public void Show() => m_root.SetActive(true);
    public void Hide() => m_root.SetActive(false);

    private void Update()
    {
        if (!Input.GetKeyDown(KeyCode.Escape)) return;
        if (IsVisible()) { if (UiParts.TakeEscape()) Hide(); }
        else if (!InventoryGui.IsVisible() && !Minimap.IsOpen() && !Console.IsVisible() && !TextInput.IsVisible()
                 && !StoreGui.IsVisible() && !Hud.IsPieceSelectionVisible() && (Chat.instance == null || !Chat.instance.HasFocus())
                 && UiParts.TakeEscape())
            Show();
    }
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;

    public GameObject m_panel;
    public TMP_Text m_topic;
    public string m_text = "";
    public int m_charLimit;
    private TextReceiver m_queuedSign;
    private Action<string> m_onDone;

    public void Awake()
    {
        instance = this;
        m_panel = UiParts.Child(this, "TextInput");
        m_topic = UiParts.Part<TextMeshProUGUI>(m_panel, "topic");
        m_panel.SetActive(false);
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_panel.activeSelf;

    // A sign, a portal's tag...: the dialog opens with its text; what the player enters goes back to it.
    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_charLimit = charLimit;
        RequestText(topic, sign != null ? sign.GetText() : "", text => m_queuedSign?.SetText(text));
    }

    public void RequestText(string topic, string text, Action<string> onDone)
    {
        m_topic.text = Localization.instance != null ? Localization.instance.Localize(topic ?? "") : topic ?? "";
        m_text = text ?? "";
        m_onDone = onDone;
        m_panel.SetActive(true);
    }

    // The player finished typing: the text goes to whoever asked for it.
    public void OnEnter(string text)
    {
        m_text = text ?? "";
        if (m_charLimit > 0 && m_text.Length > m_charLimit) m_text = m_text.Substring(0, m_charLimit);
        m_panel.SetActive(false);
        var done = m_onDone;
        m_onDone = null;
        done?.Invoke(m_text);
    }

    public void Hide() { m_panel.SetActive(false); m_onDone = null; m_queuedSign = null; }
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;

    public GameObject m_rootPanel;
    public Button m_buyButton;
    public Button m_sellButton;
    private Trader m_trader;

    public void Awake()
    {
        instance = this;
        m_rootPanel = UiParts.Child(this, "Store");
        UiParts.Part<TextMeshProUGUI>(m_rootPanel, "topic").font = UiParts.GameFont;   // the window's texts in the game's font
        m_buyButton = UiParts.Part<Button>(m_rootPanel, "BuyButton");
        UiParts.Part<TextMeshProUGUI>(m_buyButton.gameObject, "Text").font = UiParts.GameFont;
        m_sellButton = UiParts.Part<Button>(m_rootPanel, "SellButton");
        UiParts.Part<TextMeshProUGUI>(m_sellButton.gameObject, "Text").font = UiParts.GameFont;
        m_rootPanel.SetActive(false);
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_rootPanel.activeSelf;

    public void Show(Trader trader)
    {
        m_trader = trader;
        m_rootPanel.SetActive(true);
    }

    public void Hide()
    {
        m_trader = null;
        m_rootPanel.SetActive(false);
    }

    public void Update()
    {
        if (!IsVisible()) return;
        Player player = Player.m_localPlayer;
        if (m_trader == null || player == null || Vector3.Distance(m_trader.transform.position, player.transform.position) > 15f
            || UiParts.TakeEscape()) Hide();
    }
}

public static class ZCursor
{
    private static bool s_requested;

    public static CursorLockMode LockState
    {
        get => Cursor.lockState;
        set => Cursor.lockState = value;
    }

    public static bool IsRequested => s_requested;

    public static void Show()
    {
        s_requested = true;
        Cursor.visible = true;
    }

    public static void Hide()
    {
        s_requested = false;
        Cursor.visible = false;
    }
}

/// <summary>
/// The body is empty here, unlike the game, where this component rescales the GUI canvas to the
/// screen size and the player's GUI scale setting.
/// </summary>
public class GuiScaler : MonoBehaviour { }

public class UIGamePad : MonoBehaviour { }

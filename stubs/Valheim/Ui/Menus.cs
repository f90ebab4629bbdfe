// The game's stand-in: the game's windows and cursor. Menu (the Esc menu), TextInput (the text-entry
// dialog), StoreGui (the trader's window), FejdStartup (the start screen; the stand-in starts straight into
// the world, so it has none), ZCursor (who wants the mouse cursor free), GuiScaler and UIGamePad (parts of
// the game's panels). They hold their state and draw nothing.
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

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
        if (IsVisible()) Hide();
        else if (!InventoryGui.IsVisible() && !Minimap.IsOpen() && !Console.IsVisible() && !TextInput.IsVisible()
                 && !StoreGui.IsVisible() && !Hud.IsPieceSelectionVisible() && (Chat.instance == null || !Chat.instance.HasFocus()))
            Show();
    }
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;

    public GameObject m_panel;
    public TMP_Text m_topic;
    public string m_text = "";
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

    public void RequestText(string topic, string text, Action<string> onDone)
    {
        m_topic.text = topic ?? "";
        m_text = text ?? "";
        m_onDone = onDone;
        m_panel.SetActive(true);
    }

    // The player finished typing: the text goes to whoever asked for it.
    public void OnEnter(string text)
    {
        m_text = text ?? "";
        m_panel.SetActive(false);
        var done = m_onDone;
        m_onDone = null;
        done?.Invoke(m_text);
    }

    public void Hide() { m_panel.SetActive(false); m_onDone = null; }
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;

    public GameObject m_rootPanel;
    public Button m_buyButton;
    public Button m_sellButton;

    public void Awake()
    {
        instance = this;
        m_rootPanel = UiParts.Child(this, "Store");
        UiParts.Part<TextMeshProUGUI>(m_rootPanel, "topic");
        m_buyButton = UiParts.Part<Button>(m_rootPanel, "BuyButton");
        UiParts.Part<TextMeshProUGUI>(m_buyButton.gameObject, "Text");
        m_sellButton = UiParts.Part<Button>(m_rootPanel, "SellButton");
        UiParts.Part<TextMeshProUGUI>(m_sellButton.gameObject, "Text");
        m_rootPanel.SetActive(false);
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_rootPanel.activeSelf;

    public void Show() => m_rootPanel.SetActive(true);
    public void Hide() => m_rootPanel.SetActive(false);
}

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    private bool m_startingWorld;

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void LoadMainScene() => m_startingWorld = true;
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

public class GuiScaler : MonoBehaviour
{
    public static float m_largeGuiScale = 1f;
}

public class UIGamePad : MonoBehaviour
{
    public KeyCode m_keyCode;
}

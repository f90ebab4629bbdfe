// The game's stand-in: the UI part of the world's start. StartUi brings up the game's HUD and windows the
// way the game's scene holds them, each on its own object (their Awake runs as they are added), and the
// camera; TypeConsole passes a typed line to the open text dialog or the console.
using UnityEngine;

internal static partial class GameWorld
{
    static partial void StartUi()
    {
        var gui = new GameObject("_GameMain_GUI");
        Object.DontDestroyOnLoad(gui);
        gui.AddComponent<RectTransform>();
        gui.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        AddUi<Hud>(gui, "hud");
        AddUi<Minimap>(gui, "Minimap");
        AddUi<MessageHud>(gui, "MessageHud");
        AddUi<InventoryGui>(gui, "Inventory_screen");
        AddUi<HotkeyBar>(gui, "HotKeyBar");
        AddUi<KeyHints>(gui, "KeyHints");
        AddUi<EnemyHud>(gui, "EnemyHud");
        AddUi<DamageText>(gui, "DamageText");
        AddUi<Chat>(gui, "Chat");
        AddUi<Console>(gui, "Console");
        AddUi<global::Menu>(gui, "Menu");   // global: the world part names its start-menu object GameWorld.Menu
        AddUi<TextInput>(gui, "TextInput");
        AddUi<StoreGui>(gui, "Store_Screen");
        var skills = AddUi<SkillsDialog>(gui, "SkillsDialog");
        skills.gameObject.SetActive(false);
        var cam = new GameObject("Main Camera");
        Object.DontDestroyOnLoad(cam);
        cam.AddComponent<Camera>();
        cam.AddComponent<GameCamera>();
    }

    private static T AddUi<T>(GameObject parent, string name) where T : Component
    {
        return UiParts.Child(parent, name).AddComponent<T>();
    }

    // While the text dialog is open (a sign, a portal's tag...) the typed line is its text; otherwise it
    // goes to the console.
    static partial void TypeConsole(string line, ref bool taken)
    {
        if (taken || line == null) return;
        if (TextInput.IsVisible())
        {
            TextInput.instance.OnEnter(line);
            taken = true;
            return;
        }
        if (Console.instance == null || string.IsNullOrWhiteSpace(line)) return;
        taken = Console.instance.TryRunCommand(line);
    }
}

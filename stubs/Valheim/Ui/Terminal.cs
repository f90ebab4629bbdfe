// The game's stand-in: Terminal (the game's text window with commands), Console (the F5 console) and Chat.
// A typed line runs the command registered under its first word, with the rest of the line as its
// arguments; AddString/Print output is kept in m_chatBuffer and written to the log ("[Console] ...").
//
// The hook for console commands (src/ does not use the game's own command class, so this one is
// internal): the Jotunn replacement registers each mod command with
//     Terminal.AddCommand(string name, string help, Action<string[]> run, bool isCheat = false)
// (run gets the words after the command's name), may drop it with Terminal.RemoveCommand(name), and can
// list them through Terminal.Commands. Names match case-insensitively. A cheat command runs only once
// cheats are on ("devcommands" toggles them, Console.IsCheatsEnabled reads them). "help" lists the
// commands. The host's typed lines reach Console.instance.TryRunCommand through GameWorld.TypeLine.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    internal sealed class Command
    {
        public string Name;
        public string Help;
        public bool IsCheat;
        public Action<string[]> Run;
    }

    private static readonly Dictionary<string, Command> s_commands = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);
    internal static IReadOnlyDictionary<string, Command> Commands => s_commands;
    protected static bool m_cheat;

    public readonly List<string> m_chatBuffer = new List<string>();
    public int m_maxBufferLength = 300;

    static Terminal()
    {
        AddCommand("help", "lists the commands", args =>
        {
            var t = Console.instance;
            if (t == null) return;
            var names = new List<string>(s_commands.Keys);
            names.Sort(StringComparer.OrdinalIgnoreCase);
            foreach (var n in names) t.AddString(n + " - " + s_commands[n].Help);
        });
        AddCommand("devcommands", "toggles cheats", args =>
        {
            m_cheat = !m_cheat;
            Console.instance?.AddString("Dev commands: " + m_cheat);
        });
        AddCommand("spawn", "spawn NAME [amount]: an item, piece or creature in front of the player", Spawn, true);
        AddCommand("god", "toggles god mode: no damage, no stamina spent", args =>
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            p.SetGodMode(!p.InGodMode());
            Console.instance?.AddString("God mode: " + p.InGodMode());
        }, true);
        AddCommand("setkey", "setkey NAME: sets a world key", args =>
        {
            if (args.Length == 0 || ZoneSystem.instance == null) return;
            ZoneSystem.instance.SetGlobalKey(string.Join(" ", args));
            Console.instance?.AddString("Setting global key " + args[0]);
        }, true);
    }

    // An item lies before the player's feet (in stacks as large as the item's), a piece or creature
    // stands 2 m in front, facing him.
    private static void Spawn(string[] args)
    {
        Player p = Player.m_localPlayer;
        if (args.Length == 0 || p == null) return;
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(args[0]) : null;
        if (prefab == null && ObjectDB.instance != null) prefab = ObjectDB.instance.GetItemPrefab(args[0]);
        if (prefab == null) { Console.instance?.AddString("Missing object " + args[0]); return; }
        int amount = args.Length > 1 && int.TryParse(args[1], out int n) ? Mathf.Max(1, n) : 1;
        ItemDrop item = prefab.GetComponent<ItemDrop>();
        Vector3 at = p.transform.position + p.transform.forward * (item != null ? 1.5f : 2f);
        Quaternion rot = Quaternion.LookRotation(-p.transform.forward);
        while (amount > 0)
        {
            GameObject go = Instantiate(prefab, at, rot);
            ItemDrop drop = go.GetComponent<ItemDrop>();
            int stack = drop != null ? Mathf.Min(amount, Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize)) : 1;
            if (drop != null) { drop.m_itemData.m_stack = stack; ItemDrop.OnCreateNew(drop, true); }
            amount -= stack;
        }
        Console.instance?.AddString("Spawning object " + args[0]);
    }

    internal static void AddCommand(string name, string help, Action<string[]> run, bool isCheat = false)
    {
        if (string.IsNullOrEmpty(name) || run == null) return;
        s_commands[name] = new Command { Name = name, Help = help ?? "", IsCheat = isCheat, Run = run };
    }


    // Runs the command the line names; false if no command has that name (or it is a cheat while cheats
    // are off). An exception from the command is printed, as the game's console does.
    public bool TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        string[] words = text.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (!s_commands.TryGetValue(words[0], out var cmd))
        {
            if (!silentFail) AddString("Unknown command: " + words[0]);
            return false;
        }
        if (cmd.IsCheat && !m_cheat && !skipAllowedCheck)
        {
            if (!silentFail) AddString("'" + cmd.Name + "' is a cheat command; cheats are off (devcommands)");
            return false;
        }
        AddString(text.Trim());
        var args = new string[words.Length - 1];
        Array.Copy(words, 1, args, 0, args.Length);
        try { cmd.Run(args); }
        catch (Exception e) { AddString("Error in " + cmd.Name + ": " + e.Message); Debug.LogException(e); }
        return true;
    }

    public void AddString(string text)
    {
        if (text == null) text = "";
        foreach (string line in text.Split('\n'))
        {
            m_chatBuffer.Add(line);
            Debug.Log("[" + GetType().Name + "] " + line);
        }
        while (m_chatBuffer.Count > m_maxBufferLength) m_chatBuffer.RemoveAt(0);
    }

    public bool IsCheatsEnabled() => m_cheat;
}

public class Console : Terminal
{
    public static Console instance;

    public GameObject m_chatWindow;

    public void Awake()
    {
        instance = this;
        m_chatWindow = UiParts.Child(this, "ConsoleWindow");
        m_chatWindow.SetActive(false);
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_chatWindow.activeSelf;

    public void Update()
    {
        if (Input.GetKeyDown(KeyCode.F5)) m_chatWindow.SetActive(!m_chatWindow.activeSelf);
        else if (m_chatWindow.activeSelf && UiParts.TakeEscape()) m_chatWindow.SetActive(false);
    }

    public void Print(string text) => AddString(text);
}

public class Chat : Terminal
{
    public static Chat instance;

    public GameObject m_chatWindow;
    private bool m_focused;

    public void Awake()
    {
        instance = this;
        m_chatWindow = UiParts.Child(this, "ChatWindow");
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool HasFocus() => m_focused && m_chatWindow.activeInHierarchy;

    public void Update()
    {
        if (!m_focused && Input.GetKeyDown(KeyCode.Return)) m_focused = true;
        else if (m_focused && (Input.GetKeyDown(KeyCode.Return) || UiParts.TakeEscape())) m_focused = false;
    }
}

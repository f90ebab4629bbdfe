// The game's stand-in: Utils (the static helpers the callers use), ZLog, ZInput (the game's named
// buttons over the engine's keys), Localization ($tokens to text), FileHelpers, IMonoUpdater.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Imitates the game's helpers: the input maps a fixed table of button names to keys, with no
/// rebinding or gamepad, and localization knows only the words added at run time.
/// </summary>
public static class Utils
{
    public static float DistanceXZ(Vector3 v0, Vector3 v1) { float dx = v1.x - v0.x, dz = v1.z - v0.z; return Mathf.Sqrt(dx * dx + dz * dz); }
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);
    // a copy's name less what the engine adds: "(Clone)" and " (1)"
    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
        if (i >= 0) name = name.Substring(0, i);
        i = name.IndexOf(" (", StringComparison.Ordinal);
        if (i >= 0) name = name.Substring(0, i);
        return name;
    }
    public static Transform FindChild(Transform aParent, string aName, IterativeSearchType searchType = IterativeSearchType.DepthFirst)
    {
        if (aParent == null) return null;
        if (searchType == IterativeSearchType.BreadthFirst)
        {
            var q = new Queue<Transform>(); q.Enqueue(aParent);
            while (q.Count > 0)
            {
                var t = q.Dequeue();
                foreach (Transform c in t) { if (c.name == aName) return c; q.Enqueue(c); }
            }
            return null;
        }
        foreach (Transform c in aParent)
        {
            if (c.name == aName) return c;
            var r = FindChild(c, aName, searchType);
            if (r != null) return r;
        }
        return null;
    }
    public static Camera GetMainCamera() => Camera.main;
    public static float Pull(float v, float target, float speed) => Mathf.MoveTowards(v, target, speed);
    public static double GetTimeSeconds() => ZNet.Now;
}

public enum IterativeSearchType { DepthFirst, BreadthFirst }

public static class ZLog
{
    public static void Log(object o) => Debug.Log(o);
    public static void LogWarning(object o) => Debug.LogWarning(o);
}

// the game's buttons, each bound to an engine key
public class ZInput
{
    public static ZInput instance;
    private static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>(StringComparer.Ordinal)
    {
        ["Attack"] = KeyCode.Mouse0, ["SecondaryAttack"] = KeyCode.Mouse2, ["SecondAttack"] = KeyCode.Mouse2, ["Block"] = KeyCode.Mouse1,
        ["Use"] = KeyCode.E, ["Jump"] = KeyCode.Space, ["Run"] = KeyCode.LeftShift, ["Crouch"] = KeyCode.LeftControl,
        ["Forward"] = KeyCode.W, ["Backward"] = KeyCode.S, ["Left"] = KeyCode.A, ["Right"] = KeyCode.D,
        ["Inventory"] = KeyCode.Tab, ["Map"] = KeyCode.M, ["Hide"] = KeyCode.R, ["AutoRun"] = KeyCode.Q, ["Sit"] = KeyCode.X,
        ["GPower"] = KeyCode.F, ["Hotbar"] = KeyCode.Alpha1, ["Menu"] = KeyCode.Escape, ["Console"] = KeyCode.F5, ["Chat"] = KeyCode.Return,
        ["BuildMenu"] = KeyCode.Mouse1, ["Remove"] = KeyCode.Mouse2, ["Help"] = KeyCode.F1, ["AltPlace"] = KeyCode.LeftShift,
    };
    public static void Initialize() { if (instance == null) instance = new ZInput(); }
    private static bool Key(string name, out KeyCode k) => s_buttons.TryGetValue(name, out k);
    public static bool GetButton(string name) => Key(name, out var k) && Input.GetKey(k);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => Key(name, out var k) && Input.GetKeyDown(k);
    public static bool GetButtonUp(string name) => Key(name, out var k) && Input.GetKeyUp(k);
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static bool GetMouseButton(int button) => Input.GetMouseButton(button);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;
    /// <summary>
    /// Both sticks always read 0 in this stub, where the game reads the gamepad's stick axes.
    /// </summary>
    public static float GetJoyLeftStickX(bool smooth = true) => 0f;
    public static float GetJoyLeftStickY(bool smooth = true) => 0f;
    public static bool IsKeyCodeValid(KeyCode key) => Enum.IsDefined(typeof(KeyCode), key) && key != KeyCode.None;
}

// $tokens to text: the words that the game and the mods add
public class Localization
{
    private static Localization m_instance;
    public static Localization instance => m_instance ?? (m_instance = new Localization());
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private static readonly Regex s_token = new Regex(@"\$[A-Za-z0-9_]+", RegexOptions.Compiled);
    private string m_language = "Polish";   // the player's chosen language (the mod's own first language)

    /// <summary>
    /// Nothing in this class changes the field, so this always answers "Polish", unlike the game,
    /// which answers the language the player selected.
    /// </summary>
    public string GetSelectedLanguage() => m_language;
    public void AddWord(string key, string value) => m_translations[key.TrimStart('$')] = value;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        return s_token.Replace(text, m => m_translations.TryGetValue(m.Value.Substring(1), out var t) ? t : m.Value);
    }
    public string Localize(string text, params string[] words)
    {
        string s = Localize(text);
        for (int i = 0; i < words.Length; i++) s = s.Replace("$" + (i + 1), Localize(words[i]));
        return s;
    }
}

public static class FileHelpers
{
    public enum FileSource { Auto, Local, Legacy, Cloud }
}

// something the game updates from one place each frame
public interface IMonoUpdater
{
    void CustomFixedUpdate(float deltaTime);
    void CustomUpdate(float deltaTime, float time);
    void CustomLateUpdate(float deltaTime);
}

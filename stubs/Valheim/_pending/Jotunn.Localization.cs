// The game's stand-in: Localization and Terminal (console registry) placeholders for the Jotunn replacement (the world and UI parts own them).
using System;
using System.Collections.Generic;
using UnityEngine;
public class Localization
{
    private static Localization m_instance;
    public static Localization instance => m_instance ?? (m_instance = new Localization());
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    public string GetSelectedLanguage() => "English";
    public void AddWord(string key, string value) => m_translations[key.TrimStart('$')] = value;
    public string Localize(string text) => text;
}
public class Terminal : MonoBehaviour
{
    internal sealed class Command { public string Name, Help; public bool IsCheat; public Action<string[]> Run; }
    private static readonly Dictionary<string, Command> s_commands = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);
    internal static IReadOnlyDictionary<string, Command> Commands => s_commands;
    internal static void AddCommand(string name, string help, Action<string[]> run, bool isCheat = false) =>
        s_commands[name] = new Command { Name = name, Help = help ?? "", IsCheat = isCheat, Run = run };
}

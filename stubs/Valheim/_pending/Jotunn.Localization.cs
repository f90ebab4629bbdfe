// The game's stand-in: Localization and Terminal (console) placeholders for the Jotunn replacement (the UI part owns them).
using System;
using System.Collections.Generic;
public class Localization
{
    public static Localization instance { get; } = new Localization();
    public string Localize(string text) => text;
    public string GetSelectedLanguage() => "English";
}
public class Terminal
{
    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();
    public class ConsoleEventArgs { public string[] Args; public string FullLine; }
    public class ConsoleCommand
    {
        public string Command, Description;
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null)
        { Command = command; Description = description; commands[command.ToLower()] = this; }
    }
}

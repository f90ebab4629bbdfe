// Starts the plug-ins once for every test, through the host's own loader, in a game folder of its own,
// and keeps every log line so that a test can look for what a job wrote.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace MagiaRuniczna.Tests
{
    public sealed class StartFixture
    {
        internal static readonly List<string> Log = new List<string>();

        public StartFixture()
        {
            BepInEx.Logging.Logger.Written += (level, source, text) => { lock (Log) Log.Add($"[{level}:{source}] {text}"); };
            UnityEngine.Debug.Logged += (text, type) => { lock (Log) Log.Add($"[Unity {type}] {text}"); };
            string dir = Path.Combine(Path.GetTempPath(), "magia-tests-" + Guid.NewGuid().ToString("N"));
            Host.Loader.Start(dir);
            Host.Loader.RunFrames(10);   // the local player is spawned by the game's first frames
        }
    }

    [CollectionDefinition("game")]
    public sealed class GameCollection : ICollectionFixture<StartFixture> { }

    // What a player does, through the host's own input words (see Host.Loader.Input).
    internal static class Play
    {
        internal static void Frames(int n) => Host.Loader.RunFrames(n);
        internal static void Line(string line) => Host.Loader.Input(line);
        internal static Player Me => Player.m_localPlayer;
        // Log lines written since the mark, e.g. var m = Play.Mark(); ...; Play.Since(m).
        internal static int Mark() { lock (StartFixture.Log) return StartFixture.Log.Count; }
        internal static List<string> Since(int mark) { lock (StartFixture.Log) return StartFixture.Log.Skip(mark).ToList(); }
        internal static bool Logged(string part) { lock (StartFixture.Log) return StartFixture.Log.Any(l => l.Contains(part)); }
        // A long wait in the admin's god mode (typed `god`), begun before a test's try (`using var guard = Play.Guard();`): it ends
        // with the test, after the finally's waits, and takes out the creatures that came since it began (a wild elemental's roll,
        // the game's spawns), then puts god mode off. With god false (the player must be hurt, or die) it only takes out what came.
        internal static IDisposable Guard(bool god = true) => new Guarded(god);
        private sealed class Guarded : IDisposable
        {
            private readonly HashSet<Character> m_before = new HashSet<Character>(Character.GetAllCharacters());
            private readonly bool m_god;   // turned on here (a guard inside another leaves it to the outer one)
            internal Guarded(bool god) { m_god = god && !Me.InGodMode(); if (m_god) VanillaTests.Cheat("god"); }
            public void Dispose()
            {
                foreach (var c in Character.GetAllCharacters().Where(c => !m_before.Contains(c) && !(c is Player)).ToList()) WorldTests.Remove(c.gameObject);
                if (m_god && Me != null && Me.InGodMode()) VanillaTests.Cheat("god");
            }
        }
        // A left click on a place of the screen given in IMGUI space (y from the top; the mouse counts from the bottom).
        internal static void ClickAt(UnityEngine.Rect r)
        {
            Line(string.Format(System.Globalization.CultureInfo.InvariantCulture, "mouse {0} {1}", r.center.x, UnityEngine.Screen.height - r.center.y));
            Line("press Mouse0");
        }
        // A left click on a text shown on the screen (a label or a button), as the player reads it.
        internal static void Click(string text)
        {
            var at = UnityEngine.GUI.Shown.Where(s => s.Value == text).Select(s => s.Key).ToList();
            Assert.True(at.Count > 0, "the screen shows no \"" + text + "\"; shown: " + string.Join(" | ", UnityEngine.GUI.Shown.Select(s => s.Value).Distinct()));
            ClickAt(at[0]);
        }
    }
}

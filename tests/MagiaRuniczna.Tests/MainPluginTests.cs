// The main plug-in's jobs (Rune World): its content in the game's databases, its start and frame,
// the start-up rule pass, its console commands, and the Book of Runes with its grimoire.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace MagiaRuniczna.Tests
{
    [Collection("game")]
    public class MainPluginTests
    {
        private const string Book = "MagiaRuniczna_KsiegaRun";

        // The book and its recipe are in ObjectDB, the mod's pieces on the hammer.
        [Fact]
        public void ContentIsRegistered()
        {
            Assert.NotNull(ObjectDB.instance.GetItemPrefab(Book));
            Assert.Contains(ObjectDB.instance.m_recipes, r => r != null && r.m_item != null && r.m_item.name == Book && r.m_enabled);
            var table = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            var names = table.m_pieces.Where(p => p != null).Select(p => p.name).ToList();
            Assert.Contains("MagiaRuniczna_SlupRuniczny", names);
            Assert.Contains("MagiaRuniczna_KragRuniczny", names);
        }

        // Awake and Start ran through (Start's energy line) without an exception in the plug-in's log,
        // and its Update runs once a frame (MagiaPomiar counts each of its frames).
        [Fact]
        public void StartsCleanAndUpdatesEachFrame()
        {
            Assert.True(Play.Logged("Rune World 0.42.218 – start"));
            Assert.True(Play.Logged("Rune World 0.42.218 – Energia (start)"));
            lock (StartFixture.Log)
                Assert.DoesNotContain(StartFixture.Log, l => (l.StartsWith("[Error:Rune World]") || l.StartsWith("[Error:Host]")) && l.Contains("Exception"));
            var pomiar = typeof(MagiaRunicznaPlugin).Assembly.GetType("MagiaRuniczna.MagiaPomiar");
            float end = (float)Static(pomiar, "s_windowEnd");
            if (Time.unscaledTime + 0.5f >= end) Play.Frames(30);   // past the 60 s window's turn, which restarts the count
            int before = (int)Static(pomiar, "s_frames");
            Play.Frames(5);
            Assert.Equal(before + 5, (int)Static(pomiar, "s_frames"));
        }

        // The light rule pass runs by itself once the world is up.
        [Fact]
        public void StartUpRulePassLogsItsResult()
        {
            for (int i = 0; i < 60 && !Play.Logged("[mr_test] Reguły (lekkie, przy starcie"); i++) Play.Frames(1);
            Assert.True(Play.Logged("[mr_test] Reguły (lekkie, przy starcie"));
        }

        // Typing mr_test runs the full rule pass (mr_kraina's way to the Land of the Jotuns is in WorldTests).
        [Fact]
        public void ConsoleMrTestRunsTheFullRulePass()
        {
            int m = Play.Mark();
            Play.Line("mr_test");
            Assert.Contains(Play.Since(m), l => l.Contains("[mr_test] Reguły: ") && l.Contains(" dobrze, 0 błędów"));
        }

        // mr_testpas starts the belt walk-through (and stops); mr_testbroni says it needs cheats, and
        // with them gives the weapon asked for (and places its dummy).
        [Fact]
        public void ConsoleBeltAndWeaponTests()
        {
            int m = Play.Mark();
            Play.Line("mr_testpas");
            Assert.Contains(Play.Since(m), l => l.Contains("[mr_testpas] Test Pasa: ") && l.Contains(" efektów"));
            m = Play.Mark();
            Play.Line("mr_testpas stop");
            Assert.Contains(Play.Since(m), l => l.Contains("Pas przywrócony."));

            m = Play.Mark();
            Play.Line("mr_testbroni");
            Assert.Contains(Play.Since(m), l => l.Contains("Test broni jest tylko dla gospodarza, przy włączonych oszustwach."));

            var inv = Play.Me.GetInventory();
            Play.Line("devcommands");
            try
            {
                m = Play.Mark();
                Play.Line("mr_testbroni wlocznia");
                Assert.Contains(Play.Since(m), l => l.Contains("Bronie 4113: Test broni. Dano sztuk: 1."));
                Assert.Equal(1, Count(inv, "MR_WloczniaPrzyzwana"));
            }
            finally
            {
                Play.Line("mr_testbroni stop");
                foreach (var it in inv.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "MR_WloczniaPrzyzwana").ToList()) inv.RemoveItem(it);
                Play.Line("devcommands");
            }
        }

        // The codex key opens the grimoire only with the book in the bag (or a rune unlocked); Escape
        // closes it, and the same Escape does not open the game's menu.
        [Fact]
        public void CodexKeyOpensTheGrimoireWithTheBook()
        {
            var inv = Play.Me.GetInventory();
            var own = inv.GetAllItems().Where(IsBook).ToList();   // the book the mod gives at spawn
            foreach (var b in own) inv.RemoveItem(b);
            ItemDrop.ItemData book = null;
            try
            {
                Play.Line("press BackQuote");
                Assert.False(GrimoireOpen());
                book = inv.AddItem(Book, 1, 1, 0, 0, "");
                Play.Line("press BackQuote");
                Assert.True(GrimoireOpen());
                Play.Line("press Escape");
                Assert.False(GrimoireOpen());
                Assert.False(Menu.IsVisible());
            }
            finally
            {
                if (GrimoireOpen()) Play.Line("press Escape");
                if (Menu.IsVisible()) Menu.instance.Hide();
                if (book != null) inv.RemoveItem(book);
                foreach (var b in own) inv.AddItem(b);
                Play.Frames(1);
            }
        }

        // Holding the book, Left Alt + the wheel steps the active rune through the unlocked ones; the
        // wheel alone leaves it.
        [Fact]
        public void AltWheelSwitchesTheActiveRune()
        {
            var p = Play.Me;
            var inv = p.GetInventory();
            var start = MagiaBookState.Active;
            var other = start == MagiaRuneId.Fehu ? MagiaRuneId.Uruz : MagiaRuneId.Fehu;
            var book = inv.GetAllItems().FirstOrDefault(IsBook);
            bool added = book == null;
            if (added) book = inv.AddItem(Book, 1, 1, 0, 0, "");
            MagiaBookState.SetUnlock(start, 1);
            MagiaBookState.SetUnlock(other, 1);
            try
            {
                p.UseItem(inv, book, false);   // a click on the book in the bag takes it in hand
                Play.Frames(30);
                Assert.True(MagiaBookAccess.IsBookEquipped(p));
                Play.Line("hold LeftAlt");
                Play.Line("wheel -1");
                Assert.Equal(other, MagiaBookState.Active);
                Play.Line("wheel -1");
                Assert.Equal(start, MagiaBookState.Active);
                Play.Line("release LeftAlt");
                Play.Line("wheel -1");
                Assert.Equal(start, MagiaBookState.Active);
            }
            finally
            {
                Play.Line("release LeftAlt");
                if (MagiaBookState.Active != start) MagiaBookState.SetActive(start);
                p.UnequipItem(book, false);
                if (added) inv.RemoveItem(book);
                MagiaBookState.SetUnlock(start, 0);
                MagiaBookState.SetUnlock(other, 0);
                Play.Frames(1);
            }
        }

        private static bool IsBook(ItemDrop.ItemData i) => i.m_dropPrefab != null && i.m_dropPrefab.name == Book;

        private static bool GrimoireOpen() =>
            (bool)typeof(GrimuarUI).GetProperty("IsOpen", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);

        private static int Count(Inventory inv, string prefab) =>
            inv.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        private static object Static(Type t, string name) =>
            t.GetField(name, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
    }
}

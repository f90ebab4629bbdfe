// The game's UI stand-in, started by the world's start: the map keeps pins and its explored grid, the
// message HUD keeps (and logs) its messages, and a line typed into the console runs its command.
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace MagiaRuniczna.Tests
{
    [Collection("game")]
    public class GameUiTests
    {
        [Fact]
        public void TheHudAndWindowsStandOnce()
        {
            Assert.NotNull(Hud.instance);
            Assert.NotNull(Minimap.instance);
            Assert.NotNull(MessageHud.instance);
            Assert.NotNull(InventoryGui.instance);
            Assert.NotNull(Console.instance);
            Assert.NotNull(Chat.instance);
            Assert.NotNull(GameCamera.instance);
            Assert.False(InventoryGui.IsVisible());
            Assert.False(Menu.IsVisible());
            Assert.False(Console.IsVisible());
            Assert.False(TextInput.IsVisible());
            Assert.False(Minimap.IsOpen());
        }

        [Fact]
        public void TheMapKeepsPinsAndFindsTheClosest()
        {
            var map = Minimap.instance;
            var a = map.AddPin(new Vector3(100f, 0f, 100f), Minimap.PinType.Icon3, "a", false, false);
            var b = map.AddPin(new Vector3(130f, 0f, 100f), Minimap.PinType.Death, "b", true, false);
            var pins = (List<Minimap.PinData>)HarmonyLib.AccessTools.Field(typeof(Minimap), "m_pins").GetValue(map);
            Assert.Contains(a, pins);
            Assert.Same(b, map.GetClosestPin(new Vector3(125f, 0f, 100f), 20f));
            Assert.Null(map.GetClosestPin(new Vector3(500f, 0f, 500f), 20f));
            map.RemovePin(a);
            map.RemovePin(b);
            Assert.DoesNotContain(a, pins);
            map.SetMapMode(Minimap.MapMode.Large);
            Assert.True(Minimap.IsOpen());
            Assert.True(map.m_largeRoot.activeSelf);
            map.SetMapMode(Minimap.MapMode.Small);
            Assert.False(Minimap.IsOpen());
        }

        [Fact]
        public void ExploringMarksTheGridAroundAPoint()
        {
            var map = Minimap.instance;
            var explore = HarmonyLib.AccessTools.Method(typeof(Minimap), "Explore", new[] { typeof(Vector3), typeof(float) });
            var isExplored = HarmonyLib.AccessTools.Method(typeof(Minimap), "IsExplored", new[] { typeof(Vector3) });
            var far = new Vector3(-3000f, 0f, 2500f);
            Assert.False((bool)isExplored.Invoke(map, new object[] { far }));
            explore.Invoke(map, new object[] { far, 200f });
            Assert.True((bool)isExplored.Invoke(map, new object[] { far }));
            Assert.True((bool)isExplored.Invoke(map, new object[] { far + new Vector3(150f, 0f, 0f) }));
            Assert.False((bool)isExplored.Invoke(map, new object[] { far + new Vector3(600f, 0f, 0f) }));
        }

        [Fact]
        public void MessagesAreKeptAndLogged()
        {
            var logged = new List<string>();
            void OnLog(string s, LogType t) => logged.Add(s);
            Debug.Logged += OnLog;
            try
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "test message 1");
                MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, "test message 2", 3, null);
            }
            finally { Debug.Logged -= OnLog; }
            Assert.Contains(MessageHud.instance.m_messages, m => m.m_type == MessageHud.MessageType.Center && m.m_text == "test message 1");
            Assert.Contains(MessageHud.instance.m_messages, m => m.m_amount == 3 && m.m_text == "test message 2");
            Assert.Contains(logged, s => s.Contains("test message 1"));
            Assert.Equal("test message 1", MessageHud.instance.m_messageCenterText.text);
        }

        [Fact]
        public void ATypedLineRunsItsCommand()
        {
            string[] got = null;
            Terminal.AddCommand("test_ui_cmd", "a test command", args => got = args);
            try
            {
                Assert.True(GameWorld.TypeLine("test_ui_cmd one two"));
                Assert.Equal(new[] { "one", "two" }, got);
                Assert.False(GameWorld.TypeLine("no_such_command_here"));
                Console.instance.Print("printed line");
                Assert.Contains("printed line", Console.instance.m_chatBuffer);
            }
            finally { Terminal.RemoveCommand("test_ui_cmd"); }
        }

        [Fact]
        public void CheatCommandsWaitForDevcommands()
        {
            int runs = 0;
            Terminal.AddCommand("test_ui_cheat", "a cheat", args => runs++, isCheat: true);
            try
            {
                bool on = Console.instance.IsCheatsEnabled();
                if (on) GameWorld.TypeLine("devcommands");
                Assert.False(GameWorld.TypeLine("test_ui_cheat"));
                Assert.True(GameWorld.TypeLine("devcommands"));
                Assert.True(Console.instance.IsCheatsEnabled());
                Assert.True(GameWorld.TypeLine("test_ui_cheat"));
                Assert.Equal(1, runs);
                if (!on) GameWorld.TypeLine("devcommands");
            }
            finally { Terminal.RemoveCommand("test_ui_cheat"); }
        }

        // A line typed while the text dialog is open is the dialog's text, not a command.
        [Fact]
        public void ATypedLineFillsTheOpenTextDialog()
        {
            string got = null;
            TextInput.instance.RequestText("$test_topic", "", text => got = text);
            Assert.True(TextInput.IsVisible());
            Assert.True(GameWorld.TypeLine("my portal"));
            Assert.Equal("my portal", got);
            Assert.False(TextInput.IsVisible());
        }

        // The craft button takes the selected recipe; after the crafting time the item is in the player's
        // inventory and the requirements are gone from it.
        [Fact]
        public void CraftingMakesTheItemAndTakesTheRequirements()
        {
            var player = Player.m_localPlayer;
            var db = ObjectDB.instance;
            ItemDrop res = null, made = null;
            foreach (var go in db.m_items)
            {
                var drop = go != null ? go.GetComponent<ItemDrop>() : null;
                if (drop == null || drop.m_itemData.m_shared.m_maxStackSize < 5) continue;
                if (res == null) res = drop; else if (made == null) { made = drop; break; }
            }
            Assert.NotNull(made);
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_gameui_test";
            recipe.m_item = made;
            recipe.m_resources = new[] { new Piece.Requirement { m_resItem = res, m_amount = 2 } };
            db.m_recipes.Add(recipe);
            var inv = player.GetInventory();
            string resName = res.m_itemData.m_shared.m_name, madeName = made.m_itemData.m_shared.m_name;
            int resBefore = inv.CountItems(resName), madeBefore = inv.CountItems(madeName);
            try
            {
                inv.AddItem(res.gameObject.name, 3, 1, 0, 0L, "");
                player.AddKnownRecipe(recipe);
                InventoryGui.instance.Show(null);
                var pairs = (System.Collections.IList)HarmonyLib.AccessTools.Field(typeof(InventoryGui), "m_availableRecipes").GetValue(InventoryGui.instance);
                int index = -1;
                for (int i = 0; i < pairs.Count; i++) if (((InventoryGui.RecipeDataPair)pairs[i]).Recipe == recipe) index = i;
                Assert.True(index >= 0);
                HarmonyLib.AccessTools.Method(typeof(InventoryGui), "SetRecipe").Invoke(InventoryGui.instance, new object[] { index, true });
                HarmonyLib.AccessTools.Method(typeof(InventoryGui), "OnCraftPressed").Invoke(InventoryGui.instance, null);
                Host.Loader.RunFrames(90);
                Assert.Equal(madeBefore + 1, inv.CountItems(madeName));
                Assert.Equal(resBefore + 1, inv.CountItems(resName));
            }
            finally
            {
                InventoryGui.instance.Hide();
                db.m_recipes.Remove(recipe);
                inv.RemoveItem(resName, inv.CountItems(resName) - resBefore);
                inv.RemoveItem(madeName, inv.CountItems(madeName) - madeBefore);
            }
        }

        private static void Press(KeyCode k)
        {
            Input.Press(k);
            Host.Loader.RunFrames(1);
            Input.Release(k);
            Host.Loader.RunFrames(1);
        }

        // Tab opens the inventory screen, Escape closes one window at a time, then opens the Esc menu.
        [Fact]
        public void EscapeClosesOneThingAtATime()
        {
            Assert.NotNull(Player.m_localPlayer);
            Press(KeyCode.Tab);
            Assert.True(InventoryGui.IsVisible());
            Press(KeyCode.Escape);
            Assert.False(InventoryGui.IsVisible());
            Assert.False(Menu.IsVisible());
            Press(KeyCode.Escape);
            Assert.True(Menu.IsVisible());
            Press(KeyCode.Escape);
            Assert.False(Menu.IsVisible());
        }
    }
}
